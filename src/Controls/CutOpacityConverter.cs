using System.Globalization;
using System.Windows.Data;

namespace NiceExplorer.Controls;

/// <summary>Fades the rows of files that were cut to the clipboard.</summary>
public sealed class CutOpacityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? 0.5 : 1.0;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => Binding.DoNothing;
}
