using System.Text.Json;

namespace AirDX.Windows.Core.Radio;

public sealed record UpdateInfo(string Version, string Url, string Notes);

/// <summary>Lê o version.json publicado e diz se há versão mais nova que a atual.</summary>
public static class UpdateChecker
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static string CurrentVersion => AppVersion.Current;

    /// <summary>
    /// {"version","url","notes"}: devolve a informação só quando a versão é mais nova; qualquer
    /// falha (rede, JSON, campos faltando) dá null.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(string url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var json = await http.GetStringAsync(url).ConfigureAwait(false);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json, JsonOptions);
            if (info?.Version is null || info.Url is null) return null;
            return AppVersion.IsNewer(info.Version, CurrentVersion) ? info with { Notes = info.Notes ?? "" } : null;
        }
        catch
        {
            return null;
        }
    }
}
