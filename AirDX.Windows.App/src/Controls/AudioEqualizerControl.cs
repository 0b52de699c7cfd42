using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using AirDX.Windows.Core.Dsp;

namespace AirDX.Windows.App.Controls;

/// <summary>
/// Visualizador de barras do <b>espectro de áudio</b>.
/// • Uma barra por banda de <c>AudioSpectrumAnalyzer</c>. Normaliza por uma referência que segue o <b>máximo local</b>.
/// • Decaimento suave a ~30 Hz independente da chegada dos dados + sobe na hora quando mais alto.
/// • Marcação do 1º, centro e último; OnRender direto, fundo flat.
/// </summary>
public sealed class AudioEqualizerControl : FrameworkElement
{
    /// <summary>
    /// Applied every 33 ms tick: after 10 ticks a bar keeps 0.88^10 ≈ 28% of its height.
    /// </summary>
    private const double DecayPerTick = 0.88;
    /// <summary>
    /// Reference closes 60% of the gap to a new peak per tick, e.g. 0.02 → 0.1 peak gives 0.068.
    /// </summary>
    private const float RefAttack = 0.6f;
    /// <summary>
    /// Without a new peak the reference shrinks 1.5% per tick, roughly halving in about 46 ticks
    /// (~1.5 s).
    /// </summary>
    private const float RefDecay = 0.015f;
    /// <summary>
    /// Keeps the reference from reaching zero, so silence cannot blow noise up to full-height bars
    /// or divide by zero.
    /// </summary>
    private const float RefFloor = 0.008f;

    private readonly double[] _freqsHz = AudioSpectrumAnalyzer.BandFrequenciesHz;
    private float[] _target = Array.Empty<float>();
    private float[] _display = Array.Empty<float>();
    private float _refMax = 0.02f;

    // Recursos frozen pré-instanciados.
    private readonly Brush _bg = new SolidColorBrush(Color.FromRgb(10, 14, 19));
    private readonly Pen _borderPen;
    private readonly Pen _gridPen = new(new SolidColorBrush(Color.FromArgb(24, 255, 255, 255)), 1);
    private readonly Brush _labelBrush = new SolidColorBrush(Color.FromRgb(110, 122, 135));
    private static readonly Typeface LabelTypeface = new("Segoe UI");

    // Gradiente baixo→médio→alto.
    private static readonly Color ColLow  = Color.FromRgb(0x3F, 0xD9, 0x7F); // #3FD97F verde (volume baixo).
    private static readonly Color ColMid  = Color.FromRgb(0xE3, 0xB3, 0x41); // #E3B341 amarelo.
    private static readonly Color ColHigh = Color.FromRgb(0xF8, 0x51, 0x49); // #F85149 vermelho (sinal alto).

    private readonly DispatcherTimer _decayTimer;

    public AudioEqualizerControl()
    {
        var n = _freqsHz.Length;
        _target    = new float[n];
        _display   = new float[n];
        _borderPen = new Pen(new SolidColorBrush(Color.FromRgb(38, 48, 57)), 1);

        _bg.Freeze(); _gridPen.Freeze(); _borderPen.Freeze(); _labelBrush.Freeze();

        // Decaimento: ~30 Hz. Reduz cada barra ~12%/tick.
        _decayTimer = new DispatcherTimer(DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromMilliseconds(33)
        };
        _decayTimer.Tick += (_, _) => Tick();
        _decayTimer.Start();

        // Stops the timer on unload; otherwise it keeps ticking and keeps this control alive.
        // Loaded starts it again when the control comes back (e.g. switching tabs).
        Unloaded += (_, _) => _decayTimer.Stop();
        Loaded += (_, _) => _decayTimer.Start();
    }

    /// <summary>Chamado nos eventos de áudio: armazena valores para renderizar no próximo tick, sem invalidar imediatamente.</summary>
    public void PushLevels(float[] levels)
    {
        // Extra or missing bands are ignored; bands not supplied get no new target and decay.
        for (var i = 0; i < _target.Length && i < levels.Length; i++)
            _target[i] = levels[i];
        // Não InvalidateVisual aqui — o timer de decaimento consome os valores.
    }

