/*
 * Checks the JSON-file stores and the version comparison against files in a temporary directory
 * that is deleted after each test. The settings store must fall back to default values for missing
 * fields or unreadable files. The connection history must be de-duplicated, newest first and
 * capped at ten entries. AppVersion.IsNewer must compare version parts as numbers.
 */
using AirDX.Windows.Core.Radio;

namespace AirDX.Windows.Core.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("airdx").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void DisplaySettingsFallBackToDefaultsAndRoundTrip()
    {
        // The "sub" folder does not exist yet, so the save below also has to create it.
        var path = Path.Combine(_dir, "sub", "settings.json");
        var store = new AppSettingsStore(path);
        // With no file present, Load returns brightness 12 and contrast 92.
        Assert.Equal((12, 92), (store.Load().FftBrightness, store.Load().FftContrast));

        store.Save(new DisplaySettings { FftBrightness = 30, FftContrast = 60 });
        Assert.Equal((30, 60), (store.Load().FftBrightness, store.Load().FftContrast));

        File.WriteAllText(path, "{\"FftContrast\": 70}");
        // A field missing from the file keeps its default, while the field that is present is
        // read.
        Assert.Equal((12, 70), (store.Load().FftBrightness, store.Load().FftContrast));
        File.WriteAllText(path, "{ não é json");
        // Unreadable JSON falls back to defaults instead of throwing.
        Assert.Equal(92, store.Load().FftContrast);
    }

    [Fact]
    public void HistoryKeepsOneEntryPerHostAndPortNewestFirst()
    {
        var path = Path.Combine(_dir, "connections.json");
        var store = new ConnectionHistoryStore(path);
        Assert.Empty(store.Load());

        store.Record("radio.local", 5555);
        // The short sleeps give each record a distinct time, so the order is predictable.
        Thread.Sleep(5);
        store.Record("radio.local", 5556);
        Thread.Sleep(5);
        store.Record("RADIO.local", 5555);
        store.Record(" ", 5555);
        // The host matches case-insensitively: RADIO.local:5555 replaces radio.local:5555 and
        // keeps its own casing, and the blank host is never recorded.
        Assert.Equal(["RADIO.local:5555", "radio.local:5556"], store.Load().Select(e => e.Display));

        File.WriteAllText(path, "[{]");
        // A corrupt history file loads as an empty list.
        Assert.Empty(store.Load());
    }

    [Fact]
    public void HistoryKeepsTheTenNewest()
    {
        var store = new ConnectionHistoryStore(Path.Combine(_dir, "connections.json"));
        for (var i = 0; i < 11; i++)
        {
            store.Record($"host{i}", 5555);
            Thread.Sleep(2);
        }
        var list = store.Load();
        Assert.Equal(10, list.Count);
        Assert.Equal("host10", list[0].Host);
        // Eleven records leave the ten newest, so host0 is dropped.
        Assert.DoesNotContain(list, e => e.Host == "host0");
    }

    [Theory]
    [InlineData("0.2.0", "0.1.0", true)]
    [InlineData("0.10.0", "0.9.0", true)]
    [InlineData("0.1.0", "0.1.0", false)]
    [InlineData("1.2.3-beta", "1.2.3", false)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("0.0.9", "0.1.0", false)]
    public void AppVersionComparesNumerically(string candidate, string current, bool newer) =>
        Assert.Equal(newer, AppVersion.IsNewer(candidate, current));
}
