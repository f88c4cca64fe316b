using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZalvaRa.Core.Diagnostics;
using ZalvaRa.Ipc.Messages;

namespace ZalvaRa.Service.Diagnostics;

/// <summary>
/// The diagnostics upload command: collects the local diagnostic data, assembles an archive and
/// sends it to the configured destination. One upload at a time: a concurrent request waits its turn.
/// </summary>
public sealed partial class DiagnosticsService : IDisposable
{
    /// <summary>No more than ten uploads per hour, all users together.</summary>
    public const int MaxUploadsPerHour = 10;

    /// <summary>The per-user upload spacing (one minute between two uploads).</summary>
    public static readonly TimeSpan MinInterval = TimeSpan.FromMinutes(1);

    private readonly DiagnosticsCollector _collector;
    private readonly IDiagnosticsSender _sender;
    private readonly Func<DiagnosticDestination?> _destination;
    private readonly DiagnosticMetadata _template;
    private readonly TimeProvider _time;
    private readonly ILogger<DiagnosticsService> _logger;
    private readonly Func<string, IReadOnlyList<string>> _identitiesOf;
    /// <summary>
    /// Serializes uploads so the rate-limit state below is read and updated by one request at a
    /// time; the collections are not thread-safe on their own.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by caller identifier without regard to case, so two spellings of the same identifier
    /// share one spacing.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastUploadByUser = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Send times in arrival order, oldest at the head; the hourly window is pruned from the front.
    /// </summary>
    private readonly Queue<DateTimeOffset> _recentUploads = new();

    public DiagnosticsService(
        DiagnosticsCollector collector,
        IDiagnosticsSender sender,
        Func<DiagnosticDestination?> destination,
        DiagnosticMetadata template,
        TimeProvider time,
        ILogger<DiagnosticsService> logger,
        Func<string, IReadOnlyList<string>>? identitiesOf = null)
    {
        ArgumentNullException.ThrowIfNull(collector);
        ArgumentNullException.ThrowIfNull(sender);
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(time);
        ArgumentNullException.ThrowIfNull(logger);
        _collector = collector;
        _sender = sender;
        _destination = destination;
        _template = template;
        _time = time;
        _logger = logger;
        // Without a resolver, the caller identifier is treated as a security identifier and
        // resolved locally.
        _identitiesOf = identitiesOf ?? LocalIdentities;
    }

