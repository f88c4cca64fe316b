/*
 * Lets the user list, create, rotate and revoke API clients for the current session. Loading
 * fetches the records from Session.Api and rebuilds Items. Creating sends a request built from the
 * form fields, shows the returned key once through the shared OneTimeSecretViewModel, then reloads
 * the list. Rotating and revoking are per-row actions, and each replaces only its own row with the
 * record the server returns. Every call logs its result and reports it to FeatureGate under
 * "global". On failure it shows an administration error and leaves Items unchanged.
 */
namespace ZalvaRa.Packaging.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

using ZalvaRa.Core.InstallKeys;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Services;
using ZalvaRa.Presentation.Services;

/// <summary>
/// Administration of the bearer API keys: list, creation, rotation
/// and revocation.
/// </summary>
public sealed partial class ApiClientsViewModel : PackagerPageViewModel
{
    private readonly ILogger _logger;
    /// <summary>
    /// Receives the newly issued key after both creation and rotation.
    /// </summary>
    private readonly OneTimeSecretViewModel _secret;

    /// <summary>
    /// Constructor.
    /// </summary>
    public ApiClientsViewModel(PackagerSession session, OneTimeSecretViewModel secret)
        : base(session)
    {
        ArgumentNullException.ThrowIfNull(secret);
        _secret = secret;
        _logger = Environment.Loggers.CreateLogger<ApiClientsViewModel>();
    }

    /// <summary>
    /// Title.
    /// </summary>
    public override string Title
        => Text(UiTexts.Codes.ApiKeys);

    /// <summary>
    /// Gets a value indicating whether the session may manage API keys.
    /// </summary>
    public bool IsAllowed
        => FeatureGate.IsAllowed(Session, "global");

    /// <summary>
    /// Liste.
    /// </summary>
    public ObservableCollection<AdminItemViewModel> Items { get; } = [];

    /// <summary>
    /// Gets the name.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    public partial string Name { get; set; } = string.Empty;

    /// <summary>
    /// Gets a value indicating whether allow admin.
    /// </summary>
    [ObservableProperty]
    public partial bool AllowAdmin { get; set; }

    /// <summary>
    /// Sources autorisées, séparées par des virgules.
    /// </summary>
    [ObservableProperty]
    public partial string Sources { get; set; } = string.Empty;

    /// <summary>
    /// Gets the certificate sha256.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    public partial string CertificateSha256 { get; set; } = string.Empty;

    /// <summary>
    /// Délai de cohabitation d'une clé pivotée.
    /// </summary>
    [ObservableProperty]
    public partial int GraceHours { get; set; } = 24;

    /// <inheritdoc />
    public override void OnTenantChanged()
    {
        // Drops rows loaded for the previous tenant and clears any shown error.
        Items.Clear();
        Error = null;
    }

    /// <summary>
    /// Re-evaluates the access state and the create command.
    /// </summary>
    public void Refresh()
    {
        // IsAllowed is computed from Session and FeatureGate, so nothing raises its change
        // notification on its own; this re-raises it along with the create command's can-execute
        // state.
        OnPropertyChanged(nameof(IsAllowed));
        CreateCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private async Task LoadAsync(CancellationToken cancellationToken)
    {
        // When access is not allowed, the method returns silently and the current list stays as it
        // is.
        if (!IsAllowed)
        {
            return;
        }

        ApiAnswer<IReadOnlyList<ApiClientRecord>> answer = await Session.Api.ListApiClientsAsync(cancellationToken);
        this.Logged("list-api-clients", answer);
        // Every answer, success or failure, goes to FeatureGate.Observe before the outcome is
        // checked.
        FeatureGate.Observe(Session, "global", answer);
        if (!answer.IsSuccess)
        {
            // Only this failure path passes a method, LoadAsync itself, to
            // ShowAdministrationError.
            this.ShowAdministrationError(answer, LoadAsync);
            return;
        }

        // Items is cleared only after a successful answer, so a failed load keeps the earlier
        // list.
        Items.Clear();
        foreach (ApiClientRecord client in answer.Value)
        {
            Items.Add(Item(client));
        }
    }

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync(CancellationToken cancellationToken)
    {
        // Subjects is always ["ad"]. Sources " a, ,b " becomes ["a","b"]. A blank fingerprint is
        // sent as null, otherwise it is trimmed and lowercased, the same way CanCreate checks it.
        ApiClientRequest request = new()
        {
            Name = Name.Trim(),
            AllowAdmin = AllowAdmin,
            Subjects = ["ad"],
            Sources = [.. Sources.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)],
            CertificateSha256 = CertificateSha256.Trim().Length == 0 ? null : CertificateSha256.Trim().ToLowerInvariant(),
        };

        ApiAnswer<IssuedApiClient> answer = await Session.Api.CreateApiClientAsync(request, cancellationToken);
        this.Logged("create-api-client", answer);
        FeatureGate.Observe(Session, "global", answer);
        if (!answer.IsSuccess)
        {
            this.ShowAdministrationError(answer);
            return;
        }

        // Only Name is reset; through NotifyCanExecuteChangedFor this disables creation until a
        // new name is typed, while the other fields keep their values.
        _secret.Show(answer.Value.Key, Text(UiTexts.Codes.ApiKeyLabel), "api-key");
        Name = string.Empty;
        await LoadAsync(cancellationToken);
    }

