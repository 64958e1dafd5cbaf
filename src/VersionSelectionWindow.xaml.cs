/*
 * Lets the user pick one edition of the game given by gameSelection and reports the pick to the
 * owning MainWindow. SetupButtons labels the buttons, then Gate shows or hides each one based on
 * whether MainWindow knows an install path for it. A click combines the button's Tag number with
 * gameSelection to choose a name, version string and background image, passes them to
 * SetSelectedGame and closes the dialog with DialogResult true. If no button is left visible, the
 * dialog closes itself once it has loaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LandeRia
{
    public partial class VersionSelectionWindow : Window
    {
        /// <summary>
        /// Values 1 to 5 pick a game in SetupButtons and VersionBtn_Click; any other value matches
        /// no case, so Btn1 to Btn4 stay visible with no content.
        /// </summary>
        private int gameSelection;
        private MainWindow mainWindow;
        /// <summary>
        /// 1 shows every gated button, 2 shows only those without a known path, and any other value
        /// shows only those with a known path.
        /// </summary>
        private int gateMode;

        public VersionSelectionWindow(int gameSelection, MainWindow main, int gateMode = 0)
        {
            InitializeComponent();
            this.gameSelection = gameSelection;
            this.mainWindow = main;
            this.gateMode = gateMode;

            // A failed icon load is swallowed, so the window opens without this icon instead of
            // failing to construct.
            try { this.Icon = new BitmapImage(new Uri("pack://application:,,,/app.ico")); } catch { }
            SetupButtons();
        }

        private void Gate(Button btn, string gameName)
        {
            bool available = mainWindow.HasGamePath(gameName);

            switch (gateMode)
            {
                case 1: btn.Visibility = Visibility.Visible; break;
                // Inverted on purpose: with gateMode 2 and HasGamePath("WoW TBC") true, Btn2 is
                // collapsed, while with gateMode 0 it would be shown.
                case 2: btn.Visibility = available ? Visibility.Collapsed : Visibility.Visible; break;
                default: btn.Visibility = available ? Visibility.Visible : Visibility.Collapsed; break;
            }
        }

        /// <summary>
        /// Only Btn1 to Btn4 are checked, because Btn5 to Btn8 start collapsed in XAML and nothing
        /// here changes them.
        /// </summary>
        private bool AnyVisible() => Btn1.Visibility == Visibility.Visible || Btn2.Visibility == Visibility.Visible || Btn3.Visibility == Visibility.Visible || Btn4.Visibility == Visibility.Visible;

        private void SetupButtons()
        {
            switch (gameSelection)
            {
                case 1:
                    Btn1.Content = "WoW Classic";
                    Btn2.Content = "WoW TBC";
                    Btn3.Content = "WoW Legion";
                    Btn4.Content = "WoW Cataclysm";
                    Gate(Btn1, "WoW Classic"); Gate(Btn2, "WoW TBC"); Gate(Btn3, "WoW Legion"); Gate(Btn4, "WoW Cataclysm");
                    break;
                case 2:
                    // Single-edition games use only Btn1, so after collapsing the rest, Gate on
                    // Btn1 alone decides whether the dialog stays open.
                    Btn1.Content = "FlyFF - Pfad angeben"; Btn2.Visibility = Visibility.Collapsed; Btn3.Visibility = Visibility.Collapsed; Btn4.Visibility = Visibility.Collapsed;
                    Gate(Btn1, "FlyFF");
                    break;
                case 3:
                    Btn1.Content = "Aion - Pfad angeben"; Btn2.Visibility = Visibility.Collapsed; Btn3.Visibility = Visibility.Collapsed; Btn4.Visibility = Visibility.Collapsed;
                    Gate(Btn1, "Aion");
                    break;
                case 4:
                    Btn1.Content = "Minecraft - Pfad"; Btn2.Visibility = Visibility.Collapsed; Btn3.Visibility = Visibility.Collapsed; Btn4.Visibility = Visibility.Collapsed;
                    Gate(Btn1, "Minecraft");
                    break;
                case 5:
                    Btn1.Content = "GTA San Andreas";Btn2.Content = "GTA IV";Btn3.Visibility = Visibility.Collapsed;Btn4.Visibility = Visibility.Collapsed;
                    Gate(Btn1, "GTA San Andreas"); Gate(Btn2, "GTA IV");
                    break;
            }

            // The close waits for Loaded so it runs after the window has been shown rather than
            // during construction.
            if (!AnyVisible()) Loaded += (s, e) => Close();
        }

        private void VersionBtn_Click(object sender, RoutedEventArgs e)
        {
            // Tags "1" to "8" come from the XAML; a sender that is not a button, or a tag that is
            // not a number, returns without closing.
            if (sender is not Button btn || !int.TryParse(btn.Tag?.ToString(), out int choice)) return;

            switch (gameSelection)
            {
                case 1:
                    switch (choice)
                    {
                        case 1: mainWindow.SetSelectedGame("WoW Classic", "1.12", "bg_wow_classic.jpg"); break;
                        case 2: mainWindow.SetSelectedGame("WoW TBC", "2.4.3", "bg_wow_tbc.jpg"); break;
                        case 3: mainWindow.SetSelectedGame("WoW Legion", "7.3.5", "bg_wow_wotlk.jpg"); break;
                        case 4: mainWindow.SetSelectedGame("WoW Cataclysm", "4.3.4", "bg_wow_cata.jpg"); break;
                        default: Close(); return;
                    }
                    break;
                // For single-edition games the button number is ignored and the version string is
                // left empty.
                case 2: mainWindow.SetSelectedGame("FlyFF", "", "bg_flyff.jpg"); break;
                case 3: mainWindow.SetSelectedGame("Aion", "", "bg_aion.jpg"); break;
                case 4: mainWindow.SetSelectedGame("Minecraft", "", "bg_mc.jpg"); break;
                case 5:
                    switch (choice)
                    {
                        case 1: mainWindow.SetSelectedGame("GTA San Andreas", "SA", "bg_gta.jpg"); break;
                        case 2: mainWindow.SetSelectedGame("GTA IV", "IV", "bg_gta.jpg"); break;
                        default: Close(); return;
                    }
                    break;
                default: Close(); return;
            }
            // Only a matched case gets here: DialogResult tells ShowDialog that a game was picked
            // and closes the dialog. With no case matched it closes without calling SetSelectedGame.
            DialogResult = true;
        }

       
        /// <summary>
        /// The window has no system title bar, so dragging the header image is how it moves; only
        /// single clicks start the drag.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ClickCount == 1) DragMove(); }
        private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
    }
}
