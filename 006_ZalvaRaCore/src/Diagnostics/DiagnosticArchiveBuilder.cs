using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ZalvaRa.Core.Diagnostics {
    /// <summary>
    /// Builds the diagnostic archive locally. Only allow-listed file names are
    /// accepted, every text is redacted, and oversized files keep their tail:
    /// the newest evidence remains visible.
    /// </summary>
    public sealed class DiagnosticArchiveBuilder {
        public const int MaxArchiveBytes = 10 * 1024 * 1024;
        public const int MaxEntries = 100;
        public const int MaxEntryChars = 8 * 1024 * 1024;
        public const string TruncatedNote = "[... beginning removed to fit the archive ...]\n";

        /// <summary>
        /// A name has one to three path segments of at most 64 characters each, none starting with
        /// a dot. It must end in .log, .txt or .json.
        /// </summary>
        private static readonly Regex _name = new(
            @"^[A-Za-z0-9_-][A-Za-z0-9._-]{0,63}(/[A-Za-z0-9_-][A-Za-z0-9._-]{0,63}){0,2}\.(log|txt|json)$",
            RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

        private readonly List<KeyValuePair<string, string>> _entries = [];
        private readonly List<string> _identities = [];

        public int Count => _entries.Count;

        public DiagnosticArchiveBuilder() {}

        public DiagnosticArchiveBuilder(IEnumerable<string>? identities) {
            if (identities != null) _identities.AddRange(identities);
        }

        /// <summary>
        /// ".." is rejected separately because the character classes allow dots inside segments.
        /// </summary>
        public static bool IsAllowedName(string? name)
            => name != null && name.IndexOf("..", StringComparison.Ordinal) < 0 && _name.IsMatch(name);

        public bool Add(string name, string text) {
            // Invalid names, null text, a full list and case-insensitive duplicates all return
            // false instead of throwing.
            if (!IsAllowedName(name) || text == null || _entries.Count >= MaxEntries ||
                _entries.Exists(entry => string.Equals(entry.Key, name, StringComparison.OrdinalIgnoreCase)))
                return false;
            // Truncation happens before redaction and keeps the last MaxEntryChars characters
            // behind the note. A key split by the cut may therefore escape the patterns.
            string kept = text.Length > MaxEntryChars ? TruncatedNote + text[^MaxEntryChars..] : text;
            _entries.Add(new KeyValuePair<string, string>(name, DiagnosticRedactor.Redact(kept, _identities)));
            return true;
        }

        /// <summary>
        /// Produces the archive under the size budget: the per-file budget
        /// shrinks until the compressed result fits <paramref name="maxBytes"/>;
        /// returns null when there is nothing to send or the budget cannot fit
        /// even the shortest tails.
        /// </summary>
        public byte[]? Build(int maxBytes = MaxArchiveBytes) {
            if (_entries.Count == 0) return null;
            int budget = MaxEntryChars;
            // The budget halves on each retry, from 8,388,608 characters down to 4,096 on the
            // twelfth attempt. If that still does not fit, the result is null.
            for (int attempt = 0; attempt < 12; attempt++) {
                byte[] archive = Write(budget);
                if (archive.Length <= maxBytes) return archive;
                budget /= 2;
            }
            return null;
        }

        private byte[] Write(int budget) {
            using var output = new MemoryStream();
            // leaveOpen lets the stream be read after the zip is disposed. Disposal is what writes
            // the central directory, so ToArray must come after it.
            using (var zip = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true)) {
                foreach (var entry in _entries) {
                    string text = entry.Value.Length > budget
                        ? TruncatedNote + entry.Value[^budget..]
                        : entry.Value;
                    using Stream destination = zip.CreateEntry(entry.Key, CompressionLevel.Optimal).Open();
                    // UTF-8 is written without a BOM, so the truncation note is the first thing in
                    // a trimmed entry.
                    byte[] bytes = new UTF8Encoding(false).GetBytes(text);
                    destination.Write(bytes, 0, bytes.Length);
                }
            }
            return output.ToArray();
        }
    }

    /// <summary>
    /// The selection of the sending path. The managed channel is the preferred
    /// one and requires an enrolled device token; a device that has a token
    /// never falls back to the unauthenticated path.
    /// </summary>
    public sealed class DiagnosticDestination {
        public Uri Endpoint { get; }
        public bool IsAnonymous { get; }

        private DiagnosticDestination(Uri endpoint, bool anonymous) {
            Endpoint = endpoint;
            IsAnonymous = anonymous;
        }

        public static DiagnosticDestination? Choose(Uri? managedApiBase, bool hasDeviceToken,
            Uri? anonymousEndpoint) {
            // A device token selects the managed path only with an absolute HTTPS base.
            if (hasDeviceToken && managedApiBase != null && IsHttps(managedApiBase))
                return new DiagnosticDestination(DiagnosticUpload.EndpointOf(managedApiBase), false);
            // With a token but no usable HTTPS base, the result is no destination at all rather
            // than the anonymous endpoint.
            if (hasDeviceToken) return null; // managed channel without an HTTPS API base
            var anonymous = anonymousEndpoint == null ? null
                : DiagnosticUpload.ParseEndpoint(anonymousEndpoint.OriginalString);
            return anonymous != null ? new DiagnosticDestination(anonymous, true) : null;
        }

        private static bool IsHttps(Uri address)
            => address.IsAbsoluteUri && string.Equals(address.Scheme, "https", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Additional diagnostic metadata; the defaults are used when a value is
    /// not known.
    /// </summary>
    public sealed class DiagnosticMetadata {
        public string Source { get; set; } = "service";
        public string ProductVersion { get; set; } = "0.0.0";
        public string OsVersion { get; set; } = "10.0";
        public string Architecture { get; set; } = "x64";
        public string Locale { get; set; } = "fr-CA";
        public DateTimeOffset ClientTimestamp { get; set; } = DateTimeOffset.UtcNow;
        public long? MsiErrorCode { get; set; }
        public string? UserMessage { get; set; }
    }
}
