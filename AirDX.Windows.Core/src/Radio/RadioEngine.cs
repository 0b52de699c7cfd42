using System.Threading.Channels;
using AirDX.Windows.Core.Dsp;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Network;
using AirDX.Windows.Core.Platform;

namespace AirDX.Windows.Core.Radio;

public sealed class RadioEngine : IDisposable
{
    public ChannelReader<FftFrame> FftFrames => _client.FftFrames;

    public TunerState State { get { lock (_stateLock) return _state; } }
    public event Action<TunerState>? OnStateChanged;

    public IReadOnlyList<string> Log { get { lock (_logLock) return _log; } }
    public event Action<IReadOnlyList<string>>? OnLogChanged;

    private readonly IIqSource _client;
    private readonly FmDemodulator _demod = new();
    private readonly AudioPlayer _audio = new();
    private readonly CancellationTokenSource _lifetimeCts = new();
    private long _desiredFreqHz = 100_900_000;
    public volatile Action<short[], int>? PcmTap;   // (pcm mono 16-bit, sample rate) — usado pelo recorder

    private volatile bool _audioActive;
    private volatile bool _autoListenPending;

    private TunerState _state = new();
    private readonly object _stateLock = new();
    private List<string> _log = new();
    private readonly object _logLock = new();

    private const int DefaultBandwidthKhz = 200;   // bandwidth inicial (canal FM)
    private long _viewCenterHz;                    // centro exibido no scope FFT (pan)
    private const double FollowThreshold = 0.9;    // re-centra o scope se a sintonia sair de 90% do span

    public RadioEngine(IIqSource? source = null)
    {
        _client = source ?? new SpyServerClient();
        _demod.Rds.OnUpdate += d => UpdateState(s => s with { RdsPi = d.Pi, RdsPs = d.Ps, RdsRt = d.Rt, RdsPty = d.Pty });
        _client.OnEvent += HandleEvent;
        _ = Task.Run(() => ConsumeIqPacketsAsync(_lifetimeCts.Token));
    }

    public event Action<float[]>? AudioSpectrumSampled;

    // ---------- Consumo de pacotes IQ (demodulacao em task propria) ----------

    private async Task ConsumeIqPacketsAsync(CancellationToken ct)
    {
        await foreach (var pkt in _client.IqPackets.ReadAllAsync(ct))
        {
            // Packets are still drained while audio is off so the channel does not fill; they are
            // simply dropped.
            if (!_audioActive) continue;

            var pcm = _demod.Process(pkt);
            // Process may return null when no audio is produced for a packet; those packets are
            // skipped.
            if (pcm is null) continue;

            _audio.Write(pcm, pcm.Length);
            PcmTap?.Invoke(pcm, State.AudioSampleRate);
            AudioSpectrumSampled?.Invoke(
                AudioSpectrumAnalyzer.Analyze(pcm, pcm.Length, State.AudioSampleRate));
        }
    }

    private void UpdateState(Func<TunerState, TunerState> transform)
    {
        TunerState snapshot;
        // Transform and store happen under the lock so concurrent updates never lose each other's
        // fields; the event is raised outside it, with the snapshot that was stored.
        lock (_stateLock) { snapshot = transform(_state); _state = snapshot; }
        OnStateChanged?.Invoke(snapshot);
    }

    // Taxa do stream IQ apos decimacao (Hz, no dominio de FM radio)
    private int CurrentIqRate()
    {
        var s = State;
        return (int)(s.DeviceInfo?.SampleRateForStage(s.DecimationStage) ?? 0);
    }

    // Reconfigura o modelo dos filtros do demodulador com as taxas reais da sessao
    private void ReconfigureAudio()
    {
        var iq = CurrentIqRate();
        // No device info or decimation yet gives a rate of 0; reconfiguring is skipped rather than
        // configuring the filters with zero.
        if (iq <= 0) return;
        var s = State;
        var aRate = _demod.Configure(iq, s.ChannelBandwidthKhz * 1000, s.DeemphasisUs);
        UpdateState(x => x with { AudioSampleRate = aRate });
        // Restarts the player at the new audio rate, since a bandwidth or rate change can alter
        // it.
        if (_audioActive) _audio.Start(aRate);
    }

    // ---------- Audio ----------

