/*
 * Tests the DSP chain on synthetic signals: FM demodulation of a tone from Uint8 and Int16 IQ,
 * refusal of Float IQ, deemphasis strength, FIR decimation across arbitrary block splits, audio
 * band analysis and RDS RadioText decoding. FmTone builds the IQ input and RdsDisc builds the
 * discriminator output the RDS decoder receives. Pitch and Rms measure the audio after skipping
 * the first fifth, which is treated as settling time.
 */
using AirDX.Windows.Core.Dsp;
using AirDX.Windows.Core.Network;
using AirDX.Windows.Stubs.SpyServer;

namespace AirDX.Windows.Core.Tests;

public class DspTests
{
    private const int IqRate = 300_000;

    // IQ de uma portadora modulada em FM por um tom (75 kHz de desvio), no formato pedido.
    private static IQPacket FmTone(double toneHz, int format, int samples = IqRate / 2)
    {
        var bytesPerSample = format == SpyServerProtocol.SampleFormat.Uint8 ? 1 : 2;
        var raw = new byte[samples * 2 * bytesPerSample];
        for (var n = 0; n < samples; n++)
        {
            var phase = 75_000.0 / toneHz * Math.Sin(2 * Math.PI * toneHz * n / IqRate);
            double i = 0.5 * Math.Cos(phase), q = 0.5 * Math.Sin(phase);
            if (bytesPerSample == 1)
            {
                // Uint8 is offset binary around 128; each Int16 pair takes 4 bytes, written by
                // BitConverter in machine byte order.
                raw[2 * n] = (byte)(128 + i * 127);
                raw[2 * n + 1] = (byte)(128 + q * 127);
            }
            else
            {
                BitConverter.TryWriteBytes(raw.AsSpan(4 * n), (short)(i * 32767));
                BitConverter.TryWriteBytes(raw.AsSpan(4 * n + 2), (short)(q * 32767));
            }
        }
        return new IQPacket(format, samples, raw);
    }

    private static (short[] Pcm, int Rate) Demodulate(IQPacket packet, int deemphasisUs = 75)
    {
        var demod = new FmDemodulator();
        var rate = demod.Configure(IqRate, 200_000, deemphasisUs);
        return (demod.Process(packet)!, rate);
    }

    // Frequência pelas passagens por zero, depois do transitório inicial.
    internal static double Pitch(short[] pcm, int rate)
    {
        // Counts rising zero crossings; the number of full periods between the first and last
        // crossing, divided by their time, gives the frequency. For example, 50 crossings over
        // 2500 samples at 50 kHz give 1000 Hz. With fewer than two crossings the result is NaN.
        var start = pcm.Length / 5;
        int first = -1, last = -1, crossings = 0;
        for (var i = start + 1; i < pcm.Length; i++)
        {
            if (pcm[i - 1] < 0 && pcm[i] >= 0)
            {
                if (first < 0) first = i; else crossings++;
                last = i;
            }
        }
        return crossings * (double)rate / (last - first);
    }

    private static double Rms(short[] pcm) =>
        Math.Sqrt(pcm.Skip(pcm.Length / 5).Average(s => (double)s * s));

    [Theory]
    [InlineData(SpyServerProtocol.SampleFormat.Int16)]
    [InlineData(SpyServerProtocol.SampleFormat.Uint8)]
    public void FmToneComesOutAtItsPitch(int format)
    {
        var (pcm, rate) = Demodulate(FmTone(1000, format));
        // Configure returns the audio rate, and 300 kHz IQ with these settings must give 50 kHz.
        Assert.Equal(50_000, rate);
        Assert.InRange(Pitch(pcm, rate), 995, 1005);
        // The pitch must be within 0.5% of 1000 Hz, and the level must be high enough that silent
        // or very weak output fails.
        Assert.InRange(Rms(pcm), 3000, 32767);
    }

    [Fact]
    public void UnsupportedFormatGivesNoAudio()
    {
        var demod = new FmDemodulator();
        demod.Configure(IqRate, 200_000, 75);
        // Float IQ with 10 pairs of 8 bytes must give null, not audio.
        Assert.Null(demod.Process(new IQPacket(SpyServerProtocol.SampleFormat.Float, 10, new byte[80])));
    }

    [Fact]
    public void LongerDeemphasisCutsHighTonesMore()
    {
        var tone = FmTone(8000, SpyServerProtocol.SampleFormat.Int16);
        // An 8 kHz tone must come out at least 15% quieter with 75 µs deemphasis than with 50 µs.
        Assert.True(Rms(Demodulate(tone, 75).Pcm) < Rms(Demodulate(tone, 50).Pcm) * 0.85);
    }

