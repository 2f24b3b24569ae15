/*
 * Builds a forensic event timeline by reading call, message and internet-session rows from the
 * database, filtering them, and turning each surviving row into a ForensicRecord with display
 * text, badge colors and location fields. Project ids and an expanded set of phone numbers are
 * worked out first, and each table query reuses them; a subscriber directory built next supplies
 * names for both sides of each event. The channel flags choose the tables: channel 1 reads GSM
 * voice rows plus landline, international and STH calls, channel 2 reads GSM SMS rows plus the
 * messages table, and channel 3 reads GPRS and WAP sessions. Each table is read inside its own try
 * block, so one failing table is logged and the others still contribute. The merged records are
 * then sorted by date, optionally capped, and given a timeline index, an alternating side and a
 * horizontal position before being returned with the uncapped total.
 */
using GartaTro.UI.Models.Analysis;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services.Analysis;

public partial class TimelineAnalysisService : ITimelineAnalysisService
{
    /// <summary>
    /// Returns the capped, date-sorted records plus the total found. Progress is reported at fixed
    /// points from 10 to 100, and the caller may pass null to skip reporting. maxRecords of zero or
    /// less means no cap. minSeconds and maxSeconds bound the parsed duration in whole seconds,
    /// inclusive at both ends.
    /// </summary>
    public async Task<ForensicAnalysisResult> AnalyzeAsync(
        IProgress<(int Percent, string Message)>? progress,
        string projectName,
        string? filterImei,
        DateTime rangeStart,
        DateTime rangeEnd,
        List<string>? groupNumbers = null,
        bool activateChannel1 = false,
        bool activateChannel2 = false,
        bool activateChannel3 = false,
        int minSeconds = 0,
        int maxSeconds = 7200, // 2 saat varsayılan
        int maxRecords = 0)
    {
        progress?.Report((10, "Veritabanı bağlantısı hazırlanıyor..."));

        // Every table query below runs on this one context, and the context is disposed when the
        // method returns.
        await using var dbContext = await dbContextFactory.CreateDbContextAsync();

        var forensicRecords = new List<ForensicRecord>();

        // An empty list means no project filter. A project name that is empty or equal to the
        // "YENI_PROJE" marker leaves the list empty, so rows from all projects are read.
        List<int> intValues = new List<int>();
        if (!string.IsNullOrEmpty(projectName) && projectName != "YENI_PROJE")
        {
            // A name may match ProjectName, FileName or Title, and several projects can match at
            // once, so all their ids are collected.
            intValues = await dbContext.Projects
                .Where(p => p.ProjectName == projectName || p.FileName == projectName || p.Title == projectName)
                .Select(p => p.Id)
                .ToListAsync();
        }

        // The set ignores case. Each group number adds its trimmed form, and when NormalizeNumber
        // returns a non-empty value N it also adds N, "90"+N, "0"+N and "+90"+N. A stored number
        // in any of these spellings then matches. Blank entries are skipped, and duplicates
        // collapse in the set.
        var allowedNumbersSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (groupNumbers != null && groupNumbers.Any())
        {
            foreach (var gn in groupNumbers)
            {
                if (string.IsNullOrWhiteSpace(gn))
                    continue;

                var trimmedGn = gn.Trim();
                allowedNumbersSet.Add(trimmedGn);

                var normalized = NormalizeNumber(trimmedGn);
                if (!string.IsNullOrEmpty(normalized))
                {
                    allowedNumbersSet.Add(normalized);
                    allowedNumbersSet.Add("90" + normalized);
                    allowedNumbersSet.Add("0" + normalized);
                    allowedNumbersSet.Add("+90" + normalized);
                }
            }
        }

        // Copied to a list so the table queries can use Contains on it, which EF Core turns into
        // an IN list. An empty list means no number filter at all.
        var stringValues = allowedNumbersSet.ToList();

        progress?.Report((20, "Rehber taranıyor..."));

        // Maps a number to a display name. It uses the default case-sensitive comparer. When two
        // subscribers share a key, the later one overwrites the earlier.
        var subscriberNames = new Dictionary<string, string>();
        try
        {
            var subQuery = dbContext.Subscribers.AsQueryable();
            // Rows with a null ProjectId are kept alongside the selected projects. The same rule
            // is used in every table query below.
            if (intValues.Any())
                subQuery = subQuery.Where(s => s.ProjectId == null || intValues.Contains(s.ProjectId.Value));

            // The group numbers do not narrow the directory: the records' other sides, outside
            // the group too, are named from it.

            var subs = await subQuery.ToListAsync();
            foreach (var s in subs)
            {
                if (!string.IsNullOrEmpty(s.PhoneNumber))
                {
                    // Name and surname are joined and trimmed, so a subscriber with neither gets
                    // "Bilinmiyor" instead of an empty name.
                    var fullName = $"{s.Name} {s.Surname}".Trim();
                    if (string.IsNullOrEmpty(fullName)) fullName = "Bilinmiyor";
                    subscriberNames[s.PhoneNumber] = fullName;

                    // Each subscriber is stored under both its raw and its normalized number, so
                    // ResolveContactName can find a match through either form.
                    var norm = NormalizeNumber(s.PhoneNumber);
                    if (!string.IsNullOrEmpty(norm))
                        subscriberNames[norm] = fullName;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged: the analysis goes on with whatever names were loaded
            // before the error, possibly none.
            Log.Warning(ex, "Gece analizi için isim eşlemesi yapılırken hata");
        }

        // A missing or pre-1990 start becomes the fixed 1990 floor. A start that carries a time of
        // day is kept exactly, and a date-only value becomes midnight of that day.
        DateTime windowStart = rangeStart == default || rangeStart == DateTime.MinValue || rangeStart.Year < 1990
            ? new DateTime(1990, 1, 1)
            : rangeStart.TimeOfDay != TimeSpan.Zero ? rangeStart : rangeStart.Date;

        // A missing or pre-1990 end becomes ten years after today. A date-only end is stretched to
        // the last tick of that day, so a value of midnight on day D keeps every event on D. A
        // value with a time of day is kept exactly, which means an intended end of exactly
        // midnight cannot be told apart from a date-only one.
        DateTime windowEnd = rangeEnd == default || rangeEnd == DateTime.MinValue || rangeEnd.Year < 1990
            ? DateTime.Today.AddYears(10)
            : rangeEnd.TimeOfDay != TimeSpan.Zero ? rangeEnd : rangeEnd.Date.AddDays(1).AddTicks(-1);

        // A running counter used as the record Id whenever a source row's Id is not positive. It
        // is incremented after each use and shared across all tables, so assigned ids keep rising
        // from one table to the next.
        int durationTicks = 1;

        // The GSM table holds both voice and SMS rows, so it is read when either channel is on.
        // The per-row type then decides which channel a row belongs to.
        if (activateChannel1 || activateChannel2)
        {
            progress?.Report((40, "GSM arama kayıtları analiz ediliyor..."));

            try
            {
                var queryGsm = dbContext.GsmCalls.AsQueryable();
                if (intValues.Any())
                    queryGsm = queryGsm.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    
                // A row matches when either its own number or the other party's number is in the
                // expanded set.
                if (stringValues.Any())
                    queryGsm = queryGsm.Where(x => stringValues.Contains(x.PhoneNumber) || stringValues.Contains(x.OtherNumber));

                // The IMEI filter is a substring match, so a partial IMEI selects every device
                // whose IMEI contains it.
                if (!string.IsNullOrWhiteSpace(filterImei))
                    queryGsm = queryGsm.Where(x => x.IMEI != null && x.IMEI.Contains(filterImei));

                // Only the needed columns are fetched. The date and duration filters run in memory
                // after this, because both are parsed from text, so every row passing the project,
                // number and IMEI filters is loaded.
                var cdrList = await queryGsm.Select(x => new
                {
                    x.Id,
                    x.PhoneNumber,
                    x.OtherNumber,
                    x.OtherFullName,
                    x.CallDate,
                    x.Type,
                    x.Duration,
                    x.IMEI,
                    x.BaseNo,
                    x.BaseNumber,
                    x.BaseCity,
                    x.BaseDistrict,
                    x.BaseAddress,
                    x.Latitude,
                    x.Longitude
                }).ToListAsync();

                foreach (var cdr in cdrList)
                {
                    // Rows whose date cannot be parsed, or falls outside the inclusive window, are
                    // dropped.
                    var pDate = ParseDateValue(cdr.CallDate);
                    if (pDate == null || pDate < windowStart || pDate > windowEnd) continue;
                    // A row with neither a phone number nor a base number carries nothing to show
                    // and is skipped.
                    if (string.IsNullOrWhiteSpace(cdr.PhoneNumber) && string.IsNullOrWhiteSpace(cdr.BaseNumber)) continue;

                    int dur = 0;
                    // DurationParseHelper returns seconds, truncated to int here. An empty
                    // duration counts as zero, so with a minSeconds above zero such a voice call
                    // is dropped.
                    if (!string.IsNullOrEmpty(cdr.Duration))
                        dur = (int)GartaTro.UI.Helpers.DurationParseHelper.ParseToSeconds(cdr.Duration);

                    // Any type text containing "SMS", in any case, routes the row to channel 2;
                    // every other row belongs to channel 1.
                    bool isSmsType = cdr.Type != null && cdr.Type.Contains("SMS", StringComparison.OrdinalIgnoreCase);
                    
                    bool channelMatch = isSmsType ? activateChannel2 : activateChannel1;
                    if (!channelMatch) continue;

                    // The duration bounds apply only to voice rows. With the default range of 0 to
                    // 7200, a 7201-second call is dropped, while an SMS row passes whatever its
                    // duration.
                    if (!isSmsType)
                    {
                        if (dur < minSeconds || dur > maxSeconds) continue;
                    }

                    bool isIncoming = GartaTro.UI.Services.ContactAnalysis.ContactRecordMatcherService.IsIncomingCallType(cdr.Type);
                    string sName = ResolveContactName(cdr.PhoneNumber, null, subscriberNames);
                    // A name on the row itself wins. Otherwise the raw other number is looked up
                    // exactly in the directory, with no normalization, and no match leaves the
                    // name null so the record is flagged as an unknown contact.
                    string? oName = !string.IsNullOrWhiteSpace(cdr.OtherFullName) ? cdr.OtherFullName.Trim() : (cdr.OtherNumber != null && subscriberNames.TryGetValue(cdr.OtherNumber, out var on) ? on : null);
                    
                    // Cell id is BaseNo if present. Otherwise it is the first space-separated
                    // token of a BaseNumber of at least seven characters, so "12345678 X" gives
                    // "12345678". Anything else shows the N/A text.
                    string cellIdDisplay = !string.IsNullOrWhiteSpace(cdr.BaseNo)
                        ? cdr.BaseNo
                        : (!string.IsNullOrWhiteSpace(cdr.BaseNumber) && cdr.BaseNumber.Length >= 7 ? cdr.BaseNumber.Split(' ')[0] : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA);

                    // DurationFormatted shows "SMS" for messages, the second count as text when it
                    // is positive, and otherwise the raw duration text or the zero-duration
                    // placeholder.
                    var record = new ForensicRecord
                    {
                        Id = cdr.Id > 0 ? cdr.Id : durationTicks++,
                        DateObj = pDate,
                        DateString = pDate?.ToString("dd.MM.yyyy HH:mm:ss") ?? cdr.CallDate ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        EventType = isSmsType ? "SMS" : "GSM",
                        EventTypeIcon = isSmsType ? "Message" : "Phone",
                        EventTypeBadgeBg = isSmsType ? "#F5F3FF" : "#EFF6FF",
                        EventTypeBadgeFg = isSmsType ? "#8B5CF6" : "#3B82F6",
                        Direction = isIncoming ? "Gelen" : "Giden",
                        DirectionColor = isIncoming ? "#3B82F6" : "#EF4444",
                        SourceNumber = cdr.PhoneNumber,
                        SourceName = sName,
                        DestinationNumber = cdr.OtherNumber,
                        DestinationName = oName,
                        IsUnknownContact = string.IsNullOrWhiteSpace(oName),
                        IMEI = !string.IsNullOrWhiteSpace(cdr.IMEI) ? cdr.IMEI : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        IMSI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DurationSeconds = dur,
                        DurationFormatted = isSmsType ? "SMS" : (dur > 0 ? $"{dur}" : (cdr.Duration ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayCallDurationZeroPlaceholder)),
                        CellId = cellIdDisplay,
                        LocationName = FormatLocation(cdr.BaseCity, cdr.BaseDistrict, GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(cdr.BaseCity, cdr.BaseDistrict, cdr.BaseAddress, cdr.BaseNumber ?? cdr.BaseNo).Item3),
                        BaseAddress = cdr.BaseAddress ?? cdr.BaseNumber ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayMappingPending,
                        Latitude = cdr.Latitude,
                        Longitude = cdr.Longitude,
                        IpAddress = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        Status = "Normal",
                        StatusDotColor = "#10B981"
                    };
                    forensicRecords.Add(record);
                }
            }
            catch (Exception ex)
            {
                // Records added before an exception stay in the list; only the rows after the
                // failing point in this table are lost.
                Log.Error(ex, "Zaman çizelgesi GSM/SMS okuma sırasında hata");
            }
        }

        // The messages table is not filtered by IMEI, so it is skipped whenever an IMEI filter is
        // given rather than mixing unfiltered rows into an IMEI-focused result.
        if (activateChannel2 && string.IsNullOrWhiteSpace(filterImei))
        {
            progress?.Report((65, "SMS mesaj kayıtları analiz ediliyor..."));

            try
            {
                var queryMsg = dbContext.Messages.AsQueryable();
                if (intValues.Any())
                    queryMsg = queryMsg.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    
                if (stringValues.Any())
                    queryMsg = queryMsg.Where(x => stringValues.Contains(x.PhoneNumber) || stringValues.Contains(x.OtherNumber));

                var msgList = await queryMsg.Select(x => new
                {
                    x.Id,
                    x.PhoneNumber,
                    x.OtherNumber,
                    x.OtherFullName,
                    x.MessageDate,
                    x.Type
                }).ToListAsync();

                foreach (var msg in msgList)
                {
                    var pDate = ParseDateValue(msg.MessageDate);
                    if (pDate == null || pDate < windowStart || pDate > windowEnd) continue;
                    // Unlike the GSM table, the fallback test here is the other number, since
                    // message rows carry no base station fields.
                    if (string.IsNullOrWhiteSpace(msg.PhoneNumber) && string.IsNullOrWhiteSpace(msg.OtherNumber)) continue;

                    bool isIncoming = GartaTro.UI.Services.ContactAnalysis.ContactRecordMatcherService.IsIncomingCallType(msg.Type);
                    string sName = ResolveContactName(msg.PhoneNumber, null, subscriberNames);
                    string? oName = !string.IsNullOrWhiteSpace(msg.OtherFullName) ? msg.OtherFullName.Trim() : (msg.OtherNumber != null && subscriberNames.TryGetValue(msg.OtherNumber, out var on) ? on : null);
                    
                    // Message records have no duration, device or cell data, so those fields get
                    // fixed placeholder text.
                    var record = new ForensicRecord
                    {
                        Id = msg.Id > 0 ? msg.Id : durationTicks++,
                        DateObj = pDate,
                        DateString = pDate?.ToString("dd.MM.yyyy HH:mm:ss") ?? msg.MessageDate ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        EventType = "SMS",
                        EventTypeIcon = "Message",
                        EventTypeBadgeBg = "#F5F3FF",
                        EventTypeBadgeFg = "#8B5CF6",
                        Direction = isIncoming ? "Gelen" : "Giden",
                        DirectionColor = isIncoming ? "#3B82F6" : "#EF4444",
                        SourceNumber = msg.PhoneNumber,
                        SourceName = sName,
                        DestinationNumber = msg.OtherNumber,
                        DestinationName = oName,
                        IsUnknownContact = string.IsNullOrWhiteSpace(oName),
                        IMEI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        IMSI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DurationSeconds = 0,
                        DurationFormatted = "SMS",
                        CellId = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        LocationName = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        BaseAddress = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNetworkUnknown,
                        IpAddress = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        Status = "Normal",
                        StatusDotColor = "#10B981"
                    };
                    forensicRecords.Add(record);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Zaman çizelgesi SMS mesaj modülü okunurken hata");
            }
        }

        // Internet sessions have no other party, so the number filter below checks only the
        // subscriber's own PhoneNumber.
        if (activateChannel3)
        {
            progress?.Report((80, "GPRS/İnternet oturumları analiz ediliyor..."));

            try
            {
                var query2 = dbContext.InternetGprs.AsQueryable();
                if (intValues.Any())
                    query2 = query2.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    
                if (stringValues.Any())
                    query2 = query2.Where(x => stringValues.Contains(x.PhoneNumber));

                if (!string.IsNullOrWhiteSpace(filterImei))
                    query2 = query2.Where(x => x.IMEI != null && x.IMEI.Contains(filterImei));

                var gprsList = await query2.Select(x => new
                {
                    x.Id,
                    x.PhoneNumber,
                    x.AccessDate,
                    x.SourceIP,
                    x.Duration,
                    x.UploadSize,
                    x.DownloadSize,
                    x.IMEI,
                    x.BaseNo,
                    x.BaseNumber,
                    x.BaseCity,
                    x.BaseDistrict,
                    x.BaseAddress,
                    x.Latitude,
                    x.Longitude
                }).ToListAsync();

                foreach (var gprs in gprsList)
                {
                    var pDate = ParseDateValue(gprs.AccessDate);
                    // Unlike the other tables, a GPRS row whose date cannot be parsed is kept with
                    // a null DateObj and its raw AccessDate as text. Such records sort to the
                    // front and are positioned by index later on.
                    if (pDate != null && (pDate < windowStart || pDate > windowEnd)) continue;

                    int dur = 0;
                    if (!string.IsNullOrEmpty(gprs.Duration))
                        dur = (int)GartaTro.UI.Helpers.DurationParseHelper.ParseToSeconds(gprs.Duration);

                    // The same duration bounds apply to sessions, so with the default maximum of
                    // 7200 a session longer than two hours is dropped.
                    if (dur < minSeconds || dur > maxSeconds) continue;

                    string otherN = ResolveContactName(gprs.PhoneNumber, null, subscriberNames);
                    // Missing upload or download sizes count as zero. With no bytes, the column
                    // shows the duration as "{dur} sn", or the zero-bytes text when the duration
                    // is also zero; otherwise FormatFileSize formats the byte total.
                    long totalBytes = (gprs.UploadSize ?? 0) + (gprs.DownloadSize ?? 0);
                    string sizeStr = totalBytes <= 0
                        ? (dur > 0 ? $"{dur} sn" : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayZeroBytes)
                        : FormatFileSize(totalBytes);
                    string cellId = !string.IsNullOrWhiteSpace(gprs.BaseNo)
                        ? gprs.BaseNo
                        : (!string.IsNullOrWhiteSpace(gprs.BaseNumber) && gprs.BaseNumber.Length >= 7 ? gprs.BaseNumber.Split(' ')[0] : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA);

                    var record = new ForensicRecord
                    {
                        Id = gprs.Id > 0 ? gprs.Id : durationTicks++,
                        DateObj = pDate,
                        DateString = pDate?.ToString("dd.MM.yyyy HH:mm:ss") ?? gprs.AccessDate ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        EventType = "GPRS",
                        EventTypeIcon = "Internet",
                        EventTypeBadgeBg = "#ECFDF5",
                        EventTypeBadgeFg = "#059669",
                        Direction = "Veri",
                        DirectionColor = "#059669",
                        SourceNumber = gprs.PhoneNumber,
                        SourceName = otherN,
                        DestinationNumber = gprs.SourceIP ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DestinationName = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayInternetSession,
                        IsUnknownContact = false,
                        IMEI = !string.IsNullOrWhiteSpace(gprs.IMEI) ? gprs.IMEI : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        IMSI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DurationSeconds = dur,
                        DurationFormatted = sizeStr,
                        CellId = cellId,
                        LocationName = FormatLocation(gprs.BaseCity, gprs.BaseDistrict, GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(gprs.BaseCity, gprs.BaseDistrict, gprs.BaseAddress, gprs.BaseNumber ?? gprs.BaseNo).Item3),
                        BaseAddress = gprs.BaseAddress ?? gprs.BaseNumber ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayMappingPending,
                        Latitude = gprs.Latitude,
                        Longitude = gprs.Longitude,
                        IpAddress = !string.IsNullOrWhiteSpace(gprs.SourceIP) ? gprs.SourceIP : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        Status = "Normal",
                        StatusDotColor = "#10B981"
                    };
                    forensicRecords.Add(record);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Zaman çizelgesi GPRS modülü okunurken hata");
            }

            try
            {
                // WAP rows are loaded as whole entities without tracking rather than through a
                // projection. Their filters match the GPRS query.
                var query3 = dbContext.InternetWap.AsNoTracking().AsQueryable();
                if (intValues.Any())
                    query3 = query3.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    
                if (stringValues.Any())
                    query3 = query3.Where(x => stringValues.Contains(x.PhoneNumber));

                if (!string.IsNullOrWhiteSpace(filterImei))
                    query3 = query3.Where(x => x.IMEI != null && x.IMEI.Contains(filterImei));

                var wapList = await query3.ToListAsync();
                foreach (var wap in wapList)
                {
                    var pDate = ParseDateValue(wap.AccessDate);
                    // Unlike GPRS, WAP rows with an unparsable date are dropped here.
                    if (pDate == null || pDate < windowStart || pDate > windowEnd) continue;

                    int dur = !string.IsNullOrEmpty(wap.Duration) ? (int)GartaTro.UI.Helpers.DurationParseHelper.ParseToSeconds(wap.Duration) : 0;
                    if (dur < minSeconds || dur > maxSeconds) continue;

                    string otherN = ResolveContactName(wap.PhoneNumber, null, subscriberNames);
                    long totalBytes = (wap.UploadSize ?? 0) + (wap.DownloadSize ?? 0);
                    // For an empty WAP session the zero-duration call placeholder is shown, not
                    // the zero-bytes text used for GPRS.
                    string sizeStr = totalBytes <= 0
                        ? (dur > 0 ? $"{dur} sn" : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayCallDurationZeroPlaceholder)
                        : FormatFileSize(totalBytes);
                    string cellId = !string.IsNullOrWhiteSpace(wap.BaseNo)
                        ? wap.BaseNo
                        : (!string.IsNullOrWhiteSpace(wap.BaseNumber) && wap.BaseNumber.Length >= 7 ? wap.BaseNumber.Split(' ')[0] : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA);

                    var record = new ForensicRecord
                    {
                        Id = wap.Id > 0 ? wap.Id : durationTicks++,
                        DateObj = pDate,
                        DateString = pDate?.ToString("dd.MM.yyyy HH:mm:ss") ?? wap.AccessDate ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        EventType = "WAP",
                        EventTypeIcon = "Internet",
                        EventTypeBadgeBg = "#ECFDF5",
                        EventTypeBadgeFg = "#059669",
                        Direction = "Veri",
                        DirectionColor = "#059669",
                        SourceNumber = wap.PhoneNumber,
                        SourceName = otherN,
                        DestinationNumber = wap.SourceIP ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DestinationName = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayWapSession,
                        IsUnknownContact = false,
                        IMEI = !string.IsNullOrWhiteSpace(wap.IMEI) ? wap.IMEI : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        IMSI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DurationSeconds = dur,
                        DurationFormatted = sizeStr,
                        CellId = cellId,
                        LocationName = FormatLocation(wap.BaseCity, wap.BaseDistrict, GartaTro.UI.Services.Excel.BaseStationParser.ExtractLocationHierarchy(wap.BaseCity, wap.BaseDistrict, wap.BaseAddress, wap.BaseNumber ?? wap.BaseNo).Item3),
                        BaseAddress = wap.BaseAddress ?? wap.BaseNumber ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayMappingPending,
                        Latitude = wap.Latitude,
                        Longitude = wap.Longitude,
                        IpAddress = !string.IsNullOrWhiteSpace(wap.SourceIP) ? wap.SourceIP : GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        Status = "Normal",
                        StatusDotColor = "#10B981"
                    };
                    forensicRecords.Add(record);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Zaman çizelgesi WAP modülü okunurken hata");
            }
        }

        // These three tables have no IMEI column in use, so they are read only for channel 1 and
        // only when no IMEI filter is given.
        if (activateChannel1 && string.IsNullOrWhiteSpace(filterImei))
        {
            try
            {
                var queryLandline = dbContext.LandlineCalls.AsNoTracking().AsQueryable();
                var internationalCallQuery = dbContext.InternationalCalls.AsNoTracking().AsQueryable();
                var sthCallQuery = dbContext.SthCalls.AsNoTracking().AsQueryable();

                if (intValues.Any())
                {
                    queryLandline = queryLandline.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    internationalCallQuery = internationalCallQuery.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                    sthCallQuery = sthCallQuery.Where(x => x.ProjectId == null || intValues.Contains(x.ProjectId.Value));
                }
                    
                if (stringValues.Any())
                {
                    queryLandline = queryLandline.Where(x => stringValues.Contains(x.PhoneNumber) || stringValues.Contains(x.OtherNumber));
                    internationalCallQuery = internationalCallQuery.Where(x => stringValues.Contains(x.PhoneNumber) || stringValues.Contains(x.OtherNumber));
                    sthCallQuery = sthCallQuery.Where(x => stringValues.Contains(x.PhoneNumber) || stringValues.Contains(x.OtherNumber));
                }

                // Each projection adds a SourceLabel naming its table; the label later fills
                // BaseAddress so the origin remains visible.
                var callSequence = await queryLandline.Select(x => new {
                    x.Id, x.PhoneNumber, x.OtherNumber, x.OtherFullName, x.CallDate, x.Type, x.Duration,
                    SourceLabel = "Kablolu / Hat"
                }).ToListAsync();

                var intList = await internationalCallQuery.Select(x => new {
                    x.Id, x.PhoneNumber, x.OtherNumber, x.OtherFullName, x.CallDate, x.Type, x.Duration,
                    SourceLabel = "Kurumsal / Uluslararası"
                }).ToListAsync();

                var sthList = await sthCallQuery.Select(x => new {
                    x.Id, x.PhoneNumber, x.OtherNumber, x.OtherFullName, x.CallDate, x.Type, x.Duration,
                    SourceLabel = "STH / Dahili"
                }).ToListAsync();

                // The three projections have the same member names and types in the same order, so
                // they share one anonymous type and can be joined with Concat. They are then
                // processed as one sequence in landline, international, STH order.
                var combined = callSequence.Concat(intList).Concat(sthList);
                foreach (var call in combined)
                {
                    var pDate = ParseDateValue(call.CallDate);
                    if (pDate == null || pDate < windowStart || pDate > windowEnd) continue;

                    int dur = !string.IsNullOrEmpty(call.Duration) ? (int)GartaTro.UI.Helpers.DurationParseHelper.ParseToSeconds(call.Duration) : 0;
                    // Fixed-line calls, including ones with an empty duration counted as zero, use
                    // the same duration bounds as GSM voice calls.
                    if (dur < minSeconds || dur > maxSeconds) continue;

                    bool isIncoming = GartaTro.UI.Services.ContactAnalysis.ContactRecordMatcherService.IsIncomingCallType(call.Type);
                    string sName = ResolveContactName(call.PhoneNumber, null, subscriberNames);
                    string? oName = !string.IsNullOrWhiteSpace(call.OtherFullName) ? call.OtherFullName.Trim() : (call.OtherNumber != null && subscriberNames.TryGetValue(call.OtherNumber, out var on) ? on : null);

                    // Every fixed-line, international and STH call is labelled as a GSM event with
                    // phone styling. Cell and location fields are N/A because these rows carry no
                    // base station data.
                    var record = new ForensicRecord
                    {
                        Id = call.Id > 0 ? call.Id : durationTicks++,
                        DateObj = pDate,
                        DateString = pDate?.ToString("dd.MM.yyyy HH:mm:ss") ?? call.CallDate ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        EventType = "GSM",
                        EventTypeIcon = "Phone",
                        EventTypeBadgeBg = "#EFF6FF",
                        EventTypeBadgeFg = "#3B82F6",
                        Direction = isIncoming ? "Gelen" : "Giden",
                        DirectionColor = isIncoming ? "#3B82F6" : "#EF4444",
                        SourceNumber = call.PhoneNumber,
                        SourceName = sName,
                        DestinationNumber = call.OtherNumber,
                        DestinationName = oName,
                        IsUnknownContact = string.IsNullOrWhiteSpace(oName),
                        IMEI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        IMSI = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        DurationSeconds = dur,
                        DurationFormatted = dur > 0 ? $"{dur}" : (call.Duration ?? GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayCallDurationZeroPlaceholder),
                        CellId = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        LocationName = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        BaseAddress = call.SourceLabel,
                        IpAddress = GartaTro.UI.Helpers.ForensicRecordDisplayHelper.DisplayNA,
                        Status = "Normal",
                        StatusDotColor = "#10B981"
                    };
                    forensicRecords.Add(record);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Zaman çizelgesi Kablolu/Uluslararası/STH modülleri okunurken hata");
            }
        }

        // The count reported here is before any cap is applied.
        progress?.Report((90, $"{forensicRecords.Count} adet kimlik verisi birleştirildi, zaman çizelgesine dizileniyor..."));

        // Undated records sort as DateTime.MinValue and so come first. OrderBy is stable, so
        // records with equal dates keep the order the tables were read in.
        var sorted = forensicRecords.OrderBy(x => x.DateObj ?? DateTime.MinValue).ToList();
        
        // A positive maxRecords keeps only the earliest records; otherwise the whole sorted list
        // is shown.
        var displayList = maxRecords > 0 ? sorted.Take(maxRecords).ToList() : sorted;
        
        if (displayList.Any())
        {
            // Minimum and maximum use dated records only. If none are dated, both become today,
            // the span is zero, and no dated item needs it anyway.
            var minTime = displayList.Where(x => x.DateObj.HasValue).Select(x => x.DateObj!.Value).DefaultIfEmpty(DateTime.Today).Min();
            var maxTime = displayList.Where(x => x.DateObj.HasValue).Select(x => x.DateObj!.Value).DefaultIfEmpty(DateTime.Today).Max();
            double totalSecondsSpan = (maxTime - minTime).TotalSeconds;

            for (int i = 0; i < displayList.Count; i++)
            {
                var item = displayList[i];
                // TimelineIndex is the position in the capped list. Even indexes are drawn above
                // the line and odd ones below it.
                item.TimelineIndex = i;
                item.IsAboveLine = i % 2 == 0; // Alternatif dizilim

                // Saat konumlandırma (Axial zaman konumu)
                if (item.DateObj.HasValue)
                {
                    item.FormattedShortTime = item.DateObj.Value.ToString("HH:mm");
                    // The header date uses the invariant culture, so its separators do not depend
                    // on the machine's regional settings.
                    item.FormattedTimelineHeader = item.DateObj.Value.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture);
                    if (totalSecondsSpan > 0)
                    {
                        var offset = item.DateObj.Value - minTime;
                        double fraction = offset.TotalSeconds / totalSecondsSpan;
                        // The position is the share of the total span, as a percent clamped to
                        // 2..98 and rounded to one decimal. With a 3600-second span, an event 900
                        // s after the first gives 25.0, while the first event itself gives 0,
                        // which is raised to 2.
                        item.TimelinePositionPercent = Math.Round(Math.Max(2, Math.Min(98, fraction * 100)), 1);
                    }
                    else
                    {
                        // When every dated record has the same moment, the span is zero, so all of
                        // them sit in the middle instead of dividing by zero.
                        item.TimelinePositionPercent = 50;
                    }
                }
                else
                {
                    // Undated records are spread evenly by index between 3 and 97. With five
                    // records, i=2 gives 2/4*94+3 = 50.0. Max(1, ...) keeps a single record from
                    // dividing by zero, and that record gets 3.
                    item.TimelinePositionPercent = Math.Round((double)i / Math.Max(1, displayList.Count - 1) * 94 + 3, 1);
                }
            }
        }

        progress?.Report((100, $"Analiz tamamlandı! Gerçek DB zaman çizelgesi olayları ({displayList.Count} adet kayıt) yüklendi."));

        // TotalRecordsFound counts every record built before the cap. HasMoreRecords is true only
        // when a cap was set and more records were found than it allowed.
        return new ForensicAnalysisResult
        {
            Records = displayList,
            TotalRecordsFound = forensicRecords.Count,
            HasMoreRecords = maxRecords > 0 && forensicRecords.Count > maxRecords
        };
    }
}
