/*
 * Finds devices (IMEIs) that appear with more than one phone number across the GSM call, GPRS and
 * WAP tables, optionally limited to the projects with a given name. The subscribers in scope are
 * loaded first, along with counterpart numbers whose call-record names match those subscribers.
 * Then (IMEI, phone) usage counts are gathered from all three sources. These counts are merged by
 * normalized phone number, and only IMEIs with two or more distinct numbers are kept. Each kept
 * IMEI is turned into a result with subscriber or counterpart names, sorted, and stamped with its
 * first and last seen dates, while progress is reported from 5 to 100 percent.
 */
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services.Analysis;

/// <summary>
/// Ortak IMEI cihaz analizi servisi
/// </summary>
public partial class SharedImeiAnalysisService : ISharedImeiAnalysisService
{
    /// <summary>
    /// Proje numarasına göre aynı IMEI numarasını kullanan abonelerin kesin analizi
    /// </summary>
    /// <param name="projectName">Proje adı</param>
    /// <param name="progress">İlerleme raporlama</param>
    /// <returns>Aynı IMEI'yi kullanan abonelerin listesi</returns>
    public async Task<List<SharedImeiResult>> AnalyzeSharedImei(
        string? projectName,
        IProgress<(int Percentage, string Message, string Details)>? progress = null)
    {
        progress?.Report((5, "Veriler yükleniyor...", "CDR kayıtları ve aboneler veritabanından okunuyor"));

        // One context serves every query below and is disposed when the method returns, so no
        // query result may be used lazily after that point; each one is materialized with
        // ToListAsync.
        using var context = await dbContextFactory.CreateDbContextAsync();

        // Proje ID'sini bul
        List<int>? selectedProjectIds = null;
        // A null or empty name leaves selectedProjectIds null, which later selects the unfiltered
        // two-pass search. Several projects with the same name all contribute their IDs.
        if (!string.IsNullOrEmpty(projectName))
        {
            selectedProjectIds = await context.Projects
                .AsNoTracking()
                .Where(p => p.ProjectName == projectName)
                .Select(p => p.Id)
                .ToListAsync();
        }

        // A project name that matches no project leaves nothing to search.
        if (selectedProjectIds != null && selectedProjectIds.Count == 0)
        {
            return new List<SharedImeiResult>();
        }

        // Holds phone numbers exactly as stored, not normalized, because they are matched against
        // stored values in the unfiltered branch; in the filtered branch it only feeds the
        // progress count.
        var relatedPhoneNumbers = new HashSet<string>();

        // Without a project filter every subscriber in the database is loaded.
        var subscribersBase = context.Subscribers.AsNoTracking().AsQueryable();
        if (selectedProjectIds != null && selectedProjectIds.Count > 0)
        {
            subscribersBase = subscribersBase.Where(s => s.ProjectId != null && selectedProjectIds.Contains(s.ProjectId.Value));
        }

        List<Subscriber> subscribers = await subscribersBase.ToListAsync();
        // Normalized subscriber numbers, passed to BuildResult so each result can be judged
        // against known subscribers.
        var subscriberPhoneSet = new HashSet<string>();
        var relatedSubscriberNames = new List<string>();
        foreach (Subscriber subscriber in subscribers)
        {
            if (!string.IsNullOrEmpty(subscriber.PhoneNumber))
            {
                // The raw form goes to relatedPhoneNumbers and the normalized form to
                // subscriberPhoneSet; a number that normalizes to empty is kept only in its raw
                // form.
                _ = relatedPhoneNumbers.Add(subscriber.PhoneNumber);
                var normalizedPhone = NormalizePhoneNumber(subscriber.PhoneNumber);
                if (!string.IsNullOrEmpty(normalizedPhone))
                {
                    _ = subscriberPhoneSet.Add(normalizedPhone);
                }
            }

            // Name parts are trimmed before joining, e.g. Name " Ali " and a null Surname give
            // "Ali", so the lookup below can match the stored counterpart name exactly.
            var name = subscriber.Name?.Trim() ?? string.Empty;
            var surname = subscriber.Surname?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(name) || !string.IsNullOrEmpty(surname))
            {
                var fullName = $"{name} {surname}".Trim();
                if (!string.IsNullOrEmpty(fullName))
                {
                    relatedSubscriberNames.Add(fullName);
                }
            }
        }

