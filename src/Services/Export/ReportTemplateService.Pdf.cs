using System;
using System.Collections.Generic;
using System.Linq;
using App.Strings;
using GartaTro.UI.Models.Analysis;
using GartaTro.UI.Models.Reporting;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace GartaTro.UI.Services.Export;

public partial class ReportTemplateService
{
    /// <summary>
    /// Draws the PDF report section by section on one running page cursor; each Add… call
    /// continues where the previous one stopped, and CreatePdfReportAsync picks the sections.
    /// </summary>
    private sealed class PdfReportGenerator
    {
        private readonly ReportTemplate _template;
        private readonly CollectiveReportData _data;
        private readonly PageCursor _cursor;
        private readonly XFont _bodyFont = new XFont(StringTable.CachedString677(), 11, XFontStyle.Regular);
        private readonly XSolidBrush _bodyBrush = new XSolidBrush(XColor.FromArgb(15, 23, 42));

        public PdfReportGenerator(PdfDocument document, ReportTemplate template, CollectiveReportData data)
        {
            _template = template;
            _data = data;
            _cursor = new PageCursor(document);
        }

        public void AddCoverPage()
        {
            var titleFont = new XFont(StringTable.CachedString677(), 16, XFontStyle.Bold);
            DrawWrappedText(_cursor, (_template.CourtName ?? string.Empty).ToUpper(), titleFont, _bodyBrush, 4, XStringFormats.TopCenter, 20);
            DrawWrappedText(_cursor, (_template.CourtCity ?? string.Empty).ToUpper(), titleFont, _bodyBrush, 12, XStringFormats.TopCenter, 20);
            DrawWrappedText(_cursor, "BİLİRKİŞİ RAPORU", titleFont, _bodyBrush, 16, XStringFormats.TopCenter, 20);
            DrawLabeledValueBox(_cursor, "Dosya No", _template.CaseNo);
            DrawLabeledValueBox(_cursor, "Bilirkişi", $"{_template.ExpertName} ({_template.ExpertTitle})");
            DrawLabeledValueBox(_cursor, "Sicil No", _template.ExpertRegistrationNo);
            DrawLabeledValueBox(_cursor, "Konu", _template.ReportSubject);
            DrawLabeledValueBox(_cursor, "Rapor Tarihi", DateTime.Now.ToString("dd.MM.yyyy"));
            _cursor.NewPage();
        }

        public void AddExecutiveSummary()
        {
            DrawHeading(_cursor, "YÖNETİCİ ÖZETİ");
            DrawWrappedText(_cursor,
                $"{_data.Subscribers.Count} hat incelenmiştir. {_data.PairwiseCommunications.Count} hat çifti arasında doğrudan iletişim, " +
                $"{_data.CommonContacts.Count} ortak temas, {_data.SharedImeis.Count} ortak IMEI ve {_data.CoLocationResults.Count} ortak konum tespit edilmiştir.",
                _bodyFont, _bodyBrush);
        }

        public void AddSubscribersSection()
        {
            DrawHeading(_cursor, "İNCELENEN HATLAR VE ABONELER");
            foreach (var subscriber in _data.Subscribers)
            {
                DrawSubscriberDetails(_cursor, subscriber, null);
            }
        }

        public void AddPairwiseContactsSection()
        {
            DrawHeading(_cursor, "HATLAR ARASI İLETİŞİM");
            DrawSectionTable(new[] { "A Numara", "A Ad Soyad", "B Numara", "B Ad Soyad", "Arama", "SMS", "Süre" },
                _data.PairwiseCommunications.Select(p => new[] { p.NumberA, p.NameA, p.NumberB, p.NameB, p.TotalCalls.ToString(), p.TotalSms.ToString(), p.TotalDuration }),
                new double[] { 75, 95, 75, 95, 45, 45, 60 });
        }

        public void AddCommonContactsSection()
        {
            DrawHeading(_cursor, "ORTAK TEMASLAR");
            DrawSectionTable(new[] { "Numara", "Ad Soyad", "Eşleşen Abone", "Toplam Arama", "Detay" },
                _data.CommonContacts.Select(c => new[] { c.PhoneNumber, c.FullName, c.MatchingSubscriberCount.ToString(), c.TotalCalls.ToString(), c.ContactDetails }),
                new double[] { 80, 110, 60, 60, 180 });
        }

        public void AddSharedImeisSection()
        {
            DrawHeading(_cursor, "ORTAK IMEI KULLANIMI");
            DrawSectionTable(new[] { "IMEI", "Kullanan Numaralar", "Toplam Kullanım", "İlk Kullanım", "Son Kullanım", "Kapsam" },
                _data.SharedImeis.Select(i => new[] { i.IMEI, string.Join(", ", i.ConsumingNumbers), i.TotalUsageCount.ToString(), i.FirstUsageDate, i.LastUsageDate, i.ScopeBadge }),
                new double[] { 90, 120, 55, 75, 75, 70 });
        }

        public void AddCoLocationsSection()
        {
            DrawHeading(_cursor, "ORTAK KONUM (BİRLİKTELİK) TESPİTLERİ");
            if (_data.CoLocationResults.Count == 0)
                DrawWrappedText(_cursor, "Bu bölüm için kayıt bulunamadı.", _bodyFont, _bodyBrush);
            else
                DrawCoLocationTable(_cursor, _data.CoLocationResults);
        }

        public void AddConclusionSection()
        {
            DrawHeading(_cursor, "SONUÇ VE KANAAT");
            DrawWrappedText(_cursor, _template.IncidentDetailsText ?? _data.IncidentDetailsText, _bodyFont, _bodyBrush);
            DrawWrappedText(_cursor, "Yukarıdaki tespitler, incelenen HTS kayıtlarına dayanılarak hazırlanmış olup takdiri Sayın Mahkemeye arz olunur.",
                _bodyFont, _bodyBrush, 20);
            DrawWrappedText(_cursor, _template.ExpertName, new XFont(StringTable.CachedString677(), 11, XFontStyle.Bold), _bodyBrush, 2, XStringFormats.TopRight);
            DrawWrappedText(_cursor, _template.ExpertTitle, _bodyFont, _bodyBrush, 2, XStringFormats.TopRight);
            DrawWrappedText(_cursor, $"Sicil No: {_template.ExpertRegistrationNo}", _bodyFont, _bodyBrush, 2, XStringFormats.TopRight);
        }

        /// <summary>
        /// An empty list writes a "no record" line instead of an empty table.
        /// </summary>
        private void DrawSectionTable(string[] headers, IEnumerable<string[]> rows, double[] widths)
        {
            var rowList = rows.ToList();
            if (rowList.Count == 0)
                DrawWrappedText(_cursor, "Bu bölüm için kayıt bulunamadı.", _bodyFont, _bodyBrush);
            else
                DrawTable(_cursor, headers, rowList, widths);
        }
    }
}
