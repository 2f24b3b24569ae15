/*
 * Builds Excel workbooks with ClosedXML and returns the path of each saved file.
 * ExportAllSubscribersAsync reads subscribers through EF Core, optionally keeps only one file
 * name, sorts them by phone number and writes a 13-column sheet with a styled header row. It then
 * saves to a timestamped name inside the given folder. Every other method copies its arguments
 * into a state object and passes that object's parameterless export method to Task.Run, so the
 * workbook is built on the thread pool. These methods log the request first and return the path
 * that the export method produces.
 */
using App.Strings;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using GartaTro.UI.Models;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.ContactAnalysis;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GartaTro.UI.Services.Export;

public partial class ExcelExportService
{
    /// <summary>
    /// Abone listesini dışa aktarır
    /// </summary>
    public async Task<string> ExportAllSubscribersAsync(string fileNameFilter, string outputFolder)
    {
        // The start is logged outside the try block, so this entry is written even if the query
        // fails.
        Serilog.Log.Information(StringTable.oad());
        try
        {
            var query = dbContext.Subscribers.AsQueryable();
            // A null or empty filter adds no Where clause, so every subscriber is exported;
            // otherwise only exact FileName matches are kept.
            if (!string.IsNullOrEmpty(fileNameFilter))
            {
                query = query.Where(s => s.FileName == fileNameFilter);
            }
            // The whole filtered result is loaded into memory before any cell is written.
            var subscribers = await query
                .OrderBy(s => s.PhoneNumber)
                .ToListAsync();

            // The using declaration disposes the workbook when the method exits, after SaveAs has
            // run or an exception has been thrown.
            using var workbook = new XLWorkbook();
            var worksheet = workbook.Worksheets.Add(StringTable.nue());

            // Header cells fill row 1, columns 1 to 13, in the same order as the subscriber
            // properties written below. The styled range covers exactly these 13 columns, so
            // adding a column means widening that range too.
            worksheet.Cell(1, 1).Value = StringTable.lja();
            worksheet.Cell(1, 2).Value = StringTable.oae();
            worksheet.Cell(1, 3).Value = StringTable.oaf();
            worksheet.Cell(1, 4).Value = StringTable.oag();
            worksheet.Cell(1, 5).Value = StringTable.nui();
            worksheet.Cell(1, 6).Value = StringTable.nuj();
            worksheet.Cell(1, 7).Value = StringTable.nti();
            worksheet.Cell(1, 8).Value = StringTable.ntj();
            worksheet.Cell(1, 9).Value = StringTable.ntk();
            worksheet.Cell(1, 10).Value = StringTable.nul();
            worksheet.Cell(1, 11).Value = StringTable.oah();
            worksheet.Cell(1, 12).Value = StringTable.oai();
            worksheet.Cell(1, 13).Value = StringTable.oaj();

            // Header style
            var headerRange = worksheet.Range(1, 1, 1, 13);
            headerRange.Style.Font.Bold = true;
            headerRange.Style.Fill.BackgroundColor = XLColor.LightBlue;
            headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

            // Data starts on row 2, directly below the header. With no subscribers the loop never
            // runs and the sheet holds only the header.
            int row = 2;
            foreach (var subscriber in subscribers)
            {
                worksheet.Cell(row, 1).Value = subscriber.PhoneNumber;
                worksheet.Cell(row, 2).Value = subscriber.Name;
                worksheet.Cell(row, 3).Value = subscriber.Surname;
                worksheet.Cell(row, 4).Value = subscriber.IdentityNo;
                worksheet.Cell(row, 5).Value = subscriber.BirthDate;
                worksheet.Cell(row, 6).Value = subscriber.BirthPlace;
                worksheet.Cell(row, 7).Value = subscriber.City;
                worksheet.Cell(row, 8).Value = subscriber.District;
                worksheet.Cell(row, 9).Value = subscriber.Address;
                worksheet.Cell(row, 10).Value = subscriber.Operator;
                worksheet.Cell(row, 11).Value = subscriber.SubscriptionStartDate;
                worksheet.Cell(row, 12).Value = subscriber.SubscriptionEndDate;
                worksheet.Cell(row, 13).Value = subscriber.Status;
                row++;
            }
            // Column widths are fitted after all rows are written, so they account for every value
            // and not only the header.
            worksheet.Columns().AdjustToContents();

            // The name is a fixed prefix plus the current local time, formatted with a table
            // pattern, plus a suffix, all joined onto outputFolder.
            string fileName = Path.Combine(
                outputFolder,
                StringTable.oak() + DateTime.Now.ToString(StringTable.nla()) + StringTable.nst());
            workbook.SaveAs(fileName);
            Serilog.Log.Information(StringTable.oal(), fileName);

            return fileName;
        }
        catch (Exception ex)
        {
            // The error is logged and then rethrown with a bare throw, so callers get the original
            // exception and stack trace.
            Serilog.Log.Error(ex, StringTable.oam());
            throw;
        }
    }

