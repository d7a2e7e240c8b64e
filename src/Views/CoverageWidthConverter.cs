using System;
using System.Globalization;
using System.Windows.Data;

namespace Dalvodor.Windows.ClientGate.Views;

/// <summary>
/// Maps a 0..1 coverage fraction onto a bar width, clamped to the track.
/// Lets the coverage bar be a pure function of data rather than code that
/// runs after layout.
/// </summary>
internal sealed class CoverageWidthConverter : IValueConverter
{
    /// <summary>
    /// Width in device-independent units that a fraction of 1 fills.
    /// </summary>
    public double Track { get; set; } = 64;

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only double and decimal count; null, int or any other value gives an empty bar rather
        // than an exception.
        var fraction = value switch
        {
            double d => d,
            decimal m => (double)m,
            _ => 0d,
        };

        // For example, 0.4 gives 25.6 with the default track of 64, and 1.3 clamps to the full 64.
        return Math.Clamp(fraction, 0, 1) * Track;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException("Stock coverage is read-only.");
    }
}
