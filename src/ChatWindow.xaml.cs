/*
 * Shows a chat web page in a borderless window that has its own title bar with refresh, minimize
 * and close buttons. When the window loads, it creates a WebView2 environment with its user data
 * in the launcher's data folder and browser flags that allow autoplay and keep background timers
 * and rendering running. It then turns off context menus, dev tools, browser shortcuts and the
 * status bar and navigates to ChatUrl. If any of this setup fails, the view stays empty and no
 * error is shown.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LandeRia;

public partial class ChatWindow : Window
{
    /// <summary>
    /// Read only once the window has loaded, so it must be set before the window is shown.
    /// </summary>
    public string ChatUrl { get; set; } = "http://chat.gameportal.example/chat_only";

    public ChatWindow()
    {
        InitializeComponent();
        try
        {
            Icon = new BitmapImage(new Uri("pack://application:,,,/app.ico"));
        }
        catch { }
        Loaded += ChatWindow_Loaded;
    }

    private async void ChatWindow_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LandeRia", "WebView2Data");
            // A null browser folder makes WebView2 use the installed runtime.
            var coreEnv = await CoreWebView2Environment.CreateAsync(null, userDataFolder, new CoreWebView2EnvironmentOptions
            {
                AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows"
            });
            await ChatWebView.EnsureCoreWebView2Async(coreEnv);
            // These settings need CoreWebView2, which exists only after the await above completes.
            ChatWebView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            ChatWebView.CoreWebView2.Settings.AreDevToolsEnabled = false;
            ChatWebView.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            ChatWebView.CoreWebView2.Settings.IsStatusBarEnabled = false;
            ChatWebView.Source = new Uri(ChatUrl);
        }
        catch { }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging only on a single click stops a double click from starting a second DragMove.
        if (e.ClickCount == 1) DragMove();
    }

    private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void BtnRefresh_Click(object sender, RoutedEventArgs e)
    {
        // CoreWebView2 is null until setup finishes, so a refresh before that does nothing.
        try { ChatWebView.CoreWebView2?.Reload(); } catch { }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
