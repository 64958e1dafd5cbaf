/*
 * Loads the news, banner and ad texts for one game from a web service and writes them into the
 * window's labels and panels. A static catalog lists each client with its game, folder name, file
 * check version and background file. A second table maps those folder names to news folder names.
 * LoadNewsFromRemote fetches JSON for a category and picks the news ID texts from one of three
 * sources. It then resets the news animation fields, clears the panel, and fills the second news
 * lines and the markup labels. The helper StringOrEmpty reads optional string properties, so
 * missing keys become empty text.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Captured once when the class is first used, so later changes to AppPaths.SettingsFile
        /// are not seen through this field.
        /// </summary>
        private static readonly string SettingsFile = AppPaths.SettingsFile;

        private static readonly Random rng = new();

        private static readonly double[] NewsIdHoldSeconds = { 2, 2, 5, 2 };

        /// <summary>Game, EN client folder name, file check version, small background file name.</summary>
        private static readonly (string Game, string EnFolder, string FileCheckVersion, string SmallBgFile)[] GameCatalog =
        {
            ("World of Warcraft", "WoW Legion",    "7.3.5", "bg_wow_wotlk.jpg"),
            ("World of Warcraft", "WoW Cataclysm", "4.3.4", "bg_wow_cata.jpg"),
            ("World of Warcraft", "WoW TBC",       "2.4.3", "bg_wow_tbc.jpg"),
            ("World of Warcraft", "WoW Classic",   "1.12",  "bg_wow_classic.jpg"),
            ("Grand Theft Auto",  "GTA IV",        "IV",    "bg_gta.jpg"),
            ("Grand Theft Auto",  "GTA San Andreas","SA",   "bg_gta.jpg"),
            ("Minecraft",         "Minecraft",     "",       "bg_mc.jpg"),
            ("Aion",              "Aion",          "",       "bg_aion.jpg"),
            ("FlyFF",             "FlyFF",         "",       "bg_flyff.jpg"),
        };

        /// <summary>Game/Client → Home-News Ordnername</summary>
        private static readonly Dictionary<string, string> GameNewsFolderMap = new Dictionary<string, string>
        {
            { "WoW Classic", "Classic" },
            { "WoW TBC", "TBC" },
            { "WoW Legion", "Legion" },
            { "WoW Cataclysm", "Cataclysm" },
            { "FlyFF", "FlyFFforFun" },
            { "Aion", "Aion" },
            { "Minecraft", "Minacraft" },
            { "GTA San Andreas", "GTA SA" },
            { "GTA IV", "GTA IV" },
        };

        /// <summary>Liest optional String-Property aus JsonElement (sonst leer).</summary>
        internal static string StringOrEmpty(JsonElement el, string name)
        {
            // Returns "" when the property is missing, holds a non-string value such as a number
            // or null, or yields null; for example, {"1": 5} gives "" for name "1".
            return el.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() ?? "" : "";
        }

        private async void LoadNewsFromRemote(string category)
        {
            // Everything from the request to the last label update runs inside this try, so no
            // exception leaves this async void method.
            try
            {
                Log("LoadNewsFromRemote start: " + category + ", url=" + NewsRemoteUrl);
                // The 10-second timeout bounds the wait, and the client is disposed as soon as
                // this block ends.
                using (var http = CreateHttpClient(TimeSpan.FromSeconds(10), false))
                {
                    // The category is URL-encoded, so "GTA SA" is sent as "?game=GTA+SA".
                    string url = NewsRemoteUrl + "?game=" + WebUtility.UrlEncode(category);
                    string json = await http.GetStringAsync(url);
                    // Only the first 200 characters are logged; Math.Min keeps Substring in range
                    // for shorter replies.
                    Log("LoadNewsFromRemote json: " + json.Substring(0, Math.Min(200, json.Length)));

                    using (var doc = JsonDocument.Parse(json))
                    {
                        var root = doc.RootElement;

                        string[] idTexts = null;
                        // First source: the "1_texts" array, used only when it is really an array.
                        if (root.TryGetProperty("1_texts", out var textsEl) && textsEl.ValueKind == JsonValueKind.Array)
                        {
                            var list = new List<string>();
                            foreach (var item in textsEl.EnumerateArray())
                            {
                                // GetString throws on a non-string element, which ends the whole
                                // load in the catch before any news field or control has changed.
                                string text = item.GetString();
                                // Blank entries are dropped and the rest trimmed, so an array of
                                // only blanks gives an empty array and falls through to key "1".
                                if (!string.IsNullOrWhiteSpace(text))
                                    list.Add(text.Trim());
                            }
                            idTexts = list.ToArray();
                        }

                        if (idTexts != null && idTexts.Length != 0)
                        {
                            news1IdTexts = idTexts;
                            newsChunkStartId = 0;
                        }
                        else
                        {
                            string single = StringOrEmpty(root, "1");
                            if (!string.IsNullOrWhiteSpace(single))
                            {
                                // Second source: key "1" split on any line-ending style with empty
                                // lines removed, so "A\r\n\r\nB" gives ["A", "B"].
                                news1IdTexts = single.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                                newsChunkStartId = 0;
                            }
                            else
                            {
                                // Last resort, so news1IdTexts is never empty after a successful
                                // parse.
                                news1IdTexts = new[] { "Willkommen bei Nightfall Realms!" };
                                newsChunkStartId = 0;
                            }
                        }

                        // All animation counters are reset and the panel cleared together, so the
                        // display restarts from the first ID with no leftover lines or blocks.
                        newsLines1 = null;
                        newsAnimPhase1 = 0;
                        newsAnimProgress1 = 0;
                        // Set to 0 again here even though each branch above already zeroed it.
                        newsChunkStartId = 0;
                        newsCinemaPhase = 0;
                        newsCinemaCurrentId = 0;
                        newsCinemaProgress = 0;
                        newsCinemaBlocks = null;
                        NewsPanel1.Children.Clear();
                        Log($"News UI: {news1IdTexts?.Length ?? 0} IDs geladen, Kino-Animation startet");

                        string text2 = StringOrEmpty(root, "2");
                        if (!string.IsNullOrWhiteSpace(text2))
                        {
                            // Uses the same line split as key "1". The label is emptied and the
                            // clip hidden, so the second news area starts blank.
                            newsLines2 = text2.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                            newsChunkStart2 = 0;
                            newsAnimPhase2 = 0;
                            newsAnimProgress2 = 0;
                            NewsLabel2.Text = "";
                            NewsClip2.Visibility = Visibility.Collapsed;
                        }
                        else
                        {
                            // Null marks that the reply has no second news text.
                            newsLines2 = null;
                            NewsLabel2.Text = "";
                            NewsClip2.Visibility = Visibility.Collapsed;
                        }

                        FenveraMarkup.Apply(SlideText3, StringOrEmpty(root, "3"));
                        FenveraMarkup.Apply(RedScrollLabel, StringOrEmpty(root, "5"));
                        // Opacity is forced back to 1 on each load.
                        RedScrollLabel.Opacity = 1;
                        // Checked after Apply, so the border's visibility follows the label's
                        // resulting Text rather than the raw "5" value.
                        if (string.IsNullOrWhiteSpace(RedScrollLabel.Text))
                            RedScrollBorder.Visibility = Visibility.Collapsed;
                        else
                            RedScrollBorder.Visibility = Visibility.Visible;
                        Log($"Slider2 UI: Text='{RedScrollLabel.Text}', Opacity={RedScrollLabel.Opacity}, Visibility={RedScrollBorder.Visibility}");

                        // Key "6" fills the ad label, in the same way keys "3" and "5" fill the
                        // slide and scroll labels above.
                        FenveraMarkup.Apply(AdLabel, StringOrEmpty(root, "6"));
                    }
                }
            }
            catch (Exception ex)
            {
                // Timeouts, HTTP errors and malformed JSON all end here and are only logged.
                Log("News load error: " + ex.Message);
            }
        }
    }
}
