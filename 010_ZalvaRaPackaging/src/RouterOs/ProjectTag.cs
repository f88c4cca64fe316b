using System;
using System.Globalization;
using System.Linq;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>
    /// The eight-character identifier of a project, derived from the project identifier.
    /// </summary>
    public sealed record ProjectTag
    {
        /// <summary>The number of characters in a tag.</summary>
        public const int Length = 8;

        /// <summary>
        /// The constructor is private, so a tag only comes from FromGuid or TryParse, and both give
        /// exactly Length lowercase characters.
        /// </summary>
        private ProjectTag(string value) => Value = value;

        /// <summary>The tag itself — eight lowercase ASCII characters.</summary>
        public string Value { get; }

        /// <summary>The tag derived from a project identifier.</summary>
        public static ProjectTag FromGuid(Guid projectId) =>
            new(projectId.ToString("N", CultureInfo.InvariantCulture).Substring(0, Length));

        /// <summary>Recovers a tag from its text form — normalising to lowercase — or returns false.</summary>
        public static bool TryParse(string? text, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ProjectTag? tag)
        {
            // The out value is null on every false return, matching the NotNullWhen(true)
            // contract.
            tag = null;
            // Characters outside ASCII letters and digits are refused, so an uppercase tag is
            // accepted and a tag with a hyphen or space is not.
            if (text is null || text.Length != Length || !text.All(char.IsAsciiLetterOrDigit))
            {
                return false;
            }

            // Lowercasing mirrors FromGuid's "N" format, whose hex digits are lowercase, so
            // "ABCDEF12" parses equal to the tag built from its Guid.
            tag = new ProjectTag(string.Create(Length, text, static (span, source) =>
            {
                for (var i = 0; i < span.Length; i++)
                {
                    span[i] = char.ToLowerInvariant(source[i]);
                }
            }));
            return true;
        }

        public override string ToString() => Value;
    }
}
