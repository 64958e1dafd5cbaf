/*
 * Provides the main window's UI-thread helpers for two floating cards: a coloured hint bubble and
 * a download-stats card, each with an optional pop-in animation. Public methods that may be called
 * from worker threads first re-enter the UI thread through the Dispatcher. The shared
 * animationsEnabled flag is flipped by the toggle, saved with the settings, and checked each time
 * a card becomes visible. The same file holds the bandwidth-to-bars mapping, the update retry path
 * and the default layout and feed values. Construction makes sure native DLLs and the data
 * directory exist, scales the window to the work area, then loads settings and remote config.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Net.Http;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media.Animation;
using System.Linq;
using System.Collections.Generic;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        public void ShowHintBubble(string text, bool error = false, bool blue = false, bool green = false, bool violet = false, bool yellow = false, bool darkGreen = false, double? targetX = null, double? targetY = null, bool warnStripe = false, bool blackText = false, bool centerBox = false, double boxWidth = 0, double boxHeight = 0)
        {
            // Re-runs the whole call on the UI thread with the same arguments, because the
            // bubble's elements may only be touched there.
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => ShowHintBubble(text, error, blue, green, violet, yellow, darkGreen, targetX, targetY, warnStripe, blackText, centerBox, boxWidth, boxHeight)); return; }
            // The first true flag picks the colour, in the order error, blue, green, violet,
            // yellow, darkGreen, with a fallback when none is set. For example, error: true with
            // blue: true uses the error colours. The same order holds for d and borderCol below,
            // so c (gradient start), d (gradient end and arrow) and borderCol always come from one
            // palette.
            var c = error ? Color.FromRgb(0xDC, 0x26, 0x26) : (blue ? Color.FromRgb(0x25, 0x63, 0xEB) : (green ? Color.FromRgb(0x16, 0xA3, 0x4A) : (violet ? Color.FromRgb(0x93, 0x33, 0xEA) : (yellow ? Color.FromRgb(0xCA, 0x8A, 0x04) : (darkGreen ? Color.FromRgb(0x16, 0x65, 0x34) : Color.FromRgb(0xB4, 0x53, 0x09))))));
            var d = error ? Color.FromRgb(0x99, 0x1B, 0x1B) : (blue ? Color.FromRgb(0x1E, 0x40, 0xAF) : (green ? Color.FromRgb(0x16, 0x65, 0x34) : (violet ? Color.FromRgb(0x6B, 0x21, 0xA8) : (yellow ? Color.FromRgb(0x85, 0x4D, 0x0E) : (darkGreen ? Color.FromRgb(0x05, 0x2E, 0x16) : Color.FromRgb(0x9A, 0x34, 0x12))))));
            var borderCol = error ? Color.FromRgb(0xEF, 0x44, 0x44) : (blue ? Color.FromRgb(0x3B, 0x82, 0xF6) : (green ? Color.FromRgb(0x22, 0xC5, 0x5E) : (violet ? Color.FromRgb(0xA8, 0x55, 0xF7) : (yellow ? Color.FromRgb(0xEA, 0xB3, 0x08) : (darkGreen ? Color.FromRgb(0x15, 0x80, 0x3D) : Color.FromRgb(0xF5, 0x9E, 0x0B))))));
            // With targetX, the left edge goes 125 units left of it, so targetX 400 puts the
            // bubble at 275. Without it, the bubble sits at a fixed 300.
            if (targetX.HasValue) Canvas.SetLeft(HintBubble, targetX.Value - 125);
            else Canvas.SetLeft(HintBubble, 300);
            // A targetY places the bubble at that height and moves the arrow to the top edge,
            // flipped 180° about (6, 4.5). Without one, the bubble sits at the fixed 556 and the
            // arrow at 60.
            if (targetY.HasValue)
            {
                Canvas.SetTop(HintBubble, targetY.Value);
                Canvas.SetTop(HintBubbleArrow, -2);
                HintBubbleArrow.RenderTransform = new RotateTransform(180, 6, 4.5);
            }
            else
            {
                Canvas.SetTop(HintBubble, 556);
                Canvas.SetTop(HintBubbleArrow, 60);
                // Clearing the transform matters because the bubble is reused: an earlier call
                // with targetY would otherwise leave the arrow upside down.
                HintBubbleArrow.ClearValue(RenderTransformProperty);
            }
            // centerBox centres the bubble in a boxWidth × boxHeight box at the game menu's place
            // (190, 42) and hides the arrow, since it points at nothing there.
            if (centerBox)
            {
                Canvas.SetLeft(HintBubble, 190 + (boxWidth - HintBubble.Width) / 2);
                Canvas.SetTop(HintBubble, 42 + (boxHeight - HintBubble.Height) / 2);
            }
            HintBubbleArrow.Visibility = centerBox ? Visibility.Collapsed : Visibility.Visible;
            if (warnStripe)
            {
                // Schraffurmuster (rot/gelb) als Kartenhintergrund
                var warnBrush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.08, 0.08) };
                // The gradient vector is only 0.08 of the element long, and Repeat tiles it, so
                // the card fills with many diagonal bands. Placing the stops at 0.49 and 0.5 gives
                // each band a hard edge instead of a blend.
                warnBrush.SpreadMethod = GradientSpreadMethod.Repeat;
                warnBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xDC, 0x26, 0x26), 0.0));
                warnBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xDC, 0x26, 0x26), 0.49));
                warnBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xEA, 0xB3, 0x08), 0.5));
                warnBrush.GradientStops.Add(new GradientStop(Color.FromRgb(0xEA, 0xB3, 0x08), 1.0));
                HintBubbleCard.Background = warnBrush;
                borderCol = Color.FromRgb(0xF9, 0x73, 0x16); // Warn-Orange Rahmen
                d = Color.FromRgb(0x99, 0x1B, 0x1B);         // dunkelroter Pfeil
            }
            else
            {
                // The alphas 0xF2 and 0xF5 keep the card almost opaque while keeping the palette's
                // colour channels, and the gradient runs at 45°.
                var bgBrush = new LinearGradientBrush(Color.FromArgb(0xF2, c.R, c.G, c.B), Color.FromArgb(0xF5, d.R, d.G, d.B), 45);
                HintBubbleCard.Background = bgBrush;
            }
            HintBubbleCard.BorderBrush = new SolidColorBrush(Color.FromArgb(0x90, borderCol.R, borderCol.G, borderCol.B));
            HintBubbleCard.Effect = new System.Windows.Media.Effects.DropShadowEffect { Color = borderCol, BlurRadius = 22, ShadowDepth = 0, Opacity = 0.75 };
            HintBubbleArrow.Fill = new SolidColorBrush(d);
            HintWarnSign.Visibility = warnStripe ? Visibility.Visible : Visibility.Collapsed;
            HintBubbleText.Foreground = blackText ? Brushes.Black : Brushes.White;
            HintBubbleText.Text = text;
            // The pop and bob animations start only when the bubble was hidden. A call while it is
            // showing just swaps colours and text, so rapid messages do not restart the animation.
            if (HintBubble.Visibility != Visibility.Visible)
            {
                HintBubble.Visibility = Visibility.Visible;
                if (!animationsEnabled)
                {
                    hintPop.ScaleX = hintPop.ScaleY = 1.0;
                    HintBubble.Opacity = 1.0;
                }
                else
                {
                    hintPop.ScaleX = hintPop.ScaleY = 0.5;
                    HintBubble.Opacity = 0;
                    var hintEase = new CubicEase { EasingMode = EasingMode.EaseOut };
                    var popAnimX = new DoubleAnimation(0.5, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = hintEase };
                    var popAnimY = new DoubleAnimation(0.5, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = hintEase };
                    hintPop.BeginAnimation(ScaleTransform.ScaleXProperty, popAnimX);
                    hintPop.BeginAnimation(ScaleTransform.ScaleYProperty, popAnimY);
                    var fadeAnim = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(300));
                    HintBubble.BeginAnimation(OpacityProperty, fadeAnim);
                    // The previous bob storyboard is stopped first, so two looping storyboards
                    // never drive hintBob.Y at once.
                    if (hintBobSb != null) hintBobSb.Stop(HintBubble);
                    // Starts 500 ms in, after the 420 ms pop has finished. It then loops 0 → -5 →
                    // 0 over 2.2 s, a slow upward float of 5 units.
                    var bobAnim = new DoubleAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever, BeginTime = TimeSpan.FromMilliseconds(500) };
                    bobAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                    bobAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-5, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(1.1))));
                    bobAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.2))));
                    hintBobSb = new Storyboard();
                    hintBobSb.Children.Add(bobAnim);
                    Storyboard.SetTarget(bobAnim, hintBob);
                    Storyboard.SetTargetProperty(bobAnim, new PropertyPath("Y"));
                    hintBobSb.Begin(HintBubble);
                }
            }
            // Each call replaces the timer, so the 15-second auto-hide counts from the latest
            // message, not from the first one.
            if (hintHideTimer != null) hintHideTimer.Stop();
            hintHideTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(15) };
            hintHideTimer.Tick += (s, e) => { hintHideTimer.Stop(); HideHintBubble(); };
            hintHideTimer.Start();
        }

        // Schieberegler zum Ein-/Ausschalten aller Animationen
        private void BtnAnimToggle_Click(object sender, MouseButtonEventArgs e)
        {
            // The flag is flipped before the hint is shown, so the confirmation bubble itself
            // already pops in, or appears at once, according to the new setting.
            animationsEnabled = !animationsEnabled;
            UpdateAnimToggleVisual();
            SaveSettings();
            ShowHintBubble(animationsEnabled
                ? "Animationen an"
                : "Animationen aus",
                warnStripe: false, blackText: true, yellow: true);
        }

        private void UpdateAnimToggleVisual()
        {
            // The knob's side and the track colour reflect only animationsEnabled, so this must be
            // called after each change to the flag.
            animKnob.HorizontalAlignment = animationsEnabled ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            animTrack.Background = new SolidColorBrush(animationsEnabled
                ? Color.FromRgb(0x22, 0xC5, 0x5E)
                : Color.FromRgb(0x44, 0x44, 0x44));
        }

        private void HideHintBubble()
        {
            if (hintHideTimer != null) hintHideTimer.Stop();
            // The bob storyboard is stopped and the offset reset to 0, so the next ShowHintBubble
            // starts from rest rather than mid-float.
            if (hintBobSb != null) hintBobSb.Stop(HintBubble);
            hintBob.Y = 0;
            HintBubble.Visibility = Visibility.Collapsed;
        }

        // ===== Download-Stats-Karte =====
        public double ConnectionSpeedMbps => lastBandwidthMbps;
        /// <summary>
        /// A bar count from 1 to 5, kept by SetConnectionSpeed.
        /// </summary>
        public int ConnectionBars => bandwidthBars;

        public void ShowDlStats()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(ShowDlStats); return; }
            // dlStatsVisible makes repeated calls no-ops. UpdateDlStats can therefore call this on
            // every progress update without replaying the pop-in.
            if (dlStatsVisible) return;
            dlStatsVisible = true;
            DlStatsBubble.Visibility = Visibility.Visible;
            if (!animationsEnabled)
            {
                dlPop.ScaleX = dlPop.ScaleY = 1.0;
                DlStatsBubble.Opacity = 1.0;
                return;
            }
            else
            {
                dlPop.ScaleX = dlPop.ScaleY = 0.5;
                DlStatsBubble.Opacity = 0;
                var dlEase = new CubicEase { EasingMode = EasingMode.EaseOut };
                dlPop.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.5, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = dlEase });
                dlPop.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.5, 1.0, TimeSpan.FromMilliseconds(420)) { EasingFunction = dlEase });
                DlStatsBubble.BeginAnimation(OpacityProperty, new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(300)));
            }
            // Stops any bob storyboard left running on the card and puts its vertical offset back
            // to 0.
            if (dlBobSb != null) dlBobSb.Stop(DlStatsBubble);
            dlBob.Y = 0;
        }
        public void SetDlPercentText(string t)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => SetDlPercentText(t)); return; }
            DlPercentText.Text = t;
        }

        public void UpdateDlStats(string text)
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(() => UpdateDlStats(text)); return; }
            // Showing comes before the text is set, so the first update both reveals the card and
            // fills it.
            ShowDlStats();
            DlStatsText.Text = text;
        }

        public void HideDlStats()
        {
            if (!Dispatcher.CheckAccess()) { Dispatcher.Invoke(HideDlStats); return; }
            // Clearing the flag lets the next ShowDlStats show the card again, with the pop-in
            // when animations are on.
            dlStatsVisible = false;
            if (dlBobSb != null) dlBobSb.Stop(DlStatsBubble);
            dlBob.Y = 0;
            DlStatsBubble.Visibility = Visibility.Collapsed;
        }

        private void HintBubble_Click(object sender, MouseButtonEventArgs e)
        {
            HideHintBubble();
        }

        // Retry-Button (Update-Fehler): wurde seit dem Fehler ein anderes Spiel ausgewaehlt, wird das
        // Spiel aus dem gespeicherten Download-Zustand wieder ausgewaehlt, sonst startet der
        // Update-Check erneut.
        private void RetryUpdate_Click(object sender, RoutedEventArgs e)
        {
            // The button is hidden first, so it cannot be pressed again while the retry runs.
            RetryUpdateButton.Visibility = Visibility.Collapsed;
            HideUpdateStatus();
            var st = UpdateManager.LoadDlState();
            // A saved state for another game (compared case-insensitively) switches the selection
            // back to that game instead of checking the current one. persist: false leaves the
            // saved game choice unchanged.
            if (st != null && !string.Equals(st.Game, currentGameName, StringComparison.OrdinalIgnoreCase))
            {
                // The catalogue lookup compares client names exactly, so it can fail where the
                // case-insensitive check above succeeded. A miss gives an EnFolder of null and falls
                // through to the update check.
                var cat = GameCatalog.FirstOrDefault(g => g.EnFolder == st.Game);
                if (cat.EnFolder != null) { SetSelectedGame(cat.EnFolder, cat.FileCheckVersion, cat.SmallBgFile, persist: false); return; }
            }
            // With no saved state, this becomes a normal check (false). Otherwise the state's
            // FullClient flag decides the kind of check.
            TriggerUpdateCheck(st?.FullClient == true);
        }

        public void HideUpdateStatus()
        {
            // Goes through the application's dispatcher on every call, so callers on any thread
            // can hide the status border and both cards in one step.
            Application.Current.Dispatcher.Invoke(() =>
            {
                UpdateStatusBorder.Visibility = Visibility.Collapsed;
                HideHintBubble();
                HideDlStats();
            });
        }

        // Verbindungsbalken (1-5) aus der gemessenen Bandbreite
        private int bandwidthBars = 1;
        public void SetConnectionSpeed(double mbps)
        {
            lastBandwidthMbps = mbps;
            // The thresholds are strict: 25 Mbps gives 5 bars, exactly 20 gives 4, exactly 10
            // gives 3, 2.5 gives 2, and 1 or less (including 0 or negative) gives 1. Only fields
            // are written here, so nothing on screen changes until something reads ConnectionBars.
            bandwidthBars = mbps > 20 ? 5 : mbps > 10 ? 4 : mbps > 4 ? 3 : mbps > 1 ? 2 : 1;
        }

        private string currentGameName = "";
        /// <summary>
        /// Empty at construction, filled at runtime.
        /// </summary>
        private Dictionary<string, string> gamePaths = new Dictionary<string, string>();
        private double newsScrollSpeed1 = 0.06;
        private double newsScrollSpeed2 = 0.05;
        private double redScrollSpeed = 0.3;
        private double slide3Speed = 0.5;
        private double slide4Speed = 0.15;
        /// <summary>
        /// Counts for the fade-in, hold and fade-out phases of the news feed, in steps rather than
        /// seconds.
        /// </summary>
        private double newsFadeInSteps = 20;
        private double newsHoldSteps = 100;
        private double newsFadeOutSteps = 20;
        private List<string> customGameNames = new List<string>();
        private string ConfigUrl = "https://update.launcher.example/config";
        private string BaseUrl = "https://update.launcher.example";
        private string NewsRemoteUrl = "https://update.launcher.example/Browser/news";
        private string ChatRemoteUrl = "https://update.launcher.example/Browser/chat2.php";
        private string SliderRemoteUrl = "https://update.launcher.example/Browser/slider.php";
        private string ImageBoxUrl = "https://update.launcher.example/Browser/imagebox";
        private string FeaturesUrl = "https://update.launcher.example/Browser/features";
        private int ChatRefreshSeconds = 5;
        private int ChatMessageLimit = 20;
        private int SliderRefreshSeconds = 30;
        private string ChatWindowUrl = "https://chat.launcher.example/chat_login?room_id=1";
        private double ChatScrollSpeed = 0.5;
        private int News1FontSize = 16;
        private string News1TextColor = "White";
        private string News1BgColor = "#22000000";
        private double News1BgOpacity = 0.13;
        private int News2FontSize = 10;
        private string News2TextColor = "White";
        private int ChatFontSize = 12;
        private string ChatTextColor = "#FFFFFF";
        private string ChatUserColor = "#87CEEB";
        private string ChatBgColor = "#CC000000";
        private double ChatBgOpacity = 1;
        private int Slider1FontSize = 11;
        private string Slider1TextColor = "#FFFFFF";
        private string Slider1BgColor = "#33000000";
        private double Slider1BgOpacity = 0.4;
        private int AtentionFontSize = 12;
        private string AtentionTextColor = "#FFFFFF";
        private string AtentionBgColor = "#33000000";
        private double AtentionBgOpacity = 0.2;
        private int Slider2FontSize = 10;
        private string Slider2TextColor = "#dc2626";
        private string Slider2BgColor = "#00000000";
        private double Slider1ScrollSpeed = 0.8;
        private double Slider1HoldSeconds = 5;
        private double AtentionBlinkSpeed = 0.3;
        private int AtentionBlinkCount = 3;
        private double AtentionPauseSeconds = 2;
        private double Slider2ScrollSpeed = 0.8;
        private int Slider3FontSize = 12;
        private string Slider3TextColor = "#00FF00";
        private string Slider3BgColor = "#000000";
        private double Slider3BgOpacity = 0.85;
        private double Slider3ScrollSpeed = 1.5;
        /// <summary>
        /// Built-in position and size defaults for the feed areas, in layout units of the 1023 ×
        /// 632 design surface that ApplyFixMode scales from. The 1023 widths of the full-width
        /// sliders match that design width.
        /// </summary>
        private double News1X = 18;
        private double News1Y = 364;
        private double News1W = 470;
        private double News1H = 143;
        private double News2X = 660;
        private double News2Y = 217;
        private double News2W = 310;
        private double News2H = 18;
        private double ChatX = 538;
        private double ChatY = 356;
        private double ChatW = 470;
        private double ChatH = 159;
        private double Slider1X = 29;
        private double Slider1Y = 293;
        private double Slider1W = 451;
        private double Slider1H = 24;
        private double AtentionX = 690;
        private double AtentionY = 293;
        private double AtentionW = 300;
        private double AtentionH = 24;
        private double Slider2Y = 340;
        private double Slider2W = 1023;
        private double Slider2H = 24;
        private double Slider3Y = 540;
        private double Slider3W = 1023;
        private double Slider3H = 24;
        private double ImageBoxX = 20;
        private double ImageBoxY = 120;
        private double ImageBoxW = 983;
        private double ImageBoxH = 120;
        private double ImageBoxSpeed = 1.5;
        private int ImageBoxIntervalMs = 33;
        private double ImageBoxItemH = 100;
        private double ImageBoxItemGap = 10;
        /// <summary>
        /// Per-slider settings in arrays of three, one entry per slider index. The background and
        /// aura switches start off, with an 8-unit radius and a shared aura colour at 0.4 opacity.
        /// </summary>
        private readonly bool[] _sliderBgEnabled = new bool[3];
        private readonly double[] _sliderBgRadius = new double[] { 8, 8, 8 };
        private readonly bool[] _sliderAuraEnabled = new bool[3];
        private readonly string[] _sliderAuraColor = new string[] { "#dc2626", "#dc2626", "#dc2626" };
        private readonly double[] _sliderAuraOpacity = new double[] { 0.4, 0.4, 0.4 };
        private bool FeaturesScrollEnabled = true;
        private double FeaturesScrollSpeed = 1;
        private bool FeaturesHoverExpand = true;
        private string LogFile = AppPaths.LogFile;
        private string _gameStandbyDir = "";
        private bool slider4Visible = true;
        private double AnimFps = 120;
        /// <summary>
        /// Started when the window is constructed, so elapsed time is measured from startup.
        /// </summary>
        private readonly Stopwatch _animWatch = Stopwatch.StartNew();
        private double _tickDtRatio = 1;
        private bool animationsEnabled = true;
        private readonly List<(Ellipse, double, double, double)> embers = new List<(Ellipse, double, double, double)>();
        private readonly Random emberRnd = new Random();
        /// <summary>
        /// Maps each element to its DropShadowEffect, so each element keeps a single effect
        /// instance.
        /// </summary>
        private readonly Dictionary<FrameworkElement, System.Windows.Media.Effects.DropShadowEffect> _ibGlowFx = new Dictionary<FrameworkElement, System.Windows.Media.Effects.DropShadowEffect>();

        public MainWindow()
        {
            // Runs before InitializeComponent, so the native libraries are in place before any
            // XAML element is created.
            AppPaths.EnsureNativeDlls();
            InitializeComponent();
            // A failure to load the icon is swallowed, so a missing resource does not stop the
            // window from opening.
            try
            {
                Icon = new BitmapImage(new Uri("pack://application:,,,/app.ico"));
            }
            catch { }
            SetBackground("bg_default_orig.jpg");
            // The data directory is made sure to exist before settings and remote config are
            // loaded. Scaling runs before either load.
            AppPaths.EnsureDataDir();
            ApplyFixMode();
            LoadSettings();
            LoadRemoteConfig();
        }

        // Fenster auf kleinere Arbeitsflaechen herunterskalieren
        private void ApplyFixMode()
        {
            try
            {
                var area = SystemParameters.WorkArea;
                // The scale is the smaller of the width and height ratios against 1023 × 632,
                // capped at 1. For example, a 1366 × 600 work area gives min(1.335, 0.949) =
                // 0.949, so the window becomes about 971 × 600.
                double scale = Math.Min(1.0, Math.Min(area.Width / 1023.0, area.Height / 632.0));
                // Ratios of at least 0.999 count as full size, so the layout is left untransformed
                // when the work area fits.
                if (scale >= 0.999) return;
                // The LayoutTransform scales the whole root canvas, and Width and Height are set
                // to the same factor, so content and frame shrink together. Any exception leaves
                // the window at its normal size.
                if (Content is Canvas root)
                    root.LayoutTransform = new ScaleTransform(scale, scale);
                Width = 1023.0 * scale;
                Height = 632.0 * scale;
            }
            catch { }
        }

        private void RestartButton_Click(object sender, RoutedEventArgs e)
        {
            var exePath = Environment.ProcessPath;
            // The instance mutex is released before the new process starts, so it is no longer
            // held by this process when the new one starts up.
            App.ReleaseInstanceMutex();
            // If the executable path is unknown, no new process starts and the application just
            // shuts down.
            if (exePath != null) Process.Start(exePath);
            Application.Current.Shutdown();
        }
    }
}
