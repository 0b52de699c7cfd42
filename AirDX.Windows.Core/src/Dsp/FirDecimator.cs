using System;

namespace AirDX.Windows.Core.Dsp;

/// <summary>
/// Decimador FIR de um canal. Guarda a linha de atraso entre chamadas, pra
/// passar o sinal em blocos sem costura audível.
/// </summary>
public sealed class FirDecimator
{
    private readonly float[] _taps;
    private readonly int _m;
    private readonly float[] _hist;
    private int _pos;
    private int _phase; // amostras de entrada até o próximo ponto de saída

    public FirDecimator(float[] taps, int decim)
    {
        _taps = taps;
        _m = _taps.Length;
        _hist = new float[_taps.Length];
        Decim = decim;
    }

    public int Decim { get; }

    public void Reset()
    {
        Array.Clear(_hist);
        _pos = 0;
        _phase = 0;
    }

    /// <summary>
    /// Upper bound on outputs for n inputs; the +1 covers a block that starts right on an output
    /// phase, e.g. n=10, Decim=4 can give 3.
    /// </summary>
    public int MaxOut(int n) => (n / Decim) + 1;

    /// <summary>Processa n amostras; grava as saídas em <paramref name="output"/> e devolve quantas.</summary>
    public int Process(float[] input, int n, float[] output)
    {
        var outN = 0;
        var pos = _pos;
        var phase = _phase;

        for (var i = 0; i < n; i++)
        {
            // History is a circular buffer; after writing, pos points at the oldest sample, which
            // pairs with tap 0.
            _hist[pos++] = input[i];
            if (pos == _m) pos = 0;

            if (phase == 0)
            {
                var acc = 0f;
                var k = pos; // mais antigo
                for (var j = 0; j < _m; j++)
                {
                    acc += _taps[j] * _hist[k];
                    k++;
                    if (k == _m) k = 0;
                }
                output[outN++] = acc;
                // Only every Decim-th input computes a full dot product; phase carries across
                // calls so block boundaries don't shift the output grid.
                phase = Decim - 1;
            }
            else
            {
                phase--;
            }
        }

        _pos = pos;
        _phase = phase;
        return outN;
    }
}
