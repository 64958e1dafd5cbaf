/*
 * Drives the launcher window's progress display and status messages. Callers set target widths for
 * two bars, switch either bar to a segmented or two-colour split rendering, tint the bars, and
 * post status text. The width setters store a clamped target and write the bar directly only while
 * masterTimer is null; SmoothTo gives the per-step easing toward a target. Segment rectangles and
 * tiled brushes are built once on first use and then reused, and UpdateSegments and UpdateRope
 * redraw them from a 0–1 fraction. Tint and status calls run on the UI dispatcher, and coloured
 * messages are sorted by RGB into flags for the hint bubble.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LandeRia;

public partial class MainWindow : Window
{
    private DispatcherTimer? hintHideTimer;
    private Storyboard? hintBobSb;
    private bool dlStatsVisible;
    private Storyboard? dlBobSb;
    private bool gameMenuOpen;
    private DateTime progressStart;
    private const double ProgressCycleSeconds = 180;
    private UpdateManager? updateManager;
    private bool realDownloadActive;
    private bool downloadMode;
    private bool progressDemo;
    private double lastBandwidthMbps;
    private long totalDownloadedBytes;
    private double newsScrollPos1, newsScrollPos2, redScrollPos, slider3Pos, slide3Pos, slide4Pos;
    private string[]? newsLines1;
    private string[]? news1IdTexts;
    private int newsChunkStartId;
    private int newsChunkStart1;
    private int newsAnimPhase1;
    private double newsAnimProgress1;
    private const int NewsMaxIdsPerPage = 4;
    private int newsCinemaPhase;
    private int newsCinemaCurrentId;
    private double newsCinemaProgress;
    private const double CinemaFadeSteps = 30;
    private const double CinemaHoldAllSteps = 100;
    private const double CinemaGapSteps = 15;
    private TextBlock[]? newsCinemaBlocks;
    private string[]? newsLines2;
    private int newsChunkStart2;
    private int newsAnimPhase2;
    private double newsAnimProgress2;
    private PerformanceCounter? cpuCounter;
    private PerformanceCounter? diskReadCounter;
    private PerformanceCounter? diskWriteCounter;
    private PerformanceCounter? diskBusyCounter;
    private DispatcherTimer? sysInfoTimer;
    private DispatcherTimer? masterTimer;
    private double noAnimAccum;
    private bool isDragging;
    private Point dragStart;
    private bool pathChangeMode;
    private bool fullClientMode;
    private bool resetMode;
    private ChatWindow? chatWindow;
    private bool configLoaded;
    private double News2BgOpacity;
    private double Slider2BgOpacity;
    private double Slider2X;
    private double Slider3X;
    private const double ImageBoxSpeedBoost = 1.6;
    private bool ImageBoxShuffle;
    private bool FeaturesLayoutRandom;
    private bool FeaturesViewModeLocked;
    private bool ImageBoxVariantRandom;
    private double imageBoxSlideOffset;
    private bool FeaturesAutoScroll;
    private bool featuresAutoScrollOn;
    private bool featuresScrollHooked;
    private Point? featDragStart;
    private double featDragOffset;
    private double featDragOffsetY;
    private bool featDragged;
    private HttpClient? imageBoxHttpClient;
    private DispatcherTimer? chatRefreshTimer;
    private int lastChatMessageId;
    /// <summary>
    /// Volatile, so a write made on one thread is seen by reads on other threads without a lock.
    /// </summary>
    private volatile bool _gameStandby;
    private int lastChatRenderHash;
    private double chatSlideOffset;
    private HttpClient? chatHttpClient;
    private DispatcherTimer? sliderRefreshTimer;
    private bool sliderAnimRunning;
    private double slider1Offset;
    private double slider1TextWidth;
    private HttpClient? sliderHttpClient;
    private string[]? slider1Texts;
    private int slider1TextIndex;
    private DispatcherTimer? slider1SwitchTimer;
    private string[]? slider4Texts;
    private int slider4TextIndex;
    private bool slider4AnimRunning;
    private int slider4AnimPhase;
    private double slider4AnimProgress;
    private int slider4BlinkCount;
    private Border? _newsPopupOverlay;
    private int CurveVariant;
    private int FeaturesVariant;
    private double _lastTickMs;
    private double _lastDtMs;
    private bool heroFxOn;
    private double heroT;

    /// <summary>
    /// Win32 call that fills a MEMORYSTATUSEX with memory figures; as the Win32 function requires,
    /// the struct's length field must be set before the call.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

    //  Progress bars
    private const double BarMaxW = 250;
    /// <summary>
    /// Requested widths, already clamped to BarMaxW, kept so that a later step can ease the visible
    /// bars toward them.
    /// </summary>
    private double _bar1Target, _bar2Target;

    /// <summary>
    /// Keeps the bar from growing past BarMaxW, e.g. a request of 300 is stored as 250; values
    /// below zero are passed through unchanged.
    /// </summary>
    public void SetProgressBar1Width(double w)
    {
        _bar1Target = Math.Min(w, BarMaxW);
        if (masterTimer == null) ProgressBar1.Width = _bar1Target;   // animated from masterTimer
    }
    public void SetProgressBar2Width(double w)
    {
        _bar2Target = Math.Min(w, BarMaxW);
        if (masterTimer == null) ProgressBar2.Width = _bar2Target;
    }
    /// <summary>
    /// Moves 18% of the remaining distance each call, e.g. from 0 toward 100 it gives 18, then
    /// 32.76, then about 44.9. Once within half a pixel it snaps to the target, so the easing ends
    /// on the exact value instead of creeping toward it forever.
    /// </summary>
    private static double SmoothTo(double cur, double target)
    {
        double nx = cur + (target - cur) * 0.18;
        if (Math.Abs(nx - target) < 0.5) nx = target;
        return nx;
    }

    /// <summary>
    /// Runs through the dispatcher so that a background download or extract thread can call it.
    /// Null hides both tints, and a colour is shown at alpha 150 of 255, so the bar beneath still
    /// shows through.
    /// </summary>
    public void SetProgressTint(Color? color)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            ExtractTint1.Visibility = ExtractTint2.Visibility = color.HasValue ? Visibility.Visible : Visibility.Collapsed;
            if (color.HasValue)
            {
                var c = color.Value;
                var brush = new SolidColorBrush(Color.FromArgb(150, c.R, c.G, c.B));
                // One brush instance is shared by both tints, so the two bars always show the same
                // shade.
                ExtractTint1.Fill = brush; ExtractTint2.Fill = brush;
            }
        });
    }

    public void SetProgressPercentText(string t) => ProgressPercentLabel.Text = t;

    public void SetDownloadSpeedText(string t) => DownloadSpeedLabel.Text = t;

    // ----- Segmented bar + rope split bar
    private const int SegCount = 25;
    /// <summary>
    /// Null until EnsureSegments first runs; after that, the same SegCount rectangles are reused
    /// for every later update.
    /// </summary>
    private Rectangle[]? segRects;
    private bool segmentedMode, ropeMode;
    /// <summary>
    /// Advances by 0.06 on each UpdateRope call, so the wobble completes one sine cycle in about
    /// 105 calls.
    /// </summary>
    private double ropePhase;
    // Brushes memoized — these getters are hit per segment ×25/tick.
    private static Brush? _segOn, _segOff, _segDark, _ropeLeft, _ropeRight;
    private static Brush SegOn => _segOn ??= new LinearGradientBrush(Color.FromRgb(0x4A, 0xD9, 0x7A), Color.FromRgb(0x16, 0xA3, 0x4A), 90);
    private static Brush SegOff => _segOff ??= new DrawingBrush                  // diagonal pattern
    {
        TileMode = TileMode.Tile, Viewbox = new Rect(0, 0, 8, 8), Viewport = new Rect(0, 0, 8, 8), ViewboxUnits = BrushMappingMode.Absolute, ViewportUnits = BrushMappingMode.Absolute,
        Drawing = new DrawingGroup { Children =
        { new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x30, 0x14, 0x02)), null, new RectangleGeometry(new Rect(0, 0, 8, 8))),
          new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xF5, 0x9E, 0x0B)), null, Geometry.Parse("M-2,10 L6,-2 L10,-2 L2,10 Z M6,10 L14,-2 L18,-2 L10,10 Z")) } }
    };
    private static Brush SegDark => _segDark ??= new SolidColorBrush(Color.FromRgb(0x1A, 0x0E, 0x04));
    // Rope split: the left and right segments tile back-to-back.
    private static Brush RopeLeft => _ropeLeft ??= new DrawingBrush
    {
        TileMode = TileMode.Tile, Viewbox = new Rect(0, 0, 8, 8), Viewport = new Rect(0, 0, 8, 8),
        ViewboxUnits = BrushMappingMode.Absolute, ViewportUnits = BrushMappingMode.Absolute,
        Drawing = new DrawingGroup { Children =
        { new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0x2A, 0x08, 0x08)), null, new RectangleGeometry(new Rect(0, 0, 8, 8))),
          new GeometryDrawing(new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26)), null, Geometry.Parse("M-2,10 L6,-2 L10,-2 L2,10 Z M6,10 L14,-2 L18,-2 L10,10 Z")) } }
    };
    private static Brush RopeRight => _ropeRight ??= new DrawingBrush
    {
        TileMode = TileMode.Tile, Viewbox = new Rect(0, 0, 8, 8), Viewport = new Rect(0, 0, 8, 8),
        ViewboxUnits = BrushMappingMode.Absolute, ViewportUnits = BrushMappingMode.Absolute,
        Drawing = new DrawingGroup { Children =
        { new GeometryDrawing(new LinearGradientBrush(Color.FromRgb(0x7A, 0xB6, 0xFF), Color.FromRgb(0x1D, 0x4E, 0xD8), 90), null, new RectangleGeometry(new Rect(0, 0, 8, 8))),
          new GeometryDrawing(new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)), null, Geometry.Parse("M-2,10 L6,-2 L10,-2 L2,10 Z M6,10 L14,-2 L18,-2 L10,10 Z")),
          new GeometryDrawing(new LinearGradientBrush(Color.FromArgb(160, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90), null, new RectangleGeometry(new Rect(0, 0, 8, 8.0 * 0.45))) } }
    };
    /// <summary>
    /// Builds the segment rectangles once, spacing them evenly across SegCanvas2. With a width of
    /// 250, each slot is 10 wide, and each rectangle is drawn 8.5 wide to leave a 1.5 gap.
    /// </summary>
    private void EnsureSegments()
    {
        if (segRects != null) return;
        const int N = SegCount;
        double w = SegCanvas2.Width / N;
        segRects = new Rectangle[N];
        for (int i = 0; i < N; i++)
        {
            var r = new Rectangle { Width = w - 1.5, Height = SegCanvas2.Height, RadiusX = 1.5, RadiusY = 1.5, Fill = SegOff };
            Canvas.SetLeft(r, i * w); SegCanvas2.Children.Add(r); segRects[i] = r;
        }
    }
    /// <summary>
    /// Returns early when the mode is unchanged, so repeated calls neither rebuild nor toggle
    /// anything.
    /// </summary>
    public void SetSegmentedProgress(bool on)
    {
        if (segmentedMode == on) return;
        segmentedMode = on;
        EnsureSegments();
        SegCanvas2.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar2.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // The extract tint sits over ProgressBar2, which is hidden in this mode, so the tint is
        // hidden with it.
        if (on) ExtractTint2.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Fills the bar in two passes. Below a fraction of 0.5, the first (frac·50) segments turn from
    /// dark to striped; from 0.5 up, that many green segments replace the stripes. For example, 0.3
    /// gives 15 striped segments and 10 dark ones, and 0.8 gives 15 green and 10 striped. The
    /// 0.0001 keeps a product that lands a hair under a whole number from losing a segment.
    /// </summary>
    private void UpdateSegments(double frac)
    {
        EnsureSegments();
        const int N = SegCount;
        for (int i = 0; i < N; i++)
        {
            if (frac < 0.5) segRects![i].Fill = i < (int)(frac * 2 * N + 0.0001) ? SegOff : SegDark;
            else segRects![i].Fill = i < (int)((frac - 0.5) * 2 * N + 0.0001) ? SegOn : SegOff;
        }
    }

    /// <summary>
    /// Sets the brushes on every toggle, since they are static and shared; the rope shapes then
    /// replace ProgressBar1.
    /// </summary>
    public void SetRopeMode(bool on)        // palette: red = left, blue = right
    {
        if (ropeMode == on) return;
        ropeMode = on;
        RopeOrange.Fill = RopeLeft;
        RopeGreen.Fill = RopeRight;
        RopeOrange.Visibility = RopeGreen.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        ProgressBar1.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
        // Hidden for the same reason as ExtractTint2 in SetSegmentedProgress: the bar it covers is
        // collapsed.
        if (on) ExtractTint1.Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// The left part shrinks as the fraction grows, with a ±2 pixel sine wobble at the split. For
    /// example, with frac 0.4 the split sits near 150, so the left part is about 150 wide and the
    /// right part starts there and is about 100 wide. Clamping to 0..250 keeps the wobble from
    /// pushing either width below zero at 0% or 100%.
    /// </summary>
    private void UpdateRope(double frac)
    {
        const double W = BarMaxW;
        ropePhase += 0.06;
        double wob = Math.Sin(ropePhase) * 2.0;
        double split = Math.Max(0, Math.Min(W, W * (1 - frac) + wob));
        RopeOrange.Width = split;
        Canvas.SetLeft(RopeGreen, split);
        RopeGreen.Width = Math.Max(0, W - split);
    }

    /// <summary>
    /// With warning set, the message goes to the status panel with a retry button and returns
    /// before the hint bubble; without it, only the hint bubble is used.
    /// </summary>
    public void ShowUpdateStatus(string message, bool warning = false)
        => Application.Current.Dispatcher.Invoke(() =>
        {
            if (warning)
            {
                UpdateStatusLabel.Text = message;
                UpdateStatusLabel.Foreground = Brushes.White;
                RetryUpdateButton.Visibility = Visibility.Visible;
                UpdateStatusBorder.Visibility = Visibility.Visible;
                return;
            }
            ShowHintBubble(message);
        });

    // ---- Hint chip: status messages; the brush colour picks the chip style.
    public void ShowUpdateStatusColored(string message, Brush color)
        => Application.Current.Dispatcher.Invoke(() =>
        {
            // Red goes to the warn flag, amber to its own flag,
            // pure green (G clearly dominant) is info.
            bool warn = false, amber = false, info = false;
            // Only solid brushes are sorted; any other brush, or a colour that matches no test,
            // leaves all three flags false.
            if (color is SolidColorBrush scb)
            {
                var c = scb.Color;
                // The tests run in order, so warn takes precedence. For example, (220,38,38) is
                // warn. (245,158,11) fails warn because G is not below 130 and is amber.
                // (34,197,94) has G more than 40 above both R and B and is info.
                if (c.R > 150 && c.G < 130) warn = true;
                else if (c.R > 180 && c.G > 140 && c.B < 120) amber = true;
                else if (c.G > c.R + 40 && c.G > c.B + 40) info = true;
            }
            ShowHintBubble(message, warn, false, info, false, amber);
        });
}
