/*
 * Keeps a WPF view model in step with the shared radio engine. State, log and audio-spectrum
 * events from the engine, plus FFT frames read from its channel on a background task, are posted
 * onto the UI dispatcher. Once there, they update observable properties or are re-raised as
 * events. User edits flow the other way: commands and property-change hooks call the engine, and
 * most hooks skip the call when the value already matches engine state, so refreshing from state
 * does not echo back. Display settings and connection history are loaded from local stores at
 * construction and written back to them later.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using AirDX.Windows.Core.Dsp;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Network;
using AirDX.Windows.Core.Radio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace AirDX.Windows.App.ViewModels;

/// <summary>
/// Binds the UI to the radio engine. Engine events arrive on reader/audio threads
/// and are marshalled onto the WPF dispatcher. FFT frames are forwarded as an event
/// because RadioEngine consumes its channel exclusively.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private const string UpdateCheckUrl = "https://updates.example/airdx/windows/version.json";

    private readonly RadioEngine _engine = Radio.Engine;
    private readonly Dispatcher _dispatcher = System.Windows.Application.Current.Dispatcher;
    private readonly ConnectionHistoryStore _historyStore = new();
    private readonly AppSettingsStore _settingsStore = new();

    // ── Update check ──────────────────────────────────────────

    [ObservableProperty] private bool _updateAvailable;
    [ObservableProperty] private string _updateVersionText = "";
    [ObservableProperty] private string _updateNotes = "";
    private string _updateUrl = "";

    /// <summary>Fired with each FFT frame (UI thread) plus the state at that moment, so the
    /// spectrum canvas can map frames to screen coordinates with the correct scaling.</summary>
    public event Action<FftFrame, TunerState>? FftFrameReceived;

    /// <summary>Fired (UI thread) with the audio-derived spectrum for the audio panel.</summary>
    public event Action<float[]>? AudioSpectrumSampled;

    /// <summary>
    /// Order matters here: settings and history are loaded before the engine events are wired, and
    /// ApplyState runs once at the end so the view starts from the engine's current state rather
    /// than waiting for the first change event.
    /// </summary>
    public MainViewModel()
    {
        // Load the saved display settings first.
        _loadingSettings = true;
        // The brightness and contrast setters fire OnFft*Changed, which calls ApplyGradient; that
        // sends nothing yet because IsOnline is still false. The gradient is pushed later, when
        // ApplyState sees the first transition to online.
        var displaySettings = _settingsStore.Load();
        FftBrightness = displaySettings.FftBrightness;
        FftContrast = displaySettings.FftContrast;
        _loadingSettings = false;

        // The first stored entry pre-fills Host and Port, so the next Connect targets it unless
        // the user edits them.
        var history = _historyStore.Load();
        foreach (var c in history) RecentConnections.Add(c.Display);
        HasRecentConnections = RecentConnections.Count > 0;
        if (history.Count > 0)
        {
            Host = history[0].Host;
            Port = history[0].Port;
        }

        _engine.OnStateChanged += OnStateChanged;
        _engine.OnLogChanged += OnLogChanged;
        _engine.AudioSpectrumSampled += bands =>
            _dispatcher.BeginInvoke(() => AudioSpectrumSampled?.Invoke(bands));
        ApplyState(_engine.State);

        // Neither task is awaited; the FFT reader runs until the engine's frame channel completes.
        _ = Task.Run(ConsumeFftFramesAsync);
        _ = CheckForUpdateAsync();
    }

    private async Task CheckForUpdateAsync()
    {
        // ConfigureAwait(false) lets the continuation run off the UI thread, which is why the
        // bound properties are set through the dispatcher.
        var info = await UpdateChecker.CheckAsync(UpdateCheckUrl).ConfigureAwait(false);
        if (info is null) return;
        _updateUrl = info.Url;
        _dispatcher.BeginInvoke(() =>
        {
            UpdateVersionText = $"Versão {info.Version} disponível (você está na {UpdateChecker.CurrentVersion})";
            UpdateNotes = info.Notes;
            UpdateAvailable = true;
        });
    }

    [RelayCommand]
    private void OpenUpdatePage()
    {
        if (string.IsNullOrWhiteSpace(_updateUrl)) return;
        try
        {
            // With UseShellExecute the operating system opens the URL in its default handler. Any
            // failure is swallowed, so the command just does nothing.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_updateUrl)
                { UseShellExecute = true });
        }
        catch { /* no browser available */ }
    }

    [RelayCommand]
    private void DismissUpdate() => UpdateAvailable = false;

    // ── Engine event wiring ───────────────────────────────────

    private async Task ConsumeFftFramesAsync()
    {
        await foreach (var frame in _engine.FftFrames.ReadAllAsync())
        {
            // The state is read on this background thread, before posting, so the closure carries
            // the state that matched the frame, not whatever state exists when the dispatcher
            // finally runs it.
            var state = _engine.State; // stage/frequency captured with the frame
            _dispatcher.BeginInvoke(() => FftFrameReceived?.Invoke(frame, state));
        }
    }

    private void OnStateChanged(TunerState s) => _dispatcher.BeginInvoke(() => ApplyState(s));
    private void OnLogChanged(IReadOnlyList<string> lines) =>
        _dispatcher.BeginInvoke(() => LogText = string.Join(Environment.NewLine, lines));

    private bool _wasOnline;

    /// <summary>
    /// Runs only on the UI thread: once from the constructor and afterwards through OnStateChanged.
    /// </summary>
    private void ApplyState(TunerState s)
    {
        StatusText = s.ConnectionStatus switch
        {
            ConnectionStatus.Online => "ONLINE",
            ConnectionStatus.Connecting => "CONECTANDO",
            _ => "OFFLINE",
        };
        IsOnline = s.ConnectionStatus == ConnectionStatus.Online;

        // Both blocks fire only on the rising edge from not-online to online. _wasOnline is
        // updated after them so that each connection triggers them once.
        if (IsOnline && !_wasOnline)
            ApplyGradient();

        if (IsOnline && !_wasOnline)
        {
            // Records the Host and Port currently shown in the UI, then reloads the list so the
            // store decides the order.
            _historyStore.Record(Host, Port);
            RefreshHistory();
        }
        _wasOnline = IsOnline;

        var d = s.DeviceInfo;
        DeviceText = d is null ? "" : $"{d.DeviceName}  ·  {d.SampleRateText}  ·  {d.FrequencyRangeText}";
        // Hz to MHz with three decimals, e.g. 100_900_000 becomes 100.900 (the separator follows
        // the current culture).
        FrequencyText = $"{s.FrequencyHz / 1_000_000.0:F3}";
        TuneRangeText = s.TuneRangeText;
        ChannelOffsetText = s.ChannelOffsetText;
        IsOffChannel = s.ChannelOffsetHz != 0;

        RdsVisible = s.RdsPi != 0 || !string.IsNullOrWhiteSpace(s.RdsPs);
        RdsPs = s.RdsPs;
        // Four hex digits, e.g. a PI of 4660 shows as "PI 1234"; zero means no PI and leaves the
        // text empty.
        RdsPiHex = s.RdsPi != 0 ? $"PI {s.RdsPi:X4}" : "";
        // The bounds check turns negative or out-of-table PTY codes into an empty label instead of
        // throwing.
        RdsPty = s.RdsPty >= 0 && s.RdsPty < RdsDecoder.PtyLabels.Length ? RdsDecoder.PtyLabels[s.RdsPty] : "";
        RdsRt = s.RdsRt;

        AudioEnabled = s.AudioEnabled;

        ChannelBandwidthKhz = s.ChannelBandwidthKhz;
        DeemphasisUs = s.DeemphasisUs;
        BandwidthKhz = s.BandwidthKhz;
        GainIndex = s.GainIndex;
        // Seeds the slider once from the server's gain, while it still sits at 0. After that, user
        // moves are kept until ApplyGain sends them.
        if (GainSliderValue == 0 && s.GainIndex > 0) GainSliderValue = s.GainIndex;
        MaxGainIndex = s.DeviceInfo?.MaximumGainIndex ?? 0;
        CanControl = s.CanControl;

        if (d is not null)
        {
            // FFT zoom stages: device max >> stage. Offer three levels anchored at
            // the device range (widest) down to the server's current level.
            var current = s.DecimationStage;
            // Example: stage 4 and a maximum bandwidth of 10_000_000 give stages {4, 2, 0} and
            // labels "625k", "2.5M" and "10M". The labels are rebuilt from the current stage on
            // every state update.
            var narrow = current / 2;
            _zoomStages = new[] { current, narrow, 0 };
            Zoom1Label = SpanLabel(d.MaximumBandwidth >> current);
            Zoom2Label = SpanLabel(d.MaximumBandwidth >> narrow);
            Zoom3Label = SpanLabel(d.MaximumBandwidth);
            // The middle button is hidden when it would duplicate another one: at stage 0 or 1 the
            // halved stage equals the current stage or 0.
            Zoom2Visible = narrow != current && narrow != 0;
            // On the first device info the widest span (index 2) is selected. The flag stops
            // OnSelectedZoomChanged from sending a zoom request for this selection.
            if (SelectedZoom < 0)
            {
                _zoomProgrammatic = true;
                SelectedZoom = 2;
                _zoomProgrammatic = false;
            }
        }

        ThroughputText = s.BytesPerSecond > 0
            ? $"{s.BytesPerSecond / 1024.0:F0} KB/s  ·  stage {s.DecimationStage}" : "";
    }

    /// <summary>
    /// Whole megahertz drop the decimals (2_000_000 gives "2M"), other megahertz values keep one
    /// (2_500_000 gives "2.5M"). Below 1 MHz, integer division truncates, so 1_500 gives "1k".
    /// </summary>
    private static string SpanLabel(long hz) =>
        hz >= 1_000_000 ? (hz % 1_000_000 == 0 ? $"{hz / 1_000_000}M" : $"{hz / 1_000_000.0:F1}M")
                        : $"{hz / 1000}k";

    // ── Connection ────────────────────────────────────────────

    [ObservableProperty] private string _host = "";
    [ObservableProperty] private int _port = 5555;
    [ObservableProperty] private string _statusText = "OFFLINE";
    [ObservableProperty] private bool _isOnline;
    [ObservableProperty] private string _deviceText = "";
    [ObservableProperty] private string _frequencyText = "100.900";
    [ObservableProperty] private string _tuneRangeText = "";

    // ── Commands ──────────────────────────────────────────────

    [RelayCommand]
    private void Connect() => _engine.Connect(Host, Port, 100_900_000L);

    [RelayCommand]
    private void Disconnect() => _engine.Disconnect();

    [RelayCommand]
    private void ToggleAudio() => _engine.ToggleAudio();

    [ObservableProperty] private string _freqInput = "";

    [RelayCommand]
    private void GoToFreq()
    {
        // Commas become dots and parsing uses the invariant culture, so "100,9" and "100.9" both
        // tune to 100.9 MHz. The input is cleared only when parsing succeeds.
        if (double.TryParse(FreqInput.Replace(',', '.').Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var mhz))
        {
            _engine.TuneToMhz(mhz);
            FreqInput = "";
        }
    }

    [RelayCommand]
    private void StepFreq(string deltaHzText)
    {
        // The step size arrives as a string command parameter; text that does not parse is
        // ignored.
        if (long.TryParse(deltaHzText, out var delta)) _engine.Step(delta);
    }

    [RelayCommand]
    private void StepChannel(string dirText)
    {
        if (int.TryParse(dirText, out var dir)) _engine.StepChannel(dir);
    }

    [RelayCommand]
    private void SnapToChannel() => _engine.SnapToChannel();

    [RelayCommand]
    private void CenterView() => _engine.CenterViewOnTuned();

    /// <summary>Called by the spectrum canvas when the user drags the view.</summary>
    public void PanView(long deltaHz) => _engine.PanViewBy(deltaHz);

    // ── Recent connections ────────────────────────────────────

    private bool _hasRecentConnections;

    public bool HasRecentConnections
    {
        get => _hasRecentConnections;
        private set => SetProperty(ref _hasRecentConnections, value);
    }

    public ObservableCollection<string> RecentConnections { get; } = [];

    [RelayCommand]
    private void SelectRecent(string? display)
    {
        if (display is null) return;
        // Splits at the last colon, so "abc:1234" gives Host "abc" and Port 1234. A missing colon
        // or an empty host is rejected, and a non-numeric port leaves Port unchanged.
        var i = display.LastIndexOf(':');
        if (i <= 0) return;
        Host = display[..i];
        if (int.TryParse(display[(i + 1)..], out var port)) Port = port;
    }

    private void RefreshHistory()
    {
        RecentConnections.Clear();
        foreach (var c in _historyStore.Load()) RecentConnections.Add(c.Display);
        HasRecentConnections = RecentConnections.Count > 0;
    }

    // ── Display settings ──────────────────────────────────────

    partial void OnRegionChanged(FmRegion value) => _engine.Region = value;
    [ObservableProperty] private string _channelOffsetText = "";
    [ObservableProperty] private bool _isOffChannel;

    [ObservableProperty] private FmRegion _region;

    // ── RDS / audio status ────────────────────────────────────

    [ObservableProperty] private string _rdsPs = "";
    [ObservableProperty] private string _rdsPiHex = "";
    [ObservableProperty] private string _rdsPty = "";
    [ObservableProperty] private string _rdsRt = "";
    [ObservableProperty] private bool _rdsVisible;
    [ObservableProperty] private bool _audioEnabled;

    // ── Tuner ─────────────────────────────────────────────────

    [ObservableProperty] private int _channelBandwidthKhz = 200;

    partial void OnChannelBandwidthKhzChanged(int value)
    {
        // ApplyState writes engine values back into this property, so the comparison keeps that
        // refresh from issuing a redundant set.
        if (value != _engine.State.ChannelBandwidthKhz) _engine.SetChannelBandwidth(value);
    }

    [ObservableProperty] private int _deemphasisUs = 75;

    partial void OnDeemphasisUsChanged(int value)
    {
        if (value != _engine.State.DeemphasisUs) _engine.SetDeemphasis(value);
    }
    /// <summary>
    /// Always forwarded to the engine as a float, whether online or not; engine state never
    /// overwrites it.
    /// </summary>
    [ObservableProperty] private double _volume = 0.8; // 0...1 amplitude scale
    [ObservableProperty] private int _bandwidthKhz = 600;
    [ObservableProperty] private int _gainIndex = -1;
    [ObservableProperty] private bool _canControl = true;

    partial void OnVolumeChanged(double value) => _engine.SetVolume((float)value);
    partial void OnBandwidthKhzChanged(int value)
    {
        // Offline edits stay local, and the next ApplyState replaces them with the engine's value.
        if (IsOnline && value != _engine.State.BandwidthKhz) _engine.SetBandwidth(value);
    }

    [ObservableProperty] private int _gainSliderValue;
    [ObservableProperty] private int _maxGainIndex;

    /// <summary>
    /// The slider only stores a value; gain reaches the engine when this command runs.
    /// </summary>
    [RelayCommand]
    private void ApplyGain() => _engine.SetGain(GainSliderValue);

    // ── FFT span zoom ─────────────────────────────────────────

    [ObservableProperty] private string _zoom1Label = "—";
    [ObservableProperty] private string _zoom2Label = "—";
    [ObservableProperty] private string _zoom3Label = "—";
    [ObservableProperty] private bool _zoom2Visible;
    [ObservableProperty] private int _selectedZoom = -1;
    private int[] _zoomStages = new int[3];
    private bool _zoomProgrammatic;

    partial void OnSelectedZoomChanged(int value)
    {
        // Ignores the programmatic default selection and any index outside 0..2, which also guards
        // the array access.
        if (_zoomProgrammatic || value is < 0 or > 2) return;
        _engine.SetFftZoom(_zoomStages[value]);
    }

    // ── FFT gradient with local persistence ───────────────────

    private bool _loadingSettings;

    [ObservableProperty] private double _fftBrightness;
    [ObservableProperty] private double _fftContrast;

    partial void OnFftBrightnessChanged(double value) => ApplyGradient();
    partial void OnFftContrastChanged(double value) => ApplyGradient();

    private void ApplyGradient()
    {
        // Double values are truncated to int. Offline changes are sent once the connection comes
        // up.
        if (IsOnline) _engine.SetFftGradient((int)FftBrightness, (int)FftContrast);
    }

    /// <summary>
    /// Called from outside; values are truncated to int (12.7 becomes 12). Nothing is saved while
    /// the constructor is loading settings.
    /// </summary>
    public void SaveDisplaySettings()
    {
        if (_loadingSettings) return;
        _settingsStore.Save(new DisplaySettings
        {
            FftBrightness = (int)FftBrightness,
            FftContrast = (int)FftContrast,
        });
    }
    [ObservableProperty] private string _throughputText = "";
    [ObservableProperty] private string _logText = "";

    [RelayCommand]
    private void ClearLog() => _engine.ClearLog();
}
