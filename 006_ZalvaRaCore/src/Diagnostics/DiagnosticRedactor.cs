using System.Text;
using System.Text.RegularExpressions;

namespace ZalvaRa.Core.Diagnostics {
    /// <summary>
    /// Local desensitizer of diagnostic archives: every sensitive value
    /// (tokens, secrets, installation and activation keys, SIDs, profile
    /// names and the supplied local identities) is replaced by the same
    /// neutral mask.
    /// </summary>
    public static class DiagnosticRedactor {
        /// <summary>
        /// Every sensitive value becomes the same mask. Several patterns skip text already equal to
        /// the mask, so a second pass leaves masked values unchanged.
        /// </summary>
        public const string Mask = "****";
        public const int MinIdentityLength = 3;
        private const string SecretNames = "private[_ ]?key|preshared[_ ]?key|preshared|psk|password|passwd|passphrase|client[_-]?secret|secret|api[_-]?key|access[_-]?token|refresh[_-]?token|device[_-]?token|id[_-]?token|token|install[_-]?key|activation[_-]?key|nip|pin|code[_ ]?nip|totp|otp|cle[_-]?api|mot[_-]?de[_-]?passe|envelope|enveloppe|proof|preuve|challenge|d[ée]fi";
        private const string InstallKeySymbol = "[A-HJ-NP-Za-hj-np-z2-9]";
        private const string InstallKeyUpperSymbol = "[A-HJ-NP-Z2-9]";
        /// <summary>
        /// Each regex stops after two seconds and throws RegexMatchTimeoutException. Redact catches
        /// this and falls back to processing line by line.
        /// </summary>
        private static readonly TimeSpan _timeout = TimeSpan.FromSeconds(2);

