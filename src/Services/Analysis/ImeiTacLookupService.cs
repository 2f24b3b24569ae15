/*
 * Maps an IMEI string to device details. It keeps only the digits, takes the first eight as the
 * TAC and looks that up in a static catalog. For TACs not in the catalog it guesses from prefixes
 * instead. Every public query calls Lookup and reads one property of the result, so each call
 * repeats the cleaning and lookup and nothing is kept between calls. CheckCloneAnomaly combines
 * that lookup with a caller-supplied flag for observed data traffic.
 */
using App.Strings;
using GartaTro.UI.Models.Analysis;
using System.Linq;

namespace GartaTro.UI.Services.Analysis
{
    public class ImeiTacLookupService : IImeiTacLookupService
    {
        public ImeiDeviceInfo Lookup(string imei)
        {
            // Null, empty or whitespace-only input gets a placeholder result with an empty TAC and
            // Unknown category rather than an exception.
            if (string.IsNullOrWhiteSpace(imei))
            {
                return new ImeiDeviceInfo
                {
                    Tac = string.Empty,
                    Manufacturer = StringTable.UnknownManufacturerText(),
                    ModelName = StringTable.InvalidImeiText(),
                    Category = DeviceCategory.Unknown
                };
            }

            // IMEI'yi temizle (sadece rakamlar)
            var cleanImei = new string(imei.Trim().Where(char.IsDigit).ToArray());

            // Length is counted after non-digits are dropped. For example, "35-12 34" becomes
            // "351234", which has six digits and lands here with those partial digits kept as the
            // TAC.
            if (cleanImei.Length < 8)
            {
                return new ImeiDeviceInfo
                {
                    Tac = cleanImei,
                    Manufacturer = StringTable.UnknownManufacturerText(),
                    ModelName = StringTable.ShortImeiText(),
                    Category = DeviceCategory.Unknown
                };
            }

            // İlk 8 hane TAC (Type Allocation Code)
            var tac = cleanImei.Substring(0, 8);

            // Kataloğda ara
            if (ImeiTacCatalog.Catalog.TryGetValue(tac, out var device))
            {
                // On a catalog hit the stored entry is returned directly, and the prefix guessing
                // below is skipped.
                return device;
            }

            // Katalogda yoksa - üretici ihtimaline göre tahmin yap
            return GuessDeviceByTacPattern(tac, cleanImei);
        }

        public string GetDeviceDescription(string imei)
        {
            var device = Lookup(imei);
            return device.FullDescription;
        }

        public string GetCategoryDisplay(string imei)
        {
            var device = Lookup(imei);
            return device.CategoryDisplay;
        }

        /// <summary>
        /// Both this check and IsSmartPhone compare against one exact category, so Unknown or
        /// ModemM2M devices make both return false.
        /// </summary>
        public bool IsFeaturePhone(string imei)
        {
            var device = Lookup(imei);
            return device.Category == DeviceCategory.FeaturePhone;
        }

        public bool IsSmartPhone(string imei)
        {
            var device = Lookup(imei);
            return device.Category == DeviceCategory.SmartPhone;
        }

        /// <summary>
        /// Returns true only when data traffic was seen and the looked-up device is a feature phone
        /// marked without GPRS data capability. For example, hasGprsData true plus a catalog
        /// FeaturePhone with HasGprsDataCapability false gives true. When there is no data traffic,
        /// no lookup is done at all.
        /// </summary>
        public bool CheckCloneAnomaly(string imei, bool hasGprsData)
        {
            // IMEI tuşlu cihazda ama GPRS/WEB verisi varsa → Ana IMEI Clone anomalisi
            if (!hasGprsData)
                return false;

            var device = Lookup(imei);

            // Tuşlu telefon + data kapasitesi yok = Clone
            return device.Category == DeviceCategory.FeaturePhone && !device.HasGprsDataCapability;
        }

        /// <summary>
        /// The prefix checks run top to bottom and the first match wins, so if one prefix string
        /// also starts a later one, the later branch can never be reached.
        /// </summary>
        private static ImeiDeviceInfo GuessDeviceByTacPattern(string tac, string fullImei)
        {
            // Bilinmeyen TAC'ler için üretici ihtimaline göre tahmin
            if (tac.StartsWith(StringTable.FirstTacPrefix()))
            {
                return new ImeiDeviceInfo
                {
                    Tac = tac,
                    Manufacturer = StringTable.FirstManufacturer(),
                    ModelName = StringTable.FirstModelName(),
                    Category = DeviceCategory.SmartPhone,
                    NetworkGenerations = StringTable.MultiNetworkGenerations()
                };
            }

            // This branch and some others build the model name by placing the TAC between two
            // table strings, so the unmatched TAC stays visible in the description.
            if (tac.StartsWith(StringTable.GetStringSlot2856()))
            {
                return new ImeiDeviceInfo
                {
                    Tac = tac,
                    Manufacturer = StringTable.GetStringSlot2857(),
                    ModelName = StringTable.GetStringSlot2858() + tac + StringTable.CachedString683(),
                    Category = DeviceCategory.SmartPhone,
                    NetworkGenerations = StringTable.MultiNetworkGenerations()
                };
            }

            if (tac.StartsWith(StringTable.GetStringSlot2859()))
            {
                return new ImeiDeviceInfo
                {
                    Tac = tac,
                    Manufacturer = StringTable.GetStringSlot2860(),
                    ModelName = StringTable.GetStringSlot2861() + tac + StringTable.CachedString683(),
                    Category = DeviceCategory.SmartPhone,
                    NetworkGenerations = StringTable.LimitedNetworkGenerations()
                };
            }

            // This is the only guessing branch that classifies the device as ModemM2M rather than
            // SmartPhone or Unknown.
            if (tac.StartsWith(StringTable.GetStringSlot2862()))
            {
                return new ImeiDeviceInfo
                {
                    Tac = tac,
                    Manufacturer = StringTable.GetStringSlot2863(),
                    ModelName = StringTable.GetStringSlot2864(),
                    Category = DeviceCategory.ModemM2M,
                    NetworkGenerations = StringTable.LimitedNetworkGenerations()
                };
            }

            // Hiçbir kategoriye girmiyor
            return new ImeiDeviceInfo
            {
                Tac = tac,
                Manufacturer = StringTable.GetStringSlot2865(),
                ModelName = StringTable.GetStringSlot2866() + tac + StringTable.CachedString683(),
                Category = DeviceCategory.Unknown,
                NetworkGenerations = StringTable.GetStringSlot2867()
            };
        }
    }
}
