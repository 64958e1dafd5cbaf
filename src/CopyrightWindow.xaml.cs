/*
 * Borderless about box that shows the app icon and the executing assembly's version, can be
 * dragged by its image or its text, and has a close button.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace LandeRia;

public partial class CopyrightWindow : Window
{
    public CopyrightWindow()
    {
        InitializeComponent();
        try
        {
            Icon = new BitmapImage(new Uri("pack://application:,,,/app.ico"));
        }
        catch { }
        try { var v = Assembly.GetExecutingAssembly().GetName().Version; VersionLabel.Text = "v" + (v?.ToString() ?? "?"); } catch { }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1) DragMove();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();
}
