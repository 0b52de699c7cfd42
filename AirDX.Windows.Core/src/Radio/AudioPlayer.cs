/*
 * Plays 16-bit mono PCM through WASAPI in shared mode, queuing samples in a BufferedWaveProvider
 * that the output device drains. Start must run before Write, because Write drops samples while
 * nothing is playing. Calling Start again at the same rate resumes the existing output, while a
 * new rate tears the output down through Stop and builds a fresh buffer and device.
 */
using NAudio.Wave;

namespace AirDX.Windows.Core.Radio;

/// <summary>
/// Reprodução de áudio pelo WASAPI (modo compartilhado).
/// Recebe PCM 16-bit mono por Write.
/// </summary>
public sealed class AudioPlayer : IDisposable
{
    private WasapiOut? _output;
    private BufferedWaveProvider? _buffer;
    private int _sampleRate;

    public bool IsPlaying { get; private set; }

    public void Start(int sampleRate)
    {
        if (_output is not null && _sampleRate == sampleRate)
        {
            _output.Play();
            IsPlaying = true;
            return;
        }

        Stop();
        _sampleRate = sampleRate;
        var format = new WaveFormat(sampleRate, 16, 1);
        // bufferLen is 0.75 s of 2-byte samples: at 48000 Hz, 48000*3/4*2 = 72000 bytes. The
        // buffer holds twice that (1.5 s), never less than 8192 bytes, and when full it discards
        // incoming data rather than blocking Write.
        var bufferLen = sampleRate * 3 / 4 * 2;
        _buffer = new BufferedWaveProvider(format)
        {
            BufferLength = Math.Max(bufferLen * 2, 8192),
            DiscardOnBufferOverflow = true
        };

        // 100 is the output latency in milliseconds.
        var output = new WasapiOut(NAudio.CoreAudioApi.AudioClientShareMode.Shared, 100);
        try { output.Init(_buffer); output.Play(); }
        catch { output.Dispose(); throw; }   // sem saída válida o dispositivo é liberado
        _output = output;
        IsPlaying = true;
    }

    public void Write(short[] pcm, int n)
    {
        if (!IsPlaying || _buffer is null) return;
        var bytes = new byte[n * 2];
        // Copies the first n samples as raw bytes, so n must not exceed pcm.Length.
        Buffer.BlockCopy(pcm, 0, bytes, 0, n * 2);
        _buffer.AddSamples(bytes, 0, bytes.Length);
    }

    public void Stop()
    {
        IsPlaying = false;
        try { _output?.Stop(); } catch { }
        try { _output?.Dispose(); } catch { }
        _output = null;
        _buffer = null;
        _sampleRate = 0;
    }

    public void Dispose() => Stop();
}
