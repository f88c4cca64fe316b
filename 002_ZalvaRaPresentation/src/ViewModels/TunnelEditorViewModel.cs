/*
 * Loads one stored tunnel into plain text properties through LoadAsync and Apply, lets the user
 * edit them and manage keys, and sends everything back as one SaveTunnelRequest with a single
 * peer. Findings live in one dictionary keyed by property name: SaveAsync fills it from its own
 * number and name checks and from the service's issues, INotifyDataErrorInfo reads it, and the
 * OnPropertyChanged override drops a field's findings as soon as that property changes. Key state
 * is held in plain fields (stored-key flags, a new private key, a new or removed preshared key),
 * so every change to them raises the derived status properties by hand. For an existing tunnel,
 * LoadAsync runs before editing; for a new one, _id stays null.
 */
using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZalvaRa.Core.Crypto;
using ZalvaRa.Core.Resources;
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
/// The tunnel editor, for a new tunnel or an existing one with a single server. Keys are never
/// read back from the service: a stored key is only said to be there, and one made or pasted
/// here is sent once, with the save. The service checks the whole configuration; its findings
/// come back per field, under the <see cref="EditorFields"/> names, which are this view model's
/// property names.
/// </summary>
public sealed partial class TunnelEditorViewModel : ObservableObject, INotifyDataErrorInfo, IDisposable
{
    /// <summary>The allowed IPs that send all traffic through the tunnel.</summary>
    private static readonly string[] _allTraffic = ["0.0.0.0/0", "::/0"];

    private readonly IServiceClient _service;
    private readonly IKeyPairGenerator _keys;
    private readonly IClipboardService _clipboard;
    private readonly IDialogService _dialogs;
    private readonly INavigator _navigator;
    private readonly TimeProvider _time;
    /// <summary>
    /// Findings per property name, compared ordinally. SetErrors keeps a key only while its list is
    /// non-empty, so HasErrors can just count keys. AddError swaps in a new list rather than
    /// changing one in place.
    /// </summary>
    private readonly Dictionary<string, List<string>> _fieldErrors = new(StringComparer.Ordinal);

    /// <summary>
    /// Null for a new tunnel. Apply sets it from the loaded details, and it is sent as the
    /// request's Id.
    /// </summary>
    private string? _id;
    /// <summary>
    /// Has no field in the form. It is carried from the loaded tunnel into the save request
    /// unchanged.
    /// </summary>
    private int? _listenPort;
    /// <summary>
    /// The server key as loaded. PresharedKeyStatus compares the trimmed text box against it to
    /// tell whether the server was changed.
    /// </summary>
    private string _loadedServerKey = string.Empty;
    /// <summary>
    /// Only flags from the service. The stored secrets themselves are never held here.
    /// </summary>
    private bool _hasStoredPrivateKey;
    private bool _hasStoredPresharedKey;
    /// <summary>
    /// A key generated or pasted in this session, owned by the view model. SetPrivateKey disposes
    /// the one it replaces, and Dispose disposes the last.
    /// </summary>
    private TunnelKey? _newPrivateKey;
    /// <summary>
    /// Base64 text of a preshared key made here, sent with the save.
    /// </summary>
    private string? _newPresharedKey;
    /// <summary>
    /// True only after RemovePresharedKey ran while a stored preshared key existed.
    /// GeneratePresharedKeyAsync sets it back to false.
    /// </summary>
    private bool _removePresharedKey;

    public TunnelEditorViewModel(
        IServiceClient service,
        IKeyPairGenerator keys,
        IClipboardService clipboard,
        IDialogService dialogs,
        INavigator navigator,
        TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(keys);
        ArgumentNullException.ThrowIfNull(clipboard);
        ArgumentNullException.ThrowIfNull(dialogs);
        ArgumentNullException.ThrowIfNull(navigator);
        ArgumentNullException.ThrowIfNull(time);
        _service = service;
        _keys = keys;
        _clipboard = clipboard;
        _dialogs = dialogs;
        _navigator = navigator;
        _time = time;
    }

