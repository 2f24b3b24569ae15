using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GartaTro.UI.Models;
using GartaTro.UI.Models.ContactAnalysis;
using GartaTro.UI.Services.ContactAnalysis;
using Microsoft.EntityFrameworkCore;

namespace GartaTro.UI.Services
{
    /// <summary>
    /// Thin facade over the query, matcher and lookup services; only the database context is used
    /// directly, to resolve a project name into its IDs.
    /// </summary>
    public class MutualContactAnalysisService
    {
        private readonly HtsDbContext _context;
        private readonly ContactRecordQueryService _queryService;
        private readonly ContactRecordMatcherService _matcherService;
        private readonly SubscriberLookupService _lookupService;

        public MutualContactAnalysisService(
            HtsDbContext context, 
            ContactRecordQueryService queryService,
            ContactRecordMatcherService matcherService,
            SubscriberLookupService lookupService)
        {
            _context = context;
            _queryService = queryService;
            _matcherService = matcherService;
            _lookupService = lookupService;
        }

        /// <summary>
        /// Gets the mutual contacts between two phone numbers
        /// </summary>
        public async Task<MutualContactResult> GetMutualContactsAsync(
            string phoneNumber1, 
            string phoneNumber2, 
            string? projectName = null,
            DateTime? startDate = null,
            DateTime? endDate = null,
            string? startTime = null,
            string? endTime = null,
            IProgress<(int percentage, string message, string stepDetail)>? progress = null)
        {
            var result = new MutualContactResult
            {
                PhoneNumber1 = phoneNumber1,
                PhoneNumber2 = phoneNumber2
            };

            // Progress goes 15, 45, 70, 90 and 100 percent, one report before each stage.
            progress?.Report((15, "¡Iniciando simulación...", $"{phoneNumber1} | {phoneNumber2} comparando"));

            // Get project IDs if project name is provided
            List<int>? projectIds = null;
            // A null or empty project name leaves the ID list null, which the calls below treat
            // as no project filter. A name that matches no project leaves it empty, so the record
            // queries match nothing.
            if (!string.IsNullOrEmpty(projectName))
            {
                // Several projects can share a name, so every matching ID is kept rather than the
                // first.
                projectIds = await _context.Projects
                    .AsNoTracking()
                    .Where(p => p.ProjectName == projectName)
                    .Select(p => p.Id)
                    .ToListAsync();
            }

            // Get subscriber information
            result.Subscriber1 = await _lookupService.GetSubscriberInfoAsync(phoneNumber1, projectIds?.Any() == true ? projectIds : null);
            // An empty project list is passed as null here, while the call-record fallback and the
            // record queries receive the list itself.
            result.Subscriber2 = await _lookupService.GetSubscriberInfoAsync(phoneNumber2, projectIds?.Any() == true ? projectIds : null);
            
            // If no information is found, try to extract it from the call records
            if (result.Subscriber2 == null)
            {
                // Only the second subscriber gets this fallback; if the first is not found,
                // Subscriber1 stays null.
                result.Subscriber2 = await _lookupService.GetSubscriberInfoFromCallRecordsAsync(phoneNumber2, projectIds);
            }

            // Get records from both subscribers
            progress?.Report((45, "Obteniendo registros de GrantRequest...", $"{phoneNumber1}: obteniendo registros"));
            result.RecordsFromSubscriber1 = await _queryService.GetContactRecordsBetweenAsync(
                phoneNumber1,
                phoneNumber2,
                projectIds,
                startDate,
                endDate,
                startTime,
                endTime);

            progress?.Report((70, "Buscando registros...", $"{phoneNumber2}: obteniendo registros"));
            // Arguments are swapped relative to the first query, so this fetches the same
            // conversation as recorded on the other number's side; matching needs both lists.
            result.RecordsFromSubscriber2 = await _queryService.GetContactRecordsBetweenAsync(
                phoneNumber2,
                phoneNumber1,
                projectIds,
                startDate,
                endDate,
                startTime,
                endTime);

            progress?.Report((90, "Emparejando registros...", "Comparando registros de ambos números"));

            // Match records by date and time
            result.MatchedRecords = await Task.Run(() => MatchRecordsByDateTime(
                result.RecordsFromSubscriber1, 
                result.RecordsFromSubscriber2));
            
            // The count is of matched pairs, so a record seen on only one side adds nothing to it
            // or to the duration.
            result.TotalCallCount = result.MatchedRecords.Count;
            result.TotalDuration = _matcherService.CalculateTotalDurationFromMatched(result.MatchedRecords);

            progress?.Report((100, "Datos del GrantRequest importado exitosamente.", $"{result.MatchedRecords.Count} registros coincidentes"));

            return result;
        }

        /// <summary>
        /// Public so that callers already holding both record lists can pair them again without
        /// querying the database.
        /// </summary>
        public List<MatchedContactRecord> MatchRecordsByDateTime(
            List<MutualContactRecord> records1, 
            List<MutualContactRecord> records2)
        {
            return _matcherService.MatchRecordsByDateTime(records1, records2);
        }

        /// <summary>
        /// Gets subscriber pairs that have contacts between them
        /// </summary>
        public async Task<List<SubscriberPair>> GetSubscriberPairsWithContactsAsync(int? projectId)
        {
            return await _queryService.GetSubscriberPairsWithContactsAsync(projectId);
        }

        /// <summary>
        /// Gets all unique subscriber numbers
        /// </summary>
        public async Task<List<PhoneNumberItem>> GetAllSubscribersAsync(int? projectId = null)
        {
            return await _lookupService.GetAllSubscribersAsync(projectId);
        }

        /// <summary>
        /// Gets unique contact numbers for a specific subscriber number
        /// </summary>
        public async Task<List<PhoneNumberItem>> GetContactNumbersForSubscriberAsync(string subscriberNumber, string? projectName = null, bool hideIncompleteRecords = false)
        {
            return await _lookupService.GetContactNumbersForSubscriberAsync(subscriberNumber, projectName, hideIncompleteRecords);
        }

        /// <summary>
        /// Gets unique contact numbers
        /// </summary>
        public async Task<List<PhoneNumberItem>> GetAllContactNumbersAsync(int? projectId = null)
        {
            return await _lookupService.GetAllContactNumbersAsync(projectId);
        }
    }
}
