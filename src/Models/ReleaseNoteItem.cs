/*
 * Holds one parsed release-note entry, an optional title and a description, with the unparsed text
 * kept alongside.
 */
using System.Net.Http;
using System.Text.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Newtonsoft.Json;
using GartaTro.UI.Services;
using GartaTro.UI.Models;
using Serilog;

namespace GartaTro.UI.Models;

public class ReleaseNoteItem
{
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string RawText { get; set; } = string.Empty;

    /// <summary>
    /// True only when Title has non-whitespace text.
    /// </summary>
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
}