    /// <summary>
    /// The trimmed name must be 1 to 128 characters, so "   " fails. The fingerprint is optional
    /// but, if present, must pass EnrollmentProof.IsFingerprint.
    /// </summary>
    private bool CanCreate()
        => IsAllowed
            && Name.Trim().Length is > 0 and <= 128
            && (CertificateSha256.Trim().Length == 0 || EnrollmentProof.IsFingerprint(CertificateSha256.Trim().ToLowerInvariant()));

    /// <summary>
    /// Met en forme une ligne de la liste.
    /// </summary>
    private AdminItemViewModel Item(ApiClientRecord client)
    {
        // Null or empty parts are dropped before joining, so a client with no admin or publication
        // flag shows only its prefix. A null flag counts as false.
        string separator = Text(UiTexts.Common.ListSeparator);
        string attributes = string.Join(
            separator,
            new[]
                {
                    client.Prefix,
                    client.AllowAdmin == true ? Text(UiTexts.Codes.KeyAdminAllowed) : null,
                    client.Publication == true ? Text(UiTexts.Codes.KeyPublication) : null,
                }.Where(part => !string.IsNullOrEmpty(part)));
        // Revocation takes priority. Next comes the overlap state, but only while
        // PreviousKeyExpiresAt is still in the future; once that date passes, the key shows as
        // active.
        string state = client.RevokedAt is not null
            ? Text("Codes_State_revoque")
            : client.PreviousKeyExpiresAt is { } overlap && overlap > Environment.Time.GetUtcNow()
                ? Text(UiTexts.Codes.KeyOverlap, DateText(overlap))
                : Text(UiTexts.Codes.KeyActive);

        // The display name falls back to the Id. The date column shows RenewedAt, or CreatedAt if
        // the key was never renewed.
        AdminItemViewModel item = new(
            client.Id.ToString(),
            client.Name ?? client.Id.ToString(),
            attributes,
            state,
            DateText(client.RenewedAt ?? client.CreatedAt),
            Text(UiTexts.Access.ActionsFor, client.Name ?? string.Empty));

        // Revoked rows get no actions. Both commands run with CancellationToken.None, and only the
        // revoke action passes true as its third argument.
        if (client.RevokedAt is null)
        {
            item.With(new ListAction(Text(UiTexts.Codes.Rotate), new AsyncRelayCommand(() => RotateAsync(client, CancellationToken.None)), false))
                .With(new ListAction(Text(UiTexts.Codes.Revoke), new AsyncRelayCommand(() => RevokeAsync(client, CancellationToken.None)), true));
        }

        return item;
    }

    private async Task RotateAsync(ApiClientRecord client, CancellationToken cancellationToken)
    {
        // The grace period is clamped to 0..168 hours, so 200 becomes 168 and -5 becomes 0.
        ApiAnswer<IssuedApiClient> answer = await Session.Api.RotateApiClientAsync(
            client.Id,
            Math.Clamp(GraceHours, 0, 168),
            cancellationToken);
        this.Logged("rotate-api-client", answer);
        FeatureGate.Observe(Session, "global", answer);
        if (!answer.IsSuccess)
        {
            this.ShowAdministrationError(answer);
            return;
        }

        _secret.Show(answer.Value.Key, Text(UiTexts.Codes.ApiKeyLabel), "api-key");
        // The row is rebuilt from the client in the answer, not from the captured record, so the
        // new prefix and dates are shown.
        ReplaceItem(Item(answer.Value.Client));
    }

    private async Task RevokeAsync(ApiClientRecord client, CancellationToken cancellationToken)
    {
        ConfirmationRequest request = new(
            Text(UiTexts.Codes.Revoke),
            Text(UiTexts.Codes.RevokeConfirm, client.Name ?? string.Empty),
            Text(UiTexts.Codes.Revoke),
            Text(UiTexts.Common.Cancel),
            DangerousOperation: true);
        // If the user declines the confirmation, the method returns before any API call is made.
        if (!await Environment.Confirmations.ConfirmAsync(request, cancellationToken))
        {
            return;
        }

        ApiAnswer<ApiClientRecord> answer = await Session.Api.RevokeApiClientAsync(client.Id, cancellationToken);
        this.Logged("revoke-api-client", answer);
        FeatureGate.Observe(Session, "global", answer);
        if (!answer.IsSuccess)
        {
            this.ShowAdministrationError(answer);
            return;
        }

        ReplaceItem(Item(answer.Value));
    }

    private void ReplaceItem(AdminItemViewModel item)
    {
        // Rows are matched by their Id string. If no row matches, for example after a tenant
        // change cleared the list, nothing is added.
        int index = Items.ToList().FindIndex(existing => existing.Id == item.Id);
        if (index >= 0)
        {
            Items[index] = item;
        }
    }

    /// <summary>
    /// Dates are converted to local time and shown in the short "g" pattern, using Culture or else
    /// the current culture. A null date shows the NoValue text.
    /// </summary>
    private string DateText(DateTimeOffset? date)
        => date is { } value
            ? value.ToLocalTime().ToString("g", Culture ?? System.Globalization.CultureInfo.CurrentCulture)
            : Text(UiTexts.Common.NoValue);

    /// <summary>
    /// Records the function name, the answer's status, HTTP status and code, and the tenant header
    /// value. The key itself is not logged.
    /// </summary>
    private void Logged<T>(string function, ApiAnswer<T> answer)
        => PackagerLog.ApiCall(
            _logger,
            function,
            answer.Status,
            answer.HttpStatus,
            answer.Code,
            Session.Tenants.HeaderValue);
}
