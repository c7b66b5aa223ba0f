/*
 * Two WPF binding converters. VisibleIf maps a value to Visible or Collapsed, and EnumIs compares
 * a value's text with the converter parameter and can turn a true value back into that parameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Quavefen.App.Infrastructure;

/// <summary>bool zu Visibility; der Parameter "invert" kehrt das Ergebnis um.</summary>
public sealed class VisibleIf : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Truthiness by type: a bool stands as is, a string counts when non-empty, an int when
        // non-zero, and any other value when non-null; so "" and 0 give Collapsed, while any
        // object gives Visible.
        var visible = value is bool b ? b : value is string s ? s.Length > 0 : value is int i ? i != 0 : value is not null;
        // Only the exact, case-sensitive text "invert" flips the result.
        if (parameter as string == "invert") visible = !visible;
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>Vergleicht einen Enum-Wert mit einem Parameter, als bool.</summary>
public sealed class EnumIs : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null && string.Equals(value.ToString(), parameter as string, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a true value writes back: the parameter is parsed into the target enum ignoring case,
    /// or returned as text for a string target; false gives Binding.DoNothing, so the source keeps
    /// its value.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is string s && targetType != typeof(string)
            ? Enum.Parse(targetType, s, ignoreCase: true)
            : value is true && targetType == typeof(string) && parameter is string s2 ? s2 : Binding.DoNothing;
}
