using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace GartaTro.UI.Converters;

/// <summary>
/// Mesafe (metre cinsinden) degerine gore renk dondurur.
/// 0-1m: Koyu yesil (cok yuksek)
/// 1-5m: Acik yesil
/// 5-20m: Sarimsi
/// 20-100m: Turuncu
/// >100m: Kirmizi
/// Bilinmiyor: Gri
/// </summary>
public class DistanceToColorConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed double is recognised; int, float or decimal values, and null, get the grey
        // brush.
        if (value is double distanceMeters)
        {
            // The bounds are exclusive upper limits: exactly 1 m is light green and exactly 100 m
            // is red.
            if (distanceMeters < 1)
                return new SolidColorBrush(Color.FromRgb(39, 174, 96));   // #27AE60 Koyu Yeşil
            if (distanceMeters < 5)
                return new SolidColorBrush(Color.FromRgb(46, 204, 113));   // #2ECC71 Açık Yeşil
            if (distanceMeters < 20)
                return new SolidColorBrush(Color.FromRgb(243, 156, 18));   // #F39C12 Sarı
            if (distanceMeters < 100)
                return new SolidColorBrush(Color.FromRgb(230, 126, 34));   // #E67E22 Turuncu
            // Negative values pass the first check and get dark green.
            return new SolidColorBrush(Color.FromRgb(231, 76, 60));        // #E74C3C Kırmızı
        }
        return new SolidColorBrush(Color.FromRgb(149, 165, 166));          // #95A5A6 Gri
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