    private void Tick()
    {
        var changed = false;

        // Sobe na hora e decai a cada tick.
        var localMax = 0f;
        for (var i = 0; i < _display.Length; i++)
        {
            var t = _target[i];                                    // alvo (valor dos dados mais recentes)
            _target[i] = 0f;                                       // consumido: sem dados novos a barra decai
            if (t > localMax) localMax = t;

            var cur = _display[i];
            var next = t > cur ? t : (float)(cur * DecayPerTick);  // sobe na hora; desce por DecayPerTick por tick
            // Redraw is skipped once every bar has settled, so an idle display costs no renders.
            if (Math.Abs(next - cur) > 0.0005f) changed = true;
            _display[i] = next;
        }

        // Sobe rápido, desce suave (referência).
        _refMax = localMax > _refMax
            ? _refMax + (localMax - _refMax) * RefAttack
            : _refMax * (1f - RefDecay);
        // Clamped after both branches so decay can never push it below the floor.
        if (_refMax < RefFloor) _refMax = RefFloor;

        if (changed) InvalidateVisual();
    }

    // ===== Render =====
    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth; var h = ActualHeight;
        if (w <= 0 || h <= 0) return;

        // Fundo flat, borda.
        dc.DrawRectangle(_bg, _borderPen, new Rect(0, 0, w, h));

        var n = _display.Length;
        if (n == 0) return;

        const double LabelH = 14;
        var plotH = h - LabelH - 4;

        // Linhas da grade.
        for (var i = 1; i < 4; i++)
        {
            var y = 2 + plotH * i / 4d;
            dc.DrawLine(_gridPen, new Point(0, y), new Point(w, y));
        }

        // 3 DIP gaps around and between bars; e.g. w=200, n=10 gives (200-33)/10 = 16.7 per bar.
        // The 2 DIP minimum may overflow the width when there are many bands.
        var barW = (w - 3.0 * (n + 1)) / n;
        if (barW < 2) barW = 2;
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

        for (var i = 0; i < n; i++)
        {
            var x = 3.0 + i * (barW + 3.0);
            // Exponent 0.6 lifts quiet bands, e.g. 0.25 of the reference draws at about 0.44 of
            // the height.
            var level = (float)Math.Pow(Math.Clamp(_display[i] / _refMax, 0.0f, 1.0f), 0.6);
            var barH = level * plotH;
            var barY = 2 + plotH - barH;

            // Bars under half a DIP are skipped, avoiding a brush allocation for invisible
            // slivers.
            if (barH > 0.5)
            {
                // Relative mapping stretches the gradient over each bar, so a short bar also shows
                // red at its top.
                var barBrush = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),            // topo da barra = ALTO (máximo, vermelho)
                    EndPoint   = new Point(0, 1),            // base = BAIXO (volume, verde)
                    MappingMode = BrushMappingMode.RelativeToBoundingBox,
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(ColHigh, 0),
                        new GradientStop(ColMid,  0.45),
                        new GradientStop(ColLow,  1),
                    },
                };
                dc.DrawRoundedRectangle(barBrush, null, new Rect(x, barY, barW, barH), 1.5, 1.5);
            }

            // For even n the center label sits on the upper of the two middle bars; with n=1 all
            // three conditions hit the same bar and it is labelled once.
            if (i == 0 || i == n - 1 || i == n / 2)
            {
                var ft = new FormattedText(
                    FormatFreq(_freqsHz[i]),
                    CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    LabelTypeface, 8.5, _labelBrush, pixelsPerDip);
                dc.DrawText(ft, new Point(x + barW / 2d - ft.Width / 2d, h - LabelH + 1));
            }
        }
    }

    /// <summary>
    /// E.g. 1500 → "1.5k", 2000 → "2k", 440 → "440".
    /// </summary>
    private static string FormatFreq(double hz) => hz switch
    {
        >= 1000 => $"{hz / 1000d:0.#}k",
        _ => $"{hz:0}",
    };
}
