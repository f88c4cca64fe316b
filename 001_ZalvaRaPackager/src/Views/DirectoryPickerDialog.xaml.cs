using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Views;

// Folder picker with two navigation modes - a live cascading tree for browsing and a
// flat descendant table for jump-typing a folder path. The dialog is presentation only:
// both modes share the picker view model.
internal sealed partial class DirectoryPickerDialog : Window
{
    private readonly DirectoryPickerViewModel _picker;

    public DirectoryPickerDialog(DirectoryPickerViewModel picker)
    {
        ArgumentNullException.ThrowIfNull(picker);

        InitializeComponent();
        _picker = picker;
        DataContext = picker;

        picker.CloseRequested += OnCloseRequested;
        // Detaching on Closed stops the view model, which may outlive this window, from calling
        // into a closed dialog through this handler.
        Closed += (_, _) => picker.CloseRequested -= OnCloseRequested;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus on load, ready to type.
        QueryBox.Focus();

        // Roots load after the window is shown, so the tree fills in place rather than delaying
        // construction.
        if (_picker.LoadRootsCommand.CanExecute(null)) _picker.LoadRootsCommand.Execute(null);
    }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        // Cancel leaves Chosen null.
        if (IsVisible) DialogResult = _picker.Chosen is not null;
    }

    private void OnTableKeyDown(object sender, KeyEventArgs e)
    {
        // Only bare Enter chooses; modified Enter keeps its grid meaning.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Marking Enter handled keeps the DataGrid from moving the selection to the next row
            // before the choice is made.
            e.Handled = true;
            Choose();
        }
    }

    private void OnTableDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-click chooses the folder the row represents. The originating element is
        // checked: a DataGrid's headers are clickable and user-resizable, and a header
        // double-click must not dismiss the dialog choosing the row beneath the pointer.
        if (e.OriginalSource is DependencyObject source
            && Ancestor<DataGridRow>(source) is not null)
            Choose();
    }

    private void Choose()
    {
        // CanExecute is checked first so a key or double-click with nothing valid selected does
        // nothing.
        if (_picker.ChooseCommand.CanExecute(null)) _picker.ChooseCommand.Execute(null);
    }

    // Walks the visual tree where the element is a visual, otherwise the logical tree: the
    // double-click originates on visuals (cell presenters, TextBlocks, the grid's internal
    // scroll host) that have no logical parent, while pure logical hosts (Run elements) have
    // no visual parent.
    private static T? Ancestor<T>(DependencyObject element) where T : DependencyObject
    {
        // Returns null when no ancestor of type T exists, once the walk reaches a root with no
        // parent.
        while (element is not null && element is not T)
            element = element is System.Windows.Media.Visual
                ? System.Windows.Media.VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        return element as T;
    }
}
