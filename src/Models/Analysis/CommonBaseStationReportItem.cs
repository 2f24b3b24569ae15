namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Common base station report row.
    /// Keeps value members explicit for binding (no record semantics).
    /// </summary>
    public class CommonBaseStationReportItem
    {
        /// <summary>
        /// Plain backing fields with no change notification: a grid bound to these rows shows new
        /// values only when the row is replaced or the view refreshed.
        /// </summary>
        private string _baseNo = string.Empty;

        /// <summary>
        /// Baz istasyonunun numaralık sırası (BTS No).
        /// </summary>
        public string BaseNo
        {
            get => _baseNo;
            set => _baseNo = value;
        }

        /// <summary>
        /// Kept apart from BaseNo, which holds the station's row number; BaseNumber holds the
        /// station code, so the two must not be swapped when filling the row.
        /// </summary>
        private string _baseNumber = string.Empty;

        /// <summary>
        /// Baz istasyonu numarası (ör: "VFTLH338").
        /// </summary>
        public string BaseNumber
        {
            get => _baseNumber;
            set => _baseNumber = value;
        }

        private string _city = string.Empty;

        /// <summary>
        /// İl.
        /// </summary>
        public string City
        {
            get => _city;
            set => _city = value;
        }

        private string _district = string.Empty;

        /// <summary>
        /// İlçe.
        /// </summary>
        public string District
        {
            get => _district;
            set => _district = value;
        }

        private string _address = string.Empty;

        /// <summary>
        /// Adres/mahalle bilgisi.
        /// </summary>
        public string Address
        {
            get => _address;
            set => _address = value;
        }
        /// <summary>
        /// The setter does not check that TotalUsageCount and MatchingSubscriberCount agree;
        /// whoever builds the row must set both from the same grouping.
        /// </summary>
        private int totalUsageCount;

        /// <summary>
        /// Toplam baz kullanım sayısı.
        /// Baz numarası seçili abonelerde toplam kaç kez kullanıldı?
        /// </summary>
        public int TotalUsageCount
        {
            get => totalUsageCount;
            set => totalUsageCount = value;
        }
        private int matchingSubscriberCount;

        /// <summary>
        /// Bu baz numarası kaç farklı seçili abonelerde ortak olarak bulundu?
        /// </summary>
        public int MatchingSubscriberCount
        {
            get => matchingSubscriberCount;
            set => matchingSubscriberCount = value;
        }

        // Numaraların kaç kez farklı seçili abonelerde görüldüğü ve eşleşmenin hangi numaralarda bulunduğu bilgisi
        private string _usageDetails = string.Empty;

        /// <summary>
        /// Filled by the builder as free text; nothing here parses it, so its layout matters only
        /// for display and export.
        /// </summary>
        public string UsageDetails
        {
            get => _usageDetails;
            set => _usageDetails = value;
        }
    }
}
