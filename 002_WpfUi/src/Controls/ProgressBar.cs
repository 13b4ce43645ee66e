/*
 * Adds a second progress value to the WPF progress bar, drawn as an indicator whose width scales
 * with that value and a marker placed at the indicator's end. Coercion keeps SecondaryValue within
 * Minimum and Maximum, and the value is coerced again whenever either bound changes.
 * OnApplyTemplate finds the two template parts, and UpdateSecondaryIndicator redraws them after
 * the template is applied, on resize, on range changes, and when SecondaryValue or IsIndeterminate
 * changes. The parts are collapsed while indeterminate, when the value is at or below Minimum, or
 * when the range is empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Wpf.Ui.Controls;

/// <summary>
/// Progress bar with a secondary value marker.
/// </summary>
[TemplatePart(Name = SecondaryIndicatorName, Type = typeof(FrameworkElement))]
[TemplatePart(Name = SecondaryMarkerName, Type = typeof(FrameworkElement))]
public class ProgressBar : System.Windows.Controls.ProgressBar
{
    private const string SecondaryIndicatorName = "PART_SecondaryIndicator";
    private const string SecondaryMarkerName = "PART_SecondaryMarker";

    /// <summary>
    /// Both parts are optional: a missing one stays null and every update skips it.
    /// </summary>
    private FrameworkElement? _secondaryIndicator;
    private FrameworkElement? _secondaryMarker;

    /// <summary>
    /// Identifies the <see cref="SecondaryValue"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty SecondaryValueProperty = DependencyProperty.Register(
        nameof(SecondaryValue),
        typeof(double),
        typeof(ProgressBar),
        new FrameworkPropertyMetadata(0d, OnSecondaryValueChanged, CoerceSecondaryValue)
    );

    /// <summary>
    /// Identifies the <see cref="SecondaryForeground"/> dependency property.
    /// </summary>
    public static readonly DependencyProperty SecondaryForegroundProperty = DependencyProperty.Register(
        nameof(SecondaryForeground),
        typeof(System.Windows.Media.Brush),
        typeof(ProgressBar),
        new FrameworkPropertyMetadata(null)
    );

    static ProgressBar()
    {
        // Points the default style key at this type, so the style defined for this subclass is
        // used instead of the base style.
        DefaultStyleKeyProperty.OverrideMetadata(
            typeof(ProgressBar),
            new FrameworkPropertyMetadata(typeof(ProgressBar))
        );

        // The secondary parts are hidden while indeterminate, so they are redrawn when that changes,
        // as the base redraws its own indicator.
        IsIndeterminateProperty.OverrideMetadata(
            typeof(ProgressBar),
            new FrameworkPropertyMetadata(OnSecondaryValueChanged)
        );
    }

    /// <summary>
    /// Gets or sets the secondary progress value to show on top of <see cref="System.Windows.Controls.ProgressBar.Value"/>.
    /// </summary>
    public double SecondaryValue
    {
        get => (double)base.GetValue(SecondaryValueProperty);
        set => base.SetValue(SecondaryValueProperty, value);
    }

    /// <summary>
    /// Gets or sets the brush used by the secondary progress marker.
    /// </summary>
    public System.Windows.Media.Brush SecondaryForeground
    {
        get => (System.Windows.Media.Brush)base.GetValue(SecondaryForegroundProperty);
        set => base.SetValue(SecondaryForegroundProperty, value);
    }

    /// <inheritdoc />
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        // The as cast gives null when the part is absent or is not a FrameworkElement.
        _secondaryIndicator = GetTemplateChild(SecondaryIndicatorName) as FrameworkElement;
        _secondaryMarker = GetTemplateChild(SecondaryMarkerName) as FrameworkElement;

        // Changes made before the template existed found no parts, so the current value is applied
        // here.
        UpdateSecondaryIndicator();
    }

    /// <inheritdoc />
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        UpdateSecondaryIndicator();
    }

    /// <inheritdoc />
    protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
    {
        base.OnMinimumChanged(oldMinimum, newMinimum);

        // Coercion runs again from the property's base value, so a value clamped by an earlier,
        // narrower range comes back when the range widens.
        CoerceValue(SecondaryValueProperty);
        UpdateSecondaryIndicator();
    }

    /// <inheritdoc />
    protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
    {
        base.OnMaximumChanged(oldMaximum, newMaximum);

        CoerceValue(SecondaryValueProperty);
        UpdateSecondaryIndicator();
    }

    /// <summary>
    /// Updates the template visual parts that represent <see cref="SecondaryValue"/>.
    /// </summary>
    protected virtual void UpdateSecondaryIndicator()
    {
        if (_secondaryIndicator is null && _secondaryMarker is null)
        {
            return;
        }

        var secondaryValue = SecondaryValue;
        var minimum = Minimum;
        var maximum = Maximum;

        // Returning at maximum <= minimum also stops the percentage below from dividing by zero or
        // by a negative span.
        if (secondaryValue <= minimum || IsIndeterminate || maximum <= minimum)
        {
            SetSecondaryVisibility(Visibility.Collapsed);

            return;
        }

        // Two pixels are kept out of the width. For example, ActualWidth 202, range 0 to 100 and
        // SecondaryValue 25 give an available width of 200, a percentage of 0.25 and an indicator
        // width of 50.
        var availableWidth = Math.Max(0, ActualWidth - 2d);
        var percentage = Math.Clamp((secondaryValue - minimum) / (maximum - minimum), 0d, 1d);
        var secondaryWidth = availableWidth * percentage;

        if (_secondaryIndicator is not null)
        {
            _secondaryIndicator.Width = secondaryWidth;
            _secondaryIndicator.Visibility = Visibility.Visible;
        }

        if (_secondaryMarker is not null)
        {
            // Keeps the marker between 1 and availableWidth - 2. With an available width of 200
            // and a full value, 200 is pulled back to 198. Below a width of 3 the upper bound is
            // raised to 1, so the offset is 1.
            var markerOffset = Math.Clamp(secondaryWidth, 1d, Math.Max(1d, availableWidth - 2d));
            // The left margin moves the marker to the offset, and a one-pixel inset is kept at the
            // top and bottom.
            _secondaryMarker.Margin = new Thickness(markerOffset, 1, 0, 1);
            _secondaryMarker.Visibility = Visibility.Visible;
        }
    }

    private void SetSecondaryVisibility(Visibility visibility)
    {
        if (_secondaryIndicator is not null)
        {
            _secondaryIndicator.Visibility = visibility;
        }

        if (_secondaryMarker is not null)
        {
            _secondaryMarker.Visibility = visibility;
        }
    }

    /// <summary>
    /// Shared by the SecondaryValue and IsIndeterminate change callbacks.
    /// </summary>
    private static void OnSecondaryValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressBar progressBar)
        {
            progressBar.UpdateSecondaryIndicator();
        }
    }

    private static object CoerceSecondaryValue(DependencyObject d, object baseValue)
    {
        if (d is ProgressBar progressBar && baseValue is double value)
        {
            // Math.Clamp keeps, for example, 150 in the range 0 to 100 as 100 and -5 as 0.
            return Math.Clamp(value, progressBar.Minimum, progressBar.Maximum);
        }

        return baseValue;
    }
}
