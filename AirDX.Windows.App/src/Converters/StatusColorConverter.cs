/*
 * Turns a remote session state string into one of three shared brushes; only the exact uppercase
 * texts pick the online or connecting colour, and anything else, including null, gets the offline
 * grey.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace AirDX.Windows.App.Converters;

/// <summary>String de estado de sessão do remoto → cor semântica do UI.</summary>
public sealed class StatusColorConverter : IValueConverter
{
    private static readonly SolidColorBrush Online     = new(Color.FromRgb(0x3F, 0xD9, 0x7F));
    private static readonly SolidColorBrush Connecting = new(Color.FromRgb(0xE3, 0xB3, 0x41));
    private static readonly SolidColorBrush Offline    = new(Color.FromRgb(0x8B, 0x98, 0xA5));

    /// <summary>
    /// Frozen once so the shared static brushes cannot change and can be used from any thread.
    /// </summary>
    static StatusColorConverter()
    {
        Online.Freeze(); Connecting.Freeze(); Offline.Freeze();
    }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as string) switch
    {
        "ONLINE"     => Online,
        "CONECTANDO" => Connecting,
        _            => Offline
    };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
