/*
 * Builds one Word table row from an array of cell strings and appends it to the given table. Each
 * value becomes a cell holding a single paragraph, with per-column width, alignment and bold taken
 * from parallel arrays. Optional vertical merge, bottom border and shading are then added to the
 * cell properties.
 */
using System;
using App.Strings;
using DocumentFormat.OpenXml.Wordprocessing;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    private static void AddTableRow(DocumentFormat.OpenXml.Wordprocessing.Table table, string[] values, int[] widthsDxa,
        JustificationValues[]? alignments = null, string? fillColor = null,
        MergedCellValues?[]? verticalMerges = null,
        bool isHeader = false, bool hideBottomBorder = false, bool[]? boldValues = null)
    {
        var row = new DocumentFormat.OpenXml.Wordprocessing.TableRow();
        // CantSplit keeps the whole row on one page rather than letting it break across pages.
        row.AppendChild(new TableRowProperties(new DocumentFormat.OpenXml.Wordprocessing.CantSplit()));

        for (var i = 0; i < values.Length; i++)
        {
            var val = values[i];
            // Missing entries in the parallel arrays fall back to defaults: with three values and
            // two widths, the third cell gets 1200 dxa, left alignment and no bold.
            var width = i < widthsDxa.Length ? widthsDxa[i] : 1200;
            var align = (alignments != null && i < alignments.Length) ? alignments[i] : JustificationValues.Left;
            bool isBold = (boldValues != null && i < boldValues.Length) ? boldValues[i] : false;

            var runProps = new RunProperties(
                new RunFonts { Ascii = StringTable.CachedString677(), HighAnsi = StringTable.CachedString677() },
                new NoProof(),
                new FontSize { Val = StringTable.SmallFontSize() },
                new Color { Val = StringTable.CachedString719() }
            );
            if (isBold) runProps.Append(new Bold());

            var paragraph = new Paragraph();
            paragraph.ParagraphProperties = new ParagraphProperties(
                new Justification { Val = align },
                new SpacingBetweenLines { Before = StringTable.ZeroSpacing(), After = StringTable.ZeroSpacing(), Line = StringTable.SingleLineSpacing(), LineRule = LineSpacingRuleValues.Auto },
                new KeepLines()
            );

            // KeepNext on header rows keeps them on the same page as the row that follows.
            if (isHeader) paragraph.ParagraphProperties.Append(new DocumentFormat.OpenXml.Wordprocessing.KeepNext());

            var text = val ?? string.Empty;
            // A null value becomes one empty run. "a\nb" gives two runs joined by a Break inside
            // the same paragraph. Vertical tab is treated as a line break too.
            var lines = text.Split(new[] { "\r\n", "\n", "\u000b" }, StringSplitOptions.None);
            for (var l = 0; l < lines.Length; l++)
            {
                if (l > 0) paragraph.AppendChild(new Break());
                // Each run gets its own deep copy of the run properties, because an OpenXml
                // element can belong to only one parent.
                var lineRun = new Run(new DocumentFormat.OpenXml.Wordprocessing.Text(lines[l]))
                {
                    RunProperties = (RunProperties)runProps.CloneNode(true)
                };
                paragraph.AppendChild(lineRun);
            }

            var cell = new DocumentFormat.OpenXml.Wordprocessing.TableCell(paragraph);
            var tcProps = new DocumentFormat.OpenXml.Wordprocessing.TableCellProperties(
                new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = width.ToString() },
                new TableCellVerticalAlignment { Val = TableVerticalAlignmentValues.Center },
                new TableCellMargin(
                    new TopMargin { Width = StringTable.CellMarginTwips() },
                    new BottomMargin { Width = StringTable.CellMarginTwips() },
                    new LeftMargin { Width = StringTable.CellMarginSideTwips() },
                    new RightMargin { Width = StringTable.CellMarginSideTwips() }
                )
            );

            // Vertical merge support
            if (verticalMerges != null && i < verticalMerges.Length && verticalMerges[i].HasValue)
            {
                // A null entry leaves the cell unmerged, so only the listed columns take part in a
                // merge.
                tcProps.Append(new VerticalMerge { Val = verticalMerges[i].Value });
            }

            if (hideBottomBorder)
            {
                // Replaces the cell's bottom edge with a single 8-eighths-point line in the
                // StringTable color.
                tcProps.Append(new TableCellBorders(
                    new BottomBorder { Val = BorderValues.Single, Size = 8U, Color = StringTable.WhiteColor() }
                ));
            }

            // Shading is skipped for a blank fillColor and for the StringTable value compared
            // here.
            if (!string.IsNullOrWhiteSpace(fillColor) && fillColor != StringTable.CachedString699())
            {
                tcProps.Append(new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = fillColor });
            }

            cell.TableCellProperties = tcProps;
            row.Append(cell);
        }

        table.Append(row);
    }
}