    [Fact]
    public void SplittingABlockChangesNoOutput()
    {
        // Splits of 7, 500, 1 and 492 samples must give exactly the same output as one 1000-sample
        // call, so the decimator has to carry its history and decimation phase between calls.
        var taps = FilterDesign.Lowpass(33, 10_000, 100_000);
        var input = Enumerable.Range(0, 1000).Select(i => (float)Math.Sin(i * 0.05)).ToArray();
        var whole = new float[400];
        var n = new FirDecimator(taps, 3).Process(input, input.Length, whole);

        var split = new FirDecimator(taps, 3);
        var parts = new List<float>();
        var outBuf = new float[400];
        foreach (var (from, len) in new[] { (0, 7), (7, 500), (507, 1), (508, 492) })
        {
            var m = split.Process(input[from..(from + len)], len, outBuf);
            parts.AddRange(outBuf.Take(m));
        }
        Assert.Equal(whole.Take(n), parts);
    }

    [Fact]
    public void ToneBandLeadsTheAudioSpectrum()
    {
        // At 48 kHz, 4800 samples hold exactly 125 cycles of 1250 Hz, so that band must be the
        // loudest; a count of zero samples must give all zeros.
        var pcm = Enumerable.Range(0, 4800).Select(i => (short)(10000 * Math.Sin(2 * Math.PI * 1250 * i / 48_000))).ToArray();
        var bands = AudioSpectrumAnalyzer.Analyze(pcm, pcm.Length, 48_000);
        Assert.Equal(Array.IndexOf(AudioSpectrumAnalyzer.BandFrequenciesHz, 1250), Array.IndexOf(bands, bands.Max()));
        Assert.All(AudioSpectrumAnalyzer.Analyze(pcm, 0, 48_000), v => Assert.Equal(0f, v));
    }

    // Discriminador (rad/amostra a IqRate) com os grupos RDS dados: bifase diferencial a 1187.5 bit/s
    // na subportadora de 57 kHz, 6 kHz de desvio.
    private static float[] RdsDisc(IEnumerable<int[]> groups)
    {
        // Each block of a group gets its offset word through Antenna.RdsBits.Block, producing
        // 26-bit words that are sent most significant bit first.
        int[] offsets = [Antenna.RdsBits.OffsetA, Antenna.RdsBits.OffsetB, Antenna.RdsBits.OffsetC, Antenna.RdsBits.OffsetD];
        var symbols = new List<int>();
        var level = 0;
        foreach (var g in groups)
            for (var b = 0; b < 4; b++)
            {
                var word = Antenna.RdsBits.Block(g[b], offsets[b]);
                // Differential coding: the level flips on each 1 bit, so every symbol is the
                // running XOR, mapped to +1 or -1.
                for (var i = 25; i >= 0; i--) symbols.Add((level ^= (word >> i) & 1) == 1 ? 1 : -1);
            }
        // About 252.6 IQ samples per bit at 300 kHz and 1187.5 bit/s.
        var perBit = IqRate / 1187.5;
        // Stopping one symbol short keeps symbols[(int)t] within the list.
        var disc = new float[(int)((symbols.Count - 1) * perBit)];
        for (var n = 0; n < disc.Length; n++)
        {
            var t = n / perBit;
            // Each bit is one sine period of bit time (biphase), multiplying the 57 kHz
            // subcarrier; the 6 kHz deviation becomes 2π·6000/300000 ≈ 0.126 rad per sample.
            disc[n] = (float)(2 * Math.PI * 6000 / IqRate * symbols[(int)t] * Math.Sin(2 * Math.PI * t)
                              * Math.Sin(2 * Math.PI * 57_000.0 * n / IqRate));
        }
        return disc;
    }

    // Grupos 2A de um RadioText (A/B fixo), segmento a segmento.
    private static IEnumerable<int[]> RadioText(string text) =>
        Enumerable.Range(0, text.Length / 4).Select(seg => new[] { 0xC201, 0x2000 | (10 << 5) | seg,
            (text[seg * 4] << 8) | text[seg * 4 + 1], (text[seg * 4 + 2] << 8) | text[seg * 4 + 3] });

    [Fact]
    public void ShorterRadioTextEndsAtItsCarriageReturn()
    {
        // Sends three passes of a 32-character text, then six passes of an 8-character text ending
        // in a carriage return. The last update must be the short text alone, so nothing of the
        // old text's tail may survive after the CR.
        var groups = Enumerable.Repeat(RadioText("Texto antigo bem mais comprido!!"), 3).SelectMany(g => g)
            .Concat(Enumerable.Repeat(RadioText("Curto\r  "), 6).SelectMany(g => g));
        var disc = RdsDisc(groups);
        var rds = new RdsDecoder();
        rds.Configure(IqRate);
        var texts = new List<string>();
        rds.OnUpdate += d => texts.Add(d.Rt);
        // Fed in blocks of 4096 samples, with a shorter final block, so decoding runs across block
        // boundaries.
        for (var i = 0; i < disc.Length; i += 4096) rds.Process(disc[i..Math.Min(i + 4096, disc.Length)], Math.Min(4096, disc.Length - i));
        Assert.Equal("Curto", texts[^1]);
    }
}