        // Duplicates are removed so that no name is sent twice across chunks.
        relatedSubscriberNames = relatedSubscriberNames.Distinct().ToList();
        if (relatedSubscriberNames.Count > 0)
        {
            const int nameChunkSize = 500; // SQLite parametre limiti: 999
            // Names are processed in slices of nameChunkSize, e.g. 1,200 names give slices
            // starting at 0, 500 and 1,000 with 500, 500 and 200 names.
            for (var i = 0; i < relatedSubscriberNames.Count; i += nameChunkSize)
            {
                var nameChunk = relatedSubscriberNames.Skip(i).Take(nameChunkSize).ToList();

                // Collects counterpart numbers from call rows whose OtherFullName equals a
                // subscriber's full name, so numbers of people known only by name also seed the
                // IMEI search; rows without an OtherNumber are skipped.
                var knownInCdrQuery = context.GsmCalls
                    .AsNoTracking()
                    .Where(c => c.OtherFullName != null && nameChunk.Contains(c.OtherFullName) &&
                                !string.IsNullOrEmpty(c.OtherNumber));
                if (selectedProjectIds != null && selectedProjectIds.Count > 0)
                {
                    knownInCdrQuery = knownInCdrQuery.Where(c => c.ProjectId != null && selectedProjectIds.Contains(c.ProjectId.Value));
                }

                var knownInCdr = await knownInCdrQuery
                    .Select(c => c.OtherNumber!)
                    .Distinct()
                    .ToListAsync();

                foreach (var number in knownInCdr)
                {
                    // These counterpart numbers are added in their stored form, like the
                    // subscriber numbers above.
                    _ = relatedPhoneNumbers.Add(number);
                }
            }
        }

        progress?.Report((15, "Aboneler yüklendi",
            $"{subscribers.Count:N0} ilgili abone, {relatedPhoneNumbers.Count:N0} benzersiz GSM numarası bulundu"));

        // IMEI ↔ telefon ham eşleşme sayılarını topla (kaynak genelinde birleştirilecek).
        var imeiPhoneCounts = new List<(string? IMEI, string? PhoneNumber, int UsageCount)>();

