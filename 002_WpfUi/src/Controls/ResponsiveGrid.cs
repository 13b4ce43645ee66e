using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using System;
using System.Collections.Generic;

namespace Wpf.Ui.Controls;

/// <summary>
/// Responsive grid for flexible layout at different screen sizes.
/// </summary>
public class ResponsiveGrid : Panel
{
    /// <summary>Default design reference width used for proportional breakpoint evaluation.</summary>
    public const double DefaultReferenceWidth = 1024;

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="ItemVerticalAlignment"/>.
    /// </summary>
    public static readonly DependencyProperty ItemVerticalAlignmentProperty =
        DependencyProperty.Register(
            nameof(ItemVerticalAlignment),
            typeof(VerticalAlignment),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(VerticalAlignment.Top, FrameworkPropertyMetadataOptions.AffectsMeasure)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="UniformRowHeight"/>.
    /// </summary>
    public static readonly DependencyProperty UniformRowHeightProperty =
        DependencyProperty.Register(
            nameof(UniformRowHeight),
            typeof(bool),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsMeasure)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="Columns"/>.
    /// </summary>
    public static readonly DependencyProperty ColumnsProperty =
        DependencyProperty.Register(
            nameof(Columns),
            typeof(int),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(12, FrameworkPropertyMetadataOptions.AffectsMeasure)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="MinColumnWidth"/>.
    /// </summary>
    public static readonly DependencyProperty MinColumnWidthProperty =
        DependencyProperty.Register(
            nameof(MinColumnWidth),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(320.0, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceMinColumnWidth)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="MaxColumns"/>.
    /// </summary>
    public static readonly DependencyProperty MaxColumnsProperty =
        DependencyProperty.Register(
            nameof(MaxColumns),
            typeof(int),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.AffectsMeasure)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="ColumnSpacing"/>.
    /// </summary>
    public static readonly DependencyProperty ColumnSpacingProperty =
        DependencyProperty.Register(
            nameof(ColumnSpacing),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceSpacing)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="RowSpacing"/>.
    /// </summary>
    public static readonly DependencyProperty RowSpacingProperty =
        DependencyProperty.Register(
            nameof(RowSpacing),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceSpacing)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="Gutter"/>.
    /// </summary>
    public static readonly DependencyProperty GutterProperty =
        DependencyProperty.Register(
            nameof(Gutter),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceGutter)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="SmThreshold"/>.
    /// </summary>
    public static readonly DependencyProperty SmThresholdProperty =
        DependencyProperty.Register(
            nameof(SmThreshold),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(0.25, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceThreshold)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="MdThreshold"/>.
    /// </summary>
    public static readonly DependencyProperty MdThresholdProperty =
        DependencyProperty.Register(
            nameof(MdThreshold),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(0.5, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceThreshold)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="LgThreshold"/>.
    /// </summary>
    public static readonly DependencyProperty LgThresholdProperty =
        DependencyProperty.Register(
            nameof(LgThreshold),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(0.75, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceThreshold)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="ReferenceWidth"/>.
    /// </summary>
    public static readonly DependencyProperty ReferenceWidthProperty =
        DependencyProperty.Register(
            nameof(ReferenceWidth),
            typeof(double),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(DefaultReferenceWidth, FrameworkPropertyMetadataOptions.AffectsMeasure, null, CoerceReferenceWidth)
        );

    private static readonly DependencyPropertyKey CurrentBreakpointPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(CurrentBreakpoint),
            typeof(Breakpoint),
            typeof(ResponsiveGrid),
            new PropertyMetadata(Breakpoint.Xs)
        );

    /// <summary>
    /// <see cref="DependencyProperty"/> for <see cref="CurrentBreakpoint"/>.
    /// </summary>
    public static readonly DependencyProperty CurrentBreakpointProperty = CurrentBreakpointPropertyKey.DependencyProperty;

    /// <summary>
    /// Identifies the <see cref="ColumnSpanProperty"/> attached property.
    /// </summary>
    public static readonly DependencyProperty ColumnSpanProperty =
        DependencyProperty.RegisterAttached(
            "ColumnSpan",
            typeof(int),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(1, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="XsProperty"/> attached property — columns spanned at the Xs breakpoint and as the fallback everywhere.
    /// </summary>
    public static readonly DependencyProperty XsProperty =
        DependencyProperty.RegisterAttached(
            "Xs",
            typeof(int),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(12, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="SmProperty"/> attached property — spans at the Sm breakpoint, falling back to Xs.
    /// </summary>
    public static readonly DependencyProperty SmProperty =
        DependencyProperty.RegisterAttached(
            "Sm",
            typeof(int?),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="MdProperty"/> attached property — spans at the Md breakpoint, falling back to Sm then Xs.
    /// </summary>
    public static readonly DependencyProperty MdProperty =
        DependencyProperty.RegisterAttached(
            "Md",
            typeof(int?),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="LgProperty"/> attached property — spans at the Lg breakpoint, falling back to Md then Sm then Xs.
    /// </summary>
    public static readonly DependencyProperty LgProperty =
        DependencyProperty.RegisterAttached(
            "Lg",
            typeof(int?),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="HiddenProperty"/> attached property — hides the element at the specified breakpoint.
    /// </summary>
    public static readonly DependencyProperty HiddenProperty =
        DependencyProperty.RegisterAttached(
            "Hidden",
            typeof(Breakpoint?),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// Identifies the <see cref="HiddenBreakpointsProperty"/> attached property — hides the element at each listed breakpoint.
    /// </summary>
    public static readonly DependencyProperty HiddenBreakpointsProperty =
        DependencyProperty.RegisterAttached(
            "HiddenBreakpoints",
            typeof(Breakpoint[]),
            typeof(ResponsiveGrid),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsParentMeasure)
        );

    /// <summary>
    /// The vertical alignment of items within their row.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public VerticalAlignment ItemVerticalAlignment
    {
        get => (VerticalAlignment)GetValue(ItemVerticalAlignmentProperty);
        set => SetValue(ItemVerticalAlignmentProperty, value);
    }

    /// <summary>
    /// When enabled, all rows share the height of the tallest row.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public bool UniformRowHeight
    {
        get => (bool)GetValue(UniformRowHeightProperty);
        set => SetValue(UniformRowHeightProperty, value);
    }

    /// <summary>
    /// Fixed number of columns. When set, <see cref="MinColumnWidth"/>, <see cref="MaxColumns"/> and <see cref="ColumnSpanProperty"/> are not effective.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// The minimum width of a column. This value determines the maximum possible number of columns.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double MinColumnWidth
    {
        get => (double)GetValue(MinColumnWidthProperty);
        set => SetValue(MinColumnWidthProperty, value);
    }

    /// <summary>
    /// The maximum number of columns. When set to 0, there is no upper limit on the number of columns.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public int MaxColumns
    {
        get => (int)GetValue(MaxColumnsProperty);
        set => SetValue(MaxColumnsProperty, value);
    }

    /// <summary>
    /// Spacing between columns, in pixels. When <c>NaN</c>, the value of <see cref="Gutter"/> is used instead.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double ColumnSpacing
    {
        get => (double)GetValue(ColumnSpacingProperty);
        set => SetValue(ColumnSpacingProperty, value);
    }

    /// <summary>
    /// Spacing between rows, in pixels. When <c>NaN</c>, the value of <see cref="Gutter"/> is used instead.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double RowSpacing
    {
        get => (double)GetValue(RowSpacingProperty);
        set => SetValue(RowSpacingProperty, value);
    }

    /// <summary>
    /// Spacing between columns and between rows, in pixels. This property serves
    /// as a fallback when <see cref="ColumnSpacing"/> or <see cref="RowSpacing"/>
    /// is <c>NaN</c>. Otherwise, they apply independently.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double Gutter
    {
        get => (double)GetValue(GutterProperty);
        set => SetValue(GutterProperty, value);
    }

    /// <summary>
    /// The minimum proportion of the <see cref="ReferenceWidth"/> required for the <c>Sm</c> breakpoint. Default is 0.25 (i.e., the first quarter).
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double SmThreshold
    {
        get => (double)GetValue(SmThresholdProperty);
        set => SetValue(SmThresholdProperty, value);
    }

    /// <summary>
    /// The minimum proportion of the <see cref="ReferenceWidth"/> required for the <c>Md</c> breakpoint. Default is 0.5 (i.e., after the first half).
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double MdThreshold
    {
        get => (double)GetValue(MdThresholdProperty);
        set => SetValue(MdThresholdProperty, value);
    }

    /// <summary>
    /// The minimum proportion of the <see cref="ReferenceWidth"/> required for the <c>Lg</c> breakpoint. Default is 0.75 (i.e., after the first three quarters).
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double LgThreshold
    {
        get => (double)GetValue(LgThresholdProperty);
        set => SetValue(LgThresholdProperty, value);
    }

    /// <summary>
    /// The size of the reference (design) width. This value is used to determine breakpoints based on proportional thresholds. Default is 1024.
    /// </summary>
    [Bindable(true)]
    [Category("Layout")]
    public double ReferenceWidth
    {
        get => (double)GetValue(ReferenceWidthProperty);
        set => SetValue(ReferenceWidthProperty, value);
    }

    /// <summary>
    /// The breakpoint currently applied by measure/arrange, determined from the available width and the breakpoint thresholds.
    /// </summary>
    [Browsable(false)]
    public Breakpoint CurrentBreakpoint => (Breakpoint)GetValue(CurrentBreakpointProperty);

    /// <summary>
    /// Gets the <c>ColumnSpan</c> attached property. The number of columns spanned when the column count is derived from the available width.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <c>ColumnSpan</c> property value for the element.</returns>
    public static int GetColumnSpan(DependencyObject element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return (int)element.GetValue(ColumnSpanProperty);
    }

    /// <summary>
    /// Sets the <c>ColumnSpan</c> attached property. The number of columns spanned when the column count is derived from the available width.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">Sets the value of the <c>ColumnSpan</c> property.</param>
    public static void SetColumnSpan(DependencyObject element, int value)
    {
        ArgumentNullException.ThrowIfNull(element);

        element.SetValue(ColumnSpanProperty, value);
    }

    /// <summary>
    /// Gets the <c>Xs</c> attached property. The value used at the Xs breakpoint and as the fallback for all breakpoints.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <c>Xs</c> property value for the element.</returns>
    public static int GetXs(DependencyObject element)
    {
        return (int)element.GetValue(XsProperty);
    }

    /// <summary>
    /// Sets the <c>Xs</c> attached property. The value used at the Xs breakpoint and as the fallback for all breakpoints.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">Sets the value of the <c>Xs</c> property.</param>
    public static void SetXs(DependencyObject element, int value)
    {
        element.SetValue(XsProperty, value);
    }

    /// <summary>
    /// Gets the <c>Sm</c> attached property. The value used at the Sm breakpoint; falls back to <c>Xs</c> when not set.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <c>Sm</c> property value for the element, or <c>null</c> if not set.</returns>
    public static int? GetSm(DependencyObject element)
    {
        return (int?)element.GetValue(SmProperty);
    }

    /// <summary>
    /// Sets the <c>Sm</c> attached property. The value used at the Sm breakpoint; falls back to <c>Xs</c> when not set.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">Sets the value of the <c>Sm</c> property.</param>
    public static void SetSm(DependencyObject element, int? value)
    {
        element.SetValue(SmProperty, value);
    }

    /// <summary>
    /// Gets the <c>Md</c> attached property. The value used at the Md breakpoint; falls back to <c>Sm</c> when not set.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <c>Md</c> property value for the element, or <c>null</c> if not set.</returns>
    public static int? GetMd(DependencyObject element)
    {
        return (int?)element.GetValue(MdProperty);
    }

    /// <summary>
    /// Sets the <c>Md</c> attached property. The value used at the Md breakpoint; falls back to <c>Sm</c> when not set.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">Sets the value of the <c>Md</c> property.</param>
    public static void SetMd(DependencyObject element, int? value)
    {
        element.SetValue(MdProperty, value);
    }

    /// <summary>
    /// Gets the <c>Lg</c> attached property. The value used at the Lg breakpoint; falls back to <c>Md</c> when not set.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <c>Lg</c> property value for the element, or <c>null</c> if not set.</returns>
    public static int? GetLg(DependencyObject element)
    {
        return (int?)element.GetValue(LgProperty);
    }

    /// <summary>
    /// Sets the <c>Lg</c> attached property. The value used at the Lg breakpoint; falls back to <c>Md</c> when not set.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">Sets the value of the <c>Lg</c> property.</param>
    public static void SetLg(DependencyObject element, int? value)
    {
        element.SetValue(LgProperty, value);
    }

    /// <summary>
    /// Gets the <c>Hidden</c> attached property. The breakpoint at which the element is hidden.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The <see cref="Breakpoint"/> at which the element is hidden, or <c>null</c> if not set.</returns>
    public static Breakpoint? GetHidden(DependencyObject element)
    {
        return (Breakpoint?)element.GetValue(HiddenProperty);
    }

    /// <summary>
    /// Sets the <c>Hidden</c> attached property. The breakpoint at which the element is hidden.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">The <see cref="Breakpoint"/> to set.</param>
    public static void SetHidden(DependencyObject element, Breakpoint? value)
    {
        element.SetValue(HiddenProperty, value);
    }

    /// <summary>
    /// Gets the <c>HiddenBreakpoints</c> attached property. Hides the element at each listed breakpoint independently.
    /// </summary>
    /// <param name="element">The element from which the property value is read.</param>
    /// <returns>The array of <see cref="Breakpoint"/> values at which the element is hidden, or <c>null</c> if not set.</returns>
    public static Breakpoint[]? GetHiddenBreakpoints(DependencyObject element)
    {
        return (Breakpoint[]?)element.GetValue(HiddenBreakpointsProperty);
    }

    /// <summary>
    /// Sets the <c>HiddenBreakpoints</c> attached property. Hides the element at each listed breakpoint independently.
    /// </summary>
    /// <param name="element">The element to which the property value is written.</param>
    /// <param name="value">The array of <see cref="Breakpoint"/> values at which to hide the element.</param>
    public static void SetHiddenBreakpoints(DependencyObject element, Breakpoint[]? value)
    {
        element.SetValue(HiddenBreakpointsProperty, value);
    }

    /// <summary>
    /// Computes the number of columns derived from a given available width, the same way the layout does when <see cref="Columns"/> is not set.
    /// </summary>
    public int ResolveColumnCount(double availableWidth)
    {
        return ResolveColumnCount(availableWidth, ResolveColumnSpacing());
    }

    /// <inheritdoc />
    protected override Size MeasureOverride(Size availableSize)
    {
        double width = availableSize.Width;

        // An unbounded width, such as inside a horizontal ScrollViewer, leaves no proportion to
        // measure, so the breakpoint is worked out from width 0.
        if (double.IsNaN(width) || double.IsInfinity(width))
        {
            Breakpoint unboundedBreakpoint = CalculateBreakpoint(0);

            SetValue(CurrentBreakpointPropertyKey, unboundedBreakpoint);
            // When unbounded, children are laid out in a single row at their natural size rather
            // than in grid columns.
            return MeasureUnbounded(unboundedBreakpoint);
        }

        width = Math.Max(0, width);

        Breakpoint breakpoint = CalculateBreakpoint(width);

        SetValue(CurrentBreakpointPropertyKey, breakpoint);
        return LayoutPass(width, breakpoint, arrange: false);
    }

    /// <inheritdoc />
    protected override Size ArrangeOverride(Size finalSize)
    {
        double width = finalSize.Width;

        // An infinite or NaN final width has no column grid, so every child is collapsed to an
        // empty rect.
        if (double.IsNaN(width) || double.IsInfinity(width))
        {
            ArrangeAllToEmptyRect();
            return finalSize;
        }

        width = Math.Max(0, width);

        // The breakpoint is worked out again from the final width, since arrange can get a
        // different width than measure.
        Breakpoint breakpoint = CalculateBreakpoint(width);

        SetValue(CurrentBreakpointPropertyKey, breakpoint);
        LayoutPass(width, breakpoint, arrange: true);
        return finalSize;
    }

    private static object CoerceThreshold(DependencyObject d, object? baseValue)
    {
        // Thresholds are proportions of ReferenceWidth, so they are clamped to 0..1 and NaN
        // becomes 0, which always matches.
        double value = baseValue is double proportion ? proportion : 0;
        return double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);
    }

    private static object CoerceGutter(DependencyObject d, object? baseValue)
    {
        double value = baseValue is double gutter ? gutter : 0;
        return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
    }

    // NaN is the sentinel meaning "use the Gutter fallback", so it is preserved here;
    // otherwise negative/non-finite values are clamped to 0 (matching Gutter).
    private static object CoerceSpacing(DependencyObject d, object? baseValue)
    {
        double value = baseValue is double spacing ? spacing : double.NaN;
        if (double.IsNaN(value))
        {
            return double.NaN;
        }

        return double.IsInfinity(value) || value < 0 ? 0 : value;
    }

    private static object CoerceMinColumnWidth(DependencyObject d, object? baseValue)
    {
        double value = baseValue is double width ? width : 0;
        return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
    }

    private static object CoerceReferenceWidth(DependencyObject d, object? baseValue)
    {
        double value = baseValue is double reference ? reference : 0;
        // Unlike the other widths, infinity is kept; a zero reference makes the breakpoint use the
        // available width itself.
        return double.IsNaN(value) || value < 0 ? 0 : value;
    }

    private static int GetEffectiveSpan(UIElement element, Breakpoint breakpoint)
    {
        // Each breakpoint takes the nearest value that is set at or below it, ending at Xs, which
        // always has a value (default 12).
        return breakpoint switch
        {
            Breakpoint.Lg => GetLg(element) ?? GetMd(element) ?? GetSm(element) ?? GetXs(element),
            Breakpoint.Md => GetMd(element) ?? GetSm(element) ?? GetXs(element),
            Breakpoint.Sm => GetSm(element) ?? GetXs(element),
            _ => GetXs(element),
        };
    }

    private static bool IsHiddenAtBreakpoint(UIElement element, Breakpoint breakpoint)
    {
        // Hidden and HiddenBreakpoints are both checked; a match in either one hides the child.
        if (GetHidden(element) == breakpoint)
        {
            return true;
        }

        var breakpoints = GetHiddenBreakpoints(element);

        if (breakpoints != null && Array.IndexOf(breakpoints, breakpoint) >= 0)
        {
            return true;
        }

        return false;
    }

    private Size MeasureUnbounded(Breakpoint breakpoint)
    {
        double columnSpacing = ResolveColumnSpacing();
        double desiredWidth = 0;
        double desiredHeight = 0;
        bool needsSpacing = false;

        foreach (UIElement? child in InternalChildren)
        {
            if (child == null)
            {
                continue;
            }

            if (IsHiddenAtBreakpoint(child, breakpoint) || child.Visibility == Visibility.Collapsed)
            {
                // Hidden children are still measured at zero so their DesiredSize does not keep a
                // stale value.
                child.Measure(new Size(0, 0));
                continue;
            }

            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // Spacing goes only between visible children, never before the first one.
            if (needsSpacing)
            {
                desiredWidth += columnSpacing;
            }

            desiredWidth += child.DesiredSize.Width;
            desiredHeight = Math.Max(desiredHeight, child.DesiredSize.Height);
            needsSpacing = true;
        }

        return new Size(desiredWidth, desiredHeight);
    }

    private Size LayoutPass(double width, Breakpoint breakpoint, bool arrange)
    {
        bool hasFixedColumns = Columns > 0;
        double columnSpacing = ResolveColumnSpacing();
        double rowSpacing = ResolveRowSpacing();
        double usedWidth = width;

        int columns;
        double columnWidth;

        if (hasFixedColumns)
        {
            columns = Columns;
            // Fixed columns share the width after the spacing between them is removed: width 1000,
            // spacing 20, 12 columns gives (1000 - 220) / 12 = 65 per column.
            columnWidth = (width - (columnSpacing * (columns - 1))) / columns;

            // When the spacing alone uses up the width, each column is kept at 1 pixel and the
            // reported width grows past the available width instead of going to zero or negative.
            if (columnWidth <= 0)
            {
                columnWidth = 1;
                // With columnWidth forced to 1, the grid needs the columns plus the gaps: 12
                // columns and spacing 20 report 12 + 220 = 232.
                usedWidth = columns + (columnSpacing * (columns - 1));
            }
        }
        else
        {
            columns = ResolveColumnCount(width, columnSpacing);
            // The derived count keeps columns at least MinColumnWidth wide, so this division
            // yields a positive width unless the width itself is zero.
            columnWidth = (width - (columnSpacing * (columns - 1))) / columns;

            // A width of zero gives a non-positive column width; the grid then falls back to one
            // column of that width rather than 1-pixel columns.
            if (columnWidth <= 0)
            {
                columns = 1;
                columnWidth = width;
            }
        }

        var placements = new List<CellPlacement>();
        var rowHeights = new List<double>();
        var hiddenChildren = new List<UIElement>();
        int column = 0;
        int row = 0;

        foreach (UIElement? child in InternalChildren)
        {
            if (child == null)
            {
                continue;
            }

            if (IsHiddenAtBreakpoint(child, breakpoint) || child.Visibility == Visibility.Collapsed)
            {
                child.Measure(new Size(0, 0));
                hiddenChildren.Add(child);
                continue;
            }

            // Breakpoint spans (Xs/Sm/Md/Lg) apply only with a fixed column count; a derived count
            // uses the single ColumnSpan value instead.
            int span = hasFixedColumns ? GetEffectiveSpan(child, breakpoint) : GetColumnSpan(child);
            // A span outside 1..columns is clamped, so a zero or negative span still takes one
            // column and an oversized span fills the row.
            span = Math.Clamp(span, 1, columns);

            // An item that does not fit the rest of the row starts a new row; an item at column 0
            // is never wrapped, because clamping ensures it fits.
            if (column > 0 && (column + span) > columns)
            {
                column = 0;
                row++;
            }

            double cellWidth = (columnWidth * span) + (columnSpacing * (span - 1));

            // Height is unconstrained so each child reports its natural height, which then decides
            // the height of its row.
            child.Measure(new Size(cellWidth, double.PositiveInfinity));

            // Rows are created lazily as items land in them, so the list never holds a row without
            // items.
            while (rowHeights.Count <= row)
            {
                rowHeights.Add(0);
            }

            rowHeights[row] = Math.Max(rowHeights[row], child.DesiredSize.Height);

            placements.Add(new CellPlacement(child, column, span, row));

            column += span;

            // A full row moves the cursor to the next row at once, so the next item starts at
            // column 0 without the wrap test.
            if (column >= columns)
            {
                column = 0;
                row++;
            }
        }

        if (UniformRowHeight && rowHeights.Count > 0)
        {
            double maximumRowHeight = 0;

            foreach (double height in rowHeights)
            {
                maximumRowHeight = Math.Max(maximumRowHeight, height);
            }

            for (int i = 0; i < rowHeights.Count; i++)
            {
                rowHeights[i] = maximumRowHeight;
            }
        }

        var rowOffsets = new double[rowHeights.Count];
        double totalHeight = 0;

        for (int i = 0; i < rowHeights.Count; i++)
        {
            rowOffsets[i] = totalHeight;
            // Each offset is the sum of the earlier row heights plus one spacing per earlier row:
            // heights 40, 60 with spacing 10 give offsets 0 and 50.
            totalHeight += rowHeights[i] + rowSpacing;
        }

        // The total height leaves out the spacing after the last row: the example above gives 50 +
        // 60 = 110, not 120.
        double blockHeight = rowHeights.Count == 0 ? 0 : rowOffsets[^1] + rowHeights[^1];

        if (arrange)
        {
            ArrangePlacements(placements, rowHeights, rowOffsets, columnWidth, columnSpacing);

            // Hidden and collapsed children are arranged into an empty rect so they have no
            // leftover visual position from an earlier pass.
            foreach (UIElement child in hiddenChildren)
            {
                child.Arrange(new Rect());
            }
        }

        return new Size(usedWidth, blockHeight);
    }

    private void ArrangePlacements(List<CellPlacement> placements, List<double> rowHeights, double[] rowOffsets, double columnWidth, double columnSpacing)
    {
        foreach (CellPlacement placement in placements)
        {
            double cellWidth = (columnWidth * placement.Span) + (columnSpacing * (placement.Span - 1));
            // Every column step covers one column plus one gap, so column 2 with width 65 and
            // spacing 20 starts at 170.
            double x = placement.Column * (columnWidth + columnSpacing);
            double cellHeight = rowHeights[placement.Row];
            double y = rowOffsets[placement.Row];
            double elementHeight = placement.Child.DesiredSize.Height;
            double arrangeHeight = elementHeight;

            switch (ItemVerticalAlignment)
            {
                case VerticalAlignment.Center:
                    y += (cellHeight - elementHeight) / 2;
                    break;

                case VerticalAlignment.Bottom:
                    y += cellHeight - elementHeight;
                    break;

                case VerticalAlignment.Stretch:
                    arrangeHeight = cellHeight;
                    // Stretched children are measured again at the row height so their DesiredSize
                    // matches the rect they are given.
                    placement.Child.Measure(new Size(cellWidth, arrangeHeight));
                    break;
            }

            placement.Child.Arrange(new Rect(x, y, cellWidth, arrangeHeight));
        }
    }

    private int ResolveColumnCount(double availableWidth, double columnSpacing)
    {
        if (double.IsNaN(availableWidth) || double.IsInfinity(availableWidth) || availableWidth <= 0)
        {
            return 1;
        }

        // A minimum of 1 keeps the divisor positive when MinColumnWidth is coerced to 0.
        double minimumColumnWidth = Math.Max(1, MinColumnWidth);
        // Adding one spacing to both sides accounts for there being one gap fewer than columns:
        // width 1000, minimum 320, spacing 20 gives floor(1020 / 340) = 3.
        int columns = Math.Max(1, (int)Math.Floor((availableWidth + columnSpacing) / (minimumColumnWidth + columnSpacing)));

        if (MaxColumns > 0)
        {
            columns = Math.Min(columns, MaxColumns);
        }

        return columns;
    }

    private double ResolveColumnSpacing() =>
        double.IsNaN(ColumnSpacing) ? Gutter : ColumnSpacing;

    private double ResolveRowSpacing() =>
        double.IsNaN(RowSpacing) ? Gutter : RowSpacing;

    private void ArrangeAllToEmptyRect()
    {
        foreach (UIElement? child in InternalChildren)
        {
            child?.Arrange(new Rect());
        }
    }

    private Breakpoint CalculateBreakpoint(double width)
    {
        // With no reference width, the proportion becomes 1, which matches every threshold clamped
        // to 1 or less, so any positive width resolves to Lg.
        double reference = ReferenceWidth > 0 ? ReferenceWidth : width;

        if (reference <= 0)
        {
            return Breakpoint.Xs;
        }

        double proportion = width / reference;

        // Evaluate most restrictive first
        if (proportion >= LgThreshold)
        {
            return Breakpoint.Lg;
        }

        if (proportion >= MdThreshold)
        {
            return Breakpoint.Md;
        }

        if (proportion >= SmThreshold)
        {
            return Breakpoint.Sm;
        }

        return Breakpoint.Xs;
    }

    private readonly record struct CellPlacement(UIElement Child, int Column, int Span, int Row);
}
