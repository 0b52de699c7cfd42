using System;
using System.Globalization;
using System.Windows.Data;

namespace AirDX.Windows.App.Converters;

/// <summary>
/// Liga um <c>RadioButton</c> a uma propriedade (tipicamente enum).
/// <para>
/// Ida (modelo→UI): marca o radio cujo <c>ConverterParameter</c> bate com <c>value.ToString()</c>.
/// Volta (UI→modelo): ao marcar o radio, retorna o <c>parameter</c> convertido para o tipo do binding.
/// Desmarcar o radio anterior não escreve nada — retorna <c>Binding.DoNothing</c>.
/// </para>
/// </summary>
public sealed class EqualsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => Equals(value?.ToString(), parameter?.ToString());

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Unchecking fires ConvertBack with false; returning DoNothing keeps the newly checked
        // radio's write from being overwritten.
        if (value is not true || parameter is null)
            return Binding.DoNothing;
        var text = parameter.ToString();
        if (text is null)
            return Binding.DoNothing;
        var t = Nullable.GetUnderlyingType(targetType) ?? targetType;
        try
        {
            // Enum parse ignores case to match Convert's ToString comparison; other types parse
            // with the invariant culture so the XAML parameter text reads the same everywhere.
            return t.IsEnum ? Enum.Parse(t, text, ignoreCase: true) : System.Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
        }
        catch
        {
            // A parameter that doesn't parse into the target type leaves the source untouched
            // instead of breaking the binding.
            return Binding.DoNothing;
        }
    }
}
