/*
 * Loads user report templates from JSON files in the templates directory and writes them back.
 * Loading first runs EnsureTemplatesDirectoryAndDefaults, then reads each file, filters out
 * built-in ids, applies section migration, and finally makes sure an HTS_FULL_REPORT template is
 * in the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using GartaTro.UI.Models.Reporting;
using Serilog;

namespace GartaTro.UI.Services.Export
{
public partial class ReportTemplateService
{
public async Task<List<ReportTemplate>> GetTemplatesAsync()
{
var templates = new List<ReportTemplate>();
// Ids reserved for built-in templates, matched case-insensitively, so "cpk.json" counts as "CPK".
var defaultIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "HTS_FULL_REPORT", "SPC_CAPABILITY_V1", "CP", "CPK", "PP", "PPK", "CPM" };
try
{
EnsureTemplatesDirectoryAndDefaults();
var files = Directory.GetFiles(templatesDirectory, "*.json");
foreach (var file in files)
{
try
{
var name = Path.GetFileNameWithoutExtension(file);
// A file named after a reserved id is deleted, with delete errors ignored, and is never loaded.
if (defaultIds.Contains(name)) { try { File.Delete(file); } catch {} continue; }

var json = await File.ReadAllTextAsync(file);
var t = JsonSerializer.Deserialize<ReportTemplate>(json);
if (t == null) continue;
if (defaultIds.Contains(t.Id)) continue;
// This is checked before EnsureDefaultSections, so only templates that already held one of these
// section types are written back to disk.
var hadSections = t.Sections.Any(s => s.Type == "AI_SUGGESTIONS" || s.Type == "HOW_TO_READ_REPORT" || s.Type == "HOW_TO_READ_SPC");
t.EnsureDefaultSections();
if (hadSections)
{
try
{
var json2 = JsonSerializer.Serialize(t, new JsonSerializerOptions { WriteIndented = true });
await File.WriteAllTextAsync(file, json2);
Log.Information("Updated user template with migrated sections: {File}", file);
}
catch (Exception exW)
{
Log.Warning(exW, "Failed to persist migrated template: {File}", file);
}
}
templates.Add(t);
}
catch (Exception ex)
{
// A broken file is logged and skipped, and the remaining files still load.
Log.Warning(ex, "Failed to load template: {File}", file);
}
}
}
catch (Exception ex)
{
Log.Error(ex, "Error loading templates from disk");
}

// Ensure the default HTS template exists in-memory; fall back to the built-in default templates.
if (!templates.Any(t => string.Equals(t.Id, "HTS_FULL_REPORT", StringComparison.OrdinalIgnoreCase)))
{
templates.Insert(0, GetDefaultTemplates().First());
}

return templates;
}

public async Task SaveTemplateAsync(ReportTemplate template)
{
try
{
// A blank Id is replaced on the caller's object by a new GUID, which also names the file, so an
// existing Id overwrites its file.
if (string.IsNullOrWhiteSpace(template.Id)) template.Id = Guid.NewGuid().ToString();
if (!Directory.Exists(templatesDirectory)) Directory.CreateDirectory(templatesDirectory);

var path = Path.Combine(templatesDirectory, template.Id + ".json");
var json = JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true });
await File.WriteAllTextAsync(path, json);
Log.Information("Template saved: {Id} -> {Name}", template.Id, template.Name);
}
catch (Exception ex)
{
Log.Error(ex, "Failed to save template: {Name}", template.Name);
// Unlike loading, a save failure is rethrown after logging.
throw;
}
}
}
}
