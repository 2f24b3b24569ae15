/*
 * Builds a machine fingerprint for activation and gathers descriptive hardware text. GetHardwareId
 * takes a primary identifier, tried in order as processor id, motherboard serial, then machine and
 * user name, and joins it with the MAC address of one chosen interface. It hashes the result with
 * SHA-256 and formats the first eight bytes as four groups of four hex digits. The processor,
 * motherboard and MAC lookups each catch their own errors and return placeholder text, so the id
 * shifts if a lookup starts or stops failing. The Get...Info methods only build display strings
 * and never feed the hash.
 */
using System;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using App.Strings;
using Serilog;

namespace GartaTro.UI.Services.Activation
{
    public class HardwareIdService
    {
        /// <summary>
        /// Sentinel returned by the WMI lookups when no usable value is found; GetPrimaryIdentifier
        /// compares against it to move on to the next source.
        /// </summary>
        private const string UnknownValue = "UNKNOWN";

        /// <summary>
        /// Benzersiz hardware ID oluşturur (birincil kimlik + Mac Address kombinasyonu)
        /// </summary>
        public static string GetHardwareId()
        {
            // Any exception from hashing or formatting falls through to GetFallbackHardwareId, so
            // this method returns a string instead of throwing.
            try
            {
                // Birincil kimlik (CPU ID, yoksa Motherboard Serial, yoksa makine/kullanıcı adı)
                string primaryId = GetPrimaryIdentifier();
                
                // Mac Address
                string macAddress = GetPrimaryMacAddress();
                
                // Tüm değerleri birleştir
                string combinedId = $"{primaryId}-{macAddress}";
                
                // SHA256 hash oluştur
                using (SHA256 sha256 = SHA256.Create())
                {
                    // The UTF-8 bytes of the dash-joined primary id and MAC are hashed, so a
                    // change in either part produces an entirely different id.
                    byte[] bytes = Encoding.UTF8.GetBytes(combinedId);
                    byte[] hash = sha256.ComputeHash(bytes);
                    
                    // Hash'i hex string'e çevir
                    StringBuilder result = new StringBuilder();
                    // Only the first 8 of the 32 hash bytes are kept. Each becomes two uppercase
                    // hex digits, giving exactly the 16 characters the Substring calls below
                    // depend on.
                    for (int i = 0; i < 8; i++) // İlk 8 byte al (16 karakter)
                    {
                        result.Append(hash[i].ToString("X2"));
                    }
                    
                    string hexId = result.ToString();
                    
                    // 4'lü gruplar halinde biçimlendir
                    string separator = StringTable.CachedString674();
                    // Cuts the 16 characters at offsets 0, 4, 8 and 12 and joins the four groups
                    // with the separator from the string table. For example, ABCD1234EF567890
                    // becomes ABCD, 1234, EF56 and 7890 with that separator between them.
                    string finalHardwareId = $"{hexId.Substring(0, 4)}{separator}{hexId.Substring(4, 4)}{separator}{hexId.Substring(8, 4)}{separator}{hexId.Substring(12, 4)}";
                    
                    // The log entry records the raw primary id and MAC next to the final id.
                    Log.Information("Hardware ID oluşturuldu: {HardwareId} (CPU: {CPU}, MAC: {MAC})", 
                                  finalHardwareId, primaryId, macAddress);
                    
                    return finalHardwareId;
                }
            }
            catch (Exception ex)
            {
                // The fallback id comes back as 16 ungrouped hex digits, so its format differs
                // from the normal path.
                Log.Error(ex, "HardwareId oluşturma hatası");
                // Hata durumunda basit bir ID döndür
                return GetFallbackHardwareId();
            }
        }

        /// <summary>
        /// Birincil donanım kimliğini alır (Processor ID, Motherboard Serial veya makine/kullanıcı adı)
        /// </summary>
        private static string GetPrimaryIdentifier()
        {
            // The processor id is accepted only when it is non-empty and not the sentinel.
            string processorId = GetProcessorId();
            if (!string.IsNullOrEmpty(processorId) && processorId != UnknownValue)
            {
                Log.Debug("Birincil kimlik olarak Processor ID kullanılıyor: {ProcessorId}", processorId);
                return processorId;
            }
            
            // The motherboard serial is queried only when the processor id was unusable.
            string motherboardSerial = GetMotherboardSerial();
            if (!string.IsNullOrEmpty(motherboardSerial) && motherboardSerial != UnknownValue)
            {
                Log.Debug("Birincil kimlik olarak Motherboard Serial kullanılıyor: {Serial}", motherboardSerial);
                return motherboardSerial;
            }
            
            string machineUser = Environment.MachineName + "\\" + Environment.UserName;
            Log.Warning("Donanım kimliği bulunamadı, makine/kullanıcı adı kullanılıyor: {MachineUser}", machineUser);
            return machineUser;
        }