    /// <summary>
    /// The identities the caller (given by its security identifier) may be recognized by: the
    /// machine, the domain where the OS exposes one, and on Windows the account and its parts.
    /// </summary>
    public static IReadOnlyList<string> LocalIdentities(string? sid)
    {
        // The machine name is always the first entry, even when the domain lookup or account
        // translation fails.
        List<string> identities = [Environment.MachineName];
        try
        {
            string? domain = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (!string.IsNullOrWhiteSpace(domain))
            {
                identities.Add(domain);
                identities.Add($"{Environment.MachineName}.{domain}");
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException)
        {
        }
        // A translation failure, including a security identifier with no mapped account, leaves
        // the list with the machine and domain entries only.
        if (OperatingSystem.IsWindows() && !string.IsNullOrEmpty(sid))
        {
            try
            {
                // The account name in full, then its domain and user parts.
                string account = new System.Security.Principal.SecurityIdentifier(sid)
                    .Translate(typeof(System.Security.Principal.NTAccount)).Value;
                identities.Add(account);
                int separator = account.IndexOf('\\', StringComparison.Ordinal);
                // A name without a backslash, or one that starts with it, is added only in full.
                if (separator > 0)
                {
                    identities.Add(account[..separator]);
                    identities.Add(account[(separator + 1)..]);
                }
            }
            catch (Exception exception) when (exception is ArgumentException
                or System.Security.Principal.IdentityNotMappedException
                or SystemException)
            {
            }
        }
        return identities;
    }

    public void Dispose() => _gate.Dispose();

    /// <summary>Collects, packages and sends one diagnostic upload for the calling user.</summary>
    /// <param name="summaryJson">The calling user's own summary, collected into the archive.</param>
    public async Task<DiagnosticsReceipt> SendAsync(
        DiagnosticsRequest request,
        string? summaryJson,
        string callerId,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(callerId);
        ArgumentNullException.ThrowIfNull(request);
        // Consent must match this exact text identifier and version; any other pair is refused
        // before the gate is taken.
        if (!request.Consent
            || !string.Equals(request.ConsentTextId, "diagnostics-upload", StringComparison.Ordinal)
            || !string.Equals(request.ConsentVersion, "1", StringComparison.Ordinal))
        {
            return new DiagnosticsReceipt { Code = "diag_no_consent" };
        }
        var destination = _destination();
        if (destination == null)
        {
            return new DiagnosticsReceipt { Code = "diag_unavailable" };
        }
        // Cancellation while waiting throws before the try block, so the gate is released only
        // when it was actually acquired.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = _time.GetUtcNow();
            // Per-user spacing of one minute, and at most ten uploads in any hour in all.
            if (_lastUploadByUser.TryGetValue(callerId, out DateTimeOffset last) && now - last < MinInterval)
            {
                TimeSpan wait = MinInterval - (now - last);
                return new DiagnosticsReceipt
                {
                    Code = "diag_rate_limited",
                    RetryAfterSeconds = (int)Math.Ceiling(wait.TotalSeconds),
                    Host = destination.Endpoint.Host,
                };
            }
            // An upload exactly one hour old counts as outside the window.
            while (_recentUploads.Count > 0 && now - _recentUploads.Peek() >= TimeSpan.FromHours(1))
            {
                _recentUploads.Dequeue(); // the oldest one has left the window
            }
            if (_recentUploads.Count >= MaxUploadsPerHour)
            {
                // The oldest upload in the window decides the wait: one sent 59m30s ago gives 30
                // seconds. The floor of 1 keeps the value from reaching 0.
                TimeSpan wait = TimeSpan.FromHours(1) - (now - _recentUploads.Peek());
                return new DiagnosticsReceipt
                {
                    Code = "diag_rate_limited",
                    RetryAfterSeconds = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds)),
                    Host = destination.Endpoint.Host,
                };
            }
            DiagnosticArchiveBuilder builder = new(_identitiesOf(callerId));
            int files = _collector.Collect(builder, summaryJson);
            // The archive is capped at 10 MiB (10,485,760 bytes); null means it went over the cap
            // and nothing is sent or counted.
            byte[]? archive = builder.Build(DiagnosticArchiveBuilder.MaxArchiveBytes);
            if (archive == null)
            {
                return new DiagnosticsReceipt { Code = "diag_too_large", Host = destination.Endpoint.Host };
            }

