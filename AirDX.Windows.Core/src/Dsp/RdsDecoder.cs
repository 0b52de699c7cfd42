using System;
using System.Text;

namespace AirDX.Windows.Core.Dsp;

/// <summary>
/// Decodificador de RDS (Radio Data System) a partir do discriminador FM.
/// Pipeline: mistura com um NCO em 57kHz pra banda-base → duas decimações com passa-baixa →
/// PLL de portadora → relógio de half-bit ajustado nas transições → escolhe a paridade dos
/// half-bits, decodifica o diferencial, acumula 26 bits e corre o sync pelos offsets de bloco.
/// Cada palavra de 26 bits = 16 de dados + 10 de verificação com offset;
/// síndrome = resto da divisão por g(x)=x^10+x^8+x^7+x^5+x^4+x^3+1.
/// </summary>
public sealed class RdsDecoder
{
    private readonly object _lock = new();
    private float _phC = 1f;

    private int _fs;             // entrada em IF
    private int _fs2;            // após as duas decimações

    private FirDecimator? _firI;
    private FirDecimator? _firQ;
    private FirDecimator? _firI2;
    private FirDecimator? _firQ2;

    // Buffers internos reutilizáveis (dimensionados pelo maior bloco visto).
    private float[] _mixI = Array.Empty<float>();
    private float[] _mixQ = Array.Empty<float>();
    private float[] _outI = Array.Empty<float>();
    private float[] _outQ = Array.Empty<float>();
    private float[] _outI2 = Array.Empty<float>();
    private float[] _outQ2 = Array.Empty<float>();
    private float _phS;
    private float _stepC;
    private float _stepS;
    private int _normCount;

    private float _theta;          // PLL: fase estimada da portadora
    private float _freq;           // PLL: frequência estimada (rad/amostra)
    private float _power = 0.001f;
    private float _hbStep;
    private float _hbAcc;
    private float _integ;
    private int _integN;
    private bool _prevSign;

    private float _prevHalf;
    private int _halfParity;
    private float _scoreEven;
    private float _scoreOdd;
    private int _prevRawBit;

    private int _bitReg;
    private int _bitCount;

    private bool _synced;
    private int _blockIdx;
    private readonly int[] _blocks = new int[4];
    private readonly bool[] _blockOk = new bool[4];
    private int _badBlocks;

    private int _piCand;
    private int _piHits;
    private int _pi;
    private readonly char[] _psBuf = { ' ', ' ', ' ', ' ', ' ', ' ', ' ', ' ' };
    private int _psMask;
    private string _ps = "";
    private readonly char[] _rtBuf = new string(' ', 64).ToCharArray();
    private long _rtMask;
    private int _rtAB = -1;
    private string _rt = "";
    private int _pty = -1;
    private int _dbgGood;   // contadores de blocos bons/ruins
    private int _dbgBad;    // (zerados a cada 80 blocos)
    private int _dbgTotal;

    /// <summary>Pacote ao mudar conteúdo (PI, PS, RT ou PTY); vazio ao resetar.</summary>
    public event Action<RdsData>? OnUpdate;

    private const int SynA = 0b0011111100;
    private const int SynB = 0b0110011000;
    private const int SynC = 0b0101101000;
    private const int SynC2 = 0b1101010000;
    private const int SynD = 0b0110110100;

    /// <summary>(Re)configura na taxa de IF do FmDemodulator.</summary>
    public void Configure(int ifRate)
    {
        lock (_lock)
        {
            _fs = ifRate;
            // Estágio 1: passa-baixa 6kHz, decima para ~78kHz.
            var d1 = Math.Max((int)Math.Round(ifRate / 78_000.0), 1);
            // E.g. 333,333 Hz IF gives d1=4 and about 83 kHz after the first stage.
            var s1 = ifRate / d1;
            var firTaps = FilterDesign.Lowpass(47, 6_000, ifRate);
            _firI = new FirDecimator(firTaps, d1);
            _firQ = new FirDecimator(firTaps, d1);

            // Estágio 2: passa-baixa 2.4kHz, decima para ~19kHz.
            var d2 = Math.Max((int)Math.Round(s1 / 19_000.0), 1);
            _fs2 = s1 / d2;
            var bbTaps = FilterDesign.Lowpass(65, 2_400, s1);
            _firI2 = new FirDecimator(bbTaps, d2);
            _firQ2 = new FirDecimator(bbTaps, d2);

            const double subcarrier = 3.0 * 19_000.0;
            // NCO step for the 57 kHz subcarrier (third harmonic of the 19 kHz pilot) at the IF
            // rate.
            var phi = 2.0 * Math.PI * subcarrier / ifRate;
            _stepC = (float)Math.Cos(phi);
            _stepS = (float)Math.Sin(phi);

            // Fraction of a half-bit per baseband sample; RDS is 1187.5 bit/s, so 2375 half-bits
            // per second.
            _hbStep = 2_375f / _fs2;

            Reset();
        }
    }

