/*
 * Fetches the announcement texts for one banner from the remote slider endpoint, reads either a
 * "texts" array or a single "text" field from the JSON reply, and sets up that banner's display
 * state. Banner "4" stores its list and resets its fade state. Banner "1" starts a timer that
 * cycles through its texts. Any other banner joins its texts into one scrolling line. State is
 * kept in fields so it survives between calls and timer ticks, and a failure is only logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Process = System.Diagnostics.Process;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using SharpCompress.Archives.SevenZip;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, so the struct matches the native
        /// memory-status layout field for field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        private async Task LoadSliderText(System.Windows.Controls.TextBlock target, string sliderId)
        {
            try
            {
                // The client is created once with an 8-second timeout and then reused by every
                // later banner load.
                if (sliderHttpClient == null)
                    sliderHttpClient = CreateHttpClient(TimeSpan.FromSeconds(8), false);
                var url = $"{SliderRemoteUrl}?slider={sliderId}";
                Log($"LoadSliderText start: slider={sliderId}, url={url}");
                var json = await sliderHttpClient.GetStringAsync(url);
                // Math.Min keeps Substring in range when the reply is shorter than 200 characters.
                Log($"LoadSliderText slider={sliderId} json: {json.Substring(0, Math.Min(200, json.Length))}");
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.TryGetProperty("texts", out var arrEl) && arrEl.ValueKind == JsonValueKind.Array)
                {
                    var texts = new List<string>();
                    foreach (var el in arrEl.EnumerateArray())
                    {
                        // GetString returns null for a JSON null, which the whitespace check then
                        // skips; a number or object element throws instead, and the outer catch
                        // ends the whole load.
                        var t = el.GetString();
                        if (!string.IsNullOrWhiteSpace(t)) texts.Add(t);
                    }
                    if (texts.Count > 0)
                    {
                        // Banner "4" shows its first text fully opaque and restarts its animation
                        // at phase 1 with progress 0.
                        if (sliderId == "4")
                        {
                            slider4Texts = texts.ToArray();
                            slider4TextIndex = 0;
                            FenveraMarkup.Apply(target, texts[0]);
                            slider4AnimPhase = 1;
                            slider4AnimProgress = 0.0;
                            target.Opacity = 1;
                            SlideBorder4.Visibility = System.Windows.Visibility.Visible;
                        }
                        else if (sliderId == "1")
                        {
                            slider1Texts = texts.ToArray();
                            slider1TextIndex = 0;
                            FenveraMarkup.Apply(target, texts[0]);
                            slider1TextWidth = 0;
                            slider1Offset = 0;
                            SlideBorder3.Visibility = System.Windows.Visibility.Visible;
                            double hold = Slider1HoldSeconds;
                            // A hold under one second falls back to 5, so 0.5 becomes 5 seconds.
                            if (hold < 1) hold = 5;
                            // Stopping the previous timer keeps repeated loads from stacking
                            // timers that would switch texts several times per interval.
                            slider1SwitchTimer?.Stop();
                            slider1SwitchTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(hold) };
                            slider1SwitchTimer.Tick += (_, _) =>
                            {
                                // The modulo wraps the index, so with 3 texts index 2 moves to 0.
                                slider1TextIndex = (slider1TextIndex + 1) % slider1Texts.Length;
                                var nextText = slider1Texts[slider1TextIndex];
                                FenveraMarkup.Apply(target, nextText);
                                // Width and offset are reset so the new text is measured and
                                // positioned from the start.
                                slider1TextWidth = 0;
                                slider1Offset = 0;
                            };
                            slider1SwitchTimer.Start();
                        }
                        else
                        {
                            FenveraMarkup.Apply(target, string.Join("    •    ", texts));
                            // The start position is just past the clip's right edge, so a 300-wide
                            // clip starts the text at 310, fully out of view.
                            slider3Pos = Slider3Clip.Width + 10;
                            // Only banner "3" is made visible here; other ids get their text
                            // without a visibility change.
                            if (sliderId == "3") Slider3Border.Visibility = System.Windows.Visibility.Visible;
                        }
                    }
                    else
                    {
                        target.Text = "";
                        // Hidden, unlike Collapsed, keeps the banner's layout space while nothing
                        // is shown. Banner 1's switch timer stops with its texts; a later load
                        // with texts starts a new one.
                        if (sliderId == "4") { slider4Texts = null; SlideBorder4.Visibility = System.Windows.Visibility.Hidden; }
                        else if (sliderId == "1") { slider1Texts = null; slider1SwitchTimer?.Stop(); SlideBorder3.Visibility = System.Windows.Visibility.Hidden; }
                        else if (sliderId == "3") Slider3Border.Visibility = System.Windows.Visibility.Hidden;
                    }
                }
                else if (root.TryGetProperty("text", out var txt))
                {
                    // A null "text" becomes empty. The banner 1 width and offset are reset
                    // whatever the banner id, and visibility is left unchanged.
                    var s = txt.GetString() ?? "";
                    FenveraMarkup.Apply(target, s);
                    slider1TextWidth = 0;
                    slider1Offset = 0;
                }
            }
            catch (Exception ex)
            {
                // Network, timeout and parse failures all end here, and the banner keeps whatever
                // it showed before.
                Log($"Slider load error ({sliderId}): {ex.Message}");
            }
        }
    }
}
