/*
 * Renders a live spectrum and a scrolling waterfall, and turns mouse gestures into tune and pan
 * requests. SubmitFrame pushes one row of bin levels into a pixel buffer and updates the smoothed
 * trace and its adaptive scale, then OnRender draws everything from that cached state. The height
 * splits into three areas: the top 40% holds the spectrum, an 18 px frequency scale sits below it,
 * and the waterfall takes the rest. Left-drag moves the tuned marker and raises TapFraction on
 * release. Right-drag raises PanRequested with a signed Hz offset.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AirDX.Windows.App.ViewModels;
using AirDX.Windows.Core.Model;
using AirDX.Windows.Core.Platform;

namespace AirDX.Windows.App.Controls;

public sealed class SpectrumWaterfallControl : FrameworkElement
{
    static SpectrumWaterfallControl()
    {
        // Clipping is on by default, so the full-height band shade and marker lines cannot paint
        // outside the control.
        ClipToBoundsProperty.OverrideMetadata(typeof(SpectrumWaterfallControl), new FrameworkPropertyMetadata(true));
    }
    /// <summary>
    /// Latest frame from SubmitFrame. A left-drag replaces it with a copy whose TunedHz follows the
    /// pointer, and the next SubmitFrame overwrites that copy.
    /// </summary>
    private SpectrumRenderSnapshot? _snapshot;
    /// <summary>
    /// True from left-button down until release, lost capture, or a detected vertical scroll.
    /// </summary>
    private bool _isTracking;
    private Point _downPoint;
    /// <summary>
    /// Set once the gesture is judged vertical, so no tap is raised for it.
    /// </summary>
    private bool _verticalScroll;
    /// <summary>
    /// Vertical travel in DIPs that must be exceeded, and must also exceed horizontal travel,
    /// before a left-drag counts as a scroll.
    /// </summary>
    private const double TouchSlop = 8;

    // Cached back-buffer and WriteableBitmap of the waterfall.
    private WriteableBitmap? _waterfallBmp;
    /// <summary>
    /// Row-major, width × _wfRows, packed as 0xAARRGGBB ints, which matches the Bgra32 byte order
    /// on little-endian memory.
    /// </summary>
    private int[] _waterfallPixels = [];
    private int _wfRows;

    // Smoothing: 5-point moving average + smoothing between frames (alpha=0.35).
    private float[] _smooth = [];
    /// <summary>
    /// The smoothed frame's centre and span. If either changes, the smoothing history is discarded.
    /// </summary>
    private long _smoothCenterHz;
    private long _smoothSpanHz;
    private const float SmoothAlpha = 0.35f;
    private const int SmoothWindow = 2;

    // Adaptive references for scaling the spectrum (0.5 attack / 0.02 decay).
    private float _refMax = 255;
    private float _refMin;
    /// <summary>
    /// False after a reset, so the next UpdateScaleRefs snaps both references to the current min
    /// and max instead of easing toward them.
    /// </summary>
    private bool _refInit;
    private const float RefAttack = 0.5f;
    private const float RefDecay = 0.02f;
    /// <summary>
    /// Smallest allowed gap between _refMin and _refMax, so a flat noise floor is not stretched to
    /// full height.
    /// </summary>
    private const float RefMinSpan = 30f;
    /// <summary>
    /// The loudest value reaches only 92% of the drawable height, which leaves space above the
    /// peak.
    /// </summary>
    private const double HeadRoom = 0.92;

    // Layout cache.
    private double _widthPx, _heightPx, _specBotPx;
    /// <summary>
    /// The centre, span and width used to build _freqLabels. The labels are rebuilt only when one
    /// of these changes.
    /// </summary>
    private long _labelCenterHz;
    private long _labelSpanHz;
    private double _labelWidth;

    // Pens / brushes (frozen in the constructor).
    private readonly Pen _linePen;
    private Brush _fillBrush = BuildAmplitudeBrush(0, 1);
    private readonly Brush _bgBrush;
    private readonly Brush _bandFillBrush;
    private readonly Pen _bandEdgePen;
    private readonly Pen _markerPen;
    private readonly Pen _markerGlowPen;
    private readonly Pen _gridPen;
    private readonly Pen _channelTickPen;
    private readonly Pen _baselinePen;
    private readonly Brush _labelBrush;
    private readonly Brush _scaleBgBrush;
    private static readonly Typeface LabelTypeface = new("Segoe UI");
    private const double ScaleHeight = 18;
    private readonly List<(double x, FormattedText text)> _freqLabels = [];

    /// <summary>
    /// Raised on left-button release with the pointer X as a fraction of the width, clamped to
    /// 0..1.
    /// </summary>
    public event Action<double>? TapFraction;
    /// <summary>
    /// Raised during a right-drag with a frequency offset in Hz. It is negative when dragging
    /// right.
    /// </summary>
    public event Action<long>? PanRequested;

    private bool _isPanning;
    private double _panLastX;

    /// <summary>
    /// Every pen and brush is frozen after creation, which makes it immutable and lets WPF render
    /// it without change tracking.
    /// </summary>
    public SpectrumWaterfallControl()
    {
        var lineColor = Color.FromRgb(74, 158, 255);
        _linePen = new Pen(
            new SolidColorBrush(Color.FromArgb(136, 255, 255, 255)), 1.1)
        { LineJoin = PenLineJoin.Round };
        _bgBrush = new SolidColorBrush(Color.FromRgb(8, 12, 17));
        _scaleBgBrush = new SolidColorBrush(Color.FromRgb(12, 17, 23));
        _bandFillBrush = new SolidColorBrush(Color.FromArgb(36, lineColor.R, lineColor.G, lineColor.B));
        _bandEdgePen = new Pen(new SolidColorBrush(Color.FromArgb(153, lineColor.R, lineColor.G, lineColor.B)), 1);
        _markerPen = new Pen(new SolidColorBrush(Color.FromArgb(238, 255, 255, 255)), 1);
        _markerGlowPen = new Pen(new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), 4);
        _gridPen = new Pen(new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), 1);
        _channelTickPen = new Pen(new SolidColorBrush(Color.FromArgb(64, 139, 152, 165)), 1);
        _baselinePen = new Pen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 1);
        _labelBrush = new SolidColorBrush(Color.FromRgb(139, 152, 165));
        _linePen.Freeze(); _bgBrush.Freeze(); _scaleBgBrush.Freeze(); _bandFillBrush.Freeze();
        _bandEdgePen.Freeze(); _markerPen.Freeze(); _markerGlowPen.Freeze(); _gridPen.Freeze();
        _channelTickPen.Freeze(); _baselinePen.Freeze(); _labelBrush.Freeze();
    }

    // Gradient fill of the amplitude along Y.
    private static Brush BuildAmplitudeBrush(double top, double bottom)
    {
        // Absolute mapping fixes the gradient to Y pixel positions instead of the shape's bounds,
        // so a colour always marks the same amplitude height whatever the trace shape.
        var brush = new LinearGradientBrush { MappingMode = BrushMappingMode.Absolute, StartPoint = new Point(0, top), EndPoint = new Point(0, bottom) };
        brush.GradientStops = [
            new GradientStop(Color.FromArgb(230, 255, 40, 0), 0.0),
            new GradientStop(Color.FromArgb(226, 255, 130, 0), 0.16),
            new GradientStop(Color.FromArgb(220, 255, 240, 0), 0.36),
            new GradientStop(Color.FromArgb(210, 0, 190, 110), 0.58),
            new GradientStop(Color.FromArgb(190, 0, 0, 170), 0.8),
            new GradientStop(Color.FromArgb(154, 0, 0, 40), 1.0)];
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Recomputes the layout and reallocates the waterfall buffers, which clears the waterfall
    /// history. For example, h = 500 gives specBot = 200 and 500 − 200 − 18 = 282 waterfall rows.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo info)
    {
        base.OnRenderSizeChanged(info);
        _widthPx = ActualWidth; _heightPx = ActualHeight;
        _specBotPx = Math.Floor(_heightPx * 0.40);
        int rows = Math.Max((int)(_heightPx - _specBotPx - ScaleHeight), 1);
        int px = Math.Max((int)_widthPx, 1);
        // One bitmap pixel per horizontal DIP column, created at 96 DPI. OnRender stretches it
        // into the waterfall rectangle.
        _waterfallBmp = new WriteableBitmap(px, rows, 96, 96, PixelFormats.Bgra32, null);
        _waterfallPixels = new int[px * rows];
        _wfRows = rows;
        // Zeroing the cached label width forces EnsureFreqLabels to rebuild the labels for the new
        // width.
        _labelWidth = 0;
        // Gradient ends match the 5%..97% trace band that OnRender uses.
        _fillBrush = BuildAmplitudeBrush(_specBotPx * 0.05, _specBotPx * 0.97);
        InvalidateVisual();
    }

    /// <summary>
    /// Called once per incoming frame. It advances the waterfall by one row and updates the
    /// smoothing state. Before the first size change, no buffers exist, so it only stores the
    /// snapshot and requests a redraw.
    /// </summary>
    public void SubmitFrame(SpectrumRenderSnapshot snapshot)
    {
        _snapshot = snapshot;
        int w = (int)_widthPx;
        if (w <= 0 || _waterfallBmp is null || _waterfallPixels.Length == 0)
        {
            InvalidateVisual();
            return;
        }

        // Scroll down one row; the newest row goes on top.
        var px = _waterfallPixels;
        int rows = _wfRows;
        // Array.Copy handles the overlapping ranges, moving rows 0..rows−2 down one row. With a
        // single row it copies nothing.
        Array.Copy(px, 0, px, w, w * (rows - 1));

        // Map spectrum bins → waterfall row (palette).
        var bins = snapshot.Bins;
        int count = bins.Length;
        if (count > 0)
        {
            for (int x = 0; x < w; x++)
            {
                // Nearest-bin resampling. With 1024 bins and w = 800, column 799 reads bin 799 ×
                // 1024 / 800 = 1022, so the index stays below count.
                int srcIdx = x * count / w;
                // Each bin is a 0..255 level for the palette.
                px[x] = Heat(bins[srcIdx]);
            }
        }
        // The stride is w × 4 bytes because each pixel is one 4-byte int.
        _waterfallBmp.WritePixels(new Int32Rect(0, 0, w, rows), px, w * 4, 0);

        UpdateSmoothed(snapshot);
        InvalidateVisual();
    }

    // 5-point box blur + per-frame smoothing.
    private void UpdateSmoothed(SpectrumRenderSnapshot s)
    {
        // Produces the displayed trace in _smooth. Each bin averages up to five neighbours, then
        // moves 35% of the way toward that average per frame.
        var bins = s.Bins;
        int n = bins.Length;
        if (n == 0) return;
        // A change of bin count, centre or span seeds _smooth with the raw bins and returns before
        // UpdateScaleRefs, so the scale references adjust on the following frame.
        if (_smooth.Length != n || s.CenterHz != _smoothCenterHz || s.SpanHz != _smoothSpanHz)
        {
            _smooth = new float[n];
            for (int i = 0; i < n; i++) _smooth[i] = bins[i];
            _smoothCenterHz = s.CenterHz;
            _smoothSpanHz = s.SpanHz;
            _refInit = false;
            return;
        }
        for (int i = 0; i < n; i++)
        {
            // At the edges the window shrinks. Bin 0 averages only bins 0..2.
            int s0 = Math.Max(0, i - SmoothWindow);
            int e = Math.Min(n - 1, i + SmoothWindow);
            float sum = 0;
            for (int j = s0; j <= e; j++) sum += bins[j];
            float avg = sum / (e - s0 + 1);
            // Exponential easing: a smoothed value of 60 with an average of 100 becomes 60 + 40 ×
            // 0.35 = 74.
            _smooth[i] += (avg - _smooth[i]) * SmoothAlpha;
        }
        UpdateScaleRefs();
    }

    private void UpdateScaleRefs()
    {
        // Tracks the trace's min and max, rising fast and falling slowly, so the vertical scale
        // follows loud signals quickly but does not jump down when they fade.
        float inMax = float.MinValue, inMin = float.MaxValue;
        foreach (float v in _smooth) { if (v < inMin) inMin = v; if (v > inMax) inMax = v; }
        if (!_refInit) { _refMin = inMin; _refMax = inMax; _refInit = true; }
        else
        {
            // Rising uses 0.5 and falling uses 0.02. With _refMax = 200, an input max of 250 gives
            // 225, while an input max of 100 gives 198.
            _refMax += (inMax - _refMax) * (inMax > _refMax ? RefAttack : RefDecay);
            _refMin += (inMin - _refMin) * (inMin < _refMin ? RefAttack : RefDecay);
        }
        // For example, _refMin = 10 and _refMax = 25 become 10 and 40.
        if (_refMax - _refMin < RefMinSpan) _refMax = _refMin + RefMinSpan;
    }

    /// <summary>
    /// Draw order matters. The background, grid, trace, scale and waterfall come first, and the
    /// band shade and marker are drawn last so they overlay both the spectrum and the waterfall.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        var w = _widthPx; var h = _heightPx; var specBot = _specBotPx;
        if (w <= 0 || h <= 0) return;
        var wfTop = specBot + ScaleHeight;

        // Background.
        dc.DrawRectangle(_bgBrush, null, new Rect(0, 0, w, specBot));

        var snap = _snapshot;

        // Grid lines.
        for (int i = 1; i < 4; i++)
        {
            // The +0.5 centres each 1 px line on a pixel row, so it renders crisp instead of
            // blurred across two rows.
            double gy = Math.Floor(specBot * i / 4) + 0.5;
            dc.DrawLine(_gridPen, new Point(0, gy), new Point(w, gy));
        }

        // Amplitude line + fill (top 5%..97% fill, 1.1px wide).
        if (snap is not null && _smooth.Length > 0)
        {
            var s = _smooth;
            int n = s.Length;
            double top = specBot * 0.05;
            double bot = specBot * 0.97;
            double yRange = bot - top;
            int cols = (int)w;

            var pg = new StreamGeometry();
            var fg = new StreamGeometry();
            using (var pgc = pg.Open())
            using (var fgc = fg.Open())
            {
                bool first = true; double lastX = 0;
                // The floor of 1 avoids a divide by zero. RefMinSpan already keeps the gap at 30
                // or more once the references are initialised.
                float range = Math.Max(_refMax - _refMin, 1);
                for (int px = 0; px < cols; px++)
                {
                    int srcIdx = px * n / cols;
                    // With specBot = 200 (top 10, bottom 194), refMin = 20, refMax = 120 and a
                    // value of 70: norm = 0.5 × 0.92 = 0.46, and y = 194 − 0.46 × 184 ≈ 109.4.
                    double norm = Math.Clamp((s[srcIdx] - _refMin) / range, 0, 1) * HeadRoom;
                    double y = bot - norm * yRange;
                    var pt = new Point(px, y);
                    if (first)
                    {
                        pgc.BeginFigure(pt, false, false);
                        // The fill figure starts on the baseline and is closed, so it covers the
                        // area from the trace down to the baseline.
                        fgc.BeginFigure(new Point(px, bot), true, true);
                        fgc.LineTo(pt, true, false);
                        first = false;
                    }
                    else
                    {
                        pgc.LineTo(pt, true, false); fgc.LineTo(pt, true, false);
                    }
                    lastX = px;
                }
                // Drops the fill back to the baseline at the last column, so closing the figure
                // runs along the baseline.
                if (!first) fgc.LineTo(new Point(lastX, bot), true, false);
            }
            pg.Freeze(); fg.Freeze();
            dc.DrawGeometry(_fillBrush, null, fg);
            dc.DrawGeometry(null, _linePen, pg);
            dc.DrawLine(_baselinePen, new Point(0, bot), new Point(w, bot));
        }

        // Freq scale area.
        dc.DrawRectangle(_scaleBgBrush, null, new Rect(0, specBot, w, ScaleHeight));

        // Channel ticks (only when zoomed in — grid cells at least 5 px wide;
        // otherwise the scale is a solid carpet)
        if (snap is not null && snap.SpanHz > 0)
        {
            // The ticks are drawn before the labels, so the labels paint over them.
            DrawChannelTicks(dc, snap, w, specBot);

            // Freq labels.
            EnsureFreqLabels(snap, w);
            foreach (var (x, txt) in _freqLabels)
            {
                dc.DrawLine(_gridPen, new Point(x, specBot), new Point(x, specBot + 4));
                dc.DrawText(txt, new Point(x - txt.Width / 2, specBot + 3));
            }
        }

        // Waterfall.
        if (_waterfallBmp is not null)
            dc.DrawImage(_waterfallBmp, new Rect(0, wfTop, w, h - wfTop));

        // Bandwidth shade + carrier marker.
        if (snap is not null && snap.SpanHz > 0)
        {
            // The tuned frequency's position within the visible span, from 0 at the left edge to 1
            // at the right. The marker is skipped when the frequency lies outside the span.
            double tunedNorm = (double)(snap.TunedHz - (snap.CenterHz - snap.SpanHz / 2)) / snap.SpanHz;
            if (tunedNorm >= 0 && tunedNorm <= 1)
            {
                double cx = Math.Round(tunedNorm * w) + 0.5;
                // The bandwidth as a fraction of the span; it is multiplied by w below.
                // ChannelBwKhz is in kHz, hence the 1000. For example, 200 with a span of 2 MHz
                // gives 0.1, and at w = 800 the half-width is 40 px.
                double bwFraction = snap.ChannelBwKhz > 0 ? snap.ChannelBwKhz * 1000.0 / snap.SpanHz : 0;
                if (bwFraction > 0)
                {
                    // The minimum half-width of 2 px keeps a very narrow channel visible.
                    double bwPxHalf = Math.Max(bwFraction * w / 2, 2);
                    double x0 = cx - bwPxHalf, x1 = cx + bwPxHalf;
                    dc.DrawRectangle(_bandFillBrush, null, new Rect(x0, 0, x1 - x0, h));
                    dc.DrawLine(_bandEdgePen, new Point(x0, 0), new Point(x0, h));
                    dc.DrawLine(_bandEdgePen, new Point(x1, 0), new Point(x1, h));
                }
                dc.DrawLine(_markerGlowPen, new Point(cx, 0), new Point(cx, h));
                dc.DrawLine(_markerPen, new Point(cx, 0), new Point(cx, h));
            }
        }
    }

    // Channel grid tick marks on the frequency scale.
    private void DrawChannelTicks(DrawingContext dc, SpectrumRenderSnapshot snap, double w, double specBot)
    {
        // Only when one grid spacing spans at least 5 px.
        if (FmChannelGrid.SpacingHz(snap.Region) / (double)snap.SpanHz * w < 5) return;
        // For example, a spacing of 100,000 Hz over a 2 MHz span at w = 800 gives 40 px, so ticks
        // are drawn. Each tick is a 5 px stroke at the bottom of the scale strip.
        long low = snap.CenterHz - snap.SpanHz / 2;
        long high = low + snap.SpanHz;
        foreach (long f in FmChannelGrid.ChannelsInRange(low, high, snap.Region))
        {
            double x = Math.Round((double)(f - low) / snap.SpanHz * w) + 0.5;
            dc.DrawLine(_channelTickPen, new Point(x, specBot + ScaleHeight - 5), new Point(x, specBot + ScaleHeight));
        }
    }

    /// <summary>
    /// Builds nine labels at every eighth of the span and caches them until the centre, span or
    /// width changes.
    /// </summary>
    private void EnsureFreqLabels(SpectrumRenderSnapshot snap, double w)
    {
        if (snap.CenterHz == _labelCenterHz && snap.SpanHz == _labelSpanHz && Math.Abs(w - _labelWidth) < 0.5)
            return;
        _labelCenterHz = snap.CenterHz;
        _labelSpanHz = snap.SpanHz;
        _labelWidth = w;
        _freqLabels.Clear();
        var dpi = VisualTreeHelper.GetDpi(this);
        long low = snap.CenterHz - snap.SpanHz / 2;
        for (int i = 0; i <= 8; i++)
        {
            double frac = i / 8.0;
            long f = low + (long)(frac * snap.SpanHz);
            double x = frac * w;
            // Each end label is pulled 18 px inward, so its centred text is not clipped at the
            // control's edge.
            if (i == 0) x += ScaleHeight;
            if (i == 8) x -= ScaleHeight;
            // One decimal place when the span is 4 MHz or more, two otherwise. With centre 98 MHz
            // and span 2 MHz, label 4 reads "98.00".
            var txt = new FormattedText(
                snap.SpanHz >= 4_000_000 ? (f / 1e6).ToString("F1", System.Globalization.CultureInfo.InvariantCulture) : (f / 1e6).ToString("F2", System.Globalization.CultureInfo.InvariantCulture),
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, LabelTypeface, 9.5, _labelBrush, dpi.PixelsPerDip);
            _freqLabels.Add((x, txt));
        }
    }

    /// <summary>
    /// Capturing the mouse keeps move and release events arriving even when the pointer leaves the
    /// control during the drag.
    /// </summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _downPoint = e.GetPosition(this);
        _verticalScroll = false;
        _isTracking = true;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        // A right-drag pan takes priority over left-button tracking.
        if (_isPanning) { HandlePan(e); return; }
        if (!_isTracking) return;
        var p = e.GetPosition(this);
        var dx = Math.Abs(p.X - _downPoint.X);
        var dy = Math.Abs(p.Y - _downPoint.Y);
        // Vertical travel beyond the slop that dominates horizontal travel ends tracking and
        // releases capture. The later button-up then returns early, so no tap is raised.
        if (!_verticalScroll && dy > TouchSlop && dy > dx)
        {
            _verticalScroll = true;
            _isTracking = false;
            ReleaseMouseCapture();
            return;
        }
        if (!_verticalScroll && _snapshot is not null)
        {
            // The pointer position maps linearly from the span's low edge. At x = 0.25 with a span
            // of 2 MHz centred on 98 MHz, TunedHz becomes 97.5 MHz.
            double x = Math.Clamp(p.X / Math.Max(_widthPx, 1), 0, 1);
            // Live-update the tuned marker only; the tune is committed on MouseUp.
            _snapshot = _snapshot with { TunedHz = _snapshot.CenterHz - _snapshot.SpanHz / 2 + (long)(x * _snapshot.SpanHz) };
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Commits a left-button gesture that was not turned into a scroll, reporting only the
    /// horizontal fraction. Converting that fraction into a frequency is left to the handler.
    /// </summary>
    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!_isTracking) return;
        _isTracking = false;
        ReleaseMouseCapture();
        if (!_verticalScroll)
        {
            var p = e.GetPosition(this);
            double x = Math.Clamp(p.X / Math.Max(_widthPx, 1), 0, 1);
            TapFraction?.Invoke(x);
        }
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Panning needs a frame with a positive span, because the pixel-to-Hz conversion divides by
    /// the width and multiplies by the span.
    /// </summary>
    protected override void OnMouseRightButtonDown(MouseButtonEventArgs e)
    {
        if (_snapshot is null || _snapshot.SpanHz <= 0) return;
        _isPanning = true;
        _panLastX = e.GetPosition(this).X;
        CaptureMouse();
        Cursor = Cursors.ScrollWE;
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(MouseButtonEventArgs e)
    {
        if (!_isPanning) return;
        _isPanning = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Cross;
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        // Captura perdida (ex.: janela desativada): o botão solto não chega, então o gesto acaba aqui.
        _isPanning = false;
        _isTracking = false;
        Cursor = Cursors.Cross;
    }

    /// <summary>
    /// Converts horizontal drag distance into a frequency offset proportional to the span.
    /// </summary>
    private void HandlePan(MouseEventArgs e)
    {
        var snap = _snapshot;
        if (snap is null || snap.SpanHz <= 0 || _widthPx <= 0) return;
        double x = e.GetPosition(this).X;
        double deltaPx = x - _panLastX;
        // _panLastX advances only after a move of at least 2 px, so small moves build up until
        // they cross that threshold.
        if (Math.Abs(deltaPx) < 2) return;
        _panLastX = x;
        // The sign is inverted so the content follows the drag. Dragging right by 80 px at w = 800
        // over 2 MHz gives −200,000 Hz.
        long deltaHz = (long)(-deltaPx / _widthPx * snap.SpanHz);
        if (deltaHz != 0) PanRequested?.Invoke(deltaHz);
    }

    /// <summary>
    /// Maps a 0..255 level to an opaque colour across four equal segments: dark blue brightening,
    /// then to green, then to yellow, then to red. For example, 0 gives (0, 0, 40) and 255 gives
    /// (255, 40, 0).
    /// </summary>
    private static int Heat(int v)
    {
        float f = v / 255f;
        int r, g, b;
        if (f < 0.25f)
        {
            float t = f / 0.25f;
            r = 0; g = 0; b = (int)(40 + 120 * t);
        }
        else if (f < 0.5f)
        {
            float t = (f - 0.25f) / 0.25f;
            r = 0; g = (int)(180 * t); b = (int)(160 - 60 * t);
        }
        else if (f < 0.75f)
        {
            float t = (f - 0.5f) / 0.25f;
            r = (int)(255 * t); g = (int)(180 + 60 * t); b = (int)(100 - 100 * t);
        }
        else
        {
            float t = (f - 0.75f) / 0.25f;
            r = 255; g = (int)(240 - 200 * t); b = 0;
        }
        r = Math.Clamp(r, 0, 255);
        g = Math.Clamp(g, 0, 255);
        b = Math.Clamp(b, 0, 255);
        // The unchecked cast sets full alpha in the top byte, and red, green and blue fill the
        // lower three bytes.
        return unchecked((int)0xFF000000) | (r << 16) | (g << 8) | b;
    }
}