        /// <summary>
        /// Processor ID'sini alır
        /// </summary>
        public static string GetProcessorId()
        {
            try
            {
                // The first processor with a non-empty trimmed ProcessorId wins, so on machines
                // with several processors the enumeration order decides.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string processorId = obj["ProcessorId"]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(processorId))
                        {
                            Log.Debug("Processor ID bulundu: {ProcessorId}", processorId);
                            return processorId;
                        }
                    }
                    
                    // No processor rows, or only blank values, yield the sentinel rather than
                    // null.
                    Log.Warning("Processor ID bulunamadı, fallback kullanılıyor");
                    return UnknownValue;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Processor ID alma hatası");
                // Any exception from the WMI query is logged and also mapped to the sentinel.
                return UnknownValue;
            }
        }

        /// <summary>
        /// Motherboard serial number'ını alır
        /// </summary>
        public static string GetMotherboardSerial()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        string serial = obj["SerialNumber"]?.ToString()?.Trim();
                        // Rejects empty values and three placeholder strings boards may report in
                        // place of a real serial, so the same placeholder on different machines
                        // never becomes the identity.
                        if (!string.IsNullOrEmpty(serial) && 
                            serial != "To be filled by O.E.M." && 
                            serial != "Default string" &&
                            serial != "Not Specified")
                        {
                            Log.Debug("Motherboard Serial bulundu: {Serial}", serial);
                            return serial;
                        }
                    }
                    
                    Log.Warning("Motherboard Serial bulunamadı, fallback kullanılıyor");
                    return UnknownValue;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Motherboard Serial alma hatası");
                return UnknownValue;
            }
        }

        /// <summary>
        /// Primary MAC address'i alır
        /// </summary>
        public static string GetPrimaryMacAddress()
        {
            try
            {
                // Keeps interfaces that are up, are neither loopback nor tunnel, and have a
                // non-empty physical address, then orders them by name so the pick does not depend
                // on enumeration order.
                var networkInterfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                                 nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback &&
                                 nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Tunnel &&
                                 !string.IsNullOrEmpty(nic.GetPhysicalAddress().ToString()))
                    .OrderBy(nic => nic.Name)
                    .ToList();

                if (networkInterfaces.Any())
                {
                    // The first interface by name supplies the MAC, written by
                    // PhysicalAddress.ToString as hex digits without separators. If an adapter
                    // that sorts earlier comes up, the hardware id changes.
                    var firstInterface = networkInterfaces.First();
                    string macAddress = firstInterface.GetPhysicalAddress().ToString();
                    
                    Log.Debug("MAC Address bulundu: {MacAddress} (Interface: {InterfaceName})", 
                            macAddress, firstInterface.Name);
                    return macAddress;
                }
                
                Log.Warning("MAC Address bulunamadı, fallback kullanılıyor");
                // This placeholder differs from the WMI sentinel and is still hashed, so a machine
                // with no active adapter gets an id tied to this text.
                return "UNKNOWN_MAC";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "MAC Address alma hatası");
                return "UNKNOWN_MAC";
            }
        }

        /// <summary>
        /// Fallback hardware ID (hata durumunda)
        /// </summary>
        private static string GetFallbackHardwareId()
        {
            try
            {
                // Machine and user names joined by a dash are hashed as in the main path, giving
                // 16 uppercase hex digits without grouping.
                string machineName = Environment.MachineName;
                string userName = Environment.UserName;
                string combined = machineName + "-" + userName;
                
                using (SHA256 sha256 = SHA256.Create())
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(combined);
                    byte[] hash = sha256.ComputeHash(bytes);
                    
                    StringBuilder result = new StringBuilder();
                    for (int i = 0; i < 8; i++)
                    {
                        result.Append(hash[i].ToString("X2"));
                    }
                    
                    return result.ToString();
                }
            }
            catch
            {
                // If hashing fails, the first 16 hex characters of a new GUID are used, so this
                // value differs on every call.
                return Guid.NewGuid().ToString("N").Substring(0, 16).ToUpper();
            }
        }

        /// <summary>
        /// Hardware ID'leri debug için detaylı listele
        /// </summary>
        public static string GetDetailedHardwareInfo()
        {
            // Calls GetHardwareId again, which repeats every WMI and network lookup and writes its
            // log entries.
            StringBuilder info = new StringBuilder();
            
            info.AppendLine("=== HARDWARE ID DEBUG INFO ===");
            info.AppendLine($"Current Hardware ID: {GetHardwareId()}");
            info.AppendLine($"Motherboard Serial: {GetMotherboardSerial()}");
            info.AppendLine($"Processor ID: {GetProcessorId()}");
            info.AppendLine($"Machine Name: {Environment.MachineName}");
            info.AppendLine($"User Name: {Environment.UserName}");
            info.AppendLine($"OS Version: {Environment.OSVersion}");
            info.AppendLine($"64-bit OS: {Environment.Is64BitOperatingSystem}");
            
            return info.ToString();
        }

        /// <summary>
        /// Cihaz adını (makine adı) döndürür
        /// </summary>
        public static string GetDeviceName()
        {
            // Any exception while reading the machine name yields the sentinel.
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return UnknownValue;
            }
        }
        
        /// <summary>
        /// İşletim sistemi bilgisini döndürür
        /// </summary>
        public static string GetOSInfo()
        {
            try
            {
                var os = Environment.OSVersion;
                var arch = Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit";
                // On Win32NT, major 10 with build 22000 or higher reads as Windows 11, other major
                // 10 as Windows 10, and 6.3, 6.2 and 6.1 as 8.1, 8 and 7; any other case prints
                // major.minor. For example, 10.0 build 19045 gives "Windows 10".
                var osVersion = os.Platform == PlatformID.Win32NT 
                    ? (os.Version.Major == 10 && os.Version.Build >= 22000 
                        ? "Windows 11" 
                        : os.Version.Major == 10 ? "Windows 10"
                        : os.Version.Major == 6 && os.Version.Minor == 3 ? "Windows 8.1"
                        : os.Version.Major == 6 && os.Version.Minor == 2 ? "Windows 8"
                        : os.Version.Major == 6 && os.Version.Minor == 1 ? "Windows 7"
                        : $"Windows {os.Version.Major}.{os.Version.Minor}")
                    : $"Windows {os.Version.Major}.{os.Version.Minor}";
                
                // Appends the architecture and build number, so the example above on a 64-bit
                // system reads "Windows 10 64-bit (Build 19045)".
                return $"{osVersion} {arch} (Build {os.Version.Build})";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "İşletim sistemi bilgisi alınırken hata");
                return "Microsoft Windows (Bilinmiyor)";
            }
        }
        
        /// <summary>
        /// CPU bilgisini döndürür
        /// </summary>
        public static string GetCPUInfo()
        {
            try
            {
                // Returns the first processor with a non-empty name. Core count and speed are
                // inserted as text and come out blank if WMI omits them.
                using (var searcher = new ManagementObjectSearcher("select Name, NumberOfCores, MaxClockSpeed from Win32_Processor"))
                {
                    foreach (ManagementObject processor in searcher.Get())
                    {
                        var name = processor["Name"]?.ToString()?.Trim();
                        var cores = processor["NumberOfCores"]?.ToString();
                        var speed = processor["MaxClockSpeed"]?.ToString();
                        
                        if (!string.IsNullOrEmpty(name))
                        {
                            return $"{name} ({cores} çekirdek, {speed} MHz)";
                        }
                    }
                    return "Bilinmeyen CPU";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "CPU bilgisi alınırken hata");
                return "Bilinmeyen CPU";
            }
        }
        
        /// <summary>
        /// RAM bilgisini döndürür (GB cinsinden)
        /// </summary>
        public static string GetRAMInfo()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory");
                long totalMemory = 0;
                
                // Sums Capacity in bytes over every memory module, skipping modules that report no
                // value.
                foreach (ManagementObject obj in searcher.Get())
                {
                    if (obj["Capacity"] != null)
                    {
                        totalMemory += Convert.ToInt64(obj["Capacity"]);
                    }
                }
                
                // Converts bytes to GiB and rounds to a whole number. Two modules of 8589934592
                // bytes total 17179869184 bytes and show as "16 GB"; no modules gives "0 GB".
                double totalGB = totalMemory / (1024.0 * 1024 * 1024);
                return $"{totalGB:F0} GB";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "RAM bilgisi alınırken hata");
                return "Bilinmeyen RAM";
            }
        }
        
        /// <summary>
        /// Anakart bilgisini döndürür
        /// </summary>
        public static string GetMotherboardInfo()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
                {
                    foreach (ManagementObject obj in searcher.Get())
                    {
                        var manufacturer = obj["Manufacturer"]?.ToString()?.Trim();
                        var product = obj["Product"]?.ToString()?.Trim();
                        
                        // A board is used only when both manufacturer and product are present;
                        // otherwise the next board is tried.
                        if (!string.IsNullOrEmpty(manufacturer) && !string.IsNullOrEmpty(product))
                        {
                            return $"{manufacturer} {product}";
                        }
                    }
                    return "Bilinmeyen Anakart";
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Anakart bilgisi alınırken hata");
                return "Bilinmeyen Anakart";
            }
        }
    }
}
