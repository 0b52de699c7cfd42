/*
 * Builds the taps of a low-pass FIR filter by the windowed-sinc method with a Hamming window,
 * scaled so that the taps sum to one.
 */
using System;

namespace AirDX.Windows.Core.Dsp;

/// <summary>Projeto de FIR por janela (Hamming).</summary>
public static class FilterDesign
{
    /// <summary>FIR passa-baixa por janela (Hamming), ganho unitário em CC.</summary>
    public static float[] Lowpass(int numTaps, double cutoffHz, double sampleRate)
    {
        // The cutoff is taken as a fraction of the sample rate and capped at Nyquist; for example,
        // 15 kHz at 48 kHz gives 0.3125.
        var fc = Math.Clamp(cutoffHz / sampleRate, 0.0, 0.5);
        var M = numTaps - 1;
        var taps = new double[numTaps];
        var sum = 0.0;
        for (var i = 0; i <= M; i++)
        {
            var n = i - M / 2.0;
            var sinc = Math.Abs(n) < 1e-9
                ? 2.0 * fc
                : Math.Sin(2.0 * Math.PI * fc * n) / (Math.PI * n);
            var win = 0.54 - 0.46 * Math.Cos(2.0 * Math.PI * i / M);
            taps[i] = sinc * win;
            sum += taps[i];
        }
        var result = new float[numTaps];
        // Dividing each tap by the sum gives the filter unity gain at DC.
        for (var i = 0; i < numTaps; i++) result[i] = (float)(taps[i] / sum);
        return result;
    }
}
