using System;
using System.Globalization;
using System.Windows.Data;

namespace AirDX.Windows.App.Converters;

/// <summary>
/// Texto do botão de áudio do remoto: mostra o estado e o que o próximo clique faz
/// ("▶ Ouvir" / "⏸ Parar").
/// </summary>
public sealed class AudioButtonTextConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true shows the stop label; false, null or any non-bool value shows the listen
    /// label.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? "⏸ Parar" : "▶ Ouvir";

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}
