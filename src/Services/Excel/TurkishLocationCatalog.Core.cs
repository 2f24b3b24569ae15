/*
 * Builds static tables that map Turkish province, district and neighbourhood names, written in any
 * mix of case and Turkish diacritics, to one canonical uppercase Turkish spelling. The static
 * constructor expands the fixed province/district arrays and the district alias table into maps
 * keyed by ToAsciiKey. It then loads neighbourhood lists from JSON, so every lookup first passes
 * its input through that same function. ResolveCanonicalCityAndDistrict chains TryGetProvince,
 * TryGetDistrict and ExtractFromFreeText to recover a city and district from raw fields or free
 * address text. Neighbourhood queries call EnsureNeighborhoodsLoaded first, which leaves its flag
 * unset when loading throws, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// Türkiye vilayet kataloğu — merkezi, tek kaynak.
/// Mahalle verileri JSON'dan yüklenir.
/// </summary>
public static partial class TurkishLocationCatalog
{
    /// <summary>
    /// Turkish culture is used for uppercasing, so 'i' becomes 'İ' rather than 'I', and for sorting
    /// returned lists so that letters such as 'Ç' and 'Ş' fall in Turkish alphabetical order.
    /// </summary>
    public static readonly CultureInfo TrCulture = new("tr-TR");

    // ═══════════════════════════════════════════════════
    // 1) SABİT VERİ — 81 il ve ilçeleri
    // ═══════════════════════════════════════════════════

    // ASCII (non-diacritic) ad → Turkish diacritic ad (ASCII lookup)
    private static readonly Dictionary<string, string> ProvincesByAscii = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ADANA"] = "ADANA",
        ["ADIYAMAN"] = "ADIYAMAN",
        ["AFYON"] = "AFYONKARAHİSAR",
        ["AFYONKARAHISAR"] = "AFYONKARAHİSAR",
        ["AGRI"] = "AĞRI",
        ["AKSARAY"] = "AKSARAY",
        ["AMASYA"] = "AMASYA",
        ["ANKARA"] = "ANKARA",
        ["ANTALYA"] = "ANTALYA",
        ["ARDAHAN"] = "ARDAHAN",
        ["ARTVIN"] = "ARTVİN",
        ["AYDIN"] = "AYDIN",
        ["BALIKESIR"] = "BALIKESİR",
        ["BARTIN"] = "BARTIN",
        ["BATMAN"] = "BATMAN",
        ["BAYBURT"] = "BAYBURT",
        ["BILECIK"] = "BİLECİK",
        ["BINGOL"] = "BİNGÖL",
        ["BITLIS"] = "BİTLİS",
        ["BOLU"] = "BOLU",
        ["BURDUR"] = "BURDUR",
        ["BURSA"] = "BURSA",
        ["CANAKKALE"] = "ÇANAKKALE",
        ["CANKIRI"] = "ÇANKIRI",
        ["CORUM"] = "ÇORUM",
        ["DENIZLI"] = "DENİZLİ",
        ["DIYARBAKIR"] = "DİYARBAKIR",
        ["DUZCE"] = "DÜZCE",
        ["EDIRNE"] = "EDİRNE",
        ["ELAZIG"] = "ELAZIĞ",
        ["ERZINCAN"] = "ERZİNCAN",
        ["ERZURUM"] = "ERZURUM",
        ["ESKISEHIR"] = "ESKİŞEHİR",
        ["ANTEP"] = "GAZİANTEP",
        ["GAZIANTEP"] = "GAZİANTEP",
        ["GIRESUN"] = "GİRESUN",
        ["GUMUSHANE"] = "GÜMÜŞHANE",
        ["HAKKARI"] = "HAKKARİ",
        ["HATAY"] = "HATAY",
        ["IGDIR"] = "IĞDIR",
        ["ISPARTA"] = "ISPARTA",
        ["ISTANBUL"] = "İSTANBUL",
        ["IZMIR"] = "İZMİR",
        ["MARAS"] = "KAHRAMANMARAŞ",
        ["KAHRAMANMARAS"] = "KAHRAMANMARAŞ",
        ["KARABUK"] = "KARABÜK",
        ["KARAMAN"] = "KARAMAN",
        ["KARS"] = "KARS",
        ["KASTAMONU"] = "KASTAMONU",
        ["KAYSERI"] = "KAYSERİ",
        ["KIRIKKALE"] = "KIRIKKALE",
        ["KIRKLARELI"] = "KIRKLARELİ",
        ["KIRSEHIR"] = "KIRŞEHİR",
        ["KILIS"] = "KİLİS",
        ["KOCAELI"] = "KOCAELİ",
        ["KONYA"] = "KONYA",
        ["KUTAHYA"] = "KÜTAHYA",
        ["MALATYA"] = "MALATYA",
        ["MANISA"] = "MANİSA",
        ["MARDIN"] = "MARDİN",
        ["ICEL"] = "MERSİN",
        ["MERSIN"] = "MERSİN",
        ["MUGLA"] = "MUĞLA",
        ["MUS"] = "MUŞ",
        ["NEVSEHIR"] = "NEVŞEHİR",
        ["NIGDE"] = "NİĞDE",
        ["ORDU"] = "ORDU",
        ["OSMANIYE"] = "OSMANİYE",
        ["RIZE"] = "RİZE",
        ["SAKARYA"] = "SAKARYA",
        ["SAMSUN"] = "SAMSUN",
        ["SIIRT"] = "SİİRT",
        ["SINOP"] = "SİNOP",
        ["SIVAS"] = "SİVAS",
        ["URFA"] = "ŞANLIURFA",
        ["SANLIURFA"] = "ŞANLIURFA",
        ["SIRNAK"] = "ŞIRNAK",
        ["TEKIRDAG"] = "TEKİRDAĞ",
        ["TOKAT"] = "TOKAT",
        ["TRABZON"] = "TRABZON",
        ["TUNCELI"] = "TUNCELİ",
        ["USAK"] = "UŞAK",
        ["VAN"] = "VAN",
        ["YALOVA"] = "YALOVA",
        ["YOZGAT"] = "YOZGAT",
        ["ZONGULDAK"] = "ZONGULDAK"
    };

    /// <summary>
    /// Keys are the diacritic province spellings that ProvincesByAscii yields, so a TryGetProvince
    /// result can index this table and ProvinceDistrictMap directly. Some lists hold two spellings
    /// or an old and a new name for one district (KAZAN and KAHRAMANKAZAN, İNCEŞU and İNCESU). The
    /// static constructor collapses these to one ASCII key, but GetDistrictsForProvince returns the
    /// arrays unchanged.
    /// </summary>
    private static readonly Dictionary<string, string[]> RawProvinceDistricts = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ADANA"] = new[] { "ALADAĞ", "CEYHAN", "ÇUKUROVA", "FEKE", "İMAMOĞLU", "KARATAŞ", "KOZAN", "POZANTI", "SAİMBEYLİ", "SARIÇAM", "SEYHAN", "TUFANBEYLİ", "YUMURTALIK", "YÜREĞİR" },
        ["ADIYAMAN"] = new[] { "MERKEZ", "BESNİ", "ÇELİKHAN", "GERGER", "GÖLBAŞI", "KAHTA", "SAMSAT", "SİNCİK", "TUT" },
        ["AFYONKARAHİSAR"] = new[] { "MERKEZ", "BAŞMAKÇI", "BAYAT", "BOLVADİN", "ÇAY", "ÇOBANLAR", "DAZKIRI", "DİNAR", "EMİRDAĞ", "EVCİLER", "HOCALAR", "İHSANİYE", "İSCEHİSAR", "KIZILÖREN", "SANDIKLI", "SİNANPAŞA", "SULTANDAĞI", "ŞUHUT" },
        ["AĞRI"] = new[] { "MERKEZ", "DİYADİN", "DOĞUBAYAZIT", "ELEŞKİRT", "HAMUR", "PATNOS", "TAŞLIÇAY", "TUTAK" },
        ["AKSARAY"] = new[] { "MERKEZ", "AĞAÇÖREN", "ESKİL", "GÜLAĞAÇ", "GÜZELYURT", "ORTAKÖY", "SARIYAHŞİ", "SULTANHANI" },
        ["AMASYA"] = new[] { "MERKEZ", "GÖYNÜCEK", "GÜMÜŞHACIKÖY", "HAMAMÖZÜ", "MERZİFON", "SULUOVA", "TAŞOVA" },
        ["ANKARA"] = new[] { "AKYURT", "ALTINDAĞ", "AYAŞ", "BALA", "BEYPAZARI", "ÇAMLIDERE", "ÇANKAYA", "ÇUBUK", "ELMADAĞ", "ETİMESGUT", "EVREN", "GÖLBAŞI", "GÜDÜL", "HAYMANA", "KAHRAMANKAZAN", "KAZAN", "KALECİK", "KEÇİÖREN", "KIZILCAHAMAM", "MAMAK", "NALLIHAN", "POLATLI", "PURSAKLAR", "SİNCAN", "ŞEREFLİKOÇHİSAR", "YENİMAHALLE" },
        ["ANTALYA"] = new[] { "AKSEKİ", "AKSU", "ALANYA", "DEMRE", "KALE", "DÖŞEMEALTI", "ELMALI", "FİNİKE", "GAZİPAŞA", "GÜNDOĞMUŞ", "İBRADI", "KAŞ", "KEMER", "KEPEZ", "KONYAALTI", "KORKUTELİ", "KUMLUCA", "MANAVGAT", "MURATPAŞA", "SERİK" },
        ["ARDAHAN"] = new[] { "MERKEZ", "ÇILDIR", "DAMAL", "GÖLE", "HANAK", "POSOF" },
        ["ARTVİN"] = new[] { "MERKEZ", "ARDANUÇ", "ARHAVİ", "BORÇKA", "HOPA", "KEMALPAŞA", "MURGUL", "ŞAVŞAT", "YUSUFELİ" },
        ["AYDIN"] = new[] { "BOZDOĞAN", "BUHARKENT", "ÇİNE", "DİDİM", "EFELER", "GERMENCİK", "İNCİRLİOVA", "KARACASU", "KARPUZLU", "KOÇARLI", "KÖŞK", "KUŞADASI", "KUYUCAK", "NAZİLLİ", "SÖKE", "SULTANHİSAR", "YENİPAZAR" },
        ["BALIKESİR"] = new[] { "ALTIEYLÜL", "AYVALIK", "BALYA", "BANDIRMA", "BİGADİÇ", "BURHANİYE", "DURSUNBEY", "EDREMİT", "ERDEK", "GÖMEÇ", "GÖNEN", "HAVRAN", "İVRİNDİ", "KARESİ", "KEPSUT", "MANYAS", "MARMARA", "SAVAŞTEPE", "SINDIRGI", "SUSURLUK" },
        ["BARTIN"] = new[] { "MERKEZ", "AMASRA", "KURUCAŞİLE", "ULUS" },
        ["BATMAN"] = new[] { "MERKEZ", "BEŞİRİ", "GERCÜŞ", "HASANKEYF", "KOZLUK", "SASON" },
        ["BAYBURT"] = new[] { "MERKEZ", "AYDINTEPE", "DEMİRÖZÜ" },
        ["BİLECİK"] = new[] { "MERKEZ", "BOZÜYÜK", "GÖLPAZARI", "İNHİSAR", "OSMANELİ", "PAZARYERİ", "SÖĞÜT", "YENİPAZAR" },
        ["BİNGÖL"] = new[] { "MERKEZ", "ADAKLI", "GENÇ", "KARLIOVA", "KİĞI", "SOLHAN", "YAYLADERE", "YEDİSU" },
        ["BİTLİS"] = new[] { "MERKEZ", "ADİLCEVAZ", "AHLAT", "GÜROYMAK", "HİZAN", "MUTKİ", "TATVAN" },
        ["BOLU"] = new[] { "MERKEZ", "DÖRTDİVAN", "GEREDE", "GÖYNÜK", "KIBRISCIK", "MENGEN", "MUDURNU", "SEBEN", "YENİÇAĞA" },
        ["BURDUR"] = new[] { "MERKEZ", "AĞLASUN", "ALTINYAYLA", "BUCAK", "ÇAVDIR", "ÇELTİKÇİ", "GÖLHİSAR", "KARAMANLI", "KEMER", "TEFENNİ", "YEŞİLOVA" },
        ["BURSA"] = new[] { "BÜYÜKORHAN", "GEMLİK", "GÜRSU", "HARMANCIK", "İNEGÖL", "İZNİK", "KARACABEY", "KELES", "KESTEL", "MUDANYA", "MUSTAFAKEMALPAŞA", "NİLÜFER", "ORHANELİ", "ORHANGAZİ", "OSMANGAZİ", "YENİŞEHİR", "YILDIRIM" },
        ["ÇANAKKALE"] = new[] { "MERKEZ", "AYVACIK", "BAYRAMİÇ", "BİGA", "BOZCAADA", "ÇAN", "ECEABAT", "EZİNE", "GELİBOLU", "GÖKÇEADA", "LAPSEKİ", "YENİCE" },
        ["ÇANKIRI"] = new[] { "MERKEZ", "ATKARACALAR", "BAYRAMÖREN", "ÇERKEŞ", "ELDİVAN", "ILGAZ", "KIZILIRMAK", "KORGUN", "KURŞUNLU", "ORTA", "ŞABANÖZÜ", "YAPRAKLI" },
        ["ÇORUM"] = new[] { "MERKEZ", "ALACA", "BAYAT", "BOĞAZKALE", "DODURGA", "İSKİLİP", "KARGI", "LAÇİN", "MECİTÖZÜ", "OĞUZLAR", "ORTAKÖY", "OSMANCIK", "SUNGURLU", "UĞURLUDAĞ" },
        ["DENİZLİ"] = new[] { "ACIPAYAM", "BABADAĞ", "BAKLAN", "BEKİLLİ", "BEYAĞAÇ", "BOZKURT", "BULDAN", "ÇAL", "ÇAMELİ", "ÇARDAK", "ÇİVRİL", "GÜNEY", "HONAZ", "KALE", "MERKEZEFENDİ", "PAMUKKALE", "SARAYKÖY", "SERİNHİSAR", "TAVAS" },
        ["DİYARBAKIR"] = new[] { "BAĞLAR", "BİSMİL", "ÇERMİK", "ÇINAR", "ÇÜNGÜŞ", "DİCLE", "EĞİL", "ERGANİ", "HANİ", "HAZRO", "KAYAPINAR", "KOCAKÖY", "KULP", "LİCE", "SİLVAN", "SUR", "YENİŞEHİR" },
        ["DÜZCE"] = new[] { "MERKEZ", "AKÇAKOCA", "CUMAYERİ", "ÇİLİMLİ", "GÖLYAKA", "GÜMÜŞOVA", "KAYNAŞLI", "YIĞILCA" },
        ["EDİRNE"] = new[] { "MERKEZ", "ENEZ", "HAVSA", "İPSALA", "KEŞAN", "LALAPAŞA", "MERİÇ", "SÜLOĞLU", "UZUNKÖPRÜ" },
        ["ELAZIĞ"] = new[] { "MERKEZ", "AĞIN", "ALACAKAYA", "ARICAK", "BASKİL", "KARAKOÇAN", "KEBAN", "KOVANCILAR", "MADEN", "PALU", "SİVRİCE" },
        ["ERZİNCAN"] = new[] { "MERKEZ", "ÇAYIRLI", "İLİÇ", "KEMAH", "KEMALİYE", "OTLUKBELİ", "REFAHİYE", "TERCAN", "ÜZÜMLÜ" },
        ["ERZURUM"] = new[] { "AŞKALE", "AZİZİYE", "ÇAT", "HINIS", "HORASAN", "İSPİR", "KARAÇOBAN", "KARAYAZI", "KÖPRÜKÖY", "NARMAN", "OLTU", "OLUR", "PALANDÖKEN", "PASİNLER", "PAZARYOLU", "ŞENKAYA", "TEKMAN", "TORTUM", "UZUNDERE", "YAKUTİYE" },
        ["ESKİŞEHİR"] = new[] { "ALPU", "BEYLİKOVA", "ÇİFTELER", "GÜNYÜZÜ", "HAN", "İNÖNÜ", "MAHMUDİYE", "MİHALGAZİ", "MİHALIÇÇIK", "ODUNPAZARI", "SARICAKAYA", "SEYİTGAZİ", "SİVRİHİSAR", "TEPEBAŞI" },
        ["GAZİANTEP"] = new[] { "ARABAN", "İSLAHİYE", "KARKAMIŞ", "NİZİP", "NURDAĞI", "OĞUZELİ", "ŞAHİNBEY", "ŞEHİTKAMİL", "YAVUZELİ" },
        ["GİRESUN"] = new[] { "MERKEZ", "ALUCRA", "BULANCAK", "ÇAMOLUK", "ÇANAKÇI", "DERELİ", "DOĞANKENT", "ESPİYE", "EYNESİL", "GÖRELE", "GÜCE", "KEŞAP", "PİRAZİZ", "ŞEBİNKARAHİSAR", "TİREBOLU", "YAĞLIDERE" },
        ["GÜMÜŞHANE"] = new[] { "MERKEZ", "KELKİT", "KÖSE", "KÜRTÜN", "ŞİRAN", "TORUL" },
        ["HAKKARİ"] = new[] { "MERKEZ", "ÇUKURCA", "DERECİK", "ŞEMDİNLİ", "YÜKSEKOVA" },
        ["HATAY"] = new[] { "ALTINÖZÜ", "ANTAKYA", "ARSUZ", "BELEN", "DEFNE", "DÖRTYOL", "ERZİN", "HASSA", "İSKENDERUN", "KIRIKHAN", "KUMLU", "PAYAS", "REYHANLI", "SAMANDAĞ", "YAYLADAĞI" },
        ["IĞDIR"] = new[] { "MERKEZ", "ARALIK", "KARAKOYUNLU", "TUZLUCA" },
        ["ISPARTA"] = new[] { "MERKEZ", "AKSU", "ATABEY", "EĞİRDİR", "GELENDOST", "GÖNEN", "KEÇİBORLU", "SENİRKENT", "SÜTÇÜLER", "ŞARKİKARAAĞAÇ", "ULUBORLU", "YALVAÇ", "YENİŞARBADEMLİ" },
        ["İSTANBUL"] = new[] { "ADALAR", "ARNAVUTKÖY", "ATAŞEHİR", "AVCILAR", "BAĞCILAR", "BAHÇELİEVLER", "BAKIRKÖY", "BAŞAKŞEHİR", "BAYRAMPAŞA", "BEŞİKTAŞ", "BEYKOZ", "BEYLİKDÜZÜ", "BEYOĞLU", "BÜYÜKÇEKMECE", "ÇATALCA", "ÇEKMEKÖY", "ESENLER", "ESENYURT", "EYÜPSULTAN", "FATİH", "GAZİOSMANPAŞA", "GÜNGÖREN", "KADIKÖY", "KAĞITHANE", "KARTAL", "KÜÇÜKÇEKMECE", "MALTEPE", "PENDİK", "SANCAKTEPE", "SARIYER", "SİLİVRİ", "SULTANBEYLİ", "SULTANGAZİ", "ŞİLE", "ŞİŞLİ", "TUZLA", "ÜMRANİYE", "ÜSKÜDAR", "ZEYTİNBURNU" },
        ["İZMİR"] = new[] { "ALİAĞA", "BALÇOVA", "BAYINDIR", "BAYRAKLI", "BERGAMA", "BEYDAĞ", "BORNOVA", "BUCA", "ÇEŞME", "ÇİĞLİ", "DİKİLİ", "FOÇA", "GAZİEMİR", "GÜZELBAHÇE", "KARABAĞLAR", "KARABURUN", "KARŞIYAKA", "KEMALPAŞA", "KINIK", "KİRAZ", "KONAK", "MENDERES", "MENEMEN", "NARLIDERE", "ÖDEMİŞ", "SEFERİHİSAR", "SELÇUK", "TİRE", "TORBALI", "URLA" },
        ["KAHRAMANMARAŞ"] = new[] { "AFŞİN", "ANDIRIN", "ÇAĞLAYANCERİT", "DULKADİROĞLU", "EKİNÖZÜ", "ELBİSTAN", "GÖKSUN", "NURHAK", "ONİKİŞUBAT", "PAZARCIK", "TÜRKOĞLU" },
        ["KARABÜK"] = new[] { "MERKEZ", "EFLANİ", "ESKİPAZAR", "OVACIK", "SAFRANBOLU", "YENİCE" },
        ["KARAMAN"] = new[] { "MERKEZ", "AYRANCI", "BAŞYAYLA", "ERMENEK", "KAZIMKARABEKİR", "SARIVELİLER" },
        ["KARS"] = new[] { "MERKEZ", "AKYAKA", "ARPAÇAY", "DİGOR", "KAĞIZMAN", "SARIKAMIŞ", "SELİM", "SUSUZ" },
        ["KASTAMONU"] = new[] { "MERKEZ", "ABANA", "AĞLI", "ARAÇ", "AZDAVAY", "BOZKURT", "CİDE", "ÇATALZEYTİN", "DADAY", "DEVREKANİ", "DOĞANYURT", "HANÖNÜ", "İHSANGAZİ", "İNEBOLU", "KÜRE", "PINARBAŞI", "SEYDİLER", "ŞENPAZAR", "TAŞKÖPRÜ", "TOSYA" },
        ["KAYSERİ"] = new[] { "AKKIŞLA", "BÜNYAN", "DEVELİ", "FELAHİYE", "HACILAR", "İNCEŞU", "İNCESU", "KOCASİNAN", "MELİKGAZİ", "ÖZVATAN", "PINARBAŞI", "SARIOĞLAN", "SARIZ", "TALAS", "TOMARZA", "YAHYALI", "YEŞİLHİSAR" },
        ["KIRIKKALE"] = new[] { "MERKEZ", "BAHŞILI", "BAHŞİLİ", "BALIŞEYH", "ÇELEBİ", "DELİCE", "KARAKEÇİLİ", "KESKİN", "SULAKYURT", "YAHŞİHAN" },
        ["KIRKLARELİ"] = new[] { "MERKEZ", "BABAESKİ", "DEMİRKÖY", "KOFÇAZ", "LÜLEBURGAZ", "PEHLİVANKÖY", "PINARHİSAR", "VİZE" },
        ["KIRŞEHİR"] = new[] { "MERKEZ", "AKÇAKENT", "AKPINAR", "BOZTEPE", "ÇİÇEKDAĞI", "KAMAN", "MUCUR" },
        ["KİLİS"] = new[] { "MERKEZ", "ELBEYLİ", "MUSABEYLİ", "POLATELİ" },
        ["KOCAELİ"] = new[] { "BAŞİSKELE", "ÇAYIROVA", "DARICA", "DERİNCE", "DİLOVASI", "GEBZE", "GÖLCÜK", "İZMİT", "KANDIRA", "KARAMÜRSEL", "KARTEPE", "KÖRFEZ" },
        ["KONYA"] = new[] { "AHIRLI", "AKÖREN", "AKŞEHİR", "ALTINEKİN", "BEYŞEHİR", "BOZKIR", "CİHANBEYLİ", "ÇELTİK", "ÇUMRA", "DERBENT", "DEREBUCAK", "DOĞANHİSAR", "EMİRGAZİ", "EREĞLİ", "GÜNEYSINIR", "HADİM", "HALKAPINAR", "HÜYÜK", "ILGIN", "KADINHANI", "KARAPINAR", "KARATAY", "KULU", "MERAM", "SARAYÖNÜ", "SELÇUKLU", "SEYDİŞEHİR", "TAŞKENT", "TUZLUKÇU", "YALIHÜYÜK", "YUNAK" },
        ["KÜTAHYA"] = new[] { "MERKEZ", "ALTINTAŞ", "ASLANAPA", "ÇAVDARHİSAR", "DOMANİÇ", "DUMLUPINAR", "EMET", "GEDİZ", "HİSARCIK", "PAZARLAR", "SİMAV", "ŞAPHANE", "TAVŞANLI" },
        ["MALATYA"] = new[] { "AKÇADAĞ", "ARAPGİR", "ARGUVAN", "BATTALGAZİ", "DARENDE", "DOĞANŞEHİR", "DOĞANYOL", "HEKİMHAN", "KALE", "KULUNCAK", "PÜTÜRGE", "YAZIHAN", "YEŞİLYURT" },
        ["MANİSA"] = new[] { "AHMETLİ", "AKHİSAR", "ALAŞEHİR", "DEMİRCI", "DEMİRCİ", "GÖLMARMARA", "GÖRDES", "KIRKAĞAÇ", "KÖPRÜBAŞI", "KULA", "SALİHLİ", "SARIGÖL", "SARUHANLI", "SELENDİ", "SOMA", "ŞEHZADELER", "TURGUTLU", "YUNUSEMRE" },
        ["MARDİN"] = new[] { "ARTUKLU", "DARGEÇİT", "DERİK", "KIZILTEPE", "MAZIDAĞI", "MİDYAT", "NUSAYBİN", "ÖMERLİ", "SAVUR", "YEŞİLLİ" },
        ["MERSİN"] = new[] { "AKDENİZ", "ANAMUR", "AYDINCIK", "BOZYAZI", "ÇAMLIYAYLA", "ERDEMLİ", "GÜLNAR", "MEZİTLİ", "MUT", "SİLİFKE", "TARSUS", "TOROSLAR", "YENİŞEHİR" },
        ["MUĞLA"] = new[] { "BODRUM", "DALAMAN", "DATÇA", "FETHİYE", "KAVAKLIDERE", "KÖYCEĞİZ", "MARMARİS", "MENTEŞE", "MİLAS", "ORTACA", "SEYDİKEMER", "ULA", "YATAĞAN" },
        ["MUŞ"] = new[] { "MERKEZ", "BULANIK", "HASKÖY", "KORKUT", "MALAZGİRT", "VARTO" },
        ["NEVŞEHİR"] = new[] { "MERKEZ", "ACIGÖL", "AVANOS", "DERİNKUYU", "GÜLŞEHİR", "HACIBEKTAŞ", "KOZAKLI", "ÜRGÜP" },
        ["NİĞDE"] = new[] { "MERKEZ", "ALTUNHİSAR", "BOR", "ÇAMARDI", "ÇİFTLİK", "ULUKIŞLA" },
        ["ORDU"] = new[] { "AKKUŞ", "ALTINORDU", "AYBASTI", "ÇAMAŞ", "ÇATALPINAR", "ÇAYBAŞI", "FATSA", "GÖLKÖY", "GÜLYALI", "GÜRGENTEPE", "İKİZCE", "KABADÜZ", "KABATAŞ", "KORGAN", "KUMRU", "MESUDİYE", "PERŞEMBE", "ULUBEY", "ÜNYE" },
        ["OSMANİYE"] = new[] { "MERKEZ", "BAHÇE", "DÜZİÇİ", "HASANBEYLİ", "KADİRLİ", "SUMBAŞ", "SUMBAS", "TOPRAKKALE" },
        ["RİZE"] = new[] { "MERKEZ", "ARDEŞEN", "ÇAMLIHEMŞİN", "ÇAYELİ", "DEREPAZARI", "FINDIKLI", "GÜNEYSU", "HEMŞİN", "İKİZDERE", "İYİDERE", "KALKANDERE", "PAZAR" },
        ["SAKARYA"] = new[] { "ADAPAZARI", "AKYAZI", "ARİFİYE", "ERENLER", "FERİZLİ", "GEYVE", "HENDEK", "KARAPÜRÇEK", "KARASU", "KAYNARCA", "KOCAALİ", "PAMUKOVA", "SAPANCA", "SERDİVAN", "SÖĞÜTLÜ", "TARAKLI" },
        ["SAMSUN"] = new[] { "19 MAYIS", "ONDOKUZMAYIS", "ALAÇAM", "ASARCIK", "ATAKUM", "AYVACIK", "BAFRA", "CANİK", "ÇARŞAMBA", "HAVZA", "İLKADIM", "KAVAK", "LADİK", "SALIPAZARI", "TEKKEKÖY", "TERME", "VEZİRKÖPRÜ", "YAKAKENT" },
        ["SİİRT"] = new[] { "MERKEZ", "BAYKAN", "ERUH", "KURTALAN", "PERVARİ", "ŞİRVAN", "TİLLO", "AYDINLAR" },
        ["SİNOP"] = new[] { "MERKEZ", "AYANCIK", "BOYABAT", "DİKMEN", "DURAĞAN", "ERFELEK", "GERZE", "SARAYDÜZÜ", "TÜRKELİ" },
        ["SİVAS"] = new[] { "MERKEZ", "AKINCILAR", "ALTINYAYLA", "DİVRİĞİ", "DOĞANŞAR", "GEMEREK", "GÖLOVA", "GÜRÜN", "HAFİK", "İMRANLI", "KANGAL", "KOYULHİSAR", "SUŞEHRİ", "ŞARKIŞLA", "ULAŞ", "YILDIZELİ", "ZARA" },
        ["ŞANLIURFA"] = new[] { "AKÇAKALE", "BİRECİK", "BOZOVA", "CEYLANPINAR", "EYYÜBİYE", "HALFETİ", "HALİLİYE", "HARRAN", "HİLVA", "HİLVAN", "KARAKÖPRÜ", "SİVEREK", "SURUÇ", "VİRANŞEHİR" },
        ["ŞIRNAK"] = new[] { "MERKEZ", "BEYTÜŞŞEBAP", "CİZRE", "GÜÇLÜKONAK", "İDİL", "SİLOPİ", "ULUDERE" },
        ["TEKİRDAĞ"] = new[] { "ÇERKEZKÖY", "ÇORLU", "ERGENE", "HAYRABOLU", "KAPAKLI", "MALKARA", "MARMARAEREĞLİSİ", "MURATLI", "SARAY", "SÜLEYMANPAŞA", "ŞARKÖY" },
        ["TOKAT"] = new[] { "MERKEZ", "ALMUS", "ARTOVA", "BAŞÇİFTLİK", "ERBAA", "NİKSAR", "PAZAR", "REŞADİYE", "SULUSARAY", "TURHAL", "YEŞİLYURT", "ZİLE" },
        ["TRABZON"] = new[] { "AKÇAABAT", "ARAKLI", "ARSİN", "BEŞİKDÜZÜ", "ÇARŞIBAŞI", "ÇAYKARA", "DERNEKPAZARI", "DÜZKÖY", "HAYRAT", "KÖPRÜBAŞI", "MAÇKA", "OF", "ORTAHİSAR", "SÜRMENE", "ŞALPAZARI", "TONYA", "VAKFIKEBİR", "YOMRA" },
        ["TUNCELİ"] = new[] { "MERKEZ", "ÇEMİŞGEZEK", "HOZAT", "MAZGİRT", "NAZIMİYE", "OVACIK", "PERTEK", "PÜLÜMÜR" },
        ["UŞAK"] = new[] { "MERKEZ", "BANAZ", "EŞME", "KARAHALLI", "SİVASLI", "ULUBEY" },
        ["VAN"] = new[] { "BAHÇESARAY", "BAŞKALE", "ÇALDIRAN", "ÇATAK", "EDREMİT", "ERCİŞ", "GEVAŞ", "GÜRPINAR", "İPEKYOLU", "MURADİYE", "ÖZALP", "SARAY", "TUŞBA" },
        ["YALOVA"] = new[] { "MERKEZ", "ALTINOVA", "ARMUTLU", "ÇINARCIK", "ÇİFTLİKKÖY", "TERMAL" },
        ["YOZGAT"] = new[] { "MERKEZ", "AKDAĞMADENİ", "AYDINCIK", "BOĞAZLIYAN", "ÇANDIR", "ÇAYIRALAN", "ÇEKEREK", "KADIŞEHRİ", "SARAYKENT", "SARIKAYA", "SORGUN", "ŞEFAATLİ", "YENİFAKILI", "YERKÖY" },
        ["ZONGULDAK"] = new[] { "MERKEZ", "ALAPLI", "ÇAYCUMA", "DEVREK", "EREĞLİ", "KARADENİZEREĞLİ", "GÖKÇEBEY", "KİLİMLİ", "KOZLU" },
    };

    // İlçe aliasları: OCR'da kısaltmalar ve alternatif isimler
    private static readonly Dictionary<string, string> DistrictAliasesByAscii = new(StringComparer.OrdinalIgnoreCase)
    {
        ["EYUP"] = "EYÜPSULTAN",         ["EYUPSULTAN"] = "EYÜPSULTAN",
        ["KAZAN"] = "KAHRAMANKAZAN",      ["KAHRAMANKAZAN"] = "KAHRAMANKAZAN",
        ["ONIKISUBAT"] = "ONİKİŞUBAT",     ["12SUBAT"] = "ONİKİŞUBAT",
        ["ONDOKUZMAYIS"] = "19 MAYIS",    ["19MAYIS"] = "19 MAYIS",
        ["KARADENIZEREGLI"] = "EREĞLİ",   ["KDZEREGLI"] = "EREĞLİ",
        ["MARMARAEREGLISI"] = "MARMARAEREĞLİSİ",
        ["SEREFLIKOCHISAR"] = "ŞEREFLİKOÇHİSAR",
        ["MUSTAFAKEMALPASA"] = "MUSTAFAKEMALPAŞA", ["MKEMALPASA"] = "MUSTAFAKEMALPAŞA",
        ["MKPASA"] = "MUSTAFAKEMALPAŞA",
        ["SEBINKARAHISAR"] = "ŞEBİNKARAHİSAR",
        ["SARKIKARAAGAC"] = "ŞARKİKARAAĞAÇ",
        ["YENISARBADEMLI"] = "YENİŞARBADEMLİ",
        ["KAZIMKARABEKIR"] = "KAZIMKARABEKİR",
        ["CAGLAYANCERIT"] = "ÇAĞLAYANCERİT",
        ["DULKADIROGLU"] = "DULKADİROĞLU",
        ["DOGUBAYAZIT"] = "DOĞUBAYAZIT",   ["DOGUBEYAZIT"] = "DOĞUBAYAZIT",
        ["BEYTUSSEBAP"] = "BEYTÜŞŞEBAP",
        ["GUCLUKONAK"] = "GÜÇLÜKONAK",
    };

    // ═══════════════════════════════════════════════════
    // 2) RUNTIME LOOKUPS
    // ═══════════════════════════════════════════════════

    private static readonly Dictionary<string, Dictionary<string, string>> ProvinceDistrictMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps each ASCII district key, aliases included, to its canonical spelling across all
    /// provinces. When several provinces share a name, the entry written last stays.
    /// </summary>
    private static readonly Dictionary<string, string> GlobalDistrictByAscii = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the ASCII district key of each district and the single province it belongs to. The
    /// value is null when the key occurs under more than one province, so every reader checks
    /// IsNullOrEmpty before using it.
    /// </summary>
    private static readonly Dictionary<string, string> UniqueDistrictToProvince = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Filled from JSON: ASCII province key, then ASCII district key, then neighbourhood names in
    /// Turkish sort order. Unlike ProvinceDistrictMap, the province level is keyed by ToAsciiKey
    /// output, not by the diacritic name.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, List<string>>> ProvinceDistrictMahalleMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parallel to ProvinceDistrictMahalleMap, but the innermost map goes from a neighbourhood's
    /// ASCII key to its display name; all matching code in the catalog searches these inner maps.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Dictionary<string, string>>> ProvinceDistrictMahalleLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Neighbourhood names per ASCII district key, merged over every province whose JSON has a
    /// district with that key; this is the fallback when the province is unknown or not matched.
    /// </summary>
    private static readonly Dictionary<string, List<string>> GlobalDistrictMahalles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// ASCII-key-to-name lookups merged the same way as GlobalDistrictMahalles, used by the
    /// district-only matching steps.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> GlobalDistrictMahalleLookup = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set only after a load attempt finishes without an exception, including when no JSON source
    /// was found. It is read outside the lock as a fast path and re-read inside it.
    /// </summary>
    private static bool _neighborhoodsLoaded = false;
    private static readonly object _neighborhoodsLock = new();

    /// <summary>
    /// Runs once per process before first use. District maps must be complete before the alias
    /// pass, because that pass only adds alias keys to provinces that already hold the canonical
    /// name.
    /// </summary>
    static TurkishLocationCatalog()
    {
        // Each province's district array becomes an ASCII-keyed map, and each district also feeds
        // the global and uniqueness tables.
        foreach (var kvp in RawProvinceDistricts)
        {
            // Keys are already uppercase Turkish, so this keeps them equal to the ProvincesByAscii
            // values that callers pass in.
            var pUpper = kvp.Key.Trim().ToUpper(TrCulture);
            var dMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var rawDistrict in kvp.Value)
            {
                var dUpper = rawDistrict.Trim().ToUpper(TrCulture);

                // An alias spelling is replaced by its canonical district before keying, for
                // example Ankara's "KAZAN" becomes "KAHRAMANKAZAN" and Samsun's "ONDOKUZMAYIS"
                // becomes "19 MAYIS", so both entries land on one key.
                if (DistrictAliasesByAscii.TryGetValue(ToAsciiKey(dUpper), out var alias))
                    dUpper = alias;

                // Spaces are dropped, so "19 MAYIS" is keyed as "19MAYIS"; a name with no letters
                // or digits is skipped.
                var dAscii = ToAsciiKey(dUpper);
                if (string.IsNullOrEmpty(dAscii)) continue;

                // A second spelling with the same key overwrites the first; Kayseri's "İNCEŞU"
                // then "İNCESU" both key INCESU and the stored value is "İNCESU".
                dMap[dAscii] = dUpper;
                GlobalDistrictByAscii[dAscii] = dUpper;

                // MERKEZ appears under many provinces and can never point to one, so it stays out
                // of the uniqueness table.
                if (!string.Equals(dUpper, "MERKEZ", StringComparison.OrdinalIgnoreCase))
                {
                    // The first province seen is recorded, and a different province later sets
                    // null. Once null, ContainsKey is true and null never equals pUpper, so the
                    // key stays null. GOLBASI, listed under both Adıyaman and Ankara, ends up
                    // null.
                    if (!UniqueDistrictToProvince.ContainsKey(dAscii))
                        UniqueDistrictToProvince[dAscii] = pUpper;
                    else if (UniqueDistrictToProvince[dAscii] != pUpper)
                        UniqueDistrictToProvince[dAscii] = null;
                }
            }

            ProvinceDistrictMap[pUpper] = dMap;
        }

        // Second pass: alias keys are added to the global map, to every province map holding the
        // canonical name, and to the uniqueness table. KDZEREGLI thus joins both the Konya and
        // Zonguldak maps, because each holds EREGLI.
        foreach (var alias in DistrictAliasesByAscii)
        {
            GlobalDistrictByAscii[alias.Key] = alias.Value;
            var dAscii = ToAsciiKey(alias.Value);
            foreach (var dMap in ProvinceDistrictMap.Values)
            {
                if (dMap.ContainsKey(dAscii))
                    dMap[alias.Key] = alias.Value;
            }
            // TryGetValue also succeeds when the stored province is null, so an alias of an
            // ambiguous district, such as KDZEREGLI for EREGLI, copies the null and stays
            // ambiguous.
            if (UniqueDistrictToProvince.TryGetValue(dAscii, out var prov))
                UniqueDistrictToProvince[alias.Key] = prov;
        }

        // Mahalle haritalarını yükle
        EnsureNeighborhoodsLoaded();
    }

    // ═══════════════════════════════════════════════════
    // 3) HELPERS
    // ═══════════════════════════════════════════════════

    public static string ToAsciiKey(string? text)
    {
        // Blank or null input yields an empty key, which every caller treats as no match.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // Builds the key every catalog table is indexed by, so input and stored names compare
        // equal regardless of diacritics and case.
        var chars = new List<char>(text.Length);
        foreach (var c in text)
        {
            char c2 = c switch
            {
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ş' or 'ş' => 'S',
                'Ğ' or 'ğ' => 'G',
                'Ü' or 'ü' => 'U',
                'Ö' or 'ö' => 'O',
                'Ç' or 'ç' => 'C',
                _ => char.ToUpperInvariant(c)
            };
            // Everything that is not a letter or digit is dropped, so "Eyüp-Sultan" becomes
            // "EYUPSULTAN" and "19 Mayıs" becomes "19MAYIS".
            if (char.IsLetterOrDigit(c2)) chars.Add(c2);
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Same folding as ToAsciiKey but keeps '?' as a one-character wildcard, so the result lines up
    /// character by character with ASCII keys for MatchesWithWildcard.
    /// </summary>
    public static string ToAsciiPattern(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var chars = new List<char>(text.Length);
        foreach (var c in text)
        {
            char c2 = c switch
            {
                'I' or 'i' or 'İ' or 'ı' => 'I',
                'Ş' or 'ş' => 'S',
                'Ğ' or 'ğ' => 'G',
                'Ü' or 'ü' => 'U',
                'Ö' or 'ö' => 'O',
                'Ç' or 'ç' => 'C',
                '?' => '?',
                _ => char.ToUpperInvariant(c)
            };
            // Keeping '?' is the only difference from ToAsciiKey; "K?z?lay" becomes "K?Z?LAY".
            if (char.IsLetterOrDigit(c2) || c2 == '?') chars.Add(c2);
        }
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Callers pass ASCII keys or patterns, so this comparison never has to deal with diacritics
    /// itself.
    /// </summary>
    public static bool MatchesWithWildcard(string pattern, string target)
    {
        // An empty pattern or target never matches.
        if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(target)) return false;
        // Without a wildcard this is a plain case-insensitive equality test.
        if (!pattern.Contains('?')) return string.Equals(pattern, target, StringComparison.OrdinalIgnoreCase);
        // A '?' stands for exactly one character, so lengths must be equal: "K?Z?LAY" matches
        // "KIZILAY" but not "KIZILAYX".
        if (pattern.Length != target.Length) return false;

        for (int i = 0; i < pattern.Length; i++)
        {
            if (pattern[i] != '?' && char.ToUpperInvariant(pattern[i]) != char.ToUpperInvariant(target[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Matches only whole province names after ASCII folding, including the extra keys in
    /// ProvincesByAscii, so "Içel" yields "MERSİN" and "Antep" yields "GAZİANTEP". There is no
    /// partial matching.
    /// </summary>
    public static bool TryGetProvince(string? token, out string canonicalProvince)
    {
        canonicalProvince = string.Empty;
        if (string.IsNullOrWhiteSpace(token)) return false;
        var ascii = ToAsciiKey(token);
        if (string.IsNullOrEmpty(ascii)) return false;
        if (ProvincesByAscii.TryGetValue(ascii, out var match)) { canonicalProvince = match; return true; }
        return false;
    }

    /// <summary>
    /// On success canonicalDistrict holds the catalog spelling, and inferredProvince holds the
    /// diacritic province or null when no province could be settled.
    /// </summary>
    public static bool TryGetDistrict(string? token, string? knownProvince, out string canonicalDistrict, out string? inferredProvince)
    {
        canonicalDistrict = string.Empty;
        inferredProvince = null;
        if (string.IsNullOrWhiteSpace(token)) return false;
        // A token containing either arrow character is rejected before any lookup.
        if (token.Contains('⟷') || token.Contains('↔')) return false;
        var ascii = ToAsciiKey(token);
        // Tokens that fold to fewer than two letters or digits are rejected.
        if (string.IsNullOrEmpty(ascii) || ascii.Length < 2) return false;

        string? cProvince;
        // The province-scoped map is tried first, so a name shared by several provinces resolves
        // against the known one and inferredProvince is that province.
        if (!string.IsNullOrWhiteSpace(knownProvince) && TryGetProvince(knownProvince, out cProvince) &&
            ProvinceDistrictMap.TryGetValue(cProvince, out var dMap) && dMap.TryGetValue(ascii, out var dVal))
        {
            canonicalDistrict = dVal; inferredProvince = cProvince; return true;
        }

        // Otherwise the global map is used. The province comes from the uniqueness table or, for
        // ambiguous names, from knownProvince even when that province does not list the district.
        // "Gölbaşı" with knownProvince "İzmir" returns GÖLBAŞI with İZMİR.
        if (GlobalDistrictByAscii.TryGetValue(ascii, out var gVal))
        {
            if (UniqueDistrictToProvince.TryGetValue(ascii, out var uProv) && !string.IsNullOrEmpty(uProv))
                inferredProvince = uProv;
            else if (!string.IsNullOrWhiteSpace(knownProvince) && TryGetProvince(knownProvince, out var kp))
                inferredProvince = kp;
            canonicalDistrict = gVal; return true;
        }

        return false;
    }

    /// <summary>
    /// Each source fills only what is still missing, in this order: city field, district field,
    /// district field as free text, base text, then district uniqueness. Either value may come back
    /// null.
    /// </summary>
    public static (string? City, string? District) ResolveCanonicalCityAndDistrict(string? rawCity, string? rawDistrict, string? rawBaseText = null)
    {
        string? canonicalCity = null;
        string? canonicalDistrict = null;

        // A district field holding a province name, such as "Ankara", supplies the city when the
        // city field is empty or unrecognised.
        if (!string.IsNullOrWhiteSpace(rawCity) && TryGetProvince(rawCity, out var c)) canonicalCity = c;
        else if (!string.IsNullOrWhiteSpace(rawDistrict) && TryGetProvince(rawDistrict, out var c2)) canonicalCity = c2;

        if (!string.IsNullOrWhiteSpace(rawDistrict))
        {
            // The lookup is scoped by whatever city has been resolved so far.
            if (TryGetDistrict(rawDistrict, canonicalCity, out var dVal, out var pFound))
            {
                // A district equal to the resolved city name is not stored, so city text echoed
                // into the district field yields no district.
                if (string.IsNullOrEmpty(canonicalCity) || !string.Equals(dVal, canonicalCity, StringComparison.OrdinalIgnoreCase))
                {
                    canonicalDistrict = dVal;
                    // pFound may itself be null for an ambiguous district, leaving the city to the
                    // later steps.
                    if (canonicalCity == null) canonicalCity = pFound;
                }
            }
            else
            {
                // A district field that is not a bare district name, such as "Kızılay Mah.
                // Çankaya/Ankara", is parsed as an address.
                var (eCity, eDist) = ExtractFromFreeText(rawDistrict, canonicalCity);
                if (canonicalCity == null) canonicalCity = eCity;
                if (canonicalDistrict == null) canonicalDistrict = eDist;
            }
        }

        // The base text is only searched when the city or the district is still missing.
        if ((string.IsNullOrEmpty(canonicalCity) || string.IsNullOrEmpty(canonicalDistrict)) && !string.IsNullOrWhiteSpace(rawBaseText))
        {
            var (eCity, eDist) = ExtractFromFreeText(rawBaseText, canonicalCity);
            if (canonicalCity == null) canonicalCity = eCity;
            if (canonicalDistrict == null) canonicalDistrict = eDist;
        }

        // As a last step, a district found without a city supplies the city when the district
        // belongs to a single province.
        if (string.IsNullOrEmpty(canonicalCity) && !string.IsNullOrEmpty(canonicalDistrict))
        {
            var ascii = ToAsciiKey(canonicalDistrict);
            if (UniqueDistrictToProvince.TryGetValue(ascii, out var uProv) && !string.IsNullOrEmpty(uProv))
                canonicalCity = uProv;
        }

        return (canonicalCity, canonicalDistrict);
    }

    /// <summary>
    /// Returns knownCity unchanged as the city whenever it is given, so callers can pass their
    /// current city and only gain a district.
    /// </summary>
    public static (string? City, string? District) ExtractFromFreeText(string? text, string? knownCity = null)
    {
        // Empty text gives back knownCity with no district.
        if (string.IsNullOrWhiteSpace(text)) return (knownCity, null);

        // Parenthesised runs of ASCII letters, digits and underscores are blanked first, for
        // example "(ABC12)".
        var cleanText = Regex.Replace(text, @"\([A-Za-z0-9_]+\)", " ");
        // Decimal numbers shaped like two digits, a dot or comma, and 2–18 more digits are blanked
        // so their digit groups do not become tokens.
        cleanText = Regex.Replace(cleanText, @"\b\d{2}[\.,]\d{2,18}\b", " ");

        // When the text contains "- opr:", only what follows it, and then what follows the next "
        // - ", is kept: "X - opr: Y - Çankaya Ankara" becomes "Çankaya Ankara".
        int oprEnd = cleanText.IndexOf("- opr:", StringComparison.OrdinalIgnoreCase);
        if (oprEnd >= 0)
        {
            cleanText = cleanText[(oprEnd + 6)..];
            int nextDash = cleanText.IndexOf(" - ", StringComparison.Ordinal);
            if (nextDash >= 0) cleanText = cleanText[(nextDash + 3)..];
        }
        else
        {
            // Otherwise a " - " within the first 25 characters whose prefix holds a digit marks a
            // leading label, which is dropped: "No 12 - Çankaya Ankara" becomes "Çankaya Ankara".
            int dash = cleanText.IndexOf(" - ", StringComparison.Ordinal);
            if (dash >= 0 && dash < 25)
            {
                var before = cleanText[..dash].Trim();
                if (before.Any(char.IsDigit)) cleanText = cleanText[(dash + 3)..];
            }
        }

        // Tokens are split on whitespace and common punctuation, and tokens shorter than two
        // characters or made only of digits are discarded.
        var tokens = Regex.Split(cleanText, @"[\s,\/\|;\-\(\)\[\]\.]+")
            .Select(t => t.Trim()).Where(t => t.Length >= 2 && !t.All(char.IsDigit)).ToList();
        // No usable token leaves knownCity as the only answer.
        if (tokens.Count == 0) return (knownCity, null);

        string? city = knownCity;

        if (string.IsNullOrEmpty(city))
        {
            // Adjacent token pairs are tried from the end backward first, so a split name such as
            // "Kahraman Maraş" joins into KAHRAMANMARAS.
            for (int i = tokens.Count - 2; i >= 0; i--)
            {
                if (TryGetProvince(tokens[i] + tokens[i + 1], out var p)) { city = p; break; }
            }
            if (string.IsNullOrEmpty(city))
            {
                // Single tokens are tried next: the first, then the last, then any token scanning
                // from the end.
                if (TryGetProvince(tokens[0], out var p0)) city = p0;
                else if (TryGetProvince(tokens[^1], out var p1)) city = p1;
                else
                {
                    for (int i = tokens.Count - 1; i >= 0; i--)
                    {
                        if (TryGetProvince(tokens[i], out var pp)) { city = pp; break; }
                    }
                }
            }
        }

        // City values are diacritic names, the same form used as ProvinceDistrictMap keys, so the
        // city's district map can be fetched directly.
        if (!string.IsNullOrEmpty(city) && ProvinceDistrictMap.TryGetValue(city, out var dMap))
        {
            // İl adının hemen önündeki veya arkasındaki ilçe adı
            for (int i = 0; i < tokens.Count; i++)
            {
                // A district standing right before or after the province token wins, with the
                // earlier neighbour checked first: "Çankaya Ankara" gives ÇANKAYA.
                if (TryGetProvince(tokens[i], out var p) && p == city)
                {
                    if (i > 0)
                    {
                        var d = ToAsciiKey(tokens[i - 1]);
                        if (dMap.TryGetValue(d, out var dVal)) return (city, dVal);
                    }
                    if (i + 1 < tokens.Count)
                    {
                        var d = ToAsciiKey(tokens[i + 1]);
                        if (dMap.TryGetValue(d, out var dVal)) return (city, dVal);
                    }
                }
            }

            // Sondan geriye bilinen ilçe adı
            for (int i = tokens.Count - 1; i >= 0; i--)
            {
                // Without a neighbour match, the tokens are scanned from the end for any district
                // of the city.
                var t = ToAsciiKey(tokens[i]);
                if (dMap.TryGetValue(t, out var dVal))
                {
                    // A district name followed by a street or quarter word names a street or
                    // neighbourhood instead, so "Konak Cad." is skipped; the joined-pair check for
                    // that token is skipped too.
                    if (i + 1 < tokens.Count && IsStreetOrQuarterSuffix(tokens[i + 1])) continue;
                    return (city, dVal);
                }
                if (i > 0)
                {
                    // The previous and current tokens are joined to catch districts written as two
                    // words, such as "Kahraman Kazan" for KAHRAMANKAZAN.
                    var md = ToAsciiKey(tokens[i - 1] + tokens[i]);
                    if (dMap.TryGetValue(md, out var dVal2)) return (city, dVal2);
                }
            }
        }

        // Last resort across all provinces: only a district that belongs to a single province
        // counts, and it must agree with the city when one is known. "Keçiören" alone gives
        // (ANKARA, KEÇİÖREN).
        for (int i = tokens.Count - 1; i >= 0; i--)
        {
            if (i + 1 < tokens.Count && IsStreetOrQuarterSuffix(tokens[i + 1])) continue;
            var t = ToAsciiKey(tokens[i]);
            if (GlobalDistrictByAscii.TryGetValue(t, out var dVal) &&
                UniqueDistrictToProvince.TryGetValue(t, out var uProv) && !string.IsNullOrEmpty(uProv) &&
                (string.IsNullOrEmpty(city) || string.Equals(uProv, city, StringComparison.OrdinalIgnoreCase)))
                return (city ?? uProv, dVal);
        }

        // The city may still be set here, from knownCity or the token search, with no district
        // found.
        return (city, null);
    }

    /// <summary>
    /// Compares ASCII-folded tokens against full and abbreviated words for avenue, street, quarter
    /// and boulevard, so dotted or diacritic forms such as "Sokağı" also match.
    /// </summary>
    private static bool IsStreetOrQuarterSuffix(string token)
    {
        var t = ToAsciiKey(token);
        return t is "CAD" or "SOK" or "MAH" or "BLV" or "CADDE" or "SOKAK" or "CADDESI" or "MAHALLE" or "BULVARI"
               or "CD" or "SK" or "MH" or "SOKAGI" or "BULVAR" or "MAHALLESI" or "BULV";
    }

    // ═══════════════════════════════════════════════════
    // 4) MAHALLE YÖNETİMİ
    // ═══════════════════════════════════════════════════

    /// <summary>JSON'dan mahalle verilerini yükler (ilk başarılı çağrıda bir kez).</summary>
    public static void EnsureNeighborhoodsLoaded()
    {
        // Fast path read without the lock; the second check inside the lock keeps two threads from
        // both filling the maps.
        if (_neighborhoodsLoaded) return;
        lock (_neighborhoodsLock)
        {
            if (_neighborhoodsLoaded) return;

            try
            {
                string? jsonText = null;
                // Search order: Resources/Location under the base directory, then the same
                // relative paths in each parent directory, then the embedded resource.
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string localPath = Path.Combine(baseDir, "Resources", "Location", "turkey_neighborhoods.json");

                if (File.Exists(localPath))
                    jsonText = File.ReadAllText(localPath, Encoding.UTF8);
                else
                {
                    // Each directory level up to the root is checked both through a "GartaTro.UI"
                    // subfolder and directly, and the first file found ends the walk.
                    var dir = new DirectoryInfo(baseDir);
                    while (dir != null && dir.Exists)
                    {
                        var repoPath = Path.Combine(dir.FullName, "GartaTro.UI", "Resources", "Location", "turkey_neighborhoods.json");
                        if (File.Exists(repoPath)) { jsonText = File.ReadAllText(repoPath, Encoding.UTF8); break; }
                        var folderPath = Path.Combine(dir.FullName, "Resources", "Location", "turkey_neighborhoods.json");
                        if (File.Exists(folderPath)) { jsonText = File.ReadAllText(folderPath, Encoding.UTF8); break; }
                        dir = dir.Parent;
                    }
                }

                // The manifest resource name follows the folder path, and a missing resource
                // returns a null stream, leaving jsonText empty.
                if (string.IsNullOrEmpty(jsonText))
                {
                    using var stream = typeof(TurkishLocationCatalog).Assembly
                        .GetManifestResourceStream("GartaTro.UI.Resources.Location.turkey_neighborhoods.json");
                    if (stream != null)
                    {
                        using var reader = new StreamReader(stream, Encoding.UTF8);
                        jsonText = reader.ReadToEnd();
                    }
                }

                // When no source is found, nothing is loaded but the flag below is still set, so
                // later calls do not search again.
                if (!string.IsNullOrEmpty(jsonText))
                {
                    // Expected shape: a JSON object of province names, each an object of district
                    // names, each an array of neighbourhood names.
                    var data = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, List<string>>>>(jsonText);
                    if (data != null)
                    {
                        foreach (var (province, districts) in data)
                        {
                            // Province keys are folded to ASCII, so "İstanbul" is stored as
                            // "ISTANBUL"; JSON provinces that fold to the same key share one
                            // entry.
                            var pKey = ToAsciiKey(province);
                            if (!ProvinceDistrictMahalleMap.ContainsKey(pKey))
                            {
                                ProvinceDistrictMahalleMap[pKey] = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                                ProvinceDistrictMahalleLookup[pKey] = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                            }

                            foreach (var (district, mahalles) in districts)
                            {
                                var dKey = ToAsciiKey(district);
                                // Lists are kept in Turkish alphabetical order; GetMahalles
                                // returns them in this order.
                                var orderedMahalles = mahalles.OrderBy(m => m, StringComparer.Create(TrCulture, false)).ToList();
                                ProvinceDistrictMahalleMap[pKey][dKey] = orderedMahalles;

                                // Maps each neighbourhood's ASCII key to its display name; two
                                // names that fold to the same key keep the later one in sorted
                                // order.
                                var mLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                                foreach (var m in orderedMahalles)
                                {
                                    var mKey = ToAsciiKey(m);
                                    if (!string.IsNullOrEmpty(mKey)) mLookup[mKey] = m;
                                }
                                ProvinceDistrictMahalleLookup[pKey][dKey] = mLookup;

                                // The first province with a district key supplies the global
                                // entry, sharing its list and copying its lookup.
                                if (!GlobalDistrictMahalles.ContainsKey(dKey))
                                {
                                    GlobalDistrictMahalles[dKey] = orderedMahalles;
                                    GlobalDistrictMahalleLookup[dKey] = new Dictionary<string, string>(mLookup, StringComparer.OrdinalIgnoreCase);
                                }
                                else
                                {
                                    // A later province with the same district key, such as GOLBASI
                                    // under Adıyaman and Ankara, is merged. Union drops exact
                                    // duplicate names, the result is re-sorted, and lookup entries
                                    // are overwritten by the later province.
                                    var merged = GlobalDistrictMahalles[dKey].Union(orderedMahalles)
                                        .OrderBy(m => m, StringComparer.Create(TrCulture, false)).ToList();
                                    GlobalDistrictMahalles[dKey] = merged;
                                    foreach (var (k, v) in mLookup)
                                        GlobalDistrictMahalleLookup[dKey][k] = v;
                                }
                            }
                        }
                    }
                }

                // Reached after a parse or when no source existed; an exception skips this line.
                _neighborhoodsLoaded = true;
            }
            catch (Exception)
            {
                // _neighborhoodsLoaded true yapılmaz: sonraki çağrı retry edecek
            }
        }
    }

    /// <summary>
    /// Returns the diacritic province names in Turkish alphabetical order as a new list on each
    /// call.
    /// </summary>
    public static IReadOnlyList<string> GetAllProvinces()
        => RawProvinceDistricts.Keys.OrderBy(p => p, StringComparer.Create(TrCulture, false)).ToList();

    /// <summary>
    /// Returns the raw array entries sorted, not the alias-resolved names, so Ankara's list shows
    /// both KAHRAMANKAZAN and KAZAN. Unknown or blank provinces give an empty list.
    /// </summary>
    public static IReadOnlyList<string> GetDistrictsForProvince(string? province)
    {
        if (string.IsNullOrWhiteSpace(province)) return Array.Empty<string>();
        if (TryGetProvince(province, out var canonical) && RawProvinceDistricts.TryGetValue(canonical, out var ds))
            return ds.OrderBy(d => d, StringComparer.Create(TrCulture, false)).ToList();
        return Array.Empty<string>();
    }

    /// <summary>
    /// Prefers the province-specific list and falls back to the district list merged across
    /// provinces. Both keys are ASCII-folded, so either spelling works; blank district gives an
    /// empty list.
    /// </summary>
    public static IReadOnlyList<string> GetMahalles(string? province, string? district)
    {
        EnsureNeighborhoodsLoaded();
        if (string.IsNullOrWhiteSpace(district)) return Array.Empty<string>();
        var dKey = ToAsciiKey(district);

        if (!string.IsNullOrWhiteSpace(province))
        {
            var pKey = ToAsciiKey(province);
            if (ProvinceDistrictMahalleMap.TryGetValue(pKey, out var dMap) && dMap.TryGetValue(dKey, out var m))
                return m;
        }
        if (GlobalDistrictMahalles.TryGetValue(dKey, out var mm)) return mm;
        return Array.Empty<string>();
    }
}
