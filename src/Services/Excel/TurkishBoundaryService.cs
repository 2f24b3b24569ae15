/*
 * Maps a latitude/longitude pair to a city and district name using boundary polygons read from a
 * tr_boundaries.js file on disk. The first lookup triggers a single lazy load. That load finds the
 * file, parses the JSON object inside it, and keeps each district's bounding box and outer rings.
 * A lookup first applies a bounding-box filter and then a ray-casting point-in-ring test. If no
 * ring contains the point, it falls back to the district with the nearest boundary vertex within
 * 0.015 degrees. A failed load leaves an empty list, so every lookup then returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace GartaTro.UI.Services.Excel;

/// <summary>
/// KOORDİNAT İLÇE TESPİTİ İÇİN GÖMÜLÜ SINIR POLİGONLARI (offline)
/// Köşe noktaların koordinatlara bakarak il ilçe tespetini gerçekleştirir.
/// </summary>
public static class TurkishBoundaryService
{
    /// <summary>
    /// Bounding box values come straight from the file's bbox array and are not recomputed from the
    /// rings, so a wrong bbox hides the district from the polygon phase.
    /// </summary>
    private sealed class DistrictBoundary
    {
        public required string City { get; init; }
        public required string District { get; init; }
        public double MinLon { get; init; }
        public double MinLat { get; init; }
        public double MaxLon { get; init; }
        public double MaxLat { get; init; }
        /// <summary>
        /// Each entry is the outer ring of a Polygon or of one MultiPolygon part, as an array of
        /// [lon, lat] pairs; holes are not stored, so a point inside a hole counts as inside the
        /// district.
        /// </summary>
        public required List<double[][]> Rings { get; init; }
    }

    /// <summary>
    /// resource sınır poligon dosya yükleme işlemi
    /// </summary>
    private static readonly Lazy<List<DistrictBoundary>> DistrictsLazy = new(LoadDistrictBoundaries);

    /// <summary>
    /// koordinat üzerinden il ilçe tespiti yapan ana fonksiyon, gömülü poligonlar (tr_boundaries.js) içinde ilçe tespit edilemezse sınır köşe noktalarına uzaklık hesaplayıp tolerans içindeki en yakın ilçeyi tespit eder
    /// </summary>
    public static bool TryResolveCityAndDistrictFromCoordinate(double latitude, double longitude, out string city, out string district)
    {
        // Both outputs stay empty on every false return.
        city = string.Empty;
        district = string.Empty;

        // Türkiye bounding box kontrolü (hızlı eleme)
        if (latitude < 35.5 || latitude > 42.5 || longitude < 25.5 || longitude > 45.0)
            return false;

        // Lazy runs the loader once and caches its result, so a load that hit an error keeps its
        // empty or partial list for the rest of the process and is not retried.
        var districts = DistrictsLazy.Value;
        if (districts.Count == 0)
            return false;

        // 1) Her ilçenin bbox'ına giren adayları bul, sonra polygon içi kesin testi uygula
        for (int i = 0; i < districts.Count; i++)
        {
            var boundary = districts[i];
            // The bounds are inclusive, and the first district in file order whose ring contains
            // the point wins, so overlapping polygons resolve by file order.
            if (longitude < boundary.MinLon || longitude > boundary.MaxLon || latitude < boundary.MinLat || latitude > boundary.MaxLat)
                continue;

            for (int r = 0; r < boundary.Rings.Count; r++)
            {
                if (IsPointInRing(longitude, latitude, boundary.Rings[r]))
                {
                    city = boundary.City;
                    district = boundary.District;
                    return true;
                }
            }
        }

        // 2) Polygon içine düşüllemediyse sınıra çok yakın noktalar;
        // En yakın ilçeyi sınır köşe noktalarına uzaklık bazlı bulur (0.015 derece tolerans)
        double bestDist = 0.000225; // (0.015 derece)^2
        // bestDist starts at the squared tolerance, so only vertices closer than 0.015 degrees can
        // win; comparing squared values avoids a square root. For example, offsets of 0.01 in both
        // axes give 0.0002 and are accepted, while 0.011 in both give 0.000242 and are rejected.
        DistrictBoundary? best = null;
        for (int i = 0; i < districts.Count; i++)
        {
            var boundary = districts[i];
            // The box is widened by the tolerance because any vertex within 0.015 degrees of the
            // point implies the point lies within 0.015 degrees of that district's box, so this
            // skip never drops a possible winner.
            if (longitude < boundary.MinLon - 0.015 || longitude > boundary.MaxLon + 0.015 ||
                latitude < boundary.MinLat - 0.015 || latitude > boundary.MaxLat + 0.015)
            {
                continue;
            }

            // Koordinatın sınır köşe noktalarına uzaklığını alıyoruz (basit Öklid uzaklığının karesi)
            for (int r = 0; r < boundary.Rings.Count; r++)
            {
                var ring = boundary.Rings[r];
                for (int i2 = 0; i2 < ring.Length; i2++)
                {
                    double dx = ring[i2][0] - longitude;
                    double dy = ring[i2][1] - latitude;
                    double d2 = dx * dx + dy * dy;
                    // Strict less-than keeps the earlier district when distances tie.
                    if (d2 < bestDist)
                    {
                        bestDist = d2;
                        best = boundary;
                    }
                }
            }
        }

        // Only distances to vertices are measured, not to edges, so a point near the middle of a
        // long edge with distant vertices finds no match.
        if (best != null)
        {
            city = best.City;
            district = best.District;
            return true;
        }

        return false;
    }

    /// <summary>
    /// koordinatın tek bir poligon halkasına dahil olup olmadığını (ray casting) kontrol eden fonksiyon.
    /// </summary>
    private static bool IsPointInRing(double lon, double lat, double[][] ring)
    {
        // Each edge crossed by a rightward ray from the point flips this flag, so an odd number of
        // crossings means inside.
        bool inside = false;
        int n = ring.Length;
        // j trails i and starts at the last vertex, so the edge from the last vertex back to the
        // first is also tested.
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            double xi = ring[i][0], yi = ring[i][1];
            double xj = ring[j][0], yj = ring[j][1];

            // An edge counts when its endpoints lie on opposite sides of the point's latitude and
            // the crossing longitude is east of the point; the half-open comparison counts a
            // vertex lying exactly on that latitude once. In the unit square, point (0.5, 0.5)
            // crosses only the edge x=1, which gives one flip, so it is inside.
            bool intersect = (yi > lat) != (yj > lat) &&
                             (lon < (xj - xi) * (lat - yi) / ((yj - yi) == 0 ? 1e-12 : (yj - yi)) + xi);
            if (intersect)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>
    /// il/ilçe sınır poligonlarını dosyadan yükleme metodu.
    /// </summary>
    private static List<DistrictBoundary> LoadDistrictBoundaries()
    {
        var result = new List<DistrictBoundary>(1000);
        try
        {
            var path = ResolveBoundariesFilePath();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Serilog.Log.Warning("Türkiye il/ilçe sınır dosyası (tr_boundaries.js) bulunamadı.");
                return result;
            }

            // Dosya içeriğinden ilk '{' ile son '}' arasındaki JSON objesini ayıkla
            var content = File.ReadAllText(path);
            // Only the text from the first '{' to the last '}' is parsed, so anything around the
            // outermost object in the file is dropped.
            int brace = content.IndexOf('{');
            int lastBrace = content.LastIndexOf('}');
            if (brace < 0 || lastBrace <= brace)
                return result;

            var json = content.AsSpan(brace, lastBrace - brace + 1).ToString();

            // Expected shape: a root object with a "districts" array whose items hold city,
            // district, bbox [minLon, minLat, maxLon, maxLat] and geometry {type, coordinates}.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("districts", out var districtsEl) ||
                districtsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return result;
            }

            foreach (var districtEl in districtsEl.EnumerateArray())
            {
                // Items with a missing or blank name are skipped, while a value of the wrong JSON
                // kind makes GetString or GetDouble throw, which ends the whole load.
                var city = districtEl.TryGetProperty("city", out var cityEl) ? cityEl.GetString() : null;
                var districtName = districtEl.TryGetProperty("district", out var distEl) ? distEl.GetString() : null;
                if (string.IsNullOrWhiteSpace(city) || string.IsNullOrWhiteSpace(districtName))
                    continue;

                if (!districtEl.TryGetProperty("bbox", out var bboxEl) ||
                    bboxEl.ValueKind != System.Text.Json.JsonValueKind.Array ||
                    bboxEl.GetArrayLength() < 4)
                {
                    continue;
                }

                double minLon = bboxEl[0].GetDouble();
                double minLat = bboxEl[1].GetDouble();
                double maxLon = bboxEl[2].GetDouble();
                double maxLat = bboxEl[3].GetDouble();

                if (!districtEl.TryGetProperty("geometry", out var geometryEl) ||
                    geometryEl.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                var type = geometryEl.TryGetProperty("type", out var typeEl) ? typeEl.GetString() : null;
                if (!geometryEl.TryGetProperty("coordinates", out var coordsEl) ||
                    coordsEl.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    continue;
                }

                var rings = new List<double[][]>();

                // Type matching ignores case; any other geometry type yields no rings, and the
                // item is dropped at the rings count check.
                if (string.Equals(type, "Polygon", StringComparison.OrdinalIgnoreCase))
                {
                    // [ [ [lon,lat], ... ], [hole...] ]
                    if (coordsEl.GetArrayLength() > 0)
                    {
                        // Only the first ring, the outer boundary, is kept; at least four points
                        // are required, which is a triangle plus its repeated closing point.
                        var ring = ParseRing(coordsEl[0]);
                        if (ring.Length >= 4) rings.Add(ring);
                    }
                }
                else if (string.Equals(type, "MultiPolygon", StringComparison.OrdinalIgnoreCase))
                {
                    // [ [ [ [lon,lat] ... ] ], [ ... ] ]
                    foreach (var polyEl in coordsEl.EnumerateArray())
                    {
                        if (polyEl.ValueKind != System.Text.Json.JsonValueKind.Array || polyEl.GetArrayLength() <= 0)
                            continue;

                        var ring = ParseRing(polyEl[0]);
                        if (ring.Length >= 4) rings.Add(ring);
                    }
                }

                if (rings.Count > 0)
                {
                    result.Add(new DistrictBoundary
                    {
                        City = city,
                        District = districtName,
                        MinLon = minLon,
                        MinLat = minLat,
                        MaxLon = maxLon,
                        MaxLat = maxLat,
                        Rings = rings
                    });
                }
            }

            Serilog.Log.Information("Türkiye mülki sınır poligonları yüklendi: {Count} ilçe poligonu hazır.", result.Count);
        }
        catch (Exception ex)
        {
            // The districts added before the exception are still returned, so a malformed item
            // midway leaves a partial list.
            Serilog.Log.Warning(ex, "Türkiye il/ilçe sınır poligonları yüklenirken hata oluştu.");
        }
        return result;
    }

    /// <summary>
    /// json ring değerleri yükleme işlemi, geçersiz noktalar atlanır
    /// </summary>
    private static double[][] ParseRing(System.Text.Json.JsonElement ringEl)
    {
        // A non-array returns an empty ring, which then fails the four-point check.
        if (ringEl.ValueKind != System.Text.Json.JsonValueKind.Array)
            return [];

        int count = ringEl.GetArrayLength();
        // The array is sized for every element, and malformed pairs are skipped, so it may need
        // trimming at the end.
        var ring = new double[count][];
        int written = 0;

        foreach (var pair in ringEl.EnumerateArray())
        {
            if (pair.ValueKind != System.Text.Json.JsonValueKind.Array || pair.GetArrayLength() < 2)
                continue;

            // Elements after the first two, such as an altitude, are ignored.
            double lon = pair[0].GetDouble();
            double lat = pair[1].GetDouble();
            ring[written++] = [lon, lat];
        }

        // With five elements and one malformed, written is 4, and the range copies those four into
        // a new array.
        return written == count ? ring : ring[..written];
    }

    /// <summary>
    /// dosyasının konumunu bulma, uygulama klasöründe bulamazsa proje klasöründeki Resources/Map konumuna da bakar.
    /// </summary>
    private static string? ResolveBoundariesFilePath()
    {
        string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        string candidate = Path.Combine(baseDirectory, "Resources", "Map", "tr_boundaries.js");
        if (File.Exists(candidate)) return candidate;

        // Fallback path three directory levels above the base directory, checked only when the
        // file is not beside the application.
        string parent = Path.GetFullPath(Path.Combine(baseDirectory, "..", "..", "..", "Resources", "Map", "tr_boundaries.js"));
        if (File.Exists(parent)) return parent;

        // A null path makes the loader log a warning and return an empty list.
        return null;
    }
}
