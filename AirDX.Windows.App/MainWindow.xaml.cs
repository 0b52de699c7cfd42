/*
 * Makes the view model the window's data context and wires its events to the spectrum scope and
 * the equalizer. Each FFT frame is paired with the tuner state it arrived with, and the latest
 * snapshot is kept so a click on the scope can be turned back into a frequency. Brightness and
 * contrast changes are saved as soon as they happen.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AirDX.Windows.App.Controls;
using AirDX.Windows.App.ViewModels;

namespace AirDX.Windows.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private SpectrumRenderSnapshot? _lastSnapshot;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;

        // Cada quadro de FFT vai para o scope com o estado em que foi produzido.
        _viewModel.FftFrameReceived += (frame, state) =>
        {
            _lastSnapshot = new SpectrumRenderSnapshot(frame.Bins, state.FftCenterHz, state.FftSpanHz,
                state.FrequencyHz, state.ChannelBandwidthKhz, state.Region);
            Spectrum.SubmitFrame(_lastSnapshot);
        };
        _viewModel.AudioSpectrumSampled += Equalizer.PushLevels;

        // Clique no scope sintoniza a fração correspondente do span exibido.
        Spectrum.TapFraction += fraction =>
        {
            if (_lastSnapshot is not { SpanHz: > 0 } s) return;
            // Turns the click fraction into Hz across the displayed span. With a center of 100
            // MHz, a span of 2.4 MHz and a fraction of 0.25, the target is 98.8 + 0.6 = 99.4 MHz.
            // The guard above ignores clicks made before any frame has arrived, or when the span
            // is zero.
            Radio.Engine.TuneToHz(s.CenterHz - s.SpanHz / 2 + (long)(fraction * s.SpanHz));
        };
        Spectrum.PanRequested += _viewModel.PanView;

        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(MainViewModel.FftBrightness) or nameof(MainViewModel.FftContrast))
            _viewModel.SaveDisplaySettings();
    }

    /// <summary>
    /// Keeps the log box scrolled to its newest line after every text change.
    /// </summary>
    private void Log_TextChanged(object sender, TextChangedEventArgs e) => ((TextBox)sender).ScrollToEnd();
}
