/*
 * Maps a latitude/longitude to a country by loading country polygons once from an embedded GeoJSON
 * resource and testing the point against them. EnsureLoaded fills a shared static list under a
 * lock, and Load keeps only features that have a usable two-letter code and Polygon or
 * MultiPolygon geometry. Every lookup goes through At, which skips countries by bounding box and
 * then runs an even-odd ray cast over each outer ring and its holes. The public helpers return the
 * code, a display name, or a regional-indicator flag followed by the name.
 */
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace AirDX.Windows.Core.Map;

/// <summary>
/// Resolve (lat, lon) → país ISO-2 / nome via o geojson embutido. Ray-cast ponto-em-polígono, sem dependências.
/// </summary>
public static class CountryLookup
{
    /// <summary>
    /// Guards only the first load; once _countries is assigned, EnsureLoaded returns before taking
    /// the lock.
    /// </summary>
    private static readonly object LoadLock = new();
    /// <summary>
    /// Stays null until loaded. An empty list, from a missing resource or no features, still counts
    /// as loaded, so Load never runs again.
    /// </summary>
    private static List<Country>? _countries;

    public static void EnsureLoaded()
    {
        if (_countries is not null) return;

        lock (LoadLock)
        {
            if (_countries is not null) return; // alguém inicializou enquanto a gente ta esperando o lock.
            _countries = Load();
        }
    }

    private static List<Country> Load()
    {
        var outList = new List<Country>();
        var asm = Assembly.GetExecutingAssembly();
        // busca pelo sufixo pra não amarrar no namespace do resource.
        var name = asm.GetManifestResourceNames()
                      .FirstOrDefault(n => n.EndsWith("countries.geojson", StringComparison.OrdinalIgnoreCase));
        // A missing resource, stream or features array yields an empty list, so later lookups find
        // nothing and CountryName falls back to the code it was given.
        if (name is null) return outList;

        using var stream = asm.GetManifestResourceStream(name);
        if (stream is null) return outList;
        using var doc = JsonDocument.Parse(stream);

        if (!doc.RootElement.TryGetProperty("features", out var features)) return outList;
        foreach (var feature in features.EnumerateArray())
        {
            // Features without an acceptable two-letter code are dropped before their geometry is
            // read.
            var iso = IsoOf(feature);
            if (iso is null) continue;
            if (!feature.TryGetProperty("geometry", out var geom)) continue;
            if (!geom.TryGetProperty("type", out var typeEl)) continue;
            if (!geom.TryGetProperty("coordinates", out var coords)) continue;

            var polys = new List<Poly>();
            // Polygon coordinates are a list of rings, and MultiPolygon is a list of such lists,
            // so each element goes through ParsePolygon. Any other geometry type leaves polys
            // empty.
            switch (typeEl.GetString())
            {
                case "Polygon":
                    var p = ParsePolygon(coords);
                    if (p is not null) polys.Add(p);
                    break;
                case "MultiPolygon":
                    foreach (var poly in coords.EnumerateArray())
                    {
                        var p2 = ParsePolygon(poly);
                        if (p2 is not null) polys.Add(p2);
                    }

                    break;
            }

            // Country's constructor takes Min/Max over polys, which LINQ rejects on an empty
            // sequence, so only non-empty lists reach it.
            if (polys.Count > 0)
                outList.Add(new Country(iso, NameOf(feature, iso), polys));
        }

        return outList;
    }

    // Tenta NAME_XX no idioma da UI, depois NAME_EN, depois NAME.
    // Se nada bater, devolve o próprio ISO.
    static string NameOf(JsonElement feature, string iso)
    {
        if (!feature.TryGetProperty("properties", out var props)) return iso;
        // For example, a "pt-BR" UI culture gives "PT", so NAME_PT is tried first.
        var twoChar = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToUpperInvariant();
        foreach (var key in new[] { "NAME_" + twoChar, "NAME_EN", "NAME" })
        {
            if (props.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String)
            {
                var s = v.GetString();
                if (!string.IsNullOrWhiteSpace(s)) return s;
            }
        }

        return iso;
    }

