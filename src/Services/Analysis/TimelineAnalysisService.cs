/*
 * Supplies the data-fetching side of a timeline analysis service with its helpers and row shapes.
 * The service stores only a DbContext factory for reaching the database. Static helpers resolve a
 * contact's display name through a number-keyed dictionary, turn loosely formatted date text into
 * DateTime values, and format locations and byte counts. Private row classes carry call, message,
 * data-access and forensic records with dates and durations kept as raw text, so parsing happens
 * afterwards through ParseDateValue.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services.Excel;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Timeline Servisi - Veri Çekme
    /// </summary>
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
        /// <summary>
        /// Only the factory is held as a field, so no database context lives in the service's
        /// state.
        /// </summary>
        private readonly IDbContextFactory<HtsDbContext> dbContextFactory;

        public TimelineAnalysisService(IDbContextFactory<HtsDbContext> contextFactory)
        {
            dbContextFactory = contextFactory;
        }

        /// <summary>
        /// Lookup order is the raw number as given, then its normalized form, then the trimmed
        /// fallback full name, then a fixed text from the string table. A null or empty number
        /// skips both dictionary lookups.
        /// </summary>
        static string ResolveContactName(string? phoneNumber, string? otherFullName, Dictionary<string, string> names)
        {
            if (!string.IsNullOrEmpty(phoneNumber))
            {
                if (names.TryGetValue(phoneNumber, out var n)) return n;

                var clean = NormalizeNumber(phoneNumber);
                // The emptiness check keeps a number that normalizes to nothing from being looked
                // up under an empty key.
                if (!string.IsNullOrEmpty(clean) && names.TryGetValue(clean, out var nn)) return nn;
            }

            // A whitespace-only name counts as missing and falls through to the fixed text.
            if (!string.IsNullOrWhiteSpace(otherFullName)) return otherFullName.Trim();

            return StringTable.ntw();
        }

        static string NormalizeNumber(string? number)
        {
            return PhoneNumberHelper.NormalizePhoneNumber(number);
        }

        
        /// <summary>
        /// Tries five stages in order and stops at the first success: exact formats with the
        /// invariant culture, exact formats with a culture named in the string table, general
        /// parsing with each of those two cultures, and finally a numeric OLE Automation serial.
        /// Returns null when every stage fails.
        /// </summary>
        static DateTime? ParseDateValue(string? dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr)) return null;
            
            var ds = dateStr.Trim();
            
            // The format array is rebuilt on every call, and TryParseExact accepts a match against
            // any entry.
            var formats = new[] {
                StringTable.CachedString621(), StringTable.njp(), StringTable.nkl(), StringTable.CachedString623(),
                StringTable.CachedString622(), StringTable.njq(), StringTable.nkm(), StringTable.CachedString624(),
                StringTable.CachedString496(), StringTable.njr(), StringTable.nkn(), StringTable.CachedString625(),
                StringTable.njm(), StringTable.njs(), StringTable.njn(), StringTable.njt(), StringTable.njo(), StringTable.nju(),
                StringTable.nko(), StringTable.nkp(), StringTable.nkq(), StringTable.nkr(), StringTable.nks(), StringTable.nkt(),
                StringTable.nku(), StringTable.GetStringSlot2909(), StringTable.GetStringSlot2910()
            };
            
            if (DateTime.TryParseExact(ds, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;

            if (DateTime.TryParseExact(ds, formats, CultureInfo.GetCultureInfo(StringTable.lsv()), DateTimeStyles.None, out var dt2))
                return dt2;
            
            if (DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt3))
                return dt3;

            if (DateTime.TryParse(ds, CultureInfo.GetCultureInfo(StringTable.lsv()), DateTimeStyles.None, out var dt4))
                return dt4;
            
            // Only serials strictly between 20000 and 80000 are treated as OLE dates. For example,
            // "45000.5" is read as 45000 days after the OLE epoch plus half a day, which is twelve
            // hours. NumberStyles.Any also admits signs, thousands separators and currency
            // symbols.
            if (double.TryParse(ds, NumberStyles.Any, CultureInfo.InvariantCulture, out var oa) && oa > 20000 && oa < 80000)
            {
                // Any exception from the conversion is swallowed, and the method then returns
                // null.
                try { return DateTime.FromOADate(oa); } catch { }
            }

            return null;
        }

        static string FormatLocation(string city, string district, string? mahalle = null)
        {
            return GartaTro.UI.Services.Excel.BaseStationParser.FormatCityDistrictMahalle(city, district, mahalle);
        }

        /// <summary>
        /// Picks the largest binary unit that keeps the value under 1024. For example, 1536 bytes
        /// is 1.5 kilobytes, printed with the table's number format and unit suffix. Zero bytes
        /// gets its own text, and anything under 1024 is printed as a whole byte count.
        /// </summary>
        static string FormatFileSize(long bytes)
        {
            if (bytes == 0) return StringTable.GetStringSlot2911();
            
            if (bytes < 1024)
                return (bytes).ToString() + StringTable.GetStringSlot2912();
            
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString(StringTable.muy()) + StringTable.oey();
            
            // 1024 * 1024 * 1024 is evaluated as an int, and it still fits without overflow.
            if (bytes < 1024 * 1024 * 1024)
                return (bytes / (1024.0 * 1024)).ToString(StringTable.muy()) + StringTable.oez();
            
            return (bytes / (1024.0 * 1024 * 1024)).ToString(StringTable.muy()) + StringTable.muz();
        }

        /// <summary>
        /// Text columns are nullable where a source may omit them, while the two number fields
        /// default to empty strings.
        /// </summary>
        private sealed class CallRecordRow
        {
            public long Id { get; set; }
            public string PhoneNumber { get; set; } = string.Empty;
            public string OtherNumber { get; set; } = string.Empty;
            public string? OtherFullName { get; set; }
            public string? CallDate { get; set; }
            public string? Type { get; set; }
            public string? Duration { get; set; }
            public string? BaseNumber { get; set; }
            public string? BaseCity { get; set; }
            public string? BaseDistrict { get; set; }
            public string? BaseAddress { get; set; }
        }

        private sealed class MessageEntry
        {
            public long Id { get; set; }
            public string PhoneNumber { get; set; } = string.Empty;
            public string OtherNumber { get; set; } = string.Empty;
            public string? OtherFullName { get; set; }
            public string? MessageDate { get; set; }
            public string? Type { get; set; }
        }

        /// <summary>
        /// Upload and download sizes are nullable numbers rather than text, so a missing size stays
        /// distinct from zero.
        /// </summary>
        private sealed class GprsRow
        {
            public long Id { get; set; }
            public string PhoneNumber { get; set; } = string.Empty;
            public string? AccessDate { get; set; }
            public string? SourceIP { get; set; }
            public string? Duration { get; set; }
            public long? UploadSize { get; set; }
            public long? DownloadSize { get; set; }
            public string? BaseNumber { get; set; }
            public string? BaseCity { get; set; }
            public string? BaseDistrict { get; set; }
            public string? BaseAddress { get; set; }
        }

        /// <summary>
        /// Unlike the call rows, these rows also carry IMEI, BaseNo and optional latitude and
        /// longitude values.
        /// </summary>
        private sealed class ForensicRow
        {
            public long Id { get; set; }
            public string PhoneNumber { get; set; } = string.Empty;
            public string OtherNumber { get; set; } = string.Empty;
            public string? OtherFullName { get; set; }
            public string? CallDate { get; set; }
            public string? Type { get; set; }
            public string? Duration { get; set; }
            public string? IMEI { get; set; }
            public string? BaseNo { get; set; }
            public string? BaseNumber { get; set; }
            public string? BaseCity { get; set; }
            public string? BaseDistrict { get; set; }
            public string? BaseAddress { get; set; }
            public double? Latitude { get; set; }
            public double? Longitude { get; set; }
        }
    }
}
