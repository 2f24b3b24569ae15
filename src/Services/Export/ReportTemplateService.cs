/*
 * Manages report templates saved as indented JSON files in a per-user local application data
 * folder, and builds collective reports from them as Word or PDF files. The constructor sets the
 * folder path and seeds it. After that, load, save and delete each read or write one file per
 * template Id, and each catches and logs its own errors instead of throwing. Both export methods
 * follow the same path: they sync the template's sections on the UI thread, clone it, then on a
 * background task choose an output file name and append the enabled sections in a fixed order
 * while reporting progress. Word output is built with OpenXML helper methods. PDF output is handed
 * to PdfReportGenerator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using System.Text.Json;
using Serilog;
using App.Strings;
using GartaTro.UI.Helpers;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace GartaTro.UI.Services.Export
{
    /// <summary>
    /// Service for managing report templates and exporting reports
    /// </summary>
    public partial class ReportTemplateService
    {
        /// <summary>
        /// Root folder for template files, set once in the constructor. Every template path is this
        /// folder, then the template Id, then the suffix from CachedString658.
        /// </summary>
        private readonly string templatesDirectory;

        public ReportTemplateService()
        {
            // LocalApplicationData combined with two subfolder names from StringTable, so each OS
            // user has a separate template store.
            templatesDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                StringTable.GetString327(),
                StringTable.CachedString650());

            // Seeds from the constructor so a new instance can load templates at once. Errors
            // inside seeding are logged there, so an unwritable folder does not make construction
            // throw.
            EnsureTemplatesDirectoryAndDefaults();
        }

        public string TemplatesDirectory => templatesDirectory;

        /// <summary>
        /// Gives the same result when called repeatedly: creating the folder is idempotent, listed
        /// files are deleted only if present, and defaults are written only when their file is
        /// missing.
        /// </summary>
        public void EnsureTemplatesDirectoryAndDefaults()
        {
            try
            {
                if (!Directory.Exists(templatesDirectory))
                {
                    Directory.CreateDirectory(templatesDirectory);
                }

                // Seven fixed Ids from StringTable whose files are removed on every call, before
                // the defaults are written. The Ids are used here only to build paths.
                string[] testTemplateIds = { StringTable.CachedString651(), StringTable.CachedString652(), StringTable.CachedString653(), StringTable.CachedString654(), StringTable.CachedString655(), StringTable.CachedString656(), StringTable.CachedString657() };
                foreach (var testId in testTemplateIds)
                {
                    string testPath = Path.Combine(templatesDirectory, $"{testId}{StringTable.CachedString658()}");
                    if (File.Exists(testPath))
                    {
                        // A file that cannot be deleted, for example because it is locked or
                        // access is denied, is skipped silently. The remaining Ids and the default
                        // seeding still run.
                        try { File.Delete(testPath); } catch { }
                    }
                }

                var defaults = GetDefaultTemplates();
                foreach (var tmpl in defaults)
                {
                    var templatePath = Path.Combine(templatesDirectory, $"{tmpl.Id}{StringTable.CachedString658()}");

                    // Existing files are left as they are, so edits saved over a built-in
                    // template's file survive restarts. Deleting that file restores the default on
                    // the next call.
                    if (!File.Exists(templatePath))
                    {
                        var json = JsonSerializer.Serialize(tmpl, new JsonSerializerOptions { WriteIndented = true });
                        File.WriteAllText(templatePath, json);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the remaining steps but is only logged, so callers get no
                // exception.
                Log.Error(ex, StringTable.CachedString659());
            }
        }



        /// <summary>
        /// Load all templates
        /// </summary>
        public async Task<List<ReportTemplate>> LoadTemplatesAsync()
        {
            // The list is returned even after an outer failure, so it holds whatever files were
            // read before the error.
            var templates = new List<ReportTemplate>();

            try
            {
                if (!Directory.Exists(templatesDirectory))
                {
                    Directory.CreateDirectory(templatesDirectory);
                }

                // AllDirectories also finds matching files in subfolders, although save and delete
                // only build paths in the root folder. Templates that share an Id are not
                // de-duplicated, so each copy appears in the result.
                var files = Directory.GetFiles(templatesDirectory, $"*{StringTable.CachedString658()}", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    try
                    {
                        var json = await File.ReadAllTextAsync(file);
                        // A file whose JSON deserializes to null is skipped by the check below.
                        // Malformed JSON throws and is caught by the inner handler.
                        var template = JsonSerializer.Deserialize<ReportTemplate>(json);

                        if (template != null)
                        {
                            templates.Add(template);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A bad file costs only its own entry: the warning names the path, and the
                        // loop moves on to the next file.
                        Log.Warning($"Failed to load single template from '{file}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when checking, creating or listing the folder fails. The method still
                // returns normally, possibly with an empty list.
                Log.Error(ex, StringTable.CachedString660());
            }

            return templates;
        }

        /// <summary>
        /// Save template to file
        /// </summary>
        public async Task SaveTemplateAsync(ReportTemplate template)
        {
            try
            {
                if (!Directory.Exists(templatesDirectory))
                {
                    Directory.CreateDirectory(templatesDirectory);
                }

                // The Id goes straight into the file name, so saving a template with an Id that
                // already exists overwrites that file. A null template throws here and is caught
                // and logged below.
                var templatePath = Path.Combine(templatesDirectory, $"{template.Id}{StringTable.CachedString658()}");
                var json = JsonSerializer.Serialize(template, new JsonSerializerOptions { WriteIndented = true });

                // The whole file is written in one call. A failure is logged below and not
                // rethrown, so callers cannot tell a failed save from a successful one.
                await File.WriteAllTextAsync(templatePath, json);
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.CachedString661());
            }
        }

        /// <summary>
        /// Delete an existing template
        /// </summary>
        public async Task DeleteTemplateAsync(string templateId)
        {
            try
            {
                // The path is built the same way as in SaveTemplateAsync. A missing file is a
                // no-op, not an error.
                var templatePath = Path.Combine(templatesDirectory, $"{templateId}{StringTable.CachedString658()}");
                if (File.Exists(templatePath))
                {
                    File.Delete(templatePath);
                }
                // All the work is synchronous. Awaiting a completed task keeps the async signature
                // without a thread switch.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Log.Error(ex, StringTable.CachedString662());
            }
        }

        /// <summary>
        /// Get default templates
        /// </summary>
        public List<ReportTemplate> GetDefaultTemplates()
        {
            // A new instance is built on each call, so callers can change the result without
            // affecting later calls or the seeded files. ExpertName uses the OS user name, or a
            // StringTable value when that name is blank. Every Include flag is set, so the default
            // exports all sections.
            var professional = new ReportTemplate
            {
                Id = StringTable.CachedString660(),
                Name = StringTable.CachedString661(),
                Description = StringTable.CachedString662(),
                IsBuiltIn = true,
                ReportStyleType = StringTable.CachedString663(),
                ExpertName = !string.IsNullOrWhiteSpace(Environment.UserName) ? Environment.UserName : StringTable.CachedString664(),
                ExpertTitle = StringTable.CachedString665(),
                ExpertRegistrationNo = StringTable.CachedString666(),
                CourtName = StringTable.CachedString667(),
                CourtCity = StringTable.CachedString668(),
                CaseNo = StringTable.CachedString669(),
                Plaintiff = StringTable.CachedString670(),
                ReportSubject = StringTable.CachedString671(),
                IncludeCoverPage = true,
                IncludeExecutiveSummary = true,
                IncludeSubscriberDetails = true,
                IncludePairwiseContacts = true,
                IncludeCommonContacts = true,
                IncludeSharedImei = true,
                IncludeCoLocation = true,
                IncludeConclusion = true
            };
            // Exactly one default. The seeding loop writes just this one, and
            // CreateCollectiveReportTemplate1Async calls First(), which would throw if the list
            // were empty.
            return new List<ReportTemplate> { professional };
        }



        /// <summary>
        /// Export collective report to Word document
        /// </summary>
        public async Task<string> CreateWordReportAsync(
            ReportTemplate template,
            CollectiveReportData data,
            string outputPath,
            IProgress<(string step, int percentage)>? progress = null)
        {
            // Serilog message template: the template name fills its placeholder as a structured
            // property.
            Log.Information(StringTable.CachedString672(), template.Name);

            // Ensure UI properties are synchronized before background work starts
            if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // When called off the UI thread, EnsureDefaultSections is sent to the dispatcher
                // with a blocking Invoke, so it has finished before the template is cloned.
                System.Windows.Application.Current.Dispatcher.Invoke(() => template.EnsureDefaultSections());
            }
            else
            {
                // Runs directly when already on the UI thread, or when there is no WPF Application
                // at all and Application.Current is null.
                template.EnsureDefaultSections();
            }

            // Clone the template on the main thread to prepare for background processing
            var clonedTemplate = template.Clone(true);

            // Run the CPU-bound OpenXML document creation on a background thread
            return await Task.Run(() =>
            {
                // outputPath is the chosen folder. The file is named after the court and case
                // number, with "(1)", "(2)" added when that name is taken. A failure while
                // building is not caught here and surfaces through the returned task.
                var documentPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, ReportFileNameHelper.GenerateFileName(
                    string.IsNullOrWhiteSpace(clonedTemplate.CourtName) ? data.CourtName : clonedTemplate.CourtName,
                    string.IsNullOrWhiteSpace(clonedTemplate.CaseNo) ? data.CaseNo : clonedTemplate.CaseNo,
                    ".docx"));
                // Disposing the package at the end of this block writes and closes the file. The
                // path is returned only after that, so callers receive a finished document.
                using (var document = WordprocessingDocument.Create(documentPath, WordprocessingDocumentType.Document))
                {
                    // Document Body Initialization
                    var mainPart = document.AddMainDocumentPart();
                    // The Document root and the Body must exist before any helper appends content
                    // to body.
                    mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
                    var body = mainPart.Document.AppendChild(new Body());

                    // Configure accurate sections and page properties
                    var sectionProps = new SectionProperties();

                    // Define header references
                    var headerPart = mainPart.AddNewPart<HeaderPart>();
                    // The header shows the cloned template's expert name. The part is created
                    // first so that its relationship Id can be read and placed in the section
                    // properties.
                    GenerateHeaderPart(headerPart, clonedTemplate.ExpertName);
                    var headerRelationshipId = mainPart.GetIdOfPart(headerPart);
                    var headerReference = new HeaderReference { Type = HeaderFooterValues.Default, Id = headerRelationshipId };

                    // Define footer references
                    var footerPart = mainPart.AddNewPart<FooterPart>();
                    // The footer part is filled by GenerateFooterPart and linked through its
                    // relationship Id in the same way as the header.
                    GenerateFooterPart(footerPart);
                    var footerRelationshipId = mainPart.GetIdOfPart(footerPart);
                    var footerReference = new FooterReference { Type = HeaderFooterValues.Default, Id = footerRelationshipId };

                    // Page size, Orientation and margins (A4 portrait: 11906 x 16838 Twips)
                    var pageSize = new PageSize { Width = 11906U, Height = 16838U };
                    // Margins are in twips, 1440 per inch. 1134 is about 2 cm at top and bottom,
                    // 850 about 1.5 cm at left and right, and 708 about 1.25 cm from the page edge
                    // to the header and footer.
                    var pageMargins = new PageMargin
                    {
                        Top = 1134,
                        Right = 850U,
                        Bottom = 1134,
                        Left = 850U,
                        Header = 708U,
                        Footer = 708U,
                        Gutter = 0U
                    };

                    // Header and footer references come before page size and margins, because the
                    // WordprocessingML schema fixes this order inside section properties.
                    sectionProps.Append(headerReference);
                    sectionProps.Append(footerReference);
                    sectionProps.Append(pageSize);
                    sectionProps.Append(pageMargins);

                    // Progress uses fixed checkpoints (5, 30, 50, 65, 75, 85, 95), reported
                    // whether or not the sections between them are enabled. 100 is never reported
                    // here, so completion is left to the caller.
                    progress?.Report((StringTable.CachedString673(), 5));

                    // 1. Title Page
                    if (clonedTemplate.IncludeCoverPage)
                    {
                        Log.Information(StringTable.CachedString674());
                        // Sections are appended to body in a fixed order. Each Include flag only
                        // skips its own section and never reorders the rest.
                        AddCoverPage(body, clonedTemplate);
                    }

                    Log.Information(StringTable.CachedString675());

                    // 2. Executive Summary
                    if (clonedTemplate.IncludeExecutiveSummary)
                    {
                        Log.Information(StringTable.CachedString676());
                        AddExecutiveSummary(body, clonedTemplate, data);
                    }

                    progress?.Report((StringTable.CachedString678(), 30));

                    // 3. Target Phones & Subscribers
                    if (clonedTemplate.IncludeSubscriberDetails)
                    {
                        // The count is read for logging inside the flag check, so a null
                        // collection matters only when its section is enabled.
                        Log.Information(StringTable.CachedString679(), data.Subscribers.Count);
                        AddSubscribersSection(body, data.Subscribers);
                    }

                    progress?.Report(("hts_id_4b16a4d0819e43b7b4d9f2c748c1f220", 50));

                    // 4. Meta-Analysis
                    if (clonedTemplate.IncludePairwiseContacts)
                    {
                        Log.Information(StringTable.CachedString680(), data.PairwiseCommunications.Count);
                        // The pairwise section receives both the summary list and the detailed
                        // reports from data.
                        AddPairwiseContactsSection(body, data.PairwiseCommunications, data.DetailedPairwiseReports);
                    }

                    progress?.Report((StringTable.CachedString681(), 65));

                    if (clonedTemplate.IncludeCommonContacts)
                    {
                        Log.Information(StringTable.CachedString682(), data.CommonContacts.Count);
                        AddCommonContactsSection(body, data.CommonContacts);
                    }

                    progress?.Report((StringTable.CachedString683(), 75));

                    // 5. Shared IMEI & Co-Location
                    if (clonedTemplate.IncludeSharedImei)
                    {
                        Log.Information(StringTable.CachedString684(), data.SharedImeis.Count);
                        AddSharedImeisSection(body, data.SharedImeis);
                    }

                    if (clonedTemplate.IncludeCoLocation)
                    {
                        Log.Information(StringTable.CachedString685(), data.CoLocationResults.Count);
                        AddCoLocationsSection(body, data.CoLocationResults);
                    }

                    progress?.Report((StringTable.CachedString686(), 85));

                    // 6. Conclusion & Expert Opinion
                    if (clonedTemplate.IncludeConclusion)
                    {
                        Log.Information(StringTable.CachedString687());
                        AddConclusionSection(body, clonedTemplate, data);
                    }

                    // Body-level section properties have to be the last child of body to apply to
                    // the whole document, so they are appended only after every section.
                    body.AppendChild(sectionProps);

                    Log.Information(StringTable.CachedString688());
                    progress?.Report((StringTable.CachedString689(), 95));
                }

                return documentPath;
            });
        }

        /// <summary>
        /// Create Collective Report Template 1 - Professional Word document (shortcut for Word export)
        /// </summary>
        public async Task<string> CreateCollectiveReportTemplate1Async(
            CollectiveReportData data,
            string outputPath)
        {
            // Builds a new default template on each call, so the seeded JSON file and any saved
            // templates have no effect here. No progress reporter is passed.
            var template = GetDefaultTemplates().First(); // First item is professional template
            return await CreateWordReportAsync(template, data, outputPath);
        }

        /// <summary>
        /// Export collective report to PDF document
        /// </summary>
        public async Task<string> CreatePdfReportAsync(
            ReportTemplate template,
            CollectiveReportData data,
            string outputPath,
            IProgress<(string step, int percentage)>? progress = null)
        {
            // Same flow as CreateWordReportAsync, with PdfSharpCore instead of OpenXML.
            Log.Information(StringTable.CachedString946(), template.Name);

            // Ensure UI properties are synchronized before background work starts
            if (System.Windows.Application.Current?.Dispatcher != null && !System.Windows.Application.Current.Dispatcher.CheckAccess())
            {
                // Blocking Invoke, so the sections are in place before the clone below.
                System.Windows.Application.Current.Dispatcher.Invoke(() => template.EnsureDefaultSections());
            }
            else
            {
                template.EnsureDefaultSections();
            }

            // Clone the template on the main thread to prepare for background processing
            var clonedTemplate = template.Clone(true);

            // Run the CPU-bound PDF document creation on a background thread
            return await Task.Run(() =>
            {
                // outputPath is the chosen folder; the file is named as in the Word report.
                var pdfPath = ReportFileNameHelper.GetUniqueFilePath(outputPath, ReportFileNameHelper.GenerateFileName(
                    string.IsNullOrWhiteSpace(clonedTemplate.CourtName) ? data.CourtName : clonedTemplate.CourtName,
                    string.IsNullOrWhiteSpace(clonedTemplate.CaseNo) ? data.CaseNo : clonedTemplate.CaseNo,
                    ".pdf"));

                // The PdfSharpCore document stays in memory until Save below.
                using (var document = new PdfSharpCore.Pdf.PdfDocument())
                {
                    // ?? replaces only null, so a blank ReportSubject or ExpertName is kept as an
                    // empty title or author.
                    document.Info.Title = clonedTemplate.ReportSubject ?? StringTable.CachedString947();
                    document.Info.Author = clonedTemplate.ExpertName ?? StringTable.CachedString948();
                    document.Info.Subject = StringTable.CachedString949();
                    document.Info.Keywords = StringTable.CachedString950();
                    // Local time, not UTC.
                    document.Info.CreationDate = DateTime.Now;

                    // The generator holds the document, the clone and data, so the section methods
                    // below take no arguments. Each writes into the same document in call order.
                    var generator = new PdfReportGenerator(document, clonedTemplate, data);

                    progress?.Report((StringTable.CachedString951(), 5));

                    // 1. Cover Page
                    if (clonedTemplate.IncludeCoverPage)
                    {
                        Log.Information(StringTable.CachedString952());
                        generator.AddCoverPage();
                    }

                    Log.Information(StringTable.CachedString953());

                    // 2. Executive Summary
                    if (clonedTemplate.IncludeExecutiveSummary)
                    {
                        Log.Information(StringTable.CachedString954());
                        generator.AddExecutiveSummary();
                    }

                    progress?.Report((StringTable.CachedString955(), 30));

                    // 3. Target Phones & Subscribers
                    if (clonedTemplate.IncludeSubscriberDetails)
                    {
                        Log.Information(StringTable.CachedString956(), data.Subscribers.Count);
                        generator.AddSubscribersSection();
                    }

                    progress?.Report((StringTable.CachedString957(), 50));

                    // 4. Meta-Analysis
                    if (clonedTemplate.IncludePairwiseContacts)
                    {
                        Log.Information(StringTable.CachedString958(), data.PairwiseCommunications.Count);
                        generator.AddPairwiseContactsSection();
                    }

                    progress?.Report((StringTable.CachedString959(), 65));

                    if (clonedTemplate.IncludeCommonContacts)
                    {
                        Log.Information(StringTable.CachedString960(), data.CommonContacts.Count);
                        generator.AddCommonContactsSection();
                    }

                    progress?.Report((StringTable.CachedString961(), 75));

                    // 5. Shared IMEI & Co-Location
                    if (clonedTemplate.IncludeSharedImei)
                    {
                        Log.Information(StringTable.CachedString962(), data.SharedImeis.Count);
                        generator.AddSharedImeisSection();
                    }

                    if (clonedTemplate.IncludeCoLocation)
                    {
                        Log.Information(StringTable.CachedString963(), data.CoLocationResults.Count);
                        generator.AddCoLocationsSection();
                    }

                    progress?.Report((StringTable.CachedString964(), 85));

                    // 6. Conclusion & Expert Opinion
                    if (clonedTemplate.IncludeConclusion)
                    {
                        Log.Information(StringTable.CachedString965());
                        generator.AddConclusionSection();
                    }
                    // Called after every section method, so any pages those sections added are
                    // already in the document when footers are applied.
                    generator.ApplyPageFooters();

                    Log.Information(StringTable.CachedString966());
                    progress?.Report((StringTable.CachedString967(), 95));


                // Saved inside the using block, before the document is disposed. A save failure
                // surfaces through the returned task.
                document.Save(pdfPath);
                Log.Information(StringTable.CachedString988(), pdfPath);
                }

                return pdfPath;
            });
        }

        #region Private Helper Methods

        /// <summary>
        /// Builds a paragraph with a single run and appends it to body. fontSize is in points and
        /// written as half-points: 12 gives Val "24", 10.5 gives "21". spaceAfterPt becomes twips
        /// at 20 per point, so the default 6 gives After "120". The same StringTable font name is
        /// set for ASCII, high ANSI and complex script text.
        /// </summary>
        private static void AddFormattedParagraph(Body body, string text, bool isBold = false, double fontSize = 12, DocumentFormat.OpenXml.Wordprocessing.JustificationValues? alignment = null, int spaceAfterPt = 6, string colorHex = null, bool isItalic = false)
        {
            var runProps = new RunProperties(
                new RunFonts { Ascii = StringTable.CachedString677(), HighAnsi = StringTable.CachedString677(), ComplexScript = StringTable.CachedString677() },
                new FontSize { Val = ((int)Math.Round(fontSize * 2)).ToString() }
            );

            // Bold, italic and color are added only when asked for, so otherwise they come from
            // the document defaults.
            if (isBold)
                runProps.Append(new Bold());
            if (isItalic)
                runProps.Append(new Italic());

            // colorHex is written as given. Null or blank leaves the color unset.
            if (!string.IsNullOrWhiteSpace(colorHex))
                runProps.Append(new Color { Val = colorHex });

            var run = new Run(
                new Text(text)
            )
            {
                RunProperties = runProps
            };

            var paragraph = new Paragraph(run);
            // With the Auto rule, Line counts 240ths of a line. Its value comes from StringTable.
            var paraProps = new ParagraphProperties(
                new SpacingBetweenLines { After = (spaceAfterPt * 20).ToString(), Line = StringTable.CachedString947(), LineRule = LineSpacingRuleValues.Auto }
            );

            // Without alignment no Justification element is written, and the paragraph keeps its
            // default alignment.
            if (alignment.HasValue)
                paraProps.Justification = new Justification { Val = alignment.Value };

            paragraph.ParagraphProperties = paraProps;
            body.AppendChild(paragraph);
        }

        /// <summary>
        /// Italic, never bold, and 10 pt by default instead of the base helper's 12.
        /// </summary>
        private static void AddItalicParagraph(Body body, string text, double fontSize = 10, string colorHex = null, DocumentFormat.OpenXml.Wordprocessing.JustificationValues? alignment = null, int spaceAfterPt = 6)
        {
            AddFormattedParagraph(body, text, isBold: false, fontSize: fontSize, alignment: alignment, spaceAfterPt: spaceAfterPt, colorHex: colorHex, isItalic: true);
        }

        /// <summary>
        /// An empty paragraph whose bottom border draws a horizontal rule across the text width.
        /// Size 4 is in eighths of a point, so half a point. Spacing before and after comes from
        /// StringTable.
        /// </summary>
        private static void AddSeparatorParagraph(Body body)
        {
            var paragraph = new Paragraph(
                new ParagraphProperties(
                    new ParagraphBorders(
                        new BottomBorder { Val = BorderValues.Single, Size = 4, Color = StringTable.CachedString948() }
                    ),
                    new SpacingBetweenLines { After = StringTable.CachedString949(), Before = StringTable.CachedString950() }
                )
            );
            body.AppendChild(paragraph);
        }

        /// <summary>
        /// Builds a table with one row and one cell that shows labelsText as a shaded block with a
        /// single left border line. Border size 18 is in eighths of a point, so 2.25 pt. The caller
        /// must append the returned table. Both color defaults are hex values.
        /// </summary>
        private static Table BuildLabeledTable(string labelsText, string headerFillHex = "F1F5F9", string borderColorHex = "0284C7")
        {
            var table = new Table();

            var tableProps = new TableProperties(
                new TableBorders(
                    new TopBorder { Val = BorderValues.None },
                    new BottomBorder { Val = BorderValues.None },
                    new LeftBorder { Val = BorderValues.Single, Size = 18, Color = borderColorHex },
                    new RightBorder { Val = BorderValues.None },
                    new InsideHorizontalBorder { Val = BorderValues.None },
                    new InsideVerticalBorder { Val = BorderValues.None }
                ),
                new TableWidth { Type = TableWidthUnitValues.Pct, Width = StringTable.CachedString951() },
                new TableLayout { Type = TableLayoutValues.Fixed }
            );
            table.AppendChild(tableProps);

            var row = new TableRow();
            // CantSplit keeps the row, and so the whole block, on one page.
            row.AppendChild(new TableRowProperties(new CantSplit()));

            var cell = new TableCell();

            var paragraph = new Paragraph(
                new ParagraphProperties(
                    new Justification { Val = DocumentFormat.OpenXml.Wordprocessing.JustificationValues.Left },
                    new SpacingBetweenLines { Before = StringTable.CachedString950(), After = StringTable.CachedString950() }
                )
            );

            var runProps = new RunProperties(
                new RunFonts { Ascii = StringTable.CachedString677(), HighAnsi = StringTable.CachedString677() },
                new FontSize { Val = StringTable.CachedString952() },
                new DocumentFormat.OpenXml.Wordprocessing.Color { Val = StringTable.CachedString719() }
            );

            // Null labelsText falls back to a StringTable value. Splitting on three separators
            // with StringSplitOptions.None keeps empty entries, so separators next to each other
            // give blank lines in the block.
            var lines = (labelsText ?? StringTable.CachedString628()).Split(new[] { StringTable.CachedString953(), StringTable.CachedString954(), StringTable.CachedString839() }, StringSplitOptions.None);

            // All lines share one paragraph, separated by Break elements rather than new
            // paragraphs, so paragraph spacing applies once around the whole block. Three lines
            // give run, break, run, break, run.
            for (int i = 0; i < lines.Length; i++)
            {
                if (i > 0)
                {
                    paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Break());
                }

                // Each run gets its own deep copy of runProps, so setting Bold on the first line's
                // copy leaves the other lines regular.
                var textRun = new Run(
                    new Text(lines[i])
                )
                {
                    RunProperties = (RunProperties)runProps.CloneNode(true)
                };

                // Only the first line is bold, which makes it the heading of the block.
                if (i == 0)
                {
                    textRun.RunProperties.Bold = new Bold();
                }

                paragraph.AppendChild(textRun);
            }

            cell.AppendChild(paragraph);

            // Width and margins come from StringTable. The fill is headerFillHex, and the pattern
            // color is a StringTable value.
            cell.TableCellProperties = new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Pct, Width = StringTable.CachedString951() },
                new TableCellMargin(
                    new TopMargin { Width = StringTable.CachedString955() },
                    new BottomMargin { Width = StringTable.CachedString955() },
                    new LeftMargin { Width = StringTable.CachedString949() },
                    new RightMargin { Width = StringTable.CachedString956() }
                ),
                new Shading { Val = ShadingPatternValues.Clear, Color = StringTable.CachedString957(), Fill = headerFillHex }
            );

            row.AppendChild(cell);
            table.AppendChild(row);

            return table;
        }

        /// <summary>
        /// Returns a StringTable fallback for null or blank input. Otherwise it reformats one of
        /// two matched shapes by joining their two captured groups with a separator.
        /// </summary>
        private static string FormatTimeWindow(string timeWindow)
        {
            if (string.IsNullOrWhiteSpace(timeWindow))
                return StringTable.CachedString674();

            // Both patterns come from StringTable. On a match, group 1 and group 2 are joined with
            // CachedString839.
            var isoMatch = System.Text.RegularExpressions.Regex.Match(
                timeWindow.Trim(),
                StringTable.CachedString958());
            if (isoMatch.Success)
                return isoMatch.Groups[1].Value + StringTable.CachedString839() + isoMatch.Groups[2].Value;

            // Tried only when the first pattern fails, and joined with a different string,
            // CachedString960.
            var dotMatch = System.Text.RegularExpressions.Regex.Match(
                timeWindow.Trim(),
                StringTable.CachedString959());
            // If neither pattern matches, the original input is returned untrimmed, even though
            // both patterns were tested against the trimmed text.
            if (dotMatch.Success)
                return dotMatch.Groups[1].Value + StringTable.CachedString960() + dotMatch.Groups[2].Value;

            // Return original if no pattern matched
            return timeWindow;
        }

        #endregion
    }
}
