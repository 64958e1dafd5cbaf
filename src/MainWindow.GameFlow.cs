/*
 * Runs the main window's game flow together with the download rank, the feature strip and the
 * per-game nickname files. A launch goes from BtnPlay_Click through an optional folder pick and
 * PickStarterFile, then an optional nickname dialog that writes nick.txt, then Process.Start and
 * EnterGameStandby. EnterGameStandby stops the timers, hides the window and hands off to a
 * background watcher, which calls ExitGameStandby on the UI thread once no process from the game
 * folder is left. gamePaths, currentGameName and totalDownloadedBytes are shared state that
 * SaveSettings writes as JSON when a path is picked or the download total is remeasured. The
 * feature-strip mouse handlers and the auto-scroll tick share the drag fields and
 * featuresAutoScrollOn.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Net.Http;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using SharpCompress.Archives;
using SharpCompress.Common;
using System.Windows.Markup;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Net.Sockets;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using Point = System.Windows.Point;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using MessageBox = System.Windows.MessageBox;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using VerticalAlignment = System.Windows.VerticalAlignment;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        // Spiel-Button Tooltip
        private void UpdatePlayBubble()
        {
            // The bubble is shown only while a game is selected, and an empty name counts as no
            // selection. Its text is refreshed here rather than bound, so callers must run this
            // again after changing currentGameName.
            if (!string.IsNullOrEmpty(currentGameName))
            {
                PlayBubble.Text = "Aktiv: " + currentGameName;
                PlayBubbleBorder.Visibility = Visibility.Visible;
            }
            else
            {
                PlayBubbleBorder.Visibility = Visibility.Collapsed;
            }
        }
        // ═══════════════════════════════════════════════════════════════════
        // Download History - Rang & Gesamtgröße aller Downloads
        // ═══════════════════════════════════════════════════════════════════
        public void MeasureAndUpdateDownloadHistory()
        {
            // Sums the on-disk size of every file listed in each game's downloadlist.txt. The sum
            // replaces the stored total instead of adding to it, so running this twice gives the
            // same value.
            long total = 0;
            foreach (var entry in gamePaths)
            {
                // A game is skipped unless its stored starter file and that file's folder both
                // still exist. Listed files are resolved relative to that folder.
                if (string.IsNullOrEmpty(entry.Value) || !File.Exists(entry.Value)) continue;
                string gameDir = Path.GetDirectoryName(entry.Value);
                if (string.IsNullOrEmpty(gameDir) || !Directory.Exists(gameDir)) continue;
                // The list is looked for under a fixed updater folder, in a subfolder named by the
                // game key. A game without that subfolder or its list adds nothing to the total.
                string updaterDir = Path.Combine(@"E:\TOOLS\FenveRaUpdater", entry.Key);
                if (!Directory.Exists(updaterDir)) continue;
                string listFile = Path.Combine(updaterDir, "downloadlist.txt");
                if (!File.Exists(listFile)) continue;

                foreach (string line in File.ReadAllLines(listFile))
                {
                    // Blank lines and lines starting with '#' are skipped. The format is
                    // "file|subfolder", and the subfolder part is optional.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#")) continue;
                    string[] parts = line.Split('|');
                    if (parts.Length < 1) continue;
                    string fileName = parts[0].Trim();
                    string subDir = parts.Length > 1 ? parts[1].Trim() : "";
                    // Example: "data.pak|assets" resolves to gameDir\assets\data.pak, and
                    // "game.exe" alone resolves to gameDir\game.exe. A listed file that is missing
                    // adds 0 bytes.
                    string fullPath = Path.Combine(string.IsNullOrEmpty(subDir) ? gameDir : Path.Combine(gameDir, subDir), fileName);
                    if (File.Exists(fullPath))
                        total += new FileInfo(fullPath).Length;
                }
            }
            // The total is stored and saved before the label update, so the rank stays the same
            // after a restart even if the UI call fails.
            totalDownloadedBytes = total;
            SaveSettings();
            // The label is marshalled through the dispatcher because this method may run off the
            // UI thread. Invoke blocks until the label is set, and on the UI thread it runs
            // inline.
            Application.Current.Dispatcher.Invoke(() => UpdateDownloadHistory());
        }

        /// <summary>
        /// The label reads "&lt;rank&gt; | &lt;size&gt;", for example "Einsteiger | 2.5 GB".
        /// </summary>
        private void UpdateDownloadHistory()
        {
            string rank = GetDownloadRank(totalDownloadedBytes);
            string size = FormatBytes(totalDownloadedBytes);
            DownloadHistoryLabel.Text = rank + " | " + size;
        }

        /// <summary>
        /// Checks from the top rank down, so the first threshold met wins. Example: 1.5 GB fails 5
        /// GB and passes 1 GB, giving "Einsteiger". 300 MB is below 1 GB but above 100 MB, giving
        /// "Neugierig". Anything under 1 MB, including 0, is "Frischling".
        /// </summary>
        private static string GetDownloadRank(long bytes)
        {
            double mb = bytes / (1024.0 * 1024.0);
            double gb = mb / 1024.0;
            if (gb >= 100) return "Legende";
            if (gb >= 50) return "Veteran";
            if (gb >= 20) return "Profi";
            if (gb >= 10) return "Erfahren";
            if (gb >= 5) return "Fortgeschritten";
            if (gb >= 1) return "Einsteiger";
            if (mb >= 100) return "Neugierig";
            if (mb >= 1) return "Anfänger";
            return "Frischling";
        }

        /// <summary>
        /// Uses binary units (1 KB = 1024 B). GB values get one decimal and smaller units get none.
        /// Example: 2,684,354,560 B gives "2.5 GB", 5,000,000 B (4.77 MB) gives "5 MB", 3000 B
        /// gives "3 KB", and 0 gives "0 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes >= 1073741824L) return $"{bytes / 1073741824.0:F1} GB";
            if (bytes >= 1048576L) return $"{bytes / 1048576.0:F0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        // Slider-Styling: Akzessoren mit 1-basiertem Index
        private void SetSliderBgEnabled(int n, bool v) { _sliderBgEnabled[n - 1] = v; }
        /// <summary>
        /// Each setter maps the 1-based slider number to index n-1, so slider 1 writes element 0. A
        /// number outside the collection's range throws.
        /// </summary>
        private void SetSliderBgRadius(int n, double v) { _sliderBgRadius[n - 1] = v; }
        private void SetSliderAuraEnabled(int n, bool v) { _sliderAuraEnabled[n - 1] = v; }
        private void SetSliderAuraColor(int n, string v) { _sliderAuraColor[n - 1] = v; }
        private void SetSliderAuraOpacity(int n, double v) { _sliderAuraOpacity[n - 1] = v; }

        /// <summary>
        /// Does nothing while the slider's background is disabled, so the border keeps whatever
        /// radius and effect it had.
        /// </summary>
        private void ApplySliderBgField(Border border, int n)
        {
            int i = n - 1;
            if (!_sliderBgEnabled[i]) return;
            border.CornerRadius = new CornerRadius(_sliderBgRadius[i]);
            if (_sliderAuraEnabled[i])
            {
                try
                {
                    // A blur of 18 at zero depth gives an even glow on all sides rather than an
                    // offset shadow. An unparsable colour string throws in ColorConverter, the
                    // catch swallows it, and the border keeps its previous effect.
                    border.Effect = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString(_sliderAuraColor[i]),
                        BlurRadius = 18,
                        ShadowDepth = 0,
                        Opacity = _sliderAuraOpacity[i]
                    };
                }
                catch { }
            }
        }

        // ─── Features ───
        private void ApplyFeaturesSettings()
        {
            // Any failure while wiring the strip is swallowed, so the window still loads without
            // the strip behaviour.
            try
            {
                var sv = FeaturesScrollViewer;
                if (sv == null) return;

                // With scrolling off, the viewer ignores the mouse entirely, so wheel and drag
                // have no effect.
                sv.IsHitTestVisible = FeaturesScrollEnabled;
                if (FeaturesPanel.Orientation == Orientation.Vertical)
                {
                    // In vertical layout, NaN lets the panel grow to its content and scroll up and
                    // down. In horizontal layout the height is fixed at 118 and only sideways
                    // scrolling is possible.
                    FeaturesPanel.Height = double.NaN;
                    sv.VerticalScrollBarVisibility = FeaturesScrollEnabled ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
                    sv.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    sv.PanningMode = PanningMode.VerticalOnly;
                }
                else
                {
                    FeaturesPanel.Height = 118;
                    sv.HorizontalScrollBarVisibility = FeaturesScrollEnabled ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
                    sv.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                    sv.PanningMode = PanningMode.HorizontalOnly;
                }

                // Panel klappt beim Drüberfahren auf / zieht beim Verlassen weg (nur ohne Scrollen)
                if (FeaturesHoverExpand && !FeaturesScrollEnabled)
                {
                    // Hover-expand works only without scrolling: hit testing turns on while the
                    // pointer is over the viewer and off when it leaves.
                    sv.MouseEnter += (s, e) => { sv.IsHitTestVisible = true; };
                    sv.MouseLeave += (s, e) => { sv.IsHitTestVisible = false; };
                }

                // Copied into the field that FeaturesAutoScrollTick reads, so a settings change
                // takes effect on the next tick.
                featuresAutoScrollOn = FeaturesAutoScroll;

                // genau einmal einhängen
                if (!featuresScrollHooked)
                {
                    // The flag is set before the handlers are attached and is never reset here, so
                    // later calls cannot stack a second set of wheel and drag handlers.
                    featuresScrollHooked = true;

                    // In horizontal layout the wheel scrolls sideways. A negative delta (wheel
                    // down) moves right, and the event is handled so the wheel does not reach the
                    // parent.
                    sv.PreviewMouseWheel += (s, e) =>
                    {
                        if (FeaturesPanel.Orientation == Orientation.Vertical) return;
                        if (e.Delta < 0) sv.LineRight();
                        else sv.LineLeft();
                        e.Handled = true;
                    };

                    sv.PreviewMouseLeftButtonDown += (s, e) =>
                    {
                        // Records the start point and both offsets on every press. The move
                        // handler measures the drag from here.
                        featDragStart = e.GetPosition(sv);
                        featDragOffset = sv.HorizontalOffset;
                        featDragOffsetY = sv.VerticalOffset;
                        featDragged = false;
                    };

                    sv.PreviewMouseMove += (s, e) =>
                    {
                        if (!featDragStart.HasValue || e.LeftButton != MouseButtonState.Pressed) return;
                        Point pos = e.GetPosition(sv);
                        double dx = pos.X - featDragStart.Value.X;
                        double dy = pos.Y - featDragStart.Value.Y;
                        // A drag begins only after the pointer moves more than 8 pixels on either
                        // axis. Smaller moves stay clicks for the items inside, and the mouse is
                        // captured only once a real drag starts.
                        if (!featDragged && (Math.Abs(dx) > 8 || Math.Abs(dy) > 8))
                        {
                            featDragged = true;
                            sv.CaptureMouse();
                        }
                        if (featDragged)
                        {
                            if (FeaturesPanel.Orientation == Orientation.Vertical)
                            {
                                sv.ScrollToVerticalOffset(featDragOffsetY - dy);
                                return;
                            }
                            // The start offset minus the pointer movement makes the content follow
                            // the pointer. Example: start offset 100, drag 30 px right, new offset
                            // 70.
                            sv.ScrollToHorizontalOffset(featDragOffset - dx);
                        }
                    };

                    sv.PreviewMouseLeftButtonUp += (s, e) =>
                    {
                        // After a drag, the release is marked handled so the item under the
                        // pointer does not also receive a click. The state is then cleared for the
                        // next press.
                        if (featDragged) e.Handled = true;
                        featDragStart = null;
                        featDragged = false;
                        sv.ReleaseMouseCapture();
                    };
                }
            }
            catch { }
        }

        /// <summary>
        /// Advances the strip by FeaturesScrollSpeed times AnimScale33 each tick. It pauses while
        /// the pointer is over the strip and jumps back to 0 once the end is reached. Example:
        /// speed 1 with the offset 0.5 before ScrollableWidth gives x &gt;= ScrollableWidth, so the
        /// strip restarts at 0.
        /// </summary>
        private void FeaturesAutoScrollTick()
        {
            if (!featuresAutoScrollOn) return;
            var sv = FeaturesScrollViewer;
            if (sv == null) return;
            if (sv.IsMouseOver) return;

            if (FeaturesPanel.Orientation == Orientation.Vertical)
            {
                double y = sv.VerticalOffset + FeaturesScrollSpeed * AnimScale33;
                sv.ScrollToVerticalOffset(y >= sv.ScrollableHeight ? 0 : y);
                return;
            }
            double x = sv.HorizontalOffset + FeaturesScrollSpeed * AnimScale33;
            sv.ScrollToHorizontalOffset(x >= sv.ScrollableWidth ? 0 : x);
        }

        // ─── News ───
        private void LoadNewsForGame(string gameName)
        {
            // A game without a mapped news folder falls back to the "Dashboard" category.
            string folder = GameNewsFolderMap.TryGetValue(gameName, out var mapped) ? mapped : "Dashboard";
            LoadNewsForCategory(folder);
        }

        private void LoadNews()
        {
            LoadNewsForCategory("Dashboard");
        }

        private void LoadNewsForCategory(string category)
        {
            LoadNewsFromRemote(category);
        }

        public void Log(string msg)
        {
            // Each line gets a millisecond timestamp. Write errors are swallowed, so logging can
            // never break the caller.
            try { File.AppendAllText(LogFile, $"{DateTime.Now:HH:mm:ss.fff} {msg}\n"); } catch {}
        }

        // ─── Spielstart ───
        private void BtnPlay_Click(object sender, RoutedEventArgs e)
        {
            // Nothing starts without a selected game. The user gets a hint bubble instead.
            if (string.IsNullOrEmpty(currentGameName))
            {
                ShowHintBubble("Bitte zuerst ein Spiel auswählen!", true, false, false, false, false, false, null, null, false, false);
                return;
            }

            // A stored path is reused only if the file still exists. Otherwise the user picks the
            // game folder, a starter file is chosen from it, and the result is stored and saved,
            // so the prompt appears only once per game.
            string path = gamePaths.TryGetValue(currentGameName, out var stored) ? stored : "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                var dlg = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = currentGameName + " - Spielordner wählen",
                    Multiselect = false
                };
                // Cancelling the folder dialog, or confirming it without a folder, ends the launch
                // with no message.
                if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.FolderName)) return;

                path = PickStarterFile(dlg.FolderName, currentGameName) ?? "";
                if (string.IsNullOrEmpty(path))
                {
                    MessageBox.Show("Keine .bat/.exe im Ordner gefunden:\n" + dlg.FolderName, "Kein Starter", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                gamePaths[currentGameName] = path;
                SaveSettings();
            }

            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                // Cancelling the nickname dialog returns null and cancels the whole launch. A
                // confirmed name is written before the game starts so the game can read it.
                if (NeedsNickPrompt(currentGameName, path))
                {
                    string nick = AskNickname(currentGameName);
                    if (nick == null) return;
                    WriteNickFile(currentGameName, nick);
                }
                try
                {
                    // Shell execute lets .bat files and other associated types start. The working
                    // directory is the starter's folder, so the game's relative paths resolve.
                    Process.Start(new ProcessStartInfo(path)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(path)
                    });
                    // Standby runs only after Process.Start returns without throwing. A failed
                    // start leaves the launcher visible and shows the error.
                    EnterGameStandby(path);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Starten:\n" + ex.Message, "Start fehlgeschlagen", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else if (!string.IsNullOrEmpty(path))
            {
                MessageBox.Show("Pfad nicht gefunden:\n" + path, "Datei fehlt", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Game-Standby: Timer anhalten, Fenster verstecken, bis das Spiel beendet ist
        private void EnterGameStandby(string gamePath)
        {
            // The flag is set before the watcher starts, because the watcher's loop runs only
            // while it is true. The stored folder is what the watcher matches processes against.
            _gameStandby = true;
            _gameStandbyDir = Path.GetDirectoryName(gamePath) ?? "";
            try { masterTimer?.Stop(); } catch { }
            try { sysInfoTimer?.Stop(); } catch { }
            try { chatRefreshTimer?.Stop(); } catch { }
            try { sliderRefreshTimer?.Stop(); } catch { }
            try { slider1SwitchTimer?.Stop(); } catch { }
            try { hintHideTimer?.Stop(); } catch { }
            // Hides the window rather than closing it. ExitGameStandby shows it again.
            Hide();
            Task.Run(GameStandbyWatcher);
        }

        private void GameStandbyWatcher()
        {
            // The first check waits 5 s, giving the game time to start its process before absence
            // is counted.
            System.Threading.Thread.Sleep(5000);
            int misses = 0;
            while (_gameStandby)
            {
                bool running = false;
                try
                {
                    string dir = _gameStandbyDir;
                    if (!string.IsNullOrEmpty(dir))
                    {
                        // Looks for any process whose executable path starts with the game folder,
                        // so starters that spawn other programs from that folder still count as
                        // running. MainModule can throw for processes that cannot be inspected,
                        // and those are skipped.
                        foreach (var proc in Process.GetProcesses())
                        {
                            try
                            {
                                string file = null;
                                try { file = proc.MainModule?.FileName; } catch { }
                                if (!string.IsNullOrEmpty(file) && file.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                                {
                                    running = true;
                                    break;
                                }
                            }
                            catch { }
                            finally
                            {
                                try { proc.Dispose(); } catch { }
                            }
                        }
                    }
                }
                catch { }

                // Standby ends only after two checks in a row find nothing, 3 s apart. Example:
                // found, then missing (misses = 1), then missing (misses = 2), then exit. A single
                // missed check between game processes does not bring the launcher back.
                if (running)
                {
                    misses = 0;
                }
                else if (++misses >= 2)
                {
                    // The watcher runs on a pool thread, so the window work is posted to the UI
                    // dispatcher, and the watcher then ends.
                    try { Dispatcher.BeginInvoke(new Action(() => ExitGameStandby())); } catch { }
                    return;
                }
                System.Threading.Thread.Sleep(3000);
            }
        }

        private void ExitGameStandby()
        {
            // The guard makes a second call harmless. Clearing the flag also stops any watcher
            // still looping.
            if (!_gameStandby) return;
            _gameStandby = false;
            // Restarts the master, system info, chat and slider refresh timers.
            try { masterTimer?.Start(); } catch { }
            try { sysInfoTimer?.Start(); } catch { }
            try { chatRefreshTimer?.Start(); } catch { }
            try { sliderRefreshTimer?.Start(); } catch { }
            // A minimized window is restored before showing, so Activate actually brings it to the
            // front.
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
            Show();
            Activate();
        }

        // ─── Nickname ───
        private static string NickDirFor(string gameName)
        {
            // Every name starting with "Minecraft" shares the folder "FoDMC". Other names keep
            // only letters and digits after "FenveRa". Example: "Space Game 2" gives
            // "FenveRaSpaceGame2", and a name with no letters or digits gives "FenveRaGame".
            if (gameName.StartsWith("Minecraft", StringComparison.OrdinalIgnoreCase))
                return "FoDMC";
            string clean = new string(gameName.Where(char.IsLetterOrDigit).ToArray());
            return "FenveRa" + (clean.Length > 0 ? clean : "Game");
        }

        private static string NickFileFor(string gameName)
        {
            // The file lives at LocalApplicationData\<folder>\nick.txt, so AskNickname and
            // WriteNickFile always agree on its location.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), NickDirFor(gameName), "nick.txt");
        }

        private static bool NeedsNickPrompt(string gameName, string gamePath)
        {
            // Asks when the game name starts with "Minecraft", or when the path contains
            // "minecraft" anywhere, case-insensitively.
            return gameName.StartsWith("Minecraft", StringComparison.OrdinalIgnoreCase)
                || gamePath.IndexOf("minecraft", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void WriteNickFile(string gameName, string nick)
        {
            try
            {
                string file = NickFileFor(gameName);
                // Creates any missing folders, so the first save for a game works. Errors are only
                // logged, and the launch still goes ahead.
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, nick.Trim());
                Log("Nickname gespeichert: " + file);
            }
            catch (Exception ex)
            {
                Log("Nick-Datei Fehler: " + ex.Message);
            }
        }

        private string AskNickname(string gameName)
        {
            // The box is prefilled with the saved nickname, if one can be read, so confirming
            // keeps it.
            string file = NickFileFor(gameName);
            string current = "";
            try
            {
                if (File.Exists(file))
                    current = File.ReadAllText(file).Trim();
            }
            catch { }

            var tb = new TextBox
            {
                Text = current,
                FontSize = 14,
                Padding = new Thickness(8, 4, 8, 4),
                Background = new SolidColorBrush(Color.FromRgb(30, 8, 8)),
                Foreground = Brushes.White,
                CaretBrush = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(127, 29, 29)),
                Margin = new Thickness(10, 10, 10, 4)
            };
            var hint = new TextBlock
            {
                Text = "",
                Foreground = Brushes.OrangeRed,
                FontSize = 11,
                Margin = new Thickness(10, 0, 10, 4),
                TextWrapping = TextWrapping.Wrap
            };
            // IsDefault makes Enter press OK. IsCancel makes Esc or Abbrechen close the dialog
            // with a false result, leaving nickResult null.
            var okButton = new Button { Content = "OK", Width = 90, Margin = new Thickness(6), IsDefault = true };
            var cancelButton = new Button { Content = "Abbrechen", Width = 90, Margin = new Thickness(6), IsCancel = true };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 8)
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(tb);
            Grid.SetRow(hint, 1);
            grid.Children.Add(hint);
            Grid.SetRow(buttons, 2);
            grid.Children.Add(buttons);

            var win = new Window
            {
                Title = "Nickname - " + gameName,
                Width = 380,
                Height = 175,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(20, 5, 5)),
                Content = grid
            };

            string nickResult = null;
            okButton.Click += (s, ev) =>
            {
                string nick = tb.Text.Trim();
                // A blank or space-only name shows the hint and keeps the dialog open. Only a
                // non-empty trimmed name is returned.
                if (nick.Length == 0)
                {
                    hint.Text = "Nickname darf nicht leer sein.";
                    return;
                }
                nickResult = nick;
                // Setting DialogResult closes the modal window and returns control to ShowDialog
                // below.
                win.DialogResult = true;
            };

            tb.SelectAll();
            tb.Focus();
            win.ShowDialog();
            // Returns null when the dialog was cancelled or closed. Callers treat null as an
            // abort.
            return nickResult;
        }

        private string PickGameForNick(List<string> games)
        {
            var list = new ListBox
            {
                Margin = new Thickness(10),
                Background = new SolidColorBrush(Color.FromRgb(30, 8, 8)),
                Foreground = Brushes.White,
                FontSize = 13,
                ItemsSource = games,
                SelectedIndex = 0
            };
            var okButton = new Button { Content = "OK", Width = 90, Margin = new Thickness(6), IsDefault = true };
            var cancelButton = new Button { Content = "Abbrechen", Width = 90, Margin = new Thickness(6), IsCancel = true };

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 6, 8)
            };
            buttons.Children.Add(okButton);
            buttons.Children.Add(cancelButton);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Children.Add(list);
            Grid.SetRow(buttons, 1);
            grid.Children.Add(buttons);

            var win = new Window
            {
                Title = "Nickname ändern - Spiel wählen",
                Width = 380,
                Height = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize,
                Background = new SolidColorBrush(Color.FromRgb(20, 5, 5)),
                Content = grid
            };

            okButton.Click += (s, ev) => { win.DialogResult = true; };
            // A double-click confirms the clicked game the same way OK does.
            list.MouseDoubleClick += (s, ev) => { win.DialogResult = true; };

            // Returns null on cancel. The selected item is the game name string from the list
            // passed in.
            if (win.ShowDialog() != true) return null;
            return list.SelectedItem as string;
        }

        private void BtnNickChange_Click(object sender, RoutedEventArgs e)
        {
            OptionsMenuPanel.Visibility = Visibility.Collapsed;
            // Only games with a stored path are offered, sorted without regard to case.
            var games = gamePaths
                .Where(kv => !string.IsNullOrEmpty(kv.Value))
                .Select(kv => kv.Key)
                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (games.Count == 0)
            {
                // With no games set up, the user gets a hint instead of an empty picker.
                ShowHintBubble("Keine Spiele eingerichtet", true, false, false, false, false, false, null, null, false, false);
                return;
            }
            string game = PickGameForNick(games);
            if (game == null) return;
            string nick = AskNickname(game);
            if (nick == null) return;
            // Runs the same picker, dialog and write steps as a launch, but changes only the
            // nickname and starts nothing.
            WriteNickFile(game, nick);
            ShowHintBubble("Nickname gespeichert: " + nick, false, false, true, false, false, false, null, null, false, false);
        }

        private void SaveSettings()
        {
            try
            {
                // The JSON property names are fixed here, so whatever code loads the file must use
                // the same names. The whole file is rewritten on every save.
                string json = JsonSerializer.Serialize(new
                {
                    CurrentGameName = currentGameName,
                    GamePaths = gamePaths,
                    CustomGames = customGameNames,
                    TotalDownloadedBytes = totalDownloadedBytes,
                    AnimationsEnabled = animationsEnabled
                }, new JsonSerializerOptions { WriteIndented = true });
                // A failed write is swallowed, so the in-memory settings stay as they are but are
                // not saved.
                File.WriteAllText(SettingsFile, json);
            }
            catch { }
        }
    }
}
