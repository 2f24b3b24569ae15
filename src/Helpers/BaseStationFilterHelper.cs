using System;
using System.Linq;
using System.Text.RegularExpressions;
using GartaTro.UI.Services.Excel;

namespace GartaTro.UI.Helpers
{
    /// <summary>
    /// Baz istasyonu metninin kullanılabilir olup olmadığına karar verir ve içinden baz numarasını ayıklar.
    /// </summary>
    public static class BaseStationFilterHelper
    {
        private static readonly Regex BaseNumberRegex = new(@"\d{3,}", RegexOptions.Compiled);
        private static readonly string[] Placeholders = { "-", "YOK", "NULL", "N/A", "BILINMIYOR", "BİLİNMİYOR", "ERROR" };

        /// <summary>
        /// Boş, yalnız noktalama, yalnız sıfır ya da yer tutucu ("-", "YOK", "NULL"…) olan baz metni geçersizdir.
        /// </summary>
        public static bool IsInvalidBaseStation(string? baseStation)
        {
            if (string.IsNullOrWhiteSpace(baseStation)) return true;
            var text = baseStation.Trim();
            if (!text.Any(char.IsLetterOrDigit)) return true;
            if (text.All(c => c == '0' || c == '.' || c == ',' || char.IsWhiteSpace(c))) return true;
            return Placeholders.Any(p => string.Equals(text, p, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Koordinatlar çıkarıldıktan sonra metindeki ilk (en az 3 haneli, sıfırlardan oluşmayan) sayı dizisini döner;
        /// yoksa boş metin döner.
        /// </summary>
        public static string ExtractValidBaseNumber(string? raw)
        {
            if (IsInvalidBaseStation(raw)) return string.Empty;
            var cleaned = BaseStationParser.ExtractCoordinates(raw).CleanedText;
            foreach (Match m in BaseNumberRegex.Matches(cleaned ?? string.Empty))
            {
                if (m.Value.Any(c => c != '0')) return m.Value;
            }
            return string.Empty;
        }
    }
}
