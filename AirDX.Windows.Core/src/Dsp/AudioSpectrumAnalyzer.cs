using System;

namespace AirDX.Windows.Core.Dsp;

/// <summary>
/// Analisador de espectro de áudio para a barra visual do rádio.
/// Bandas centrais de um equalizador gráfico; magnitude por algoritmo de Goertzel (só o
/// tom na frequência alvo, normalizada 0..1 pra full scale).
/// </summary>
public static class AudioSpectrumAnalyzer
{
    // Frequências centrais das barras (Hz).
    public static readonly double[] BandFrequenciesHz =
        { 40, 80, 160, 315, 630, 1250, 2500, 5000, 10000, 12000 };

    /// <summary>
    /// Returns one magnitude per band in 0..1, same order as the band list; an empty or
    /// non-positive count or rate yields all zeros rather than throwing.
    /// </summary>
    public static float[] Analyze(short[] pcm, int n, int sampleRate,
        double[]? bandFreqsHz = null)
    {
        bandFreqsHz ??= BandFrequenciesHz;
        var mags = new float[bandFreqsHz.Length];
        if (n <= 0 || sampleRate <= 0) return mags;

        for (var b = 0; b < bandFreqsHz.Length; b++)
            mags[b] = GoertzelMagnitude(pcm, n, sampleRate, bandFreqsHz[b]);

        return mags;
    }

    // Goertzel clássico. Silêncio = 0.0; escala linear com normalização constante
    // (magnitude / n / 32767), sem normalizar pela janela; limitada a 0..1.
    private static float GoertzelMagnitude(short[] pcm, int n, int sampleRate, double freqHz)
    {
        var omega = 2.0 * Math.PI * freqHz / sampleRate;
        var coeff = 2.0 * Math.Cos(omega);
        var s0 = 0.0; var s1 = 0.0;

        for (var i = 0; i < n; i++)
        {
            var s2 = pcm[i] + (coeff * s0) - s1;
            s1 = s0;
            s0 = s2;
        }

        // Goertzel power from the last two states; float rounding can push it slightly negative,
        // which would make Sqrt return NaN.
        var power = (s1 * s1) + (s0 * s0) - (coeff * s0 * s1);
        if (power < 0) power = 0;
        // A full-scale sine peaks near n*32767/2 here, so a pure tone reads about 0.5, not 1.0.
        var mag = Math.Sqrt(power) / n / 32767.0;
        return (float)Math.Clamp(mag, 0.0, 1.0);
    }
}
