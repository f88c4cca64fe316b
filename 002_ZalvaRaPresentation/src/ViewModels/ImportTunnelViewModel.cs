using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.Deployment;
using ZalvaRa.Core.Tunnels;
using ZalvaRa.Ipc.Client;
using ZalvaRa.Ipc.Messages;
using ZalvaRa.Platform.Crypto;
using ZalvaRa.Presentation.Errors;
using ZalvaRa.Presentation.Formatting;
using ZalvaRa.Presentation.Resources;
using ZalvaRa.Presentation.Services;

namespace ZalvaRa.Presentation.ViewModels;

/// <summary>
/// Import tunnel: a .conf chosen as a file or pasted as text is read here for a preview, with
/// its errors and warnings by line, and handed whole to the service, which stores it. The
/// private key is read only to show the public key that goes with it.
/// </summary>
public sealed partial class ImportTunnelViewModel : ObservableObject
{
    private readonly IServiceClient _service;
    private readonly IClipboardService _clipboard;
    private readonly IFilePicker _files;
    private readonly IKeyPairGenerator _keys;
    private readonly INavigator _navigator;
    private readonly TimeProvider _time;

    public ImportTunnelViewModel(
        IServiceClient service,
        IClipboardService clipboard,
        IFilePicker files,
        IKeyPairGenerator keys,
        INavigator navigator,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(time);
        _service = service;
        _clipboard = clipboard;
        _files = files;
        _keys = keys;
        _navigator = navigator;
        _time = time;
    }

    /// <summary>Raised with the stored tunnel once the service imported it.</summary>
    public event EventHandler<TunnelDetails>? Imported;

    /// <summary>The configuration text, from the file, the clipboard or typed.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private string _text = string.Empty;

    /// <summary>The name the tunnel is listed under; a chosen file proposes its own.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private string _name = string.Empty;

    /// <summary>Where the text came from, or null when it was typed.</summary>
    [ObservableProperty]
    private string? _sourceText;

    /// <summary>What the text configures, or null while it does not read as a configuration.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand))]
    private ImportPreview? _preview;

