using AirDX.Windows.Core.Network;

namespace AirDX.Windows.Core.Model;

/// <summary>Descrição do SDR enviada pelo servidor (mensagem DeviceInfo, 12 valores na ordem do fio).</summary>
public sealed record DeviceInfo(
    int DeviceType,
    uint DeviceSerial,
    long MaximumSampleRate,
    long MaximumBandwidth,
    int DecimationStageCount,
    int GainStageCount,
    int MaximumGainIndex,
    long MinimumFrequency,
    long MaximumFrequency,
    int Resolution,
    int MinimumIQDecimation,
    int ForcedIQFormat)
{
    public string DeviceName => SpyServerProtocol.DeviceType.Name(DeviceType);

    // Ex.: 2_400_000 → "2.4 MSPS".
    public string SampleRateText => $"{MaximumSampleRate / 1e6:0.###} MSPS";

    // Ex.: 24–1766 MHz.
    public string FrequencyRangeText => $"{MinimumFrequency / 1_000_000}–{MaximumFrequency / 1_000_000} MHz";

    /// <summary>Taxa de IQ num estágio de decimação: cada estágio divide por dois.</summary>
    public long SampleRateForStage(int stage) => MaximumSampleRate >> stage;
}
