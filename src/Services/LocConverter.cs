using System;
using System.Globalization;
using System.Windows.Data;

namespace NiceExplorer.Services;

/// <summary>Converter WPF: traduce i binding XAML secondo la lingua corrente.</summary>
public sealed class LocConverter : IValueConverter
{
    /// <summary>
    /// Only strings are translated. Other values pass through unchanged.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is string s ? LanguageManager.T(s) : value;
    /// <summary>
    /// Values are returned as they are, untranslated.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value;
}