    public void ToggleAudio()
    {
        if (_audioActive) StopAudio();
        else StartAudio();
    }

    public void StartAudio()
    {
        if (_audioActive) return;
        if (State.ConnectionStatus != ConnectionStatus.Online)
        {
            AppendLog("Conecte-se antes de ligar o audio");
            return;
        }

        var iqRate = CurrentIqRate();
        var s = State;
        // The demodulator is configured with the current IQ rate and channel settings, and the
        // audio rate it returns is what the player is started with; both must agree or the pitch
        // is wrong.
        var audioRate = _demod.Configure(iqRate, s.ChannelBandwidthKhz * 1000, s.DeemphasisUs);
        _demod.Reset();
        _audio.Start(audioRate);
        // Set only after the player is running, because the IQ consumer starts writing PCM as soon
        // as this flag is true.
        _audioActive = true;
        UpdateState(x => x with { AudioEnabled = true, AudioSampleRate = audioRate });
        AppendLog($"Audio ligado · {s.ChannelBandwidthKhz} kHz · {s.DeemphasisUs}us · {audioRate}Hz");
    }

    public void StopAudio()
    {
        if (!_audioActive) return;
        // Cleared before stopping the player so the consumer task stops writing to it.
        _audioActive = false;
        _audio.Stop();
        UpdateState(x => x with { AudioEnabled = false });
        AppendLog("Audio desligado");
    }

    // Filtro de canal (130 kHz ~ 200 kHz de canal FM)
    public void SetChannelBandwidth(int khz)
    {
        UpdateState(x => x with { ChannelBandwidthKhz = khz });
        // filtro de 100 kHz corta a subportadora de 57 kHz — fim do RDS
        if (khz < 130) AppendLog("Filtro 100 kHz corta a subportadora de 57 kHz — RDS indisponivel");
        if (_audioActive)
        {
            ReconfigureAudio();
            AppendLog($"Filtro de canal: {khz} kHz");
        }
    }

    // De-emphasis: 50 = Europa/China/emissoras antigas, 75 = Américas/Japao/Coreia
    public void SetDeemphasis(int us)
    {
        UpdateState(x => x with { DeemphasisUs = us });
        if (_audioActive)
        {
            ReconfigureAudio();
            AppendLog($"De-emphasis: {us}us");
        }
    }

    public void SetVolume(float v) => _demod.Volume = Math.Clamp(v, 0f, 1f);

    // ---------- Eventos do cliente ----------

    private void HandleEvent(SpyServerEvent evt)
    {
        switch (evt)
        {
            case SpyServerEvent.Log log:
                AppendLog(log.Message);
                break;

            case SpyServerEvent.DeviceReady rdy:
                AppendLog($"SDR pronto: {rdy.Info.DeviceName}");
                UpdateState(x => x with { DeviceInfo = rdy.Info });
                break;

            case SpyServerEvent.Throughput tp:
                UpdateState(x => x with { BytesPerSecond = tp.BytesPerSecond, PacketsReceived = tp.PacketsTotal });
                break;

            case SpyServerEvent.ConnectionLost lost:
                AppendLog($"Conexao perdida: {lost.Reason}");
                // Sessao encerrada como no Disconnect: a proxima adota o centro do servidor e religa o audio.
                _viewCenterHz = 0;
                StopAudio();
                UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Offline, StatusMessage = lost.Reason });
                break;

