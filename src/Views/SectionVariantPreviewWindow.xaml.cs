/*
 * Shows a preview of the layout variants offered for one report section and lets the user pick one
 * of them. The constructor fills the header text and the variant ComboBox from the
 * ReportSectionItem, then renders the section's current LayoutVariant, and each later ComboBox
 * change renders again. Rendering dispatches on SectionType to a builder that picks a branch by
 * keywords in the variant name, sets five explanation TextBlocks and builds a DataTable of fixed
 * sample rows. SetPreviewSource hands that table to the grid, and the grid's AutoGeneratingColumn
 * handler rebinds and styles each column it creates. Only the Apply button writes the chosen
 * variant back into the section object.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GartaTro.UI.Models.Reporting;

namespace GartaTro.UI.Views
{
    public partial class SectionVariantPreviewWindow : Window
    {
        /// <summary>
        /// The section object the caller passed in, kept by reference. The generic preview reads
        /// its Title, IntroductoryText and Columns, and BtnApply_Click writes LayoutVariant
        /// straight into it, so the caller sees the choice without copying anything back. The
        /// variant previews themselves never change it.
        /// </summary>
        private readonly ReportSectionItem _section;
        /// <summary>
        /// Starts true so that SelectionChanged events raised while the constructor fills the
        /// ComboBox are ignored. The constructor sets it to false once the ComboBox is populated.
        /// After that, every selection change renders a preview.
        /// </summary>
        private bool _isInitializing = true;

        /// <summary>
        /// Expects a non-null section with a non-null Title. section.Title.Split runs before any
        /// check, so a null section or a null Title throws NullReferenceException here.
        /// </summary>
        public SectionVariantPreviewWindow(ReportSectionItem section)
        {
            // Must run first because every Txt*, CmbVariants and GridSamplePreview field used
            // below is created by the XAML loader. Touching them earlier would dereference null.
            InitializeComponent();
            // Stored before any preview is built, because LoadVariantPreview and the generic
            // builder read _section rather than the constructor parameter.
            _section = section;

            // The raw title is shown first. The icon split below may replace it with the text
            // after the first space.
            TxtSectionTitle.Text = section.Title;
            // A null Description just leaves the TextBlock empty, since assigning null to
            // TextBlock.Text is allowed.
            TxtSectionDescription.Text = section.Description;

            // Extract icon from title if present
            var parts = section.Title.Split(new[] { ' ' }, 2);
            // Split with a count of 2 yields at most two parts, so every space after the first
            // stays inside parts[1]. The first token becomes the icon when it is at most three
            // UTF-16 chars long, which covers emoji stored as surrogate pairs. For example, "📊
            // Ortak Temaslar" gives icon "📊" and title "Ortak Temaslar". The test is on length
            // only, so an ordinary first word of up to three letters is also moved into the icon
            // slot. A title with no space yields one part and is shown unchanged.
            if (parts.Length > 1 && parts[0].Length <= 3)
            {
                // TxtSectionIcon is only assigned in this branch. When no icon is found it keeps
                // whatever the XAML gave it.
                TxtSectionIcon.Text = parts[0];
                // Replaces the full title set above with the remainder, so the icon does not
                // appear twice.
                TxtSectionTitle.Text = parts[1];
            }

            // Populate ComboBox with the available variants
            CmbVariants.ItemsSource = section.AvailableVariants;
            // Both this assignment and the ItemsSource assignment can raise SelectionChanged,
            // which the handler ignores while _isInitializing is still true. That keeps the
            // preview from being built twice during construction.
            CmbVariants.SelectedItem = section.LayoutVariant;

            // Cleared only after the ComboBox is fully populated and before the explicit load
            // below. From here on, user selections trigger previews through the handler.
            _isInitializing = false;

            // Load initial preview
            LoadVariantPreview(section.LayoutVariant);
        }

        /// <summary>
        /// Re-renders the preview each time the user picks another variant. Nothing is stored on
        /// the section here; that happens only in BtnApply_Click.
        /// </summary>
        private void CmbVariants_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Swallows the events caused by the constructor's ItemsSource and SelectedItem
            // assignments. The constructor renders the initial variant itself.
            if (_isInitializing) return;

            // The pattern test skips a null selection, for example when the items are cleared, and
            // any non-string item, so LoadVariantPreview never receives null from this path.
            if (CmbVariants.SelectedItem is string selectedVariant)
            {
                // Each call rebuilds all explanation text and a new DataTable from scratch. No
                // state from the previous variant carries over.
                LoadVariantPreview(selectedVariant);
            }
        }

        // ===== DYNAMIC VARIANT PREVIEW GENERATOR =====

        private void LoadVariantPreview(string variant)
        {
            // The badge is set before dispatching, so it shows the variant name even for section
            // types handled by the generic builder.
            TxtVariantNameBadge.Text = variant;

            // Uses exact ordinal string equality, so the match is case-sensitive and a null or
            // unrecognised SectionType falls through to LoadGenericSectionPreview. The five
            // specific builders call variant.Contains, so they throw NullReferenceException if
            // variant is null, while the generic builder only interpolates it.
            if (_section.SectionType == "PairwiseContacts")
            {
                // Each branch below hands the same variant string to a builder that writes the
                // same five TextBlocks and ends by calling SetPreviewSource. Adding a section type
                // therefore means adding a builder that follows that contract and a branch here.
                LoadPairwiseVariantPreview(variant);
            }
            else if (_section.SectionType == "CommonContacts")
            {
                LoadCommonContactsVariantPreview(variant);
            }
            else if (_section.SectionType == "SharedImei")
            {
                LoadSharedImeiVariantPreview(variant);
            }
            else if (_section.SectionType == "CoLocation")
            {
                LoadCoLocationVariantPreview(variant);
            }
            else if (_section.SectionType == "EventDayTimeline")
            {
                LoadEventDayTimelineVariantPreview(variant);
            }
            else
            {
                LoadGenericSectionPreview(variant);
            }
        }

        /// <summary>
        /// Picks one of four pairwise-contact layouts by substring tests on the variant name. The
        /// tests are ordinal and case-sensitive and run in order, so the first match wins and
        /// anything unmatched gets the classic summary table. For example, a name containing both
        /// "Matris" and "Kronolojik" shows the matrix layout. A name containing "Karşı BAZ" lands
        /// in the first, directional branch even though the chronological layout also describes
        /// counter base stations.
        /// </summary>
        private void LoadPairwiseVariantPreview(string variant)
        {
            // Every column below is added by name only, which makes it a string column. Rows are
            // then filled with string literals in column order.
            var dt = new DataTable();

            // The first branch lists three alternative keywords, so several differently named
            // variants share this nine-column directional layout.
            if (variant.Contains("9 Sütun") || variant.Contains("Yönlü") || variant.Contains("Karşı BAZ"))
            {
                TxtStandardType.Text = "⚖️ Ağır Ceza & Savcılık Standart Formatı";
                // The explanation strings use "\n" to break into bullet lines inside a single
                // TextBlock. The same pattern is used in every builder.
                TxtVariantExplanation.Text = "• Arayan ve aranma sürelerini, çağrı adetlerini ve karşılıklı SMS sayılarını taraflar bazında yönlü olarak ayrıştırır.\n" +
                                             "• Mahkeme heyetine kimin kimi ne kadar aradığı, hangi tarafın aramaları başlattığı ve iletişimdeki hiyerarşi/inisiyatif bilgisini net biçimde sunar.\n" +
                                             "• Adli bilişim raporlarında en çok talep edilen resmi 9 sütunlu süre dağılım yapısıdır.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Ağır Ceza Mahkemeleri, TCK 220 Örgütlü Suç İddianameleri, Nitelikli Dolandırıcılık, Terör & Organize Suç Soruşturmaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: 9 Sütunlu Yönlü Arama/Aranma & Süre Dağılım Tablosu";
                TxtSampleTableIntro.Text = "Hedef abonelerin birbirleri arasındaki arama/aranma süre ve adetleri ile SMS sayıları yönlü adli dağılım dökümü:";

                // The nine columns must line up one-to-one with the nine values in each Rows.Add
                // call below. DataRowCollection.Add throws ArgumentException when given more
                // values than there are columns.
                dt.Columns.Add("Kayıtlı Şahıs (A)");
                dt.Columns.Add("Hat No (A)");
                dt.Columns.Add("Hedef Şahıs / Hat (B)");
                dt.Columns.Add("Arama (A→B)");
                dt.Columns.Add("Arama Süresi");
                dt.Columns.Add("Aranma (B→A)");
                dt.Columns.Add("Aranma Süresi");
                dt.Columns.Add("SMS (A / B)");
                dt.Columns.Add("Toplam İletişim");

                // The sample figures are internally consistent: 14 outgoing plus 4 incoming calls
                // gives 18 calls, 00:48:20 plus 00:12:15 gives 01:00:35, and 6 plus 2 SMS gives 8.
                // The other rows follow the same arithmetic.
                dt.Rows.Add("Ahmet YILMAZ", "0532 111 22 33", "Mehmet DEMİR (0542 333 44 55)", "14 Adet", "00:48:20 (2.900 sn)", "4 Adet", "00:12:15 (735 sn)", "6 / 2", "18 Çağrı (01:00:35) | 8 SMS");
                dt.Rows.Add("Ahmet YILMAZ", "0532 111 22 33", "Serkan ŞAHAN (0505 777 88 99)", "8 Adet", "00:22:10 (1.330 sn)", "9 Adet", "00:31:40 (1.900 sn)", "1 / 4", "17 Çağrı (00:53:50) | 5 SMS");
                dt.Rows.Add("Mehmet DEMİR", "0542 333 44 55", "Serkan ŞAHAN (0505 777 88 99)", "2 Adet", "00:03:45 (225 sn)", "1 Adet", "00:01:10 (70 sn)", "0 / 0", "3 Çağrı (00:04:55) | 0 SMS");
            }
            else if (variant.Contains("Matris"))
            {
                TxtStandardType.Text = "🕸️ Ağ / Network İlişki Matrisi";
                TxtVariantExplanation.Text = "• Şüpheli ve sanıkların birbirleriyle olan tüm temas yoğunluğunu N x N çapraz matris tablosu halinde tek bakışta gösterir.\n" +
                                             "• Dosyada çok sayıda (3 veya daha fazla) hedef şahsın bulunduğu durumlarda tüm şebekenin iletişim sıklığını ve süresini tek bir tabloda özetler.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: 3+ Sanıklı Toplu / Örgütlü Suç Dosyaları, Çete Soruşturmaları, Geniş Kapsamlı Şebeke Analizleri.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Çapraz İletişim Matrisi (N × N Network Matrisi)";
                TxtSampleTableIntro.Text = "Hedef abonelerin birbirleriyle gerçekleştirdikleri toplam görüşme ve mesajlaşma temas matrisi:";

                // The layout is an N × N table: one header column for the row line, one column per
                // target line, and a total column. Three target lines give five columns.
                dt.Columns.Add("Şüpheli / Hedef Hat");
                dt.Columns.Add("Ahmet YILMAZ (532..)");
                dt.Columns.Add("Mehmet DEMİR (542..)");
                dt.Columns.Add("Serkan ŞAHAN (505..)");
                dt.Columns.Add("Toplam Temas");

                // The totals column sums the off-diagonal cells of the row. For this row, 18 + 17
                // = 35 calls, 01:00:35 + 00:53:50 = 01:54:25, and 8 + 5 = 13 SMS. The diagonal
                // holds a placeholder and the matrix is symmetric, so cell (A,B) equals cell
                // (B,A).
                dt.Rows.Add("Ahmet YILMAZ (532..)", "— (Kendi)", "18 Çağrı (01:00:35)\n8 SMS", "17 Çağrı (00:53:50)\n5 SMS", "35 Çağrı (01:54:25) | 13 SMS");
                dt.Rows.Add("Mehmet DEMİR (542..)", "18 Çağrı (01:00:35)\n8 SMS", "— (Kendi)", "3 Çağrı (00:04:55)\n0 SMS", "21 Çağrı (01:05:30) | 8 SMS");
                dt.Rows.Add("Serkan ŞAHAN (505..)", "17 Çağrı (00:53:50)\n5 SMS", "3 Çağrı (00:04:55)\n0 SMS", "— (Kendi)", "20 Çağrı (00:58:45) | 5 SMS");
            }
            else if (variant.Contains("Kronolojik"))
            {
                TxtStandardType.Text = "⏱️ Kronolojik Baz ve Olay Akışı";
                TxtVariantExplanation.Text = "• Hedef hatların birbirleriyle gerçekleştirdiği her bir iletişimi saniyesi saniyesine kronolojik zaman akışıyla listeler.\n" +
                                             "• Her görüşmede arayan tarafın bağlandığı Baz İstasyonu ile aranan tarafın o andaki Karşı Baz İstasyonunu yan yana gösterir.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Cinayet, Gasp, Hırsızlık, Olay Anı ve Kaçış Güzergahı Tespiti Gerektiren Somut Olay Dosyaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Kronolojik Çağrı & Karşı BAZ Sinyal Akışı";
                TxtSampleTableIntro.Text = "Hedef hatlar arasında gerçekleşen iletişimin tarih, saat ve karşılıklı baz istasyonu bazında kronolojik dökümü:";

                // Seven columns, so each row below must pass seven values. The SMS row uses "-"
                // for the duration because a message has no call length.
                dt.Columns.Add("Tarih / Saat");
                dt.Columns.Add("Arayan / Gönderen");
                dt.Columns.Add("Arayan BAZ İstasyonu");
                dt.Columns.Add("Aranan / Alıcı");
                dt.Columns.Add("Karşı BAZ İstasyonu");
                dt.Columns.Add("Süre");
                dt.Columns.Add("Tür");

                dt.Rows.Add("25.10.2023 13:14:02", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / HEYKEL (40.18, 29.06)", "Mehmet DEMİR (542..)", "BURSA NİLÜFER / FSM (40.21, 28.98)", "00:03:12", "GSM");
                dt.Rows.Add("25.10.2023 13:45:18", "Mehmet DEMİR (542..)", "BURSA NİLÜFER / FSM (40.21, 28.98)", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / KENT MEYDANI", "00:01:45", "GSM");
                dt.Rows.Add("25.10.2023 14:02:11", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / KENT MEYDANI", "Mehmet DEMİR (542..)", "BURSA OSMANGAZİ / KENT MEYDANI", "-", "SMS");
                dt.Rows.Add("25.10.2023 14:10:55", "Serkan ŞAHAN (505..)", "BURSA İNEGÖL / MERKEZ (40.08, 29.51)", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / OTOGAR (40.25, 29.05)", "00:06:30", "GSM");
            }
            else
            {
                // This fallback also catches variant names that match none of the keywords above,
                // including an empty string.
                TxtStandardType.Text = "📄 Klasik Adli Özet Tablo";
                TxtVariantExplanation.Text = "• Şüpheli çiftler arasındaki toplam görüşme adedi, toplam görüşme süresi ve SMS adetlerini pratik biçimde sunar.\n" +
                                             "• Raporu uzatmadan hızlı ve özlü bir temas tablosu elde etmek isteyen adli incelemeler için idealdir.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Genel Ceza ve Hukuk Davaları, Kısa Bilirkişi İncelemeleri, İkili Şüpheli Dosyaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: 7 Sütunlu Özet Temas Tablosu (Mevcut Standart)";
                TxtSampleTableIntro.Text = "Hedef abonelerin birbirleri arasındaki arama ve mesajlaşma kayıtları dökümü:";

                // These column names differ from the directional layout's names. Columns whose
                // header contains "Çağrı", "Süre" or "SMS" are centred by
                // GridSamplePreview_AutoGeneratingColumn, so the centring follows the header text
                // rather than the layout.
                dt.Columns.Add("Numara A");
                dt.Columns.Add("İsim A");
                dt.Columns.Add("Numara B");
                dt.Columns.Add("İsim B");
                dt.Columns.Add("Çağrı");
                dt.Columns.Add("Süre");
                dt.Columns.Add("SMS");

                dt.Rows.Add("0532 111 22 33", "Ahmet YILMAZ", "0542 333 44 55", "Mehmet DEMİR", "18", "01:00:35", "8");
                dt.Rows.Add("0532 111 22 33", "Ahmet YILMAZ", "0505 777 88 99", "Serkan ŞAHAN", "17", "00:53:50", "5");
                dt.Rows.Add("0542 333 44 55", "Mehmet DEMİR", "0505 777 88 99", "Serkan ŞAHAN", "3", "00:04:55", "0");
            }

            // Every branch reaches this single call with a fully built table, so the grid is
            // replaced exactly once per render.
            SetPreviewSource(dt);
        }

        /// <summary>
        /// Same structure as the pairwise builder, with three keyword branches and a classic
        /// fallback for common third-party contacts. Matching is ordinal and case-sensitive, and
        /// the first matching branch wins.
        /// </summary>
        private void LoadCommonContactsVariantPreview(string variant)
        {
            var dt = new DataTable();

            // "Matris" is tested here before the priority keywords, so a name mentioning both a
            // matrix and a priority gets the column-per-target layout.
            if (variant.Contains("Matris") || variant.Contains("Ayrı Sütun"))
            {
                TxtStandardType.Text = "⚖️ Ağır Ceza / Örgütlü Suçlar Çapraz Matris Formatı";
                TxtVariantExplanation.Text = "• Ortak üçüncü şahısların her bir hedef şüpheli/abone ile olan iletişim adetlerini tek bir hücrede sıkıştırmak yerine, şüpheli bazında ayrı sütunlarda gösterir.\n" +
                                             "• Mahkeme heyeti ve savcılık makamı, ortak şahsın hangi şüpheliyle yoğun, hangisiyle zayıf temas kurduğunu yatay eksende tek bakışta karşılaştırabilir.\n" +
                                             "• İddianame ve gerekçeli kararlarda örgüt irtibatlarının şemalandırılması için en çok tercih edilen formatlardan biridir.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: TCK 220 Suç İşlemek Amacıyla Örgüt Kurma / Yönetme, Ağır Ceza Mahkemeleri, Çete & Şebeke Soruşturmaları, Nitelikli Dolandırıcılık.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Hedef Abone Bazında Ayrı Sütunlu Çapraz Dağılım Matrisi";
                TxtSampleTableIntro.Text = "Hedef abonelerin iki veya daha fazlası ile irtibat kuran ortak üçüncü şahısların her bir hedef abone bazında çağrı dağılım matrisi:";

                // Two identifying columns, one column per target line, then a total and an
                // intersection column, seven in all. The Rows.Add calls below each pass seven
                // values.
                dt.Columns.Add("İsim / Unvan");
                dt.Columns.Add("Telefon Numarası");
                dt.Columns.Add("Ahmet YILMAZ (532..)");
                dt.Columns.Add("Mehmet DEMİR (542..)");
                dt.Columns.Add("Serkan ŞAHAN (505..)");
                dt.Columns.Add("Toplam Çağrı");
                dt.Columns.Add("Kesişim");

                // The sample totals add up: 18 + 12 + 15 = 45 calls. The intersection column
                // states how many of the three target lines the contact reaches, so 3 of 3 is
                // shown as %100 and 2 of 3 as %67, since 66.7 is rounded up.
                dt.Rows.Add("Mustafa KAYA (Toptancı)", "0533 444 55 66", "18 Çağrı", "12 Çağrı", "15 Çağrı", "45 Çağrı", "3 Abone (%100)");
                // A dash marks a target line with no contact. Only two targets have calls, so the
                // intersection is 2 of 3.
                dt.Rows.Add("Ercan AY (Lojistik)", "0544 222 33 44", "8 Çağrı", "14 Çağrı", "—", "22 Çağrı", "2 Abone (%67)");
                dt.Rows.Add("Av. Kenan BİLGİN", "0505 111 88 99", "3 Çağrı", "—", "5 Çağrı", "8 Çağrı", "2 Abone (%67)");
                dt.Rows.Add("Hakan YILDIZ (Oto Kiralama)", "0555 999 00 11", "24 Çağrı", "19 Çağrı", "21 Çağrı", "64 Çağrı", "3 Abone (%100)");
            }
            else if (variant.Contains("Öncelik") || variant.Contains("Yoğunluk") || variant.Contains("Kritik"))
            {
                TxtStandardType.Text = "🎯 Kritiklik ve Öncelik Kırılımlı Adli Dağılım Formatı";
                TxtVariantExplanation.Text = "• Ortak şahısları kesişim derecesine (tüm abonelerle ortak olanlar vs ikili ortak olanlar) ve toplam arama hacmine göre hiyerarşik sınıflara ayırır.\n" +
                                             "• 🔴 Kritik (%100 Kesişim): Dosyadaki tüm şüphelilerle irtibatlı kilit şahısları en üste taşır.\n" +
                                             "• 🟡 Yüksek Öncelikli: Şüphelilerin çoğunluğuyla irtibatlı şahısları gruplar.\n" +
                                             "• ⚪ İkili Temas: Sadece iki şüpheli arasında kesişen temasları ayrı listeler.\n" +
                                             "• Yüzlerce satırlık listelerde mahkemenin doğrudan 'kilit şahıslara' odaklanmasını sağlar.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Kaçakçılık ve Organize Suçlar (KOM), Terör ve Uyuşturucu Ticareti, Finansal Suçlar ve Geniş Çaplı İddianameler.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Öncelik ve Yoğunluk Kırılımlı Ortak Temas Tablosu";
                TxtSampleTableIntro.Text = "Hedef aboneler arasındaki ortak temasların kesişim derecesi ve temas sıklığına göre öncelik kırılımlı dökümü:";

                // Six columns. The priority text in the first column carries its own emoji marker,
                // so no styling code is needed to colour the levels.
                dt.Columns.Add("Öncelik Seviyesi");
                dt.Columns.Add("İsim / Kurum");
                dt.Columns.Add("Telefon Numarası");
                dt.Columns.Add("Kesişen Abone");
                dt.Columns.Add("İletişim Dağılımı");
                dt.Columns.Add("Toplam");

                // Rows are listed with the full-intersection contacts first, matching the ordering
                // the explanation text describes. The ordering is only in the literal row order;
                // the code does not sort anything.
                dt.Rows.Add("🔴 Kritik (%100 Kesişim)", "Mustafa KAYA (Toptancı)", "0533 444 55 66", "3 / 3 Abone", "Ahmet Y. (18), Mehmet D. (12), Serkan Ş. (15)", "45 Çağrı");
                dt.Rows.Add("🔴 Kritik (%100 Kesişim)", "Hakan YILDIZ (Oto Kiralama)", "0555 999 00 11", "3 / 3 Abone", "Ahmet Y. (24), Mehmet D. (19), Serkan Ş. (21)", "64 Çağrı");
                dt.Rows.Add("🟡 Yüksek Öncelikli", "Ercan AY (Lojistik)", "0544 222 33 44", "2 / 3 Abone", "Ahmet Y. (8), Mehmet D. (14)", "22 Çağrı");
                dt.Rows.Add("⚪ İkili Temas", "Av. Kenan BİLGİN", "0505 111 88 99", "2 / 3 Abone", "Ahmet Y. (3), Serkan Ş. (5)", "8 Çağrı");
            }
            else if (variant.Contains("Rehber") || variant.Contains("Cross") || variant.Contains("Farklı Kayıt"))
            {
                TxtStandardType.Text = "🔍 Rehber Çaprazlama & Kod Adı / Paravan Tespiti Formatı";
                TxtVariantExplanation.Text = "• Ortak üçüncü şahsın farklı şüphelilerin telefon rehberlerinde veya kayıtlarında HANGİ İSİMLE kaydedildiğini yan yana karşılaştırır.\n" +
                                             "• Şüpheli A'nın 'Ahmet Dayı' diye kaydettiği numaranın, Şüpheli B'de 'Torbacı' veya 'Patron' olarak kayıtlı olup olmadığını deşifre eder.\n" +
                                             "• Kod adı kullanımı, paravan şahıs veya organize rollerin ortaya çıkartılmasında adli bilişim uzmanlarının en güçlü analiz araçlarından biridir.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Gizli Haberleşme, Kod Adı ve Paravan Kullanımı İddiası Olan Ağır Ceza Davaları, Siber Suçlar ve Narkotik Soruşturmaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Rehber Çaprazlama & Farklı Kayıt Tespiti Tablosu";
                TxtSampleTableIntro.Text = "Ortak üçüncü şahısların farklı hedef abonelerin rehber/iletişim kayıtlarında tespit edilen unvan, lakap ve kayıt farklılıkları dökümü:";

                // The note column packs a comparison across targets into one cell. The TextBlock
                // style applied at column generation wraps it instead of stretching the column.
                dt.Columns.Add("Tespit Edilen İsim");
                dt.Columns.Add("Telefon Numarası");
                dt.Columns.Add("Ortak Abone");
                dt.Columns.Add("Çağrı");
                dt.Columns.Add("Kayıtlı İsim / Rehber Çaprazlama Notu");
                dt.Columns.Add("Kritiklik");

                dt.Rows.Add("Mustafa KAYA", "0533 444 55 66", "3 Abone", "45", "⚠️ Farklı Kayıt: Ahmet Y. ('Mustafa Abi') vs Mehmet D. ('Toptancı') vs Serkan Ş. ('Patron')", "🔴 Kritik");
                dt.Rows.Add("Hakan YILDIZ", "0555 999 00 11", "3 Abone", "64", "Ahmet Y.: 'Hakan Rent', Mehmet D.: 'Hakan Rent', Serkan Ş.: 'Hakan Araba'", "🔴 Kritik");
                dt.Rows.Add("Ercan AY", "0544 222 33 44", "2 Abone", "22", "⚠️ Farklı Kayıt: Ahmet Y. ('Ercan Nakliye') vs Mehmet D. ('Dayıoğlu Ercan')", "🟡 Yüksek");
                dt.Rows.Add("Av. Kenan BİLGİN", "0505 111 88 99", "2 Abone", "8", "Ahmet Y.: 'Avukat Kenan', Serkan Ş.: 'Kenan Bey'", "⚪ İkili");
            }
            else
            {
                TxtStandardType.Text = "📄 Klasik Adli Özet Tablo";
                TxtVariantExplanation.Text = "• Hedef abonelerin birden fazlası ile irtibat kuran ortak üçüncü şahısları, toplam görüşme sayısına göre sıralar.\n" +
                                             "• Son sütunda hangi hedef abonelerle kaçar kez görüşüldüğünü özet metin olarak verir.\n" +
                                             "• Sade, kompakt ve az sayfada çok veri sunan standart bilirkişi formatıdır.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Asliye Ceza Mahkemeleri, Standart HTS İncelemeleri, Genel Savcılık Hazırlık Soruşturmaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: 5 Sütunlu Özet Dağılım Tablosu (Mevcut Standart)";
                TxtSampleTableIntro.Text = "Hedef abonelerin iki veya daha fazlası tarafından temas kurulan ortak üçüncü şahıs ve telefon hatları:";

                // Five columns. The distribution cell embeds "\n" to split the per-target counts
                // over two lines, which the wrapping cell style keeps visible.
                dt.Columns.Add("İsim / Unvan");
                dt.Columns.Add("Telefon Numarası");
                dt.Columns.Add("Ortak Abone");
                dt.Columns.Add("Toplam Çağrı");
                dt.Columns.Add("İletişim Dağılımı");

                dt.Rows.Add("Mustafa KAYA (Toptancı)", "0533 444 55 66", "3", "45", "Ahmet YILMAZ (18), Mehmet DEMİR (12)\nSerkan ŞAHAN (15)");
                dt.Rows.Add("Hakan YILDIZ (Oto Kiralama)", "0555 999 00 11", "3", "64", "Ahmet YILMAZ (24), Mehmet DEMİR (19)\nSerkan ŞAHAN (21)");
                dt.Rows.Add("Ercan AY (Lojistik)", "0544 222 33 44", "2", "22", "Ahmet YILMAZ (8), Mehmet DEMİR (14)");
                dt.Rows.Add("Av. Kenan BİLGİN", "0505 111 88 99", "2", "8", "Ahmet YILMAZ (3), Serkan ŞAHAN (5)");
            }

            // Same hand-off as in the other builders. The grid is cleared and regenerated for this
            // new table.
            SetPreviewSource(dt);
        }

        /// <summary>
        /// Chooses among four shared-device (IMEI) layouts by keyword, testing four keywords for
        /// the chronological handover branch first. First match wins, and anything unmatched falls
        /// back to the two-stage summary.
        /// </summary>
        private void LoadSharedImeiVariantPreview(string variant)
        {
            var dt = new DataTable();

            if (variant.Contains("Kronolojik") || variant.Contains("Geçiş") || variant.Contains("El Değiştirme") || variant.Contains("Nöbet"))
            {
                TxtStandardType.Text = "⏱️ Kronolojik Cihaz Geçiş & El Değiştirme Akışı";
                TxtVariantExplanation.Text = "• Ortak kullanılan cihazların şüpheliler veya üçüncü şahıslar arasındaki devir, el değiştirme ve nöbetleşe kullanım kronolojisini adım adım listeler.\n" +
                                             "• Bir şüphelinin cihazı ne zaman bırakıp diğer şüphelinin ne zaman devraldığını (veya eşzamanlı takıp takmadıklarını) somut adli zaman damgalarıyla ortaya koyar.\n" +
                                             "• Örgüt içi ortak operasyonel telefon veya suç aleti cihaz kullanımının ispatında en belirleyici tablodur.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Terör & Organize Suçlar, Suç Örgütü Davaları, Cinayet, Nitelikli Yağma & Hırsızlık Dosyaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Kronolojik Cihaz Geçiş ve El Değiştirme Akışı (Devir / Nöbet Analizi)";
                TxtSampleTableIntro.Text = "Tespit edilen ortak IMEI numaralarının şüpheliler ve şahıslar arasındaki kullanım tarih aralıkları ve devir kronolojisi:";

                // Six columns. Each device appears once per user period, so one IMEI spans several
                // rows in sequence.
                dt.Columns.Add("IMEI Numarası");
                dt.Columns.Add("Kullanan Şahıs / Hat");
                dt.Columns.Add("İlk Tespit Tarihi");
                dt.Columns.Add("Son Tespit Tarihi");
                dt.Columns.Add("Toplam Sinyal");
                dt.Columns.Add("Cihaz Geçiş & Devir Notu");

                // The sample periods do not overlap: the second user's first detection comes after
                // the first user's last detection. That gap is what the handover note column
                // labels.
                dt.Rows.Add("358921098471234", "Ahmet YILMAZ (0532 111 22 33)", "10.10.2023 09:15", "18.10.2023 21:40", "142 Sinyal", "İlk Kullanıcı (Kayıt Başlangıcı)");
                dt.Rows.Add("358921098471234", "Mehmet DEMİR (0542 333 44 55)", "19.10.2023 08:30", "28.10.2023 19:12", "98 Sinyal", "🔄 Devir / El Değiştirme (Ahmet Y. Sonrası)");
                dt.Rows.Add("354112087654321", "Serkan ŞAHAN (0505 777 88 99)", "15.10.2023 11:20", "25.10.2023 18:05", "74 Sinyal", "Hedef Abone Kullanımı");
                dt.Rows.Add("354112087654321", "Kadir KURT (3. Şahıs - 0544 999 11 22)", "26.10.2023 10:14", "30.10.2023 22:50", "41 Sinyal", "🔄 Devir (3. Şahsa Geçiş)");
            }
            else if (variant.Contains("Matris") || variant.Contains("Çapraz"))
            {
                TxtStandardType.Text = "🕸️ Hedef Abone - Cihaz Dağılım Matrisi";
                TxtVariantExplanation.Text = "• İncelenen her bir IMEI numarasını satırlarda, hedef sanıkları/aboneleri ise sütunlarda konumlandırarak cihaz kullanım yoğunluğunu matris olarak gösterir.\n" +
                                             "• Hangi sanığın hangi cihazı kaç sinyal boyunca kullandığını ve cihazın kaç farklı şüpheli tarafından ortak paylaşıldığını tek tabloda sunar.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: 3+ Sanıklı Çete ve Şebeke Dosyaları, Çoklu IMEI / Operasyonel Telefon Kullanımı İddiası Olan Ağır Ceza Davaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Hedef Abone - Cihaz Dağılım Matrisi (Çapraz Kullanım Tablosu)";
                TxtSampleTableIntro.Text = "Hedef abonelerin incelenen ortak cihazlar (IMEI) üzerindeki sinyal ve kullanım yoğunluk matrisi:";

                // Devices are rows and target lines are columns, with a dash for no use. The total
                // column sums the row, so 142 + 98 gives 240 signals.
                dt.Columns.Add("IMEI Numarası");
                dt.Columns.Add("Ahmet YILMAZ (532..)");
                dt.Columns.Add("Mehmet DEMİR (542..)");
                dt.Columns.Add("Serkan ŞAHAN (505..)");
                dt.Columns.Add("Toplam Sinyal");
                dt.Columns.Add("Ortaklık Kapsamı");

                dt.Rows.Add("358921098471234", "142 Sinyal", "98 Sinyal", "—", "240 Sinyal", "👥 Aboneler Arası Ortak (2 Sanık)");
                // A count from a non-target line is folded into the same cell as text, and the
                // total still includes it: 74 + 41 = 115 signals.
                dt.Rows.Add("354112087654321", "—", "—", "74 Sinyal (+ 41 3. Şahıs)", "115 Sinyal", "🌐 3. Şahısla Ortak (1 Sanık + 1 Dış Hat)");
                // All three target columns are filled, 85 + 62 + 71 = 218, so this device is
                // labelled as shared by every target.
                dt.Rows.Add("359988012345678", "85 Sinyal", "62 Sinyal", "71 Sinyal", "218 Sinyal", "👥 Kritik (%100 Ortak Cihaz)");
            }
            else if (variant.Contains("Detay") || variant.Contains("Günlük") || variant.Contains("Sinyal"))
            {
                TxtStandardType.Text = "📋 Detaylı Sinyal ve Kullanım Dökümü";
                TxtVariantExplanation.Text = "• Ortak IMEI cihazlarında gerçekleşen her bir arama/aranma/mesajlaşma anındaki hat ve kullanıcı sinyal eşleşmelerini liste dökümü halinde verir.\n" +
                                             "• Cihaza takılan SIM kartların saat ve baz istasyonu hareketlerini kayıt bazında inceler.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Somut Suç Anında Cihaz Tespiti Gerektiren Davalar, Hırsızlık, Nitelikli Dolandırıcılık.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Detaylı Sinyal ve Kullanım Dökümü (Adli Eşleşme Günlüğü)";
                TxtSampleTableIntro.Text = "Ortak cihazların kullanımına ilişkin detaylı zaman ve abone sinyal kayıtları:";

                // Five columns, one row per signal event. The value matched here is the same as in
                // the other IMEI layouts, so the same device can be followed across variants.
                dt.Columns.Add("Tarih / Saat");
                dt.Columns.Add("Kullanan Şahıs / Abone");
                dt.Columns.Add("GSM Numarası");
                dt.Columns.Add("IMEI Numarası");
                dt.Columns.Add("Sinyal Durumu");

                dt.Rows.Add("18.10.2023 21:40:15", "Ahmet YILMAZ", "0532 111 22 33", "358921098471234", "Son Görüşme (Ayrılma)");
                dt.Rows.Add("19.10.2023 08:30:22", "Mehmet DEMİR", "0542 333 44 55", "358921098471234", "İlk Takılma (Aktif Hat)");
                dt.Rows.Add("19.10.2023 14:15:40", "Mehmet DEMİR", "0542 333 44 55", "358921098471234", "Görüşme Kaydı");
                dt.Rows.Add("25.10.2023 18:05:00", "Serkan ŞAHAN", "0505 777 88 99", "354112087654321", "Son Görüşme (Ayrılma)");
            }
            else
            {
                TxtStandardType.Text = "📄 Klasik 2 Aşamalı Adli Standart";
                TxtVariantExplanation.Text = "• Mevcut adli bilirkişi raporu standardıdır.\n" +
                                             "• 1. Aşama: Doğrudan hedef aboneler arasında paylaşılan cihazları listeler.\n" +
                                             "• 2. Aşama: Hedef abonelerin dosyadaki 3. şahıslar veya harici hatlarla paylaştığı cihazları listeler.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Tüm Ağır Ceza ve Asliye Ceza Mahkemeleri, Standart HTS / IMEI Bilirkişi Raporları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: 2 Aşamalı Özet Cihaz Tablosu (Mevcut Standart)";
                TxtSampleTableIntro.Text = "İnceleme konusu abonelerin aynı cihaz/cihazları (IMEI) kullanıp kullanmadıklarına ilişkin tespit edilen eşleşmeler:";

                // Four columns. The last column states which stage a match belongs to: shared
                // between target lines, or shared with a line outside them.
                dt.Columns.Add("IMEI Numarası");
                dt.Columns.Add("Toplam Sinyal");
                dt.Columns.Add("Ortak Kullanan Numaralar / Şahıslar");
                dt.Columns.Add("Aşama / Kapsam");

                // The signal totals repeat the matrix layout's figures, 240, 115 and 218, so
                // switching variants shows the same device data in different shapes.
                dt.Rows.Add("358921098471234", "240 Sinyal", "Ahmet YILMAZ (532..), Mehmet DEMİR (542..)", "1. Aşama (Aboneler Arası)");
                dt.Rows.Add("354112087654321", "115 Sinyal", "Serkan ŞAHAN (505..), Kadir KURT (544..)", "2. Aşama (3. Şahıslarla Ortak)");
                dt.Rows.Add("359988012345678", "218 Sinyal", "Ahmet YILMAZ (532..), Serkan ŞAHAN (505..)", "1. Aşama (Aboneler Arası)");
            }

            SetPreviewSource(dt);
        }

        /// <summary>
        /// Picks one of four co-location layouts. The first branch tests four keywords, the next
        /// five each, and a name containing "Mesafe" or "Olay Yeri" lands in the distance-focused
        /// branch because it is tested before the matrix branch.
        /// </summary>
        private void LoadCoLocationVariantPreview(string variant)
        {
            var dt = new DataTable();

            if (variant.Contains("Yapılandırılmış") || variant.Contains("Hizalı") || variant.Contains("Ayrık") || variant.Contains("Excel"))
            {
                TxtStandardType.Text = "⚖️ Yapılandırılmış Mahkeme Formatı (Aboneler Hizalı & Tekil/Ayrık BAZ)";
                TxtVariantExplanation.Text = "• Kullanıcı ve mahkeme heyetlerinin en çok tercih ettiği yapılandırılmış adli tablo düzenidir.\n" +
                                             "• Aynı Baz Eşleşmelerinde: Baz bilgisi sonda tek bir 'ORTAK BAZ' olarak gösterilir, sinyal saatleri '25.10.2023: 14:02, 14:15' biçiminde gruplanır.\n" +
                                             "• Yakın Konum Eşleşmelerinde: Her abonenin kendi baz istasyonu abonenin hemen karşısında hizalı olarak listelenir ve aradaki kuş uçuşu mesafe belirtilir.\n" +
                                             "• Koordinatların sonundaki gereksiz sıfırlar temizlenerek sade bir görünüm sunulur.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Tüm Ağır Ceza Mahkemeleri, Savcılık İddianameleri, Organize Suç ve Çete Soruşturmaları, Resmi Bilirkişi Raporları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Yapılandırılmış Mahkeme Formatı (Aboneler Hizalı & Tekil/Ayrık BAZ)";
                TxtSampleTableIntro.Text = "Hedef abonelerin belirtilen zaman toleransı içerisinde tespit edilen birliktelik oturumları ve baz istasyonu eşleşmeleri:";

                // Seven columns. The structured and compact branches define identical columns and
                // rows; only the explanation texts differ between them.
                dt.Columns.Add("Tarih/Saat Aralığı");
                dt.Columns.Add("Abone / İsim");
                dt.Columns.Add("Numara");
                dt.Columns.Add("Kayıt Saati(leri)");
                dt.Columns.Add("Mesafe");
                dt.Columns.Add("İl / İlçe / Mahalle");
                dt.Columns.Add("Baz İstasyonu Bilgisi");

                // Rows for one session repeat the same time range, so each subscriber gets its own
                // aligned row. For a same-station match, both rows carry the shared station text
                // and a 0 m distance.
                dt.Rows.Add("25.10.2023 14:00 - 14:30", "Ahmet YILMAZ", "0532 111 22 33", "25.10.2023: 14:02, 14:10, 14:15", "0 m (Aynı Baz)", "Osmangazi / Bursa / Heykel", "ORTAK BAZ: BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)");
                dt.Rows.Add("25.10.2023 14:00 - 14:30", "Mehmet DEMİR", "0542 333 44 55", "25.10.2023: 14:08, 14:22", "0 m (Aynı Baz)", "Osmangazi / Bursa / Heykel", "ORTAK BAZ: BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)");
                // For a near-location match, each subscriber's row names its own station, and both
                // rows show the same approximate distance between the stations.
                dt.Rows.Add("25.10.2023 18:15 - 18:45", "Ahmet YILMAZ", "0532 111 22 33", "25.10.2023: 18:20", "~420 m", "Nilüfer / Bursa / FSM", "BURSA NİLÜFER / FSM BULVARI (40.2112 - 28.9845)");
                dt.Rows.Add("25.10.2023 18:15 - 18:45", "Serkan ŞAHAN", "0505 777 88 99", "25.10.2023: 18:31", "~420 m", "Nilüfer / Bursa / İhsaniye", "BURSA NİLÜFER / İHSANİYE (40.2148 - 28.9882)");
            }
            else if (variant.Contains("Olay Yeri") || variant.Contains("Mesafe") || variant.Contains("Kuş Uçuşu") || variant.Contains("Yarıçap") || variant.Contains("GPRS"))
            {
                TxtStandardType.Text = "🎯 Olay Yeri & Kritik Nokta Odaklı Mesafe Analizi";
                TxtVariantExplanation.Text = "• Olay anı veya suç tarihi odağında şüphelilerin olay yeri koordinatına olan kuş uçuşu mesafelerini inceler.\n" +
                                             "• Olay yerine 500m (Öncelikli Çap) ve 1.000m (Geniş Çap) mesafe daireleri içerisindeki baz istasyonlarını ve sinyal eşleşmelerini listeler.\n" +
                                             "• Şüphelilerin suç mahallinde bulunup bulunmadığının ispatında mahkemece en kritik delil kabul edilen tablodur.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Cinayet, Silahlı Çatışma, Gasp, Hırsızlık, Sabotaj ve Belirli Bir Olay Yeri Olan Tüm Somut Ceza Davaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Olay Yeri & Kritik Nokta Odaklı Mesafe Analizi (Kuş Uçuşu Yarıçap)";
                TxtSampleTableIntro.Text = "Hedef şahısların olay yeri koordinatlarına olan kuş uçuşu mesafeleri ve baz istasyonu sinyal eşleşmeleri:";

                // Five columns. Each row pairs the suspects seen together with their distance to
                // the scene and a level label.
                dt.Columns.Add("Tarih / Zaman Aralığı");
                dt.Columns.Add("Kesişen Şüpheliler");
                dt.Columns.Add("Olay Yeri Mesafesi & Seviye");
                dt.Columns.Add("Baz İstasyonu Konumu");
                dt.Columns.Add("Adli Değerlendirme");

                dt.Rows.Add("25.10.2023 14:00 - 14:30", "Ahmet YILMAZ & Mehmet DEMİR", "Olay Yerine ~180 m (Kritik Çap)", "BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)", "Olay Mahalli İle Uyumlu Sinyal");
                dt.Rows.Add("25.10.2023 18:15 - 18:45", "Ahmet YILMAZ & Serkan ŞAHAN", "Olay Yerine ~640 m (Yakın Çap)", "BURSA NİLÜFER / FSM BULVARI (40.2112 - 28.9845)", "Kaçış Güzergahı / Yakın Konum");
            }
            else if (variant.Contains("Matris") || variant.Contains("Frekans") || variant.Contains("Çoklu") || variant.Contains("Grup") || variant.Contains("Birliktelik"))
            {
                TxtStandardType.Text = "🕸️ Çoklu Kesişim & Ortak BAZ Frekans Matrisi";
                TxtVariantExplanation.Text = "• Şüphelilerin aynı baz istasyonunda kaç farklı günde veya kaç defa bir araya geldiklerini (buluşma frekansını) özetler.\n" +
                                             "• Özellikle 3 veya daha fazla şüphelinin aynı anda sinyal verdiği 'Çoklu Ortak Baz' oturumlarını önceliklendirir.\n" +
                                             "• Çete veya suç örgütü üyelerinin periyodik toplanma ve buluşma noktalarını şemalandırır.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: TCK 220 Örgütlü Suçlar, Çete ve Teşekkül Dosyaları, Çok Sanıklı Ağır Ceza Davaları.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Çoklu Kesişim & Ortak BAZ Frekans Matrisi (Grup / Çete Birliktelikleri)";
                TxtSampleTableIntro.Text = "Şüphelilerin ortak baz istasyonlarındaki tekrarlanan buluşma frekansı ve çoklu kesişim matrisi:";

                // Six columns summarising repeated meetings per shared station. Session counts and
                // first/last dates are fixed text rather than computed values.
                dt.Columns.Add("Kesişim Kapsamı");
                dt.Columns.Add("Ortak BAZ İstasyonu");
                dt.Columns.Add("Birlikte Sinyal Veren Şüpheliler");
                dt.Columns.Add("Oturum Sayısı");
                dt.Columns.Add("İlk & Son Birliktelik");
                dt.Columns.Add("Kritiklik");

                dt.Rows.Add("👥 3'lü Ortak Baz", "BURSA OSMANGAZİ / HEYKEL", "Ahmet Y., Mehmet D., Serkan Ş.", "8 Oturum", "10.10.2023 - 25.10.2023", "🔴 Yüksek Frekans (Rutin Buluşma)");
                dt.Rows.Add("👥 2'li Birliktelik", "BURSA NİLÜFER / FSM BULVARI", "Ahmet Y., Mehmet D.", "14 Oturum", "05.10.2023 - 28.10.2023", "🔴 Yoğun Birliktelik");
                dt.Rows.Add("👥 2'li Birliktelik", "BURSA İNEGÖL / MERKEZ", "Ahmet Y., Serkan Ş.", "2 Oturum", "20.10.2023 - 22.10.2023", "⚪ Seyrek Temas");
            }
            else
            {
                TxtStandardType.Text = "📄 Kompakt Adli Birliktelik Tablosu (Mevcut Standart)";
                TxtVariantExplanation.Text = "• Mevcut sistem standardıdır. Her bir birliktelik oturumunu tek satırda kompakt olarak özetler.\n" +
                                             "• Üstteki Yönetici Özeti kutusunda incelenen dönem, tolerans kriterleri, toplam oturum sayısı ve seviye kırılımları verilir.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Standart HTS Lokasyon İncelemeleri, Asliye Ceza ve Ağır Ceza Mahkemeleri.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Kompakt Adli Birliktelik Tablosu (Mevcut Standart)";
                TxtSampleTableIntro.Text = "Hedef abonelerin belirtilen zaman toleransı içerisinde aynı baz istasyonundan sinyal kesişimi sağladığı tespit edilen zaman aralıkları ve baz konumları:";

                // The same seven columns as the structured branch, so the grid looks identical
                // while the explanation texts describe a different report presentation.
                dt.Columns.Add("Tarih/Saat Aralığı");
                dt.Columns.Add("Abone / İsim");
                dt.Columns.Add("Numara");
                dt.Columns.Add("Kayıt Saati(leri)");
                dt.Columns.Add("Mesafe");
                dt.Columns.Add("İl / İlçe / Mahalle");
                dt.Columns.Add("Baz İstasyonu Bilgisi");

                dt.Rows.Add("25.10.2023 14:00 - 14:30", "Ahmet YILMAZ", "0532 111 22 33", "25.10.2023: 14:02, 14:10, 14:15", "0 m (Aynı Baz)", "Osmangazi / Bursa / Heykel", "ORTAK BAZ: BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)");
                dt.Rows.Add("25.10.2023 14:00 - 14:30", "Mehmet DEMİR", "0542 333 44 55", "25.10.2023: 14:08, 14:22", "0 m (Aynı Baz)", "Osmangazi / Bursa / Heykel", "ORTAK BAZ: BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)");
                dt.Rows.Add("25.10.2023 18:15 - 18:45", "Ahmet YILMAZ", "0532 111 22 33", "25.10.2023: 18:20", "~420 m", "Nilüfer / Bursa / FSM", "BURSA NİLÜFER / FSM BULVARI (40.2112 - 28.9845)");
                dt.Rows.Add("25.10.2023 18:15 - 18:45", "Serkan ŞAHAN", "0505 777 88 99", "25.10.2023: 18:31", "~420 m", "Nilüfer / Bursa / İhsaniye", "BURSA NİLÜFER / İHSANİYE (40.2148 - 28.9882)");
            }

            // Same hand-off as in the other builders.
            SetPreviewSource(dt);
        }

        /// <summary>
        /// Chooses among four event-day timeline layouts by keyword. The compressed-stop branch is
        /// tested first, then the hourly matrix, then the phase-based escape route, with the
        /// step-by-step list as fallback. A name containing "Mesafe" or "Olay Yeri" reaches the
        /// phase branch only if it has none of the earlier keywords.
        /// </summary>
        private void LoadEventDayTimelineVariantPreview(string variant)
        {
            var dt = new DataTable();

            if (variant.Contains("Sıkıştırılmış") || variant.Contains("Duraklama") || variant.Contains("Koridor") || variant.Contains("Birleştiren"))
            {
                TxtStandardType.Text = "🏢 Sıkıştırılmış Duraklama & Hareket Koridoru (Tekrarlayan Bazları Birleştiren)";
                TxtVariantExplanation.Text = "• Aynı baz istasyonundan art arda alınan onlarca veya yüzlerce sinyali tek bir duraklama segmentinde birleştirerek kalış süresini hesaplar.\n" +
                                             "• Şüphelinin gün içerisindeki duraklama yaptığı ana mekanları, kalış sürelerini ve hareket geçişlerini yüzlerce mükerrer satır yerine 5-10 özet satırda netleştirir.\n" +
                                             "• Mahkeme heyetinin olay günü zaman çizelgesini yorulmadan ve net bir kronolojiyle kavramasını sağlar.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Olay Günü Alibi İncelemeleri, Ağır Ceza Mahkemeleri, Yağma/Gasp, Tasarlayarak Öldürme ve Rutin Dışı Mekan Tespiti.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Sıkıştırılmış Duraklama & Hareket Koridoru Tablosu";
                TxtSampleTableIntro.Text = "Hedef abonenin olay gününde aynı bazda kaldığı süreler ve hareket segmentleri özeti:";

                // Six columns. Each segment merges consecutive signals from one station into a
                // single row with a stay duration.
                dt.Columns.Add("Segment No");
                dt.Columns.Add("Şahıs / Abone");
                dt.Columns.Add("Zaman Aralığı");
                dt.Columns.Add("Kalış / Duraklama Süresi");
                dt.Columns.Add("Baz İstasyonu & Konum");
                dt.Columns.Add("Hareket Durumu");

                // The durations follow from the time ranges: 08:15 to 11:40 is 3 h 25 min, 12:30
                // to 15:15 is 2 h 45 min, and 15:45 to 18:20 is 2 h 35 min. A single signal has no
                // range and is labelled as transit instead.
                dt.Rows.Add("Segment 1", "Ahmet YILMAZ (532..)", "08:15 - 11:40", "3 sa 25 dk", "BURSA OSMANGAZİ / HEYKEL (40.1829 - 29.0612)", "🏢 Sabit / Duraklama (28 Sinyal)");
                dt.Rows.Add("Segment 2", "Ahmet YILMAZ (532..)", "12:05", "Tekil Sinyal", "BURSA OSMANGAZİ / SANTRAL GARAJ", "🚗 Hareket / Transit (1 Sinyal)");
                dt.Rows.Add("Segment 3", "Ahmet YILMAZ (532..)", "12:30 - 15:15", "2 sa 45 dk", "BURSA NİLÜFER / FSM BULVARI (40.2105 - 28.9832)", "🏢 Sabit / Duraklama (19 Sinyal)");
                dt.Rows.Add("Segment 4", "Ahmet YILMAZ (532..)", "15:45 - 18:20", "2 sa 35 dk", "BURSA YILDIRIM / TELEFERİK (40.1654 - 29.0850)", "🏢 Sabit / Duraklama (14 Sinyal)");
            }
            else if (variant.Contains("Matris") || variant.Contains("Saatlik") || variant.Contains("Eşzamanlı") || variant.Contains("Yan Yana"))
            {
                TxtStandardType.Text = "⏱️ Saatlik Eşzamanlı Karşılaştırma Matrisi (Şüpheliler Yan Yana)";
                TxtVariantExplanation.Text = "• Olay gününü 1'er veya 2'şer saatlik zaman pencerelerine böler ve tüm şüphelilerin ilgili saatte nerede olduklarını yan yana sütunlarda gösterir.\n" +
                                             "• Şüphelilerin günün hangi saatlerinde aynı bölgede buluştuğunu veya ne zaman ayrıştığını doğrudan gözler önüne serer.\n" +
                                             "• Çok sanıklı organize olaylarda eylem birliğini kanıtlamak için en etkili mahkeme formatıdır.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Çok Sanıklı Davalar, Çete & Organize Suç Soruşturmaları, İştirak Halinde İşlenen Suçlar.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Saatlik Eşzamanlı Şüpheli Konum Matrisi";
                TxtSampleTableIntro.Text = "Hedef şüphelilerin olay günündeki saatlik konum dağılımı ve eşzamanlı baz karşılaştırması:";

                // One row per two-hour window, with one column per suspect and a comparison
                // column. Adding a suspect means adding a column here and a value to every row.
                dt.Columns.Add("Saat Aralığı");
                dt.Columns.Add("Şüpheli A (Ahmet Y.)");
                dt.Columns.Add("Şüpheli B (Mehmet D.)");
                dt.Columns.Add("Şüpheli C (Serkan Ş.)");
                dt.Columns.Add("Karşılaştırmalı Tespit");

                dt.Rows.Add("08:00 - 10:00", "OSMANGAZİ / HEYKEL", "YILDIRIM / ERTUĞRULGAZİ", "NİLÜFER / GÖRÜKLE", "Farklı Konumlar (Temas Yok)");
                dt.Rows.Add("10:00 - 12:00", "OSMANGAZİ / HEYKEL", "OSMANGAZİ / HEYKEL", "NİLÜFER / FSM", "🔴 Şüpheli A ve B Aynı Bazda (Buluşma)");
                dt.Rows.Add("12:00 - 14:00", "NİLÜFER / FSM BULVARI", "NİLÜFER / FSM BULVARI", "NİLÜFER / FSM BULVARI", "🔴 3 Şüpheli Aynı Bazda (Olay Mahalli)");
                dt.Rows.Add("14:00 - 16:00", "MUDANYA / SAHİL", "YILDIRIM / TELEFERİK", "İNEGÖL / MERKEZ", "Ayrılma & Farklı Kaçış Güzergahları");
            }
            else if (variant.Contains("Kaçış") || variant.Contains("Mesafe") || variant.Contains("Olay Yeri") || variant.Contains("Aşama") || variant.Contains("Faz"))
            {
                TxtStandardType.Text = "🎯 Olay Yeri Odaklı Kaçış & Mesafe Güzergahı (Olay Öncesi / Anı / Sonrası)";
                TxtVariantExplanation.Text = "• Zaman akışını 3 ana adli faza ayırır: 🟡 1. Faz: Olay Öncesi İntikal, 🔴 2. Faz: Olay Anı Mahalli, 🔵 3. Faz: Olay Sonrası Kaçış/Uzaklaşma.\n" +
                                             "• Her aşamada baz istasyonunun olay yerine kuş uçuşu mesafesini, sinyal yönünü ve şüphelinin olay yerinden uzaklaşma hızını listeler.\n" +
                                             "• Mahkeme heyetine şüphelinin olay saatindeki hareket motivasyonunu şüpheye yer bırakmayacak şekilde belgeler.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Cinayet, Silahlı Çatışma, Gasp, Hırsızlık, Kaçış Güzergahı ve Alibi Çürütme İncelemeleri.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Olay Yeri Odaklı Faz & Kaçış Güzergahı Dökümü";
                TxtSampleTableIntro.Text = "Şüphelinin olay anı öncesi, anı ve sonrasındaki hareket adımları ve olay yerine mesafe analizi:";

                // Six columns. The phase label in the first column groups the rows into before,
                // during and after the event, and distances grow again after the event row's 0 m.
                dt.Columns.Add("Kronolojik Faz");
                dt.Columns.Add("Tarih / Saat");
                dt.Columns.Add("Abone / Şüpheli");
                dt.Columns.Add("Bağlanılan Baz İstasyonu");
                dt.Columns.Add("Olay Yerine Mesafe");
                dt.Columns.Add("Adli Değerlendirme & Yön");

                dt.Rows.Add("🟡 1. Faz: Olay Öncesi", "25.10.2023 11:20", "Ahmet YILMAZ", "BURSA OSMANGAZİ / HEYKEL", "4.2 km", "Olay mahalline doğru yaklaşma intikali");
                dt.Rows.Add("🟡 1. Faz: Olay Öncesi", "25.10.2023 12:45", "Ahmet YILMAZ", "BURSA NİLÜFER / İHSANİYE", "850 m", "Olay mahalli yakın çevresinde bekleme");
                dt.Rows.Add("🔴 2. Faz: Olay Anı", "25.10.2023 13:15", "Ahmet YILMAZ", "BURSA NİLÜFER / FSM BULVARI", "0 m (Olay Yeri)", "Olay mahallini kapsayan baz istasyonu");
                dt.Rows.Add("🔵 3. Faz: Olay Sonrası", "25.10.2023 13:50", "Ahmet YILMAZ", "BURSA OSMANGAZİ / YOLÇATI", "6.8 km", "Olay mahallinden kuzeybatıya uzaklaşma");
                dt.Rows.Add("🔵 3. Faz: Olay Sonrası", "25.10.2023 14:40", "Ahmet YILMAZ", "BURSA MUDANYA / ÇAĞRIŞAN", "14.5 km", "Kaçış güzergahı doğrultusunda sinyal");
            }
            else
            {
                TxtStandardType.Text = "👣 Kronolojik Adım Adım Güzergah Akışı (Standart Adli Çizelge)";
                TxtVariantExplanation.Text = "• Olay gününde abonenin baz istasyonlarına bağlandığı tüm sinyal hareketlerini baştan sona kronolojik adım sırasıyla listeler.\n" +
                                             "• Tarih, saat, baz adı, koordinat, ilçe ve adres bilgilerini tam döküm halinde mahkemeye sunar.\n" +
                                             "• Raporun en temel ve şeffaf hareket günlüğüdür.";
                TxtRecommendedCases.Text = "Uygun Dava Türleri: Genel HTS Hareket İncelemeleri, Rutin Ceza Davaları, Asliye Ceza Mahkemeleri.";

                TxtSampleTableHeading.Text = "Örnek Çıktı: Kronolojik Adım Adım Güzergah Akışı Tablosu";
                TxtSampleTableIntro.Text = "Hedef abonelerin olay tarihindeki saatlik baz istasyonu hareketleri ve kronolojik güzergah akışı:";

                // Six columns, one row per step in time order. Repeated stations appear on
                // separate steps, unlike the compressed layout.
                dt.Columns.Add("Adım No");
                dt.Columns.Add("Tarih / Saat");
                dt.Columns.Add("Abone / Şüpheli");
                dt.Columns.Add("Bağlanılan Baz İstasyonu");
                dt.Columns.Add("İlçe / İl");
                dt.Columns.Add("Adres / Konum");

                dt.Rows.Add("Adım 1", "25.10.2023 08:15", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / HEYKEL", "Osmangazi / Bursa", "Atatürk Cad. No:45 Heykel");
                dt.Rows.Add("Adım 2", "25.10.2023 09:30", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / HEYKEL", "Osmangazi / Bursa", "Atatürk Cad. No:45 Heykel");
                dt.Rows.Add("Adım 3", "25.10.2023 12:05", "Ahmet YILMAZ (532..)", "BURSA OSMANGAZİ / SANTRAL GARAJ", "Osmangazi / Bursa", "Ulubatlı Hasan Blv. Kent Meydanı");
                dt.Rows.Add("Adım 4", "25.10.2023 12:45", "Ahmet YILMAZ (532..)", "BURSA NİLÜFER / FSM BULVARI", "Nilüfer / Bursa", "Fatih Sultan Mehmet Blv. No:12");
            }

            // Same hand-off as in the other builders.
            SetPreviewSource(dt);
        }

        // ===== DYNAMIC GENERIC SECTION PREVIEW GENERATOR =====
        // Builds mock data from the section's visible columns for any other section type
        private void LoadGenericSectionPreview(string variant)
        {
            // This builder ignores the variant's content beyond displaying it. Every variant of an
            // unrecognised section type gets the same two-row mock table.
            TxtStandardType.Text = "Standart Bölüm";
            // Interpolation turns a null Title or variant into an empty string, so this line does
            // not throw on null.
            TxtVariantExplanation.Text = $"{_section.Title} bölümü için seçilen '{variant}' düzeni raporda uygulanacaktır.";
            TxtRecommendedCases.Text = "Bu bölüm adli bilirkişi rapor şablonuna göre dinamik yapılandırılmaktadır.";

            TxtSampleTableHeading.Text = $"Örnek Çıktı: {variant}";
            // IntroductoryText is shown as is; null leaves the intro TextBlock empty.
            TxtSampleTableIntro.Text = _section.IntroductoryText;

            var dt = new DataTable();
            // The section's own column definitions are used when there is at least one. A null or
            // empty list falls to the fixed two-column sample below.
            if (_section.Columns != null && _section.Columns.Count > 0)
            {
                // Only columns marked visible become grid columns, in list order. Two visible
                // columns with the same Header make DataColumnCollection.Add throw
                // DuplicateNameException. If every column is hidden the table has no columns, and
                // the grid gets two rows with nothing to show.
                foreach (var col in _section.Columns.Where(c => c.IsVisible))
                {
                    dt.Columns.Add(col.Header);
                }

                // Generate mock data row 1 & 2
                var row1 = dt.NewRow();
                // NewRow creates rows shaped to the columns added so far, so the loop below can
                // index every column by position.
                var row2 = dt.NewRow();
                // Fills cell i with a label made from the row number and the 1-based column
                // number. With three visible columns, row one reads "Örnek Veri 1-1", "Örnek Veri
                // 1-2", "Örnek Veri 1-3".
                for (int i = 0; i < dt.Columns.Count; i++)
                {
                    row1[i] = $"Örnek Veri 1-{i + 1}";
                    row2[i] = $"Örnek Veri 2-{i + 1}";
                }
                // Rows from NewRow stay detached until added, and only added rows appear in
                // DefaultView and thus in the grid.
                dt.Rows.Add(row1);
                dt.Rows.Add(row2);
            }
            else
            {
                // The fallback uses two fixed columns, so the preview never has zero columns when
                // the section defines no columns at all.
                dt.Columns.Add("Kayıt Bilgisi");
                dt.Columns.Add("Açıklama / Değer");
                dt.Rows.Add("Örnek Kayıt A", "Örnek Veri İçeriği");
                dt.Rows.Add("Örnek Kayıt B", "Örnek Veri İçeriği");
            }

            SetPreviewSource(dt);
        }

        /// <summary>
        /// Swaps the grid to a new table. ItemsSource is cleared first and the old columns removed,
        /// so columns generated for the previous table do not linger. Setting the new DataView then
        /// makes the DataGrid generate one column per DataTable column and raise
        /// AutoGeneratingColumn for each.
        /// </summary>
        private void SetPreviewSource(DataTable dt)
        {
            GridSamplePreview.ItemsSource = null;
            GridSamplePreview.Columns.Clear();
            // DefaultView is the table's DataView, whose rows are DataRowView items. That is why
            // the column bindings below use an indexer path instead of a property name.
            GridSamplePreview.ItemsSource = dt.DefaultView;
        }

        private void GridSamplePreview_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            if (e.Column is DataGridBoundColumn boundColumn)
            {
                // The path "[name]" reads the cell through the DataRowView indexer by column name.
                // This lets names with spaces, slashes, parentheses or dots still bind, where a
                // plain property path would misread those characters.
                boundColumn.Binding = new System.Windows.Data.Binding($"[{e.PropertyName}]");
            }

            if (e.Column is DataGridTextColumn textColumn)
            {
                var header = e.Column.Header?.ToString() ?? e.PropertyName;
                // A new Style is built for every column, so the centring setter added below
                // affects only this column.
                var style = new Style(typeof(TextBlock));
                style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
                // Margin 6,4,6,4 gives 6 px left and right and 4 px top and bottom inside each
                // cell. Wrapping lets multi-line "\n" values and long notes grow the row height
                // instead of the column width.
                style.Setters.Add(new Setter(TextBlock.MarginProperty, new Thickness(6, 4, 6, 4)));
                style.Setters.Add(new Setter(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center));

                // Ordinal, case-sensitive substring tests on the header. "Arama Süresi" matches
                // "Süre", "Toplam Çağrı" matches "Çağrı", "Tarih / Saat" matches "Tarih" and "Hat
                // No (A)" matches "Hat No", so all of them are centred. A lower-case "süre" would
                // not match, and such a column stays left-aligned.
                if (header.Contains("Çağrı") || header.Contains("SMS") || header.Contains("Süre") || header.Contains("Hat No") || header.Contains("Tarih"))
                {
                    style.Setters.Add(new Setter(TextBlock.HorizontalAlignmentProperty, HorizontalAlignment.Center));
                }

                // Assigned after all setters are added, so the style is complete when the column
                // first renders its cells.
                textColumn.ElementStyle = style;
            }
        }

        /// <summary>
        /// Stores the selected variant on the shared section and closes with a positive dialog
        /// result. With no string selected, LayoutVariant keeps its old value but the result is
        /// still true.
        /// </summary>
        private void BtnApply_Click(object sender, RoutedEventArgs e)
        {
            if (CmbVariants.SelectedItem is string selectedVariant)
            {
                // Writes straight into the ReportSectionItem passed to the constructor, so the
                // caller's object changes even before ShowDialog returns.
                _section.LayoutVariant = selectedVariant;
            }
            // Setting DialogResult requires the window to have been opened with ShowDialog. On a
            // window opened with Show, WPF throws InvalidOperationException here.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Closes without touching the section or setting DialogResult, so a modal caller receives
        /// false from ShowDialog and any variant picked in the ComboBox is discarded.
        /// </summary>
        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
