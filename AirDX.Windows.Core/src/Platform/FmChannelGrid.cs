using AirDX.Windows.Core.Model;

namespace AirDX.Windows.Core.Platform;

/// <summary>
/// Grade de canais FM por região: Américas 200 kHz nos 100 kHz ímpares (88.1, 88.3, ...),
/// Europa 100 kHz, Global 50 kHz. Só o raster, sem limites de banda.
/// </summary>
public static class FmChannelGrid
{
    public static long SpacingHz(FmRegion region) => region switch
    {
        FmRegion.Americas => 200_000,
        FmRegion.Europe => 100_000,
        _ => 50_000,
    };

    // Américas: canais deslocados 100 kHz da grade de 200 kHz.
    private static long OriginHz(FmRegion region) => region == FmRegion.Americas ? 100_000 : 0;

    /// <summary>Canal mais próximo de hz.</summary>
    public static long Snap(long hz, FmRegion region)
    {
        var spacing = SpacingHz(region);
        var origin = OriginHz(region);
        return origin + (long)Math.Round((hz - origin) / (double)spacing, MidpointRounding.AwayFromZero) * spacing;
    }

    /// <summary>Próximo canal na direção dada (fora da grade, o primeiro canal naquele sentido).</summary>
    public static long Step(long hz, FmRegion region, int direction)
    {
        var spacing = SpacingHz(region);
        var origin = OriginHz(region);
        var k = (hz - origin) / (double)spacing;
        var n = direction > 0 ? Math.Floor(k) + 1 : Math.Ceiling(k) - 1;
        return origin + (long)n * spacing;
    }

    /// <summary>Distância ao canal mais próximo em Hz (negativa abaixo dele).</summary>
    public static long OffsetFromChannel(long hz, FmRegion region) => hz - Snap(hz, region);

    /// <summary>Canais de low até high, inclusive.</summary>
    public static IEnumerable<long> ChannelsInRange(long lowHz, long highHz, FmRegion region)
    {
        var spacing = SpacingHz(region);
        for (var f = Step(lowHz - 1, region, 1); f <= highHz; f += spacing)
            yield return f;
    }
}