    public async Task<string> ExportToExcelAsync(Subscriber subscriber, IEnumerable<ViewModels.ContactDisplayItem> contacts, IEnumerable<ViewModels.BaseStationDisplayItem> baseStations, IEnumerable<ViewModels.ImeiDisplayItem> imeis, IEnumerable<ViewModels.SameNameSubscriber> sameNameSubscribers, string filePath)
    {
        // Bundling the arguments lets Task.Run call a method that takes no parameters. The
        // workbook itself is written inside ExportSubscriberWorkbook.
        var export = new SubscriberExportState
        {
            Subscriber = subscriber,
            Contacts = contacts,
            BaseStations = baseStations,
            Imeis = imeis,
            SameNameSubscribers = sameNameSubscribers,
            FilePath = filePath
        };
        Serilog.Log.Information(StringTable.oab(), export.FilePath);
        // The returned string is whatever ExportSubscriberWorkbook returns once it finishes on the
        // thread pool.
        return await Task.Run<string>(export.ExportSubscriberWorkbook);
    }

    /// <summary>
    /// Baz İstasyonu verilerini dışa aktarır - Common CGI Comparison
    /// </summary>
    public async Task<string> ExportCommonBaseStationAsync(string analyzedSubscriberNames, IEnumerable<ViewModels.CommonBaseStationDisplayItem> stations, string filePath)
    {
        // The same pattern applies here: the inputs are copied into an object and its
        // WriteWorkbook method runs on the thread pool.
        var input = new BaseStationReportInput
        {
            AnalyzedSubscriberNames = analyzedSubscriberNames,
            Stations = stations,
            FilePath = filePath
        };
        Serilog.Log.Information(StringTable.nzx(), input.FilePath);
        return await Task.Run<string>(input.WriteWorkbook);
    }

    /// <summary>
    /// Rehber verilerini dışa aktarır - Common Contact Comparison
    /// </summary>
    public async Task<string> ExportCommonContactAsync(string subscriberName, IEnumerable<ViewModels.CommonContactDisplayItem> contacts, string filePath)
    {
        // SaveReport on this input object produces both the file and the returned path.
        var input = new ContactReportInput
        {
            SubscriberName = subscriberName,
            Contacts = contacts,
            FilePath = filePath
        };
        Serilog.Log.Information(StringTable.nzy(), input.FilePath);
        return await Task.Run<string>(input.SaveReport);
    }

    public async Task<string> ExportCoLocationResultsAsync(List<CoLocationResult> data, string filePath)
    {
        // The filePath parameter is stored in the CoLocationOutputDirectory property as it stands.
        var export = new CoLocationExportData
        {
            CoLocationResults = data,
            CoLocationOutputDirectory = filePath
        };
        Serilog.Log.Information(StringTable.nzw());
        return await Task.Run<string>(export.SaveReport);
    }

    public async Task<string> ExportInvestigationGraphAsync(
        GartaTro.UI.Services.Graph.ContactStatistics statistics,
        List<ContactRelation> relations,
        string outputFolder)
    {
        // The statistics, relations and output folder travel together so SaveContactReport can run
        // without arguments.
        var context = new ContactReportContext
        {
            Statistics = statistics,
            Relations = relations,
            OutputFolder = outputFolder
        };
        Serilog.Log.Information(StringTable.nzz());
        return await Task.Run<string>(context.SaveContactReport);
    }

    public async Task<string> ExportMatchedContactsAsync(List<string> selectedColumns, string firstSuffix, string secondSuffix, List<MatchedContactRecord> contactRecords, string contactOutputDirectory)
    {
        // Both suffixes are logged below and handed to the writer along with the selected columns
        // and records.
        var writer = new ContactAnalysisExportWriter
        {
            SelectedColumns = selectedColumns,
            FirstSuffix = firstSuffix,
            SecondSuffix = secondSuffix,
            ContactRecords = contactRecords,
            ContactOutputDirectory = contactOutputDirectory
        };
        Serilog.Log.Information(StringTable.oaa(), writer.FirstSuffix, writer.SecondSuffix);
        return await Task.Run<string>(writer.WriteContactAnalysisReport);
    }

    public async Task<string> ExportSubscriberRouteAnalysisAsync(SubscriberRouteAnalysis analysis, string filePath)
    {
        var input = new RouteAnalysisInput
        {
            Analysis = analysis,
            FilePath = filePath
        };
        // Analysis is dereferenced here on the calling thread, so a null analysis throws before
        // any background work starts.
        Serilog.Log.Information(StringTable.oac(), input.Analysis.PhoneNumber);
        return await Task.Run<string>(input.SaveRouteWorkbook);
    }

    /// <summary>
    /// Kronoloji verilerini Excel'e dışa aktarır
    /// </summary>
    public async Task<string> ExportTimelineRecordsAsync(string analyzedSubscriberNames, IEnumerable<TimelineRecord> records, string filePath)
    {
        // ExportTimeline receives the subscriber names, records and path through this context and
        // returns the saved file's path.
        var context = new TimelineExportContext
        {
            AnalyzedSubscriberNames = analyzedSubscriberNames,
            Records = records,
            FilePath = filePath
        };
        Serilog.Log.Information(StringTable.oan(), context.FilePath);
        return await Task.Run<string>(context.ExportTimeline);
    }
}
