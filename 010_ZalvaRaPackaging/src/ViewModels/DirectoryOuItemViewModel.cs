using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using ZalvaRa.Presentation;
using ZalvaRa.Packaging.Api;
using ZalvaRa.Packaging.Resources;

namespace ZalvaRa.Packaging.ViewModels;

/// <summary>
/// ViewModel elementu drzewa OU — wzorzec Load-on-Expand.
///
/// Każdy węzeł może być w jednym z dwóch trybów:
///
/// 1. Węzeł zwykły (z API):
///    - Ma HasChildren=false lub HasChildren=true.
///    - Jeśli HasChildren=true, startuje z jednym placeholder'em TreeItem
///      w Children (aby WPF pokazał strzałkę expand).
///    - Gdy użytkownik rozwinie węzeł (IsExpanded=true), [DirectoryPickerViewModel.RequestExpand] wywołuje
///      API po rzeczywistych dzieci i zastępuje placeholder.
///
/// 2. Placeholder (UI-only):
///    - IsPlaceholder=true, UnitGuid=Guid.Empty.
///    - Istnieje tylko żeby WPF pokazał TreeViewItem (strzałkę expand).
///    - Nie wywołuje API.
///
/// WPF TreeView używa HierarchicalDataTemplate do renderowania.
/// Binding na IsExpanded / IsSelected działa dzięki temu że
/// TreeViewItem ViewModels muszą być jedyną kopią (nie wrappery XAML).
/// </summary>
public sealed partial class DirectoryOuItemViewModel : ObservableObject
{
    private readonly DirectoryPickerViewModel _owner;
    private readonly CultureInfo _culture;

    public ObservableCollection<DirectoryOuItemViewModel> Children { get; } = [];

    /// <summary>Węzeł zwykły z API.</summary>
    public DirectoryOuItemViewModel(DirectoryOu unit, DirectoryOuItemViewModel? parent, DirectoryPickerViewModel owner, CultureInfo culture)
    {
        ArgumentNullException.ThrowIfNull(unit);
        ArgumentNullException.ThrowIfNull(owner);

        _owner = owner;
        _culture = culture;
        Id = unit.UnitGuid;
        // A missing name becomes an empty string, so Name is never null.
        Name = unit.Name ?? string.Empty;
        Parent = parent;
        // A null HasChildren from the API counts as false, so such a node gets no placeholder and
        // can never be expanded.
        HasChildren = unit.HasChildren == true;

        // Jeśli węzeł ma dzieci — daj mu jeden placeholder żeby WPF
        // pokazał strzałkę expand. Load-on-Expand zastępie go przy IsExpanded=true.
        if (HasChildren)
            Children.Add(new DirectoryOuItemViewModel(parent: this, culture));
    }

    /// <summary>Placeholder UI-only — daje WPF-owi strzałkę expand.</summary>
    private DirectoryOuItemViewModel(DirectoryOuItemViewModel? parent, CultureInfo culture)
    {
        _culture = culture;
        Parent = parent;
        IsPlaceholder = true;
        Name = PackagerText.Format("Directory_TreeLoading", culture);
    }

    public Guid Id { get; }
    public string Name { get; }
    public DirectoryOuItemViewModel? Parent { get; }
    public bool IsPlaceholder { get; }

    /// <summary>
    /// Czy ten węzeł może mieć dzieci.
    /// Zawsze false dla placeholder'a.
    /// Ustawiane z danych API przy tworzeniu, aktualizowane przez SetChildren().
    /// </summary>
    public bool HasChildren { get; private set; }

    /// <summary>
    /// Czy dzieci są rzeczywiście załadowane przez API.
    /// Ustawia SetChildren() po RequestExpand.
    /// </summary>
    public bool IsLoaded { get; private set; }

    /// <summary>
    /// Name + hint o lazy-loading — do AutomationProperties.Name w Řādku drzewa.
    /// Hint znika wraz z IsLoaded (po pierwszym expand).
    /// </summary>
    public string AccessibleName
    {
        get
        {
            // The hint text is shown only while a real node still has unloaded children;
            // placeholders and loaded nodes report just Name.
            if (!IsPlaceholder && !IsLoaded && HasChildren)
                return PackagerText.Format("Directory_TreeNodeName", _culture, Name);
            return Name;
        }
    }

    /// <summary>
    /// The override returns a fixed text, so it does not vary with Name or Id.
    /// </summary>
    public override string ToString() => "DirectoryOuItemViewModel";

    /// <summary>
    /// Zastępuje dzieci po załadowaniu z API (RequestExpand).
    /// Placeholder (jeśli istniał) zostaje usunięty.
    /// </summary>
    internal void SetChildren(IEnumerable<DirectoryOuItemViewModel> children)
    {
        // Clear removes the placeholder together with any earlier children, so calling this twice
        // replaces the list rather than appending to it.
        Children.Clear();
        foreach (var child in children) Children.Add(child);
        IsLoaded = true;
        // After a load, HasChildren follows the real result, so an empty answer hides the expand
        // arrow and drops the loading hint from AccessibleName.
        HasChildren = Children.Count > 0;
        // HasChildren and IsLoaded are plain properties, so the change notices are raised by hand;
        // AccessibleName depends on both and has to be raised too.
        OnPropertyChanged(nameof(HasChildren));
        OnPropertyChanged(nameof(IsLoaded));
        OnPropertyChanged(nameof(AccessibleName));
    }

    // ── IsExpanded — ładuj dzieci via API ─────────────────────

    /// <summary>
    /// Czy węzeł jest rozwinięty w drzewie.
    /// </summary>
    [ObservableProperty]
    private bool _isExpanded;

    /// <summary>
    /// Gdy węzeł jest rozwijany: wywołanie API po dzieci.
    /// </summary>
    partial void OnIsExpandedChanged(bool value)
    {
        // Loads only on the first expand of a real node with children: once SetChildren sets
        // IsLoaded, or while IsLoading is true, re-expanding does not call the owner again.
        // Collapsing never clears loaded children.
        if (value && !IsPlaceholder && !IsLoaded && !IsLoading && HasChildren)
            _owner?.RequestExpand(this);
    }

    // ── IsSelected — pokaż szczegóły ─────────────────────────

    /// <summary>
    /// Czy węzeł jest wybrany w drzewie.
    /// Gdy zostanie wybrany — prosi ownera (RequestShowUnit) o załadowanie danych.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    /// <summary>
    /// Gdy węzeł jest wybrany — wywołuje RequestShowUnit.
    /// </summary>
    partial void OnIsSelectedChanged(bool value)
    {
        // Deselection (value false) does nothing; only a real node gaining selection asks the
        // owner to show its details.
        if (value && !IsPlaceholder)
            _owner?.RequestShowUnit(this);
    }

    // ── IsLoading — spinner ─────────────────────────────────

    /// <summary>
    /// Czy ten węzeł jest aktualnie ładowany.
    /// Pokazuje spinner zamiast strzałki expand podczas Load-on-Expand.
    /// Ustawia DirectoryPickerViewModel.RequestExpand.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;
}
