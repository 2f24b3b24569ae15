using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GartaTro.UI.Models;

namespace GartaTro.UI.Services.Graph
{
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
        /// Seconds; the formatted property below shows total hours, so totals of a day or more
        /// include the hours of whole days.
        /// </summary>
        public int TotalDurationSeconds { get; set; }
        public string? MostContactedNumber { get; set; }
        public string? MostContactedName { get; set; }
        public double AverageCallDuration { get; set; }
        public List<ContactRelation> TopContacts { get; set; } = new();
        public double MaxIntensityScore { get; set; }
        public int TotalInteractions => TotalCalls + TotalSms;
        /// <summary>Days from the first to the last contact, both counted.</summary>
        public int ActiveDaysCount { get; set; }
        public double AverageInteractionsPerContact => TotalUniqueContacts == 0 ? 0 : (double)TotalInteractions / TotalUniqueContacts;
        public int TotalCommunicationDuration => TotalDurationSeconds;

        // Formatlanmış süre
        public string TotalDurationFormatted =>
            $"{TotalDurationSeconds / 3600:D2}:{TotalDurationSeconds % 3600 / 60:D2}:{TotalDurationSeconds % 60:D2}";
    }
}
