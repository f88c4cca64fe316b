/*
 * Lets a PasswordBox be bound to a SecretEntry through the attached Entry property. Each
 * assignment detaches the box's previous Link and, for a non-null entry, creates a new one stored
 * in a private attached property. The Link copies typed text to the entry, empties the box when
 * the entry raises Cleared, and shows values the entry offers through ShowIn, both at attach time
 * and on later Prefilled events. On elements other than PasswordBox the property is stored but has
 * no effect.
 */
using System.Windows;
using System.Windows.Controls;
using ZalvaRa.Packaging.Services;

namespace ZalvaRa.Packager.Views;

/// <summary>Two-way binds a <see cref="PasswordBox"/> to a <see cref="SecretEntry"/>.</summary>
internal static class SecretBox
{
    public static readonly DependencyProperty EntryProperty =
        DependencyProperty.RegisterAttached(
            "Entry", typeof(SecretEntry), typeof(SecretBox),
            new PropertyMetadata(null, OnEntryChanged));

    /// <summary>
    /// Holds the active Link for each box, so a later Entry change can unhook the old handlers
    /// before new ones are added.
    /// </summary>
    private static readonly DependencyProperty _linkProperty =
        DependencyProperty.RegisterAttached(name: "Link", propertyType: typeof(Link), ownerType: typeof(SecretBox));

    public static SecretEntry? GetEntry(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);
        return (SecretEntry?)element.GetValue(EntryProperty);
    }

    public static void SetEntry(DependencyObject element, SecretEntry? value)
    {
        ArgumentNullException.ThrowIfNull(element);
        element.SetValue(EntryProperty, value);
    }

    private static void OnEntryChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
    {
        if (element is not PasswordBox box)
        {
            return;
        }

        ((Link?)box.GetValue(_linkProperty))?.Detach();
        // Setting null when the entry is removed leaves the box with no link and no handlers.
        box.SetValue(_linkProperty, e.NewValue is SecretEntry entry ? new Link(box, entry) : null);
    }

    private sealed class Link
    {
        private readonly PasswordBox _box;
        private readonly SecretEntry _entry;

        public Link(PasswordBox box, SecretEntry entry)
        {
            _box = box;
            _entry = entry;

            // ShowIn hands the value to a callback rather than returning it, so it is captured
            // into this local.
            var prefilled = string.Empty;
            if (entry.IsPrefilled)
            {
                entry.ShowIn(value => prefilled = value);
            }

            // The box is cleared before PasswordChanged is hooked. Text left from an earlier entry
            // therefore never reaches the new one as an edit.
            box.Clear();
            box.PasswordChanged += OnPasswordChanged;
            entry.Cleared += OnCleared;
            entry.Prefilled += OnPrefilled;

            // After the attach, so the entry sees the edit, and after the clear, which must
            // not wipe it.
            if (prefilled.Length > 0)
            {
                box.Password = prefilled;
            }
        }

        /// <summary>
        /// Removes all three subscriptions made in the constructor, so a replaced link no longer
        /// reacts to the box or its old entry.
        /// </summary>
        public void Detach()
        {
            _box.PasswordChanged -= OnPasswordChanged;
            _entry.Cleared -= OnCleared;
            _entry.Prefilled -= OnPrefilled;
        }

        /// <summary>
        /// A value prefilled after the link was made is shown in the box.
        /// </summary>
        private void OnPrefilled(object? sender, EventArgs e)
            => _entry.ShowIn(value => _box.Password = value);

        /// <summary>
        /// Every edit, including programmatic ones made after the attach, is pushed into the entry.
        /// </summary>
        private void OnPasswordChanged(object sender, RoutedEventArgs e)
            => _entry.Set(_box.Password);

        private void OnCleared(object? sender, EventArgs e)
        {
            // Only a box with text is cleared, so an already empty box makes no further edit.
            if (_box.Password.Length > 0)
            {
                _box.Clear();
            }
        }
    }
}
