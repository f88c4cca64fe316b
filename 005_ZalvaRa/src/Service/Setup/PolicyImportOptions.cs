namespace ZalvaRa.Service.Setup;

// Options parsed from the /import-policy command line.
public sealed record PolicyImportOptions(string? File, string? PublicKeys, bool RequireSignature, string? Url);
