/*
 * Looks up subscriber names and identity numbers for phone numbers, and builds number lists with
 * names for dropdowns, reading the Subscribers, GsmCalls, Messages and Projects sets of one
 * HtsDbContext. Numbers are matched through their normalized form and the variations
 * PhoneNumberHelper returns, and any name IsPlaceholderName flags is treated as missing. Names
 * come first from Subscriber rows, scoped to the given projects and then unscoped, and only after
 * that from the OtherFullName of call and message rows. For those rows DetermineNameOwnerPhone
 * decides which side of the row the name belongs to, using the per-project map from
 * GetAllProjectMapAsync. The list builders collect numbers and pass them to
 * ResolveNamesForNumbersAsync, which returns names keyed by both the normalized and the raw
 * number.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Models;
using App.Strings;

namespace GartaTro.UI.Services.ContactAnalysis
{
    /// <summary>
    /// Abone Bilgi Servisi - Tüm contact analysis modülleri için ortak abone sorgulama işlemlerini yönetir
    /// </summary>
    public class SubscriberLookupService
    {
        /// <summary>
        /// The one context behind every query in this class. Every read here uses AsNoTracking, so
        /// the later edits to Name, Surname or IdentityNo on returned Subscriber objects stay on
        /// those objects and are not tracked by the context.
        /// </summary>
        private readonly HtsDbContext _context;

        public SubscriberLookupService(HtsDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Project.OwnerKind değerleri
        /// </summary>
        public static class ProjectOwnerKindValue
        {
            public const string Victim = "Victim";
        }

        /// <summary>
        /// Telefon numarasını DB'deki standart formata çevirir.
        /// </summary>
        public static string NormalizePhoneNumber(string raw)
            => GartaTro.UI.Helpers.PhoneNumberHelper.NormalizePhoneNumber(raw);

        /// <summary>
        /// Telefon numarasının tüm formatlarını döndürür
        /// </summary>
        public static System.Collections.Generic.List<string> GetPhoneNumberVariations(string phoneNumber)
            => GartaTro.UI.Helpers.PhoneNumberHelper.GetPhoneNumberVariations(phoneNumber);
        /// <summary>
        /// Placeholder/geçersiz isim mi?
        /// </summary>
        public static bool IsPlaceholderName(string name)
        {
            // Null, empty and whitespace-only names count as placeholders, so callers can pass a
            // raw IdentityNo or a concatenated "Name Surname" without checking for null first.
            if (string.IsNullOrWhiteSpace(name))
                return true;

            // Turkish letters are folded to ASCII capitals both before and after ToUpperInvariant,
            // so the keyword checks below match whatever case or accents the source used. For
            // example "bulunamadı" becomes "BULUNAMADI" and "not found" becomes "NOT FOUND".
            string upper = name.Trim()
                .Replace('ı', 'I').Replace('i', 'I').Replace('ş', 'S')
                .Replace('ğ', 'G').Replace('ü', 'U').Replace('ö', 'O').Replace('ç', 'C')
                .ToUpperInvariant()
                .Replace("İ", "I").Replace("Ğ", "G").Replace("Ü", "U")
                .Replace("Ö", "O").Replace("Ş", "S").Replace("Ç", "C");

            // A second form with spaces and hyphens removed lets spaced or hyphenated markers
            // match. "Not Found" gives "NOTFOUND" and "no-found" gives "NOFOUND", and both make
            // the method return true.
            string normalizedCore = upper
                .Replace(" ", "")
                .Replace("-", "");

            // Gercek isimlerle carpismamasi icin "NOTFOUND" / "NOFOUND" icerigi aranir.
            return upper.Contains("NOTINBASE")
                || upper.Contains("NOTFOUND")
                || normalizedCore.Contains("NOFOUND")
                || normalizedCore.Contains("NOTFOUND")
                || normalizedCore.Contains("NOTBASE")
                || upper == "-"
                || upper == "UNKNOWN"
                || upper == "(UNKNOWN)"
                || upper == "N/A"
                || upper == "NA"
                || upper == "NULL";
        }

        /// <summary>
        /// Bir kayittaki isim bilgisinin hangi numaraya ait oldugunu belirler.
        /// Hidden abone listesi yuklenmis projelerde ya da karsi taraf projenin sorgulanan numarasi ise
        /// isim PhoneNumber tarafina, aksi halde OtherNumber tarafina aittir.
        /// </summary>
        public static string DetermineNameOwnerPhone(string phoneNumber, string otherNumber, int? projectId, System.Collections.Generic.IReadOnlyDictionary<int, (string QueriedNumber, string BaseFileType)> projectMap)
        {
            // When the row has no project, or its project is not in the map, the name is credited
            // to OtherNumber.
            if (projectId.HasValue && projectMap.TryGetValue(projectId.Value, out var p))
            {
                // The three numbers are normalized before any comparison, because the record and
                // the project may store the same number in different formats.
                var pnNorm = NormalizePhoneNumber(phoneNumber);
                var onNorm = NormalizePhoneNumber(otherNumber);
                var queriedNorm = NormalizePhoneNumber(p.QueriedNumber);

                // For a project uploaded as a hidden subscriber list, the name on every row of
                // that project belongs to PhoneNumber, whatever the numbers are.
                bool hiddenKeyUploaded = string.Equals(p.BaseFileType, "Abone Listesi (Hidden)", StringComparison.OrdinalIgnoreCase);
                // This case covers a row whose OtherNumber is the project's queried number Q while
                // PhoneNumber is some other number P. The name then describes P, not Q. For a row
                // with PhoneNumber=P and OtherNumber=Q the method returns P, and with the sides
                // swapped it returns the OtherNumber, P. An empty queried number turns this check
                // off.
                bool selfSubscriberUpload = !string.IsNullOrEmpty(queriedNorm)
                    && onNorm == queriedNorm
                    && pnNorm != queriedNorm;

                if (hiddenKeyUploaded || selfSubscriberUpload)
                {
                    return phoneNumber;
                }

                // This is the default for a known project: the name on a row describes the other
                // party.
                return otherNumber;
            }
            return otherNumber;
        }

        /// <summary>
        /// Tum projelerin ProjectId -> (QueriedNumber, BaseFileType) haritasini cikarir.
        /// </summary>
        private async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<int, (string QueriedNumber, string BaseFileType)>> GetAllProjectMapAsync()
        {
            // Only three columns are read for every project. The map is rebuilt on each call, so a
            // caller that needs it should load it once and pass it on, as the methods below do.
            var projects = await _context.Projects
                .AsNoTracking()
                .Select(p => new { p.Id, p.QueriedNumber, p.BaseFileType })
                .ToListAsync();
            // QueriedNumber is stored already normalized, which DetermineNameOwnerPhone expects.
            // Normalizing it again there leaves it as it is. Project Id is the key, so each
            // project appears once.
            return projects.ToDictionary(p => p.Id, p => (NormalizePhoneNumber(p.QueriedNumber), p.BaseFileType));
        }

        /// <summary>
        /// Abone bilgisini once verilen projelerin Subscriber kayitlarinda, sonra tum Subscriber kayitlarinda,
        /// en son CDR ve MessageRecord tablolarindaki isimlerden arar ve en eksiksiz sonucu döndürür.
        /// </summary>
        public async System.Threading.Tasks.Task<Subscriber?> GetSubscriberInfoAsync(string phoneNumber, System.Collections.Generic.List<int>? projectIds)
        {
            // A blank number returns null straight away, before any query runs.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return null;

            // The variations list is what the database is queried with, since stored PhoneNumber
            // values can be in any of these formats.
            var variations = GetPhoneNumberVariations(phoneNumber);

            // 1. Subscriber tablosunda ara (önce verilen projelerde)
            IQueryable<Subscriber> subQuery = _context.Subscribers.AsNoTracking();

            // This keeps the best scoped row even when its name is a placeholder. If no real name
            // turns up later, that row is still the one returned, with its gaps marked.
            Subscriber? scopedSubParticipant = null;
            // A null or empty project list skips the scoped pass, and the search starts with all
            // Subscriber rows.
            if (projectIds != null && projectIds.Any())
            {
                // Every stored row for any variation of the number inside the given projects is
                // loaded, and the ranking below runs in memory.
                var scopedResults = await subQuery
                    .Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value) && variations.Contains(x.PhoneNumber))
                    .ToListAsync();

                // OrderByDescending on a boolean puts true first. Rows with a real name come
                // first, then rows with a real identity number, then rows with the longer full
                // name. Between "Ali Veli" with no ID and "NOT FOUND" with an ID, "Ali Veli" wins.
                scopedSubParticipant = scopedResults
                    .OrderByDescending(x => !IsPlaceholderName((x.Name + " " + x.Surname).Trim()))
                    .ThenByDescending(x => !IsPlaceholderName(x.IdentityNo))
                    .ThenByDescending(x => (x.Name + " " + x.Surname).Trim().Length)
                    .FirstOrDefault();

                // A scoped row with a real name ends the search, and unscoped rows are never
                // looked at. A missing identity number is shown as "-".
                if (scopedSubParticipant != null && !IsPlaceholderName((scopedSubParticipant.Name + " " + scopedSubParticipant.Surname).Trim()))
                {
                    if (IsPlaceholderName(scopedSubParticipant.IdentityNo))
                        scopedSubParticipant.IdentityNo = "-";
                    return scopedSubParticipant;
                }
            }

            // 2. Tüm projelerdeki Subscriber kayıtlarında ara
            var subResults = await subQuery
                .Where(x => variations.Contains(x.PhoneNumber))
                .ToListAsync();

            // The same ranking as the scoped pass, run over rows from all projects.
            var anySubscriber = subResults
                .OrderByDescending(x => !IsPlaceholderName((x.Name + " " + x.Surname).Trim()))
                .ThenByDescending(x => !IsPlaceholderName(x.IdentityNo))
                .ThenByDescending(x => (x.Name + " " + x.Surname).Trim().Length)
                .FirstOrDefault();

            // This returns only when the best row across all projects has a real name. Otherwise
            // the search moves on to call and message records.
            if (anySubscriber != null && !IsPlaceholderName((anySubscriber.Name + " " + anySubscriber.Surname).Trim()))
            {
                if (IsPlaceholderName(anySubscriber.IdentityNo))
                    anySubscriber.IdentityNo = "-";
                return anySubscriber;
            }

            // The scoped row is preferred as the base object. The unscoped one is used only when
            // the given projects had no row for the number at all.
            if (scopedSubParticipant == null)
                scopedSubParticipant = anySubscriber;

            // 3. CallRecord tablolarında ara
            var finalResult = await GetSubscriberInfoFromCallRecordsAsync(phoneNumber, projectIds);

            // A call-record result whose name is "-" counts as a placeholder and is dropped here,
            // so a lookup with no Subscriber row and no real name in the records returns null.
            if (finalResult != null && !IsPlaceholderName(finalResult.Name))
            {
                // If a Subscriber row exists, its other fields are kept and only its name, and
                // where needed its identity number, are filled from the records.
                if (scopedSubParticipant != null)
                {
                    // Abone kaydı var ama ismi eksik: ismi kayıtlardan tamamla
                    var nameParts = finalResult.Name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // The last word of the record name becomes the surname and the rest becomes
                    // the first name. "Ahmet Can Yilmaz" gives Name "Ahmet Can" and Surname
                    // "Yilmaz". A one-word name is kept whole as Name, with an empty Surname.
                    scopedSubParticipant.Name = nameParts.Length > 1 ? string.Join(" ", nameParts.Take(nameParts.Length - 1)) : finalResult.Name.Trim();
                    scopedSubParticipant.Surname = nameParts.Length > 1 ? nameParts.Last() : string.Empty;
                    // The record's identity number replaces the row's only when the row has none
                    // and the record has a real one. Otherwise a missing value becomes "-".
                    if (IsPlaceholderName(scopedSubParticipant.IdentityNo) && !IsPlaceholderName(finalResult.IdentityNo))
                    {
                        scopedSubParticipant.IdentityNo = finalResult.IdentityNo;
                    }
                    else if (IsPlaceholderName(scopedSubParticipant.IdentityNo))
                    {
                        scopedSubParticipant.IdentityNo = "-";
                    }
                    return scopedSubParticipant;
                }

                // With no Subscriber row at all, the object built from the call records is
                // returned as it is.
                return finalResult;
            }

            // If no source gave a real name, a Subscriber row found earlier is returned with its
            // name marked "Bulunamadı" and its ID marked "-". Without such a row the method
            // returns null.
            if (scopedSubParticipant != null)
            {
                if (IsPlaceholderName((scopedSubParticipant.Name + " " + scopedSubParticipant.Surname).Trim()))
                {
                    scopedSubParticipant.Name = "Bulunamadı";
                    scopedSubParticipant.Surname = string.Empty;
                }

                if (IsPlaceholderName(scopedSubParticipant.IdentityNo))
                {
                    scopedSubParticipant.IdentityNo = "-";
                }
            }

            return scopedSubParticipant;
        }

        /// <summary>
        /// CallRecord (CdrRecord) ve Message (MessageRecord) tablolarını tarar, numaraya ait en eksiksiz
        /// OtherFullName bilgisini bulup abone olarak döndürür.
        /// </summary>
        public async System.Threading.Tasks.Task<Subscriber?> GetSubscriberInfoFromCallRecordsAsync(string phoneNumber, System.Collections.Generic.List<int>? projectIds)
        {
            // A blank number returns null. Otherwise the result is a new Subscriber object, not a
            // stored row.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return null;

            // The normalized form is what the name owner of each record is compared against. The
            // variations are only used to narrow the database query.
            string normalized = NormalizePhoneNumber(phoneNumber);
            var variations = GetPhoneNumberVariations(phoneNumber);

            // The project map is loaded once here and captured by FindCallerInfoAsync, so both the
            // scoped and the unscoped search share it.
            var projectMap = await GetAllProjectMapAsync();

            var callerInfo = await FindCallerInfoAsync(projectIds);
            // The first search is limited to the given projects, or to none when the list is null.
            // Only when a non-empty project list finds nothing is the search repeated over every
            // project.
            if (!callerInfo.HasValue && projectIds != null && projectIds.Any())
            {
                // Verilen projelerde bulunamazsa tüm projelerde ara
                callerInfo = await FindCallerInfoAsync(null);
            }

            if (!callerInfo.HasValue)
                return null;

            // The fields the records cannot supply are filled with "-". District and City stay "-"
            // when the best match came from a message row, because message rows carry no base city
            // or district.
            var info = callerInfo.Value;
            return new Subscriber
            {
                PhoneNumber = info.PhoneNumber ?? phoneNumber,
                Name = !string.IsNullOrWhiteSpace(info.FullName) && !IsPlaceholderName(info.FullName) ? info.FullName : "-",
                Surname = string.Empty,
                IdentityNo = !string.IsNullOrWhiteSpace(info.IdentityNo) && !IsPlaceholderName(info.IdentityNo) ? info.IdentityNo : "-",
                Address = "-",
                BirthDate = "-",
                BirthPlace = "-",
                District = info.District ?? "-",
                City = info.City ?? "-",
                MotherName = "-",
                FatherName = "-",
                FileName = "API / Attribute Bilgisi"
            };

            // This is a local function declared after the return statement. It captures
            // variations, normalized and projectMap from the enclosing method, and its scope
            // argument decides whether rows are limited to the given project ids.
            async System.Threading.Tasks.Task<(string PhoneNumber, string? FullName, string? IdentityNo, string? City, string? District)?> FindCallerInfoAsync(System.Collections.Generic.List<int>? scopeProjectIds)
            {
                // The database filter takes rows where the number appears on either side and some
                // name is present. Which side the name actually describes can only be decided in
                // memory, through DetermineNameOwnerPhone.
                IQueryable<CdrRecord> queryCdr = _context.GsmCalls.AsNoTracking()
                    .Where(x => (variations.Contains(x.OtherNumber) || variations.Contains(x.PhoneNumber)) && !string.IsNullOrEmpty(x.OtherFullName));
                IQueryable<MessageRecord> queryMr = _context.Messages.AsNoTracking()
                    .Where(x => (variations.Contains(x.OtherNumber) || variations.Contains(x.PhoneNumber)) && !string.IsNullOrEmpty(x.OtherFullName));

                // A null or empty scope leaves both queries unlimited by project.
                if (scopeProjectIds != null && scopeProjectIds.Any())
                {
                    queryCdr = queryCdr.Where(x => x.ProjectId != null && scopeProjectIds.Contains(x.ProjectId.Value));
                    queryMr = queryMr.Where(x => x.ProjectId != null && scopeProjectIds.Contains(x.ProjectId.Value));
                }

                var gsmCallsCdr = await queryCdr
                    .Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName, x.OtherIdentityNo, x.BaseCity, x.BaseDistrict })
                    .ToListAsync();

                // Message rows are projected into the same anonymous shape as CDR rows, with null
                // city and district, so the two lists can be concatenated.
                var mrList = await queryMr
                    .Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName, x.OtherIdentityNo, BaseCity = (string?)null, BaseDistrict = (string?)null })
                    .ToListAsync();

                // A row is kept only if its name is real and its name owner normalizes to the
                // looked-up number. This drops rows where the name belongs to the other party. The
                // survivors are ranked by whether they have a real identity number, then by name
                // length, and the first one is taken.
                var combinedResult = gsmCallsCdr
                    .Concat(mrList)
                    .Where(x => !IsPlaceholderName(x.OtherFullName)
                        && NormalizePhoneNumber(DetermineNameOwnerPhone(x.PhoneNumber, x.OtherNumber, x.ProjectId, projectMap)) == normalized)
                    .OrderByDescending(x => !IsPlaceholderName(x.OtherIdentityNo))
                    .ThenByDescending(x => (x.OtherFullName ?? "").Trim().Length)
                    .FirstOrDefault();

                if (combinedResult == null)
                    return null;

                // Kayıtta gerçek TC varsa koru
                string? identityNo = !IsPlaceholderName(combinedResult.OtherIdentityNo) ? combinedResult.OtherIdentityNo?.Trim() : null;

                // The number returned is the caller's phoneNumber, not the raw number stored in
                // the record, and the name is trimmed.
                return (phoneNumber, combinedResult.OtherFullName?.Trim(), identityNo, combinedResult.BaseCity, combinedResult.BaseDistrict);
            }
        }

        /// <summary>
        /// Abone listesindeki tüm numaraları (numara başına en eksiksiz isimle) dropdown için döndürür.
        /// İsmi olmayan abonelerin isimleri ResolveNamesForNumbersAsync ile tamamlanır.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<PhoneNumberItem>> GetAllSubscribersAsync(int? projectId = null)
        {
            // If no project is given, Subscriber rows from all projects feed the list.
            IQueryable<Subscriber> query = _context.Subscribers.AsNoTracking();
            if (projectId.HasValue)
            {
                query = query.Where(x => x.ProjectId == projectId.Value);
            }
            // Null columns become empty strings, so the name concatenations below never see null.
            var subscribers = await query
                .Where(x => !string.IsNullOrEmpty(x.PhoneNumber))
                .Select(x => new { PhoneNumber = x.PhoneNumber ?? "", Name = x.Name ?? "", Surname = x.Surname ?? "" })
                .ToListAsync();

            // Several rows with the same normalized number collapse into one. The row with a real
            // name wins first, then the one with the longer full name. The raw spelling of the
            // winning row becomes the number shown.
            var bestSubscribers = subscribers
                .GroupBy(x => NormalizePhoneNumber(x.PhoneNumber))
                .Select(g => g
                    .OrderByDescending(x => !IsPlaceholderName((x.Name + " " + x.Surname).Trim()))
                    .ThenByDescending(x => (x.Name + " " + x.Surname).Trim().Length)
                    .First())
                .ToList();

            // Only numbers whose best row still has a placeholder name are sent on for resolution,
            // and none are sent when every name is real.
            var unresolvedNumbers = bestSubscribers
                .Where(x => IsPlaceholderName((x.Name + " " + x.Surname).Trim()))
                .Select(x => x.PhoneNumber)
                .ToList();

            // A single project id becomes a one-item scope list. With no project the resolver
            // searches every project.
            var resolvedNames = unresolvedNumbers.Any()
                ? await ResolveNamesForNumbersAsync(unresolvedNumbers, projectId.HasValue ? new List<int> { projectId.Value } : null, null)
                : new Dictionary<string, string>();

            // The resolved name is looked up by normalized number, which is a key the resolver
            // writes for each number it resolves.
            return bestSubscribers.Select(s => {
                string formattedName = (s.Name + " " + s.Surname).Trim();
                string norm = NormalizePhoneNumber(s.PhoneNumber);
                // A placeholder name that no source could resolve stays as it is, so a value like
                // "NOT FOUND" can still appear in Name and in DisplayName.
                if (IsPlaceholderName(formattedName) && resolvedNames.TryGetValue(norm, out var resolvedName) && !IsPlaceholderName(resolvedName))
                {
                    formattedName = resolvedName;
                }

                // DisplayName takes the form "number : name", for example "5551234567 : Ali Veli".
                // When the name is empty it is only the number, and the whole list is sorted by
                // that text.
                return new PhoneNumberItem {
                    PhoneNumber = s.PhoneNumber, 
                    Name = formattedName,
                    DisplayName = !string.IsNullOrWhiteSpace(formattedName) ? (s.PhoneNumber + " : " + formattedName).Trim() : s.PhoneNumber
                };
            }).OrderBy(x => x.DisplayName).ToList();
        }

        /// <summary>
        /// CDR ve mesaj kayıtlarındaki tüm karşı numaraları isimleriyle birlikte döndürür.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<PhoneNumberItem>> GetAllContactNumbersAsync(int? projectId = null)
        {
            // uniqueNumbers holds normalized forms for deduplication. rawEntryList keeps the first
            // raw spelling seen for each of them, in insertion order.
            var uniqueNumbers = new System.Collections.Generic.HashSet<string>();
            var rawEntryList = new System.Collections.Generic.List<string>();

            // 1. CDR (GSM Calls) Üzerindeki Tüm Kayıt ve Numaralar
            IQueryable<CdrRecord> queryCdr = _context.GsmCalls.AsNoTracking();
            // The project filter uses equality on ProjectId, so rows with a null ProjectId drop
            // out when a project is given.
            if (projectId.HasValue)
            {
                queryCdr = queryCdr.Where(x => x.ProjectId == projectId.Value);
            }
            // Distinct runs in the database on raw OtherNumber values. The second deduplication,
            // by normalized form, happens in the loop below.
            var gsmNumbers = await queryCdr
                .Where(x => !string.IsNullOrEmpty(x.OtherNumber))
                .Select(x => x.OtherNumber)
                .Distinct()
                .ToListAsync();
            // Numbers that normalize to an empty string are skipped. For two spellings of the same
            // number, only the first one reaches the list.
            foreach (var num in gsmNumbers)
            {
                string norm = NormalizePhoneNumber(num);
                if (!string.IsNullOrEmpty(norm) && uniqueNumbers.Add(norm))
                {
                    rawEntryList.Add(num);
                }
            }

            // 2. MessageRecord Üzerindeki Tüm Kayıt ve Numaralar
            IQueryable<MessageRecord> queryMr = _context.Messages.AsNoTracking();
            // Message numbers are added after the CDR numbers. A number already seen in calls
            // keeps its CDR spelling.
            if (projectId.HasValue)
            {
                queryMr = queryMr.Where(x => x.ProjectId == projectId.Value);
            }
            var mrNumbers = await queryMr
                .Where(x => !string.IsNullOrEmpty(x.OtherNumber))
                .Select(x => x.OtherNumber)
                .Distinct()
                .ToListAsync();
            // Same deduplication as the CDR loop, sharing the uniqueNumbers set with it.
            foreach (var num in mrNumbers)
            {
                string norm = NormalizePhoneNumber(num);
                if (!string.IsNullOrEmpty(norm) && uniqueNumbers.Add(norm))
                {
                    rawEntryList.Add(num);
                }
            }

            // 3. Numaraların isimlerini ResolveNamesForNumbersAsync üzerinden çöz
            var resolvedNames = await ResolveNamesForNumbersAsync(rawEntryList, projectId != null ? new List<int> { projectId.Value } : null, null);

            // A name is looked up by normalized key first, then by raw number. A number with no
            // name gets an empty Name, and a DisplayName that is just the number.
            var result = new System.Collections.Generic.List<PhoneNumberItem>();
            foreach (var rawNum in rawEntryList)
            {
                string norm = NormalizePhoneNumber(rawNum);
                resolvedNames.TryGetValue(norm, out string? name);
                if (string.IsNullOrEmpty(name))
                {
                    resolvedNames.TryGetValue(rawNum, out name);
                }

                string phoneNumStr = string.IsNullOrWhiteSpace(name) ? rawNum : $"{rawNum} : {name}";

                result.Add(new PhoneNumberItem
                {
                    PhoneNumber = rawNum,
                    Name = name ?? "",
                    DisplayName = phoneNumStr
                });
            }

            // Unlike GetAllSubscribersAsync, this list is sorted by raw phone number rather than
            // by display text.
            return result.OrderBy(x => x.PhoneNumber).ToList();
        }

        /// <summary>
        /// Verilen abone numarası için tüm CDR ve Message tablolarındaki ilişkisi olan karşı numaraları listeler.
        /// 4'lü karşılıklı karşılaştırma sorgusunda birinci numara dropdown'unu doldurmak için kullanılır.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<PhoneNumberItem>> GetContactNumbersForSubscriberAsync(string subscriberNumber, string? projectName = null, bool hideIncompleteRecords = false)
        {
            // A blank subscriber number gives an empty list, not null.
            if (string.IsNullOrWhiteSpace(subscriberNumber))
                return new System.Collections.Generic.List<PhoneNumberItem>();

            string subscriberNorm = NormalizePhoneNumber(subscriberNumber);
            var variations = GetPhoneNumberVariations(subscriberNumber);

            System.Collections.Generic.List<int>? projectIds = null;
            // Every project with this exact name is included. If no project matches, projectIds is
            // an empty list rather than null.
            if (!string.IsNullOrEmpty(projectName))
            {
                projectIds = await _context.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // Abonenin kendi adı: karşı numaralara yanlışlıkla atanmasın diye
            IQueryable<Subscriber> subQuery = _context.Subscribers.AsNoTracking();
            // An empty project list does not limit the owner-name query, so the subscriber's own
            // name is then looked up across all projects.
            if (projectIds != null && projectIds.Any())
            {
                subQuery = subQuery.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
            }
            var ownerNames = await subQuery
                .Where(x => variations.Contains(x.PhoneNumber))
                .Select(x => ((x.Name ?? "") + " " + (x.Surname ?? "")).Trim())
                .ToListAsync();
            // The longest real name stored for the subscriber's own number is taken as its name.
            // It is used later to keep that name from being attached to a contact.
            string? subscriberName = ownerNames
                .Where(n => !IsPlaceholderName(n))
                .OrderByDescending(n => n.Length)
                .FirstOrDefault();

            // The project map is loaded once for the loop below.
            var projectMap = await GetAllProjectMapAsync();

            IQueryable<CdrRecord> queryCdr = _context.GsmCalls.AsNoTracking();
            // This checks only for null, not for emptiness. A project name that matches no project
            // therefore gives an empty id list, and no CDR or message rows are returned.
            if (projectIds != null)
            {
                queryCdr = queryCdr.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
            }
            // Rows are taken where the subscriber is on either side and the opposite side has a
            // number. Which side is the contact is worked out per row below.
            var cdrRows = await queryCdr
                .Where(x => (x.PhoneNumber != null && variations.Contains(x.PhoneNumber) && !string.IsNullOrEmpty(x.OtherNumber))
                         || (x.OtherNumber != null && variations.Contains(x.OtherNumber) && !string.IsNullOrEmpty(x.PhoneNumber)))
                .Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName })
                .ToListAsync();

            IQueryable<MessageRecord> queryMr = _context.Messages.AsNoTracking();
            // Same project scoping as the CDR query, including the empty-list case.
            if (projectIds != null)
            {
                queryMr = queryMr.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
            }
            var mrRows = await queryMr
                .Where(x => (x.PhoneNumber != null && variations.Contains(x.PhoneNumber) && !string.IsNullOrEmpty(x.OtherNumber))
                         || (x.OtherNumber != null && variations.Contains(x.OtherNumber) && !string.IsNullOrEmpty(x.PhoneNumber)))
                .Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName })
                .ToListAsync();

            // Both dictionaries are keyed by normalized contact number. contactNumbers keeps the
            // first raw spelling, and directNames keeps the longest name read directly from the
            // rows.
            var contactNumbers = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            var directNames = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            foreach (var row in cdrRows.Concat(mrRows))
            {
                string? contact = null;
                // When the subscriber number is on the PhoneNumber side, the contact is
                // OtherNumber. Otherwise the contact is PhoneNumber.
                if (variations.Contains(row.PhoneNumber))
                {
                    contact = row.OtherNumber;
                }
                else if (variations.Contains(row.OtherNumber))
                {
                    contact = row.PhoneNumber;
                }

                if (string.IsNullOrWhiteSpace(contact))
                    continue;

                string contactNorm = NormalizePhoneNumber(contact);
                // The subscriber itself is never listed as its own contact, even when a row has
                // the same number on both sides in different formats.
                if (string.IsNullOrEmpty(contactNorm) || contactNorm == subscriberNorm)
                    continue;

                if (!contactNumbers.ContainsKey(contactNorm))
                {
                    contactNumbers[contactNorm] = contact.Trim();
                }

                // Kayıttaki isim bu karşı numaraya aitse doğrudan aday olarak sakla
                if (NormalizePhoneNumber(DetermineNameOwnerPhone(row.PhoneNumber, row.OtherNumber, row.ProjectId, projectMap)) == contactNorm
                    && !string.IsNullOrWhiteSpace(row.OtherFullName))
                {
                    string candidateName = row.OtherFullName.Trim();
                    if (IsPlaceholderName(candidateName))
                        continue;
                    if (subscriberName != null && string.Equals(candidateName, subscriberName, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Among several accepted names for a contact, the longest one is kept.
                    if (!directNames.TryGetValue(contactNorm, out var existingName) || candidateName.Length > existingName.Length)
                    {
                        directNames[contactNorm] = candidateName;
                    }
                }
            }

            // Resolution runs over the raw contact spellings with the subscriber's name as
            // ownerName, so that name is not assigned to a contact from call records.
            var finalResolvedNames = await ResolveNamesForNumbersAsync(
                contactNumbers.Values,
                projectIds,
                subscriberName
            );

            var result = new System.Collections.Generic.List<PhoneNumberItem>();
            foreach (var pair in contactNumbers)
            {
                string normKey = pair.Key;
                string num = pair.Value;
                string? name = null;
                // The order of preference is a resolved name by normalized key, then by raw key,
                // then the name read directly from the rows. The resolver prefers Subscriber rows,
                // so those names win over row names.
                if (finalResolvedNames.TryGetValue(normKey, out var byNorm) && !IsPlaceholderName(byNorm))
                {
                    name = byNorm;
                }
                else if (finalResolvedNames.TryGetValue(num, out var byRaw) && !IsPlaceholderName(byRaw))
                {
                    name = byRaw;
                }
                else if (directNames.TryGetValue(normKey, out var directName) && !IsPlaceholderName(directName))
                {
                    name = directName;
                }

                result.Add(new PhoneNumberItem
                {
                    PhoneNumber = num,
                    Name = name ?? "",
                    DisplayName = !string.IsNullOrWhiteSpace(name) ? (num + " : " + name) : num
                });
            }

            IEnumerable<PhoneNumberItem> items = result;
            // When hideIncompleteRecords is set, contacts that IsIncompleteContact rejects are
            // dropped before sorting.
            if (hideIncompleteRecords)
            {
                items = items.Where(x => !IsIncompleteContact(x.PhoneNumber, x.DisplayName));
            }

            return items.OrderBy(x => x.PhoneNumber).ToList();
        }

        /// <summary>
        /// Verilen telefon numaralarının veritabanındaki eşleşen isimlerini toplu olarak getirir.
        /// Önce Subscriber kayıtları, sonra CDR/MR kayıtlarındaki isimler kullanılır;
        /// ownerName ile aynı olan isimler karşı numaralara atanmaz.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, string>> ResolveNamesForNumbersAsync(System.Collections.Generic.IEnumerable<string> phoneNumbers, System.Collections.Generic.List<int>? projectIds = null, string ownerName = null)
        {
            // Keys are compared ignoring case. The result holds both normalized and raw numbers as
            // keys, which lets callers look up either form.
            var result = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            // Input numbers are trimmed and deduplicated, and blank ones are skipped. An input
            // with no usable number returns an empty dictionary without querying.
            var validPhones = phoneNumbers.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).Distinct().ToList();
            if (!validPhones.Any())
                return result;

            // Each normalized number maps to the raw input spellings that produce it. Step 3 uses
            // this to write a found name under every raw spelling as well.
            var variantsByNumber = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<string>>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var phone in validPhones)
            {
                string norm = NormalizePhoneNumber(phone);
                if (string.IsNullOrEmpty(norm)) continue;
                if (!variantsByNumber.TryGetValue(norm, out var rawList))
                {
                    rawList = new System.Collections.Generic.List<string>();
                    variantsByNumber[norm] = rawList;
                }
                rawList.Add(phone);
            }

            var normalizedNumbers = variantsByNumber.Keys.ToList();
            var normalizedSet = normalizedNumbers.ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // Variations of all inputs form the first query list. Later steps rebuild their own
            // lists from the numbers still unresolved.
            var allVariations = validPhones.SelectMany(GetPhoneNumberVariations).Distinct().ToList();

            // 1. Subscriber tablolarını tara (verilen projelerde)
            IQueryable<Subscriber> subQuery = _context.Subscribers.AsNoTracking();
            // A null or empty project list means step 1 already covers every Subscriber row.
            if (projectIds != null && projectIds.Any())
            {
                subQuery = subQuery.Where(x => x.ProjectId != null && projectIds.Contains(x.ProjectId.Value));
            }

            // Variations are queried in chunks of 500, so each Contains becomes a bounded IN list.
            // For 1,200 variations the chunks are 500, 500 and 200.
            for (int offset = 0; offset < allVariations.Count; offset += 500)
            {
                var chunk = allVariations.Skip(offset).Take(500).ToList();
                var subscribers = await subQuery
                    .Where(x => x.PhoneNumber != null && chunk.Contains(x.PhoneNumber))
                    .Select(x => new { x.PhoneNumber, x.Name, x.Surname })
                    .ToListAsync();

                foreach (var sub in subscribers)
                {
                    // A placeholder full name never enters the result. Step 3 then gets a chance
                    // to find a real name for that number.
                    string fullName = (sub.Name + " " + sub.Surname).Trim();
                    if (IsPlaceholderName(fullName)) continue;

                    string norm = NormalizePhoneNumber(sub.PhoneNumber);
                    // The name is stored under the normalized number, and also under the stored
                    // raw number when that exactly matches an input. For each key the longest name
                    // seen is kept.
                    if (!string.IsNullOrEmpty(norm) && normalizedSet.Contains(norm))
                    {
                        if (!result.TryGetValue(norm, out var existing) || fullName.Length > existing.Length)
                            result[norm] = fullName;
                    }
                    if (!string.IsNullOrEmpty(sub.PhoneNumber) && validPhones.Contains(sub.PhoneNumber))
                    {
                        if (!result.TryGetValue(sub.PhoneNumber, out var existingRaw) || fullName.Length > existingRaw.Length)
                            result[sub.PhoneNumber] = fullName;
                    }
                }
            }

            // 2. Bulunamayanlar için tüm projelerdeki Subscriber kayıtlarını tara
            var candidateNumbers = normalizedNumbers.Where(n => !result.ContainsKey(n)).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // Step 2 runs only for numbers with no name under their normalized key. It repeats
            // step 1 without the project filter.
            if (candidateNumbers.Any())
            {
                var unresolvedVariations = candidateNumbers.SelectMany(GetPhoneNumberVariations).Distinct().ToList();
                for (int offset = 0; offset < unresolvedVariations.Count; offset += 500)
                {
                    var chunk = unresolvedVariations.Skip(offset).Take(500).ToList();
                    var subscribers = await _context.Subscribers
                        .AsNoTracking()
                        .Where(x => x.PhoneNumber != null && chunk.Contains(x.PhoneNumber))
                        .Select(x => new { x.PhoneNumber, x.Name, x.Surname })
                        .ToListAsync();

                    foreach (var sub in subscribers)
                    {
                        string fullName = (sub.Name + " " + sub.Surname).Trim();
                        if (IsPlaceholderName(fullName)) continue;

                        string norm = NormalizePhoneNumber(sub.PhoneNumber);
                        if (!string.IsNullOrEmpty(norm) && candidateNumbers.Contains(norm))
                        {
                            if (!result.TryGetValue(norm, out var existing) || fullName.Length > existing.Length)
                                result[norm] = fullName;
                        }
                        if (!string.IsNullOrEmpty(sub.PhoneNumber) && validPhones.Contains(sub.PhoneNumber))
                        {
                            if (!result.TryGetValue(sub.PhoneNumber, out var existingRaw) || fullName.Length > existingRaw.Length)
                                result[sub.PhoneNumber] = fullName;
                        }
                    }
                }
            }

            // 3. Hâlâ bulunamayanlar için CDR/MR kayıtlarındaki isimlere bak
            candidateNumbers = normalizedNumbers.Where(n => !result.ContainsKey(n)).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
            // The project map is loaded only if some number still has no name after both
            // Subscriber passes.
            System.Collections.Generic.Dictionary<int, (string QueriedNumber, string BaseFileType)> projectMap;
            if (candidateNumbers.Any())
            {
                projectMap = await GetAllProjectMapAsync();
                // The call-record pass runs first in the given projects. ApplyNamesAsync reads
                // candidateNumbers each time it runs, so the rebuilt set decides which numbers the
                // unscoped second pass looks for.
                await ApplyNamesAsync(projectIds);

                candidateNumbers = normalizedNumbers.Where(n => !result.ContainsKey(n)).ToHashSet(System.StringComparer.OrdinalIgnoreCase);
                if (candidateNumbers.Any() && projectIds != null && projectIds.Any())
                {
                    // The pass over all projects runs only when a non-empty project list left some
                    // numbers unresolved.
                    await ApplyNamesAsync(null);
                }
            }

            return result;

            // This local function writes into the enclosing result. It uses candidateNumbers,
            // projectMap, variantsByNumber and ownerName from the method, so it can only be called
            // after projectMap has been loaded.
            async System.Threading.Tasks.Task ApplyNamesAsync(System.Collections.Generic.List<int>? scopeProjectIds)
            {
                var candidateVariations = candidateNumbers.SelectMany(GetPhoneNumberVariations).Distinct().ToList();
                for (int offset = 0; offset < candidateVariations.Count; offset += 500)
                {
                    var chunk = candidateVariations.Skip(offset).Take(500).ToList();

                    // Rows with the number on either side are fetched. Whether the name belongs to
                    // the candidate is decided per row with DetermineNameOwnerPhone.
                    IQueryable<CdrRecord> gsmCallsQuery = _context.GsmCalls
                        .AsNoTracking()
                        .Where(x => (chunk.Contains(x.PhoneNumber) || chunk.Contains(x.OtherNumber)) && !string.IsNullOrEmpty(x.OtherFullName));

                    IQueryable<MessageRecord> messagesQuery = _context.Messages
                        .AsNoTracking()
                        .Where(x => (chunk.Contains(x.PhoneNumber) || chunk.Contains(x.OtherNumber)) && !string.IsNullOrEmpty(x.OtherFullName));

                    if (scopeProjectIds != null && scopeProjectIds.Any())
                    {
                        gsmCallsQuery = gsmCallsQuery.Where(x => x.ProjectId != null && scopeProjectIds.Contains(x.ProjectId.Value));
                        messagesQuery = messagesQuery.Where(x => x.ProjectId != null && scopeProjectIds.Contains(x.ProjectId.Value));
                    }

                    // Distinct on the four projected columns removes repeated call rows before the
                    // loop.
                    var gsmCallsList = await gsmCallsQuery.Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName }).Distinct().ToListAsync();
                    var mrList = await messagesQuery.Select(x => new { x.ProjectId, x.PhoneNumber, x.OtherNumber, x.OtherFullName }).Distinct().ToListAsync();

                    foreach (var match in gsmCallsList.Concat(mrList))
                    {
                        string? finalChosenName = match.OtherFullName?.Trim();
                        if (string.IsNullOrWhiteSpace(finalChosenName) || IsPlaceholderName(finalChosenName))
                            continue;

                        // Abonenin kendi adı karşı numaralara atanmaz
                        if (ownerName != null && string.Equals(finalChosenName, ownerName, StringComparison.OrdinalIgnoreCase))
                            continue;

                        string nameOwner = NormalizePhoneNumber(DetermineNameOwnerPhone(match.PhoneNumber, match.OtherNumber, match.ProjectId, projectMap));
                        // A name is accepted only if its owner, after normalization, is one of the
                        // numbers still unresolved.
                        if (string.IsNullOrEmpty(nameOwner) || !candidateNumbers.Contains(nameOwner))
                            continue;

                        // A longer name replaces a shorter one for the same owner. On each
                        // replacement the name is also copied to every raw spelling of that number
                        // from the input.
                        if (!result.TryGetValue(nameOwner, out var existing) || finalChosenName.Length > existing.Length)
                        {
                            result[nameOwner] = finalChosenName;
                            if (variantsByNumber.TryGetValue(nameOwner, out var rawVariants))
                            {
                                foreach (var raw in rawVariants)
                                {
                                    result[raw] = finalChosenName;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Karşı numara kaydı eksik/geçersiz mi? (numara boş, özel önekli, çok kısa ya da isimsiz)
        /// </summary>
        private bool IsIncompleteContact(string phoneNumber, string displayName)
        {
            // A blank number is always treated as incomplete.
            if (string.IsNullOrWhiteSpace(phoneNumber))
                return true;

            // Only digits are checked, so formatting such as spaces, dashes or a leading plus sign
            // does not affect the tests.
            string digits = new string(phoneNumber.Where(char.IsDigit).ToArray());
            // A number whose digits start with any of the four prefixes from StringTable counts as
            // incomplete.
            if (digits.StartsWith(StringTable.lpz()) || digits.StartsWith(StringTable.lqa()) || digits.StartsWith(StringTable.lqb()) || digits.StartsWith(StringTable.lqc()))
                return true;

            // Fewer than five digits counts as incomplete. For example "12-34" gives the digits
            // "1234".
            if (digits.Length < 5)
                return true;

            // The display text counts as incomplete if it contains any of three strings from
            // StringTable, compared in lower case. It also does if it is exactly the number, which
            // happens when the caller built it with no name.
            string lowered = displayName.ToLower();
            if (lowered.Contains(StringTable.lqd()) || lowered.Contains(StringTable.lqe()) || lowered.Contains(StringTable.lqf()) || displayName == phoneNumber)
                return true;

            return false;
        }
    }
}
