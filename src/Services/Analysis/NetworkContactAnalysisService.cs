/*
 * Builds a directed contact network among a set of target phone numbers from stored call and
 * message rows, then turns that network into a node-and-edge payload for a graph view.
 * AnalyzeNetworkContactsAsync normalizes the targets and queries five record tables for rows whose
 * two numbers both match a target spelling. It filters those rows by project, date and time of
 * day, and groups them by caller→receiver pair. It then merges the two file-sides of each call and
 * returns one NetworkContactResult per pair. BuildNetworkGraphPayload takes those results,
 * computes call totals and betweenness centrality per number, and picks a top hub and a top
 * bridge. Both methods key numbers through the same normalization helper.
 */
using System.Net;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;
using Loc = GartaTro.UI.Helpers.LocalizationService;

namespace GartaTro.UI.Services.Analysis
{
    /// <summary>
    /// Network Analizi — yurt dışı ve yurt içi aramaları birleştirerek
    /// kişi-bazlı ilişki ağı oluşturur.
    /// </summary>
    public class NetworkContactAnalysisService : INetworkContactAnalysisService
    {
        /// <summary>
        /// Each analysis call creates its own context from this factory and disposes it when the
        /// call ends.
        /// </summary>
        private readonly IDbContextFactory<HtsDbContext> _contextFactory;
        /// <summary>
        /// Shared parser for the date and duration strings stored on the rows.
        /// </summary>
        private readonly ContactRecordMatcherService _contactMatcher = new();

        public NetworkContactAnalysisService(IDbContextFactory<HtsDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Runs with no progress reporting, no project filter and no date or time filter.
        /// </summary>
        public Task<List<NetworkContactResult>> AnalyzeNetworkContactsAsync(IEnumerable<string> targetNumbers)
            => AnalyzeNetworkContactsAsync(targetNumbers, null);

        /// <summary>
        /// Same as the full overload, with no project filter and no date or time filter.
        /// </summary>
        public Task<List<NetworkContactResult>> AnalyzeNetworkContactsAsync(IEnumerable<string> targetNumbers, IProgress<(int Progress, string Message, string DetailedDescription)>? progress)
            => AnalyzeNetworkContactsAsync(targetNumbers, progress, null);

        /// <summary>
        /// Returns an empty list when fewer than two usable numbers remain. Otherwise it returns
        /// one result per directed caller→receiver pair, sorted by record count with the highest
        /// first. Progress goes out at 15, 35, 65, 85 and 100 percent.
        /// </summary>
        public async Task<List<NetworkContactResult>> AnalyzeNetworkContactsAsync(
            IEnumerable<string> targetNumbers,
            IProgress<(int Progress, string Message, string DetailedDescription)>? progress,
            string? projectName,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? startTime = null,
            string? endTime = null)
        {
            progress?.Report((15, Loc.Tr("Radar.KayitlariYukleniyor"), Loc.Tr("Service.CdrRecordsLoading")));

            // Duplicates are removed on the raw strings, before normalization, so two spellings of
            // one number both survive this step.
            var targets = targetNumbers
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct()
                .ToList();

            // A network needs at least two numbers.
            if (targets.Count < 2)
                return new List<NetworkContactResult>();

            // Maps each normalized key to the first raw spelling seen for it, trimmed, which is
            // later shown to the user.
            var displayByNormalized = new Dictionary<string, string>();
            // Holds every spelling variant of every target. These variants are matched against the
            // stored text, and normalization happens again in memory afterwards.
            var searchPatterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var raw in targets)
            {
                var normalized = NormalizePhoneNumber(raw);
                // Inputs the helper cannot normalize are dropped from the analysis.
                if (string.IsNullOrEmpty(normalized)) continue;
                if (!displayByNormalized.ContainsKey(normalized))
                    displayByNormalized[normalized] = raw.Trim();

                foreach (var pattern in GetPhoneNumberVariations(normalized))
                    searchPatterns.Add(pattern);
            }

            var normalizedKeys = displayByNormalized.Keys.ToHashSet();
            // Checked again because distinct raw inputs can collapse to one normalized key, which
            // can leave fewer than two numbers.
            if (normalizedKeys.Count < 2)
                return new List<NetworkContactResult>();

            progress?.Report((35, Loc.Tr("Radar.VeritabaniSorgulanıyor"), string.Format(Loc.Tr("Service.CandidateNumbersFound"), searchPatterns.Count)));

            // One context serves every query below, so the queries are awaited one after another;
            // a DbContext does not support parallel operations.
            using var ctx = await _contextFactory.CreateDbContextAsync();

            // 1) Proje filtresi
            List<int>? projectIds = null;
            // A project name can match several projects, so the ids form a list. When the list
            // stays null, no project filter is applied.
            if (!string.IsNullOrEmpty(projectName))
            {
                projectIds = await ctx.Projects.AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // Materialized as a list so that EF Core can translate Contains into an IN clause.
            var candidateList = searchPatterns.ToList();

            // 2) GSM aramaları
            var gsmQuery = ctx.GsmCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && candidateList.Contains(c.PhoneNumber) &&
                           c.OtherNumber != null && candidateList.Contains(c.OtherNumber));

            // When the named project does not exist, the id list is empty and the filter matches
            // no records.
            if (projectIds != null)
                gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));

