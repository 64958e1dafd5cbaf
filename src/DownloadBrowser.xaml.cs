/*
 * Shows the portal's downloads page in a WebView2 window whose browser data lives in the
 * launcher's data folder with the chat window's browser options, so the two can share it.
 */
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace LandeRia.Web;

public partial class DownloadBrowser : Window
{
    public DownloadBrowser(MainWindow owner)
    {
        InitializeComponent();
        Owner = owner;
        try { Icon = new BitmapImage(new Uri("pack://application:,,,/app.ico")); } catch { }
        // The data folder must be set before the first navigation creates the browser. WebView2
        // shares one data folder only between environments with the same options, so these are
        // ChatWindow's, and both windows can be open together.
        DownloadWebView.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(AppPaths.DataDir, "WebView2Data"),
            AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows"
        };
        DownloadWebView.Source = new Uri("https://game-portal.example/downloads");
    }
}
