namespace ZalvaRa.Core.Deployment;

/// <summary>
/// One machine-readable validation problem. Explanatory text is formatted by
/// the caller and must not carry a password.
/// </summary>
public sealed record DeploymentIssue(string Path, string Code);
