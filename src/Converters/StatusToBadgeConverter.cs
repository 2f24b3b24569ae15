/*
 * Maps an order status value to badge brushes for WPF bindings. The converter parameter
 * "Background" selects a light tint and "Foreground" a darker color of the same hue for each
 * status group, while any other parameter passes the value through unchanged. ConvertBack throws,
 * so it suits one-way bindings only.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace GartaTro.UI.Converters
{
    /// <summary>
    /// Sipariş durumlarını modern rozet renklerine ve metnine dönüştüren konvertör.
    /// </summary>
    public class StatusToBadgeConverter : IValueConverter
    {
        /// <summary>
        /// ConvertStatus.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null value returns null rather than the default slate brush.
            if (value == null) return null;
            // Any object is accepted through ToString and lowercased, so "Shipped" and "SHIPPED"
            // both match the lowercase patterns below.
            string status = value.ToString()?.ToLower() ?? string.Empty;

            if (parameter?.ToString() == "Background")
            {
                // For example, "Completed" with "Background" becomes "completed" and gets the
                // emerald tint, while an unknown status such as "returned" falls to slate. A new
                // brush is created on every call.
                return status switch
                {
                    "shipping" or "shipped" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#CFFAFE")), // Cyan-100
                    "processing" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0F2FE")), // Sky-100
                    "pending" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEF3C7")),    // Amber-100
                    "success" or "completed" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D1FAE5")), // Emerald-100
                    "cancelled" or "failed" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FEE2E2")),  // Red-100
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F1F5F9"))      // Slate-100
                };
            }
            else if (parameter?.ToString() == "Foreground")
            {
                return status switch
                {
                    "shipping" or "shipped" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0891B2")), // Cyan-600
                    "processing" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0284C7")), // Sky-600
                    "pending" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D97706")),    // Amber-600
                    "success" or "completed" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#059669")), // Emerald-600
                    "cancelled" or "failed" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")),  // Red-600
                    _ => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#64748B"))      // Slate-500
                };
            }

            // Reached for a null parameter or any string other than "Background" and "Foreground",
            // which returns the original value rather than a brush.
            return value;
        }

        /// <summary>
        /// ConvertBack.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
