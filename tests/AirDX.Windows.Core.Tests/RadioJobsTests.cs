/*
 * End-to-end tests that drive RadioEngine the way the window does, against a StandInServer on a
 * loopback port. Each test connects, changes a setting and then polls the engine's State, Log, PCM
 * tap, audio spectrum event or FFT frame channel until the expected result shows up. Everything
 * the engine produces arrives on background threads, so checks go through WaitFor or short sleeps
 * instead of being asserted straight away. Tones are measured with DspTests.Pitch, and FFT peaks
 * are located by bin index. A fresh server and engine are built for every test and disposed
 * afterwards.
 */
using AirDX.Windows.Core.Dsp;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Radio;
using AirDX.Windows.Stubs.SpyServer;

namespace AirDX.Windows.Core.Tests;

/// <summary>Os trabalhos do rádio pelo RadioEngine, como a janela o usa, contra o stand-in.</summary>
public sealed class RadioJobsTests : IDisposable
{
    /// <summary>
    /// Not readonly, because the reconnect tests dispose this server and start a new one on the
    /// same port.
    /// </summary>
    private StandInServer _server;
    private readonly int _port;
    private readonly RadioEngine _engine = new();

    /// <summary>
    /// The public constructor, used by xUnit, builds an unlocked server.
    /// </summary>
    public RadioJobsTests() : this(false) { }

    /// <summary>
    /// With locked set, the server only allows tuning inside its own window and refuses gain
    /// changes, as LockedServerRefusesTuningOutsideItsWindowAndGain expects.
    /// </summary>
    private RadioJobsTests(bool locked)
    {
        _server = new StandInServer(locked);
        // Starting on port 0 lets the system pick a free port, and that port is kept for every
        // Connect.
        _port = _server.Start(0);
    }

    public void Dispose()
    {
        _engine.Dispose();
        _server.Dispose();
    }

