using System.Collections.Generic;
using System.Linq;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>
    /// A generated RouterOS console script, kept as structured data.
    /// </summary>
    /// <remarks>
    /// The generator knows which commands carry secret material, so each command keeps both
    /// forms.
    /// <para/>
    /// <see cref="Content"/> is the script to run. <see cref="MaskedContent"/> is the same script
    /// built from each command's masked text.
    /// </remarks>
    public sealed class RouterOsScript
    {
        /// <summary>
        /// Both texts are joined once here from the same header and commands, so the two forms
        /// always match line for line.
        /// </summary>
        internal RouterOsScript(IReadOnlyList<string> headerLines, IReadOnlyList<RouterOsCommand> commands)
        {
            HeaderLines = headerLines;
            Commands = commands;
            Content = Join(headerLines, commands.Select(command => command.Text));
            MaskedContent = Join(headerLines, commands.Select(command => command.MaskedText));
        }

        /// <summary>The comment block at the top of the script, shared by both forms.</summary>
        public IReadOnlyList<string> HeaderLines { get; }

        /// <summary>The generated commands, in order.</summary>
        public IReadOnlyList<RouterOsCommand> Commands { get; }

        /// <summary>The full script as it is to be entered into the router console.</summary>
        public string Content { get; }

        /// <summary>
        /// The same script with key material masked. This is the only form that may be used for
        /// logging, export or display.
        /// </summary>
        public string MaskedContent { get; }

        /// <summary>
        /// The masked form is returned, so putting a script into a log message never writes out the
        /// key material.
        /// </summary>
        public override string ToString() => MaskedContent;

        /// <summary>
        /// Every line, the last included, ends in a bare "\n"; two header lines and one command
        /// give three lines and three newlines.
        /// </summary>
        private static string Join(IEnumerable<string> header, IEnumerable<string> commands) =>
            string.Concat(header.Concat(commands).Select(line => line + "\n"));
    }
}
