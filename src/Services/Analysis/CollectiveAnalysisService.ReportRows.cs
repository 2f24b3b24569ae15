/*
 * Builds the detail sections of a collective report: a list of source files, and, for each target
 * subscriber, per-counterpart call and SMS totals plus the GPRS base stations used on the event
 * days. File entries come from the selected projects, or from distinct call file names when no
 * project qualifies. Call and SMS rows are filtered to complete number pairs and merged, then
 * grouped per subscriber by counterpart. Station rows are built only when date prefixes are given
 * and come from signal rows, WAP signal rows and the target's own outgoing call rows. Results are
 * written into the report objects passed in, not returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using App.Records;
using App.Strings;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Helpers;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services.Analysis
{
    public partial class CollectiveAnalysisService
    {
        /// <summary>
        /// Fills report.DigitalMaterials and, for each entry in report.Subscribers, DateRangeText
        /// when blank, CounterpartSummaries, CrimeDateGprsStations and the two GPRS summary texts.
        /// It must run after report.Subscribers is populated, because only existing subscribers are
        /// processed.
        /// </summary>
        private async Task FillReportRowsAsync(CollectiveReportData report, List<TargetCommRow> outgoingRows, List<TargetCommRow> incomingRows, List<TargetCommRow> mutualRows, DateTime? caseQueryStartDate, string[] gprsDatePrefixes, List<int> selectedProjects, List<TargetCommRow> targetCommRows, List<TargetSmsRow> targetSmsRows, List<TargetSignalRow> signalRows, List<TargetSignalRow> wapSignalRows, List<string> phoneNumbers, List<TargetCommRow> additionalRows)
        {
            // ProjectIds takes selectedProjects as passed, replacing the class default; a null
            // value turns off project filtering in both queries below.
            var filter = new AnalysisFilter { ProjectIds = selectedProjects, DatePrefixes = gprsDatePrefixes };

            try
            {
                // Projects without a file name are skipped because the entry key is derived from
                // the file name.
                var projectQuery = dbContext.Projects.AsNoTracking().Where(p => !string.IsNullOrEmpty(p.FileName));
                if (filter.ProjectIds != null)
                    projectQuery = projectQuery.Where(p => filter.ProjectIds.Contains(p.Id));
                var allProjects = await projectQuery.Select(p => new { p.FileName, p.FilePath, p.QueryStartDate }).ToListAsync();

                // Keys are bare file names compared case-insensitively, so two projects that point
                // to the same name in different folders give one entry, and the first project read
                // wins.
                var gsmProjectFiles = new Dictionary<string, (string Path, string Date)>(StringComparer.OrdinalIgnoreCase);
                foreach (var proj in allProjects)
                {
                    if (!string.IsNullOrWhiteSpace(proj.FileName))
                    {
                        var fileName = Path.GetFileName(proj.FileName);
                        if (!gsmProjectFiles.ContainsKey(fileName))
                            gsmProjectFiles[fileName] = (proj.FilePath, proj.QueryStartDate);
                    }
                }

                // Fallback when no project qualifies: distinct file names from call rows are used.
                // They carry no stored date, so the date shows "-" unless the file is found on
                // disk.
                if (gsmProjectFiles.Count == 0)
                {
                    var fileQuery = dbContext.GsmCalls.AsNoTracking().Where(c => !string.IsNullOrEmpty(c.FileName));
                    if (filter.ProjectIds != null)
                        fileQuery = fileQuery.Where(c => c.ProjectId != null && filter.ProjectIds.Contains(c.ProjectId.Value));
                    var files = await fileQuery.Select(c => c.FileName).Distinct().ToListAsync();
                    foreach (var path in files)
                    {
                        var fileName = Path.GetFileName(path);
                        if (!gsmProjectFiles.ContainsKey(fileName))
                            gsmProjectFiles[fileName] = (path, null);
                    }
                }

                if (gsmProjectFiles.Any())
                {
                    // Table numbers start at 1 and follow the order in which the dictionary
                    // enumerates its entries.
                    int fileCategoryIndex = 1;
                    foreach (var kv in gsmProjectFiles)
                    {
                        var filePath = kv.Value.Path;
                        var ext = Path.GetExtension(kv.Key).ToLowerInvariant();
                        var isDigitalCount = ext == ".hts" || ext == ".dat";
                        // For example, "data.hts" gets the digital-material label, "list.XLSX" the
                        // Excel label, and "log.csv" becomes "CSV" followed by the file suffix
                        // word.
                        var fileType = isDigitalCount ? "Dijital Materyal (Sayısal Veri)" : (ext == ".xls" || ext == ".xlsx") ? "Excel Tablo" : $"{ext.TrimStart('.').ToUpperInvariant()} Dosyası";
                        var size = "-";
                        var modified = !string.IsNullOrWhiteSpace(kv.Value.Date) ? kv.Value.Date : "-";
                        try
                        {
                            // When the file exists locally, its real size and last write time
                            // replace the placeholders; otherwise size stays "-" and the date
                            // stays the stored project date or "-".
                            if (!string.IsNullOrWhiteSpace(filePath) && System.IO.File.Exists(filePath))
                            {
                                var fi = new System.IO.FileInfo(filePath);
                                // Files under 1 MiB are shown in whole KB with a floor of 1, so a
                                // 500-byte file shows "1 KB". Larger files are shown in MB with
                                // two decimals, so 2,048,000 bytes shows "1.95 MB".
                                size = fi.Length < 1048576 ? $"{Math.Max(1, fi.Length / 1024)} KB" : $"{(fi.Length / 1048576.0):F2} MB";
                                modified = fi.LastWriteTime.ToString("dd.MM.yyyy HH:mm");
                            }
                        }
                        catch { }
                        report.DigitalMaterials.Add(new Models.Analysis.DigitalMaterialItem
                        {
                            TableCategory = $"Tablo {fileCategoryIndex}",
                            FileName = kv.Key,
                            ModifiedDate = modified,
                            FileType = fileType,
                            FileSize = size
                        });
                        fileCategoryIndex++;
                    }
                }

                // All four row lists pass the same both-numbers check and the same projection. A
                // call present in several lists therefore appears more than once in callRecords;
                // the per-counterpart loop below counts it once when its parsed timestamps match.
                var outgoingRecords = outgoingRows.Where(ReportRowSelectors.Instance.IsCommPairValid).Select(ReportRowSelectors.Instance.ToCommRecord).ToList();
                var incomingRecords = incomingRows.Where(ReportRowSelectors.Instance.IsCommPairComplete).Select(ReportRowSelectors.Instance.ToCommRecordForExport).ToList();
                var mutualRecords = mutualRows.Where(ReportRowSelectors.Instance.IsCommPairPresent).Select(ReportRowSelectors.Instance.ToCommRecordForBatch).ToList();
                var allRecords = targetCommRows.Where(ReportRowSelectors.Instance.IsCommPairFilled).Select(ReportRowSelectors.Instance.ToCommRecordForSummary).ToList();
                var callRecords = outgoingRecords.Concat(incomingRecords).Concat(mutualRecords).Concat(allRecords).ToList();
                var smsRecords = targetSmsRows.Where(ReportRowSelectors.Instance.IsSmsPairValid).Select(ReportRowSelectors.Instance.ToSmsRecord).ToList();

                var baseRows = new List<BaseNumberRecord>();
                // Station rows are only collected when event-day prefixes exist; otherwise
                // baseRows stays empty and the station section below is skipped.
                if (filter.DatePrefixes.Length > 0)
                {
                    // The date filter is attached here because IsCommInPrefixSet reads DateFilter,
                    // which must not be left null.
                    var lookups = new CommPrefixFilter { DateFilter = filter };
                    var signalLocations = signalRows.Where(lookups.DateFilter.IsSignalAccessPrefixMatch).Select(ReportRowSelectors.Instance.ToSignalLocationRow).ToList();
                    var wapLocations = wapSignalRows.Where(lookups.DateFilter.IsSignalAccessPrefixMatchAlt).Select(ReportRowSelectors.Instance.ToSignalLocation).ToList();

                    // Only projects whose base file type is XLS or XLSX supply call-row locations.
                    // This query does not apply the selected-project filter.
                    var relevantProjIds = await dbContext.Projects.AsNoTracking()
                        .Where(p => p.BaseFileType != null && (p.BaseFileType == "XLS" || p.BaseFileType == "XLSX"))
                        .Select(p => p.Id)
                        .ToListAsync();

                    lookups.ProjectIds = relevantProjIds;
                    // The subscriber list is copied into a case-insensitive set for the ownership
                    // check in IsCommInPrefixSet.
                    lookups.SubscriberPhones = phoneNumbers.ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Only outgoing rows are used as locations, and each must pass both the
                    // subscriber/event-day check and the project check.
                    var commLocations = outgoingRows.Where(lookups.IsCommInPrefixSet).Where(lookups.IsProjectIncludedCheck).Select(ReportRowSelectors.Instance.ToCommLocationRow).ToList();

                    baseRows.AddRange(signalLocations);
                    baseRows.AddRange(wapLocations);
                    baseRows.AddRange(commLocations);
                }

                foreach (var targetSub in report.Subscribers)
                {
                    // Every variation that GetNumberVariations returns for the subscriber's number
                    // goes into a case-insensitive set.
                    var subscriberContext = new SubscriberContext
                    {
                        TargetNumbers = GetNumberVariations(targetSub.PhoneNumber).ToHashSet(StringComparer.OrdinalIgnoreCase)
                    };

                    // An existing date range is kept. Only a blank one is derived, first from the
                    // matching call dates.
                    if (string.IsNullOrWhiteSpace(targetSub.DateRangeText))
                    {
                        var targetDates = callRecords.Where(subscriberContext.MatchesTargetCall).Select(ReportRowSelectors.Instance.GetCallDate).ToList();
                        if (targetDates.Count > 0)
                        {
                            // The helper's chronological minimum and maximum become the range text
                            // "min - max".
                            var (bMin, bMax) = ProjectDateHelper.GetChronologicalMinMax(targetDates);
                            targetSub.DateRangeText = $"{bMin} - {bMax}";
                        }
                        else
                        {
                            // With no matching calls, the case start date is used for both ends;
                            // with no start date either, the text is "-".
                            targetSub.DateRangeText = caseQueryStartDate.HasValue 
                                ? $"{caseQueryStartDate.Value:dd.MM.yyyy} - {caseQueryStartDate.Value:dd.MM.yyyy}" 
                                : "-";
                        }
                    }

                    subscriberContext.OwnerNumber = NormalizeNumber(targetSub.PhoneNumber);

                    // Calls are kept when the context selects them, then normalized, then kept
                    // only when the context treats the counterpart as external; SMS rows follow
                    // the same three steps with their own predicates.
                    var rawRows = callRecords.Where(subscriberContext.InvolvesTargetCall).Select(subscriberContext.NormalizeCallRecord).Where(subscriberContext.IsExternalCounterpart).ToList();
                    var smsRows = smsRecords.Where(subscriberContext.InvolvesTargetSms).Select(subscriberContext.NormalizeSmsRecord).Where(subscriberContext.IsExternalSmsCounterpart).ToList();

                    // Grouping uses the normalized counterpart number, case-insensitively, so the
                    // raw spellings of one number land in a single group.
                    var callsByNumber = rawRows.GroupBy(ReportRowSelectors.Instance.GetCounterpartNorm, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
                    var smsByNumber = smsRows.GroupBy(ReportRowSelectors.Instance.GetSlimCounterpartNorm, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

                    // The union gives one summary per counterpart, whether it has only calls, only
                    // SMS, or both.
                    foreach (var key in callsByNumber.Keys.Union(smsByNumber.Keys, StringComparer.OrdinalIgnoreCase).ToList())
                    {
                        // A missing key leaves the list null; the null checks and ?. below handle
                        // a counterpart that has only one of the two kinds.
                        callsByNumber.TryGetValue(key, out var cRecs);
                        smsByNumber.TryGetValue(key, out var sRecs);
                        // The displayed number is the first raw call counterpart, then the first
                        // raw SMS counterpart, then the grouping key.
                        var counterpartNumber = cRecs?.FirstOrDefault()?.CounterpartRaw ?? sRecs?.FirstOrDefault()?.CounterpartRaw ?? key;
                        // The name is the first non-blank call counterpart name, then the first
                        // non-blank SMS counterpart name; if both are absent, a fixed placeholder
                        // is used.
                        var fName = cRecs?.Select(ReportRowSelectors.Instance.GetCounterpartFullName).FirstOrDefault(ReportRowSelectors.Instance.IsNonBlankName)
                                    ?? sRecs?.Select(ReportRowSelectors.Instance.GetSlimCounterpartFullName).FirstOrDefault(ReportRowSelectors.Instance.IsNonBlankText);
                        if (string.IsNullOrWhiteSpace(fName)) fName = "Bilinmiyor";
                        
                        // The total duration is the sum of the incoming and outgoing durations.
                        long totalDur = 0; int outC = 0; long outDur = 0; int inC = 0; long inDur = 0;
                        if (cRecs != null)
                        {
                            var seenDates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var cr in cRecs)
                            {
                                // Dates are normalized to the second before deduplication, so the
                                // same call taken from two source lists is counted once. Two
                                // different calls in the same second also collapse to one. Rows
                                // with a blank or unparseable date are never deduplicated.
                                string normDate = !string.IsNullOrWhiteSpace(cr.CallDate) && ProjectDateHelper.TryParseDateTime(cr.CallDate, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm:ss") : null;
                                if (normDate != null && !seenDates.Add(normDate)) continue;

                                // Deduplication is by timestamp only, so the first record seen for
                                // a second decides the direction that gets the count and its
                                // duration.
                                long d = DurationParseHelper.ParseToSeconds(cr.Duration);
                                totalDur += d;
                                if (cr.IsIncoming) { inC++; inDur += d; }
                                else { outC++; outDur += d; }
                            }
                        }
                        
                        int sentSms = 0, recSms = 0;
                        if (sRecs != null)
                        {
                            // SMS get their own set of seen timestamps, so a call and a message in
                            // the same second are both counted.
                            var seenDates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                            foreach (var sr in sRecs)
                            {
                                string normDate = !string.IsNullOrWhiteSpace(sr.MessageDate) && ProjectDateHelper.TryParseDateTime(sr.MessageDate, out var dt) ? dt.ToString("dd.MM.yyyy HH:mm:ss") : null;
                                if (normDate != null && !seenDates.Add(normDate)) continue;

                                if (sr.IsIncoming) recSms++;
                                else sentSms++;
                            }
                        }
                        
                        targetSub.CounterpartSummaries.Add(new CounterpartCallSummary {
                            TargetSubscriberNumber = targetSub.PhoneNumber, CounterpartFullName = fName.Trim(),
                            CounterpartNumber = counterpartNumber, TotalDurationSeconds = totalDur,
                            OutgoingCallCount = outC, OutgoingDurationSeconds = outDur,
                            IncomingCallCount = inC, IncomingDurationSeconds = inDur,
                            SentSmsCount = sentSms, ReceivedSmsCount = recSms
                        });
                    }
                    // Ordered by total duration, then by total call count, then by total SMS
                    // count, all descending.
                    targetSub.CounterpartSummaries = targetSub.CounterpartSummaries.OrderByDescending(c => c.TotalDurationSeconds).ThenByDescending(c => c.OutgoingCallCount + c.IncomingCallCount).ThenByDescending(c => c.SentSmsCount + c.ReceivedSmsCount).ToList();

                    if (filter.DatePrefixes.Length != 0)
                    {
                        // Station rows for this subscriber are grouped by trimmed base number, so
                        // a null or blank number forms one group with an empty key.
                        var rowsByBase = baseRows.Where(subscriberContext.MatchesBaseNumber).GroupBy(ReportRowSelectors.Instance.GetTrimmedBaseNumber).ToList();
                        var districtSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var neighborhoodSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var baseGroup in rowsByBase)
                        {
                            var first = baseGroup.First();
                            var baseNo = baseGroup.Key;
                            // The number of rows in a group becomes the station's UsageCount.
                            int count = baseGroup.Count();
                            // District and address come only from the first row of each group.
                            if (!string.IsNullOrWhiteSpace(first.BaseDistrict))
                                districtSet.Add(first.BaseDistrict.Trim());

                            var baseAddress = first.BaseAddress ?? string.Empty;
                            // Up to two letter-only tokens per address go into the neighborhood
                            // set. For example, "Merkez, 12 Ata Sk" splits into Merkez, 12, Ata
                            // and Sk, and yields Merkez and Ata.
                            var words = baseAddress.Split(new[] { ' ', ',', '/', '-' }, StringSplitOptions.RemoveEmptyEntries).Where(ReportRowSelectors.Instance.IsPlausiblePlaceName).Take(2);
                            foreach (var w in words) neighborhoodSet.Add(w);

                            string formattedText;
                            // Base numbers carrying these marker texts are used as the whole line;
                            // the second marker counts only when the number is longer than 20
                            // characters.
                            if (baseNo.Contains("TESPİT") || (baseNo.Contains("GİRİLMEMİŞ") && baseNo.Length > 20))
                            {
                                formattedText = baseNo;
                            }
                            else
                            {
                                // Coordinates are printed with five decimals, or a fixed text when
                                // a coordinate is absent.
                                var latStr = first.Latitude.HasValue ? $"{first.Latitude.Value:F5}" : "Girilmemiş";
                                var lonStr = first.Longitude.HasValue ? $"{first.Longitude.Value:F5}" : "Girilmemiş";
                                // The location is "district/city" when a district exists;
                                // otherwise it is a cached table string followed by the city.
                                var locStr = !string.IsNullOrWhiteSpace(first.BaseDistrict) ? $"{first.BaseDistrict}/{first.BaseCity}" : StringTable.CachedString628() + first.BaseCity;
                                formattedText = $"{baseNo} No → {targetSub.Operator ?? "Tespit Edilmedi"} | {baseAddress} → {locStr} | {latStr} / {lonStr}".Trim();
                            }
                            targetSub.CrimeDateGprsStations.Add(new CrimeDateGprsStationInfo { TargetSubscriberNumber = targetSub.PhoneNumber, BaseNo = baseNo, Operator = targetSub.Operator ?? "Tespit Edilmedi", Address = first.BaseAddress ?? "-", City = first.BaseCity ?? "-", District = first.BaseDistrict ?? "-", Latitude = first.Latitude, Longitude = first.Longitude, UsageCount = count, FormattedRawText = formattedText });
                        }

                        // The district summary is written only when at least one station has a
                        // district; otherwise any earlier value is kept.
                        if (districtSet.Any())
                        {
                            targetSub.GprsDistrictsSummary = $"{targetSub.City ?? "Çeşitli İller"} GPRS temas baz istasyonlarının bağlandığı ağ ilçe lokasyonları ise sırasıyla; {string.Join(" / ", districtSet)} ilçelerindedir.";
                        }
                        if (neighborhoodSet.Any())
                        {
                            // At most twelve neighborhood tokens are listed.
                            targetSub.GprsNeighborhoodsSummary = $"{string.Join(" - ", neighborhoodSet.Take(12))} Merkezi Baz İstasyonları üzerinden GPRS trafigi tespit edilmiştir.";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged as a warning and swallowed, so the report keeps whatever
                // was filled before the failure.
                Log.Warning(ex, "[PHASE2] Ana ilişkilendirme analizinde hata");
            }
        }

        /// <summary>
        /// Project and date-prefix filter for the report rows. A signal row matches when its
        /// access date starts with one of the event days ("dd.MM.yyyy").
        /// </summary>
        private sealed class AnalysisFilter
        {
            /// <summary>
            /// Prefixes are compared ordinally against the start of the date text, so they must use
            /// the row's exact date format.
            /// </summary>
            public string[] DatePrefixes = Array.Empty<string>();
            /// <summary>
            /// Replaced by the caller's list, which may be null.
            /// </summary>
            public List<int> ProjectIds = new();

            public bool IsSignalAccessPrefixMatch(TargetSignalRow row) =>
                !string.IsNullOrWhiteSpace(row.AccessDate) && DatePrefixes.Any(p => row.AccessDate.StartsWith(p, StringComparison.Ordinal));

            /// <summary>
            /// Same test as IsSignalAccessPrefixMatch, used for WAP signal rows.
            /// </summary>
            public bool IsSignalAccessPrefixMatchAlt(TargetSignalRow row) => IsSignalAccessPrefixMatch(row);
        }

        /// <summary>
        /// Picks the target's own call rows on the event days from the projects whose base file type
        /// qualifies, so they can serve as locations.
        /// </summary>
        private sealed class CommPrefixFilter
        {
            /// <summary>
            /// Must be assigned before IsCommInPrefixSet runs, which reads its DatePrefixes.
            /// </summary>
            public AnalysisFilter DateFilter = null!;
            public List<int> ProjectIds = new();
            /// <summary>
            /// Compared case-insensitively against the row's own phone number.
            /// </summary>
            public HashSet<string> SubscriberPhones = new(StringComparer.OrdinalIgnoreCase);

            public bool IsCommInPrefixSet(TargetCommRow row) =>
                row.PhoneNumber != null && SubscriberPhones.Contains(row.PhoneNumber)
                && !string.IsNullOrWhiteSpace(row.CallDate) && DateFilter.DatePrefixes.Any(p => row.CallDate.StartsWith(p, StringComparison.Ordinal));

            /// <summary>
            /// Rows without a project id never qualify.
            /// </summary>
            public bool IsProjectIncludedCheck(TargetCommRow row) =>
                row.ProjectId.HasValue && ProjectIds.Contains(row.ProjectId.Value);
        }

        /// <summary>
        /// The selectors and predicates the report rows are filtered and projected with.
        /// </summary>
        private sealed class ReportRowSelectors
        {
            /// <summary>
            /// A shared stateless instance, so its methods can be passed as method groups to LINQ
            /// calls.
            /// </summary>
            public static readonly ReportRowSelectors Instance = new();

            // A call row takes part only when both of its numbers are present.
            public bool IsCommPairValid(TargetCommRow r) => !string.IsNullOrWhiteSpace(r.PhoneNumber) && !string.IsNullOrWhiteSpace(r.OtherNumber);
            /// <summary>
            /// These three share one rule with IsCommPairValid, so changing that method changes the
            /// filter for every call row list.
            /// </summary>
            public bool IsCommPairComplete(TargetCommRow r) => IsCommPairValid(r);
            public bool IsCommPairPresent(TargetCommRow r) => IsCommPairValid(r);
            public bool IsCommPairFilled(TargetCommRow r) => IsCommPairValid(r);

            public CallRecord<string, string, string, string, string, string> ToCommRecord(TargetCommRow r) =>
                new(r.PhoneNumber, r.OtherNumber, r.CallDate, r.Type, r.OtherFullName, r.Duration);
            /// <summary>
            /// All four projections build the same record from the same six fields.
            /// </summary>
            public CallRecord<string, string, string, string, string, string> ToCommRecordForExport(TargetCommRow r) => ToCommRecord(r);
            public CallRecord<string, string, string, string, string, string> ToCommRecordForBatch(TargetCommRow r) => ToCommRecord(r);
            public CallRecord<string, string, string, string, string, string> ToCommRecordForSummary(TargetCommRow r) => ToCommRecord(r);

            /// <summary>
            /// SMS rows follow the same both-numbers rule as call rows.
            /// </summary>
            public bool IsSmsPairValid(TargetSmsRow r) => !string.IsNullOrWhiteSpace(r.PhoneNumber) && !string.IsNullOrWhiteSpace(r.OtherNumber);

            public PhoneMessage<string, string, string, string, string> ToSmsRecord(TargetSmsRow r) =>
                new(r.PhoneNumber, r.OtherNumber, r.Type, r.OtherFullName, r.MessageDate);

            // Stations are keyed by the number taken from the raw base-station text.
            public BaseNumberRecord ToSignalLocationRow(TargetSignalRow r) => new()
            {
                PhoneNumber = r.PhoneNumber,
                BaseNumber = ExtractBaseNumber(r.BaseNumber),
                BaseCity = r.BaseCity,
                BaseDistrict = r.BaseDistrict,
                BaseAddress = r.BaseAddress,
                Latitude = r.Latitude,
                Longitude = r.Longitude
            };
            /// <summary>
            /// Same projection as ToSignalLocationRow, used for WAP signal rows.
            /// </summary>
            public BaseNumberRecord ToSignalLocation(TargetSignalRow r) => ToSignalLocationRow(r);

            /// <summary>
            /// Call-row locations carry no coordinates, so their station lines show the fixed
            /// placeholder text for latitude and longitude.
            /// </summary>
            public BaseNumberRecord ToCommLocationRow(TargetCommRow r) => new()
            {
                PhoneNumber = r.PhoneNumber,
                BaseNumber = ExtractBaseNumber(r.BaseNumber),
                BaseCity = r.BaseCity,
                BaseDistrict = r.BaseDistrict,
                BaseAddress = r.BaseAddress
            };

            /// <summary>
            /// These accessors exist so that grouping keys and name lookups can be passed as method
            /// groups.
            /// </summary>
            public string GetCallDate(CallRecord<string, string, string, string, string, string> r) => r.CallDate;
            public string GetCounterpartNorm(TargetCallRecord<string, string, string, string, bool, string> r) => r.CounterpartNorm;
            public string GetSlimCounterpartNorm(TargetMessageRecord<string, string, string, bool, string> r) => r.CounterpartNorm;
            public string GetCounterpartFullName(TargetCallRecord<string, string, string, string, bool, string> r) => r.CounterpartFullName;
            public string GetSlimCounterpartFullName(TargetMessageRecord<string, string, string, bool, string> r) => r.CounterpartFullName;
            public bool IsNonBlankName(string name) => !string.IsNullOrWhiteSpace(name);
            public bool IsNonBlankText(string text) => !string.IsNullOrWhiteSpace(text);

            // An address token counts as a place name when it has at least three characters and
            // is made of letters only.
            public bool IsPlausiblePlaceName(string word) => word.Length >= 3 && word.All(char.IsLetter);

            /// <summary>
            /// Trimming makes numbers that differ only in surrounding spaces share one station
            /// group.
            /// </summary>
            public string GetTrimmedBaseNumber(BaseNumberRecord r) => r.BaseNumber?.Trim() ?? string.Empty;
        }
    }
}
