namespace ZalvaRa.Platform.Windows.Updates;

/// <summary>Product identity read from an MSI's Property table; properties it leaves unset are null, not empty.</summary>
public sealed record MsiPackageInfo(Guid? UpgradeCode, string? ProductVersion, string? ProductName);
