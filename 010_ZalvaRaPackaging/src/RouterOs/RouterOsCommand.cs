using System;

namespace ZalvaRa.Packaging.RouterOs
{
    /// <summary>
    /// One console command of a generated script, carrying both the text to send and the text to
    /// show. <see cref="Text"/> is what is sent; <see cref="MaskedText"/> is what is recorded.
    /// </summary>
    public sealed class RouterOsCommand
    {
        /// <summary>
        /// A null device name is accepted here, unlike a null text or masked text.
        /// </summary>
        public RouterOsCommand(string deviceName, string text, string maskedText)
        {
            DeviceName = deviceName;
            Text = text ?? throw new ArgumentNullException(nameof(text));
            MaskedText = maskedText ?? throw new ArgumentNullException(nameof(maskedText));
        }

        /// <summary>The name of the device this command belongs to.</summary>
        public string DeviceName { get; }

        /// <summary>The full command as entered into the router console.</summary>
        public string Text { get; }

        /// <summary>The command to record. Equal to <see cref="Text"/> when nothing is secret.</summary>
        public string MaskedText { get; }

        /// <summary>
        /// The masked text is returned, so interpolating or logging a command never shows its
        /// secret form.
        /// </summary>
        public override string ToString() => MaskedText;
    }
}
