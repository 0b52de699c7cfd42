/*
 * Keeps a newest-first list of at most ten host:port connections as JSON under the user's
 * application data folder. Record reads the current list through Load, replaces any matching entry
 * and writes the whole list back through Save. Both paths swallow errors, so a corrupt file reads
 * as empty and the next Record overwrites it.
 */
using System.Text.Json;

namespace AirDX.Windows.Core.Radio;

public sealed record ConnectionEntry(string Host, int Port, DateTimeOffset LastUsedUtc)
{
    public string Display => $"{Host}:{Port}";
}

public sealed class ConnectionHistoryStore
{
    private const int MaxEntries = 10;
    private readonly string _path;

    public ConnectionHistoryStore(string? pathOverride = null)
    {
        _path = pathOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "AirDX.Windows", "connections.json");
    }

    public List<ConnectionEntry> Load()
    {
        try
        {
            if (!File.Exists(_path)) return [];
            var list = JsonSerializer.Deserialize<List<ConnectionEntry>>(File.ReadAllText(_path));
            // Sorting on load keeps the newest entry first even if the stored order differs.
            return list is null ? [] : [.. list.OrderByDescending(e => e.LastUsedUtc)];
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Registra a conexão: duplicata (host:port sem diferenciar maiúsculas → uma entrada),
    /// entrada nova no início da lista, da mais recente para a mais antiga, no máximo 10.
    /// </summary>
    public void Record(string host, int port)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        var list = Load();
        // The host match ignores case, so recording "Radio.local" after "radio.local" on the same
        // port leaves one entry with the new spelling and time.
        list.RemoveAll(e => e.Host.Equals(host, StringComparison.OrdinalIgnoreCase) && e.Port == port);
        list.Insert(0, new ConnectionEntry(host, port, DateTimeOffset.UtcNow));
        // The list is ordered newest first, so the slice keeps the ten most recent entries and
        // drops the oldest ones from the tail.
        if (list.Count > MaxEntries) list = list[..MaxEntries];
        Save(list);
    }

    private void Save(List<ConnectionEntry> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(list));
        }
        catch
        {
            // histórico é opcional
        }
    }
}