    /// <summary>Raised with the stored tunnel once the service saved it.</summary>
    public event EventHandler<TunnelDetails>? Saved;

    /// <inheritdoc />
    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// _id is a plain field, so Apply raises IsNew and Title itself.
    /// </summary>
    public bool IsNew => _id is null;

    public string Title => IsNew ? Strings.Editor_NewTitle : Strings.Editor_EditTitle;

    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _addresses = string.Empty;
    [ObservableProperty] private string _dnsServers = string.Empty;
    [ObservableProperty] private string _searchDomains = string.Empty;
    [ObservableProperty] private string _mtu = string.Empty;
    [ObservableProperty] private string _endpoint = string.Empty;
    [ObservableProperty] private string _fallbackPort = string.Empty;
    [ObservableProperty] private string _allowedIps = string.Empty;
    [ObservableProperty] private string _keepalive = string.Empty;

    /// <summary>
    /// ServerPublicKey notifies PresharedKeyStatus because the status compares this text with
    /// _loadedServerKey.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresharedKeyStatus))]
    private string _serverPublicKey = string.Empty;

    /// <summary>Whether all traffic goes through the tunnel rather than only <see cref="AllowedIps"/>.</summary>
    [ObservableProperty]
    private bool _routesAllTraffic = true;

    /// <summary>The public key that goes with the private key, for the server's administrator.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CopyPublicKeyCommand))]
    private string? _publicKey;

    /// <summary>A preshared key made here, shown until hidden; null otherwise.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresharedKeyStatus))]
    [NotifyCanExecuteChangedFor(nameof(CopyPresharedKeyCommand), nameof(HidePresharedKeyCommand))]
    private string? _presharedKeyText;

    /// <summary>Whether the organization manages the tunnel, so it is shown but not saved.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LockedText))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isLocked;

    /// <summary>Whether the tunnel has more than one server, which this editor does not change.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MultiPeerNotice))]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isMultiPeer;

    /// <summary>
    /// True while LoadAsync or the service call in SaveAsync runs, which disables saving.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isBusy;

    [ObservableProperty] private string _copyFeedback = string.Empty;

    [ObservableProperty] private ErrorViewModel? _error;

    public string LockedText => IsLocked ? Strings.Common_ManagedByOrganization : string.Empty;

    public string? MultiPeerNotice => IsMultiPeer ? Strings.Editor_MultiPeerUnsupported : null;

    public bool HasPrivateKey => _hasStoredPrivateKey || _newPrivateKey is not null;

    public string PrivateKeyActionText => HasPrivateKey ? Strings.Editor_ReplaceKey : Strings.Editor_GenerateKey;

    /// <summary>
    /// A new key over a stored one reads as replaced, and a new key with nothing stored reads as
    /// defined. With no new key, a stored key reads as stored and no key reads as none.
    /// </summary>
    public string PrivateKeyStatus
        => _newPrivateKey is not null ? (_hasStoredPrivateKey ? Strings.Editor_PrivateKeyReplaced : Strings.Editor_PrivateKeyDefined)
            : _hasStoredPrivateKey ? Strings.Editor_SecretStored
            : Strings.Editor_PrivateKeyNone;

    /// <summary>
    /// Earlier checks win. For example, a stored key with the server key edited from the loaded one
    /// shows the server-changed text, but a pending removal shows "will be removed" whatever the
    /// server key is.
    /// </summary>
    public string PresharedKeyStatus
        => _removePresharedKey ? Strings.Editor_PresharedKeyWillBeRemoved
            : PresharedKeyText is not null ? Strings.Editor_PresharedKeyShownOnce
            : _newPresharedKey is not null ? Strings.Editor_PresharedKeyDefined
            // A stored key was agreed with the server it was made for.
            : _hasStoredPresharedKey && !string.Equals(ServerPublicKey.Trim(), _loadedServerKey, StringComparison.Ordinal)
                ? Strings.Editor_PresharedKeyServerChanged
            : _hasStoredPresharedKey ? Strings.Editor_SecretStored
            : Strings.Editor_PresharedKeyNone;