    /// <summary>
    /// Tenta as propriedades de ISO em ordem; valores que não são um código de duas letras são pulados e cai na próxima.
    /// </summary>
    static string? IsoOf(JsonElement feature)
    {
        if (!feature.TryGetProperty("properties", out var props)) return null;
        foreach (var key in new[] { "ISO_A2", "ISO_A2_EH", "WB_A2" })
        {
            if (!props.TryGetProperty(key, out var v)) continue;
            if (v.ValueKind != JsonValueKind.String) continue;
            var s = v.GetString();
            // Rejects empty values, lengths other than two, the literal "-9" and a non-letter
            // first character, then moves on to the next key. Accepted values are upper-cased.
            if (string.IsNullOrWhiteSpace(s) || s.Length != 2 || s == "-9" || !char.IsLetter(s[0])) continue;
            return s.ToUpperInvariant();
        }

        return null;
    }

    private static Poly? ParsePolygon(JsonElement rings)
    {
        Ring? outer = null;
        var holes = new List<Ring>();
        foreach (var r in rings.EnumerateArray())
        {
            var ring = ParseRing(r);
            if (ring is null) continue;
            // The first ring that parses becomes the outer boundary and every later one is a hole.
            // If the first ring fails to parse, the next valid ring takes its place.
            if (outer is null) outer = ring;
            else holes.Add(ring);
        }

        return outer is null ? null : new Poly(outer, holes);
    }

    private static Ring? ParseRing(JsonElement ring)
    {
        var n = ring.GetArrayLength();
        // Fewer than three points cannot enclose an area, and a point with fewer than two numbers
        // discards the whole ring. Index 0 is stored as x (longitude) and index 1 as y (latitude).
        if (n < 3) return null;
        var xs = new double[n];
        var ys = new double[n];
        var i = 0;
        foreach (var pt in ring.EnumerateArray())
        {
            if (pt.GetArrayLength() < 2) return null;
            xs[i] = pt[0].GetDouble();
            ys[i] = pt[1].GetDouble();
            i++;
        }

        return new Ring(xs, ys);
    }

    /// <summary>
    /// Anel de um polígono. Bbox pré-calculado pra cortar a maior parte dos pontos antes do ray-cast.
    /// </summary>
    private sealed class Ring
    {
        public readonly double[] Xs, Ys;
        public readonly double MinX, MaxX, MinY, MaxY;

        public Ring(double[] xs, double[] ys)
        {
            Xs = xs;
            Ys = ys;
            MinX = xs.Min();
            MaxX = xs.Max();
            MinY = ys.Min();
            MaxY = ys.Max();
        }

        public bool Contains(double x, double y)
        {
            // Points outside the ring's bounding box are rejected without walking any edges.
            if (x < MinX || x > MaxX || y < MinY || y > MaxY) return false;
            var inside = false;
            // j trails i by one, so the first pass pairs the last vertex with the first. This
            // closes the ring whether or not the last point repeats the first.
            for (int i = 0, j = Xs.Length - 1; i < Xs.Length; j = i++)
            {
                var xi = Xs[i];
                var yi = Ys[i];
                var xj = Xs[j];
                var yj = Ys[j];
                // Counts only edges that straddle the horizontal line through y. The half-open
                // test stops a vertex lying on that line from being counted by both adjacent
                // edges, and it guarantees yj != yi before the division.
                if (yi <= y != yj <= y)
                {
                    // x2 is where the edge crosses that line, and each crossing to the right of
                    // the point flips inside. For the square (0,0),(10,0),(10,10),(0,10) and point
                    // (5,5), only the edges at x=0 and x=10 straddle y=5; only 10 > 5, so there is
                    // one flip and the result is true.
                    var x2 = (xj - xi) * (y - yi) / (yj - yi) + xi;
                    if (x < x2) inside = !inside;
                }
            }

            return inside;
        }
    }

