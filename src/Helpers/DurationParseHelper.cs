using System;
using System.Globalization;
using System.Linq;

namespace GartaTro.UI.Helpers
{
    /// <summary>
    /// Görüşme/oturum süresi metnini saniyeye çevirir ("125", "125 sn", "02:05", "00:02:05").
    /// </summary>
    public static class DurationParseHelper
    {
        public static long ParseToSeconds(string? duration)
        {
            if (string.IsNullOrWhiteSpace(duration)) return 0;
            var text = duration.Trim();

            if (text.Contains(':'))
            {
                long total = 0;
                foreach (var part in text.Split(':'))
                {
                    if (!long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return 0;
                    total = total * 60 + value;
                }
                return total;
            }

            var number = new string(text.TakeWhile(c => char.IsDigit(c) || c == '.' || c == ',').ToArray()).Replace(',', '.');
            return double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)
                ? (long)Math.Round(seconds)
                : 0;
        }
    }
}