        private static readonly Regex _pem = new(
            @"-----BEGIN [A-Z0-9 ]{1,64}-----[\s\S]*?(?:-----END [A-Z0-9 ]{1,64}-----|$)",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _jwt = new(
            @"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]{2,}(?:\.[A-Za-z0-9_-]*){2,4}",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _authorization = new(
            @"(?<key>\bauthorization\b)(?<separator>""?\s*[=:]\s*""?)(?!\*\*\*\*)(?:(?:bearer|basic|negotiate)\s+)?[^\s"",;}]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _bearer = new(
            @"(?<key>\bbearer)(?<separator>\s+)(?!\*\*\*\*)[^\s"",;}]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _apiKey = new(
            @"(?<![A-Za-z0-9])vpnk_[A-Za-z0-9_-]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _pinKeyword = new(
            @"(?<key>\b(?:nip|pin|totp|otp)\b[^\r\n0-9A-Za-z]{0,20}(?:[A-Za-zÀ-ÿ]+[^\r\n0-9A-Za-zÀ-ÿ]{1,5}){0,2})\d{6,10}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _secretAssignment = new(
            @"(?<key>(?<![A-Za-z0-9])(?:" + SecretNames + @")(?![A-Za-z0-9]))(?<separator>[""']?\s*[=:]\s*)(?:(?<quote>[""'])(?<quoted>[^""'\r\n]*)\k<quote>|(?!\*\*\*\*)(?<bare>[^\r\n]+))",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        /// <summary>
        /// This matches 43 base64 characters plus an optional padding sign, with the last character
        /// limited to values whose low bits are zero, which is the shape of a 32-byte value.
        /// Percent-encoded "+", "/" and "=" count as single characters.
        /// </summary>
        private static readonly Regex _base64Key = new(
            @"(?<![A-Za-z0-9+/_%-])(?:[A-Za-z0-9+/_-]|%2[BbFf]){42}[AEIMQUYcgkosw048](?:=|%3[Dd])?(?![A-Za-z0-9+/_=%-])",
            RegexOptions.CultureInvariant, _timeout);
        // Simple installation keys: five alphanumeric characters by default,
        // grouped in blocks of five with dashes (optionally bracketed and
        // surrounded by spaces).
        private static readonly Regex _installKeyDashed = new(
            @"(?<![A-Za-z0-9])\[?[0-9A-Za-z]{5}\]?(?:[ \t]*-[ \t]*\[?[0-9A-Za-z]{5}\]?){4}(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant, _timeout);
        // Five-character blocks, each individually bracketed, separated by
        // nothing, spaces, tabs or dashes: [23456]-[34567]-[45678]-[56789]-[6789A].
        private static readonly Regex _installKeyBracketed = new(
            @"\[[0-9A-Za-z]{5}\](?:[ \t-]*\[[0-9A-Za-z]{5}\]){4}",
            RegexOptions.CultureInvariant, _timeout);
        // Any 25-character token of the installation key alphabet with partial
        // bracketing or separators, spanning at most three characters between
        // each valid character. Requires a valid character at the start and end
        // so trimming does not accidentally mask unrelated bracketed text.
        private static readonly Regex _installKeyLoose = new(
            @"(?<![A-Za-z0-9])\[?(?:[A-HJ-NP-Za-hj-np-z2-9][-\[\] \t]{0,3}){24}[A-HJ-NP-Za-hj-np-z2-9]\]?(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _installKeySpaced = new(
            @"(?<![A-Za-z0-9])[A-HJ-NP-Z2-9]{5}(?:[ \t]+[A-HJ-NP-Z2-9]{5}){4}(?![A-Za-z0-9])",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _installKeyCompact = new(
            // The installation key alphabet: letters except I and O, digits 2
            // through 9; "0" and "1" are excluded. Letters and digits mixed.
            @"\b(?=[A-Za-z]*[2-9])(?=[2-9]*[A-Za-z])[A-HJ-NP-Za-hj-np-z2-9]{25}\b",
            RegexOptions.CultureInvariant, _timeout);
        // Same alphabet, uppercase only and without a required mix of letters
        // and digits: the ordinary case for a token read off a screen.
        private static readonly Regex _installKeyUpperCompact = new(
            @"\b[A-HJ-NP-Z2-9]{25}\b",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _installKeyKeyword = new(
            // Keyword-anchored: a 25-character token up to two short words after
            // "key", "clé"/"cle", "activation" or "installation".
            @"(?<key>\b(?:key|cl[ée]|activation|installation)\b[^\r\n0-9A-Za-z]{0,20}(?:[A-Za-z]+[^\r\n0-9A-Za-z]{1,5}){0,2})[A-HJ-NP-Za-hj-np-z2-9]{25}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _activationKey = new(
            @"\b[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}-[0-9A-Za-z]{4}\b",
            RegexOptions.CultureInvariant, _timeout);
        // Compact 16-character base32 keys (alphabet 0-9 A-Z minus I L O U),
        // mixed letters and digits; the uppercase form is masked by the next
        // regex whatever its mix.
        private static readonly Regex _compactKey = new(
            @"\b(?=[A-Za-z]*[0-9])(?=[0-9]*[A-Za-z])[0-9A-HJKMNP-TV-Za-hjkmnp-tv-z]{16}\b",
            RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _upperCompactKey = new(
            @"\b[0-9A-HJKMNP-TV-Z]{16}\b", RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _keywordCompactKey = new(
            @"(?<key>\b(?:key|cl[ée]|activation|installation)\b[^\r\n0-9A-Za-z]{0,20}(?:[A-Za-z]+[^\r\n0-9A-Za-z]{1,5}){0,2})[0-9A-HJKMNP-TV-Za-hjkmnp-tv-z]{16}\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        private static readonly Regex _sid = new(
            @"\bS-1-\d+(?:-\d+)+\b", RegexOptions.CultureInvariant, _timeout);
        // The profile name stops at a path separator, a quote or a line end, so
        // what follows the path on the same line is kept as is.
        private static readonly Regex _profilePath = new(
            @"(?<prefix>(?:\b[A-Za-z]:)?[\\/](?:Users|Documents and Settings)[\\/])(?!(?:Public|Default|All Users|\*\*\*\*)(?:[\\/""\s]|$))[^\\/\r\n""<>|:*?]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);

        public static string Redact(string text) => Redact(text, null);

        public static string Redact(string text, IEnumerable<string>? identities) {
            if (text == null) throw new ArgumentNullException(nameof(text));
            var names = IdentityPattern(identities);

            // The whole text is processed first; on a regex timeout the lines
            // are processed independently, so a pathological input degrades
            // only its own line, never a whole file.
            try {
                // PEM blocks are removed first because their multi-line bodies would otherwise be
                // partly consumed by the line-based patterns below.
                return Apply(_pem.Replace(text, Mask), names);
            }
            catch (RegexMatchTimeoutException) {
                // Splitting on "\n" keeps any "\r" at the end of each line, and the join restores
                // the original line breaks.
                var lines = text.Split('\n');
                bool inPem = false;
                for (int i = 0; i < lines.Length; i++) {
                    if (inPem) {
                        // Body lines of a multi-line PEM block are masked up to its end marker.
                        inPem = lines[i].IndexOf("-----END ", StringComparison.Ordinal) < 0;
                        lines[i] = Mask;
                        continue;
                    }
                    int begin = lines[i].LastIndexOf("-----BEGIN ", StringComparison.Ordinal);
                    inPem = begin >= 0 && lines[i].IndexOf("-----END ", begin, StringComparison.Ordinal) < 0;
                    try {
                        lines[i] = Apply(_pem.Replace(lines[i], Mask), names);
                    }
                    catch (RegexMatchTimeoutException) {
                        // If a diagnostic exposure cannot be bounded, mask the
                        // complete pathological line rather than guess a work budget.
                        lines[i] = Mask;
                    }
                }
                return string.Join("\n", lines);
            }
        }

        private static string Apply(string text, Regex? names) {
            string result = _jwt.Replace(text, Mask);
            // Key-preserving replacements keep the label and separator, so logs still show which
            // field was hidden.
            result = _authorization.Replace(result, "${key}${separator}" + Mask);
            result = _bearer.Replace(result, "${key}${separator}" + Mask);
            result = _apiKey.Replace(result, Mask);
            result = _pinKeyword.Replace(result, "${key}" + Mask);
            // A quoted value keeps its quotes around the mask. A bare value is masked up to the
            // end of the line.
            result = _secretAssignment.Replace(result, match =>
                match.Groups["quote"].Success
                    ? match.Groups["key"].Value + match.Groups["separator"].Value + match.Groups["quote"].Value + Mask + match.Groups["quote"].Value
                    : match.Groups["key"].Value + match.Groups["separator"].Value + Mask);
            result = _base64Key.Replace(result, Mask);
            result = _installKeyDashed.Replace(result, Mask);
            result = _installKeyBracketed.Replace(result, Mask);
            result = _installKeySpaced.Replace(result, Mask);
            result = _installKeyCompact.Replace(result, Mask);
            result = _installKeyUpperCompact.Replace(result, Mask);
            result = _installKeyKeyword.Replace(result, "${key}" + Mask);
            // The loose pattern runs after the stricter ones and only masks matches that
            // LooksLikeKey accepts.
            result = _installKeyLoose.Replace(result, match => LooksLikeKey(match.Value) ? Mask : match.Value);
            result = _activationKey.Replace(result, Mask);
            result = _compactKey.Replace(result, Mask);
            result = _upperCompactKey.Replace(result, Mask);
            result = _keywordCompactKey.Replace(result, "${key}" + Mask);
            result = _sid.Replace(result, Mask);
            result = _profilePath.Replace(result, "${prefix}" + Mask);
            return names == null ? result : names.Replace(result, Mask);
        }

        // Guards the loose fallback against masking ordinary prose: a match
        // must contain a digit or no lowercase letter to look like a generated
        // token, not just 25 consecutive letters from some surrounding words.
        private static bool LooksLikeKey(string text) {
            bool hasLowerLetter = false;
            foreach (char character in text) {
                if (character is >= '0' and <= '9') return true;
                if (character is >= 'a' and <= 'z') hasLowerLetter = true;
            }
            return !hasLowerLetter;
        }

        /// <summary>
        /// A literal alternation from the supplied local identities, anchored
        /// on alphanumeric boundaries: a letter or digit on either side cancels
        /// the match. This keeps "user1Laptop" intact while masking an isolated
        /// "user1" — the latter being how the usernames appear inside the
        /// agent's logs, distinct from the folder name under the profile root
        /// (which <see cref="_profilePath"/> already handles).
        /// </summary>
        private static Regex? IdentityPattern(IEnumerable<string>? identities) {
            if (identities == null) return null;
            var terms = new List<string>();
            foreach (string identity in identities) {
                string value = (identity ?? string.Empty).Trim();
                // Identities shorter than three or longer than 256 characters are ignored, so
                // short names do not mask common fragments.
                if (value.Length < MinIdentityLength || value.Length > 256) continue;
                string escaped = Regex.Escape(value);
                if (!terms.Contains(escaped)) terms.Add(escaped);
            }
            if (terms.Count == 0) return null;
            // Longest terms come first so the alternation masks "user12" whole instead of stopping
            // at "user1".
            terms.Sort((left, right) => right.Length.CompareTo(left.Length));
            var pattern = new StringBuilder(@"(?<![A-Za-z0-9])(?:");
            pattern.Append(string.Join("|", terms));
            pattern.Append(@")(?![A-Za-z0-9])");
            // IgnoreCase masks an identity whatever its capitalisation in the logs.
            return new Regex(pattern.ToString(), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, _timeout);
        }
    }
}
