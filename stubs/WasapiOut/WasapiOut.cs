// STAND-IN: não é o WASAPI do NAudio. O WASAPI só existe no Windows; fora dele o Core compila
// contra esta saída de áudio simples, que consome o provider em tempo real e, quando a variável
// de ambiente AIRDX_WAV_OUT nomeia um arquivo, grava nele o que "tocou" (WAV).
using System.Diagnostics;
using NAudio.CoreAudioApi;

namespace NAudio.CoreAudioApi
{
    public enum AudioClientShareMode
    {
        Shared,
        Exclusive,
    }
}

namespace NAudio.Wave
{
    public sealed class WasapiOut : IDisposable
    {
        private readonly int _latencyMs;
        private readonly object _wavLock = new();
        private IWaveProvider? _source;
        private WaveFileWriter? _wav;
        private Thread? _thread;
        private volatile bool _playing;

        public WasapiOut(AudioClientShareMode shareMode, int latency) => _latencyMs = latency;

        public void Init(IWaveProvider waveProvider)
        {
            _source = waveProvider;
            var path = Environment.GetEnvironmentVariable("AIRDX_WAV_OUT");
            if (!string.IsNullOrEmpty(path)) _wav = new WaveFileWriter(path, waveProvider.WaveFormat);
        }

        public void Play()
        {
            if (_source is null || _playing) return;
            _playing = true;
            _thread = new Thread(Pump) { IsBackground = true, Name = "WasapiOut stand-in" };
            _thread.Start();
        }

        // Puxa do provider o que o relógio real pede, em passos de metade da latência.
        private void Pump()
        {
            var source = _source!;
            var bytesPerSecond = source.WaveFormat.AverageBytesPerSecond;
            var block = source.WaveFormat.BlockAlign;
            var clock = Stopwatch.StartNew();
            long consumed = 0;
            var buffer = new byte[bytesPerSecond];
            while (_playing)
            {
                Thread.Sleep(Math.Max(_latencyMs / 2, 1));
                var due = (long)(clock.Elapsed.TotalSeconds * bytesPerSecond) / block * block - consumed;
                while (due > 0 && _playing)
                {
                    var n = source.Read(buffer, 0, (int)Math.Min(due, buffer.Length));
                    if (n <= 0) break;
                    lock (_wavLock) _wav?.Write(buffer, 0, n);
                    consumed += n;
                    due -= n;
                }
            }
        }

        public void Stop()
        {
            _playing = false;
            if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
            _thread = null;
        }

        public void Dispose()
        {
            Stop();
            lock (_wavLock)
            {
                _wav?.Dispose();
                _wav = null;
            }
        }
    }
}
