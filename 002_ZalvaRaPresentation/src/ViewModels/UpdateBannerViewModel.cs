/*
 * Drives an update banner from the service's update status. Apply stores the status, recomputes
 * every bound property through Refresh, and raises NotificationRequested once per newly available
 * version. Refresh can also be called alone to re-render the deadline text as time passes, because
 * it reads the clock through the injected TimeProvider. The install command disables itself, asks
 * the service to install and applies the returned status; on an IPC failure it rebuilds the banner
 * from the last stored status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Services;
using Strings = ZalvaRa.Presentation.Resources.Strings;

namespace ZalvaRa.Presentation.ViewModels;

public sealed partial class UpdateBannerViewModel : ObservableObject
{
    private readonly IServiceClient _service;
    private readonly TimeProvider _time;
    private UpdateStatus? _status;
    /// <summary>
    /// This is the last version a notification was raised for, so repeated Apply calls with the
    /// same version stay silent.
    /// </summary>
    private string? _notifiedVersion;

    public UpdateBannerViewModel(IServiceClient service, TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(time);
        _service = service;
        _time = time;
    }

    public event EventHandler<UpdateNotification>? NotificationRequested;

    [ObservableProperty]
    public partial bool IsVisible { get; set; }

    [ObservableProperty]
    public partial bool IsMandatory { get; set; }

    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string Detail { get; set; } = string.Empty;

    [ObservableProperty]
    public partial string? FailureText { get; set; }

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(InstallNowCommand))]
    public partial bool CanInstallNow { get; set; }

    public void Apply(UpdateStatus? status)
    {
        _status = status;
        Refresh();
        if (status is not { AvailableVersion: { } version })
        {
            return;
        }
        // Only the "available" state notifies, and versions are compared ordinally. If the same
        // version returns after a download or install, it does not notify again.
        if (status.State == "available" && !string.Equals(version, _notifiedVersion, StringComparison.Ordinal))
        {
            _notifiedVersion = version;
            // Refresh has already set Title above, so the notification reuses the banner's current
            // title.
            NotificationRequested?.Invoke(this, new UpdateNotification(
                Title,
                NotificationMessage(status, version),
                status.Mandatory));
        }
    }

    public void Refresh()
    {
        var status = _status;
        var version = status?.AvailableVersion;
        // While installing or downloading, the install command is disabled and the title switches
        // to the installing text.
        var active = status?.State is "installing" or "downloading";
        IsVisible = version is not null;
        IsMandatory = status?.Mandatory ?? false;
        CanInstallNow = version is not null && !active;
        if (status is null || version is null)
        {
            Title = string.Empty;
            Detail = string.Empty;
            FailureText = null;
            return;
        }
        Title = active
            ? Strings.Update_InstallingTitle
            : status.Mandatory ? Strings.Update_MandatoryTitle : Strings.Update_AvailableTitle;
        Detail = status.State switch
        {
            "installing" => LocalizedFormat.Format(Strings.Update_DetailInstalling, version),
            "downloading" => LocalizedFormat.Format(Strings.Update_DetailDownloading, version),
            _ => DeadlineText(status, version)
        };
        // A stored error code shows the failure line only when no attempt is in progress.
        FailureText = status.ErrorCode is null || active ? null : Strings.Update_LastAttemptFailed;
    }

    private string DeadlineText(UpdateStatus status, string version)
    {
        if (status.InstallDeadline is not { } deadline)
        {
            return LocalizedFormat.Format(Strings.Update_DetailNow, version);
        }
        var remaining = deadline - _time.GetUtcNow();
        if (remaining <= TimeSpan.Zero)
        {
            return LocalizedFormat.Format(Strings.Update_DetailNow, version);
        }
        if (remaining <= TimeSpan.FromHours(1))
        {
            // Within the last hour the text counts whole minutes rounded up, so 90 seconds left
            // shows 2, and it never shows fewer than 1.
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            return LocalizedFormat.Format(Strings.Update_DetailInMinutes, version, minutes);
        }
        // When more than an hour is left, the text shows the deadline as a timestamp instead of a
        // countdown.
        return LocalizedFormat.Format(Strings.Update_DetailAt, version, DisplayFormatter.FormatTimestamp(deadline));
    }

    private string NotificationMessage(UpdateStatus status, string version)
    {
        if (!status.Mandatory)
        {
            return LocalizedFormat.Format(Strings.Update_NotificationAvailable, version);
        }
        // The mandatory message reports the minutes left, or 0 when there is no deadline or it has
        // passed.
        var minutes = status.InstallDeadline is not { } deadline
            ? 0
            : Math.Max(0, (int)Math.Ceiling((deadline - _time.GetUtcNow()).TotalMinutes));
        return LocalizedFormat.Format(Strings.Update_NotificationMandatory, version, minutes);
    }

    [RelayCommand(CanExecute = nameof(CanInstallNow))]
    private async Task InstallNowAsync(CancellationToken cancellationToken)
    {
        // The flag is cleared first so the command cannot run again while the call is awaited;
        // Apply or Refresh then sets it again from the resulting status.
        CanInstallNow = false;
        try
        {
            Apply(await _service.InstallUpdateAsync(cancellationToken));
        }
        catch (IpcClientException)
        {
            Refresh();
        }
    }
}

public sealed record UpdateNotification(string Title, string Message, bool IsWarning);
