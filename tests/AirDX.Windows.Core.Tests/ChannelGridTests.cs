/*
 * Tests the FM channel raster for each region, the tuner state's offset and tune-window texts, and
 * the IQ decimation stage chosen by SpyServerClient. From 96.88 MHz every region snaps to 96.9
 * MHz, but one step down lands on 96.7, 96.8 or 96.85 MHz: the next channel below the frequency on
 * that region's raster.
 */
using System.Globalization;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Network;
using AirDX.Windows.Core.Platform;

namespace AirDX.Windows.Core.Tests;

public class ChannelGridTests
{
    [Theory]
    [InlineData(FmRegion.Americas, 96_880_000, 96_900_000, 96_900_000, 96_700_000)]
    [InlineData(FmRegion.Europe, 96_880_000, 96_900_000, 96_900_000, 96_800_000)]
    [InlineData(FmRegion.Global, 96_880_000, 96_900_000, 96_900_000, 96_850_000)]
    public void SnapAndStepFollowTheRegion(FmRegion region, long hz, long snapped, long up, long down)
    {
        Assert.Equal(snapped, FmChannelGrid.Snap(hz, region));
        Assert.Equal(hz - snapped, FmChannelGrid.OffsetFromChannel(hz, region));
        Assert.Equal(up, FmChannelGrid.Step(hz, region, 1));
        Assert.Equal(down, FmChannelGrid.Step(hz, region, -1));
        // Em cima do canal, o passo é exatamente um espaçamento.
        Assert.Equal(snapped + FmChannelGrid.SpacingHz(region), FmChannelGrid.Step(snapped, region, 1));
    }

    [Fact]
    public void ChannelsInRangeListsTheRasterInclusive()
    {
        // Both ends count when they lie on the raster: for Americas, 88.5 is listed but 88.0 is
        // not, because its channels here fall on odd 100 kHz steps; the Europe list starts at
        // 88.0.
        Assert.Equal([88_100_000L, 88_300_000L, 88_500_000L],
            FmChannelGrid.ChannelsInRange(88_000_000, 88_500_000, FmRegion.Americas));
        Assert.Equal([88_000_000L, 88_100_000L, 88_200_000L],
            FmChannelGrid.ChannelsInRange(88_000_000, 88_250_000, FmRegion.Europe));
    }

    [Fact]
    public void TunerStateTextsAndTuneWindow()
    {
        // Fixes the culture so the expected texts use a dot as the decimal separator.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        var s = new TunerState { FrequencyHz = 96_885_000 };
        // 96.885 MHz is 15 kHz below channel 96.9, and a frequency exactly on a channel gives an
        // empty text.
        Assert.Equal("-15 kHz do canal 96.9", s.ChannelOffsetText);
        Assert.Equal("+7.5 kHz do canal 96.9", (s with { FrequencyHz = 96_907_500 }).ChannelOffsetText);
        Assert.Equal("", (s with { FrequencyHz = 96_900_000 }).ChannelOffsetText);
        Assert.Equal("+20 kHz do canal 96.9", (s with { FrequencyHz = 96_920_000, Region = FmRegion.Global }).ChannelOffsetText);

        Assert.True(s.CanTune(50_000_000));   // janela ainda desconhecida
        Assert.Equal("", s.TuneRangeText);
        // With control off and a window set, tuning is held inside it, so 101.3 MHz is refused
        // because it lies above the 101.2 MHz top.
        var locked = s with { MinTuneHz = 98_800_000, MaxTuneHz = 101_200_000, CanControl = false };
        Assert.True(locked.CanTune(100_900_000));
        Assert.False(locked.CanTune(101_300_000));
        Assert.Equal("Janela: 98.8–101.2 MHz (centro travado)", locked.TuneRangeText);
    }

    [Theory]
    [InlineData(200, 3)]
    [InlineData(600, 2)]
    [InlineData(2400, 1)]   // só o estágio 0 caberia, abaixo do mínimo: fica o mínimo
    [InlineData(10, 4)]
    public void DecimationStageIsTheNarrowestThatHoldsTheBandwidth(int khz, int stage)
    {
        // Stage s keeps 2,400,000 >> s Hz, so 10 kHz fits even the narrowest stage, 4 (150 kHz).
        var info = new DeviceInfo(3, 1, 2_400_000, 2_400_000, 5, 1, 29, 24_000_000, 1_766_000_000, 8, 1, 0);
        Assert.Equal(stage, SpyServerClient.ComputeDecimationStage(info, khz));
    }
}
