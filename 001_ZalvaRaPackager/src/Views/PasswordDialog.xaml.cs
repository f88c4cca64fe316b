using System.Windows;
using System.Windows.Automation;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Views;

// Presents a passphrase prompt and returns only at confirmation. The secret is taken straight
// into a PasswordEntry and both boxes are cleared on the way out, so no view model holds it.
internal sealed partial class PasswordDialog : Window
{
    public PasswordDialog(PasswordPrompt prompt)
    {
        InitializeComponent();

        Prompt = prompt;
        Title = prompt.Title;
        TitleText.Text = prompt.Title;
        MessageText.Text = prompt.Message;
        // Gives screen readers the prompt title as the window name.
        AutomationProperties.SetName(this, prompt.Title);
        ConfirmationPanel.Visibility = prompt.AskConfirmation ? Visibility.Visible : Visibility.Collapsed;

        Loaded += (_, _) => PasswordBox.Focus();
    }

    /// <summary>The accepted entry; read by the caller after the dialog returns OK.</summary>
    public PasswordEntry? Entry { get; private set; }

    private PasswordPrompt Prompt { get; }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        // The confirmation is read only when the prompt asks for it; otherwise it stays null even
        // if the hidden box has text.
        Entry = new PasswordEntry(PasswordBox.Password, Prompt.AskConfirmation ? ConfirmationBox.Password : null);
        // Both boxes are cleared after the entry is built, so the secret stays only in Entry.
        PasswordBox.Clear();
        ConfirmationBox.Clear();
        DialogResult = true;
    }
}
