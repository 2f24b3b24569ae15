/*
 * Gathers the calls and messages sent from one phone number to another across five record tables
 * and returns them as one date-ordered list of MutualContactRecord. It expands both numbers into
 * format variations, queries each table for that direction only, and optionally narrows the rows
 * by project in the database. Dates are text here, so date and time-of-day filtering runs in
 * memory after loading, through the matcher's ParseDate. A second method counts GSM calls per
 * number pair. The class keeps only the injected context and matcher, so no state carries over
 * between calls.
 */
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GartaTro.UI.Services.ContactAnalysis
{
    /// <summary>
    /// Consolidated contact queries across all record types
    /// </summary>
    public class ContactRecordQueryService
    {
        private readonly HtsDbContext _context;
        /// <summary>
        /// Supplies ParseDate, which every date check and the final sort use. The checks below
        /// treat a DateTime.MinValue result as a date that could not be parsed.
        /// </summary>
        private readonly ContactRecordMatcherService _matcherService;

        public ContactRecordQueryService(HtsDbContext context, ContactRecordMatcherService matcherService)
        {
            _context = context;
            _matcherService = matcherService;
        }

        /// <summary>
        /// Gets all records between two numbers from all tables
        /// </summary>
        public async Task<List<MutualContactRecord>> GetContactRecordsBetweenAsync(
            string fromNumber,
            string toNumber,
            List<int> projectIds,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? startTime = null,
            string? endTime = null)
        {
            var results = new List<MutualContactRecord>();

            // Any stored form of either number then matches through the Contains checks. Only rows
            // whose PhoneNumber is a from variation and whose OtherNumber is a to variation are
            // returned, so contact in the reverse direction needs a second call with the arguments
            // swapped.
            var fromNumbers = GetPhoneNumberVariations(fromNumber);
            var toNumbers = GetPhoneNumberVariations(toNumber);

            // GSM Calls
            var gsmQuery = _context.GsmCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && fromNumbers.Contains(c.PhoneNumber) && 
                           c.OtherNumber != null && toNumbers.Contains(c.OtherNumber));
            // A null project list means no project filter, and an empty one matches no records;
            // records with a null ProjectId are excluded only when a filter is given.
            if (projectIds != null) gsmQuery = gsmQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            
            // This orders by the raw date text in the database. The merged list is sorted again by
            // parsed date before it is returned, so this order does not reach the caller.
            var gsmRecords = await gsmQuery.OrderBy(c => c.CallDate)
                .Select(c => new MutualContactRecord
                {
                    RecordType = "GSM",
                    Date = c.CallDate ?? string.Empty,
                    Duration = c.Duration ?? string.Empty,
                    Type = c.Type ?? string.Empty,
                    IMEI = c.IMEI,
                    BaseNumber = c.BaseNumber,
                    FileName = c.FileName,
                    ExcelRowNumber = c.ExcelRowNumber,
                    OtherFullName = c.OtherFullName,
                    OtherIdentityNo = c.OtherIdentityNo,
                    ProjectId = c.ProjectId
                })
                .ToListAsync();

            // The filter runs only when at least one bound is given. With no bounds, records with
            // unparsable or empty dates are kept. With any bound, those records are dropped.
            if (startDate.HasValue || endDate.HasValue || !string.IsNullOrEmpty(startTime) || !string.IsNullOrEmpty(endTime))
            {
                gsmRecords = gsmRecords.Where(r => {
                    var date = _matcherService.ParseDate(r.Date);
                    if (date == DateTime.MinValue) return false;
                    // Only calendar dates are compared, so any time part of startDate or endDate
                    // is ignored. For example, a call at 23:59 on the end day is still kept when
                    // endDate carries a 10:00 time.
                    if (startDate.HasValue && date.Date < startDate.Value.Date) return false;
                    if (endDate.HasValue && date.Date > endDate.Value.Date) return false;
                    
                    // A time string that fails TimeSpan.TryParse is ignored rather than rejecting
                    // records, so "25:00" leaves that bound open.
                    // Time-of-day bounds form one window, which spans midnight when the start is later:
                    // startTime 22:00 with endTime 02:00 keeps 23:30 and 01:00.
                    return DateHelper.IsTimeInRange(date.TimeOfDay,
                        TimeSpan.TryParse(startTime, out var parsedStartTime) ? parsedStartTime : null,
                        TimeSpan.TryParse(endTime, out var parsedEndTime) ? parsedEndTime : null);
                }).ToList();
            }

            // GSM records go in first. The final stable sort keeps this insertion order for
            // records whose parsed dates are equal.
            results.AddRange(gsmRecords);

            // Messages
            var msgQuery = _context.Messages.AsNoTracking()
                .Where(m => m.PhoneNumber != null && fromNumbers.Contains(m.PhoneNumber) && 
                           m.OtherNumber != null && toNumbers.Contains(m.OtherNumber));
            // This applies the same project rule as the GSM query: a null list means no filter, an
            // empty list matches nothing, and rows with a null ProjectId are excluded once a
            // filter is given.
            if (projectIds != null) msgQuery = msgQuery.Where(m => m.ProjectId != null && projectIds.Contains(m.ProjectId.Value));
            
            // Message records leave IMEI and BaseNumber null. They are the only records that fill
            // MessageSize and MessageContentType.
            var msgRecords = await msgQuery.OrderBy(m => m.MessageDate)
                .Select(m => new MutualContactRecord
                {
                    RecordType = "MESSAGE",
                    Date = m.MessageDate ?? string.Empty,
                    Duration = m.Duration ?? string.Empty,
                    Type = m.Type ?? string.Empty,
                    IMEI = null,
                    BaseNumber = null,
                    FileName = m.FileName,
                    ExcelRowNumber = m.ExcelRowNumber,
                    OtherFullName = m.OtherFullName,
                    OtherIdentityNo = m.OtherIdentityNo,
                    MessageSize = m.MessageSize,
                    MessageContentType = m.MessageContentType,
                    ProjectId = m.ProjectId
                })
                .ToListAsync();

            // This is the same in-memory date and time filter as the GSM block, applied to
            // messages.
            if (startDate.HasValue || endDate.HasValue || !string.IsNullOrEmpty(startTime) || !string.IsNullOrEmpty(endTime))
            {
                msgRecords = msgRecords.Where(r => {
                    var date = _matcherService.ParseDate(r.Date);
                    if (date == DateTime.MinValue) return false;
                    if (startDate.HasValue && date.Date < startDate.Value.Date) return false;
                    if (endDate.HasValue && date.Date > endDate.Value.Date) return false;
                    
                    return DateHelper.IsTimeInRange(date.TimeOfDay,
                        TimeSpan.TryParse(startTime, out var parsedStartTime) ? parsedStartTime : null,
                        TimeSpan.TryParse(endTime, out var parsedEndTime) ? parsedEndTime : null);
                }).ToList();
            }

            results.AddRange(msgRecords);

            // Landline, International, and Sth queries
            var landlineQuery = _context.LandlineCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && fromNumbers.Contains(c.PhoneNumber) && 
                           c.OtherNumber != null && toNumbers.Contains(c.OtherNumber));
            // International calls are matched on the same PhoneNumber and OtherNumber direction as
            // the other tables.
            var intlQuery = _context.InternationalCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && fromNumbers.Contains(c.PhoneNumber) && 
                           c.OtherNumber != null && toNumbers.Contains(c.OtherNumber));
            var sthQuery = _context.SthCalls.AsNoTracking()
                .Where(c => c.PhoneNumber != null && fromNumbers.Contains(c.PhoneNumber) && 
                           c.OtherNumber != null && toNumbers.Contains(c.OtherNumber));

            // All three tables share one project filter so that their results stay consistent with
            // the GSM and message queries.
            if (projectIds != null) 
            {
                landlineQuery = landlineQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                intlQuery = intlQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
                sthQuery = sthQuery.Where(c => c.ProjectId != null && projectIds.Contains(c.ProjectId.Value));
            }

            // Landline, international and Sth rows are all labelled "GSM", so RecordType alone
            // does not tell them apart from mobile calls. A missing Type becomes "Normal" rather
            // than the empty string used for GSM and messages. IMEI and BaseNumber keep their
            // defaults.
            var landline = await landlineQuery
                .Select(c => new MutualContactRecord
                {
                    RecordType = "GSM",
                    Date = c.CallDate ?? string.Empty,
                    Duration = c.Duration ?? string.Empty,
                    Type = c.Type ?? "Normal",
                    FileName = c.FileName,
                    ExcelRowNumber = c.ExcelRowNumber,
                    OtherFullName = c.OtherFullName,
                    OtherIdentityNo = c.OtherIdentityNo,
                    ProjectId = c.ProjectId
                }).ToListAsync();

            var international = await intlQuery
                .Select(c => new MutualContactRecord
                {
                    RecordType = "GSM",
                    Date = c.CallDate ?? string.Empty,
                    Duration = c.Duration ?? string.Empty,
                    Type = c.Type ?? "Normal",
                    FileName = c.FileName,
                    ExcelRowNumber = c.ExcelRowNumber,
                    OtherFullName = c.OtherFullName,
                    OtherIdentityNo = c.OtherIdentityNo,
                    ProjectId = c.ProjectId
                }).ToListAsync();

            var sth = await sthQuery
                .Select(c => new MutualContactRecord
                {
                    RecordType = "GSM",
                    Date = c.CallDate ?? string.Empty,
                    Duration = c.Duration ?? string.Empty,
                    Type = c.Type ?? "Normal",
                    FileName = c.FileName,
                    ExcelRowNumber = c.ExcelRowNumber,
                    OtherFullName = c.OtherFullName,
                    OtherIdentityNo = c.OtherIdentityNo,
                    ProjectId = c.ProjectId
                }).ToListAsync();

            // The three lists are merged so the date and time filter runs once for all of them.
            // They need no database ordering because of the final sort.
            var allSpecificCalls = landline.Concat(international).Concat(sth).ToList();
            if (startDate.HasValue || endDate.HasValue || !string.IsNullOrEmpty(startTime) || !string.IsNullOrEmpty(endTime))
            {
                allSpecificCalls = allSpecificCalls.Where(r => {
                    var date = _matcherService.ParseDate(r.Date);
                    // Unparsable dates are dropped here as in the other blocks, but only while a
                    // bound is active.
                    if (date == DateTime.MinValue) return false;
                    if (startDate.HasValue && date.Date < startDate.Value.Date) return false;
                    if (endDate.HasValue && date.Date > endDate.Value.Date) return false;
                    
                    return DateHelper.IsTimeInRange(date.TimeOfDay,
                        TimeSpan.TryParse(startTime, out var parsedStartTime) ? parsedStartTime : null,
                        TimeSpan.TryParse(endTime, out var parsedEndTime) ? parsedEndTime : null);
                }).ToList();
            }

            results.AddRange(allSpecificCalls);

            // Records with unparsable dates parse to DateTime.MinValue, so they sort ahead of
            // every dated record when no filter removed them. For example, with no bounds, an
            // empty-date message comes before a GSM call made earlier that day.
            return results.OrderBy(r => _matcherService.ParseDate(r.Date)).ToList();
        }

        /// <summary>
        /// This delegates to the shared helper, so variation rules stay the same across services.
        /// </summary>
        private static List<string> GetPhoneNumberVariations(string number) => GartaTro.UI.Helpers.PhoneNumberHelper.GetPhoneNumberVariations(number);

        /// <summary>
        /// Finds subscriber pairs with communications between them
        /// </summary>
        public async Task<List<SubscriberPair>> GetSubscriberPairsWithContactsAsync(int? projectId)
        {
            // Here a null projectId means all projects. A given value uses an equality test, so
            // rows with a null ProjectId never match it, unlike the list form above.
            var query = _context.GsmCalls.AsNoTracking().AsQueryable();
            if (projectId.HasValue)
            {
                query = query.Where(c => c.ProjectId == projectId.Value);
            }

            // The grouping runs in the database on the ordered pair of PhoneNumber and
            // OtherNumber. A→B and B→A come out as separate pairs with separate counts. Rows with
            // null numbers are not excluded, so they form their own groups.
            var pairs = await query
                .GroupBy(c => new { Phone1 = c.PhoneNumber, Phone2 = c.OtherNumber })
                .Where(g => g.Count() > 0)
                .Select(g => new SubscriberPair
                {
                    PhoneNumber1 = g.Key.Phone1,
                    PhoneNumber2 = g.Key.Phone2,
                    ContactCount = g.Count()
                })
                .ToListAsync();

            return pairs;
        }
    }
}
