/*
 * Looks up stored call records (dbContext.GsmCalls) for given phone numbers, optionally limited to
 * a set of projects. GetLocationsAtTimeAsync returns the base-station location of one number's
 * calls whose date text begins with a given date, ordered by parsed time.
 * FindCrossReferenceMatchesAsync lists the other parties of a discoverer number's calls whose
 * recorded name contains every word of a subscriber's full name. Both methods expand phone numbers
 * with GetNumberVariations and apply the same null-versus-empty project filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace GartaTro.UI.Services.Analysis
{
    public partial class CollectiveAnalysisService
    {
        private async Task<List<LocationAtTime>> GetLocationsAtTimeAsync(List<int> projectIds, string searchNumber, string searchName, DateTime date)
        {
            // The date is rendered as six prefix strings, and a record matches if its CallDate
            // text starts with any one of them, so each format decides how much of the stored
            // timestamp must agree.
            string text = date.ToString(StringTable.CachedString625());
            string text2 = date.ToString(StringTable.CachedString496());
            string text3 = date.ToString(StringTable.CachedDateFormat3());
            string text4 = date.ToString(StringTable.CachedDateFormat4());
            string text5 = date.ToString(StringTable.CachedDateFormat5());
            string text6 = date.ToString(StringTable.CachedDateFormat6());
            // A record's PhoneNumber must equal one of these variations exactly; the Contains call
            // becomes a set-membership test in the query.
            List<string> list = GetNumberVariations(searchNumber);
            IQueryable<CdrRecord> queryable = dbContext.GsmCalls.AsQueryable();
            // A null project list means no project filter: every project is searched. An empty one
            // matches no records.
            if (projectIds != null)
            {
                queryable = from c in queryable
                            where c.ProjectId != null && projectIds.Contains(c.ProjectId.Value)
                            select c;
            }
            // Records with a null PhoneNumber or CallDate are excluded here, so ParseCallDate
            // later receives only non-null dates.
            queryable = from c in queryable
                        where c.PhoneNumber != null && list.Contains(c.PhoneNumber) && c.CallDate != null && (c.CallDate.StartsWith(text) || c.CallDate.StartsWith(text2) || c.CallDate.StartsWith(text3) || c.CallDate.StartsWith(text4) || c.CallDate.StartsWith(text5) || c.CallDate.StartsWith(text6))
                        select c;
            // Filtering and projection run in the database. Parsing and ordering run in memory
            // after ToListAsync, because ParseCallDate cannot be translated to SQL. Results are
            // sorted by the parsed DateTime, not by the CallDate string.
            return (from k in (await queryable.Select((CdrRecord c) => new
            {
                c.CallDate,
                c.BaseNumber,
                c.BaseCity,
                c.BaseDistrict,
                c.BaseAddress
            }).ToListAsync()).Select(c => new LocationAtTime
            {
                PhoneNumber = searchNumber,
                FullName = searchName,
                DateTime = ParseCallDate(c.CallDate),
                BaseStation = c.BaseNumber,
                City = c.BaseCity,
                District = c.BaseDistrict,
                Address = c.BaseAddress
            })
                    orderby k.DateTime
                    select k).ToList();
        }

        /// <summary>
        /// Reads a stored call date; an unreadable date gives DateTime.MinValue so it sorts first.
        /// </summary>
        private static DateTime ParseCallDate(string? callDate)
        {
            return ProjectDateHelper.TryParseDateTime(callDate, out var date) ? date : DateTime.MinValue;
        }
        /// <summary>
        /// Returns an empty list when the subscriber has no name or no name words; otherwise one
        /// match per distinct number-and-name pair that passes the word test.
        /// </summary>
        private async Task<List<CrossReferenceContactMatch>> FindCrossReferenceMatchesAsync(List<int> projectIds, SubscriberDetailReport subscriber, string discovererNumber)
        {
            List<CrossReferenceContactMatch> matches = new List<CrossReferenceContactMatch>();
            // Without a name there are no words to match, so the database is not queried.
            if (string.IsNullOrEmpty(subscriber.FullName))
            {
                return matches;
            }
            IQueryable<CdrRecord> queryable = dbContext.GsmCalls.AsQueryable();
            // Same project rule as GetLocationsAtTimeAsync: null searches all projects, empty
            // matches nothing.
            if (projectIds != null)
            {
                queryable = queryable.Where((CdrRecord c) => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }
            List<string> list = GetNumberVariations(discovererNumber);
            // Other parties whose number is a variation of the subscriber's own number are
            // skipped, so only numbers other than the known one are reported.
            List<string> knownNumbers = GetNumberVariations(subscriber.PhoneNumber);
            // Distinct applies to the number and name together: one number stored under two
            // different name spellings yields two rows and can produce two matches.
            var list2 = await queryable.Where((CdrRecord c) => c.PhoneNumber != null && list.Contains(c.PhoneNumber) && c.OtherNumber != null && !knownNumbers.Contains(c.OtherNumber) && c.OtherFullName != null).Select((CdrRecord c) => new
                                                                      {
                                                                          c.OtherNumber,
                                                                          c.OtherFullName
                                                                      }).Distinct()
                                                                      .ToListAsync();
            // Only spaces separate words, and repeated spaces give no empty words; for example
            // "Ali  Veli" gives ["Ali", "Veli"].
            string[] fullNameTokens = subscriber.FullName.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A name made only of spaces passes the earlier check but leaves no words, so the list
            // returned is still empty.
            if (!fullNameTokens.Any())
            {
                return matches;
            }
            foreach (var item in list2)
            {
                // Each word must appear somewhere in OtherFullName, ignoring case and order: words
                // "Ali" and "Veli" match "VELI ALI KAYA" but not "Ali Kaya". Matching is by
                // substring, so "Ali" also matches inside "Alican".
                bool all = true;
                string[] array = fullNameTokens;
                foreach (string value in array)
                {
                    if (!item.OtherFullName.Contains(value, StringComparison.OrdinalIgnoreCase))
                    {
                        all = false;
                        break;
                    }
                }
                if (all)
                {
                    // DiscovererName is set to an empty string here.
                    matches.Add(new CrossReferenceContactMatch
                    {
                        TargetPersonName = subscriber.FullName,
                        KnownNumber = subscriber.PhoneNumber,
                        DiscovererNumber = discovererNumber,
                        DiscovererName = string.Empty,
                        FoundNumber = item.OtherNumber,
                        FoundAsName = item.OtherFullName
                    });
                }
            }
            return matches;
        }
    }

}
