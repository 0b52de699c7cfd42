/*
 * Stores display settings as JSON, either in the per-user application data folder or at a path the
 * caller supplies. Load and Save swallow every error, so a missing, unreadable or malformed file
 * gives default settings and a failed write is silently dropped.
 */
using System.Text.Json;

namespace AirDX.Windows.Core.Radio;

public sealed class DisplaySettings
{
    public int FftBrightness { get; set; } = 12;
    public int FftContrast { get; set; } = 92;
}

public sealed class AppSettingsStore
{
    private readonly string _path;

    public AppSettingsStore(string? pathOverride = null)
    {
        _path = pathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AirDX.Windows", "settings.json");
    }

    public DisplaySettings Load()
    {
        try
        {
            if (!File.Exists(_path)) return new DisplaySettings();
            // A file holding the JSON literal null deserializes to null, so the fallback also
            // gives defaults in that case.
            return JsonSerializer.Deserialize<DisplaySettings>(File.ReadAllText(_path)) ?? new DisplaySettings();
        }
        catch
        {
            return new DisplaySettings();
        }
    }

    public void Save(DisplaySettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(settings));
        }
        catch
        {
            // configurações são opcionais
        }
    }
}
