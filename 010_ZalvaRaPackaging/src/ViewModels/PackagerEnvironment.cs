using System.Globalization;
using Microsoft.Extensions.Logging;
using ZalvaRa.Packaging.Enrollment;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// What the program hands the Packager's logic: the windows and dialogs, the stores bound to this
/// user of this machine, the clock, the logs and the build's branding.
/// </summary>
public sealed class PackagerEnvironment
{
    public required IPackagerDialogs Dialogs { get; init; }
    public required IDialogService Confirmations { get; init; }
    public required IClipboardService Clipboard { get; init; }
    public required IUiDispatcher Dispatcher { get; init; }
    public required IPackagerSettingsStore Settings { get; init; }
    public required TimeProvider Time { get; init; }
    public required ILoggerFactory Loggers { get; init; }
    public required string ProductName { get; init; }

    /// <summary>The edition enrolment codes are derived under (<c>EnrollmentCode.Edition</c>).</summary>
    public required string Edition { get; init; }

    public required IConfiguratorHttpFactory Http { get; init; }
    public required IEnrollmentStore Enrollments { get; init; }
    public required IEnrollmentCertificateStore Certificates { get; init; }
    public required ILockStateStore LockState { get; init; }
    public required IPendingActivationStore PendingActivation { get; init; }
    public required ILegacyDataPurger LegacyData { get; init; }

    /// <summary>The build's help address; null when it has none.</summary>
    public Uri? HelpUrl { get; init; }

    /// <summary>The language of the texts; null follows the current UI culture.</summary>
    public CultureInfo? Culture { get; init; }
}
