using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

// Collects the new one-time secret.
internal sealed partial class OneTimeSecretView : UserControl
{
    /// <summary>
    /// Only the generated initialisation; the markup holds the layout.
    /// </summary>
    public OneTimeSecretView() => InitializeComponent();
}
