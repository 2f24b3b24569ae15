using System;
using System.Globalization;

namespace GartaTro.UI.Helpers
{
    /// <summary>
    /// Doğum tarihi metni, saat aralığı ve saat metni için ortak tarih yardımcıları.
    /// </summary>
    public static class DateHelper
    {
        private static readonly string[] BirthDateFormats =
        {
            "dd.MM.yyyy", "d.M.yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "yyyyMMdd"
        };

        /// <summary>
        /// Doğum tarihini "dd.MM.yyyy" biçimine getirir; saat kısmı ve sondaki ".0" atılır.
        /// Tarih olarak okunamayan metin olduğu gibi (kırpılmış) döner, boş metin null döner.
        /// </summary>
        public static string? FormatBirthDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            var text = value.Trim();
            if (text.EndsWith(".0", StringComparison.Ordinal)) text = text[..^2];
            var spaceIdx = text.IndexOf(' ');
            var datePart = spaceIdx > 0 ? text[..spaceIdx] : text;

            if (DateTime.TryParseExact(datePart, BirthDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

            // Excel seri tarih sayısı (ör. 32874 → 01.01.1990)
            if (double.TryParse(datePart, NumberStyles.Float, CultureInfo.InvariantCulture, out var oa) && oa >= 1 && oa < 80000 && !datePart.Contains('.'))
                return DateTime.FromOADate(oa).ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);

            return text;
        }

        /// <summary>
        /// Boş sınır açık kabul edilir. Başlangıç bitişten büyükse aralık gece yarısını aşar
        /// (ör. 22:00–06:00 içinde 23:30 ve 05:00 vardır).
        /// </summary>
        public static bool IsTimeInRange(TimeSpan time, TimeSpan? start, TimeSpan? end)
        {
            if (!start.HasValue && !end.HasValue) return true;
            if (!start.HasValue) return time <= end!.Value;
            if (!end.HasValue) return time >= start.Value;
            if (start.Value <= end.Value) return time >= start.Value && time <= end.Value;
            return time >= start.Value || time <= end.Value;
        }

        /// <summary>
        /// "HH:mm" ya da "HH:mm:ss" metnini saate çevirir; boş ya da geçersiz metin null döner.
        /// </summary>
        public static TimeSpan? ParseTimeSpan(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            return TimeSpan.TryParseExact(text.Trim(), new[] { @"hh\:mm", @"h\:mm", @"hh\:mm\:ss", @"h\:mm\:ss" }, CultureInfo.InvariantCulture, out var ts)
                ? ts
                : null;
        }
    }
}
