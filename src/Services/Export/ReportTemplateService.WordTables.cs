/*
 * Builds the Open XML elements for a two-column Word table, with one column for a line's text and
 * one for its distance. CreateBorderedTable must be called first: it adds the table properties and
 * the column grid, which have to come before any rows. AppendTableRow then adds each row to that
 * table, with cell order matching the grid order. NormalizeDistanceText separately cleans distance
 * strings and shares no state with the other two methods.
 */
using System;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Serilog;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    /// <summary>
    /// A távolság értéket felismeri (m. huzal) / (m. kábel) pattern-eket és "(m. huzal)".
    /// </summary>
    private static string NormalizeDistanceText(string? distanceDisplay)
    {
        // Null, empty or whitespace-only input becomes an empty string, so callers never get null
        // back.
        if (string.IsNullOrWhiteSpace(distanceDisplay))
            return "";

        // Only strings that contain "(m." at all go on to the replace step; all others are
        // returned unchanged.
        if (distanceDisplay.Contains("(m.", StringComparison.OrdinalIgnoreCase))
        {
            // The match ignores case, so "(M. HUZAL)" becomes "(m. huzal)". Other "(m." suffixes,
            // such as "(m. kábel)", keep their original text.
            return distanceDisplay.Replace("(m. huzal)", "(m. huzal)", StringComparison.OrdinalIgnoreCase);
        }

        return distanceDisplay;
    }

    private static Table CreateBorderedTable()
    {
        var table = new Table();
        // Border Size is in eighths of a point, so the outer border is 1pt (8) and the inner lines
        // are 0.5pt (4). Width is in twentieths of a point, so 4000 is 200pt. The fixed layout
        // makes Word use the grid widths instead of resizing columns to fit their content.
        var tableProps = new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 8, Color = "D9D9D9" },
                new BottomBorder { Val = BorderValues.Single, Size = 8, Color = "D9D9D9" },
                new LeftBorder { Val = BorderValues.Single, Size = 8, Color = "D9D9D9" },
                new RightBorder { Val = BorderValues.Single, Size = 8, Color = "D9D9D9" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "E8E8E8" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "E8E8E8" }),
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = "4000" },
            new TableLayout { Type = TableLayoutValues.Fixed }
        );
        table.AppendChild(tableProps);
        
        // Grid widths follow the order of cells in each row: 4000 for the line text, then 500 for
        // the distance.
        var grid = new TableGrid(
            new GridColumn { Width = "4000" },
            new GridColumn { Width = "500" }
        );
        table.AppendChild(grid);

        return table;
    }

    private static void AppendTableRow(Table table, string lineText, string? distanceDisplay)
    {
        // CantSplit keeps each row whole on a single page rather than breaking it across a page
        // break.
        var row = new TableRow(
            new TableRowProperties(new CantSplit())
        );

        // ALAP SZÁMÍTÓGÉPS STÍLUS: Courier New 7pt, spacing 0, KIZÁRÓLAG deklarált tulajdonságok!
        var lineCell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = "4000" },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "FFFFFF" },
                new TableCellMargin(
                    new TopMargin { Width = "60" },
                    new BottomMargin { Width = "60" },
                    new LeftMargin { Width = "120" },
                    new RightMargin { Width = "120" }
                )
            ),
            new Paragraph(
                new ParagraphProperties(
                    new SpacingBetweenLines { Before = "0", After = "0" }
                ),
                new Run(
                    new RunProperties(
                        new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" },
                        new Bold(),
                        new NoProof(),
                        new FontSize { Val = "14" }, // 7pt (14 half-pt) - MESSZE kisebb
                        new Color { Val = "5A7947" } // Árnyalatos zöld
                    ),
                    new Text(lineText)
                )
            )
        );

        // ALAP SZÁMÍTÓGÉPS STÍLUS: Courier New 7pt, spacing 0, KIZÁRÓLAG deklarált tulajdonságok!
        var distanceCell = new TableCell(
            new TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = "500" },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "FFFFFF" },
                new TableCellMargin(
                    new TopMargin { Width = "60" },
                    new BottomMargin { Width = "60" },
                    new LeftMargin { Width = "120" },
                    new RightMargin { Width = "120" }
                )
            ),
            new Paragraph(
                new ParagraphProperties(
                    new SpacingBetweenLines { Before = "0", After = "0" }
                ),
                new Run(
                    new RunProperties(
                        new RunFonts { Ascii = "Courier New", HighAnsi = "Courier New" },
                        new NoProof(),
                        new FontSize { Val = "14" },
                        new Color { Val = "404040" }
                    ),
                    new Text(distanceDisplay ?? "")
                )
            )
        );

        // Cells are appended line first, then distance, so that each one lines up with its grid
        // column.
        row.Append(lineCell);
        row.Append(distanceCell);
        table.Append(row);
    }
}
