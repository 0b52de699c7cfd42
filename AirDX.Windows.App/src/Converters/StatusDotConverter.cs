/*
 * Turns a workstation state string into the colour of its catalogue dot; matching is exact and
 * case-sensitive, and null or any unknown state falls back to the off grey.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace AirDX.Windows.App.Converters;

/// <summary>String de estado da workstation → cor da bolinha do catálogo.</summary>
public sealed class StatusDotConverter : IValueConverter
{
    private static readonly SolidColorBrush Free = new(Color.FromRgb(0x3F, 0xD9, 0x7F));
    private static readonly SolidColorBrush Busy = new(Color.FromRgb(0xE3, 0xB3, 0x41));
    private static readonly SolidColorBrush Off  = new(Color.FromRgb(0x6E, 0x76, 0x81));

    /// <summary>
    /// Every binding gets these same static brushes, so they are frozen once to make them immutable
    /// and usable across threads.
    /// </summary>
    static StatusDotConverter()
    {
        Free.Freeze(); Busy.Freeze(); Off.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string) switch
    {
        "LIVRE"    => Free,
        "OCUPADO"  => Busy,
        _          => Off
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
