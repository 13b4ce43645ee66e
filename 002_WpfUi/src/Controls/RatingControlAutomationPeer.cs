using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace Wpf.Ui.Controls;

/// <summary>
/// <see cref="RatingControl"/> peer for use by the .NET Automation infrastructure.
/// </summary>
internal class RatingControlAutomationPeer : System.Windows.Automation.Peers.FrameworkElementAutomationPeer, IRangeValueProvider
{
    private readonly RatingControl _owner;

    /// <summary>
    /// .ctor
    /// </summary>
    public RatingControlAutomationPeer(RatingControl owner)
        : base(owner)
    {
        _owner = owner;
    }

    /// <summary>
    /// Gets a value indicating whether the value of a control is read-only.
    /// </summary>
    public bool IsReadOnly => !_owner.IsEnabled;

    /// <summary>
    /// Gets a value indicating the speed of the change applied to the control.
    /// </summary>
    public double LargeChange => _owner.HalfStarEnabled ? 0.5 : 1;

    /// <summary>
    /// Gets a value indicating the speed of the change applied to the control.
    /// </summary>
    public double SmallChange => _owner.HalfStarEnabled ? 0.5 : 1;

    /// <summary>
    /// Gets a value indicating the maximum allowed value.
    /// </summary>
    public double Maximum => _owner.MaxRating;

    /// <summary>
    /// Gets a value indicating the minimum allowed value.
    /// </summary>
    public double Minimum => 0;

    /// <summary>
    /// Gets a value indicating the value of the control.
    /// </summary>
    public double Value => _owner.Value;

    /// <inheritdoc />
    protected override string GetClassNameCore()
    {
        return "RatingControl";
    }

    /// <inheritdoc />
    protected override AutomationControlType GetAutomationControlTypeCore()
    {
        // Reported as a slider so screen readers present the rating as an adjustable range.
        return AutomationControlType.Slider;
    }

    /// <inheritdoc />
    public override object GetPattern(PatternInterface patternInterface)
    {
        // The peer itself implements IRangeValueProvider, so it answers the RangeValue pattern
        // directly.
        if (patternInterface == PatternInterface.RangeValue)
        {
            return this;
        }

        return base.GetPattern(patternInterface);
    }

    /// <summary>
    /// Sets the value of the element.
    /// </summary>
    /// <param name="value">The value to set.</param>
    public void SetValue(double value)
    {
        // SetCurrentValue changes the value without replacing a binding or style setter on
        // ValueProperty.
        _owner.SetCurrentValue(RatingControl.ValueProperty, value);
    }

    /// <summary>
    /// The owner must call this when its value changes, or screen readers will not hear about the
    /// new rating.
    /// </summary>
    internal void NotifyValueChanged(double oldValue, double newValue)
    {
        RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, oldValue, newValue);
    }
}