        // A project filter applies only when at least one project matched the name. An unknown
        // project name has already returned no results above, so only a missing name reaches the
        // unfiltered two-pass branch.
        if (selectedProjectIds != null && selectedProjectIds.Count > 0)
        {
            progress?.Report((30, StringTable.GetStringSlot3099(), StringTable.GetStringSlot3100()));

            // Filtered branch: every IMEI in the selected projects is a candidate, and the
            // database groups rows by exact (IMEI, PhoneNumber) and counts them. The IMEI must be
            // non-empty, not "ERROR", 12 to 18 characters long and must not start with "000", and
            // the phone number must be non-empty.
            var cdrCallsQuery = context.GsmCalls.AsNoTracking()
                .Where(c =>
                    c.ProjectId != null && selectedProjectIds.Contains(c.ProjectId.Value) &&
                    c.IMEI != null &&
                    c.IMEI != string.Empty &&
                    c.IMEI != "ERROR" &&
                    c.IMEI.Length >= 12 &&
                    c.IMEI.Length <= 18 &&
                    !c.IMEI.StartsWith("000") &&
                    !string.IsNullOrEmpty(c.PhoneNumber));

            var callGrouped = cdrCallsQuery
                .GroupBy(c => new { c.IMEI, c.PhoneNumber })
                .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() });

            var callResults = await callGrouped.ToListAsync();
            // Each source adds its own rows, so one pair can appear up to three times here; the
            // duplicates are summed after both branches.
            imeiPhoneCounts.AddRange(callResults.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));

            // Same grouping and filter for GPRS sessions.
            var internetGprsQuery = context.InternetGprs.AsNoTracking()
                .Where(c =>
                    c.ProjectId != null && selectedProjectIds.Contains(c.ProjectId.Value) &&
                    c.IMEI != null &&
                    c.IMEI != string.Empty &&
                    c.IMEI != "ERROR" &&
                    c.IMEI.Length >= 12 &&
                    c.IMEI.Length <= 18 &&
                    !c.IMEI.StartsWith("000") &&
                    !string.IsNullOrEmpty(c.PhoneNumber));

            var internetGprsGrouped = internetGprsQuery
                .GroupBy(c => new { c.IMEI, c.PhoneNumber })
                .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() });

            var internetGprsResults = await internetGprsGrouped.ToListAsync();
            imeiPhoneCounts.AddRange(internetGprsResults.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));

            // Same grouping and filter for WAP sessions.
            var internetWapQuery = context.InternetWap.AsNoTracking()
                .Where(c =>
                    c.ProjectId != null && selectedProjectIds.Contains(c.ProjectId.Value) &&
                    c.IMEI != null &&
                    c.IMEI != string.Empty &&
                    c.IMEI != "ERROR" &&
                    c.IMEI.Length >= 12 &&
                    c.IMEI.Length <= 18 &&
                    !c.IMEI.StartsWith("000") &&
                    !string.IsNullOrEmpty(c.PhoneNumber));

            var internetWapGrouped = internetWapQuery
                .GroupBy(c => new { c.IMEI, c.PhoneNumber })
                .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() });

            var internetWapResults = await internetWapGrouped.ToListAsync();
            imeiPhoneCounts.AddRange(internetWapResults.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));
        }
        else
        {
            // Unfiltered branch, pass one: find every IMEI used by a related number in any source,
            // using the same database filter plus IsValidImei in memory. Pass two then counts all
            // numbers seen on those IMEIs anywhere, so numbers outside the related set are found
            // too.
            const int imeiChunkSize = 500;

            var allPhoneNumbers = relatedPhoneNumbers.ToList();
            var candidateImeis = new HashSet<string>();

            // Phone numbers are matched in slices of imeiChunkSize against stored values, so a
            // number stored in another format here is not found.
            for (var i = 0; i < allPhoneNumbers.Count; i += imeiChunkSize)
            {
                var phoneChunk = allPhoneNumbers.Skip(i).Take(imeiChunkSize).ToList();

                var cdrImeis = await context.GsmCalls.AsNoTracking()
                    .Where(c =>
                        c.PhoneNumber != null && phoneChunk.Contains(c.PhoneNumber) &&
                        c.IMEI != null &&
                        c.IMEI != string.Empty &&
                        c.IMEI != "ERROR" &&
                        c.IMEI.Length >= 12 &&
                        c.IMEI.Length <= 18 &&
                        !c.IMEI.StartsWith("000"))
                    .Select(c => c.IMEI!)
                    .Distinct()
                    .ToListAsync();
                foreach (var imei in cdrImeis)
                {
                    if (IsValidImei(imei))
                    {
                        _ = candidateImeis.Add(imei);
                    }
                }

                var gprsImeis = await context.InternetGprs.AsNoTracking()
                    .Where(x =>
                        x.PhoneNumber != null && phoneChunk.Contains(x.PhoneNumber) &&
                        x.IMEI != null &&
                        x.IMEI != string.Empty &&
                        x.IMEI != "ERROR" &&
                        x.IMEI.Length >= 12 &&
                        x.IMEI.Length <= 18 &&
                        !x.IMEI.StartsWith("000"))
                    .Select(x => x.IMEI!)
                    .Distinct()
                    .ToListAsync();
                foreach (var imei in gprsImeis)
                {
                    if (IsValidImei(imei))
                    {
                        _ = candidateImeis.Add(imei);
                    }
                }

                var wapImeis = await context.InternetWap.AsNoTracking()
                    .Where(x =>
                        x.PhoneNumber != null && phoneChunk.Contains(x.PhoneNumber) &&
                        x.IMEI != null &&
                        x.IMEI != string.Empty &&
                        x.IMEI != "ERROR" &&
                        x.IMEI.Length >= 12 &&
                        x.IMEI.Length <= 18 &&
                        !x.IMEI.StartsWith("000"))
                    .Select(x => x.IMEI!)
                    .Distinct()
                    .ToListAsync();
                foreach (var imei in wapImeis)
                {
                    if (IsValidImei(imei))
                    {
                        _ = candidateImeis.Add(imei);
                    }
                }
            }

            // The HashSet has already merged IMEIs found in several sources or slices, so each
            // IMEI is counted once in pass two.
            var candidateImeiList = candidateImeis.ToList();

            for (var i = 0; i < candidateImeiList.Count; i += imeiChunkSize)
            {
                var imeiChunk = candidateImeiList.Skip(i).Take(imeiChunkSize).ToList();

                // Pass two groups by exact (IMEI, PhoneNumber) with no phone restriction and no
                // project filter, giving one usage count per stored pair and source.
                var cdrRows = await context.GsmCalls.AsNoTracking()
                    .Where(c =>
                        c.IMEI != null && imeiChunk.Contains(c.IMEI) &&
                        !string.IsNullOrEmpty(c.PhoneNumber) &&
                        c.IMEI != "ERROR" &&
                        c.IMEI.Length >= 12 &&
                        c.IMEI.Length <= 18 &&
                        !c.IMEI.StartsWith("000"))
                    .GroupBy(c => new { c.IMEI, c.PhoneNumber })
                    .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() })
                    .ToListAsync();
                imeiPhoneCounts.AddRange(cdrRows.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));

                var gprsRows = await context.InternetGprs.AsNoTracking()
                    .Where(x =>
                        x.IMEI != null && imeiChunk.Contains(x.IMEI) &&
                        !string.IsNullOrEmpty(x.PhoneNumber) &&
                        x.IMEI != "ERROR" &&
                        x.IMEI.Length >= 12 &&
                        x.IMEI.Length <= 18 &&
                        !x.IMEI.StartsWith("000"))
                    .GroupBy(x => new { x.IMEI, x.PhoneNumber })
                    .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() })
                    .ToListAsync();
                imeiPhoneCounts.AddRange(gprsRows.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));

                var wapRows = await context.InternetWap.AsNoTracking()
                    .Where(x =>
                        x.IMEI != null && imeiChunk.Contains(x.IMEI) &&
                        !string.IsNullOrEmpty(x.PhoneNumber) &&
                        x.IMEI != "ERROR" &&
                        x.IMEI.Length >= 12 &&
                        x.IMEI.Length <= 18 &&
                        !x.IMEI.StartsWith("000"))
                    .GroupBy(x => new { x.IMEI, x.PhoneNumber })
                    .Select(g => new { g.Key.IMEI, g.Key.PhoneNumber, UsageCount = g.Count() })
                    .ToListAsync();
                imeiPhoneCounts.AddRange(wapRows.Where(r => r.IMEI != null).Select(r => (r.IMEI, r.PhoneNumber, r.UsageCount)));
            }
        }

        // Merges rows that share an IMEI and a normalized number by summing their counts, e.g. 3
        // call rows and 2 GPRS rows whose numbers normalize alike give 5. Rows whose number
        // normalizes to empty are dropped. PhoneNumber is non-empty here because every query above
        // required it.
        var mergedImeiPhoneCounts = imeiPhoneCounts
            .GroupBy(r => new { r.IMEI, PhoneNumber = NormalizePhoneNumber(r.PhoneNumber!) })
            .Where(g => !string.IsNullOrEmpty(g.Key.PhoneNumber))
            .Select(g => (IMEI: g.Key.IMEI, PhoneNumber: g.Key.PhoneNumber, UsageCount: g.Sum(r => r.UsageCount)))
            .ToList();

        // Defines a shared device: an IMEI with more than one distinct normalized number. An IMEI
        // with numbers X (5 uses) and Y (1 use) is kept, while one seen only with X is dropped
        // however many rows it has.
        var imeiPhoneCountsByImei = mergedImeiPhoneCounts
            .GroupBy(r => r.IMEI!)
            .Where(g => g.Select(r => r.PhoneNumber).Distinct().Count() > 1)
            .ToList();

        // Each number on any shared device is listed once so that its name is looked up only once.
        var sharedPhoneNumbers = imeiPhoneCountsByImei
            .SelectMany(g => g.Select(r => r.PhoneNumber!))
            .Distinct()
            .ToList();

        // Maps a normalized number to a display name. Subscriber names are written first, and
        // call-record names only fill numbers that are still missing.
        var subscriberNamesByPhone = new Dictionary<string, string>();
        // These slices are processed in memory; their size sets how often the name progress is
        // reported.
        const int phoneChunkSize = 500;

        // Stored numbers may be written in other forms, so they are read once and normalized in
        // memory before being matched against the normalized shared numbers.
        var allSubscriberRows = await context.Subscribers.AsNoTracking()
            .Where(s => s.PhoneNumber != null)
            .Select(s => new { s.PhoneNumber, s.Name, s.Surname })
            .ToListAsync();
        // One counterpart name per OtherNumber across the whole call table, with no project
        // filter; when a number has several names, Max picks the greatest string as its single
        // representative.
        var allCounterpartNames = await context.GsmCalls.AsNoTracking()
            .Where(c => c.OtherNumber != null && !string.IsNullOrEmpty(c.OtherFullName))
            .GroupBy(c => c.OtherNumber)
            .Select(g => new { PhoneNumber = g.Key, Name = g.Max(c => c.OtherFullName) })
            .ToListAsync();

        for (var i = 0; i < sharedPhoneNumbers.Count; i += phoneChunkSize)
        {
            var phoneChunk = sharedPhoneNumbers.Skip(i).Take(phoneChunkSize).ToList();

            // Progress moves from 70 to 75 in this loop, e.g. 1,200 shared numbers report 72, 74
            // and 75. Math.Max guards the division, although the loop body never runs with zero
            // numbers.
            var processedPhones = Math.Min(i + phoneChunk.Count, sharedPhoneNumbers.Count);
            var phoneProgressPct = 70 + (int)(5.0 * processedPhones / Math.Max(1, sharedPhoneNumbers.Count));
            progress?.Report((phoneProgressPct, StringTable.GetStringSlot3101(),
                $"{processedPhones:N0} / {sharedPhoneNumbers.Count:N0}{StringTable.GetStringSlot3102()}"));

            // All subscriber rows are normalized again for each slice. If two rows normalize to
            // the same number, the later row's name overwrites the earlier one.
            var subscriberRows = allSubscriberRows
                .Select(s => new { PhoneNumber = NormalizePhoneNumber(s.PhoneNumber!), s.Name, s.Surname })
                .Where(s => phoneChunk.Contains(s.PhoneNumber))
                .ToList();
            foreach (var row in subscriberRows)
            {
                if (!string.IsNullOrEmpty(row.PhoneNumber))
                {
                    // A subscriber with no name parts still stores an empty entry, which keeps the
                    // call-record fallback below from naming that number.
                    subscriberNamesByPhone[row.PhoneNumber] = $"{row.Name} {row.Surname}".Trim();
                }
            }

            // Only numbers with no subscriber entry fall back to counterpart names from call
            // records.
            var unmappedPhones = phoneChunk.Where(p => !subscriberNamesByPhone.ContainsKey(p)).ToList();
            if (unmappedPhones.Count > 0)
            {
                var cdrNames = allCounterpartNames
                    .Select(r => new { PhoneNumber = NormalizePhoneNumber(r.PhoneNumber!), r.Name })
                    .Where(r => unmappedPhones.Contains(r.PhoneNumber))
                    .ToList();
                foreach (var row in cdrNames)
                {
                    if (!string.IsNullOrEmpty(row.PhoneNumber) && !string.IsNullOrEmpty(row.Name))
                    {
                        subscriberNamesByPhone[row.PhoneNumber] = row.Name.Trim();
                    }
                }
            }
        }

        // One result is built per shared IMEI. Results flagged IsInterSubscriber come first, then
        // those with more distinct numbers, then those with higher total usage.
        var results = imeiPhoneCountsByImei
            .Select(g => BuildResult(g, subscriberNamesByPhone, subscriberPhoneSet))
            .OrderByDescending(r => r.IsInterSubscriber)
            .ThenByDescending(r => r.DistinctNumberCount)
            .ThenByDescending(r => r.TotalUsageCount)
            .ToList();

        progress?.Report((75, StringTable.GetStringSlot3103(),
            $"{results.Count:N0}{StringTable.GetStringSlot3104()}"));

        // IMEIs are taken in the sorted result order; they are distinct because the results were
        // grouped by IMEI.
        var resultImeis = results.Select(r => r.IMEI).ToList();

        // İlerleme çubuğu %75 → %95 arasını 500'lük IMEI chunk'larına göre dolduruyoruz.
        const int analysisChunkSize = 500;
        // First and last seen date strings per IMEI, filled chunk by chunk and applied to results
        // afterwards.
        var datesByImei = new Dictionary<string, (string? First, string? Last)>();

        for (var chunkStart = 0; chunkStart < resultImeis.Count; chunkStart += analysisChunkSize)
        {
            var chunk = resultImeis
                .Skip(chunkStart)
                .Take(analysisChunkSize)
                .ToList();

            var processedInChunk = Math.Min(chunkStart + chunk.Count, resultImeis.Count);
            // Progress spans 75 to 95, e.g. 1,200 IMEIs report 83, 91 and 95.
            var progressPct = 75 + (int)(20.0 * processedInChunk / Math.Max(1, resultImeis.Count));
            progress?.Report((progressPct, StringTable.GetStringSlot3105(),
                $"{processedInChunk:N0} / {resultImeis.Count:N0} cihaza hazırlanıyor ({progressPct}%)"));

            // With a project filter, dates come only from that project's rows; otherwise from
            // every row of the IMEI. Rows with an empty date are skipped, and all date strings are
            // brought into memory rather than reduced in the database.
            var cdrDateQuery = context.GsmCalls.AsNoTracking()
                .Where(c => c.IMEI != null && chunk.Contains(c.IMEI) &&
                            c.CallDate != null && c.CallDate != string.Empty);
            if (selectedProjectIds != null && selectedProjectIds.Count > 0)
            {
                cdrDateQuery = cdrDateQuery.Where(c => c.ProjectId != null && selectedProjectIds.Contains(c.ProjectId.Value));
            }

            var cdrDates = await cdrDateQuery
                .Select(c => new { c.IMEI, Date = c.CallDate })
                .ToListAsync();

            var gprsDateQuery = context.InternetGprs.AsNoTracking()
                .Where(x => x.IMEI != null && chunk.Contains(x.IMEI) &&
                            x.AccessDate != null && x.AccessDate != string.Empty);
            if (selectedProjectIds != null && selectedProjectIds.Count > 0)
            {
                gprsDateQuery = gprsDateQuery.Where(x => x.ProjectId != null && selectedProjectIds.Contains(x.ProjectId.Value));
            }

            var gprsDates = await gprsDateQuery
                .Select(x => new { x.IMEI, Date = x.AccessDate })
                .ToListAsync();

            var wapDateQuery = context.InternetWap.AsNoTracking()
                .Where(x => x.IMEI != null && chunk.Contains(x.IMEI) &&
                            x.AccessDate != null && x.AccessDate != string.Empty);
            if (selectedProjectIds != null && selectedProjectIds.Count > 0)
            {
                wapDateQuery = wapDateQuery.Where(x => x.ProjectId != null && selectedProjectIds.Contains(x.ProjectId.Value));
            }

            var wapDates = await wapDateQuery
                .Select(x => new { x.IMEI, Date = x.AccessDate })
                .ToListAsync();

            // All three sources are combined per IMEI before the helper picks the first and last
            // value. The chunks do not overlap, so each IMEI is written once.
            foreach (var group in cdrDates.Concat(gprsDates).Concat(wapDates).GroupBy(x => x.IMEI))
            {
                var (first, last) = ProjectDateHelper.GetChronologicalMinMax(group.Select(x => x.Date!));
                datesByImei[group.Key!] = (first, last);
            }
        }

        progress?.Report((97, StringTable.GetStringSlot3108(),
            $"{results.Count:N0}{StringTable.GetStringSlot3109()}"));

        foreach (var result in results)
        {
            // An IMEI with no dated rows keeps whatever dates BuildResult gave it.
            if (result.IMEI != null && datesByImei.TryGetValue(result.IMEI, out var dates))
            {
                result.FirstSeenDate = dates.First;
                result.LastSeenDate = dates.Last;
            }
        }

        progress?.Report((100, "Analiz tamamlandı",
            $"{results.Count:N0} IMEI tespit edildi"));

        // The list is empty when no IMEI is shared by two or more normalized numbers.
        return results;
    }
}
