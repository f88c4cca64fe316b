namespace ZalvaRa.Packaging.Services;

/// <summary>
/// A problem found in a project: the field it concerns, its code and its message.
/// </summary>
public sealed record ProjectIssue(string Field, string Code, string Message);