    public void Reset()
    {
        lock (_lock)
        {
            _firI?.Reset();
            _firQ?.Reset();
            _firI2?.Reset();
            _firQ2?.Reset();
            _phC = 1;
            _phS = 0;
            _theta = 0;
            _freq = 0;
            _power = 0.001f;
            _hbAcc = 0;
            _integ = 0;
            _integN = 0;
            _prevSign = false;
            _prevHalf = 0;
            _halfParity = 0;
            _scoreEven = 0;
            _scoreOdd = 0;
            _prevRawBit = 0;
            _bitReg = 0;
            _bitCount = 0;
            _synced = false;
            _blockIdx = 0;
            _badBlocks = 0;
            Array.Clear(_blockOk);
            _piCand = 0;
            _piHits = 0;
            _pi = 0;
            Array.Fill(_psBuf, ' ');
            _psMask = 0;
            _ps = "";
            Array.Fill(_rtBuf, ' ');
            _rtMask = 0;
            _rtAB = -1;
            _rt = "";
            _pty = -1;
            // Subscribers receive an empty RdsData on every reset, including the one Configure
            // performs.
            OnUpdate?.Invoke(new RdsData());
        }
    }

    /// <summary>Processa <paramref name="n"/> amostras de discriminador FM.</summary>
    public void Process(float[] disc, int n)
    {
        lock (_lock)
        {
            var fir1I = _firI;
            var fir1Q = _firQ;
            var fir2I = _firI2;
            var fir2Q = _firQ2;
            if (fir1I == null || fir1Q == null || fir2I == null || fir2Q == null) return;

            if (_mixI.Length < n)
            {
                _mixI = new float[n];
                _mixQ = new float[n];
                _outI = new float[n + 1];
                _outQ = new float[n + 1];
                _outI2 = new float[n + 1];
                _outQ2 = new float[n + 1];
            }

            // Mistura com o NCO de 57kHz (rotação incremental, renormalizada periodicamente).
            var cosP = _phC;
            var sinP = _phS;
            for (var i = 0; i < n; i++)
            {
                var x = disc[i];
                _mixI[i] = x * cosP;
                _mixQ[i] = -x * sinP;

                var nc = cosP * _stepC - sinP * _stepS;
                var ns = sinP * _stepC + cosP * _stepS;
                cosP = nc;
                sinP = ns;
                // Repeated float rotation drifts the phasor's length; rescaling every 4096 samples
                // keeps mixing gain at one.
                if (++_normCount >= 4096)
                {
                    var inv = 1f / MathF.Sqrt(cosP * cosP + sinP * sinP);
                    cosP *= inv;
                    sinP *= inv;
                    _normCount = 0;
                }
            }
            _phC = cosP;
            _phS = sinP;

            var a = fir1I.Process(_mixI, n, _outI);
            fir1Q.Process(_mixQ, n, _outQ);
            var out2 = fir2I.Process(_outI, a, _outI2);
            fir2Q.Process(_outQ, a, _outQ2);

            for (var i = 0; i < out2; i++) Sample(_outI2[i], _outQ2[i]);
        }
    }

    /// <summary>Passo a passo do PLL e do relógio de half-bit.</summary>
    private void Sample(float xi, float xq)
    {
        var c = MathF.Cos(_theta);
        var s = MathF.Sin(_theta);
        var vi = xi * c + xq * s;
        var vq = xq * c - xi * s;

        // Detector de fase (Costas): vi·vq normalizado pela potência média.
        _power += 0.001f * (vi * vi + vq * vq - _power);
        // Dividing by smoothed power makes loop gain independent of signal level; the small
        // constant avoids division by zero on silence.
        var err = vi * vq / (_power + 1e-9f);

        const float alpha = 0.02f;
        const float beta = 0.0002f;
        _freq += beta * err;
        // Limits frequency pull so noise can't drive the loop far from the carrier.
        _freq = Math.Clamp(_freq, -0.05f, 0.05f);
        _theta += _freq + alpha * err;
        if (_theta > MathF.PI) _theta -= 2 * MathF.PI;
        if (_theta < -MathF.PI) _theta += 2 * MathF.PI;

        // Relógio de half-bit: cada troca de sinal de vi puxa o acumulador para a borda.
        var sign = vi > 0;
        if (sign != _prevSign)
        {
            // Nudges the phase accumulator toward 0 or 1 at zero crossings, whichever boundary is
            // nearer, so dumps align with transitions.
            var e = _hbAcc < 0.5f ? _hbAcc : _hbAcc - 1f;
            _hbAcc -= 0.08f * e;
            _prevSign = sign;
        }

        // Integra e despeja a cada half-bit.
        _integ += vi;
        _integN++;
        _hbAcc += _hbStep;
        if (_hbAcc >= 1f)
        {
            _hbAcc -= 1f;
            var half = _integN > 0 ? _integ / _integN : 0f;
            _integ = 0;
            _integN = 0;
            HalfBit(half);
        }
    }