    /// <summary>
    /// False as soon as a removal is pending, even though the stored key still exists until the
    /// save.
    /// </summary>
    public bool HasPresharedKey => !_removePresharedKey && (_hasStoredPresharedKey || _newPresharedKey is not null);

    /// <summary>Findings that belong to no one field, and those on the keys, which have no text box.</summary>
    public IEnumerable<string> GeneralErrors
        => new[] { EditorFields.General, EditorFields.PrivateKey, EditorFields.PresharedKey }.SelectMany(name => (IEnumerable<string>)GetErrors(name));

    /// <summary>
    /// Any remaining finding, including a service one, is enough; SaveAsync clears them all first.
    /// </summary>
    public bool HasErrors => _fieldErrors.Count > 0;

    /// <summary>The findings of a field; a null or empty name asks for the general ones.</summary>
    public IEnumerable GetErrors(string? propertyName)
        => _fieldErrors.TryGetValue(string.IsNullOrEmpty(propertyName) ? EditorFields.General : propertyName, out var errors)
            ? errors
            : Array.Empty<string>();

    /// <summary>Fills the editor from the stored tunnel <paramref name="name"/>.</summary>
    public async Task LoadAsync(string name, CancellationToken cancellationToken)
    {
        // Throws for a null, empty or whitespace name before any state changes.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        IsBusy = true;
        Error = null;
        try
        {
            // Apply runs only after a successful reply, so on failure the form keeps what it had.
            Apply(await _service.GetTunnelAsync(name, cancellationToken));
        }
        catch (IpcClientException exception)
        {
            // The retry captures name, so retrying reloads the same tunnel.
            ShowError(exception, token => LoadAsync(name, token));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// All three inputs notify SaveCommand. Locked and multi-peer tunnels are shown but can never
    /// be saved.
    /// </summary>
    private bool CanSave() => !IsBusy && !IsLocked && !IsMultiPeer;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Findings from the last attempt, including the service's, would otherwise keep HasErrors
        // true and stop every later save.
        ClearErrors();
        // All three numbers are parsed before checking HasErrors, so every bad field is reported
        // in one pass.
        var mtu = Number(EditorFields.Mtu, Mtu);
        var fallbackPort = Number(EditorFields.FallbackPort, FallbackPort);
        var keepalive = Number(EditorFields.Keepalive, Keepalive);
        if (!TunnelDisplayName.IsValid(Name))
        {
            AddError(EditorFields.Name, LocalizedMessages.Format("Tunnel_DisplayNameInvalid", TunnelDisplayName.MaxLength));
        }

        // What the form itself can tell is told before anything is sent.
        if (HasErrors)
        {
            // Returns before IsBusy is set and before any request is built, so nothing reaches the
            // service.
            return;
        }

        // PrivateKey is null unless a key was generated or pasted here, so no stored key is part
        // of the request.
        var request = new SaveTunnelRequest
        {
            Id = _id,
            DisplayName = TunnelDisplayName.Normalize(Name),
            PrivateKey = _newPrivateKey?.ToBase64String(),
            Addresses = ListInput.Split(Addresses),
            DnsServers = ListInput.Split(DnsServers),
            DnsSearchDomains = ListInput.Split(SearchDomains),
            Mtu = mtu,
            ListenPort = _listenPort,
            Peers =
            [
                new SaveTunnelPeer
                {
                    // Trimmed the same way PresharedKeyStatus trims it for its comparison.
                    PublicKey = ServerPublicKey.Trim(),
                    PresharedKey = _newPresharedKey,
                    RemovePresharedKey = _removePresharedKey,
                    Endpoint = string.IsNullOrWhiteSpace(Endpoint) ? null : Endpoint.Trim(),
                    FallbackPort = fallbackPort,
                    AllowedIps = RoutesAllTraffic ? _allTraffic : ListInput.Split(AllowedIps),
                    PersistentKeepalive = keepalive,
                },
            ],
        };

        IsBusy = true;
        Error = null;
        try
        {
            // On success the Saved event is raised before navigating back to the list.
            var details = await _service.SaveTunnelAsync(request, cancellationToken);
            Saved?.Invoke(this, details);
            _navigator.ShowTunnels();
        }
        catch (IpcClientException exception) when (exception.Error?.Issues is { Count: > 0 } issues)
        {
            // Each finding goes under the property its path maps to, where the bound field reads
            // it through GetErrors; nothing is shown in the error panel.
            foreach (var issue in issues)
            {
                AddError(EditorFields.FromPath(issue.Field), ErrorMapper.FormatIssue(issue));
            }
        }
        catch (IpcClientException exception)
        {
            // Other failures get the error panel. Its retry runs SaveAsync again, which re-checks
            // the form first.
            ShowError(exception, SaveAsync);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _navigator.ShowTunnels();

    /// <summary>Makes a new key pair; a stored key is replaced only once the user agrees.</summary>
    [RelayCommand]
    private async Task GenerateKeyAsync(CancellationToken cancellationToken)
    {
        // The dialog appears only when a stored key would be replaced for the first time.
        if (!await ConfirmPrivateKeyReplacementAsync(cancellationToken))
        {
            return;
        }

        // The pair is disposed when the method ends, so the private key is cloned for the view
        // model to keep.
        using var pair = _keys.Generate();
        SetPrivateKey(pair.PrivateKey.Clone(), pair.PublicKey.ToBase64String());
    }

    /// <summary>Takes the private key from the clipboard.</summary>
    [RelayCommand]
    private async Task PasteKeyAsync(CancellationToken cancellationToken)
    {
        var text = await _clipboard.GetTextAsync(cancellationToken);
        // An unreadable clipboard leaves the current key as it is. The finding is shown among
        // GeneralErrors.
        if (!TunnelKey.TryParse(text, out var key))
        {
            SetErrors(EditorFields.PrivateKey, [LocalizedMessages.Format("Tunnel_KeyInvalid")]);
            return;
        }

        if (!await ConfirmPrivateKeyReplacementAsync(cancellationToken))
        {
            // The parsed key is never kept, so it is disposed here.
            key.Dispose();
            return;
        }

        // Only the public key's object is disposed here. The private key passes to SetPrivateKey,
        // which owns it from then on.
        using var publicKey = _keys.DerivePublicKey(key);
        SetPrivateKey(key, publicKey.ToBase64String());
    }

    [RelayCommand(CanExecute = nameof(HasPublicKey))]
    private async Task CopyPublicKeyAsync(CancellationToken cancellationToken)
    {
        // The public key goes out flagged not sensitive, unlike the preshared key in
        // CopyPresharedKeyAsync.
        await _clipboard.SetTextAsync(PublicKey!, sensitive: false, cancellationToken);
        CopyFeedback = Strings.Editor_PublicKeyCopied;
    }

    private bool HasPublicKey() => PublicKey is not null;

    /// <summary>Makes a new preshared key, shown once for the server's administrator.</summary>
    [RelayCommand]
    private async Task GeneratePresharedKeyAsync(CancellationToken cancellationToken)
    {
        // Asks only when a stored or newly made key exists and no removal is pending.
        if (HasPresharedKey && !await _dialogs.ConfirmAsync(
                new ConfirmationRequest(
                    Strings.Editor_ReplacePresharedKeyTitle,
                    Strings.Editor_ReplacePresharedKeyMessage,
                    Strings.Editor_ReplaceKey,
                    Strings.Common_Cancel,
                    DangerousOperation: true),
                cancellationToken))
        {
            return;
        }

        // TunnelKey.Length random bytes from the cryptographic generator, kept as base64 text.
        _newPresharedKey = Convert.ToBase64String(RandomNumberGenerator.GetBytes(TunnelKey.Length));
        // Making a new key cancels a pending removal, so the status no longer says the key will be
        // removed.
        _removePresharedKey = false;
        // Setting the text raises PresharedKeyStatus and the copy and hide commands.
        // HasPresharedKey depends on plain fields, so it is raised by hand.
        PresharedKeyText = _newPresharedKey;
        OnPropertyChanged(nameof(HasPresharedKey));
    }

    [RelayCommand(CanExecute = nameof(IsPresharedKeyShown))]
    private async Task CopyPresharedKeyAsync(CancellationToken cancellationToken)
    {
        await _clipboard.SetTextAsync(PresharedKeyText!, sensitive: true, cancellationToken);
        CopyFeedback = Strings.Editor_PresharedKeyCopied;
    }

    /// <summary>Hides the preshared key; it is still saved.</summary>
    [RelayCommand(CanExecute = nameof(IsPresharedKeyShown))]
    private void HidePresharedKey() => PresharedKeyText = null;

    private bool IsPresharedKeyShown() => PresharedKeyText is not null;

    /// <summary>Drops the preshared key made here, and the stored one on save.</summary>
    [RelayCommand]
    private void RemovePresharedKey()
    {
        _newPresharedKey = null;
        // With nothing stored, no removal is requested, and the status falls back to none.
        _removePresharedKey = _hasStoredPresharedKey;
        PresharedKeyText = null;
        // Raised by hand because setting PresharedKeyText raises PresharedKeyStatus only when the
        // value actually changes, and it may already have been null.
        OnPropertyChanged(nameof(PresharedKeyStatus));
        OnPropertyChanged(nameof(HasPresharedKey));
    }

    /// <summary>Clears the key material held by the page.</summary>
    public void Dispose()
    {
        // Only key material made here is released; the stored-key flags are left as they are.
        _newPrivateKey?.Dispose();
        _newPrivateKey = null;
        _newPresharedKey = null;
        PresharedKeyText = null;
    }

    /// <summary>A field changed by the user loses the findings that were about its old value.</summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Every property change drops that name's findings, including changes made in code. For
        // example, Apply assigning Name clears a finding on Name.
        if (e.PropertyName is { } field && _fieldErrors.Remove(field))
        {
            ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(field));
            // The base method is called directly so this notice does not run back through the
            // override.
            base.OnPropertyChanged(new PropertyChangedEventArgs(nameof(HasErrors)));
        }
    }

    private void Apply(TunnelDetails details)
    {
        _id = details.Id;
        _listenPort = details.ListenPort;
        _hasStoredPrivateKey = details.HasPrivateKey;
        Name = details.DisplayName;
        IsLocked = details.IsLocked;
        PublicKey = details.PublicKey;
        Addresses = ListInput.Join(details.Addresses);
        DnsServers = ListInput.Join(details.DnsServers);
        SearchDomains = ListInput.Join(details.DnsSearchDomains);
        Mtu = Text(details.Mtu);
        // Only the first peer is shown. More than one peer locks saving through CanSave.
        IsMultiPeer = details.Peers.Count > 1;
        var server = details.Peers.FirstOrDefault();
        _loadedServerKey = server?.PublicKey ?? string.Empty;
        // Set before ServerPublicKey is assigned, so the status raised by that assignment already
        // uses the new flag.
        _hasStoredPresharedKey = server?.HasPresharedKey == true;
        ServerPublicKey = _loadedServerKey;
        Endpoint = server?.Endpoint ?? string.Empty;
        FallbackPort = Text(server?.FallbackPort);
        Keepalive = Text(server?.PersistentKeepalive);
        var allowed = server?.AllowedIps ?? [];
        RoutesAllTraffic = allowed.Count == _allTraffic.Length && allowed.All(_allTraffic.Contains);
        AllowedIps = RoutesAllTraffic ? string.Empty : ListInput.Join(allowed);
        OnPropertyChanged(nameof(IsNew));
        OnPropertyChanged(nameof(Title));
        // The stored-key flags changed without notification, so all key-derived properties are
        // raised.
        OnKeysChanged();
    }

    /// <summary>
    /// Asks only when a stored key exists and no new key has been made yet. Once a new key is held,
    /// the stored one is already being replaced.
    /// </summary>
    private async Task<bool> ConfirmPrivateKeyReplacementAsync(CancellationToken cancellationToken)
        => !_hasStoredPrivateKey || _newPrivateKey is not null || await _dialogs.ConfirmAsync(
            new ConfirmationRequest(
                Strings.Editor_ReplacePrivateKeyTitle,
                Strings.Editor_ReplacePrivateKeyMessage,
                Strings.Editor_ReplaceKey,
                Strings.Common_Cancel,
                DangerousOperation: true),
            cancellationToken);

    private void SetPrivateKey(TunnelKey privateKey, string publicKey)
    {
        // The earlier new key is released before the new one takes its place.
        _newPrivateKey?.Dispose();
        _newPrivateKey = privateKey;
        PublicKey = publicKey;
        // Clears a finding left by a failed paste.
        SetErrors(EditorFields.PrivateKey, null);
        OnKeysChanged();
    }

    private void OnKeysChanged()
    {
        OnPropertyChanged(nameof(HasPrivateKey));
        OnPropertyChanged(nameof(PrivateKeyActionText));
        OnPropertyChanged(nameof(PrivateKeyStatus));
        OnPropertyChanged(nameof(PresharedKeyStatus));
        OnPropertyChanged(nameof(HasPresharedKey));
    }

    /// <summary>
    /// Formats in the current culture, as Number parses, so loaded values read back unchanged.
    /// </summary>
    private static string Text(int? value) => value?.ToString(CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>An empty field is no value; anything else must be a whole number.</summary>
    private int? Number(string field, string text)
    {
        // Blank or whitespace-only text means no value and is not a finding.
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        // NumberStyles.None accepts digits only. "-1", "+5" and "1,500" fail, as does a value
        // above int.MaxValue. Surrounding spaces are trimmed first.
        if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.CurrentCulture, out var value))
        {
            return value;
        }

        AddError(field, Strings.Editor_NumberInvalid);
        return null;
    }

