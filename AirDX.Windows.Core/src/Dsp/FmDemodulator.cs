using System;
using AirDX.Windows.Core.Network;

namespace AirDX.Windows.Core.Dsp;

/// <summary>
/// Demodulador FM em dois estágios: filtro de canal + demodulação FM no IF; mais
/// estreitamento de banda + de-ênfase para o áudio.
/// </summary>
public sealed class FmDemodulator
{
    private readonly object _lock = new();

    /// <summary>Volume flutuante 0…1, atualizado em tempo real.</summary>
    public volatile float Volume = 0.8f;

    private int _iqRate;
    private int _channelBwHz;
    private int _deemphasisUs = 75;

    private FirDecimator? _chanI;
    private FirDecimator? _chanQ;
    private FirDecimator? _audioFir;

    // Buffers reutilizados entre pacotes (dimensionados pelo maior).
    private float[] _bufI = Array.Empty<float>();
    private float[] _bufQ = Array.Empty<float>();
    private float[] _chI = Array.Empty<float>();
    private float[] _chQ = Array.Empty<float>();
    private float[] _disc = Array.Empty<float>();
    private float[] _aud = Array.Empty<float>();

    private float _prevI;
    private float _prevQ;
    private float _deemphAlpha;
    private float _deemphState;

    /// <summary>Taxa final do áudio (Hz), descoberta por Configure().</summary>
    public int AudioSampleRate { get; private set; }

    /// <summary>
    /// Decodificador RDS sobre a saída do discriminador (taxa de IF) do mesmo canal.
    /// Alimentado em Process.
    /// </summary>
    public readonly RdsDecoder Rds = new();

    private const float Gain = 9000f;

    /// <summary>(Re)configura o canal para a taxa alvo. Devolve a taxa de áudio.</summary>
    /// <param name="iqRate">taxa efetiva de IQ do Spyserver.</param>
    /// <param name="channelBwHz">largura de banda do canal a isolar.</param>
    /// <param name="deemphasisUs">constante de tempo da de-ênfase: 50 ou 75.</param>
    public int Configure(int iqRate, int channelBwHz, int deemphasisUs)
    {
        lock (_lock)
        {
            _iqRate = iqRate;
            _channelBwHz = channelBwHz;
            _deemphasisUs = deemphasisUs;

            // Estágio 1 — canal: IQ bruto para a taxa intermediária (IF).
            var targetIf = Math.Max((int)Math.Round(channelBwHz * 1.4), channelBwHz);
            // Integer decimation; the IF rate is iqRate/d1 rounded down, e.g. 1,000,000 Hz with
            // 200 kHz bandwidth gives d1=3 and IF 333,333 Hz.
            var d1 = Math.Max(iqRate / targetIf, 1);
            var ifRate = iqRate / d1;
            var cutoff = Math.Min(channelBwHz / 2.0, ifRate / 2.0 * 0.9);
            // Channel filter runs at the raw IQ rate, before decimation, so it also serves as the
            // anti-alias filter.
            var chanTaps = FilterDesign.Lowpass(33, cutoff, iqRate);
            _chanI = new FirDecimator(chanTaps, d1);
            _chanQ = new FirDecimator(chanTaps, d1);

            // Estágio 2 — áudio: IF para ~48kHz, passa-baixa em até 15kHz.
            var d2 = Math.Max((int)Math.Round(ifRate / 48_000.0), 1);
            var audRate = ifRate / d2;
            var audCut = Math.Min(15_000.0, audRate / 2.0 * 0.9);
            _audioFir = new FirDecimator(FilterDesign.Lowpass(33, audCut, ifRate), d2);
            AudioSampleRate = audRate;

            Rds.Configure(ifRate);

            // De-ênfase: passa-baixas de um polo.
            // alpha = exp(-1 / (fd * tau)), com fd = taxa do áudio.
            var tauSeconds = deemphasisUs * 1e-6;
            // E.g. 75 µs at 48 kHz gives alpha ≈ 0.757.
            _deemphAlpha = (float)Math.Exp(-1.0 / (audRate * tauSeconds));

            Reset();
            return audRate;
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _prevI = 0f;
            _prevQ = 0f;
            _deemphState = 0f;
            _chanI?.Reset();
            _chanQ?.Reset();
            _audioFir?.Reset();
            Rds.Reset();
        }
    }

    /// <summary>
    /// Output buffers get one extra slot to match FirDecimator.MaxOut when a block decimates by 1.
    /// </summary>
    private void Ensure(int n)
    {
        if (_bufI.Length < n)
        {
            _bufI = new float[n];
            _bufQ = new float[n];
            _chI = new float[n + 1];
            _chQ = new float[n + 1];
            _disc = new float[n + 1];
            _aud = new float[n + 1];
        }
    }

    /// <summary>Processa um pacote de IQ e devolve PCM 16-bit (mono). <c>null</c> se inválido.</summary>
    public short[]? Process(IQPacket packet)
    {
        lock (_lock)
        {
            if (_chanI == null || _chanQ == null || _audioFir == null) return null;
            var n = packet.SampleCount;
            if (n <= 0) return null;
            Ensure(n);

            var raw = packet.RawBytes;
            switch (packet.Format)
            {
                case SpyServerProtocol.SampleFormat.Uint8:
                {
                    for (var i = 0; i < n; i++)
                    {
                        // Unsigned 8-bit samples are offset-binary; subtracting 128 centres them
                        // to -1..1.
                        _bufI[i] = (raw[2 * i] - 128) / 128f;
                        _bufQ[i] = (raw[(2 * i) + 1] - 128) / 128f;
                    }
                    break;
                }
                case SpyServerProtocol.SampleFormat.Int16:
                {
                    for (var i = 0; i < n; i++)
                    {
                        var idx = 4 * i;
                        // Little-endian 16-bit pair per component, four bytes per IQ sample.
                        var ii = (short)(raw[idx] | (raw[idx + 1] << 8));
                        var qq = (short)(raw[idx + 2] | (raw[idx + 3] << 8));
                        _bufI[i] = ii / 32768f;
                        _bufQ[i] = qq / 32768f;
                    }
                    break;
                }
                default:
                    return null;
            }

            var b = _chanI.Process(_bufI, n, _chI);
            _chanQ.Process(_bufQ, n, _chQ);

            // Discriminador FM: fase do produto do sinal atual pelo conjugado do anterior.
            for (var i = 0; i < b; i++)
            {
                var ai = _chI[i];
                var aq = _chQ[i];
                var re = (ai * _prevI) + (aq * _prevQ);
                var im = (aq * _prevI) - (ai * _prevQ);
                // Phase change per IF sample in radians (-π..π); the previous sample carries
                // across packets for continuity.
                _disc[i] = MathF.Atan2(im, re);
                _prevI = ai;
                _prevQ = aq;
            }

            // RDS: corre sobre o discriminador na taxa de IF, antes do decimador de áudio.
            Rds.Process(_disc, b);

            var audOut = _audioFir.Process(_disc, b, _aud);

            var pcm = new short[audOut];
            var vol = Volume;
            var state = _deemphState;
            var alpha = _deemphAlpha;
            for (var i = 0; i < audOut; i++)
            {
                state = (1f - alpha) * _aud[i] + alpha * state;
                // The fixed gain maps radian deviation to PCM scale; loud signals hard-clip at the
                // short range.
                var s = state * Gain * vol;
                if (s > short.MaxValue) s = short.MaxValue;
                else if (s < short.MinValue) s = short.MinValue;
                pcm[i] = (short)s;
            }
            _deemphState = state;
            return pcm;
        }
    }
}
