/*
 * Resolves the folder where map report images are saved and builds a unique, filesystem-safe PNG
 * path inside it. The folder comes from the parent directory of a stored project file path,
 * preferring one that already exists. If no project path can be used, it falls back to a
 * per-project folder on the desktop. A "Görsel Rapor" subfolder is created under it. The file name
 * comes from a custom label, the selected result's location or base name, or a default; it is
 * sanitized, shortened, stamped with local time, then made unique by ReportFileNameHelper.
 */
using System;
using Microsoft.EntityFrameworkCore;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Services;
using GartaTro.UI.Helpers;
using GartaTro.UI.Views;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using Serilog;
using System.Windows;

namespace GartaTro.UI.ViewModels;

public partial class GeoMapViewModel : ObservableObject
{
    // Görsel Raporlar için doğru kaydetme dizininin çözümlenmesi
    public async Task<string> GetVisualReportDirectoryAsync()
    {
        // Stays null if the query fails or yields nothing usable, which triggers the desktop
        // fallback below.
        string? projectBaseDir = null;
        try
        {
            await using var db = await _contextFactory.CreateDbContextAsync();
            var query = db.Projects.AsNoTracking();
            // Without a current project name, every project's file path is a candidate.
            if (!string.IsNullOrWhiteSpace(CurrentProjectName))
            {
                query = query.Where(p => p.ProjectName == CurrentProjectName);
            }

            var candidates = await query
                .Where(p => p.FilePath != null && p.FilePath != "")
                .Select(p => p.FilePath)
                .ToListAsync();

            // The first candidate whose parent folder already exists wins.
            foreach (var path in candidates)
            {
                var extractDir = global::System.IO.Path.GetDirectoryName(path!);
                if (!string.IsNullOrWhiteSpace(extractDir) && global::System.IO.Directory.Exists(extractDir))
                {
                    projectBaseDir = extractDir;
                    break;
                }
            }

            // If no candidate folder exists, the first candidate's folder is still used;
            // CreateDirectory below then creates it.
            if (string.IsNullOrWhiteSpace(projectBaseDir) && candidates.Count > 0)
            {
                var fallbackDir = global::System.IO.Path.GetDirectoryName(candidates[0]!);
                if (!string.IsNullOrWhiteSpace(fallbackDir))
                {
                    projectBaseDir = fallbackDir;
                }
            }
        }
        catch (Exception ex)
        {
            // Database and path errors are logged and swallowed so a path can still be returned.
            Serilog.Log.Warning(ex, "Proje klasörü çözümlenirken hata oluştu");
        }

        // Example: project name "A/B" gives Desktop\HTS Analiz Raporları\A_B.
        if (string.IsNullOrWhiteSpace(projectBaseDir))
        {
            var safeProjectName = SanitizePathSegment(
                string.IsNullOrWhiteSpace(CurrentProjectName) ? "Genel_Proje" : CurrentProjectName
            );
            projectBaseDir = global::System.IO.Path.Combine(
                global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.Desktop),
                "HTS Analiz Raporları",
                safeProjectName
            );
        }

        var targetDir = global::System.IO.Path.Combine(projectBaseDir, "Görsel Rapor");
        if (!global::System.IO.Directory.Exists(targetDir))
        {
            // Also creates any missing parent folders, such as a fallback project folder.
            global::System.IO.Directory.CreateDirectory(targetDir);
        }

        return targetDir;
    }

    public async Task<string> BuildVisualReportFilePathAsync(string? customLabel = null)
    {
        var reportDirectory = await GetVisualReportDirectoryAsync();

        var locationLabel = customLabel;
        if (string.IsNullOrWhiteSpace(locationLabel) && SelectedResult != null)
        {
            // The placeholder summary "Konum Belirtilmemiş" counts as no location, so the base
            // name is used instead.
            locationLabel = !string.IsNullOrWhiteSpace(SelectedResult.LocationSummary) && SelectedResult.LocationSummary != "Konum Belirtilmemiş"
                ? SelectedResult.LocationSummary 
                : SelectedResult.BaseName;
        }

        var safeLocation = SanitizePathSegment(string.IsNullOrWhiteSpace(locationLabel) ? "Harita_Gorunumu" : locationLabel);
        // Cuts to 45 characters, then strips separators left dangling at the cut, so a cut ending
        // in "Ankara_" becomes "Ankara".
        if (safeLocation.Length > 45)
        {
            safeLocation = safeLocation.Substring(0, 45).Trim('_', '-', ' ');
        }
        // The timestamp only has one-second resolution, so two reports in the same second depend
        // on GetUniqueFilePath to differ.
        var fileName = $"Gorsel_Rapor_{safeLocation}_{DateTime.Now:yyyyMMdd_HHmmss}.png";

        return ReportFileNameHelper.GetUniqueFilePath(reportDirectory, fileName);
    }

    private static string SanitizePathSegment(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return "Rapor";

        var invalidChars = global::System.IO.Path.GetInvalidFileNameChars();
        var rawSegment = input.Trim();
        foreach (var invalidChar in invalidChars)
        {
            rawSegment = rawSegment.Replace(invalidChar, '_');
        }

        // Replaces these separators even where the platform's invalid set omits them, and turns
        // the ⟷ arrow into a hyphen.
        rawSegment = rawSegment
            .Replace('/', '_')
            .Replace('\\', '_')
            .Replace(':', '_')
            .Replace("⟷", "-");

        // Collapses runs of underscores, e.g. "a___b" becomes "a_b".
        while (rawSegment.Contains("__"))
        {
            rawSegment = rawSegment.Replace("__", "_");
        }

        while (rawSegment.Contains("  "))
        {
            rawSegment = rawSegment.Replace("  ", " ");
        }

        // Can return an empty string when the input has only dots, dashes, underscores or spaces,
        // such as "...".
        return rawSegment.Trim(' ', '_', '.', '-');
    }

}