            // Only "app" is kept as the source; every other value, null included, is reported as
            // "service". An invalid locale falls back to "fr-CA".
            DiagnosticMetadata metadata = new()
            {
                Source = string.Equals(request.Source, "app", StringComparison.Ordinal) ? "app" : "service",
                ProductVersion = _template.ProductVersion,
                OsVersion = _template.OsVersion,
                Architecture = _template.Architecture,
                Locale = IsLocale(request.Locale) ? request.Locale! : "fr-CA",
                ClientTimestamp = now,
                UserMessage = request.UserMessage,
            };
            // The spacing counts every attempted send, a failed one included.
            _lastUploadByUser[callerId] = now;
            // Recorded before the send so a failing or cancelled send still counts against both
            // limits.
            _recentUploads.Enqueue(now);
            DiagnosticUploadResult result = await _sender
                .SendAsync(destination, DiagnosticUpload.MetadataJson(metadata), archive, cancellationToken)
                .ConfigureAwait(false);
            LogSent(_logger, result.Code, result.HttpStatus, files, archive.Length);
            return new DiagnosticsReceipt
            {
                Code = result.Code,
                Reference = result.Reference,
                RetryAfterSeconds = result.RetryAfter is { } retryAfter ? (int)Math.Ceiling(retryAfter.TotalSeconds) : null,
                Host = destination.Endpoint.Host,
            };
        }
        finally
        {
            // Released on every path, including the early rate-limit returns and exceptions from
            // the collector or sender.
            _gate.Release();
        }
    }

    /// <summary>
    /// The service's own summary as JSON: the software version, operating system and architecture,
    /// the status and policy state, and the time of collection.
    /// </summary>
    public static string Summary(DiagnosticMetadata template, string status, string? policySource, string? policyError)
    {
        ArgumentNullException.ThrowIfNull(template);
        // A null policy source or error is serialized as a JSON null; the ! only silences the
        // nullability warning.
        return JsonSerializer.Serialize(
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                ["productVersion"] = template.ProductVersion,
                ["osVersion"] = template.OsVersion,
                ["architecture"] = template.Architecture,
                ["status"] = status,
                ["policySource"] = policySource!,
                ["policyError"] = policyError!,
                ["collectedAt"] = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture),
            },
            DiagnosticsJsonContext.Default.DictionaryStringString);
    }

    public string Summary(string status, string? policySource, string? policyError) =>
        Summary(_template, status, policySource, policyError);

    /// <summary>A BCP 47 language tag (length and character checks only).</summary>
    private static bool IsLocale(string? locale) =>
        locale is { Length: >= 2 and <= 35 } && locale.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    [LoggerMessage(Level = LogLevel.Information, Message = "Diagnostics sent to the support: {Code} (HTTP {HttpStatus}), {Files} file(s), {Bytes} bytes.")]
    private static partial void LogSent(ILogger logger, string code, int httpStatus, int files, int bytes);
}

/// <summary>
/// The <see cref="IDiagnosticsSender"/> that posts to the endpoint configured in the assembly,
/// over the pinned transport.
/// </summary>
public sealed class EditionDiagnosticsSender(System.Reflection.Assembly assembly) : IDiagnosticsSender
{
    private readonly System.Reflection.Assembly _assembly = assembly;
    private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(90);

    public async Task<DiagnosticUploadResult> SendAsync(
        DiagnosticDestination destination,
        string metadataJson,
        byte[] archive,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Any other destination returns "not available" before a connection is opened.
        if (!destination.IsAnonymous || DiagnosticUpload.ConfiguredEndpoint(_assembly) == null)
        {
            // Only an anonymous destination, with an endpoint configured in the assembly.
            return DiagnosticUploadResult.NotAvailable();
        }
        try
        {
            using HttpClientHandler handler = CreateHandler(_assembly);
            using HttpClient client = new(handler) { Timeout = _timeout };
            using var content = DiagnosticUpload.CreateContent(metadataJson, archive);
            // A new handler and client are created per upload, and both are disposed when the
            // upload ends; the 90-second timeout covers the whole post.
            using var response = await client.PostAsync(destination.Endpoint, content, cancellationToken).ConfigureAwait(false);
            // The body is read in full and cut to 4096 characters.
            string body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Only a Retry-After given as a delta is passed on; one given as a date becomes null.
            return DiagnosticUploadResult.FromResponse((int)response.StatusCode,
                body.Length > 4096 ? body[..4096] : body, response.Headers.RetryAfter?.Delta);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
            or IOException or InvalidOperationException)
        {
            // A timeout shows up as TaskCanceledException and is reported as a network failure,
            // like a cancellation by the caller.
            return DiagnosticUploadResult.FromNetworkFailure();
        }
    }

    /// <summary>The transport: the installer's <c>InstallKeyTransport</c> handler + the pinned trust.</summary>
    internal static HttpClientHandler CreateHandler(System.Reflection.Assembly assembly) =>
        Device.DeviceApiFactory.CreateHandler(Security.ApiServerTrust.Load(assembly, null));
}
