namespace GartaTro.UI.Models.Analysis;

/// <summary>
/// Ortak Aramalar sonucu — Aranan KİMLER arkadaşlarıyla ortak aranmış?
/// CallerNumber: Verilen numara, ReceiverNumber: Arkadaşı, CallCount: Kaç ortak arkadaş arama yaptı
/// </summary>
public class NetworkContactResult
{
    /// <summary>Analiz edilen numara (haritada merkezde).</summary>
    public string CallerNumber { get; set; } = string.Empty;
    public string? CallerName { get; set; }

    /// <summary>Arkadaş numarası (haritada çevresinde).</summary>
    public string ReceiverNumber { get; set; } = string.Empty;
    public string? ReceiverName { get; set; }

    /// <summary>Kaç ortak arkadaş numara arama yaptı? (köşenin üzerindeki rakam).</summary>
    public int CallCount { get; set; }

    /// <summary>Son temas tarihi.</summary>
    public string? LastContactDate { get; set; }

    /// <summary>Toplam çağrı süresi (saniye).</summary>
    public int TotalDurationSeconds { get; set; }

    /// <summary>GSM (sesli arama + görüntülü) adet.</summary>
    public int GsmCount { get; set; }

    /// <summary>SMS adet.</summary>
    public int SmsCount { get; set; }

    /// <summary>
    /// Same format as the trail point: 3725 s shows as "1s 2dk 5sn", and zero or negative totals
    /// show a dash.
    /// </summary>
    public string DurationDisplay
    {
        get
        {
            if (TotalDurationSeconds <= 0)
                return "–";
            var ts = TimeSpan.FromSeconds(TotalDurationSeconds);
            if (ts.TotalHours >= 1)
                return $"{(int)ts.TotalHours}s {ts.Minutes}dk {ts.Seconds}sn";
            if (ts.TotalMinutes >= 1)
                return $"{ts.Minutes}dk {ts.Seconds}sn";
            return $"{ts.Seconds}sn";
        }
    }

    /// <summary>
    /// Blank or whitespace names fall back to the bare number, otherwise the format is "name
    /// (number)".
    /// </summary>
    public string CallerDisplayName =>
        string.IsNullOrWhiteSpace(CallerName)
            ? CallerNumber
            : $"{CallerName} ({CallerNumber})";

    public string ReceiverDisplayName =>
        string.IsNullOrWhiteSpace(ReceiverName)
            ? ReceiverNumber
            : $"{ReceiverName} ({ReceiverNumber})";
}

/// <summary>
/// vis.js Network Graph için node (düğüm) modeli.
/// Her numara bir node. En çok bağlantıya sahip hub'lar büyük görünür.
/// </summary>
public class NetworkGraphNode
{
    /// <summary>Benzersiz node kimliği (genelde telefon numarası).</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>Gösterilen etiket (numara + ad ad varsa).</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>İkincil etiket (lokasyon vs.).</summary>
    public string SubLabel { get; set; } = string.Empty;

    /// <summary>Tooltip (hover'da gösterilen detay).</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Grup: "source" (analiz edilen), "contact" (temas eden), "cluster_1" vs.</summary>
    public string Group { get; set; } = "contact";

    /// <summary>Node boyutu (bağlantı sayısına göre: 10-50px).</summary>
    public int Value { get; set; } = 15;

    /// <summary>Derece (bağlantı sayısı — hub detection).</summary>
    public int Degree { get; set; }

    /// <summary>Betweenness centrality (köprü node tespiti, 0-1).</summary>
    public double Betweenness { get; set; }

    /// <summary>Hub mı? (Degree > 5 → büyük sarı/kırmızı)</summary>
    public bool IsHub { get; set; }

    /// <summary>Bridge mı? (Cluster'ları birleştiren köprü → turuncu)</summary>
    public bool IsBridge { get; set; }

    /// <summary>Renk (hex) - Group'dan override edildi olabilir.</summary>
    public string Color { get; set; } = "#2980B9";

    /// <summary>Border rengi (canlı/etkin → yeşil, tehlikeli → kırmızı).</summary>
    public string BorderColor { get; set; } = "#2ECC71";

    /// <summary>Toplam çağrı sayısı (bildirim rozeti).</summary>
    public int TotalCalls { get; set; }

    /// <summary>Toplam temas (SMS+arama, bildirim rozeti).</summary>
    public int TotalContacts { get; set; }
}

/// <summary>
/// vis.js Network Graph için edge (kenar) modeli.
/// İki numara arasındaki bağlantı — çağrı/SMS/iletişim.
/// </summary>
public class NetworkGraphEdge
{
    /// <summary>Kaynak node id.</summary>
    public string From { get; set; } = string.Empty;

    /// <summary>Hedef node id.</summary>
    public string To { get; set; } = string.Empty;

    /// <summary>Edge ağırlığı (çizgi kalınlığı → iletişim yoğunluğu).</summary>
    public int Value { get; set; } = 1;

    /// <summary>Toplam çağrı sayısı (hover'da gösterilen).</summary>
    public int CallCount { get; set; }

    /// <summary>SMS sayısı.</summary>
    public int SmsCount { get; set; }

    /// <summary>GSM (sesli + görüntülü).</summary>
    public int GsmCount { get; set; }

    /// <summary>Süre (saniye).</summary>
    public int DurationSeconds { get; set; }

    /// <summary>Edge etiketi: "3 arama", "12 SMS" vs.</summary>
    public string Label { get; set; } = string.Empty;

    /// <summary>Tooltip detayı.</summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Renk (hex).</summary>
    public string Color { get; set; } = "#999999";

    /// <summary>Yön ok gösterilsin mi?</summary>
    public bool Arrows { get; set; } = true;
}

/// <summary>
/// Network graph payload — vis.js'e gönderilen JSON paketi.
/// Node listesi + Edge listesi + Metadata.
/// </summary>
public class NetworkGraphPayload
{
    /// <summary>
    /// Both lists start empty, so the counts below are zero, never a null error, when nothing is
    /// added.
    /// </summary>
    public List<NetworkGraphNode> Nodes { get; set; } = new();
    public List<NetworkGraphEdge> Edges { get; set; } = new();

    /// <summary>Toplam node sayısı.</summary>
    public int TotalNodes => Nodes.Count;

    /// <summary>Toplam edge sayısı.</summary>
    public int TotalEdges => Edges.Count;

    /// <summary>En çok bağlantıya sahip (hub) node id.</summary>
    public string? TopHubNumber { get; set; }

    /// <summary>En çok bağlantıya sahip node adı (varsa).</summary>
    public string? TopHubName { get; set; }

    /// <summary>En çok cluster birleştiren köprü node id.</summary>
    public string? TopBridgeNumber { get; set; }

    /// <summary>En çok cluster birleştiren köprü (varsa).</summary>
    public string? TopBridgeName { get; set; }
}