    /// <summary>Agrupa half-bits aos pares e decodifica o diferencial. A paridade é
    /// escolhida pela maior energia de transição.</summary>
    private void HalfBit(float h)
    {
        var diff = _prevHalf - h;
        // Energy of the difference is scored per pairing; bits are taken only on the pairing
        // judged the bit centre.
        if (_halfParity == 1) _scoreEven += Math.Abs(diff);
        else _scoreOdd += Math.Abs(diff);

        _scoreEven *= 0.999f;
        _scoreOdd *= 0.999f;

        if (_halfParity == 1)
        {
            // Switching needs odd pairing to beat even by more than double plus a margin, a
            // hysteresis against flapping.
            if (_scoreOdd > _scoreEven * 2f + 1f)
            {
                _halfParity = 0;
                // The odd pairing becomes the one bits are taken on, so its score moves with it.
                (_scoreEven, _scoreOdd) = (_scoreOdd, _scoreEven);
            }
            else
            {
                var raw = (diff > 0) ? 1 : 0;
                // Biphase sign gives the raw bit; XOR with the previous one undoes differential
                // coding.
                PushBit(raw ^ _prevRawBit);
                _prevRawBit = raw;
            }
        }

        _prevHalf = h;
        _halfParity ^= 1;
    }

    /// <summary>Enfileira bit no registro de 26 bits; adquire sync e acompanha blocos ruins.</summary>
    private void PushBit(int bit)
    {
        // Keeps only the latest 26 bits, one RDS block.
        _bitReg = ((_bitReg << 1) | bit) & 0x3FFFFFF;
        _bitCount++;

        if (!_synced)
        {
            // Sync is acquired only on a block A syndrome, so block 1 is expected next.
            if (_bitCount >= 26 && Syndrome(_bitReg) == SynA)
            {
                _synced = true;
                _blocks[0] = _bitReg;
                _blockOk[0] = true;
                _blockIdx = 1;
                _bitCount = 0;
                _badBlocks = 0;
            }
            return;
        }

        if (_bitCount < 26) return;
        _bitCount = 0;

        var syn = Syndrome(_bitReg);
        bool ok;
        switch (_blockIdx)
        {
            case 0: ok = (syn == SynA); break;
            case 1: ok = (syn == SynB); break;
            // Block C accepts either offset, since version B groups carry C' in the third slot.
            case 2: ok = (syn == SynC || syn == SynC2); break;
            default: ok = (syn == SynD); break;
        }

        _blocks[_blockIdx] = _bitReg;
        _blockOk[_blockIdx] = ok;
        if (ok) { _badBlocks = 0; _dbgGood++; } else { _badBlocks++; _dbgBad++; }
        if (++_dbgTotal >= 80) { _dbgTotal = 0; _dbgGood = 0; _dbgBad = 0; }

        if (_blockIdx == 3) HandleGroup();
        _blockIdx = (_blockIdx + 1) & 3;

        // Twelve consecutive bad blocks, three groups, drop sync and restart hunting for block A.
        if (_badBlocks >= 12)
        {
            _synced = false;
            _bitCount = 0;
        }
    }

    /// <summary>Calcula síndrome de verificação de 10 bits de registro de 26 bits.</summary>
    private static int Syndrome(int v)
    {
        var s = 0;
        for (var i = 25; i >= 0; i--)
        {
            s = (s << 1) | ((v >> i) & 1);
            // XOR por g(x) = x^10+x^8+x^7+x^5+x^4+x^3+1 = 10110111001₂
            if ((s & 0x400) != 0) s ^= 0b10110111001;
        }
        // Remainder of the 26-bit word modulo g(x); matching an offset constant marks both block
        // position and validity.
        return s & 0x3FF;
    }

