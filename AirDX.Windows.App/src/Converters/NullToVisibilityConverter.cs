/*
 * Maps a bound string to Visibility so a label with no text takes no layout space; ConvertBack
 * throws, so the binding must be one-way.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AirDX.Windows.App.Converters;

/// <summary>String null/whitespace → Collapsed, caso contrário Visible (para labels condicionais).</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any value that is not a string is treated as null and collapses.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrWhiteSpace(value as string) ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
