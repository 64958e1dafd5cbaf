/*
 * Handles the window's mouse input, title-bar buttons and the flows behind the options and game
 * menus. While the grid overlay built by BuildGridOverlay is visible, moving the mouse shows
 * cursor coordinates, and a left-button drag draws a selection whose position and size can be
 * copied to the clipboard by clicking its label. A left click outside an open game or options menu
 * closes it. The option buttons set pathChangeMode, fullClientMode or resetMode and then open the
 * shared game menu. ResetGame and ResetAll delete install marker files and saved paths and save
 * the settings. RefreshGameMenuVisibility fills that menu for the mode; a chosen family opens
 * VersionSelectionWindow, whose pick reaches SetSelectedGame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using LandeRia.Web;

namespace LandeRia;

public partial class MainWindow
{

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // Coordinates and drag feedback only appear while the grid is visible.
        if (GridOverlay.Visibility != Visibility.Visible) return;

        var pos = e.GetPosition(this);
        // Coordinates are truncated to whole pixels, and the bubble sits 12 px right of and below
        // the cursor so it does not cover the pointer.
        int px = (int)pos.X, py = (int)pos.Y;
        CoordText.Text = $"X:{px} Y:{py}";
        Canvas.SetLeft(CoordBubble, px + 12);
        Canvas.SetTop(CoordBubble, py + 12);

        if (isDragging)
        {
            // The rectangle is normalized so dragging in any direction gives positive sizes: from
            // (100,80) to (40,120) yields X 40, Y 80, W 60, H 40.
            double x = Math.Min(dragStart.X, pos.X), y = Math.Min(dragStart.Y, pos.Y);
            double w = Math.Abs(pos.X - dragStart.X), h = Math.Abs(pos.Y - dragStart.Y);
            Canvas.SetLeft(SelectionRect, x); Canvas.SetTop(SelectionRect, y);
            SelectionRect.Width = w; SelectionRect.Height = h;
            SelectionRect.Visibility = Visibility.Visible;
            SelectionText.Text = $"X:{(int)x} Y:{(int)y}  W:{(int)w} H:{(int)h}";
            // The measurement label sits 22 px above the rectangle's top edge.
            Canvas.SetLeft(SelectionResult, x); Canvas.SetTop(SelectionResult, y - 22);
            SelectionResult.Visibility = Visibility.Visible;
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (GridOverlay.Visibility == Visibility.Visible)
        {
            // A drag only starts while the grid is visible; starting one hides the previous
            // measurement.
            dragStart = e.GetPosition(this);
            isDragging = true;
            SelectionResult.Visibility = Visibility.Collapsed;
        }
        // App-Menü schließen, wenn Klick außerhalb
        if (GameMenuPanel.Visibility == Visibility.Visible)
        {
            // The click position is taken relative to the menu, so any coordinate outside 0 to
            // ActualWidth or ActualHeight means the click landed outside it; closing the menu also
            // ends path-change mode.
            var pos = e.GetPosition(GameMenuPanel);
            if (pos.X < 0 || pos.X > GameMenuPanel.ActualWidth ||
                pos.Y < 0 || pos.Y > GameMenuPanel.ActualHeight)
            {
                GameMenuPanel.Visibility = Visibility.Collapsed;
                pathChangeMode = false;
            }
        }
        // Optionsmenü schließen wenn Klick daneben
        if (OptionsMenuPanel.Visibility == Visibility.Visible)
        {
            var optPos = e.GetPosition(OptionsMenuPanel);
            if (optPos.X < 0 || optPos.X > OptionsMenuPanel.ActualWidth ||
                optPos.Y < 0 || optPos.Y > OptionsMenuPanel.ActualHeight)
            {
                OptionsMenuPanel.Visibility = Visibility.Collapsed;
            }
        }
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        // The release position gives the final measurement; the rectangle keeps its size from the
        // last mouse move.
        if (isDragging)
        {
            isDragging = false;
            var pos = e.GetPosition(this);
            double x = Math.Min(dragStart.X, pos.X), y = Math.Min(dragStart.Y, pos.Y);
            double w = Math.Abs(pos.X - dragStart.X), h = Math.Abs(pos.Y - dragStart.Y);
            SelectionText.Text = $"X:{(int)x} Y:{(int)y}  W:{(int)w} H:{(int)h}";
            Canvas.SetLeft(SelectionResult, x); Canvas.SetTop(SelectionResult, y - 22);
            SelectionResult.Visibility = Visibility.Visible;
        }
        base.OnMouseLeftButtonUp(e);
    }

    private void SelectionResult_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Clipboard access can throw while another process holds the clipboard; that error is
        // ignored and the selection is cleared either way.
        try { Clipboard.SetText(SelectionText.Text); } catch { }
        SelectionRect.Visibility = Visibility.Collapsed;
        SelectionResult.Visibility = Visibility.Collapsed;
    }

    private void BuildGridOverlay()
    {
        // Lines are drawn every 25 px across a 1023 × 632 area. Every 50 px the line is brighter
        // and thicker and gets a yellow label tagged like "x100"; no label is drawn at 0.
        for (int x = 0; x <= 1023; x += 25)
        {
            var line = new Line { X1 = x, Y1 = 0, X2 = x, Y2 = 632,
                Stroke = x % 50 == 0 ? Brushes.Red : Brushes.DarkRed, StrokeThickness = x % 50 == 0 ? 0.6 : 0.3,
                Opacity = 0.5 };
            GridOverlay.Children.Add(line);
            if (x % 50 == 0 && x > 0)
            {
                var lbl = new TextBlock { Text = x.ToString(), Foreground = Brushes.Yellow, FontSize = 8, Tag = $"x{x}" };
                Canvas.SetLeft(lbl, x + 1); Canvas.SetTop(lbl, 1);
                GridOverlay.Children.Add(lbl);
            }
        }
        for (int y = 0; y <= 632; y += 25)
        {
            var line = new Line { X1 = 0, Y1 = y, X2 = 1023, Y2 = y,
                Stroke = y % 50 == 0 ? Brushes.Red : Brushes.DarkRed, StrokeThickness = y % 50 == 0 ? 0.6 : 0.3,
                Opacity = 0.5 };
            GridOverlay.Children.Add(line);
            if (y % 50 == 0 && y > 0)
            {
                var lbl = new TextBlock { Text = y.ToString(), Foreground = Brushes.Yellow, FontSize = 8, Tag = $"y{y}" };
                Canvas.SetLeft(lbl, 1); Canvas.SetTop(lbl, y + 1);
                GridOverlay.Children.Add(lbl);
            }
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only single clicks start a window drag, so a double click on the title bar does not
        // drag.
        if (e.ClickCount == 1) DragMove();
    }
    private void BtnInfo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new CopyrightWindow { Owner = this };
        dlg.ShowDialog();
    }
    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Shuts down the whole application, not only this window.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Application.Current.Shutdown();

    private async void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = Visibility.Collapsed;
        GameMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = Visibility.Collapsed;
        // Without an update manager the menus are closed but nothing is started.
        if (updateManager == null) return;
        ShowUpdateStatus("Launcher-Neuinstallation wird vorbereitet…");
        // A check that fails, or finds no launcher file to install, is reported in the bubble.
        bool started = false;
        try { started = await updateManager.CheckLauncherSelfUpdateAsync(true); }
        catch { }
        if (!started) ShowHintBubble("Launcher-Neuinstallation fehlgeschlagen.", error: true);
    }

    private void BtnOptions_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = OptionsMenuPanel.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
        // Closing the options menu also hides the full-download panel.
        if (OptionsMenuPanel.Visibility != Visibility.Visible)
            FullDlPanel.Visibility = Visibility.Collapsed;
    }

    private void ShowGameMenuBesideOptions()
    {
        Canvas.SetLeft(GameMenuPanel, 190);
        Canvas.SetTop(GameMenuPanel, 42);
        RefreshGameMenuVisibility();
        GameMenuPanel.Visibility = Visibility.Visible;
        // In path-change or full-client mode, an empty menu means nothing is left to choose, so a
        // hint is shown instead.
        if ((pathChangeMode || fullClientMode) && GameMenuItems.Children.Count == 0)
            ShowHintBubble("Alle Spiele bereits eingerichtet", centerBox: true, boxWidth: 262, boxHeight: 210);
    }

    private void BtnChangePath_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = Visibility.Collapsed;
        GameMenuPanel.Visibility = Visibility.Collapsed;
        // Only when every catalog game already has a path and no custom games exist is there
        // nothing to set up.
        if (GameCatalog.All(g => HasGamePath(g.EnFolder)) && customGameNames.Count == 0)
        {
            ShowHintBubble("Alle Spiele bereits eingerichtet", centerBox: true, boxWidth: 262, boxHeight: 210);
            return;
        }
        // Exactly one mode is active when the game menu opens for path changes.
        pathChangeMode = true; fullClientMode = false; resetMode = false;
        ShowGameMenuBesideOptions();
    }

    private void BtnFullDownloads_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = Visibility.Collapsed;
        GameMenuPanel.Visibility = Visibility.Collapsed;
        new DownloadBrowser(this).Show();
    }

    private void BtnFullDlBrowser_Click(object sender, RoutedEventArgs e)
    {
        FullDlPanel.Visibility = Visibility.Collapsed;
        Process.Start(new ProcessStartInfo("https://game-portal.example/downloads") { UseShellExecute = true });
    }

    private void BtnFullDlLauncher_Click(object sender, RoutedEventArgs e)
    {
        FullDlPanel.Visibility = Visibility.Collapsed;
        fullClientMode = true; resetMode = false; pathChangeMode = false;
        ShowGameMenuBesideOptions();
    }

    private void BtnResetSaved_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = Visibility.Collapsed;
        resetMode = true;
        ShowGameMenuBesideOptions();
        ShowHintBubble("Spiel zum Zurücksetzen wählen (oder 'Alle')", false, false, false, false, true);
    }

    private void ResetGame(string gameName)
    {
        // The stored path points to a file, so the marker files are deleted in its directory, both
        // at AppPaths.MarkerPath and directly in the directory. Each delete is wrapped so one
        // failure does not stop the others.
        if (gamePaths.TryGetValue(gameName, out var path) && !string.IsNullOrEmpty(path))
        {
            var gameDir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(gameDir))
            {
                foreach (var marker in new[] { ".fenvera_installed", ".fenvera_full_installed" })
                {
                    try { File.Delete(AppPaths.MarkerPath(marker, gameDir)); } catch { }
                    try { File.Delete(System.IO.Path.Combine(gameDir, marker)); } catch { }
                }
            }
        }
        // The name is removed from both collections even when no usable path was stored.
        gamePaths.Remove(gameName);
        customGameNames.Remove(gameName);
        SaveSettings();
        Log($"Reset: {gameName} - Pfad + Install-Marker gelöscht");
        ShowUpdateStatus($"{gameName}: Pfad & Install-Status zurÜckgesetzt.");
        // Resetting the selected game also clears the selection, saves again, and returns the news
        // view to the dashboard.
        if (currentGameName == gameName)
        {
            currentGameName = "";
            SaveSettings();
            UpdatePlayBubble(); LoadNewsForCategory("Dashboard");
        }
    }

    private void ResetAll()
    {
        // A snapshot of the names drives the loop and later supplies the count for the log line.
        var gameNames = gamePaths.Keys.ToList();
        foreach (var gn in gameNames)
        {
            // Entries with no usable path or directory have no markers removed, but they are still
            // cleared below.
            if (!gamePaths.TryGetValue(gn, out var path) || string.IsNullOrEmpty(path))
                continue;
            var gameDir = System.IO.Path.GetDirectoryName(path);
            if (string.IsNullOrEmpty(gameDir))
                continue;

            foreach (var marker in new[] { ".fenvera_installed", ".fenvera_full_installed" })
            {
                try { File.Delete(AppPaths.MarkerPath(marker, gameDir)); } catch { }
                try { File.Delete(System.IO.Path.Combine(gameDir, marker)); } catch { }
            }
        }

        gamePaths.Clear(); customGameNames.Clear(); currentGameName = "";
        SaveSettings(); UpdatePlayBubble();
        LoadNewsForCategory("Dashboard");
        Log($"Reset: ALLE Spiele ({gameNames.Count}) - Pfade + Install-Marker gelöscht");
        ShowHintBubble("Alle Spiele zurückgesetzt.", false, false, false, true);
    }
    private void BtnGames_Click(object sender, RoutedEventArgs e)
    {
        OptionsMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = Visibility.Collapsed;
        // Ohne Modus listet das Spielmenü die bereits eingerichteten Spiele zur Auswahl.
        pathChangeMode = false; fullClientMode = false; resetMode = false;
        ShowGameMenuBesideOptions();
    }

    private void BtnFullDlPanel_Click(object sender, RoutedEventArgs e)
    {
        GameMenuPanel.Visibility = Visibility.Collapsed;
        FullDlPanel.Visibility = FullDlPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private void CancelUpdate_Click(object sender, RoutedEventArgs e) => updateManager?.CancelAll();

    // Chat-Leiste: öffnet das Chatfenster (nur eines zugleich).
    private void ChatBorder_Click(object sender, MouseButtonEventArgs e)
    {
        if (chatWindow != null) { chatWindow.Activate(); return; }
        chatWindow = new ChatWindow { Owner = this, ChatUrl = ChatWindowUrl };
        chatWindow.Closed += (s, a) => chatWindow = null;
        chatWindow.Show();
    }

    public bool HasGamePath(string gameName) => gamePaths.TryGetValue(gameName, out var p) && !string.IsNullOrEmpty(p);

    private static string PickStarterFile(string folder, string gameName)
        => UpdateManager.FindStarter(folder, gameName.StartsWith("WoW", StringComparison.OrdinalIgnoreCase));

    private void SetBackground(string file)
    {
        // Ein fehlendes Bild lässt den bisherigen Hintergrund stehen.
        try { Background = new ImageBrush(new BitmapImage(new Uri("pack://application:,,,/" + file))) { Stretch = Stretch.UniformToFill }; }
        catch { }
    }

    /// <summary>
    /// Wählt ein Spiel aus: Hintergrund, Spiel-Button und News folgen ihm; persist: false lässt
    /// die gespeicherte Auswahl unverändert. Ein Spiel mit Pfad wird gleich auf Updates geprüft.
    /// </summary>
    public void SetSelectedGame(string name, string version, string bgFile, bool persist = true)
    {
        currentGameName = name;
        Log($"Spiel gewählt: {name} {version}");
        SetBackground(bgFile);
        if (persist) SaveSettings();
        UpdatePlayBubble();
        LoadNewsForGame(name);
        if (HasGamePath(name)) TriggerUpdateCheck();
    }

    /// <summary>
    /// Fragt den Spielordner und speichert dessen Starter. folderOnly (Vollclient): der noch leere
    /// Zielordner genügt; TriggerUpdateCheck übernimmt den Starter nach der Installation.
    /// </summary>
    private bool AskGamePath(string game, bool folderOnly)
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = game + " - Spielordner wählen", Multiselect = false };
        if (dlg.ShowDialog() != true || string.IsNullOrEmpty(dlg.FolderName)) return false;
        string path = PickStarterFile(dlg.FolderName, game) ?? (folderOnly ? dlg.FolderName + System.IO.Path.DirectorySeparatorChar : null);
        if (path == null)
        {
            MessageBox.Show("Keine .bat/.exe im Ordner gefunden:\n" + dlg.FolderName, "Kein Starter", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
        gamePaths[game] = path;
        SaveSettings();
        return true;
    }

    /// <summary>
    /// Füllt das Spielmenü für den gesetzten Modus: resetMode listet die Spiele mit Pfad und
    /// "Alle"; pathChangeMode/fullClientMode die Familien mit noch nicht eingerichteter Edition,
    /// sonst die mit eingerichteter. Die Versionsauswahl nutzt dieselbe Regel als gateMode.
    /// </summary>
    private void RefreshGameMenuVisibility()
    {
        GameMenuItems.Children.Clear();
        void Add(string label, Action onClick)
        {
            var btn = new Button { Content = label, Margin = new Thickness(0, 2, 0, 2) };
            btn.Click += (s, e) => { GameMenuPanel.Visibility = Visibility.Collapsed; onClick(); };
            GameMenuItems.Children.Add(btn);
        }
        if (resetMode)
        {
            foreach (var game in gamePaths.Where(kv => !string.IsNullOrEmpty(kv.Value)).Select(kv => kv.Key).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList())
                Add(game, () => ResetGame(game));
            if (GameMenuItems.Children.Count > 0) Add("Alle", ResetAll);
            return;
        }
        bool setup = pathChangeMode || fullClientMode;
        foreach (var family in GameCatalog.GroupBy(g => g.Game))
        {
            if (!family.Any(g => HasGamePath(g.EnFolder) != setup)) continue;
            // Nummer der Spielfamilie, wie sie VersionSelectionWindow erwartet
            int selection = family.Key switch { "World of Warcraft" => 1, "FlyFF" => 2, "Aion" => 3, "Minecraft" => 4, _ => 5 };
            bool full = fullClientMode;
            Add(family.Key, () =>
            {
                bool picked = new VersionSelectionWindow(selection, this, setup ? 2 : 0) { Owner = this }.ShowDialog() == true;
                if (setup && picked && !HasGamePath(currentGameName) && AskGamePath(currentGameName, full))
                    TriggerUpdateCheck(full);
            });
        }
    }

    // Faktion beitreten: Anmeldeseite des Portals im Browser öffnen.
    private void JoinFactionViaSignup()
    {
        try { Process.Start(new ProcessStartInfo("https://game-portal.example/signup") { UseShellExecute = true }); } catch { }
    }

    private void SetStatus(string text) => ShowHintBubble(text, blue: true);
}