    /// <summary>Decodifica grupo de 4 blocos: PI, PTY, PS (0A/0B), RT (2A/2B). Notifica mudanças.</summary>
    private void HandleGroup()
    {
        var changed = false;

        if (_blockOk[0])
        {
            var pi = (_blocks[0] >> 10) & 0xFFFF;
            if (pi == _piCand) _piHits++;
            else { _piCand = pi; _piHits = 1; }
            // PI updates only after two consecutive identical values, filtering single corrupt
            // blocks.
            if (_piHits >= 2 && _pi != pi) { _pi = pi; changed = true; }
        }

        // Without a good block B the group type is unknown, so only a PI change can be published.
        if (!_blockOk[1]) { if (changed) Publish(); return; }

        var B = (_blocks[1] >> 10) & 0xFFFF;
        var gt = (B >> 12) & 0x0F;
        var ver = (B >> 11) & 1;
        var pty = (B >> 5) & 0x1F;
        if (pty != _pty) { _pty = pty; changed = true; }

        if (gt == 0)   // grupo 0A/0B: PS, 2 chars por grupo
        {
            if (_blockOk[3])
            {
                // The low two bits give the segment address 0..3, two characters each of the
                // 8-character name.
                var idx = B & 3;
                var D = (_blocks[3] >> 10) & 0xFFFF;
                _psBuf[idx * 2] = RdsChar((D >> 8) & 0xFF);
                _psBuf[idx * 2 + 1] = RdsChar(D & 0xFF);
                _psMask |= 1 << idx;

                var sb = new StringBuilder(8);
                for (var i = 0; i < 4; i++)
                    if ((_psMask & (1 << i)) != 0) sb.Append(_psBuf[i * 2]).Append(_psBuf[i * 2 + 1]);
                    else sb.Append("··");
                var ps = sb.ToString().TrimEnd();
                if (ps.Length > 0 && ps != _ps) { _ps = ps; changed = true; }
            }
        }
        else if (gt == 2 && ver == 0)   // grupo 2A: RadioText de 64 caracteres (4 caracteres por grupo)
        {
            var ab = (B >> 4) & 1;
            // A toggled A/B flag means new text, so the old buffer is cleared.
            if (ab != _rtAB)
            {
                _rtAB = ab;
                Array.Fill(_rtBuf, ' ');
                _rtMask = 0;
            }
            var idx = B & 0x0F;
            if (_blockOk[2])
            {
                var C = (_blocks[2] >> 10) & 0xFFFF;
                _rtBuf[idx * 4] = RdsChar((C >> 8) & 0xFF);
                _rtBuf[idx * 4 + 1] = RdsChar(C & 0xFF);
            }
            if (_blockOk[3])
            {
                var D = (_blocks[3] >> 10) & 0xFFFF;
                _rtBuf[idx * 4 + 2] = RdsChar((D >> 8) & 0xFF);
                _rtBuf[idx * 4 + 3] = RdsChar(D & 0xFF);
            }
            // The segment is marked received even if blocks C or D failed, leaving spaces there.
            _rtMask |= 1L << idx;

            var rt = CutBeforeCr(new string(_rtBuf)).Trim();
            // Texts shorter than four characters are ignored as likely partial.
            if (rt.Length >= 4 && rt != _rt) { _rt = rt; changed = true; }
        }
        else if (gt == 2 && ver == 1)   // grupo 2B: RadioText de 32 caracteres (2 caracteres por grupo)
        {
            var ab = (B >> 4) & 1;
            if (ab != _rtAB)
            {
                _rtAB = ab;
                Array.Fill(_rtBuf, ' ');
                _rtMask = 0;
            }
            var idx = B & 0x0F;
            if (_blockOk[3])
            {
                var D = (_blocks[3] >> 10) & 0xFFFF;
                _rtBuf[idx * 2] = RdsChar((D >> 8) & 0xFF);
                _rtBuf[idx * 2 + 1] = RdsChar(D & 0xFF);
            }
            // 2B: o texto ocupa só os primeiros 32 caracteres.
            var rt = CutBeforeCr(new string(_rtBuf, 0, 32)).Trim();
            if (rt.Length >= 4 && rt != _rt) { _rt = rt; changed = true; }
        }

        if (changed) Publish();
    }

    /// <summary>Trunca no primeiro <c>\r</c>, caractere de fim de texto.</summary>
    private static string CutBeforeCr(string s)
    {
        var i = s.IndexOf('\r');
        return i >= 0 ? s.Substring(0, i) : s;
    }

    /// <summary>Publica o estado atual.</summary>
    private void Publish() => OnUpdate?.Invoke(new RdsData(_pi, _ps, _rt, _pty));

    /// <summary>Mantém caracteres ASCII imprimíveis e o <c>\r</c> de fim de texto; os demais viram espaço.</summary>
    private static char RdsChar(int code) => code != '\r' && (code < 0x20 || code > 0x7E) ? ' ' : (char)code;

    /// <summary>Tabela de nomes de programa (PTY).</summary>
    public static readonly string[] PtyLabels =
    {
        "", "Notícias", "Atualidades", "Informação", "Esporte", "Educação",
        "Drama", "Cultura", "Ciência", "Variedades", "Pop", "Rock",
        "Easy Listening", "Clássica leve", "Clássica", "Outras músicas",
        "Tempo", "Economia", "Infantil", "Social", "Religião",
        "Participação", "Viagem", "Lazer", "Jazz", "Country",
        "Nacional", "Oldies", "Folk", "Documentário", "Teste alarme", "Alarme!",
    };
}
