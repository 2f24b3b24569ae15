/*
 * Builds Word tables for report export. One helper creates an empty table with light gray borders,
 * fixed layout and a preset width, and the other appends a row of bold, centered text cells to it.
 * The first call that passes any widths also adds the table's column grid, which sets the widths
 * of all later rows. A column without a given width gets 1200 twips.
 */
using System;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Linq;
using Text = DocumentFormat.OpenXml.Wordprocessing.Text;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    /// <summary>
    /// Returns a table holding only its properties; AppendTextRow later adds the grid and the rows.
    /// </summary>
    private static Table CreateBorderedTableFrame()
    {
        Table table = new Table();

        // Border Size is in eighths of a point, so the outer top and bottom lines (8) are one
        // point thick and the inner lines (4) half a point.
        TableProperties tableProperties = new TableProperties(
            new TableBorders(
                new TopBorder { Val = BorderValues.Single, Size = 8, Color = "D1D1D1" },
                new BottomBorder { Val = BorderValues.Single, Size = 8, Color = "D1D1D1" },
                new LeftBorder { Val = BorderValues.Single, Size = 6, Color = "EEEEEE" },
                new RightBorder { Val = BorderValues.Single, Size = 6, Color = "EEEEEE" },
                new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4, Color = "F5F5F5" },
                new InsideVerticalBorder { Val = BorderValues.Single, Size = 4, Color = "F5F5F5" }
            ),
            new TableWidth { Type = TableWidthUnitValues.Dxa, Width = "5000" },
            new TableLayout { Type = TableLayoutValues.Fixed });

        table.AppendChild(tableProperties);

        return table;
    }

    /// <summary>
    /// Each call appends one row, pairing cells and widths by index.
    /// </summary>
    private static void AppendTextRow(Table table, string[] cells, int[] widths)
    {
        // Apply Grid Columns to Table (so headers/first rows match data widths)
        if (table.GetFirstChild<TableGrid>() == null && widths.Length > 0)
        {
            var tableGrid = new TableGrid();
            // The number of grid columns follows cells, not widths: three cells with widths {2000,
            // 3000} give columns 2000, 3000 and 1200.
            for (int i = 0; i < cells.Length; i++)
            {
                int width = i < widths.Length ? widths[i] : 1200;
                tableGrid.AppendChild(new GridColumn { Width = width.ToString() });
            }
            // Insert TableGrid after TableProperties
            var tblProps = table.GetFirstChild<TableProperties>();
            // The table width becomes the sum of the widths used by the cells: widths {2000, 3000,
            // 4000} with two cells give 5000.
            if (tblProps != null)
            {
                 // Also update total table width
                 tblProps.TableWidth = new TableWidth { Type = TableWidthUnitValues.Dxa, Width = widths.Take(cells.Length).Sum().ToString() };
                // The grid goes right after the table properties because the schema orders tblPr
                // before tblGrid.
                table.InsertAfter(tableGrid, tblProps);
            }
            else
            {
                table.PrependChild(tableGrid);
            }
        }

        TableRow tableRow = new TableRow();
        // Each row is flagged as a header row and kept from splitting across pages.
        tableRow.AppendChild(new TableRowProperties(
            new TableHeader(),
            new CantSplit()));

        for (int i = 0; i < cells.Length; i++)
        {
            string cell = cells[i];
            int width = i < widths.Length ? widths[i] : 1200;

            // FontSize is in half-points, so 18 is 9 pt.
            var runProperties = new RunProperties(
                new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri" },
                new DocumentFormat.OpenXml.Wordprocessing.Bold(),
                new NoProof(),
                new FontSize { Val = "18" },
                new DocumentFormat.OpenXml.Wordprocessing.Color { Val = "404040" }
            );

            var paragraph = new Paragraph();
            paragraph.ParagraphProperties = new ParagraphProperties(
                new Justification { Val = JustificationValues.Center },
                new SpacingBetweenLines { Before = "0", After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto } // 240 is 100%
            );
            
            // Handle line breaks
            string[] lines = (cell ?? "").Split(new[] { "\n", "<br>", "<br/>" }, StringSplitOptions.None);
            // A null cell becomes one empty run; "a\nb" gives two runs with a Break between them.
            for (int j = 0; j < lines.Length; j++)
            {
                if (j > 0) paragraph.AppendChild(new Break());
                // The properties are cloned for each run because an OpenXML element can belong to
                // only one parent.
                paragraph.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Run(new Text(lines[j])) { RunProperties = (RunProperties)runProperties.CloneNode(true) });
            }

            // The cell width uses the same fallback as the grid, so cells line up with their
            // columns; margins are in twips.
            var tableCell = new TableCell(paragraph)
            { 
                TableCellProperties = new TableCellProperties(
                    new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width.ToString() },
                    new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                    new DocumentFormat.OpenXml.Wordprocessing.Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = "FFFFFF" },
                    new TableCellBorders(new BottomBorder { Val = BorderValues.Single, Size = 12, Color = "F5F5F5" }),
                    new TableCellMargin(
                        new TopMargin { Width = "100" },
                        new BottomMargin { Width = "100" },
                        new LeftMargin { Width = "108" },
                        new RightMargin { Width = "108" }
                    )
                )
            };

            tableRow.Append(tableCell);
        }

        // The row goes after any rows already in the table.
        table.Append(tableRow);
    }
}
