// STAND-IN: a "antena" do servidor de mentira. Duas emissoras FM (tom próprio, piloto de 19 kHz e
// RDS com PI, PTY, PS e RadioText) sobre ruído baixo, sintetizadas como IQ em qualquer centro e taxa.
namespace AirDX.Windows.Stubs.SpyServer;

public sealed record Station(long FrequencyHz, double ToneHz, int Pi, int Pty, string Ps, string RadioText);

public sealed class Antenna
{
    public static readonly Station[] Stations =
    [
        new(100_900_000, 1000, 0xC201, 10, "AIRDX FM", "Estacao de teste AirDX 100.9"),
        new(98_500_000, 600, 0xB385, 1, "DX 98.5", "Noticias a toda hora na 98.5"),
    ];

    // Desvio nominal de 75 kHz (100 %): o tom a 40 %, o piloto a 10 % e o RDS a 8 %, o nível de
    // uma emissora com áudio médio; com o tom sempre no pico, o filtro de canal de 200 kHz do
    // demodulador corta as bandas laterais do RDS.
    private const double ToneDevHz = 30_000, PilotDevHz = 7_500, RdsDevHz = 6_000;
    private const double PhaseScale = 4294967296.0;   // ciclos → fase de 32 bits

    // Tabela de seno; a fase de 32 bits usa os 16 bits de cima.
    private static readonly float[] Sine = Enumerable.Range(0, 65536).Select(i => (float)Math.Sin(2 * Math.PI * i / 65536)).ToArray();
    private static float Sin(uint phase) => Sine[phase >> 16];
    private static float Cos(uint phase) => Sine[(phase + 0x40000000u) >> 16];

    private readonly StationSignal[] _signals = Stations.Select(s => new StationSignal(s)).ToArray();
    private uint _noise = 2463534242;

    /// <summary>Preenche iq (I,Q intercalados, -1..1) com o que a antena vê em centerHz, a rate amostras/s.</summary>
    public void Fill(Span<float> iq, long centerHz, int rate, float amplitude)
    {
        for (var i = 0; i < iq.Length; i++) iq[i] = NextNoise() * 0.004f;
        foreach (var signal in _signals)
        {
            var offsetHz = signal.Station.FrequencyHz - centerHz;
            // Só entra quem cai dentro da banda amostrada (sem alias).
            if (Math.Abs(offsetHz) >= rate / 2) continue;
            signal.Add(iq, offsetHz, rate, amplitude);
        }
    }

    private float NextNoise()
    {
        _noise ^= _noise << 13;
        _noise ^= _noise >> 17;
        _noise ^= _noise << 5;
        return _noise / 2147483648f - 1f;
    }

    private sealed class StationSignal(Station station)
    {
        public Station Station { get; } = station;
        private readonly RdsBits _rds = new(station);
        private uint _carrier, _tone, _pilot, _bitClock;
        private float _symbol = 1;

        public void Add(Span<float> iq, long offsetHz, int rate, float amplitude)
        {
            var scale = PhaseScale / rate;
            var toneInc = (uint)(Station.ToneHz * scale);
            var pilotInc = (uint)(19_000 * scale);
            var bitInc = (uint)(1187.5 * scale);
            for (var i = 0; i < iq.Length; i += 2)
            {
                _tone += toneInc;
                _pilot += pilotInc;
                var before = _bitClock;
                _bitClock += bitInc;
                if (_bitClock < before) _symbol = _rds.NextSymbol();
                // RDS: bifase (um ciclo de seno por bit) na portadora de 57 kHz = 3 × piloto.
                var rds = _symbol * Sin(_bitClock) * Sin(_pilot * 3);
                var devHz = ToneDevHz * Sin(_tone) + PilotDevHz * Sin(_pilot) + RdsDevHz * rds;
                _carrier += unchecked((uint)(long)((offsetHz + devHz) * scale));
                iq[i] += amplitude * Cos(_carrier);
                iq[i + 1] += amplitude * Sin(_carrier);
            }
        }
    }

    /// <summary>
    /// Fluxo de bits RDS da emissora: grupos 0A (PS, 4 segmentos) e 2A (RadioText até o \r),
    /// blocos de 16 bits + CRC com offset, codificação diferencial. Devolve o símbolo ±1 de cada bit.
    /// </summary>
    public sealed class RdsBits
    {
        public const int OffsetA = 0x0FC, OffsetB = 0x198, OffsetC = 0x168, OffsetD = 0x1B4;
        private readonly List<int> _blocks = [];   // palavras de 26 bits em ordem
        private int _block, _bit = 25, _last;

        public RdsBits(Station s)
        {
            var ps = s.Ps.PadRight(8);
            var rt = s.RadioText + "\r";
            for (var seg = 0; seg < 4; seg++)
                AddGroup(s.Pi, (s.Pty << 5) | seg, 0, (ps[seg * 2] << 8) | ps[seg * 2 + 1]);
            rt = rt.PadRight((rt.Length + 3) / 4 * 4);
            for (var seg = 0; seg < rt.Length / 4; seg++)
                AddGroup(s.Pi, 0x2000 | (s.Pty << 5) | seg,
                    (rt[seg * 4] << 8) | rt[seg * 4 + 1], (rt[seg * 4 + 2] << 8) | rt[seg * 4 + 3]);
        }

        private void AddGroup(int a, int b, int c, int d)
        {
            _blocks.Add(Block(a, OffsetA));
            _blocks.Add(Block(b, OffsetB));
            _blocks.Add(Block(c, OffsetC));
            _blocks.Add(Block(d, OffsetD));
        }

        // 16 bits de dados + resto de dados·x^10 por g(x)=x^10+x^8+x^7+x^5+x^4+x^3+1, XOR offset.
        public static int Block(int data, int offset)
        {
            var reg = data << 10;
            for (var i = 25; i >= 10; i--)
                if (((reg >> i) & 1) != 0) reg ^= 0b10110111001 << (i - 10);
            return (data << 10) | ((reg & 0x3FF) ^ offset);
        }

        public float NextSymbol()
        {
            var bit = (_blocks[_block] >> _bit) & 1;
            if (--_bit < 0)
            {
                _bit = 25;
                _block = (_block + 1) % _blocks.Count;
            }
            _last ^= bit;   // diferencial
            return _last == 1 ? 1f : -1f;
        }
    }
}
