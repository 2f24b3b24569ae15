/*
 * Holds one row of base station inventory for a target subscriber: the station number, operator,
 * address, city, district and optional coordinates, plus the raw formatted text and a usage count.
 * Every member is a plain get/set property over a private field, with no checks or derived values.
 */
namespace GartaTro.UI.Models.Analysis
{
    /// <summary>
    /// Suç tarihinde hedef abonelin kullandığı baz istasyonu envanter bilgisi.
    /// </summary>
    public class CrimeDateGprsStationInfo
    {
        private string targetSubscriberNumber = string.Empty;
        private string formattedRawText = string.Empty;
        private string baseNo = string.Empty;
        private string op = string.Empty;
        private string address = string.Empty;
        private string city = string.Empty;
        private string district = string.Empty;
        /// <summary>
        /// Coordinates are nullable, so a station with no known position stays null instead of
        /// being read as 0,0.
        /// </summary>
        private double? latitude;
        private double? longitude;
        /// <summary>
        /// Starts at zero, and nothing here increments it, so the count is whatever the filling
        /// code assigns.
        /// </summary>
        private int usageCount;

        public string TargetSubscriberNumber
        {
            get => targetSubscriberNumber;
            set => targetSubscriberNumber = value;
        }

        public string FormattedRawText
        {
            get => formattedRawText;
            set => formattedRawText = value;
        }

        public string BaseNo
        {
            get => baseNo;
            set => baseNo = value;
        }

        public string Operator
        {
            get => op;
            set => op = value;
        }

        public string Address
        {
            get => address;
            set => address = value;
        }

        public string City
        {
            get => city;
            set => city = value;
        }

        public string District
        {
            get => district;
            set => district = value;
        }

        public double? Latitude
        {
            get => latitude;
            set => latitude = value;
        }

        public double? Longitude
        {
            get => longitude;
            set => longitude = value;
        }

        public int UsageCount
        {
            get => usageCount;
            set => usageCount = value;
        }
    }
}
