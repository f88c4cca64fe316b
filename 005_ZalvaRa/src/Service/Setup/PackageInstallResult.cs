using ZalvaRa.Core.Deployment;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Service.Setup;

/// <summary>
/// What a package install came to, as the UI is shown it: on success
/// the report it built, or the refusal, its detail, and what the package held back.
/// </summary>
public sealed record PackageInstallResult(
    PackageReport? Report,
    string? Error,
    string? Detail,
    IReadOnlyList<DeploymentIssue> Issues,
    string? ConnectId = null)
{
    /// <summary>
    /// Error code for a package that could not be stored.
    /// </summary>
    public const string StoreFailed = "store_failed";

    /// <summary>The package was signed by a certificate the policy does not name.</summary>
    public const string SourceUntrusted = "source_untrusted";

    /// <summary>The package was already in force, so there was nothing to install.</summary>
    public const string UpToDate = "up_to_date";

    public const string Restricted = "restricted";

    /// <summary>
    /// Serial is init-only and left out of Fail, so a refusal carries one only when set through a
    /// with expression.
    /// </summary>
    public long? Serial { get; init; }

    /// <summary>
    /// Succeeded needs both no error and a report, so a result carrying a report alongside an error
    /// still counts as a refusal.
    /// </summary>
    public bool Succeeded => Error is null && Report is not null;

    /// <summary>A refusal, carrying why.</summary>
    public static PackageInstallResult Fail(
        string error, string detail, IReadOnlyList<DeploymentIssue> issues) =>
        new(null, error, detail, issues);
}
