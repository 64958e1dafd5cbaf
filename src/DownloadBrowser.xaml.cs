/*
 * Shows the portal's downloads page in a WebView2 window whose browser data lives in the
 * launcher's data folder, as the chat window's does.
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
        // The data folder must be set before the first navigation creates the browser.
        DownloadWebView.CreationProperties = new CoreWebView2CreationProperties { UserDataFolder = Path.Combine(AppPaths.DataDir, "WebView2Data") };
        DownloadWebView.Source = new Uri("https://game-portal.example/downloads");
    }
}
