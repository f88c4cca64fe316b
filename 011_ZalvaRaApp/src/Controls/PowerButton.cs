/*
 * Drives a spinner rotation from three inputs: the IsTransitioning property, whether the control
 * is loaded, and the system animation settings. Every change ends in UpdateSpin, which sets the
 * read-only IsSpinning flag. It then either starts an endless 0 to 360 degree animation on the
 * RotateTransform attached to the template's PART_Spinner element, or stops it and resets the
 * angle. The transform is rebuilt each time a template is applied. The SystemParameters
 * subscription exists only between Loaded and Unloaded.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZalvaRa.App.Controls;

// The connect control: a power button whose spinner part rotates while a transition is in flight.
internal sealed class PowerButton : Button
{
    /// <summary>
    /// Has no change callback, so setting it never affects the spinner.
    /// </summary>
    public static readonly DependencyProperty StatusTokenProperty = DependencyProperty.Register(
        nameof(StatusToken), typeof(string), typeof(PowerButton), new PropertyMetadata("Disconnected"));

    public static readonly DependencyProperty IsTransitioningProperty = DependencyProperty.Register(
        nameof(IsTransitioning), typeof(bool), typeof(PowerButton),
        new PropertyMetadata(false, OnIsTransitioningChanged));

    /// <summary>
    /// The key stays private so only this class can write IsSpinning; outside code reads it through
    /// IsSpinningProperty.
    /// </summary>
    private static readonly DependencyPropertyKey _isSpinningPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsSpinning), typeof(bool), typeof(PowerButton), new PropertyMetadata(false));

    public static readonly DependencyProperty IsSpinningProperty = _isSpinningPropertyKey.DependencyProperty;

    // One turn every 1.2 seconds.
    private static readonly Duration _turn = new(TimeSpan.FromSeconds(1.2));

    /// <summary>
    /// Null when the template has no PART_Spinner; every use checks for null first.
    /// </summary>
    private RotateTransform? _rotation;

    public PowerButton()
    {
        // The static SystemParameters event is joined in Loaded and left in Unloaded so an
        // unloaded button is not kept reachable through a static event.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public string StatusToken
    {
        get => (string)GetValue(StatusTokenProperty);
        set => SetValue(StatusTokenProperty, value);
    }

    public bool IsTransitioning
    {
        get => (bool)GetValue(IsTransitioningProperty);
        set => SetValue(IsTransitioningProperty, value);
    }

    public bool IsSpinning => (bool)GetValue(IsSpinningProperty);

    /// <summary>
    /// Both settings must be on; turning off either one stops the spinner.
    /// </summary>
    public static bool AreAnimationsAllowed => SystemParameters.ClientAreaAnimation && SystemParameters.UIEffects;

    public override void OnApplyTemplate()
    {
        // Stop the old ring before the new template replaces it, then attach a fresh rotation
        // to the new spinner (if any).
        StopRotation();
        base.OnApplyTemplate();
        // Cleared before the lookup so a template without PART_Spinner keeps no stale transform
        // from the previous template.
        _rotation = null;
        if (GetTemplateChild("PART_Spinner") is UIElement spinner)
        {
            _rotation = new RotateTransform();
            // A centred origin makes the part turn in place instead of around its top-left corner.
            spinner.RenderTransformOrigin = new Point(0.5, 0.5);
            spinner.RenderTransform = _rotation;
        }
        UpdateSpin();
    }

    private static void OnIsTransitioningChanged(DependencyObject owner, DependencyPropertyChangedEventArgs e)
        => ((PowerButton)owner).UpdateSpin();

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        UpdateSpin();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        StopRotation();
        SetValue(_isSpinningPropertyKey, false);
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null PropertyName means all properties may have changed, so it also triggers an
        // update.
        if (e.PropertyName is nameof(SystemParameters.ClientAreaAnimation) or nameof(SystemParameters.UIEffects)
            or null)
        {
            // Never touch the rotation off the owning thread.
            Dispatcher.BeginInvoke(UpdateSpin);
        }
    }

    private void UpdateSpin()
    {
        // Example: IsTransitioning is true but UIEffects is off, so spin is false, IsSpinning
        // reads false and the ring rests at angle 0.
        var spin = IsTransitioning && IsLoaded && AreAnimationsAllowed;
        SetValue(_isSpinningPropertyKey, spin);
        if (!spin)
        {
            StopRotation();
            return;
        }
        // No-op while a turn is already in flight, so repeated updates don't restart the rotation.
        if (_rotation is { HasAnimatedProperties: false })
        {
            _rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, _turn) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }

    private void StopRotation()
    {
        if (_rotation is null)
        {
            return;
        }
        // Passing null removes the animation, so the local Angle set next becomes visible.
        _rotation.BeginAnimation(RotateTransform.AngleProperty, null);
        _rotation.Angle = 0;
    }
}