    /// <summary>
    /// Polls every 20 ms until the condition holds or the deadline passes, then checks it one last
    /// time. A condition that turns true right at the deadline still passes, and one that never
    /// does fails the assertion.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int seconds = 10)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until) Thread.Sleep(20);
        Assert.True(condition());
    }

    private TunerState State => _engine.State;
    /// <summary>
    /// True when any log line contains the text, wherever it appears within that line.
    /// </summary>
    private bool Logged(string text) => _engine.Log.Any(l => l.Contains(text));

    // Conecta e espera a primeira sintonia automática com o áudio ligado.
    private void ConnectAndListen()
    {
        _engine.Connect("127.0.0.1", _port);
        // The engine tunes itself to 100.9 MHz and turns audio on once it is online, so all three
        // checks must hold together.
        WaitFor(() => State.AudioEnabled && State.FrequencyHz == 100_900_000 && State.ConnectionStatus == ConnectionStatus.Online);
    }

    private void WaitForStation(int pi, string ps) =>
        WaitFor(() => State.RdsPi == pi && State.RdsPs == ps, 15);

    // Meio segundo de PCM pelo PcmTap; devolve a altura do tom.
    private double TonePitch()
    {
        // The tap is called from the audio thread, so the list and the rate are only touched under
        // a lock.
        var pcm = new List<short>();
        var rate = 0;
        _engine.PcmTap = (p, r) => { lock (pcm) { pcm.AddRange(p); rate = r; } };
        // Waits for more than half a second of samples. At a rate of 48000, for example, that
        // means more than 24000 samples.
        WaitFor(() => { lock (pcm) return rate > 0 && pcm.Count > rate / 2; });
        // Detaches the tap so later PCM stops filling the list.
        _engine.PcmTap = null;
        lock (pcm) return DspTests.Pitch([.. pcm], rate);
    }

    /// <summary>
    /// Drains every queued frame and keeps only the newest one. Frames made before a setting
    /// changed therefore cannot satisfy the condition, and the newest matching bins are returned.
    /// </summary>
    private byte[] LatestFrame(Func<byte[], bool> condition)
    {
        byte[] bins = [];
        WaitFor(() =>
        {
            while (_engine.FftFrames.TryRead(out var f)) bins = f.Bins;
            return bins.Length > 0 && condition(bins);
        });
        return bins;
    }

    /// <summary>
    /// Returns the index of the first bin holding the largest value.
    /// </summary>
    private static int Peak(byte[] bins) => Array.IndexOf(bins, bins.Max());

    [Fact]
    public void ConnectTunesTheStationAndDecodesItsRds()
    {
        ConnectAndListen();
        // The separators are replaced with dots so the expected text does not depend on the
        // culture's decimal separator.
        var device = State.DeviceInfo!;
        Assert.Equal("RTL-SDR · 2.4 MSPS · 24–1766 MHz",
            $"{device.DeviceName} · {device.SampleRateText} · {device.FrequencyRangeText}".Replace(',', '.'));
        Assert.Equal(3, State.DecimationStage);   // 200 kHz
        Assert.InRange(TonePitch(), 990, 1010);
        WaitForStation(0xC201, "AIRDX FM");
        WaitFor(() => State.RdsRt == "Estacao de teste AirDX 100.9");
        Assert.Equal("Pop", RdsDecoder.PtyLabels[State.RdsPty]);
        // A positive byte rate shows that the IQ stream is flowing.
        Assert.True(State.BytesPerSecond > 0);
    }

    [Fact]
    public void AudioToggleVolumeDeemphasisAndSpectrumBars()
    {
        ConnectAndListen();
        float[]? bands = null;
        _engine.AudioSpectrumSampled += b => bands = b;
        // Waits for at least one non-zero band, so the bars are known to be live before the volume
        // is changed.
        WaitFor(() => bands is { } b && b.Max() > 0);

        _engine.SetVolume(0);
        // Leaves time for audio produced before the volume change to pass before the tap starts
        // measuring.
        Thread.Sleep(200);
        var loudest = 0;
        _engine.PcmTap = (p, _) => loudest = Math.Max(loudest, p.Max(x => Math.Abs((int)x)));
        Thread.Sleep(300);
        // At volume 0 every sample in the 300 ms window must be exactly zero.
        Assert.Equal(0, loudest);
        _engine.SetVolume(0.8f);

        // The toggle takes effect straight away: State and Log change before any wait.
        _engine.ToggleAudio();
        Assert.False(State.AudioEnabled);
        Assert.True(Logged("Audio desligado"));
        _engine.ToggleAudio();
        Assert.True(State.AudioEnabled);
        _engine.SetDeemphasis(50);
        Assert.True(Logged("De-emphasis: 50us"));
        // After the toggle and the de-emphasis change, the 1 kHz tone must still come through.
        Assert.InRange(TonePitch(), 990, 1010);
    }

    [Fact]
    public void EmptyHostAndUnreachableServerAreReported()
    {
        // A blank host is refused before any socket is opened, and the engine only logs the hint.
        _engine.Connect(" ", _port);
        Assert.True(Logged("Informe o IP do SpyServer"));
        // With the server gone, the port refuses connections, so the second Connect has to fail
        // and leave the engine Offline.
        _server.Dispose();
        _engine.Connect("127.0.0.1", _port);
        WaitFor(() => Logged("Erro: "));
        Assert.Equal(ConnectionStatus.Offline, State.ConnectionStatus);
    }

    [Fact]
    public void TuningMovesToTheOtherStationAndClearsRds()
    {
        // Tuning while offline only logs a hint.
        _engine.TuneToMhz(98.5);
        Assert.True(Logged("Conecte-se antes de sintonizar"));
        ConnectAndListen();
        WaitForStation(0xC201, "AIRDX FM");
        _engine.TuneToMhz(98.5);
        WaitFor(() => State.FrequencyHz == 98_500_000);
        WaitForStation(0xB385, "DX 98.5");
        Assert.Equal("Notícias", RdsDecoder.PtyLabels[State.RdsPty]);
        // The 98.5 MHz station is identified by its own tone of about 600 Hz, against 1000 Hz at
        // 100.9 MHz.
        Assert.InRange(TonePitch(), 594, 606);
    }

    [Fact]
    public void LockedServerRefusesTuningOutsideItsWindowAndGain()
    {
        // A second instance with its own locked server and engine. The using statement disposes
        // it, while the outer instance's unused server and engine are disposed by xUnit.
        using var locked = new RadioJobsTests(true);
        // 90 MHz fica fora da janela: a primeira sintonia vai para o centro do dispositivo.
        locked._engine.Connect("127.0.0.1", locked._port, 90_000_000);
        // The engine falls back to the device centre when the requested 90 MHz is outside the
        // window.
        WaitFor(() => locked.State.AudioEnabled && locked.State.FrequencyHz == StandInServer.DeviceCenterHz);
        Assert.False(locked.State.CanControl);
        Assert.Equal("Janela: 98.8–101.2 MHz (centro travado)", locked.State.TuneRangeText.Replace(',', '.'));
        // 102.1 MHz is above the 101.2 MHz edge of the window, so only a log line is expected and
        // the frequency stays put.
        locked._engine.TuneToMhz(102.1);
        Assert.True(locked.Logged("Fora da janela do SDR"));
        locked._engine.SetGain(5);
        Assert.True(locked.Logged("Ganho controlado por outro usuario"));
        Assert.Equal(StandInServer.DeviceCenterHz, locked.State.FrequencyHz);
    }

    [Fact]
    public void ChannelStepAndSnapFollowTheRegion()
    {
        // Traced from 100.9 MHz: the Europe channel step goes to 101.0 MHz. In Americas that
        // frequency sits 100 kHz below channel 101.1, which snapping then reaches. In Global, a
        // free step of -30 kHz lands on 101.07 MHz, and one channel down lands on 101.05 MHz.
        ConnectAndListen();
        _engine.Region = FmRegion.Europe;
        _engine.StepChannel(1);
        WaitFor(() => State.FrequencyHz == 101_000_000);
        // Changing the region does not retune. It only changes how the current frequency is
        // described relative to a channel.
        _engine.Region = FmRegion.Americas;
        Assert.Equal("-100 kHz do canal 101.1", State.ChannelOffsetText.Replace(',', '.'));
        _engine.SnapToChannel();
        WaitFor(() => State.FrequencyHz == 101_100_000);
        _engine.Region = FmRegion.Global;
        _engine.Step(-30_000);
        WaitFor(() => State.FrequencyHz == 101_070_000);
        _engine.StepChannel(-1);
        WaitFor(() => State.FrequencyHz == 101_050_000);
    }

    [Fact]
    public void BandwidthChangeSendsTheStageAndAudioFollows()
    {
        ConnectAndListen();
        // A 120 kHz channel is logged as leaving RDS unavailable, and the stream rate at the
        // current stage is expected to stay between 1.0 and 1.4 MB/s.
        _engine.SetChannelBandwidth(120);
        Assert.True(Logged("RDS indisponivel"));
        WaitFor(() => State.BytesPerSecond is > 1_000_000 and < 1_400_000);
        _engine.SetBandwidth(1200);
        WaitFor(() => State.DecimationStage == 1);
        // The expected audio rate is computed by a separate FmDemodulator set to the same 1.2
        // MS/s, 120 kHz and 75 µs values the engine should be using. The test also checks that
        // this rate differs from 50_000.
        var expected = new FmDemodulator().Configure(1_200_000, 120_000, 75);
        Assert.Equal(expected, State.AudioSampleRate);
        Assert.NotEqual(50_000, expected);
        WaitFor(() => State.BytesPerSecond > 4_000_000);   // 1.2 MS/s em 16 bits
        Assert.InRange(TonePitch(), 990, 1010);
    }

    [Fact]
    public void GainIsSentWhenInControl()
    {
        ConnectAndListen();
        // A request above the device maximum is expected to come back as index 29.
        _engine.SetGain(99);
        WaitFor(() => State.GainIndex == 29);
        Thread.Sleep(1200);   // o sync seguinte do servidor confirma o ganho aplicado
        Assert.Equal(29, State.GainIndex);
    }

    [Fact]
    public void ScopeFramesFollowZoomPanCentreAndGradient()
    {
        ConnectAndListen();
        // Estágio 0: 2.4 MHz de largura, centrado em 100.9: a emissora no meio.
        LatestFrame(b => Math.Abs(Peak(b) - 512) < 25);
        Assert.Equal(2_400_000, State.FftSpanHz);

        // Zoom level 1 halves the span, from 2.4 MHz to 1.2 MHz.
        _engine.SetFftZoom(1);
        WaitFor(() => State.FftSpanHz == 1_200_000);
        _engine.PanViewBy(-400_000);
        WaitFor(() => State.FftCenterHz == 100_500_000);
        // +400 kHz num span de 1.2 MHz: 512 + 341 pixels.
        LatestFrame(b => Math.Abs(Peak(b) - 853) < 40);

        // Panning far past the band must clamp the centre to MinFftHz rather than move below it.
        _engine.PanViewBy(-200_000_000);
        WaitFor(() => State.FftCenterHz == State.MinFftHz);
        _engine.CenterViewOnTuned();
        WaitFor(() => State.FftCenterHz == 100_900_000);

        _engine.SetFftGradient(0, 100);
        // The average of a dark frame becomes the baseline, and the second gradient setting must
        // raise it by more than 80.
        var dark = LatestFrame(b => b.Average(x => x) < 80).Average(x => x);
        _engine.SetFftGradient(40, 100);
        LatestFrame(b => b.Average(x => x) > dark + 80);
    }

    [Fact]
    public void LostLinkReconnectsAndRestoresTheStreams()
    {
        ConnectAndListen();
        _engine.TuneToMhz(98.5);
        WaitForStation(0xB385, "DX 98.5");
        _server.Dispose();
        // Losing the server has to show as Connecting with the first retry logged, not as Offline.
        WaitFor(() => State.ConnectionStatus == ConnectionStatus.Connecting && Logged("tentativa 1/3"));
        _server = new StandInServer();
        // The new server reuses the old port, which is what the engine's retries are aimed at.
        _server.Start(_port);
        WaitFor(() => State.ConnectionStatus == ConnectionStatus.Online && Logged("Reconectado"));
        // A frequência lembrada volta com o stream: o tom da mesma emissora.
        Assert.InRange(TonePitch(), 594, 606);
    }

    [Fact]
    public void LostLinkGivesUpAfterThreeTries()
    {
        ConnectAndListen();
        _engine.SetBandwidth(1200);
        WaitFor(() => State.DecimationStage == 1);
        _server.Dispose();
        // Fifteen seconds leaves room for all three retries to fail before the engine gives up.
        WaitFor(() => State.ConnectionStatus == ConnectionStatus.Offline, 15);
        Assert.True(Logged("tentativa 3/3"));
        Assert.True(Logged("Conexao perdida: "));
        Assert.False(string.IsNullOrEmpty(State.StatusMessage));
        Assert.False(State.AudioEnabled);

        // Nova sessão: o áudio religa no estágio dela e o scope adota o centro do servidor.
        _server = new StandInServer();
        _server.Start(_port);
        ConnectAndListen();
        Assert.InRange(TonePitch(), 990, 1010);
        // Converts the peak bin to a frequency as centre + (bin / length - 0.5) × span. For
        // example, bin 512 of 1024 gives exactly the centre. The result must lie within 50 kHz of
        // the 100.9 MHz station.
        LatestFrame(b => Math.Abs(State.FftCenterHz + ((double)Peak(b) / b.Length - 0.5) * State.FftSpanHz - 100_900_000) < 50_000);
    }

    [Fact]
    public void ConnectWhileOnlineStartsTheNewSessionAfresh()
    {
        ConnectAndListen();
        _engine.SetBandwidth(1200);
        WaitFor(() => State.DecimationStage == 1);
        _engine.PanViewBy(300_000);
        // 300 kHz to the right of 100.9 MHz is 101.2 MHz.
        WaitFor(() => State.FftCenterHz == 101_200_000);

        // Outro Connect sem Desconectar: o áudio religa no estágio novo e o scope adota o centro do servidor.
        ConnectAndListen();
        // The new session's default stage is 3, replacing the stage 1 set earlier.
        WaitFor(() => State.DecimationStage == 3);
        Assert.InRange(TonePitch(), 990, 1010);
        LatestFrame(b => Math.Abs(State.FftCenterHz + ((double)Peak(b) / b.Length - 0.5) * State.FftSpanHz - 100_900_000) < 50_000);
    }

    [Fact]
    public void DisconnectStopsStreamsAndAudio()
    {
        ConnectAndListen();
        _engine.Disconnect();
        WaitFor(() => State.ConnectionStatus == ConnectionStatus.Offline);
        Assert.Equal("Desconectado", State.StatusMessage);
        Assert.False(State.AudioEnabled);
        // The byte rate must read zero right after the disconnect, not decay over time.
        Assert.Equal(0, State.BytesPerSecond);
        var pcm = 0;
        // Any PCM delivered in the next half second would show a stream still running after
        // Disconnect.
        _engine.PcmTap = (p, _) => pcm += p.Length;
        Thread.Sleep(500);
        Assert.Equal(0, pcm);
    }

    [Fact]
    public void LogKeepsTheThirtyNewestAndClears()
    {
        IReadOnlyList<string>? shown = null;
        _engine.OnLogChanged += l => shown = l;
        // Each call while offline adds a log line. With 36 lines in all, only the 30 newest
        // remain.
        for (var i = 0; i < 35; i++) _engine.SetChannelBandwidth(100);
        _engine.TuneToMhz(98.5);
        Assert.Equal(30, _engine.Log.Count);
        // The newest line is at the end of the list.
        Assert.EndsWith("Conecte-se antes de sintonizar", _engine.Log[^1]);
        _engine.ClearLog();
        Assert.Empty(_engine.Log);
        // ClearLog also raises OnLogChanged, passing an empty list.
        Assert.Empty(shown!);
    }
}