    /// <summary>
    /// Builds a new list from the current findings plus the message.
    /// </summary>
    private void AddError(string field, string message)
        => SetErrors(field, [.. (IEnumerable<string>)GetErrors(field), message]);

    private void SetErrors(string field, List<string>? errors)
    {
        if (errors is { Count: > 0 })
        {
            _fieldErrors[field] = errors;
        }
        else if (!_fieldErrors.Remove(field))
        {
            // Removing a field that has no findings raises nothing.
            return;
        }

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(field));
        OnPropertyChanged(nameof(HasErrors));
        // GeneralErrors is raised too, since it reads the key findings.
        OnPropertyChanged(nameof(GeneralErrors));
    }

    private void ClearErrors()
    {
        // The keys are copied first because SetErrors removes entries during the loop.
        foreach (var field in _fieldErrors.Keys.ToList())
        {
            SetErrors(field, null);
        }
    }

    private void ShowError(IpcClientException exception, Func<CancellationToken, Task> retry)
    {
        // Declared first so the dismiss lambda can refer to the panel being built.
        ErrorViewModel? panel = null;
        panel = new ErrorViewModel(ErrorMapper.FromException(exception, _time.GetUtcNow()), _clipboard, retry, () =>
        {
            // An older panel being dismissed does not clear a newer panel that replaced it.
            if (ReferenceEquals(Error, panel))
            {
                Error = null;
            }
        });
        Error = panel;
    }
}
