using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace NiceExplorer.Services;

/// <summary>
/// Dimensione del Thumb con lunghezza minima: se la parte visibile scenderebbe
/// sotto MinLength, restituisce la dimensione che la riporta a MinLength.
///
/// Multi-binding: [0]=dimensione, [1]-[2]=estensione (differenza),
/// [3]=lunghezza in verticale, [4]=lunghezza in orizzontale, [5]=Orientation.
/// </summary>
public sealed class MinThumbConverter : IMultiValueConverter
{
    public double MinLength { get; set; } = 48;
    public object Convert(object[] v, Type targetType, object parameter, CultureInfo culture)
    {
        // If any binding is missing or of the wrong type, this returns 0.
        if (v.Length < 6 || v[0] is not double d || v[1] is not double massimo || v[2] is not double minimo
            || v[3] is not double altezza || v[4] is not double larghezza
            || v[5] is not Orientation asse)
            return 0.0;
        double frame = massimo - minimo;
        double dim = asse == Orientation.Vertical ? altezza : larghezza;
        // The size is passed through when inputs are unusable or the track is too short to hold
        // MinLength.
        if (double.IsNaN(d) || d <= 0 || frame <= 0 || dim <= MinLength + 1)
            return d;
        // Visible length = dim × d / (frame + d).
        if (dim * d / (frame + d) >= MinLength) // la label rimane leggibile intera
            return d;
        // This solves the visible length = MinLength for d. With MinLength 48, frame 900 and dim
        // 300, d 60 would show 18.75, so 171.4 is returned, which shows exactly 48.
        return MinLength * frame / (dim - MinLength);
    }
    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
