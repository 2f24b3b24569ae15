namespace IletisimDogrula.Analysis;

/// <summary>
/// Sheet names, headers, colours and log templates of the timeline and analysis Excel exports (ExcelExportService.TimelineAndRoute.cs).
/// </summary>
public static class DosyaDisaAktarma
{
    // Genel
    public const string GenelYaziTipi = "Segoe UI";
    public const string FormatDdMmYyyyHhMmSs = "dd.MM.yyyy HH:mm:ss";

    // Renkler
    public const string RenkBaslik = "#1F4E79";
    public const string RenkBaslikHucre = "#1976D2";
    public const string RenkKenarlik = "#CBD5E1";
    public const string RenkMetaEtiket = "#2C3E50";
    public const string RenkZebraSatir = "#F8FAFC";

    // Zaman çizelgesi
    public const string AdimIzlemeSayfasi = "Adım İzleme";
    public const string BaslikZamanCizelgesiRaporu = "ZAMAN ÇİZELGESİ RAPORU";
    public const string EtiketAnalizTarihi = "Analiz Tarihi";
    public const string EtiketHedefNumara = "Hedef Numara";
    public const string EtiketKayitSayisi = "Kayıt Sayısı";
    public const string BaslikSira = "Sıra";
    public const string BaslikTarih = "Tarih";
    public const string BaslikAbone = "Abone";
    public const string BaslikTelefon = "Telefon";
    public const string BaslikKayitTipi = "Kayıt Tipi";
    public const string BaslikAciklama = "Açıklama";
    public const string BaslikSureBoyut = "Süre / Boyut";
    public const string BaslikKonum = "Konum";
    public const string BaslikBazIstasyonu = "Baz İstasyonu";

    // Analiz raporu
    public const string BaslikAnalizOzeti = "Analiz Özeti";
    public const string BaslikSupheliBilgileri = "ŞÜPHELİ BİLGİLERİ";
    public const string ZSupAdSoyad = "Ad Soyad";
    public const string ZSupTc = "T.C. Kimlik No";
    public const string ZSupDogTar = "Doğum Tarihi";
    public const string ZSupDogYer = "Doğum Yeri";
    public const string BaslikIl = "İl / İlçe";
    public const string ZSupAdres = "Adres";
    public const string ZSupOperator = "Operatör";
    public const string BaslikDurum = "Durum";
    public const string BaslikTumKisiler = "Tüm Kişiler";
    public const string BaslikAdSoyad = "Ad Soyad";
    public const string BaslikKayitSayisi = "Kayıt Sayısı";
    public const string BaslikBazIstasyonlari = "Baz İstasyonları";
    public const string BaslikBaz = "Baz";
    public const string BaslikKullanimSayisi = "Kullanım Sayısı";
    public const string BaslikImeiBilgileri = "IMEI Bilgileri";
    public const string BaslikImei = "IMEI";
    public const string BaslikAyniIsimli = "Aynı İsimli Aboneler";

    // Log şablonları
    public const string LogExcelKaydedildi = "Zaman çizelgesi Excel dosyası kaydedildi: {FilePath}";
    public const string LogExcelDisaHata = "Zaman çizelgesi Excel'e aktarılırken hata oluştu";
    public const string LogExcelRaporKaydedildi = "Analiz raporu Excel dosyası kaydedildi: {FilePath}";
    public const string LogExcelRaporHata = "Analiz raporu Excel'e aktarılırken hata oluştu";
}