            // Both ends of a row must be candidate spellings. Only GSM rows carry a BaseNumber,
            // which deduplication later compares.
            var gsmList = await gsmQuery.Select(c => new RawRecord
            {
                RecordType = "GSM",
                PhoneNumber = c.PhoneNumber!,
                OtherNumber = c.OtherNumber!,
                Type = c.Type,
                Date = c.CallDate,
                Duration = c.Duration,
                OtherFullName = c.OtherFullName,
                BaseNumber = c.BaseNumber,
                FileName = c.FileName,
                ExcelRowNumber = c.ExcelRowNumber
            }).ToListAsync();

            // 3) SMS / Mesajlar
            var smsQuery = ctx.Messages.AsNoTracking()
                .Where(m => m.PhoneNumber != null && candidateList.Contains(m.PhoneNumber) &&
                           m.OtherNumber != null && candidateList.Contains(m.OtherNumber));

            if (projectIds != null)
                smsQuery = smsQuery.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));

            // Only rows from the Messages table get the "SMS" tag, so they alone count toward
            // SmsCount.
            var smsList = await smsQuery.Select(m => new RawRecord
            {
                RecordType = "SMS",
                PhoneNumber = m.PhoneNumber!,
                OtherNumber = m.OtherNumber!,
                Type = m.Type,
                Date = m.MessageDate,
                Duration = m.Duration,
                OtherFullName = m.OtherFullName,
                BaseNumber = null,
                FileName = m.FileName,
                ExcelRowNumber = m.ExcelRowNumber
            }).ToListAsync();

            // 4) Sabit hat aramaları
            var landlineQuery = ctx.LandlineCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && candidateList.Contains(c.PhoneNumber) &&
                           c.OtherNumber != null && candidateList.Contains(c.OtherNumber));

            var intlQuery = ctx.InternationalCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && candidateList.Contains(c.PhoneNumber) &&
                           c.OtherNumber != null && candidateList.Contains(c.OtherNumber));

            var sthQuery = ctx.SthCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && candidateList.Contains(c.PhoneNumber) &&
                           c.OtherNumber != null && candidateList.Contains(c.OtherNumber));

            if (projectIds != null)
            {
                landlineQuery = landlineQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                intlQuery = intlQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                sthQuery = sthQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }

            // Landline, international and STH rows are tagged "GSM" as well, so they count toward
            // GsmCount and get the GSM edge colour.
            var landlinesRaw = await landlineQuery.Select(c => new RawRecord
            {
                RecordType = "GSM",
                PhoneNumber = c.PhoneNumber!,
                OtherNumber = c.OtherNumber!,
                Type = c.Type,
                Date = c.CallDate,
                Duration = c.Duration,
                OtherFullName = c.OtherFullName,
                BaseNumber = null,
                FileName = c.FileName,
                ExcelRowNumber = c.ExcelRowNumber
            }).ToListAsync();

            var intlsRaw = await intlQuery.Select(c => new RawRecord
            {
                RecordType = "GSM",
                PhoneNumber = c.PhoneNumber!,
                OtherNumber = c.OtherNumber!,
                Type = c.Type,
                Date = c.CallDate,
                Duration = c.Duration,
                OtherFullName = c.OtherFullName,
                BaseNumber = null,
                FileName = c.FileName,
                ExcelRowNumber = c.ExcelRowNumber
            }).ToListAsync();

            var sthsRaw = await sthQuery.Select(c => new RawRecord
            {
                RecordType = "GSM",
                PhoneNumber = c.PhoneNumber!,
                OtherNumber = c.OtherNumber!,
                Type = c.Type,
                Date = c.CallDate,
                Duration = c.Duration,
                OtherFullName = c.OtherFullName,
                BaseNumber = null,
                FileName = c.FileName,
                ExcelRowNumber = c.ExcelRowNumber
            }).ToListAsync();

            // The combined list is unordered; each pair's records are sorted later, before
            // merging.
            var rawRecords = gsmList.Concat(smsList).Concat(landlinesRaw).Concat(intlsRaw).Concat(sthsRaw).ToList();

            // Tarih / Saat filtresi
            bool hasTimeFilter = startDate.HasValue || endDate.HasValue || !string.IsNullOrEmpty(startTime) || !string.IsNullOrEmpty(endTime);
            // Time text that cannot be parsed becomes null, which is the same value passed to
            // IsTimeInRange when that bound is left empty.
            TimeSpan? parsedStartTime = string.IsNullOrEmpty(startTime) ? null : (TimeSpan.TryParse(startTime, out var parsedST) ? parsedST : null);
            TimeSpan? parsedEndTime = string.IsNullOrEmpty(endTime) ? null : (TimeSpan.TryParse(endTime, out var parsedET) ? parsedET : null);

            progress?.Report((65, Loc.Tr("Radar.IliskiIsgaliHazirlaniyor"), Loc.Tr("Service.ContactDataBeingParsed")));

            // Subscriber ismi
            var subscriberQuery = ctx.Subscribers.AsNoTracking()
                .Where(s => candidateList.Contains(s.PhoneNumber!));

            if (projectIds != null)
                subscriberQuery = subscriberQuery.Where(s => s.ProjectId != null && projectIds.Contains(s.ProjectId.Value));

            // Subscriber rows are matched on any candidate spelling, and a project filter, when
            // one is set, applies here too.
            var subscriberMap = await subscriberQuery
                .Select(s => new { s.PhoneNumber, s.Name, s.Surname })
                .ToListAsync();

            // Names are keyed by normalized number. Subscriber names go in first and later record
            // names only fill keys still missing, so subscriber names win.
            var knownNames = new Dictionary<string, string>();
            foreach (var src in subscriberMap)
            {
                var digits = NormalizePhoneNumber(src.PhoneNumber);
                if (string.IsNullOrEmpty(digits)) continue;
                // Only the first usable subscriber row for a number supplies its name.
                if (knownNames.ContainsKey(digits)) continue;
                // A null Name or Surname concatenates as empty, and Trim removes the stray space,
                // so one part alone still gives a name.
                var competeName = (src.Name + " " + src.Surname).Trim();
                if (!string.IsNullOrWhiteSpace(competeName) && !SubscriberLookupService.IsPlaceholderName(competeName))
                    knownNames[digits] = competeName;
            }

            // 5) Çift Yönlü – ARAMA ÇİFTİ ÖZELİNDE BİRLEŞTİRME
            progress?.Report((85, Loc.Tr("Radar.IliskiIsgaliKuruluyor"), Loc.Tr("Service.ContactGroupingInProgress")));
            // The key is directional, so A→B and B→A form separate groups and separate results.
            var pairGroups = new Dictionary<(string caller, string receiver), List<ParsedRecord>>();

            foreach (var rec in rawRecords)
            {
                var nPhone = NormalizePhoneNumber(rec.PhoneNumber);
                var nOther = NormalizePhoneNumber(rec.OtherNumber);

                // Rows whose number cannot be normalized, or that link a number to itself, are
                // skipped.
                if (string.IsNullOrEmpty(nPhone) || string.IsNullOrEmpty(nOther)) continue;
                if (nPhone == nOther) continue;

                // Sadece hedef grupta olan numaraları değerlendir
                if (!normalizedKeys.Contains(nPhone) || !normalizedKeys.Contains(nOther)) continue;

                // DateTime.MinValue marks a date the parser could not read. Such rows stay in when
                // no filter is set.
                var parsedDate = _contactMatcher.ParseDate(rec.Date ?? string.Empty);

                // Tarih ve Zaman Filtresi
                if (hasTimeFilter)
                {
                    // With any date or time filter active, a row with no readable date cannot be
                    // placed, so it is dropped.
                    if (parsedDate == DateTime.MinValue) continue;

                    if (startDate.HasValue)
                    {
                        // Only calendar days are compared, so both bounds are inclusive: an
                        // endDate at any hour still admits rows from that whole day.
                        if (parsedDate.Date < startDate.Value.Date) continue;
                    }

                    if (endDate.HasValue)
                    {
                        if (parsedDate.Date > endDate.Value.Date) continue;
                    }

                    // Start and end hours form one window on the time of day, which wraps past
                    // midnight when the start is later, such as 22:00–02:00.
                    if (!GartaTro.UI.Helpers.DateHelper.IsTimeInRange(parsedDate.TimeOfDay, parsedStartTime, parsedEndTime)) continue;
                }

                // PhoneNumber is the owner of the row. For example, a row owned by A with other
                // number B and an incoming type gives caller B and receiver A; outgoing gives
                // caller A and receiver B.
                bool isIncoming = IsIncomingCallType(rec.Type);

                // Determine true Caller & Receiver
                var caller = isIncoming ? nOther : nPhone;
                var receiver = isIncoming ? nPhone : nOther;

                // Kaydedilen ismi güncelle
                if (!string.IsNullOrWhiteSpace(rec.OtherFullName))
                {
                    // OtherFullName names the row's other party, which is the caller on incoming
                    // rows and the receiver on outgoing rows; in both cases that is nOther.
                    var found = rec.OtherFullName.Trim();
                    if (!SubscriberLookupService.IsPlaceholderName(found))
                    {
                        if (isIncoming && !knownNames.ContainsKey(caller))
                            knownNames[caller] = found;
                        else if (!isIncoming && !knownNames.ContainsKey(receiver))
                            knownNames[receiver] = found;
                    }
                }

                var pairKey = (caller, receiver);
                if (!pairGroups.TryGetValue(pairKey, out var pairList))
                {
                    pairList = new List<ParsedRecord>();
                    pairGroups[pairKey] = pairList;
                }

                // Both numbers passed the target check above, so these lookups return the first
                // raw spelling of each.
                var callerDisplay = displayByNormalized.TryGetValue(caller, out var sCaller) ? sCaller : caller;
                var receiverDisplay = displayByNormalized.TryGetValue(receiver, out var sReceiver) ? sReceiver : receiver;

                // IsDirectOutgoing is true when the row came from the caller's own side. The
                // receiver's copy of the same call arrives as an incoming row in the same group.
                pairList.Add(new ParsedRecord
                {
                    RecordType = rec.RecordType,
                    Caller = caller,
                    Receiver = receiver,
                    CallerDisplay = callerDisplay,
                    ReceiverDisplay = receiverDisplay,
                    RawDate = rec.Date ?? string.Empty,
                    ParsedDate = parsedDate,
                    DurationSeconds = _contactMatcher.ParseDurationToSeconds(rec.Duration),
                    IsDirectOutgoing = !isIncoming,
                    SourceFileOwner = nPhone,
                    BaseNumber = rec.BaseNumber,
                    FileName = rec.FileName,
                    ExcelRowNumber = rec.ExcelRowNumber
                });
            }

            // 6) Sonuçları oluştur
            var results = new List<NetworkContactResult>();

            foreach (var kvp in pairGroups)
            {
                var (caller, receiver) = kvp.Key;
                // Records are sorted by parsed date, with unreadable dates placed last and ties
                // broken by raw text. Merging keeps the outgoing side first.
                var recList = kvp.Value;

                // Sırala, mükerrerleri temizle ve çift taraflı kayıtları birleştir
                var distinctRecords = MergeDualSideRecords(recList
                    .OrderBy(r => r.ParsedDate != DateTime.MinValue ? r.ParsedDate : DateTime.MaxValue)
                    .ThenBy(r => r.RawDate)
                    .ToList());

                // Skips a pair when the merge leaves no records.
                if (!distinctRecords.Any()) continue;

                // Every record in a group shares one caller and one receiver, so the first
                // record's display strings stand for the whole pair.
                var first = distinctRecords[0];
                // The merge output is not in date order, so the latest record is found by sorting
                // again. Unread dates (MinValue) sort last here and are chosen only when no date
                // in the group could be read.
                var last = distinctRecords.OrderByDescending(r => r.ParsedDate).ThenByDescending(r => r.RawDate).FirstOrDefault();

                // The sum covers merged records only, so a call stored on both sides counts once.
                int totalDurationSecs = distinctRecords.Sum(r => r.DurationSeconds);

                int gsmCount = distinctRecords.Count(r => r.RecordType == "GSM");
                int smsCount = distinctRecords.Count(r => r.RecordType == "SMS");

                string? cName = knownNames.TryGetValue(caller, out var cn) ? cn : null;
                string? rName = knownNames.TryGetValue(receiver, out var rn) ? rn : null;

                results.Add(new NetworkContactResult
                {
                    CallerNumber     = first.CallerDisplay,
                    CallerName       = cName,
                    ReceiverNumber   = first.ReceiverDisplay,
                    ReceiverName     = rName,
                    CallCount        = distinctRecords.Count,
                    TotalDurationSeconds = totalDurationSecs,
                    GsmCount         = gsmCount,
                    SmsCount         = smsCount,
                    LastContactDate  = last?.RawDate
                });
            }

            progress?.Report((100, Loc.Tr("Radar.HazirlaniyorRapor"), string.Format(Loc.Tr("Service.ContactRelationCreatedFormat"), results.Count)));

            // The pair with the most merged records comes first.
            return results.OrderByDescending(r => r.CallCount).ToList();
        }

        /// <summary>
        /// A null or empty input yields an empty payload. Node ids are normalized numbers, and
        /// edges follow each result's caller→receiver direction.
        /// </summary>
        public NetworkGraphPayload BuildNetworkGraphPayload(List<NetworkContactResult> contacts)
        {
            var payload = new NetworkGraphPayload();
            if (contacts == null || contacts.Count == 0) return payload;

            // 1) Her numaranın Display ve Name bilgisini toplayalım
            var nodeInfo = new Dictionary<string, (string display, string name)>(StringComparer.OrdinalIgnoreCase);

            foreach (var c in contacts)
            {
                // Results carry display spellings, so they are normalized again to get node keys.
                // The raw string is used when the helper returns null.
                var cNorm = NormalizePhoneNumber(c.CallerNumber) ?? c.CallerNumber;
                var rNorm = NormalizePhoneNumber(c.ReceiverNumber) ?? c.ReceiverNumber;

                // The first entry for a number is kept. It is replaced only when it has no name
                // and a later result supplies one, and then its display string changes with it.
                if (!nodeInfo.ContainsKey(cNorm))
                    nodeInfo[cNorm] = (c.CallerNumber, c.CallerName);
                else if (string.IsNullOrEmpty(nodeInfo[cNorm].name) && !string.IsNullOrEmpty(c.CallerName))
                    nodeInfo[cNorm] = (c.CallerNumber, c.CallerName);

                if (!nodeInfo.ContainsKey(rNorm))
                    nodeInfo[rNorm] = (c.ReceiverNumber, c.ReceiverName);
                else if (string.IsNullOrEmpty(nodeInfo[rNorm].name) && !string.IsNullOrEmpty(c.ReceiverName))
                    nodeInfo[rNorm] = (c.ReceiverNumber, c.ReceiverName);
            }

            // 2) Bağlantı haritası (düğüm -> bağlı numaralar)
            var adjacency = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in nodeInfo.Keys)
                adjacency[key] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // 3) Derece (toplam arama sayısı) hesapla
            var degreeMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in nodeInfo.Keys)
                degreeMap[key] = 0;

            // Degree is the sum of CallCount over every result touching a node in either
            // direction, while neighbours are undirected. For example, A→B with 5 and B→A with 3
            // give A a degree of 8 and one neighbour.
            foreach (var c in contacts)
            {
                var from = NormalizePhoneNumber(c.CallerNumber) ?? c.CallerNumber;
                var to = NormalizePhoneNumber(c.ReceiverNumber) ?? c.ReceiverNumber;

                // Self-loops add neither a neighbour nor calls.
                if (from != to)
                {
                    adjacency[from].Add(to);
                    adjacency[to].Add(from);
                    degreeMap[from] += c.CallCount;
                    degreeMap[to] += c.CallCount;
                }
            }

            // 4) Betweenness Centrality (Brandes Algorithm – BFS-based, unweighted)
            var betweenness = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
            foreach (var key in nodeInfo.Keys)
                betweenness[key] = 0;

            // Example for a chain A–B–C: from A, delta[B] = (1/1)·(1+0) = 1, and from C it is the
            // same. B sums to 2, which is halved below to 1, while A and C stay at 0.
            var nodes = nodeInfo.Keys.ToList();

            // One breadth-first pass from each source s, as in Brandes' method. All graph work
            // ignores edge direction and call counts.
            foreach (var s in nodes)
            {
                var stack = new Stack<string>();
                // pred[w] lists the nodes just before w on shortest paths from s.
                var pred = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in nodes) pred[n] = new List<string>();

                // sigma[n] counts the shortest paths from s to n.
                var sigma = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in nodes) sigma[n] = 0;
                sigma[s] = 1;

                // A value of -1 marks a node not yet reached.
                var dist = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in nodes) dist[n] = -1;
                dist[s] = 0;

                var queue = new Queue<string>();
                queue.Enqueue(s);

                while (queue.Count > 0)
                {
                    var v = queue.Dequeue();
                    // The stack receives nodes in non-decreasing distance, so popping it later
                    // visits the farthest nodes first.
                    stack.Push(v);

                    foreach (var w in adjacency[v])
                    {
                        if (dist[w] < 0)
                        {
                            queue.Enqueue(w);
                            dist[w] = dist[v] + 1;
                        }
                        // This also runs for a node found in the step above, so every
                        // shortest-path parent adds its path count.
                        if (dist[w] == dist[v] + 1)
                        {
                            sigma[w] += sigma[v];
                            pred[w].Add(v);
                        }
                    }
                }

                var delta = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var n in nodes) delta[n] = 0;

                // Because the farthest nodes come off first, delta[w] is complete before it is
                // passed back to w's predecessors.
                while (stack.Count > 0)
                {
                    var w = stack.Pop();
                    foreach (var v in pred[w])
                    {
                        // Guards against dividing by zero.
                        if (sigma[w] > 0)
                            delta[v] += (sigma[v] / sigma[w]) * (1 + delta[w]);
                    }
                    // The source never earns betweenness from its own pass.
                    if (w != s)
                        betweenness[w] += delta[w];
                }
            }

            // Normalize (for undirected graphs, divide by 2)
            foreach (var key in nodes)
                betweenness[key] /= 2.0;

            // 5) Determine highest Degree and highest Centrality
            string? topHub = degreeMap.Count > 0
                ? degreeMap.OrderByDescending(kvp => kvp.Value).ThenByDescending(kvp => adjacency[kvp.Key].Count).FirstOrDefault().Key
                : null;

            // Nodes with zero betweenness never count as a bridge; when none has more, Key is
            // null.
            string? topBridge = betweenness.Where(kvp => kvp.Value > 0)
                                           .OrderByDescending(kvp => kvp.Value)
                                           .FirstOrDefault().Key;

            // When the best bridge is also the hub, the best other node with positive betweenness
            // is used instead. If none exists, both names point to one node and hub styling
            // applies.
            if (topBridge == topHub)
            {
                var alternativeBridge = betweenness.Where(kvp => kvp.Key != topHub && kvp.Value > 0)
                                                   .OrderByDescending(kvp => kvp.Value)
                                                   .FirstOrDefault().Key;
                if (!string.IsNullOrEmpty(alternativeBridge)) topBridge = alternativeBridge;
            }

            // The number shown is the stored display spelling, and the raw key is used only when
            // it is missing.
            payload.TopHubNumber    = topHub != null && nodeInfo.TryGetValue(topHub, out var thInfo) ? thInfo.display : topHub;
            payload.TopHubName      = topHub != null && nodeInfo.TryGetValue(topHub, out var thInfo2) ? thInfo2.name : null;
            payload.TopBridgeNumber = topBridge != null && nodeInfo.TryGetValue(topBridge, out var tbInfo) ? tbInfo.display : topBridge;
            payload.TopBridgeName   = topBridge != null && nodeInfo.TryGetValue(topBridge, out var tbInfo2) ? tbInfo2.name : null;

            // 6) Düğümleri oluştur
            foreach (var kvp in nodeInfo)
            {
                string id = kvp.Key;
                var (display, name) = kvp.Value;

                bool isHub    = id == topHub;
                // A bridge also needs positive betweenness, which keeps it unflagged when no node
                // has any.
                bool isBridge = id == topBridge && betweenness.TryGetValue(id, out var btwVal) && btwVal > 0;
                int totalCalls = degreeMap.TryGetValue(id, out var dgr) ? dgr : 0;
                int contactCount = adjacency.TryGetValue(id, out var adj) ? adj.Count : 0;
                double betValue = betweenness.TryGetValue(id, out var bet) ? Math.Round(bet, 1) : 0;

                // These hold the names of localization entries, produced by nameof, rather than
                // resolved colour values.
                string nodeGroup   = isHub ? nameof(Loc.Strings.Network_HubColor) : isBridge ? nameof(Loc.Strings.Network_BridgeColor) : nameof(Loc.Strings.Network_NormalColor);
                string nodeColor   = isHub ? nameof(Loc.Strings.Network_HubNodeColor) : isBridge ? nameof(Loc.Strings.Network_BridgeNodeColor) : nameof(Loc.Strings.Network_NormalNodeColor);
                string borderColor = isHub ? nameof(Loc.Strings.Network_HubBorderColor) : isBridge ? nameof(Loc.Strings.Network_BridgeBorderColor) : nameof(Loc.Strings.Network_NormalBorderColor);
                // Size grows with neighbours and calls. For example, 3 neighbours and 20 calls
                // give 18 + 9 + min(16, 10) = 37. Ten neighbours give 18 + 30 + 16 = 64, which is
                // clamped to 48.
                int nodeSize       = Math.Clamp(18 + (contactCount * 3) + Math.Min(16, totalCalls / 2), 18, 48);

                // The name is preferred and the number is used when there is none.
                string label = !string.IsNullOrWhiteSpace(name) ? name : display;
                string titleLabel = isHub ? Loc.Tr("Script.Network_HubLabel") : isBridge ? Loc.Tr("Script.Network_BridgeLabel") : Loc.Tr("Script.Network_StandardLabel");

                // User data is HTML-encoded because the tooltip is HTML; localized labels are
                // inserted as they are.
                string tooltip = $"<b>{WebUtility.HtmlEncode(label)}</b><br/>" +
                                 $"{Loc.Tr("Script.Network_Number")}: {WebUtility.HtmlEncode(display)}<br/>" +
                                 $"{Loc.Tr("Script.Network_Status")}: {titleLabel}<br/>" +
                                 $"{Loc.Tr("Script.Network_ContactCount")}: <b>{contactCount} {Loc.Tr("Script.Network_Person")}</b><br/>" +
                                 $"{Loc.Tr("Script.Network_TotalCall")}: <b>{totalCalls}</b><br/>" +
                                 $"{Loc.Tr("Script.Network_BetweennessCentrality")}: <b>{betValue}</b>";

                payload.Nodes.Add(new NetworkGraphNode
                {
                    Id          = id,
                    Label       = label,
                    SubLabel    = display,
                    Title       = tooltip,
                    Group       = nodeGroup,
                    Value       = nodeSize,
                    Degree      = contactCount,
                    Betweenness = betValue,
                    IsHub       = isHub,
                    IsBridge    = isBridge,
                    Color       = nodeColor,
                    BorderColor = borderColor,
                    TotalCalls  = totalCalls,
                    TotalContacts = contactCount
                });
            }

            // 7) Kenarları (aramaları) oluştur
            foreach (var c in contacts)
            {
                var from = NormalizePhoneNumber(c.CallerNumber) ?? c.CallerNumber;
                var to = NormalizePhoneNumber(c.ReceiverNumber) ?? c.ReceiverNumber;

                // Width grows with the square root of the count. For example, 10 calls give
                // ceil(3.16) = 4, and 100 calls give 10, which is clamped to 8.
                int width = Math.Clamp((int)Math.Ceiling(Math.Sqrt(c.CallCount)), 1, 8);

                // An edge with both kinds is mixed and one with only SMS is SMS. Any other edge,
                // including one with neither count, gets the GSM colour.
                bool isSmsOnly = c.SmsCount > 0 && c.GsmCount == 0;
                bool isMixed   = c.SmsCount > 0 && c.GsmCount > 0;
                string edgeColor = isMixed ? nameof(Loc.Strings.Network_MixedColor) : isSmsOnly ? nameof(Loc.Strings.Network_SmsColor) : nameof(Loc.Strings.Network_GsmColor);

                string edgeTitle = $"<b>{WebUtility.HtmlEncode(c.CallerDisplayName)}</b> 📞 <b>{WebUtility.HtmlEncode(c.ReceiverDisplayName)}</b>" +
                                   "<br/>" +
                                   $"{Loc.Tr("Script.Network_CallCount")}: <b>{c.CallCount}</b><br/>" +
                                   $"{Loc.Tr("Script.Network_Duration")}: <b>{c.DurationDisplay}</b><br/>" +
                                   $"{Loc.Tr("Script.Network_LastCall")}: <b>{(c.LastContactDate != null ? WebUtility.HtmlEncode(c.LastContactDate) : Loc.Tr("Common.Unknown"))}</b>";

                // Arrows keep the caller→receiver direction, so A→B and B→A draw as two edges.
                payload.Edges.Add(new NetworkGraphEdge
                {
                    From           = from,
                    To             = to,
                    Value          = width,
                    Label          = c.CallCount.ToString(),
                    CallCount      = c.CallCount,
                    DurationSeconds = c.TotalDurationSeconds,
                    GsmCount       = c.GsmCount,
                    SmsCount       = c.SmsCount,
                    Title          = edgeTitle,
                    Color          = edgeColor,
                    Arrows         = true
                });
            }

            return payload;
        }

        // ── Ortak yardımcı yöntemler ─────────────────────────────
        public static bool IsIncomingCallType(string? callType)
        {
            // Delegates to the matcher so that call direction is decided in one place.
            return ContactRecordMatcherService.IsIncomingCallType(callType);
        }

        // ─────────────────────────────────────────────────────────
        //  Çift-taraf kaydı (caller + receiver) birleştir
        // ─────────────────────────────────────────────────────────
        private static List<ParsedRecord> MergeDualSideRecords(List<ParsedRecord> records)
        {
            // Each side is deduplicated on its own before the two sides are paired.
            var outgoing = DeduplicateRecords(records.Where(r => r.IsDirectOutgoing).ToList());
            var incoming = DeduplicateRecords(records.Where(r => !r.IsDirectOutgoing).ToList());

            // With only one side present, nothing needs pairing.
            if (outgoing.Count == 0) return incoming;
            if (incoming.Count == 0) return outgoing;

            var result = new List<ParsedRecord>(outgoing.Count + incoming.Count);
            var claimedIncoming = new HashSet<ParsedRecord>();

            // Every outgoing record is kept, and it may claim one unclaimed incoming record as its
            // other-side copy. For example, an outgoing call at 10:00:00 lasting 60 s matches an
            // incoming call at 10:00:02 lasting 62 s. Both differences are within 3, and the
            // closest start time wins.
            foreach (var outRec in outgoing)
            {
                result.Add(outRec);
                if (outRec.ParsedDate != DateTime.MinValue)
                {
                    var match = incoming
                        .Where(r => !claimedIncoming.Contains(r))
                        .Where(r => r.ParsedDate != DateTime.MinValue && Math.Abs((r.ParsedDate - outRec.ParsedDate).TotalSeconds) <= 3)
                        .Where(r => Math.Abs(r.DurationSeconds - outRec.DurationSeconds) <= 3)
                        .OrderBy(r => Math.Abs((r.ParsedDate - outRec.ParsedDate).TotalSeconds))
                        .ThenBy(r => Math.Abs(r.DurationSeconds - outRec.DurationSeconds))
                        .FirstOrDefault();
                    
                    if (match != null) claimedIncoming.Add(match);
                }
                else if (!string.IsNullOrEmpty(outRec.RawDate))
                {
                    // Without a readable date, only an exact match on the raw date text counts as
                    // the other side.
                    var match = incoming.Where(r => !claimedIncoming.Contains(r))
                        .FirstOrDefault(r => r.RawDate == outRec.RawDate);
                    if (match != null) claimedIncoming.Add(match);
                }
            }

            // Unclaimed incoming records are appended after all outgoing ones, so the result is
            // not in date order.
            foreach (var inRec in incoming)
            {
                if (!claimedIncoming.Contains(inRec)) result.Add(inRec);
            }

            return result;
        }

        // ─────────────────────────────────────────────────────────
        //  Mükerrer kayıtları temizle
        // ─────────────────────────────────────────────────────────
        private static List<ParsedRecord> DeduplicateRecords(List<ParsedRecord> records)
        {
            // Lists of zero or one record are returned as they are.
            if (records.Count <= 1) return records;

            var result = new List<ParsedRecord>(records.Count);
            foreach (var rec in records)
            {
                bool isDuplicate = false;
                // Records without a readable date are never treated as duplicates.
                if (rec.ParsedDate != DateTime.MinValue)
                {
                    // A duplicate needs the same timestamp, direction, record type and BaseNumber,
                    // with durations within 2 seconds. For example, durations of 60 and 62 drop
                    // the second record, while 60 and 63 keep both.
                    isDuplicate = result.Any(existing =>
                        existing.ParsedDate == rec.ParsedDate &&
                        existing.IsDirectOutgoing == rec.IsDirectOutgoing &&
                        string.Equals(existing.RecordType, rec.RecordType, StringComparison.OrdinalIgnoreCase) &&
                        Math.Abs(existing.DurationSeconds - rec.DurationSeconds) <= 2 &&
                        string.Equals(existing.BaseNumber?.Trim(), rec.BaseNumber?.Trim(), StringComparison.OrdinalIgnoreCase));
                }
                if (!isDuplicate) result.Add(rec);
            }
            return result;
        }

        // ─────────────────────────────────────────────────────────
        //  Normalization & Variation Wrappers
        // ─────────────────────────────────────────────────────────
        private static string? NormalizePhoneNumber(string? raw)
        {
            // A null result marks a number that cannot be used.
            return Helpers.PhoneNumberHelper.NormalizePhoneNumber(raw);
        }

        private static IEnumerable<string> GetPhoneNumberVariations(string normalized)
        {
            // Gives the spellings used to match stored numbers in the database queries.
            return Helpers.PhoneNumberHelper.GetPhoneNumberVariations(normalized);
        }

        // ─────────────────────────────────────────────────────────
        //  Ara kayıt modelleri
        // ─────────────────────────────────────────────────────────
        private sealed class RawRecord
        {
            /// <summary>
            /// Holds "GSM" or "SMS" as set in the projections.
            /// </summary>
            public string RecordType { get; set; } = string.Empty;
            /// <summary>
            /// The number of the record's owner; OtherNumber is the other party.
            /// </summary>
            public string PhoneNumber { get; set; }
            public string OtherNumber { get; set; }
            /// <summary>
            /// Direction text that IsIncomingCallType reads.
            /// </summary>
            public string Type { get; set; }
            /// <summary>
            /// Kept as text and parsed only while grouping.
            /// </summary>
            public string? Date { get; set; }
            public string? Duration { get; set; }
            public string? OtherFullName { get; set; }
            /// <summary>
            /// Set only for GSM rows; deduplication compares it trimmed and ignoring case.
            /// </summary>
            public string? BaseNumber { get; set; }
            public string? FileName { get; set; }
            public int? ExcelRowNumber { get; set; }
        }

        private sealed class ParsedRecord
        {
            public string RecordType { get; set; } = string.Empty;
            /// <summary>
            /// Caller and Receiver hold normalized keys, which the grouping and merging code
            /// compares.
            /// </summary>
            public string Caller { get; set; } = string.Empty;
            public string Receiver { get; set; } = string.Empty;
            /// <summary>
            /// Raw spellings of the target numbers, used for display.
            /// </summary>
            public string CallerDisplay { get; set; } = string.Empty;
            public string ReceiverDisplay { get; set; } = string.Empty;
            /// <summary>
            /// Used for matching when no date could be read, and reported as LastContactDate.
            /// </summary>
            public string RawDate { get; set; } = string.Empty;
            /// <summary>
            /// DateTime.MinValue when the date text could not be parsed.
            /// </summary>
            public DateTime ParsedDate { get; set; }
            public int DurationSeconds { get; set; }
            /// <summary>
            /// True when the row came from the caller's side; merging pairs these rows with
            /// incoming rows.
            /// </summary>
            public bool IsDirectOutgoing { get; set; }
            /// <summary>
            /// Normalized number of the row's owner.
            /// </summary>
            public string SourceFileOwner { get; set; } = string.Empty;
            public string? BaseNumber { get; set; }
            public string? FileName { get; set; }
            public int? ExcelRowNumber { get; set; }
        }
    }
}
