using System.Collections.Concurrent;
using System.Globalization;
using System.Threading.Tasks;
using App.Strings;
using GartaTro.UI.Data;
using GartaTro.UI.Data.Entities;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ProjectSetup;
using GartaTro.UI.Models.Reporting;
using GartaTro.UI.Services.Database;
using GartaTro.UI.Services.Excel;
using GartaTro.UI.Services.Widgets;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Timeline Servisi - Veri Çekme
    /// </summary>
    public partial class TimelineAnalysisService : ITimelineAnalysisService
    {
        private readonly IDbContextFactory<HtsDbContext> dbContextFactory;

        public TimelineAnalysisService(IDbContextFactory<HtsDbContext> contextFactory)
        {
            dbContextFactory = contextFactory;
        }

        public async Task<List<string>> GetAvailableProjectsAsync()
        {
            await using var context = await dbContextFactory.CreateDbContextAsync();
            return await context.Cases.AsNoTracking().OrderBy(p => p.Name).Select(p => p.Name).ToListAsync();
        }

        public async Task<TimelineAnalysisResult> GetTimelineRecordsAsync(
            string projectName,
            DateTime startDate,
            DateTime endDate,
            int maxRecords = 0,
            IProgress<(int progress, string message)>? progress = null,
            List<string>? specificPhoneNumbers = null)
        {
            var result = new TimelineAnalysisResult
            {
                CaseName = projectName,
                FilterStartDate = startDate,
                FilterEndDate = endDate
            };

            try
            {
                progress?.Report((1, "Veritabanı bağlantısı kuruluyor..."));
                
                using var context = await dbContextFactory.CreateDbContextAsync();
                
                // Cases are looked up by name; if two cases share a name, only the first one is
                // used.
                var caseEntity = await context.Cases.AsNoTracking().FirstOrDefaultAsync(p => p.Name == projectName);
                var caseId = caseEntity?.Id;
                // An unknown project returns an empty result with no Error set, so the caller sees
                // zero records rather than a failure.
                if (caseEntity == null)
                {
                    Log.UI.Warning("Proje bulunamadı: {ProjectName}", projectName);
                    return result;
                }
                
                // A phone number can appear under several cases; grouping keeps only the first
                // CaseId that is found, so each number maps to exactly one case.
                var phoneToCaseIdMap = await context.PhoneNumbers
                    .AsNoTracking()
                    .Select(pn => new { pn.PhoneNumber, pn.CaseId })
                    .GroupBy(x => x.PhoneNumber)
                    .ToDictionaryAsync(g => g.Key, g => g.First().CaseId);

                // Keeps only one institution name per case, the first in the group.
                var instMap = await context.Institutions
                    .AsNoTracking()
                    .Select(i => new { i.CaseId, i.Name })
                    .GroupBy(x => x.CaseId)
                    .ToDictionaryAsync(g => g.Key, g => g.First().Name);

                var personMap = await context.Persons
                    .AsNoTracking()
                    .Select(p => new { p.CaseId, p.Name, p.Surname })
                    .GroupBy(x => x.CaseId)
                    .ToDictionaryAsync(g => g.Key, g => (g.First().Name + " " + g.First().Surname).Trim());

                // The display label prefers the institution name, then the person's full name,
                // then a generic label built from the case's CaseId.
                var caseName = instMap.TryGetValue(caseEntity.CaseId, out var inst)
                    ? inst
                    : (personMap.TryGetValue(caseEntity.CaseId, out var person) ? person : $"Proje {caseEntity.CaseId}");

                progress?.Report((5, $"{caseName} - Telefon numaraları yükleniyor..."));
                
                // Ana sayı bilgileri
                var phoneNumberSet = await GetPhoneNumberSetAsync(context, caseId, specificPhoneNumbers);
                
                // With no phone numbers to analyse, the empty result is returned before any call,
                // message or data rows are loaded.
                if (phoneNumberSet.Count == 0)
                {
                    return result;
                }
                
                // GetPhoneNumberSetAsync ile tum cihaz IMEI/IMSI bilgileri dolduruldu
                result.MainPhoneNumbers = phoneNumberSet;
                
                var localPhonesMap = await GetLocalPhonesPerCaseAsync(context, caseId, specificPhoneNumbers);
                progress?.Report((10, "Veriler yukleniyor..."));
                
                // ── Sayfalamali yükleme: 100K batch ile bellek yönetimi ──
                // OOM onleme: Tum verileri tek seferde belleğe yuklemek yerine batch'lere boler
                const int pageSize = 100_000;
                
                // CALLS - Sayfalamali (OOM onleme)
                progress?.Report((15, $"{caseName} - Arama verileri yükleniyor..."));
                
                // Toplam arama sayisini cek (istatistik icin)
                int totalCallCount = await context.Calls.AsNoTracking().CountAsync(c => c.CaseId == caseId.Value);
                // Starting capacity is capped at 500,000, so a very large count does not allocate
                // a huge empty list up front; the list still grows past the cap when needed.
                var rawCalls = new List<CallRecordRow>(Math.Min(totalCallCount, 500_000));
                // Paging with Skip/Take can return the same row twice if rows are added or
                // reordered between pages; this set keeps each Id once so counts and timelines are
                // not inflated.
                var seenCalls = new HashSet<long>();
                
                int callSkip = 0;
                while (true)
                {
                    // Per-page progress is only reported when there is more than one page, so
                    // small cases get one message per table instead of a burst of them.
                    if (totalCallCount > pageSize) 
                        progress?.Report((15, $"{caseName} - Arama verileri ({callSkip:N0}/{totalCallCount:N0})..."));
                    
                    var callBatch = await context.Calls
                        .AsNoTracking()
                        .Where(c => c.CaseId == caseId.Value)
                        .OrderBy(c => c.Id)
                        .Skip(callSkip).Take(pageSize)
                        .Select(c => new { c.Id, c.CallerPhoneNumber, c.OtherPhoneNumber, c.OtherPhoneNumberFullName, c.CallDate, c.CallType, c.Duration, c.CellId })
                        .ToListAsync();
                    
                    if (callBatch.Count == 0) break;
                    
                    foreach (var c in callBatch)
                    {
                        if (!seenCalls.Add(c.Id)) continue;
                        rawCalls.Add(new CallRecordRow
                        {
                            Id = c.Id,
                            PhoneNumber = c.CallerPhoneNumber ?? string.Empty,
                            OtherNumber = c.OtherPhoneNumber ?? string.Empty,
                            OtherFullName = c.OtherPhoneNumberFullName,
                            CallDate = c.CallDate,
                            Type = c.CallType,
                            Duration = c.Duration,
                            BaseNumber = c.CellId
                        });
                    }
                    
                    callSkip += callBatch.Count;
                    // A short page means the end of the table, which saves one extra empty query;
                    // the Count == 0 check above covers the case where the total is an exact
                    // multiple of pageSize.
                    if (callBatch.Count < pageSize) break;
                }
                
                if (totalCallCount > pageSize)
                    progress?.Report((20, $"{caseName} - Arama verileri yuklendi ({rawCalls.Count:N0})"));
                
                // MESSAGES - Sayfalamali (OOM onleme)
                progress?.Report((20, $"{caseName} - SMS verileri yükleniyor..."));
                
                int totalMsgCount = await context.Messages.AsNoTracking().CountAsync(m => m.CaseId == caseId.Value);
                var rawMessages = new List<MessageEntry>(Math.Min(totalMsgCount, 500_000));
                var seenMessages = new HashSet<long>();
                
                int msgSkip = 0;
                while (true)
                {
                    if (totalMsgCount > pageSize)
                        progress?.Report((20, $"{caseName} - SMS verileri ({msgSkip:N0}/{totalMsgCount:N0})..."));
                    
                    var msgBatch = await context.Messages
                        .AsNoTracking()
                        .Where(m => m.CaseId == caseId.Value)
                        .OrderBy(m => m.Id)
                        .Skip(msgSkip).Take(pageSize)
                        .Select(m => new { m.Id, m.CallerPhoneNumber, m.OtherPhoneNumber, m.OtherPhoneNumberFullName, m.MessageDate, m.MessageType })
                        .ToListAsync();
                    
                    if (msgBatch.Count == 0) break;
                    
                    foreach (var m in msgBatch)
                    {
                        if (!seenMessages.Add(m.Id)) continue;
                        rawMessages.Add(new MessageEntry
                        {
                            Id = m.Id,
                            PhoneNumber = m.CallerPhoneNumber ?? string.Empty,
                            OtherNumber = m.OtherPhoneNumber ?? string.Empty,
                            OtherFullName = m.OtherPhoneNumberFullName,
                            MessageDate = m.MessageDate,
                            Type = m.MessageType
                        });
                    }
                    
                    msgSkip += msgBatch.Count;
                    if (msgBatch.Count < pageSize) break;
                }
                
                if (totalMsgCount > pageSize)
                    progress?.Report((25, $"{caseName} - SMS verileri yüklendi ({rawMessages.Count:N0})"));
                
                // GPRS - Sayfalamali (OOM onleme)
                progress?.Report((25, $"{caseName} - GPRS verileri yükleniyor..."));
                
                int totalGprsCount = await context.Gprs.AsNoTracking().CountAsync(g => g.CaseId == caseId.Value);
                var rawGprs = new List<DataRow2>(Math.Min(totalGprsCount, 500_000));
                var seenGprs = new HashSet<long>();
                
                int gprsSkip = 0;
                while (true)
                {
                    if (totalGprsCount > pageSize)
                        progress?.Report((25, $"{caseName} - GPRS verileri ({gprsSkip:N0}/{totalGprsCount:N0})..."));
                    
                    var gprsBatch = await context.Gprs
                        .AsNoTracking()
                        .Where(g => g.CaseId == caseId.Value)
                        .OrderBy(g => g.Id)
                        .Skip(gprsSkip).Take(pageSize)
                        .Select(g => new { g.Id, g.CallerPhoneNumber, g.AccessDate, g.StartDate, g.SourceIp, g.Duration, g.UploadData, g.DownloadData, g.CellId })
                        .ToListAsync();
                    
                    if (gprsBatch.Count == 0) break;
                    
                    foreach (var g in gprsBatch)
                    {
                        if (!seenGprs.Add(g.Id)) continue;
                        rawGprs.Add(new DataRow2
                        {
                            Id = g.Id,
                            PhoneNumber = g.CallerPhoneNumber ?? string.Empty,
                            // GSM tarih önceliği: AccessDate boşsa StartDate kullan
                            AccessDate = !string.IsNullOrWhiteSpace(g.AccessDate) ? g.AccessDate : g.StartDate,
                            SourceIP = g.SourceIp,
                            Duration = g.Duration,
                            UploadSize = g.UploadData,
                            DownloadSize = g.DownloadData,
                            BaseNumber = g.CellId
                        });
                    }
                    
                    gprsSkip += gprsBatch.Count;
                    if (gprsBatch.Count < pageSize) break;
                }
                
                if (totalGprsCount > pageSize)
                    progress?.Report((30, $"{caseName} - GPRS verileri yüklendi ({rawGprs.Count:N0})"));
                
                progress?.Report((30, $"{caseName} - Ham veriler yüklendi: {rawCalls.Count + rawMessages.Count + rawGprs.Count:N0} kayıt"));
                
                // ── 2. TARİH PARSE (Paralel - Chunks) ──
                progress?.Report((30, $"{caseName} - Tarihler işleniyor..."));
                
                const int parseChunkSize = 100_000;
                
                // Parse dönüşmüş kayıtlar
                var parsedCalls = new ConcurrentBag<ParsedCallRecord>();
                var parsedMessages = new ConcurrentBag<ParsedMessageRecord>();
                var parsedGprs = new ConcurrentBag<ParsedGprsRecord>();

                // Paralel: CALLS tarih parse (chunked)
                await Task.Run(() =>
                {
                    // Splits the list into ceil(count / 100,000) index ranges. For example 250,000
                    // calls give 3 chunks: 0–99,999, 100,000–199,999 and 200,000–249,999. An empty
                    // list gives 0 chunks, and the body never runs.
                    Parallel.For(0, (int)Math.Ceiling((double)rawCalls.Count / parseChunkSize), 
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) },
                        chunkIndex =>
                        {
                            int start = chunkIndex * parseChunkSize;
                            int end = Math.Min(start + parseChunkSize, rawCalls.Count);
                            
                            for (int i = start; i < end; i++)
                            {
                                var c = rawCalls[i];
                                var parsedDate = ParseDateValue(c.CallDate);
                                // ConcurrentBag does not keep insertion order, so the parsed lists
                                // arrive unordered; anything downstream that needs chronological
                                // order has to sort by ParsedDate itself.
                                parsedCalls.Add(new ParsedCallRecord
                                {
                                    Id = c.Id,
                                    PhoneNumber = c.PhoneNumber,
                                    OtherNumber = c.OtherNumber,
                                    OtherFullName = c.OtherFullName,
                                    CallDate = c.CallDate,
                                    ParsedDate = parsedDate,
                                    Type = c.Type,
                                    Duration = c.Duration,
                                    BaseNumber = c.BaseNumber
                                });
                            }
                        });
                });

                // Paralel: MESSAGES tarih parse (chunked)
                await Task.Run(() =>
                {
                    Parallel.For(0, (int)Math.Ceiling((double)rawMessages.Count / parseChunkSize),
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) },
                        chunkIndex =>
                        {
                            int start = chunkIndex * parseChunkSize;
                            int end = Math.Min(start + parseChunkSize, rawMessages.Count);
                            
                            for (int i = start; i < end; i++)
                            {
                                var m = rawMessages[i];
                                var parsedDate = ParseDateValue(m.MessageDate);
                                parsedMessages.Add(new ParsedMessageRecord
                                {
                                    Id = m.Id,
                                    PhoneNumber = m.PhoneNumber,
                                    OtherNumber = m.OtherNumber,
                                    OtherFullName = m.OtherFullName,
                                    MessageDate = m.MessageDate,
                                    ParsedDate = parsedDate,
                                    Type = m.Type
                                });
                            }
                        });
                });

                // Paralel: GPRS tarih parse (chunked)
                await Task.Run(() =>
                {
                    Parallel.For(0, (int)Math.Ceiling((double)rawGprs.Count / parseChunkSize),
                        new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) },
                        chunkIndex =>
                        {
                            int start = chunkIndex * parseChunkSize;
                            int end = Math.Min(start + parseChunkSize, rawGprs.Count);
                            
                            for (int i = start; i < end; i++)
                            {
                                var g = rawGprs[i];
                                var parsedDate = ParseDateValue(g.AccessDate);
                                parsedGprs.Add(new ParsedGprsRecord
                                {
                                    Id = g.Id,
                                    PhoneNumber = g.PhoneNumber,
                                    AccessDate = g.AccessDate,
                                    ParsedDate = parsedDate,
                                    SourceIP = g.SourceIP,
                                    Duration = g.Duration,
                                    UploadSize = g.UploadSize,
                                    DownloadSize = g.DownloadSize,
                                    BaseNumber = g.BaseNumber
                                });
                            }
                        });
                });

                progress?.Report((45, $"{caseName} - Tarihler dönüştürüldü"));
                
                // ── 3. BAZ İSİMLERİNİ TOPLU ÇÖZÜMLE ──
                progress?.Report((45, $"{caseName} - Baz isimleri çözümleniyor..."));
                
                // Message records carry no cell id, so their other-party numbers are checked as
                // well; any of them that IsBaseStationNumber accepts is resolved together with the
                // call and data cell ids in a single batched lookup.
                var uniqueBaseNumbers = rawCalls.Select(c => c.BaseNumber)
                    .Concat(rawMessages.Where(m => !string.IsNullOrWhiteSpace(m.OtherNumber)).Select(m => m.OtherNumber))
                    .Concat(rawGprs.Select(g => g.BaseNumber))
                    .Where(n => !string.IsNullOrWhiteSpace(n) && PhoneNumberHelper.IsBaseStationNumber(n))
                    .Distinct()
                    .ToList();

                var baseStationNames = await BaseStationResolverService.ResolveBaseStationNamesAsync(uniqueBaseNumbers);
                
                // ── 4. FINAL RECORD OLUŞTUR (Paralel) ──
                progress?.Report((50, $"{caseName} - Kayıtlar oluşturuluyor..."));

                result.CallRecords = await BuildFinalCallRecordsAsync(
                    parsedCalls.ToList(), 
                    phoneToCaseIdMap, 
                    caseId.Value, 
                    localPhonesMap,
                    baseStationNames,
                    progress);

                result.MessageRecords = await BuildFinalMessageRecordsAsync(
                    parsedMessages.ToList(),
                    phoneToCaseIdMap,
                    caseId.Value,
                    localPhonesMap,
                    progress);

                // IMEI ve IMSI bilgisini ekle
                var imeiMapPerCase = phoneNumberSet.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.IMEI ?? string.Empty);
                var imsiMapPerCase = phoneNumberSet.ToDictionary(
                    kvp => kvp.Key,
                    kvp => kvp.Value.IMSI ?? string.Empty);

                result.GprsRecords = await BuildFinalGprsRecordsAsync(
                    parsedGprs.ToList(),
                    phoneToCaseIdMap,
                    caseId.Value,
                    imeiMapPerCase,
                    imsiMapPerCase,
                    localPhonesMap,
                    baseStationNames,
                    progress);

                result.TotalCallCount = result.CallRecords.Count;
                result.TotalMessageCount = result.MessageRecords.Count;
                result.TotalDataCount = result.GprsRecords.Count;
                // Total data usage is the sum of the per-record megabyte values that the GPRS
                // build step produced.
                result.TotalDataUsageMB = result.GprsRecords.Sum(r => r.Kullanilan_Internet_MB);
                
                progress?.Report((90, "Analiz tamamlanıyor..."));
                
            }
            catch (Exception ex)
            {
                // Any failure is logged and placed in result.Error instead of being rethrown, so
                // the caller must check Error; any fields already filled in before the failure are
                // still returned.
                Log.UI.Error(ex, "Timeline servisi hatası");
                result.Error = $"Timeline servisi hatası: {ex.Message}";
            }
            
            return result;
        }
        
        /// <summary>
        /// Lookup order is: the exact number, then the normalized form of the number, then the name
        /// stored on the record, then a default text. Normalizing lets numbers written in different
        /// styles match the same contact.
        /// </summary>
        static string ResolveContactName(string? phoneNumber, string? otherFullName, Dictionary<string, string> names)
        {
            if (!string.IsNullOrEmpty(phoneNumber))
            {
                if (names.TryGetValue(phoneNumber, out var n)) return n;

                var clean = NormalizeNumber(phoneNumber);
                // The normalized form can be empty for unusual input, so it is checked before
                // being used as a key.
                if (!string.IsNullOrEmpty(clean) && names.TryGetValue(clean, out var nn)) return nn;
            }

            if (!string.IsNullOrWhiteSpace(otherFullName)) return otherFullName.Trim();

            return StringTable.ntw();
        }

        static string NormalizeNumber(string? number)
        {
            return PhoneNumberHelper.NormalizePhoneNumber(number);
        }

        
        /// <summary>
        /// Returns null rather than throwing, because this runs inside Parallel.For over every
        /// record, and an exception there would end the whole load.
        /// </summary>
        static DateTime? ParseDateValue(string? dateStr)
        {
            // Null, empty or whitespace-only dates return null, and records with a null ParsedDate
            // are passed on unchanged to the build steps.
            if (string.IsNullOrWhiteSpace(dateStr)) return null;
            
            var ds = dateStr.Trim();
            
            var formats = new[] {
                StringTable.CachedString621(), StringTable.njp(), StringTable.nkl(), StringTable.CachedString623(),
                StringTable.CachedString622(), StringTable.njq(), StringTable.nkm(), StringTable.CachedString624(),
                StringTable.CachedString496(), StringTable.njr(), StringTable.nkn(), StringTable.CachedString625(),
                StringTable.njm(), StringTable.njs(), StringTable.njn(), StringTable.njt(), StringTable.njo(), StringTable.nju(),
                StringTable.nko(), StringTable.nkp(), StringTable.nkq(), StringTable.nkr(), StringTable.nks(), StringTable.nkt(),
                StringTable.nku(), StringTable.GetStringSlot2909(), StringTable.GetStringSlot2910()
            };
            
            // Tries every format under the invariant culture first, then repeats the same formats
            // under a second culture, then falls back to a free-form parse in each culture. Order
            // matters: an exact match wins over a looser guess, and the invariant culture wins
            // over the local one when a string is valid in both.
            if (DateTime.TryParseExact(ds, formats, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
                return dt;

            if (DateTime.TryParseExact(ds, formats, CultureInfo.GetCultureInfo(StringTable.lsv()), DateTimeStyles.None, out var dt2))
                return dt2;
            
            if (DateTime.TryParse(ds, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt3))
                return dt3;

            if (DateTime.TryParse(ds, CultureInfo.GetCultureInfo(StringTable.lsv()), DateTimeStyles.None, out var dt4))
                return dt4;
            
            // Last resort for spreadsheet-style serial dates stored as plain numbers. Only values
            // strictly between 20000 and 80000 are accepted, so small counters and long
            // identifiers are not read as dates; for example 45000.5 becomes noon on the day with
            // that serial number.
            if (double.TryParse(ds, NumberStyles.Any, CultureInfo.InvariantCulture, out var oa) && oa > 20000 && oa < 80000)
            {
                // FromOADate throws on values it cannot convert; the failure is swallowed so that
                // one bad cell yields a null date instead of aborting the whole parse.
                try { return DateTime.FromOADate(oa); } catch { }
            }

            return null;
        }

        static string FormatLocation(string caller, string receiver, string? receiverExisting = null)
        {
            return GartaTro.UI.Services.Excel.BaseStationParser.FormatCityDistrictMahalle(caller, receiver, receiverExisting);
        }

        static string FormatFileSize(long bytes)
        {
            // Units step up at powers of 1024; for example 1536 bytes gives 1.5 in the KB range
            // when the format keeps one decimal.
            if (bytes == 0) return StringTable.GetStringSlot2911();
            
            if (bytes < 1024)
                return (bytes).ToString() + StringTable.GetStringSlot2912();
            
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString(StringTable.muy()) + StringTable.oey();
            
            // All three thresholds fit in int arithmetic, since 1024³ is about 1.07 billion, below
            // int.MaxValue.
            if (bytes < 1024 * 1024 * 1024)
                return (bytes / (1024.0 * 1024)).ToString(StringTable.muy()) + StringTable.oez();
            
            return (bytes / (1024.0 * 1024 * 1024)).ToString(StringTable.muy()) + StringTable.muz();
        }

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

        private sealed class DataRow2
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