    /// <summary>Whether the service reported a tunnel of this name, so replacing it is offered.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ReplaceCommand))]
    private bool _canReplace;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ImportCommand), nameof(ReplaceCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private ErrorViewModel? _error;

    /// <summary>Why the text cannot be imported, one line each.</summary>
    public ObservableCollection<string> Errors { get; } = [];

    /// <summary>What is imported but ignored or doubtful, one line each.</summary>
    public ObservableCollection<string> Warnings { get; } = [];

    public bool HasErrors => Errors.Count > 0;

    public bool HasWarnings => Warnings.Count > 0;

    [RelayCommand]
    private async Task BrowseAsync(CancellationToken cancellationToken)
    {
        PickedFile? file;
        try
        {
            file = await _files.PickConfigurationFileAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            ShowError(ErrorMapper.FromException(exception, _time.GetUtcNow()), null);
            return;
        }

        // A cancelled picker leaves the page as it was.
        if (file is null)
        {
            return;
        }

        Name = Path.GetFileNameWithoutExtension(file.FileName);
        Text = file.Content;
        SourceText = LocalizedFormat.Format(Strings.Import_SourceLine, file.FileName);
    }

    [RelayCommand]
    private async Task PasteAsync(CancellationToken cancellationToken)
    {
        var text = await _clipboard.GetTextAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        Text = text;
        SourceText = Strings.Import_SourceClipboard;
    }

    /// <summary>Empties the page, so the configuration's keys do not stay in it.</summary>
    [RelayCommand]
    private void Clear()
    {
        Text = string.Empty;
        Name = string.Empty;
        SourceText = null;
        Error = null;
    }

    private bool CanImport() => !IsBusy && Preview is not null && TunnelDisplayName.IsValid(Name);

    [RelayCommand(CanExecute = nameof(CanImport))]
    private Task ImportAsync(CancellationToken cancellationToken) => ImportCoreAsync(overwrite: false, cancellationToken);

    private bool CanReplaceExisting() => CanReplace && !IsBusy;

    /// <summary>Imports again, replacing the tunnel that carries the name.</summary>
    [RelayCommand(CanExecute = nameof(CanReplaceExisting))]
    private Task ReplaceAsync(CancellationToken cancellationToken) => ImportCoreAsync(overwrite: true, cancellationToken);

    [RelayCommand]
    private void Back() => _navigator.ShowTunnels();

    private async Task ImportCoreAsync(bool overwrite, CancellationToken cancellationToken)
    {
        IsBusy = true;
        Error = null;
        try
        {
            var details = await _service.ImportTunnelAsync(
                new ImportTunnelRequest { DisplayName = TunnelDisplayName.Normalize(Name), ConfText = Text, Overwrite = overwrite },
                cancellationToken);
            Imported?.Invoke(this, details);
            Clear();
            _navigator.ShowTunnels();
        }
        catch (IpcClientException exception) when (exception.Error?.Issues is { Count: > 0 } issues)
        {
            // The service's own reading of the text wins over the preview's.
            Errors.Clear();
            foreach (var issue in issues)
            {
                Errors.Add(ErrorMapper.FormatIssue(issue));
            }

            OnPropertyChanged(nameof(HasErrors));
        }
        catch (IpcClientException exception)
        {
            // A name already taken is not a failure of the import: the user may replace it.
            CanReplace = exception.Code == "already_exists";
            ShowError(ErrorMapper.FromException(exception, _time.GetUtcNow()), token => ImportCoreAsync(overwrite, token));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Reads the text again on every change; a changed text may have another name clash.</summary>
    partial void OnTextChanged(string value)
    {
        Errors.Clear();
        Warnings.Clear();
        Preview = null;
        CanReplace = false;
        if (!string.IsNullOrWhiteSpace(value))
        {
            ReadPreview(value);
        }

        OnPropertyChanged(nameof(HasErrors));
        OnPropertyChanged(nameof(HasWarnings));
    }

    partial void OnNameChanged(string value) => CanReplace = false;

    private void ReadPreview(string text)
    {
        // A signed package or an install-key package is not a configuration this page imports.
        var kind = ConfContentDetector.Detect(text);
        if (kind is ConfContentKinds.Package or ConfContentKinds.InstallKeyPackage)
        {
            Errors.Add(LocalizedFormat.Format(Strings.Import_UnsupportedSignedFile,
                kind == ConfContentKinds.Package ? Strings.Import_DeploymentPackage : Strings.Import_InstallKeyPackage));
            return;
        }

        var parsed = ConfParser.Parse("import", text);
        foreach (var issue in parsed.Errors)
        {
            Errors.Add(Describe(issue));
        }

        foreach (var issue in parsed.Warnings)
        {
            Warnings.Add(Describe(issue));
        }

        if (parsed.Succeeded)
        {
            using var configuration = parsed.Configuration;
            Preview = PreviewOf(configuration);
        }
    }

    private ImportPreview PreviewOf(TunnelConfiguration configuration)
    {
        var device = configuration.Interface;
        var server = configuration.Peers.FirstOrDefault();
        string publicKey = Strings.Import_PublicKeyUnavailable;
        if (device.PrivateKey is { } privateKey)
        {
            using var derived = _keys.DerivePublicKey(privateKey);
            publicKey = derived.ToBase64String();
        }

        return new ImportPreview(
            publicKey,
            ListOrNone(device.Addresses),
            ListOrNone(device.DnsServers),
            ListOrNone(device.DnsSearchDomains),
            device.Mtu?.ToString(CultureInfo.CurrentCulture) ?? Strings.Common_Automatic,
            server?.PublicKey?.ToBase64String() ?? Strings.Common_None,
            server?.PresharedKey is null ? Strings.Common_No : Strings.Common_Yes,
            server?.Endpoint is not { } endpoint ? Strings.Common_None
                : server.FallbackPort is { } port ? LocalizedFormat.Format(Strings.Import_EndpointWithFallback, endpoint, port)
                : endpoint,
            ListOrNone(server?.AllowedIps),
            server?.PersistentKeepalive is { } seconds ? LocalizedFormat.Format(Strings.Common_Seconds, seconds) : Strings.Common_Disabled,
            configuration.Peers.Count);
    }

    private static string ListOrNone(IReadOnlyList<string>? values)
        => values is { Count: > 0 } ? ListInput.Join(values) : Strings.Common_None;

    /// <summary>A line of the preview's reading is told as the service tells its own.</summary>
    private static string Describe(ConfIssue issue)
        => ErrorMapper.FormatIssue(new ValidationIssue { Field = string.Empty, Code = issue.Code, Line = issue.LineNumber, Key = issue.Key });

    private void ShowError(UserError error, Func<CancellationToken, Task>? retry)
    {
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(error, _clipboard, retry, () =>
        {
            if (ReferenceEquals(Error, panel))
            {
                Error = null;
            }
        });
        Error = panel;
    }
}
