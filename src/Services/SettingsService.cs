/*
 * Keeps one AppSettings instance in memory. It is loaded once, when the service is built, from a
 * JSON file under the user's local application data folder, and is written back in full on every
 * save. The update methods change fields on that cached instance and then call SaveSettings. A
 * missing file, an unreadable file or a null result from deserializing falls back to default
 * settings.
 */
using System;
using System.IO;
using System.Text.Json;
using GartaTro.UI.Models;
using Serilog;

namespace GartaTro.UI.Services
{
    public class SettingsService
    {
        private readonly string _settingsPath;
        private AppSettings _settings;

        public SettingsService()
        {
            string settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GartaTro");
            // CreateDirectory does nothing if the folder already exists, so later writes to the
            // settings file need no existence check.
            Directory.CreateDirectory(settingsDir);
            _settingsPath = Path.Combine(settingsDir, "settings.json");
            // This must run after _settingsPath is assigned, because LoadSettings reads that path.
            _settings = LoadSettings();
            Log.Information("SettingsService iniţializat. Setări path: {Path}", _settingsPath);
        }

        public AppSettings GetSettings() => _settings;

        private AppSettings LoadSettings()
        {
            try
            {
                if (File.Exists(_settingsPath))
                {
                    var json = File.ReadAllText(_settingsPath);
                    // A file holding only the JSON literal null deserializes to null here, skips
                    // the return, and falls through to the defaults below.
                    var settings = JsonSerializer.Deserialize<AppSettings>(json);
                    if (settings != null)
                    {
                        Log.Information("Setările aplicaţiei au fost încărcate cu succes.");
                        return settings;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Eroare la încărcarea setărilor aplicaţiei. Se folosesc setările implicite.");
            }

            Log.Information("Folosesc setările implicite ale aplicaţiei.");
            return new AppSettings();
        }

        public void SaveSettings(AppSettings settings)
        {
            try
            {
                // The cache is replaced before the file is written. If the write throws, the new
                // values stay in memory while the file keeps the old ones, and the exception is
                // rethrown to the caller.
                _settings = settings;
                var options = new JsonSerializerOptions { WriteIndented = true };
                var json = JsonSerializer.Serialize(settings, options);
                File.WriteAllText(_settingsPath, json);
                Log.Information("Setările aplicaţiei au fost salvate. Filtru global: {IsEnabled}, Perioada: {Start} - {End}", settings.IsGlobalDateFilterEnabled, settings.GlobalStartDate?.ToString("dd.MM.yyyy") ?? "N/A", settings.GlobalEndDate?.ToString("dd.MM.yyyy") ?? "N/A");
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Eroare la salvarea setărilor aplicaţiei.");
                throw;
            }
        }

        public void UpdateGlobalDateFilter(bool isEnabled, DateTime? startDate, DateTime? endDate)
        {
            // Only the flag and the two dates change here. Any stored GlobalStartTime and
            // GlobalEndTime are kept as they were.
            _settings.IsGlobalDateFilterEnabled = isEnabled;
            _settings.GlobalStartDate = startDate;
            _settings.GlobalEndDate = endDate;
            SaveSettings(_settings);
            Log.Information("Filtru global perioadă actualizat. Activ: {IsEnabled}, De la: {Start}, Până la: {End}", isEnabled, startDate?.ToString("dd.MM.yyyy") ?? "N/A", endDate?.ToString("dd.MM.yyyy") ?? "N/A");
        }

        /// <summary>
        /// Methodă pentru actualizarea filtrului global dată CU ORĂ.
        /// </summary>
        public void UpdateGlobalDateTimeFilter(bool isEnabled, DateTime? startDate, DateTime? endDate, string? startTime, string? endTime)
        {
            _settings.IsGlobalDateFilterEnabled = isEnabled;
            _settings.GlobalStartDate = startDate;
            _settings.GlobalEndDate = endDate;
            // Missing times default to the whole day: a null start becomes 00:00 and a null end
            // becomes 23:59.
            _settings.GlobalStartTime = startTime ?? "00:00";
            _settings.GlobalEndTime = endTime ?? "23:59";
            SaveSettings(_settings);
            Log.Information("Filtru global dată+timp actualizat. Activ: {IsEnabled}, De la: {Start} {StartTime}, Până la: {End} {EndTime}", isEnabled, startDate?.ToString("dd.MM.yyyy") ?? "N/A", startTime ?? "00:00", endDate?.ToString("dd.MM.yyyy") ?? "N/A", endTime ?? "23:59");
        }
    }
}
