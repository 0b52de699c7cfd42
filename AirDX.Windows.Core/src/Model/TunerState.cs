/*
 * Immutable snapshot of tuner, audio, spectrum and RDS values. It changes only by building a new
 * instance, and its computed properties derive display text from the frequency, the region and the
 * tuning window.
 */
using AirDX.Windows.Core.Platform;

namespace AirDX.Windows.Core.Model;

public sealed record TunerState
{
    public ConnectionStatus ConnectionStatus { get; init; }
    public DeviceInfo? DeviceInfo { get; init; }
    public long FrequencyHz { get; init; } = 100_900_000;
    public int BandwidthKhz { get; init; } = 600;
    public int DecimationStage { get; init; }
    public int BytesPerSecond { get; init; }
    public long PacketsReceived { get; init; }
    public string? StatusMessage { get; init; }

    public bool AudioEnabled { get; init; }
    public int ChannelBandwidthKhz { get; init; } = 200;
    public int DeemphasisUs { get; init; } = 75;
    public int AudioSampleRate { get; init; }
    public bool CanControl { get; init; } = true;
    public long CenterHz { get; init; }
    public long MinTuneHz { get; init; }
    public long MaxTuneHz { get; init; }
    public long FftCenterHz { get; init; }
    public long FftSpanHz { get; init; }
    public long MinFftHz { get; init; }
    public long MaxFftHz { get; init; }
    public int GainIndex { get; init; } = -1;
    public FmRegion Region { get; init; }
    /// <summary>
    /// Recomputed on every read from FrequencyHz and Region through FmChannelGrid.
    /// </summary>
    public long ChannelOffsetHz => FmChannelGrid.OffsetFromChannel(FrequencyHz, Region);
    /// <summary>
    /// Texto bonito do offset pra mostrar na barra ("-15 kHz do canal 96.9"); vazio se offset = 0.
    /// </summary>
    public string ChannelOffsetText
    {
        get
        {
            // For example, -15000 Hz becomes -15.0 kHz.
            var offsetHz = ChannelOffsetHz;
            if (offsetHz == 0) return "";
            var khz = offsetHz / 1000.0;
            // Below 10 kHz the value keeps one optional decimal; otherwise it is rounded to whole
            // kHz, always with a sign. So 7500 Hz gives "+7.5", 3000 gives "+3", and -15000 gives
            // "-15".
            var signed = System.Math.Abs(khz) < 10 ? $"{khz:+0.#;-0.#}" : $"{khz:+0;-0}";
            // The snapped channel is shown in MHz with one decimal, using the current culture's
            // separator.
            var ch = FmChannelGrid.Snap(FrequencyHz, Region) / 1_000_000.0;
            return $"{signed} kHz do canal {ch:F1}";
        }
    }
    public int RdsPi { get; init; }
    public string RdsPs { get; init; } = "";
    public string RdsRt { get; init; } = "";
    public int RdsPty { get; init; } = -1;
    /// <summary>
    /// If either bound is zero, no window is known and every frequency passes; otherwise both ends
    /// are inclusive.
    /// </summary>
    public bool CanTune(long hz) => MinTuneHz == 0 || MaxTuneHz == 0 || (hz >= MinTuneHz && hz <= MaxTuneHz);
    public string TuneRangeText
    {
        get
        {
            // Example: 87_500_000 and 108_000_000 give "Janela: 87.5–108.0 MHz", plus the locked
            // suffix when CanControl is false.
            if (MinTuneHz <= 0 || MaxTuneHz <= 0)
                return "";
            var lockedSuffix = CanControl ? "" : " (centro travado)";
            return $"Janela: {MinTuneHz / 1_000_000.0:F1}–{MaxTuneHz / 1_000_000.0:F1} MHz{lockedSuffix}";
        }
    }

    /// <summary>
    /// The default 100_900_000 renders as "100.900 MHz", with the current culture's decimal
    /// separator.
    /// </summary>
    public string FrequencyMhzText => $"{FrequencyHz / 1_000_000.0:F3} MHz";
}
