// STAND-IN: servidor Spyserver de mentira (protocolo de ../shared/spyserver-protocol.md) com um
// receptor tipo RTL-SDR simulado: 2.4 MS/s, cinco estágios de decimação, ganho 0..29, 24–1766 MHz.
// Não é o servidor real nem controla hardware; a "antena" é a de Antenna.cs.
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using P = AirDX.Windows.Core.Network.SpyServerProtocol;

namespace AirDX.Windows.Stubs.SpyServer;

public sealed class StandInServer(bool locked = false) : IDisposable
{
    public const int SampleRate = 2_400_000;
    public const int Stages = 5;
    public const int MaxGain = 29;
    public const long MinHz = 24_000_000, MaxHz = 1_766_000_000, DeviceCenterHz = 100_000_000;

    private readonly List<Session> _sessions = [];
    private TcpListener? _listener;

    /// <summary>Escuta em 127.0.0.1; porta 0 escolhe uma livre. Devolve a porta.</summary>
    public int Start(int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Start();
        _listener = listener;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                var session = new Session(tcp, locked);
                lock (_sessions) _sessions.Add(session);
                _ = Task.Run(async () =>
                {
                    await session.RunAsync();
                    lock (_sessions) _sessions.Remove(session);
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Para de escutar e derruba todos os clientes.</summary>
    public void Dispose()
    {
        _listener?.Stop();
        lock (_sessions)
        {
            foreach (var s in _sessions) s.Close();
            _sessions.Clear();
        }
    }

    private sealed class Session(TcpClient tcp, bool locked)
    {
        private readonly NetworkStream _stream = tcp.GetStream();
        private readonly object _lock = new();
        private readonly Antenna _antenna = new(), _fftAntenna = new();
        private uint _sequence;
        private volatile bool _open = true;
        private bool _hello;

        // Configurações do cliente (Setting → valor), com os padrões do servidor.
        private int _mode, _streaming, _gain = 20, _iqFormat = P.SampleFormat.Uint8, _iqStage, _fftStage;
        private int _fftOffset, _fftRange = 100, _fftPixels = P.FftDisplayPixels;
        private long _deviceCenter = DeviceCenterHz, _iqHz = DeviceCenterHz, _fftHz = DeviceCenterHz;

        public void Close()
        {
            _open = false;
            tcp.Close();
        }

        public async Task RunAsync()
        {
            _ = Task.Run(StreamLoop);
            try
            {
                var header = new byte[8];
                while (_open)
                {
                    await _stream.ReadExactlyAsync(header);
                    var body = new byte[BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4))];
                    await _stream.ReadExactlyAsync(body);
                    Handle(BinaryPrimitives.ReadInt32LittleEndian(header), body);
                }
            }
            catch { }
            Close();
        }

        private void Handle(int command, byte[] body)
        {
            switch (command)
            {
                case P.Command.Hello:
                    _hello = true;
                    Send(P.StreamType.Status, P.MessageType.DeviceInfo, DeviceInfoBody());
                    Send(P.StreamType.Status, P.MessageType.ClientSync, SyncBody());
                    break;
                case P.Command.Ping:
                    Send(P.StreamType.Status, P.MessageType.Pong, body);
                    break;
                case P.Command.SetSetting when _hello && body.Length >= 8:
                    Apply(BinaryPrimitives.ReadInt32LittleEndian(body), BinaryPrimitives.ReadUInt32LittleEndian(body.AsSpan(4)));
                    Send(P.StreamType.Status, P.MessageType.ClientSync, SyncBody());
                    break;
            }
        }

        private (long Min, long Max) IqLimits =>
            locked ? (_deviceCenter - SampleRate / 2, _deviceCenter + SampleRate / 2) : (MinHz, MaxHz);

        private void Apply(int setting, uint value)
        {
            var v = (int)value;
            lock (_lock)
            {
                switch (setting)
                {
                    case P.Setting.StreamingMode: _mode = v; break;
                    case P.Setting.StreamingEnabled: _streaming = v; break;
                    case P.Setting.Gain when !locked: _gain = Math.Clamp(v, 0, MaxGain); break;
                    case P.Setting.IqFormat when v is P.SampleFormat.Uint8 or P.SampleFormat.Int16: _iqFormat = v; break;
                    case P.Setting.IqDecimation: _iqStage = Math.Clamp(v, 0, Stages - 1); break;
                    case P.Setting.IqFrequency:
                        _iqHz = Math.Clamp(value, IqLimits.Min, IqLimits.Max);
                        // Com o controle, sintonizar o IQ move o centro do dispositivo.
                        if (!locked) _deviceCenter = _iqHz;
                        break;
                    case P.Setting.FftFrequency: _fftHz = Math.Clamp(value, IqLimits.Min, IqLimits.Max); break;
                    case P.Setting.FftDecimation: _fftStage = Math.Clamp(v, 0, Stages - 1); break;
                    case P.Setting.FftDbOffset: _fftOffset = v; break;
                    case P.Setting.FftDbRange: _fftRange = Math.Clamp(v, 10, 150); break;
                    case P.Setting.FftDisplayPixels: _fftPixels = Math.Clamp(v, 100, 32768); break;
                }
            }
        }

        private byte[] DeviceInfoBody() => Words(
            P.DeviceType.Rtlsdr, 1, SampleRate, SampleRate, Stages, MaxGain + 1, MaxGain,
            MinHz, MaxHz, 8, 0, 0);

        private byte[] SyncBody()
        {
            lock (_lock)
            {
                var (min, max) = IqLimits;
                return Words(locked ? 0 : 1, _gain, _deviceCenter, _iqHz, _fftHz, min, max, min, max);
            }
        }

        private static byte[] Words(params long[] values)
        {
            var body = new byte[values.Length * 4];
            for (var i = 0; i < values.Length; i++)
                BinaryPrimitives.WriteUInt32LittleEndian(body.AsSpan(i * 4), (uint)values[i]);
            return body;
        }

        private void Send(int streamType, int messageType, ReadOnlySpan<byte> body)
        {
            var msg = new byte[P.MessageHeaderSize + body.Length];
            lock (_stream)
            {
                var header = Words(P.ProtocolVersion, messageType, streamType, _sequence++, body.Length);
                header.CopyTo(msg, 0);
                body.CopyTo(msg.AsSpan(P.MessageHeaderSize));
                try { _stream.Write(msg); }
                catch { _open = false; }
            }
        }

        // IQ em tempo real, ~15 quadros de FFT por segundo e um ClientSync por segundo.
        private void StreamLoop()
        {
            var clock = Stopwatch.StartNew();
            var nextSync = 1.0;
            var nextFft = 0.0;
            var iqStart = 0.0;
            long iqSent = 0;
            var lastRate = 0;
            while (_open)
            {
                Thread.Sleep(10);
                var now = clock.Elapsed.TotalSeconds;
                int mode, rate, format, fftStage, pixels, offset, range;
                long iqHz, fftHz;
                float amplitude;
                lock (_lock)
                {
                    mode = _streaming == 1 ? _mode : 0;
                    rate = SampleRate >> _iqStage;
                    (format, iqHz, fftHz, fftStage) = (_iqFormat, _iqHz, _fftHz, _fftStage);
                    (pixels, offset, range) = (_fftPixels, _fftOffset, _fftRange);
                    // Gain here only scales the synthesized signal over a fixed noise floor, from
                    // 0.02 at gain 0 up to 0.426 at gain 29, and no hardware gain is set. A real
                    // Spyserver instead passes the gain index on to the SDR.
                    amplitude = 0.02f + 0.014f * _gain;
                }

                if ((mode & P.StreamMode.IqOnly) == 0 || rate != lastRate)
                {
                    (iqStart, iqSent, lastRate) = (now, 0, rate);
                }
                else
                {
                    var due = (long)((now - iqStart) * rate) - iqSent;
                    // Atrasado mais de meio segundo: pula em vez de acumular.
                    if (due > rate / 2) { iqSent += due - rate / 20; due = rate / 20; }
                    while (due > 0 && _open)
                    {
                        var n = (int)Math.Min(due, 16384);
                        SendIq(n, iqHz, rate, format, amplitude);
                        iqSent += n;
                        due -= n;
                    }
                }

                if ((mode & P.StreamMode.FftOnly) != 0 && now >= nextFft)
                {
                    Send(P.StreamType.Fft, P.MessageType.Uint8Fft, Spectrum(fftHz, SampleRate >> fftStage, pixels, offset, range, amplitude));
                    nextFft = now + 1 / 15.0;
                }

                if (now >= nextSync && _hello)
                {
                    Send(P.StreamType.Status, P.MessageType.ClientSync, SyncBody());
                    nextSync = now + 1;
                }
            }
        }

        private void SendIq(int samples, long centerHz, int rate, int format, float amplitude)
        {
            var iq = new float[samples * 2];
            // The IQ comes from the simulated Antenna rather than from a device, so a station
            // appears only when it lies within half the rate of centerHz.
            _antenna.Fill(iq, centerHz, rate, amplitude);
            byte[] body;
            if (format == P.SampleFormat.Int16)
            {
                body = new byte[iq.Length * 2];
                for (var i = 0; i < iq.Length; i++)
                    BinaryPrimitives.WriteInt16LittleEndian(body.AsSpan(i * 2), (short)(Math.Clamp(iq[i], -1f, 1f) * 32767));
            }
            else
            {
                body = new byte[iq.Length];
                for (var i = 0; i < iq.Length; i++) body[i] = (byte)(128 + Math.Clamp(iq[i], -1f, 1f) * 127);
            }
            Send(P.StreamType.Iq, P.MessageType.Uint8Iq + format - P.SampleFormat.Uint8, body);
        }

        // FFT (Hann) da antena no centro e estágio do FFT; 0..255 cobre os range dB cujo topo é -offset dBFS.
        private byte[] Spectrum(long centerHz, int rate, int pixels, int offsetDb, int rangeDb, float amplitude)
        {
            var size = (int)BitOperations.RoundUpToPowerOf2((uint)pixels);
            var iq = new float[size * 2];
            // The spectrum is synthesized from a separate Antenna instance, one fresh block per
            // frame, instead of being measured from a device.
            _fftAntenna.Fill(iq, centerHz, rate, amplitude);
            var x = new Complex[size];
            for (var i = 0; i < size; i++)
                x[i] = new Complex(iq[2 * i], iq[2 * i + 1]) * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / size));
            Fft(x);
            var bins = new byte[pixels];
            for (var p = 0; p < pixels; p++)
            {
                // Menor frequência primeiro: o bin k = size/2 é -rate/2.
                var k = (p * size / pixels + size / 2) % size;
                var db = 20 * Math.Log10(x[k].Magnitude / (size / 2.0) + 1e-12);
                bins[p] = (byte)Math.Clamp((db + offsetDb + rangeDb) / rangeDb * 255, 0, 255);
            }
            return bins;
        }

        private static void Fft(Complex[] x)
        {
            var n = x.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                var bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) (x[i], x[j]) = (x[j], x[i]);
            }
            for (var len = 2; len <= n; len <<= 1)
            {
                var w = Complex.FromPolarCoordinates(1, -2 * Math.PI / len);
                for (var i = 0; i < n; i += len)
                {
                    var wk = Complex.One;
                    for (var k = 0; k < len / 2; k++)
                    {
                        var a = x[i + k];
                        var b = x[i + k + len / 2] * wk;
                        x[i + k] = a + b;
                        x[i + k + len / 2] = a - b;
                        wk *= w;
                    }
                }
            }
        }
    }
}