    /// <summary>
    /// Polígono com anel exterior mais holes.
    /// </summary>
    private sealed class Poly
    {
        public readonly Ring Outer;
        public readonly List<Ring> Holes;

        public Poly(Ring outer, List<Ring> holes)
        {
            Outer = outer;
            Holes = holes;
        }

        /// <summary>
        /// A point inside the outer ring but inside any hole counts as outside.
        /// </summary>
        public bool Contains(double x, double y)
            => Outer.Contains(x, y) && !Holes.Any(h => h.Contains(x, y));
    }

    private sealed class Country
    {
        public readonly string Iso;
        public readonly string Name;
        public readonly List<Poly> Polys;
        /// <summary>
        /// Box built from outer rings only; At uses it to skip a country before testing its
        /// polygons.
        /// </summary>
        public readonly double MinX, MaxX, MinY, MaxY;

        public Country(string iso, string name, List<Poly> polys)
        {
            Iso = iso;
            Name = name;
            Polys = polys;
            MinX = polys.Min(p => p.Outer.MinX);
            MaxX = polys.Max(p => p.Outer.MaxX);
            MinY = polys.Min(p => p.Outer.MinY);
            MaxY = polys.Max(p => p.Outer.MaxY);
        }
    }

    /// <summary>
    /// Tests countries in resource order and returns the first whose polygons contain the point, or
    /// null if none does. Longitude is passed as x and latitude as y to match the stored
    /// coordinates.
    /// </summary>
    private static Country? At(double lat, double lon)
    {
        EnsureLoaded();
        var list = _countries;
        if (list is null) return null;

        foreach (var c in list)
        {
            if (lon < c.MinX || lon > c.MaxX || lat < c.MinY || lat > c.MaxY) continue;
            if (c.Polys.Any(p => p.Contains(lon, lat))) return c;
        }

        return null;
    }

    public static string? IsoAt(double lat, double lon) => At(lat, lon)?.Iso;

    public static (string Iso, string Name)? CountryAt(double lat, double lon)
    {
        // An exact (0,0) returns null here, and an empty string in FlagAndCountry, without a
        // lookup. IsoAt has no such check.
        if (lat == 0 && lon == 0) return null;
        var c = At(lat, lon);
        return c is null ? null : (c.Iso, c.Name);
    }

    public static string FlagAndCountry(double lat, double lon)
    {
        if (lat == 0 && lon == 0) return "";
        var c = At(lat, lon);
        if (c is null) return "";
        // Produces the flag, a space, then the localized name from NameOf.
        return FlagEmoji(c.Iso) + " " + c.Name;
    }

    /// <summary>
    /// ISO-2 pra regional-indicator emoji (U+1F1E6–U+1F1FF = A–Z). Pares já em maiúscula mas defensivo.
    /// </summary>
    public static string FlagEmoji(string iso)
    {
        // Example: "br" becomes 'B' and 'R', giving U+1F1E6+1 and U+1F1E6+17, the pair rendered as
        // that flag.
        if (iso.Length != 2) return "";
        var a = char.ToUpperInvariant(iso[0]);
        var b = char.ToUpperInvariant(iso[1]);
        if (!char.IsLetter(a) || !char.IsLetter(b)) return "";
        return char.ConvertFromUtf32(0x1F1E6 + (a - 'A'))
               + char.ConvertFromUtf32(0x1F1E6 + (b - 'A'));
    }

    public static string CountryName(string iso)
    {
        EnsureLoaded();
        // Linear, case-insensitive scan; an unknown code returns the input unchanged.
        return _countries?.FirstOrDefault(c => c.Iso.Equals(iso, StringComparison.OrdinalIgnoreCase))?.Name ?? iso;
    }
}
