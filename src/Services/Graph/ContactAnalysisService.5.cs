using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Graph
{
    /// <summary>
    /// Temas analizi servisi
    /// </summary>
    public partial class ContactAnalysisService
    {
        /// <summary>
        /// Telefon numarasının belirtilen kişiyle ilişkili kişilerini getirir
        /// </summary>
        public async Task<List<ContactRelation>> GetContactsForNumberAsync(
            string phoneNumber,
            string? filterText,
            string? sortKey = null,
            DateTime? fromDate = null,
            DateTime? toDate = null,
            TimeSpan? minDuration = null,
            TimeSpan? maxDuration = null,
            int maxCount = 50)
        {
            // The grouped lookup takes no count limit; the cap is applied only after all relation
            // types are flattened.
            var contacts = await GetContactsGroupedByRelationTypeAsync(
                phoneNumber, filterText, sortKey, fromDate, toDate, minDuration, maxDuration);

            // Order follows the dictionary's group order and then each list's order, so maxCount
            // may cut off whole later groups.
            return contacts.Values.SelectMany(list => list).Take(maxCount).ToList();
        }
    }

    /// <summary>
    /// Telefon numarasının istatistikleri
    /// </summary>
    public class ContactStatistics
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public int TotalUniqueContacts { get; set; }
        public int TotalCalls { get; set; }
        public int TotalIncomingCalls { get; set; }
        public int TotalOutgoingCalls { get; set; }
        public int TotalSms { get; set; }
        /// <summary>
        /// Seconds; the formatted property below uses hh, so totals of a day or more show only the
        /// hours past whole days.
        /// </summary>
        public int TotalDurationSeconds { get; set; }
        public string? MostContactedNumber { get; set; }
        public string? MostContactedName { get; set; }

        // Formatlanmış süre
        public string TotalDurationFormatted =>
            TimeSpan.FromSeconds(TotalDurationSeconds).ToString(@"hh\:mm\:ss");
    }
}
