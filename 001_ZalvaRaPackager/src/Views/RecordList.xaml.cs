/*
 * Shows a list of records either as a sortable grid (Table) or as cards, and keeps the shown
 * selection in step with a two-way SelectedItem property. The grid's columns are rebuilt from the
 * Columns collection on every change, with one fixed actions column always kept last. A
 * right-click, the menu key or the per-row more button builds a fresh context menu from the
 * record's Actions. When ActivateFirstAction is set, a double-click or Enter runs the first action
 * instead. Mouse-wheel input is passed to the parent, so the enclosing page scrolls rather than
 * the list.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using ZalvaRa.Packaging.ViewModels;

namespace ZalvaRa.Packager.Views;

/// <summary>
/// The data surface of a settings page: a sortable grid or a card grid, behind one
/// <c>SelectedItem</c>. The trailing more-menu column is added by the code-behind.
/// </summary>
internal sealed partial class RecordList : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(RecordList));

    /// <summary>
    /// Binds two-way by default, so a binding on SelectedItem writes the user's choice back to its
    /// source without naming a mode.
    /// </summary>
    public static readonly DependencyProperty SelectedItemProperty =
        DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(RecordList),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IsCardViewProperty =
        DependencyProperty.Register(nameof(IsCardView), typeof(bool), typeof(RecordList),
            new PropertyMetadata(false));

    public static readonly DependencyProperty CardTemplateProperty =
        DependencyProperty.Register(nameof(CardTemplate), typeof(DataTemplate), typeof(RecordList));

    /// <summary>
    /// Defaults to 300 device-independent units.
    /// </summary>
    public static readonly DependencyProperty CardWidthProperty =
        DependencyProperty.Register(nameof(CardWidth), typeof(double), typeof(RecordList),
            new PropertyMetadata(300.0));

    public static readonly DependencyProperty ListNameProperty =
        DependencyProperty.Register(nameof(ListName), typeof(string), typeof(RecordList),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// The change callback copies each new value into the header of the actions column. The header
    /// stays unset until a value other than the empty default is assigned.
    /// </summary>
    public static readonly DependencyProperty ActionsHeaderProperty =
        DependencyProperty.Register(nameof(ActionsHeader), typeof(string), typeof(RecordList),
            new PropertyMetadata(string.Empty, OnActionsHeaderChanged));

    public static readonly DependencyProperty ActivateFirstActionProperty =
        DependencyProperty.Register(nameof(ActivateFirstAction), typeof(bool), typeof(RecordList),
            new PropertyMetadata(false));

    /// <summary>
    /// Created once in the constructor and re-appended after every rebuild, so it stays the grid's
    /// last column.
    /// </summary>
    private readonly DataGridTemplateColumn _actionsColumn;

    public RecordList()
    {
        // Runs first, because the template and style for the actions column are read from the
        // control's resources, which the XAML loads.
        InitializeComponent();
        _actionsColumn = new DataGridTemplateColumn
        {
            CellTemplate = (DataTemplate)Resources["MoreCellTemplate"],
            CellStyle = (Style)Resources["MoreCellStyle"],
            Width = DataGridLength.Auto,
            CanUserResize = false,
            CanUserSort = false,
        };
        // Added here so the grid has its actions column even if Columns never changes.
        Table.Columns.Add(_actionsColumn);
        // Subscribed after the first add, so only later edits to Columns trigger a rebuild.
        Columns.CollectionChanged += OnColumnsChanged;
    }

    /// <summary>
    /// The rows of the grid and the cards.
    /// </summary>
    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public object? SelectedItem
    {
        get => GetValue(SelectedItemProperty);
        set => SetValue(SelectedItemProperty, value);
    }

    public bool IsCardView
    {
        get => (bool)GetValue(IsCardViewProperty);
        set => SetValue(IsCardViewProperty, value);
    }

    public DataTemplate? CardTemplate
    {
        get => (DataTemplate?)GetValue(CardTemplateProperty);
        set => SetValue(CardTemplateProperty, value);
    }

    public double CardWidth
    {
        get => (double)GetValue(CardWidthProperty);
        set => SetValue(CardWidthProperty, value);
    }

    public string ListName
    {
        get => (string)GetValue(ListNameProperty);
        set => SetValue(ListNameProperty, value);
    }

    /// <summary>
    /// The grid's data columns. The more-menu column is appended after them by the code-behind.
    /// </summary>
    public ObservableCollection<DataGridColumn> Columns { get; } = [];

    public string ActionsHeader
    {
        get => (string)GetValue(ActionsHeaderProperty);
        set => SetValue(ActionsHeaderProperty, value);
    }

    /// <summary>
    /// Converts a mouse double-click or an Enter on a row or card into an invocation of its first more-menu action.
    /// </summary>
    public bool ActivateFirstAction
    {
        get => (bool)GetValue(ActivateFirstActionProperty);
        set => SetValue(ActivateFirstActionProperty, value);
    }

    /// <summary>
    /// A selection cleared while the control is not live (unloading, no data) is not passed on.
    /// </summary>
    internal void OnInnerSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The sender is either the grid or the card list, so both views feed the same
        // SelectedItem.
        var item = ((Selector)sender).SelectedItem;
        // A null coming from an unloaded control, a missing DataContext or missing items is
        // dropped. This stops the bound view-model selection from being wiped while the view is
        // torn down.
        if (item is null && (DataContext is null || ItemsSource is null || !IsLoaded))
        {
            return;
        }

        // Skipping an equal value avoids a needless write when SelectedItem, pushed back into the
        // inner selector, raises this event again.
        if (!Equals(SelectedItem, item))
        {
            SelectedItem = item;
        }
    }

    private static void OnActionsHeaderChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        => ((RecordList)sender)._actionsColumn.Header = e.NewValue;

    /// <summary>
    /// Walks up from the element until a T is found, returning the element itself if it already is
    /// one, or null at the top. Visual and 3D elements use the visual parent; others, such as text
    /// content elements, use the logical parent.
    /// </summary>
    private static T? Ancestor<T>(DependencyObject? element) where T : DependencyObject
    {
        while (element is not null and not T)
        {
            element = element is Visual or Visual3D
                ? VisualTreeHelper.GetParent(element)
                : LogicalTreeHelper.GetParent(element);
        }

        return element as T;
    }

    /// <summary>
    /// Matches the Apps key or Shift+F10. WPF reports F10 as Key.System with the real key in
    /// SystemKey, so both forms are checked.
    /// </summary>
    private static bool IsMenuKey(KeyEventArgs e)
        => e.Key == Key.Apps
           || (e.Key == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift)
           || (e.Key == Key.System && e.SystemKey == Key.F10 && Keyboard.Modifiers == ModifierKeys.Shift);

    /// <summary>
    /// True when the event started inside a button, text box or combo box. Those controls keep
    /// their own meaning for clicks and Enter.
    /// </summary>
    private static bool FromInnerControl(object source)
        => source is DependencyObject element
           && (Ancestor<ButtonBase>(element) is not null
               || Ancestor<TextBoxBase>(element) is not null
               || Ancestor<ComboBox>(element) is not null);

    private static void OpenMenu(IListRecord record, FrameworkElement target, PlacementMode placement)
    {
        // A new menu is built for each opening, so it always reflects the record's current
        // actions.
        var menu = new ContextMenu { PlacementTarget = target, Placement = placement };
        AutomationProperties.SetName(menu, record.ActionsLabel);

        // One separator is placed before the first destructive action that has items above it. For
        // [Edit, Delete, Remove], with Delete and Remove destructive, the menu is Edit, separator,
        // Delete, Remove. A destructive first action gets no separator.
        var separatorAdded = false;
        foreach (var action in record.Actions)
        {
            if (action.IsDestructive && !separatorAdded && menu.Items.Count > 0)
            {
                menu.Items.Add(new Separator());
                separatorAdded = true;
            }

            menu.Items.Add(new MenuItem { Header = action.Label, Command = action.Command });
        }

        // OfType skips the separator, so keyboard focus lands on the first real menu item.
        menu.Opened += (_, _) => menu.Items.OfType<MenuItem>().FirstOrDefault()?.Focus();
        // On close, focus returns to the row or card, unless an action has hidden or removed it.
        menu.Closed += (_, _) =>
        {
            if (target.IsVisible)
            {
                target.Focus();
            }
        };
        menu.IsOpen = true;
    }

    /// <summary>
    /// Only the first action is tried, and only if its command exists and CanExecute(null) is true.
    /// The result tells callers whether to mark the event handled, so an input that ran nothing
    /// keeps its default behaviour.
    /// </summary>
    private static bool RunFirstAction(IListRecord record)
    {
        if (record.Actions.Count > 0)
        {
            var command = record.Actions[0].Command;
            if (command is not null && command.CanExecute(null))
            {
                command.Execute(null);
                return true;
            }
        }

        return false;
    }

    private void OnColumnsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A full rebuild runs for every kind of change. Clearing first means columns that are
        // still in Columns are not added twice, and the actions column ends up last again.
        Table.Columns.Clear();
        foreach (var column in Columns)
        {
            Table.Columns.Add(column);
        }

        Table.Columns.Add(_actionsColumn);
    }

    private void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // The more button sits in an actions cell, so its DataContext is that row's record.
        if (sender is Button { DataContext: IListRecord record } button)
        {
            SelectedItem = record;
            OpenMenu(record, button, PlacementMode.Bottom);
            e.Handled = true;
        }
    }

    private void OnTableKeyDown(object sender, KeyEventArgs e)
    {
        // Keys from a button, such as the more button, are left to that button. Nothing happens
        // while no record is selected.
        if (e.OriginalSource is ButtonBase || Table.SelectedItem is not IListRecord record)
        {
            return;
        }

        if (IsMenuKey(e))
        {
            // A row scrolled out of view may have no container, so the menu anchors to the whole
            // grid instead.
            FrameworkElement? row = Table.ItemContainerGenerator.ContainerFromItem(record) as DataGridRow;
            OpenMenu(record, row ?? Table, PlacementMode.Bottom);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && ActivateFirstAction && !FromInnerControl(e.OriginalSource))
        {
            e.Handled = RunFirstAction(record);
        }
    }

    private void OnTableRightClick(object sender, MouseButtonEventArgs e)
    {
        // Setting Table.SelectedItem goes through OnInnerSelectionChanged, which updates
        // SelectedItem.
        if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject) is { Item: IListRecord record } row)
        {
            Table.SelectedItem = record;
            OpenMenu(record, row, PlacementMode.MousePoint);
            e.Handled = true;
        }
    }

    private void OnTableDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks inside buttons or editors are left alone, even when activation is enabled.
        if (!ActivateFirstAction || FromInnerControl(e.OriginalSource))
        {
            return;
        }

        if (Ancestor<DataGridRow>(e.OriginalSource as DependencyObject) is { Item: IListRecord record })
        {
            e.Handled = RunFirstAction(record);
        }
    }

    private void OnCardsKeyDown(object sender, KeyEventArgs e)
    {
        // Only keys whose source is the card container itself are handled. Typing in controls
        // inside a card reaches here with another source and is ignored.
        if (e.OriginalSource is not ListBoxItem { DataContext: IListRecord record } card)
        {
            return;
        }

        if (IsMenuKey(e))
        {
            SelectedItem = record;
            OpenMenu(record, card, PlacementMode.Bottom);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && ActivateFirstAction)
        {
            SelectedItem = record;
            e.Handled = RunFirstAction(record);
        }
    }

    private void OnCardsRightClick(object sender, MouseButtonEventArgs e)
    {
        // Right-clicks on inner controls keep their own behaviour, such as a text box's own
        // context menu.
        if (FromInnerControl(e.OriginalSource))
        {
            return;
        }

        if (Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject) is { DataContext: IListRecord record } card)
        {
            SelectedItem = record;
            OpenMenu(record, card, PlacementMode.MousePoint);
            e.Handled = true;
        }
    }

    private void OnCardsDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (!ActivateFirstAction || FromInnerControl(e.OriginalSource))
        {
            return;
        }

        if (Ancestor<ListBoxItem>(e.OriginalSource as DependencyObject) is { DataContext: IListRecord record })
        {
            e.Handled = RunFirstAction(record);
        }
    }

    /// <summary>
    /// Hands the wheel to the parent, so the enclosing page scrolls rather than the list.
    /// </summary>
    private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Nothing is forwarded for an already handled wheel event, or when the logical parent is
        // not a UIElement. In that case the list scrolls itself.
        if (e.Handled || Parent is not UIElement parent)
        {
            return;
        }

        // Marking the original handled stops the inner scroll viewer. A new bubbling MouseWheel
        // with the same delta is then raised on the parent, with this control as its source.
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = MouseWheelEvent,
            Source = this,
        });
    }
}
