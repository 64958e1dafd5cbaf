/*
 * Configures the launcher window's panels from loaded settings, builds HttpClients whose
 * connection step races every resolved address, runs update checks, and switches the display
 * between download mode and signal (idle) mode. Update checks only work after InitUpdateManager
 * has created updateManager. Both check paths reset downloadMode and realDownloadActive afterwards
 * unless progressDemo is set. A two-second timer fills the CPU, RAM and disk lines while the
 * system info canvas is visible. One dispatcher timer calls every animation tick in turn, passing
 * each a measured frame-time ratio.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Wendet Schrift, Farben, Position und Groesse aus den geladenen Einstellungen
        /// auf News1/News2, Slider1/Atention/Slider2/Slider3, Chat und ImageBox an.
        /// </summary>
        private void ApplyStyles()
        {
            // Any exception, for example an unparsable color string, skips every assignment after
            // it, because the catch is empty; a bad News1 color leaves all later panels unstyled.
            try
            {
                // BrushConverter produces the text foregrounds; backgrounds go through
                // ColorConverter instead, so a fresh SolidColorBrush can carry its own Opacity.
                var converter = new BrushConverter();
                // This blue accent is used only for the border gradient and glow of Slider1 and
                // Slider2.
                var accent = Color.FromRgb(59, 130, 246);

                // Waagrechter Verlauf, der an beiden Raendern transparent ausblendet
                static LinearGradientBrush FadeBrush(Color color)
                {
                    // The transparent end keeps the same RGB, so the fade does not pass through
                    // black at the edges.
                    var clear = Color.FromArgb(0, color.R, color.G, color.B);
                    var brush = new LinearGradientBrush { StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5) };
                    brush.GradientStops.Add(new GradientStop(clear, 0));
                    // Stops at 0.08 and 0.92 give a fade on each side of 8% of the width; a 500 px
                    // border fades over its first and last 40 px.
                    brush.GradientStops.Add(new GradientStop(color, 0.08));
                    brush.GradientStops.Add(new GradientStop(color, 0.92));
                    brush.GradientStops.Add(new GradientStop(clear, 1));
                    return brush;
                }

                // News1
                NewsLabel.FontSize = News1FontSize;
                // The null-forgiving cast assumes the setting string parses; an invalid string
                // throws into the outer catch.
                NewsLabel.Foreground = (Brush)converter.ConvertFromString(News1TextColor)!;
                NewsLabel.Width = News1W;
                Canvas.SetLeft(NewsClip1, News1X);
                Canvas.SetTop(NewsClip1, News1Y);
                NewsClip1.Width = News1W;
                NewsClip1.Height = News1H;
                // The opacity is set on the brush, so only the background fades and the text stays
                // fully opaque.
                NewsClip1.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(News1BgColor)) { Opacity = News1BgOpacity };

                // News2 (Hintergrund transparent)
                NewsLabel2.FontSize = News2FontSize;
                NewsLabel2.Foreground = (Brush)converter.ConvertFromString(News2TextColor)!;
                NewsLabel2.Width = News2W;
                Canvas.SetLeft(NewsClip2, News2X);
                Canvas.SetTop(NewsClip2, News2Y);
                NewsClip2.Width = News2W;
                NewsClip2.Height = News2H;
                NewsClip2.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#00000000")) { Opacity = News2BgOpacity };

                // Slider1 (links)
                SlideText3.FontSize = Slider1FontSize;
                SlideText3.Foreground = (Brush)converter.ConvertFromString(Slider1TextColor)!;
                // Slider1 is pinned to the left edge; no X setting is read for it.
                Canvas.SetLeft(SlideBorder3, 0);
                // The border starts 28% of the height above Slider1Y and is 1.33 times as tall;
                // Slider1Y=100 and H=30 give top 91.6 and height 39.9.
                Canvas.SetTop(SlideBorder3, Slider1Y - Slider1H * 0.28);
                // With Slider1W=400 the border is 400-113+100 = 387 wide, while the clip below is
                // 355 wide and 26 high.
                SlideBorder3.Width = Slider1W - 113 + Slider1W * 0.25;
                SlideBorder3.Height = Slider1H * 1.33;
                SlideClip3.Width = Slider1W - 45;
                SlideClip3.Height = Slider1H - 4;
                var slider1Bg = FadeBrush((Color)ColorConverter.ConvertFromString(Slider1BgColor));
                slider1Bg.Opacity = Slider1BgOpacity;
                SlideBorder3.Background = slider1Bg;
                SlideBorder3.BorderBrush = FadeBrush(accent);
                SlideBorder3.BorderThickness = new Thickness(1);
                SlideBorder3.Effect = new DropShadowEffect { Color = accent, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 };
                // Runs after Background has been assigned, passing the slider number 1.
                ApplySliderBgField(SlideBorder3, 1);

                // Atention (unten)
                SlideText1.FontSize = AtentionFontSize;
                SlideText1.Foreground = (Brush)converter.ConvertFromString(AtentionTextColor)!;
                Canvas.SetLeft(SlideBorder4, AtentionX);
                Canvas.SetTop(SlideBorder4, AtentionY);
                SlideBorder4.Width = AtentionW;
                SlideBorder4.Height = AtentionH;
                // The attention clip is 52 narrower than its border; the sliders leave 45.
                SlideClip4.Width = AtentionW - 52;
                SlideClip4.Height = AtentionH - 4;
                SlideBorder4.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(AtentionBgColor)) { Opacity = AtentionBgOpacity };

                // Slider2 (RedScroll, rechts; gleiche Hoehe wie Slider1)
                RedScrollLabel.FontSize = Slider2FontSize;
                RedScrollLabel.Foreground = (Brush)converter.ConvertFromString(Slider2TextColor)!;
                // Slider2W=400 gives a width of 400-113+120 = 407.
                double redWidth = Slider2W - 113 + Slider2W * 0.3;
                // Right-aligned, so the right edge always sits at x=1023; a width of 407 gives
                // left 616.
                Canvas.SetLeft(RedScrollBorder, 1023 - redWidth);
                // Top uses Slider1's Y and height so both sliders share a vertical band, while the
                // height below comes from Slider2H.
                Canvas.SetTop(RedScrollBorder, Slider1Y - Slider1H * 0.28);
                RedScrollBorder.Width = redWidth;
                RedScrollBorder.Height = Slider2H * 1.33;
                RedScrollClip.Width = Slider2W - 45;
                RedScrollClip.Height = Slider2H - 4;
                var slider2Bg = FadeBrush((Color)ColorConverter.ConvertFromString(Slider2BgColor));
                slider2Bg.Opacity = Slider2BgOpacity;
                RedScrollBorder.Background = slider2Bg;
                RedScrollBorder.BorderBrush = FadeBrush(accent);
                RedScrollBorder.BorderThickness = new Thickness(1);
                RedScrollBorder.Effect = new DropShadowEffect { Color = accent, BlurRadius = 10, ShadowDepth = 0, Opacity = 0.8 };
                ApplySliderBgField(RedScrollBorder, 2);

                // Slider3
                Slider3Label.FontSize = Slider3FontSize;
                Slider3Label.Foreground = (Brush)converter.ConvertFromString(Slider3TextColor)!;
                Canvas.SetLeft(Slider3Border, Slider3X);
                Canvas.SetTop(Slider3Border, Slider3Y);
                Slider3Border.Width = Slider3W;
                Slider3Border.Height = Slider3H;
                Slider3Clip.Width = Slider3W - 45;
                Slider3Clip.Height = Slider3H - 4;
                Slider3Border.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(Slider3BgColor)) { Opacity = Slider3BgOpacity };
                ApplySliderBgField(Slider3Border, 3);

                // Chat
                Canvas.SetLeft(ChatBorder, ChatX);
                Canvas.SetTop(ChatBorder, ChatY);
                ChatBorder.Width = ChatW;
                ChatBorder.Height = ChatH;
                // The message panel is 24 narrower than the chat border.
                ChatMessagesPanel.Width = ChatW - 24;
                ChatBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(ChatBgColor)) { Opacity = ChatBgOpacity };
                // The chat becomes visible only once its layout has been applied without error.
                ChatBorder.Visibility = Visibility.Visible;

                // ImageBox
                Canvas.SetLeft(ImageBoxCanvas, ImageBoxX);
                Canvas.SetTop(ImageBoxCanvas, ImageBoxY);
                ImageBoxCanvas.Width = ImageBoxW;
                ImageBoxCanvas.Height = ImageBoxH;
                // The scroll viewer is 5% wider than its canvas; ImageBoxW=300 gives 315.
                ImageBoxScroll.Width = ImageBoxW * 1.05;
                ImageBoxScroll.Height = ImageBoxH;
                ImageBoxPanel.Height = ImageBoxH;
            }
            catch { }
        }

        /// <summary>
        /// Verbindungsaufbau fuer den HttpClient: alle aufgeloesten Adressen (IPv4 zuerst,
        /// dann IPv6) werden parallel angewaehlt, die erste erfolgreiche Verbindung gewinnt.
        /// </summary>
        private static async ValueTask<Stream> ConnectFastestAddressAsync(SocketsHttpConnectionContext context, CancellationToken ct)
        {
            // Used as the handler's ConnectCallback; host and port come from the request's
            // endpoint.
            string host = context.DnsEndPoint.Host;
            int port = context.DnsEndPoint.Port;
            // Resolution honors the caller's cancellation token.
            IPAddress[] addresses = await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);
            var ipv4 = new List<IPAddress>();
            var ipv6 = new List<IPAddress>();
            foreach (var address in addresses)
            {
                // Addresses of any other family are ignored.
                if (address.AddressFamily == AddressFamily.InterNetwork) ipv4.Add(address);
                else if (address.AddressFamily == AddressFamily.InterNetworkV6) ipv6.Add(address);
            }

            // The linked source is canceled either by the caller or by the first successful
            // connection, which stops the remaining attempts, and is disposed when the method ends.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Asynchronous continuations keep the awaiting request code from running inline inside
            // a socket continuation.
            var tcs = new TaskCompletionSource<Socket>(TaskCreationOptions.RunContinuationsAsynchronously);
            // pending counts all attempts before the first one starts, and done counts attempts
            // that ended without winning.
            var candidates = ipv4.Concat(ipv6).ToList();
            int pending = candidates.Count;
            int done = 0;
            foreach (var address in candidates)
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                socket.ConnectAsync(new IPEndPoint(address, port), cts.Token).AsTask().ContinueWith(t =>
                {
                    // Only the first completed connection wins TrySetResult; a later success lands
                    // in the else branch, where its socket is disposed and counted.
                    if (t.Status == TaskStatus.RanToCompletion && tcs.TrySetResult(socket))
                    {
                        // Gewinner steht fest - die uebrigen Versuche abbrechen
                        try { cts.Cancel(); } catch { }
                    }
                    else
                    {
                        try { socket.Dispose(); } catch { }
                        // With two addresses both refused, done reaches 1 and then 2 == pending,
                        // so the task faults; once a winner exists, this TrySetException has no
                        // effect.
                        if (Interlocked.Increment(ref done) == pending)
                            tcs.TrySetException(new InvalidOperationException("Keine Verbindung zu " + host));
                    }
                }, CancellationToken.None);
            }
            // With no usable address, the method throws before any attempt starts.
            if (pending == 0)
                throw new InvalidOperationException("Keine Adresse fuer " + host);

            // ownsSocket is true, so disposing the stream closes the winning socket. The attempts
            // are canceled before cts is disposed, whichever continuation runs first.
            try { return new NetworkStream(await tcs.Task.ConfigureAwait(false), true); }
            finally { try { cts.Cancel(); } catch { } }
        }

        public HttpClient CreateHttpClient(TimeSpan timeout, bool useCookies = false)
        {
            // Each client gets its own handler with no proxy and the racing connect callback.
            var handler = new SocketsHttpHandler
            {
                UseProxy = false,
                ConnectCallback = ConnectFastestAddressAsync
            };
            if (useCookies)
            {
                handler.UseCookies = true;
                // Each cookie-enabled client gets a fresh container, so cookies are not shared
                // between clients.
                handler.CookieContainer = new CookieContainer();
            }
            return new HttpClient(handler) { Timeout = timeout };
        }

        private void InitUpdateManager()
        {
            // The manager must exist before any check runs; both check methods return early while
            // it is null.
            updateManager = new UpdateManager(this);

            // Nach 5 Sekunden nach Updates für alle gespeicherten Spiele suchen
            var delayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            delayTimer.Tick += (s, e) =>
            {
                // Stopping first makes the timer fire once, so the saved-game check runs only once
                // after startup.
                delayTimer.Stop();
                CheckAllSavedGamesForUpdates();
            };
            delayTimer.Start();
        }

        private async void CheckAllSavedGamesForUpdates()
        {
            if (updateManager == null) return;
            // Launcher zuerst: laeuft ein Selbst-Update, entfaellt der Spiel-Check.
            bool selfUpdateRunning = false;
            try
            {
                // When a launcher self-update starts, the method returns without checking the game
                // and without resetting the display.
                selfUpdateRunning = await updateManager.CheckLauncherSelfUpdateAsync(false);
            }
            catch { }
            if (selfUpdateRunning) return;
            // Aktuelles Spiel nach Updates prüfen, aber im Hintergrund um GUI nicht zu blockieren
            if (!string.IsNullOrEmpty(currentGameName) && gamePaths.TryGetValue(currentGameName, out var path) && !string.IsNullOrEmpty(path))
            {
                // The game must be registered with the manager before CheckForUpdatesAsync runs.
                updateManager.SetCurrentGame(currentGameName, path);
                // Task.Run keeps the check off the UI thread; its exceptions are swallowed so the
                // display reset below still runs.
                await Task.Run(async () => { try { await updateManager.CheckForUpdatesAsync(false); } catch { } });
            }

            // Zurück in den Signal-Modus, sofern keine Demo-Anzeige läuft
            realDownloadActive = false;
            // While progressDemo is set, the download display is left as it is.
            if (!progressDemo) { downloadMode = false; SwitchToSignalMode(); }

            MeasureAndUpdateDownloadHistory();

            // Pausierten Download melden (vom vorherigen Start gesichert)
            var dl = UpdateManager.LoadDlState();
            // A saved download state from an earlier run is reported through the status line.
            if (dl != null) ShowUpdateStatus($"{dl.Game}-Download pausiert - ↻ setzt fort.", true);
        }

        /// <summary>
        /// Manueller Update-Check für das aktuelle Spiel.
        /// </summary>
        public async void TriggerUpdateCheck(bool forceClient = false)
        {
            // The manual check needs both the manager and a selected game.
            if (updateManager == null || string.IsNullOrEmpty(currentGameName)) return;

            gamePaths.TryGetValue(currentGameName, out var path);
            // A game without a stored path is passed an empty string.
            updateManager.SetCurrentGame(currentGameName, path ?? "");

            await Task.Run(async () => { try { await updateManager.CheckForUpdatesAsync(forceClient); } catch { } });

            // Nach dem Abgleich den Starter übernehmen, wenn der gespeicherte Pfad fehlt
            // oder vom gefundenen .bat-Starter abweicht.
            string savedPath = "";
            // The path is read again after the check; if the entry is missing, TryGetValue yields
            // null, which the checks below treat as empty.
            gamePaths.TryGetValue(currentGameName, out savedPath);
            string? savedDir = !string.IsNullOrEmpty(savedPath) ? Path.GetDirectoryName(savedPath) : null;
            if (!string.IsNullOrEmpty(savedDir))
            {
                bool isWow = currentGameName.StartsWith("WoW", StringComparison.OrdinalIgnoreCase);
                // The starter recorded by the last install is preferred; otherwise FindStarter
                // searches the game directory, with the WoW prefix passed as a flag.
                string? canon = updateManager.LastInstalledStarter
                    ?? UpdateManager.FindStarter(savedDir, isWow);
                bool missing = string.IsNullOrEmpty(savedPath) || !File.Exists(savedPath);
                bool nonCanon = canon != null && canon.EndsWith(".bat", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(canon, savedPath, StringComparison.OrdinalIgnoreCase);
                // With a saved D:\Game\run.exe that exists and a found D:\Game\start.bat, nonCanon
                // is true, so the .bat replaces the saved path and settings are saved. A found
                // .exe replaces the path only when the saved file is missing.
                if (canon != null && File.Exists(canon) && (missing || nonCanon))
                {
                    gamePaths[currentGameName] = canon;
                    SaveSettings();
                }
            }

            // Zurück in den Signal-Modus, sofern keine Demo-Anzeige läuft
            realDownloadActive = false;
            if (!progressDemo) { downloadMode = false; SwitchToSignalMode(); }

            MeasureAndUpdateDownloadHistory();
        }

        private void SwitchToDownloadMode()
        {
            // The two progress canvases replace the system info canvas; the percent border stays
            // hidden.
            ProgressCanvas1.Visibility  = Visibility.Visible;
            ProgressPercentBorder.Visibility = Visibility.Collapsed;
            ProgressCanvas2.Visibility  = Visibility.Visible;
            SysInfoCanvas.Visibility    = Visibility.Collapsed;
            // Container der Download-Geschwindigkeit ausblenden
            if (DownloadSpeedLabel.Parent is FrameworkElement speedBox) speedBox.Visibility = Visibility.Collapsed;
            SetRopeMode(true);
        }

        public void SwitchToDownloadModePublic()
        {
            // These flags are cleared again by either update-check method when it finishes, unless
            // progressDemo is set.
            downloadMode = true;
            realDownloadActive = true;
            CancelUpdateButton.Visibility = Visibility.Visible;
            SwitchToDownloadMode();
        }

        private void SwitchToSignalMode()
        {
            // Reverses the download layout, also hiding the cancel button, the segmented progress
            // and the download stats.
            ProgressCanvas1.Visibility  = Visibility.Collapsed;
            ProgressCanvas2.Visibility  = Visibility.Collapsed;
            ProgressPercentBorder.Visibility = Visibility.Collapsed;
            CancelUpdateButton.Visibility = Visibility.Collapsed;
            // SysInfoCanvas zeigt im Idle CPU/RAM/Disk
            SysInfoCanvas.Visibility    = Visibility.Visible;
            SetRopeMode(false);
            SetSegmentedProgress(false);
            HideDlStats();
        }

        private void StartSysInfo()
        {
            try
            {
                // This call passes readOnly positionally, as true.
                cpuCounter       = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                diskReadCounter  = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec",  "_Total", readOnly: true);
                diskWriteCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", readOnly: true);
                diskBusyCounter  = new PerformanceCounter("PhysicalDisk", "% Disk Time",          "_Total", readOnly: true);
                // Zähler priming (erster Wert ist immer 0)
                cpuCounter.NextValue();
                diskReadCounter.NextValue();
                diskWriteCounter.NextValue();
                diskBusyCounter.NextValue();
            }
            catch { cpuCounter = diskReadCounter = diskWriteCounter = diskBusyCounter = null; }

            // Samples every 2 seconds, so rate counters average over roughly that interval.
            sysInfoTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            sysInfoTimer.Tick += (s, e) => SysInfoTick();
            sysInfoTimer.Start();
        }

        private void SysInfoTick()
        {
            // Nothing is sampled while the canvas is hidden (download mode) or the window is
            // minimized; the next reading then spans the whole gap.
            if (SysInfoCanvas.Visibility != Visibility.Visible || WindowState == WindowState.Minimized) return;
            try
            {
                // Values are capped at 100, and -1 marks a missing counter, which drops the CPU
                // part of the line.
                int cpu = cpuCounter != null ? (int)Math.Min(100f, cpuCounter.NextValue()) : -1;
                // dwLength has to hold the structure size before GlobalMemoryStatusEx is called.
                var mem = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                GlobalMemoryStatusEx(ref mem);
                // Bytes divided by 2^30: 16 GiB total with 8 GiB available shows 8.0/16 GB.
                double usedGb = (mem.ullTotalPhys - mem.ullAvailPhys) / 1073741824.0;
                double totalGb = mem.ullTotalPhys / 1073741824.0;
                SysLine1.Text = cpu >= 0
                    ? $"CPU {cpu}%  ·  RAM {mem.dwMemoryLoad}% ({usedGb:F1}/{totalGb:F0} GB)"
                    : $"RAM {mem.dwMemoryLoad}% ({usedGb:F1}/{totalGb:F0} GB)";

                if (diskReadCounter != null)
                {
                    // Byte rates divided by 2^20 give MB/s.
                    double readMb = diskReadCounter.NextValue() / 1048576.0;
                    double writeMb = diskWriteCounter!.NextValue() / 1048576.0;
                    int busy = (int)Math.Min(100f, diskBusyCounter!.NextValue());
                    SysLine2.Text = $"Disk {busy}%  ·  Lesen {readMb:F1} MB/s  ·  Kopie {writeMb:F1} MB/s";
                }
                else
                {
                    SysLine2.Text = "Disk –";
                }
            }
            catch { }
        }

        // Master-Takt: ein einziger Timer treibt alle Animationen.
        private void StartMasterTick()
        {
            // The interval is only nominal; MasterTick measures the real elapsed time.
            masterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(AnimTickMs) };
            masterTimer.Tick += MasterTick;
            masterTimer.Start();
        }

        private void MasterTick(object? s, EventArgs e)
        {
            // A minimized window skips the tick without updating _lastTickMs, so the first tick
            // after restoring sees a long gap, which the clamp limits.
            if (WindowState == WindowState.Minimized) return;
            // Echte Zeit seit dem letzten Tick (Stopwatch) - Animationen rechnen darauf um.
            double now = _animWatch.Elapsed.TotalMilliseconds;
            // The first tick, while _lastTickMs is still 0, assumes one nominal interval.
            double wd = _lastTickMs <= 0 ? AnimTickMs : now - _lastTickMs;
            _lastTickMs = now;
            // With AnimTickMs=16, a 200 ms gap clamps to 64 ms, a ratio of 4; a 10 ms tick gives a
            // ratio of 0.625.
            _lastDtMs = Math.Max(0.5, Math.Min(AnimTickMs * 4, wd));   // clamp: ein verpasster Tick holt max. 4 Tick-Zeiten nach
            _tickDtRatio = _lastDtMs / AnimTickMs;
            // All handlers below run in this order and share this tick's _lastDtMs and
            // _tickDtRatio.
            NewsScrollTimer_Tick(s, e);
            ProgressTimer_Tick(s, e);
            SliderAnimTimer_Tick(s, e);
            Slider4AnimTimer_Tick(s, e);
            ChatSlideTimer_Tick(s, e);
            ImageBoxSlideTimer_Tick(s, e);
            HeroTick(s, e);
            FeaturesAutoScrollTick();
        }

        /// <summary>
        /// Empty on purpose: news scrolling advances in NewsScrollTimer_Tick, which MasterTick
        /// calls.
        /// </summary>
        private void StartNewsScroll() { /* animation driven by MasterTick */ }

    }
}
