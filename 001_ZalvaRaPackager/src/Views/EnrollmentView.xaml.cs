using System.Windows.Controls;

namespace ZalvaRa.Packager.Views;

// Enrols PIN factors - a code and a PIN, each entered in a password box.
internal sealed partial class EnrollmentView : UserControl
{
    /// <summary>
    /// Code-behind is only the generated initialisation; the secrets stay in the password boxes.
    /// </summary>
    public EnrollmentView() => InitializeComponent();
}
