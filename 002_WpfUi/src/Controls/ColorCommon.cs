namespace Wpf.Ui.Controls;

/// <summary>
/// Specifies the color model of a color channel.
/// </summary>
public enum ColorChannelMode
{
    /// <summary>RGB color model.</summary>
    Rgb,

    /// <summary>HSV color model.</summary>
    Hsv,
}

/// <summary>
/// Specifies the visual shape of a color spectrum.
/// </summary>
public enum ColorSpectrumShape
{
    /// <summary>Rectangular spectrum.</summary>
    Box,

    /// <summary>Circular spectrum.</summary>
    Ring,
}
