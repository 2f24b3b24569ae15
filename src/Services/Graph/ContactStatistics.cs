namespace GartaTro.UI.Services.Graph
{
    /// <summary>
    /// Telefon numarasının istatistikleri. Until ContactAnalysisService.5.cs (which declares this
    /// class) is in the build, this file carries the members the exports read.
    /// </summary>
    public class ContactStatistics
    {
        public string PhoneNumber { get; set; } = string.Empty;
        public int TotalUniqueContacts { get; set; }
        public int TotalCalls { get; set; }
        public int TotalIncomingCalls { get; set; }
        public int TotalOutgoingCalls { get; set; }
        public int TotalSms { get; set; }
        public int TotalDurationSeconds { get; set; }
        public string? MostContactedNumber { get; set; }
        public string? MostContactedName { get; set; }
        public int TotalInteractions { get; set; }
        public int ActiveDaysCount { get; set; }
        public double AverageInteractionsPerContact { get; set; }
        public int TotalCommunicationDuration { get; set; }

        // Formatlanmış süre
        public string TotalDurationFormatted =>
            TimeSpan.FromSeconds(TotalDurationSeconds).ToString(@"hh\:mm\:ss");
    }
}