            case SpyServerEvent.Reconnecting reconnecting:
                AppendLog($"Reconectando... tentativa {reconnecting.Attempt}/{SpyServerClient.MaxReconnectAttempts}");
                UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Connecting });
                break;

            case SpyServerEvent.Reconnected:
                AppendLog("Reconectado");
                UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Online });
                break;

            case SpyServerEvent.Sync sync:
                HandleSync(sync.SyncData);
                break;
        }
    }

    private void HandleSync(ClientSync sync)
    {
        var info = State.DeviceInfo;
        // Span is the device's maximum bandwidth halved once per FFT decimation step, e.g. 10 MHz
        // at stage 2 gives 2.5 MHz. Without device info it is 0, which makes the follow logic
        // recenter on every tune.
        var span = (info?.MaximumBandwidth >> _client.FftDecimation) ?? 0;
        // Until the scope has been centered locally (_viewCenterHz is 0), the server's FFT center
        // is adopted; after that the local center wins, so a sync never undoes a pan.
        var fftCenterHz = _viewCenterHz == 0 ? sync.FftCenterHz : State.FftCenterHz;

        UpdateState(x => x with
        {
            CanControl = sync.CanControl,
            CenterHz   = sync.DeviceCenterHz,
            MinTuneHz  = sync.MinIqCenterHz,
            MaxTuneHz  = sync.MaxIqCenterHz,
            MinFftHz   = sync.MinFftCenterHz,
            MaxFftHz   = sync.MaxFftCenterHz,
            FftCenterHz = fftCenterHz,
            FftSpanHz  = span,
            GainIndex  = (int)sync.Gain
        });

        // Primeiro sync recebido ja ONLINE apos conectar (os do handshake e das configuracoes
        // chegam ainda em CONECTANDO): liga o audio e entra na frequencia desejada do Connect.
        if (_autoListenPending && State.ConnectionStatus == ConnectionStatus.Online)
        {
            // Cleared before tuning so that later syncs, which arrive repeatedly, do not retune
            // and restart audio again.
            _autoListenPending = false;

            var desired = Interlocked.Read(ref _desiredFreqHz);
            // A desired frequency outside the IQ window the server reports falls back to the
            // device center, so the first tune is never rejected by TuneToHz.
            var target = desired >= sync.MinIqCenterHz && desired <= sync.MaxIqCenterHz
                ? desired
                : sync.DeviceCenterHz;   // fora da janela do SDR — centro do range

            AppendLog($"Janela {sync.MinIqCenterHz / 1e6:F1}–{sync.MaxIqCenterHz / 1e6:F1} MHz"
                      + (sync.CanControl ? "" : " · centro travado por outro usuario"));

            // tune antes de iniciar o audio
            TuneToHz(target);
            StartAudio();
        }
    }

    // ---------- Conexao ----------

    public void Connect(string host, int port, long desiredHz = 100_900_000)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            AppendLog("Informe o IP do SpyServer");
            return;
        }

        // Sessao anterior encerrada como no Disconnect: a nova adota o centro do servidor e religa o audio.
        _viewCenterHz = 0;
        StopAudio();

        Interlocked.Exchange(ref _desiredFreqHz, desiredHz);
        // Set before connecting so the first sync received once Online triggers the tune and
        // audio start.
        _autoListenPending = true;   // sync handler aplica a frequencia desejada e liga o audio

        UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Connecting });
        AppendLog($"Conectando a {host}:{port} ...");

        _ = Task.Run(async () =>
        {
            try
            {
                var info = await _client.ConnectAsync(host, port).ConfigureAwait(false);

                var stage = SpyServerClient.ComputeDecimationStage(info, DefaultBandwidthKhz);
                // FFT decimation 0 shows the whole device bandwidth in the scope.
                _client.FftDecimation = 0;   // zoom do scope mostra toda a banda do SDR

                // Sequencia de boot:
                // format -> decimation -> gain (digital automatico).
                await _client.SetIqFormatAsync(1).ConfigureAwait(false);   // 16-bit (FM nao precisa de precisao maior)
                // Format, then decimation, then automatic digital gain, then stream start; this
                // order is the boot sequence the client expects.
                await _client.SetDecimationAsync(stage).ConfigureAwait(false);
                await _client.SetDigitalGainAutoAsync().ConfigureAwait(false); // ganho digital torna AGC analogico desnecessario
                await _client.StartStreamAsync().ConfigureAwait(false);

                UpdateState(x => x with
                {
                    ConnectionStatus = ConnectionStatus.Online,
                    DeviceInfo = info,
                    BandwidthKhz = DefaultBandwidthKhz,
                    DecimationStage = stage,
                    StatusMessage = "Conectado"
                });
            }
            catch (Exception ex)
            {
                UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Offline });
                AppendLog("Erro: " + ex.Message);
            }
        });
    }

    public void Disconnect()
    {
        // Reset so that the next session's first sync adopts the server's FFT center again.
        _viewCenterHz = 0;
        _audioActive = false;
        _audio.Stop();
        _ = Task.Run(async () =>
        {
            await _client.StopStreamAsync().ConfigureAwait(false);
            _client.Disconnect();
            UpdateState(x => x with { ConnectionStatus = ConnectionStatus.Offline, BytesPerSecond = 0, AudioEnabled = false, StatusMessage = "Desconectado" });
        });
    }

    // Dirige o tuner (IQ) para a frequencia desejada; scope acompanha sem resetar quando possivel
    public void TuneToHz(long hz)
    {
        var s = State;
        if (s.ConnectionStatus != ConnectionStatus.Online)
        {
            AppendLog("Conecte-se antes de sintonizar");
            return;
        }

        // The window check is skipped while MinTuneHz is 0, i.e. before any sync has supplied
        // limits.
        if (s.MinTuneHz > 0 && (hz < s.MinTuneHz || hz > s.MaxTuneHz))
        {
            AppendLog($"Fora da janela do SDR ({s.MinTuneHz / 1e6:F1}–{s.MaxTuneHz / 1e6:F1} MHz)"
                      + (s.CanControl ? "" : " · centro travado por outro usuario"));
            return;
        }

        _ = Task.Run(async () =>
        {
            await _client.SetFrequencyAsync(hz).ConfigureAwait(false);
            await FollowIfOutOfViewAsync(hz).ConfigureAwait(false);

            // RDS e PS/RT sao da emissora, nao da frequencia — zera no re-tune.
            if (_audioActive) _demod.Reset();
            else _demod.Rds.Reset();

            // RDS fields are cleared after the hardware retune, so values decoded from the
            // previous station do not appear next to the new frequency. RdsPty -1 means no
            // programme type.
            UpdateState(x => x with { FrequencyHz = hz, RdsPi = 0, RdsPs = "", RdsRt = "", RdsPty = -1 });
        });
    }

    // scope acompanha a sintonia: só re-centra quando ela sai muito da janela visível
    private async Task FollowIfOutOfViewAsync(long hz)
    {
        var span = State.FftSpanHz;
        // No view center yet or an unknown span: always center on the tuned frequency.
        if (_viewCenterHz == 0 || span <= 0)
        {
            await SetViewCenterAsync(hz).ConfigureAwait(false);
            return;
        }
        // Recenter only when the tuned frequency is more than 90% of the half-span away from the
        // view center; e.g. with a 2 MHz span, moving 0.95 MHz recenters, 0.8 MHz does not.
        if (Math.Abs(hz - _viewCenterHz) > span / 2.0 * FollowThreshold)
            await SetViewCenterAsync(hz).ConfigureAwait(false);
    }

    public async Task SetViewCenterAsync(long hz)
    {
        var s = State;
        // Clamped only when both FFT bounds are known; before the first sync they are 0 and the
        // value passes through unchanged.
        if (s.MinFftHz > 0 && s.MaxFftHz > 0) hz = Math.Clamp(hz, s.MinFftHz, s.MaxFftHz);
        // The local center is set before the server call, so FollowIfOutOfViewAsync and PanViewBy
        // already see the new center while the request is in flight.
        _viewCenterHz = hz;
        UpdateState(x => x with { FftCenterHz = hz });
        await _client.SetFftFrequencyAsync(hz).ConfigureAwait(false);
    }

    // recentra o scope na frequencia sintonizada
    public void CenterViewOnTuned()
    {
        if (State.ConnectionStatus != ConnectionStatus.Online) return;
        _ = Task.Run(() => SetViewCenterAsync(State.FrequencyHz));
    }

    // pan do scope; o centro e limitado ao alcance do SDR
    public void PanViewBy(long deltaHz)
    {
        if (State.ConnectionStatus != ConnectionStatus.Online || _viewCenterHz == 0) return;
        _ = Task.Run(() => SetViewCenterAsync(_viewCenterHz + deltaHz));
    }

    public void TuneToMhz(double mhz) => TuneToHz((long)(mhz * 1e6));

    public void Step(long deltaHz) => TuneToHz(State.FrequencyHz + deltaHz);

    // Grid de canais: região atual (auto/manual) e busca/navegação de emissoras
    private FmRegion _region;
    public FmRegion Region
    {
        get => _region;
        set { _region = value; UpdateState(x => x with { Region = value }); }
    }

    // entra no grid se a sintonia está fora dele
    public void SnapToChannel()
    {
        var current = State.FrequencyHz;
        var snapped = FmChannelGrid.Snap(current, _region);
        if (snapped != current) TuneToHz(snapped);
    }

    public void StepChannel(int direction) =>
        TuneToHz(FmChannelGrid.Step(State.FrequencyHz, _region, direction));

    public void SetBandwidth(int bandwidthKhz)
    {
        var s = State;
        var info = s.DeviceInfo;
        if (info is null || s.ConnectionStatus != ConnectionStatus.Online)
        {
            AppendLog("Conecte-se antes de mudar o bandwidth");
            return;
        }

        var stage = SpyServerClient.ComputeDecimationStage(info, bandwidthKhz);

        _ = Task.Run(async () =>
        {
            await _client.SetDecimationAsync(stage).ConfigureAwait(false);
            // The IQ gain resets when decimation changes, so automatic digital gain is armed
            // again.
            await _client.SetDigitalGainAutoAsync().ConfigureAwait(false); // re-arma: o gain IQ reseta no change
            var span = info.MaximumBandwidth >> _client.FftDecimation;
            UpdateState(x => x with { BandwidthKhz = bandwidthKhz, DecimationStage = stage, FftSpanHz = span });
            AppendLog($"Bandwidth {bandwidthKhz} kHz (stage {stage}) · scope {span / 1e6:F2} MHz");
            // A new decimation changes the IQ rate, so the demodulator filters and audio rate must
            // follow.
            if (_audioActive) ReconfigureAudio();
        });
    }

    public void SetGain(int index)
    {
        var s = State;
        var info = s.DeviceInfo;
        if (info is null || s.ConnectionStatus != ConnectionStatus.Online)
        {
            AppendLog("Conecte-se antes de ajustar o ganho");
            return;
        }
        if (!s.CanControl)
        {
            AppendLog("Ganho controlado por outro usuario (sem controle do SDR)");
            return;
        }

        // The index is kept within 0..MaximumGainIndex of the device.
        index = Math.Clamp(index, 0, info.MaximumGainIndex);
        _ = Task.Run(async () =>
        {
            await _client.SetGainAsync(index).ConfigureAwait(false);
            UpdateState(x => x with { GainIndex = index });
        });
    }

    // Zoom do scope de FFT (dominio digital — nao rearma AGC nem para o stream)
    public void SetFftZoom(int stage)
    {
        var info = State.DeviceInfo;
        if (info is null || State.ConnectionStatus != ConnectionStatus.Online) return;

        _ = Task.Run(async () =>
        {
            await _client.SetFftDecimationAsync(stage).ConfigureAwait(false);
            // recentra explicitamente apos o zoom
            await SetViewCenterAsync(_viewCenterHz != 0 ? _viewCenterHz : State.FrequencyHz).ConfigureAwait(false);
            var span = info.MaximumBandwidth >> stage;
            UpdateState(x => x with { FftSpanHz = span });
            AppendLog($"Scope: {span / 1e6:F1} MHz (FFT stage {stage})");
        });
    }

    // Brilho (offset) e contraste (range) do scope em dB.
    public void SetFftGradient(int offsetDb, int rangeDb)
    {
        if (State.ConnectionStatus != ConnectionStatus.Online) return;
        _ = Task.Run(async () =>
        {
            await _client.SetFftDbAsync(offsetDb, Math.Clamp(rangeDb, 10, 100)).ConfigureAwait(false);
            AppendLog($"Scope: brilho {offsetDb}dB · faixa {rangeDb}dB");
        });
    }

    public void ClearLog()
    {
        lock (_logLock) _log = new List<string>();
        OnLogChanged?.Invoke(Log);
    }

    private void AppendLog(string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss}  {message}";
        List<string> snapshot;
        lock (_logLock)
        {
            // The log is copy-on-write: each append builds a new list and swaps it in, so a list
            // already handed out by Log or OnLogChanged is never mutated afterwards and can be
            // read without the lock.
            snapshot = new List<string>(_log) { line };
            // Only the 30 newest lines are kept; appending the 31st drops the oldest.
            if (snapshot.Count > 30) snapshot = snapshot.GetRange(snapshot.Count - 30, 30);
            _log = snapshot;
        }
        OnLogChanged?.Invoke(snapshot);
    }

    public void Dispose()
    {
        // Cancels the IQ consumer loop before the audio player and client it uses are disposed.
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
        _audio.Dispose();
        _client.Dispose();
    }
}
