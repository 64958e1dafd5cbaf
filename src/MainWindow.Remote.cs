/*
 * Loads the saved settings and the remote config, then starts the window's parts: styles, timers,
 * system info, update manager, news, sliders, chat, features and the image strip. The config is a
 * JSON object whose keys name the window's capitalised config fields (for example "News1FontSize")
 * plus "Slider1BgEnabled" … "Slider3AuraOpacity" for the slider styling setters. A failed fetch
 * keeps the built-in values. Chat, features and image strip are JSON arrays from their URLs;
 * failures are only logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace LandeRia;

public partial class MainWindow
{
    /// <summary>Form of settings.json, with the names SaveSettings writes.</summary>
    private sealed class SavedSettings
    {
        /// <summary>
        /// Missing keys keep these initialisers after deserialising, so an older file without
        /// AnimationsEnabled still turns animations on.
        /// </summary>
        public string CurrentGameName { get; set; } = "";
        public Dictionary<string, string> GamePaths { get; set; } = new();
        public List<string> CustomGames { get; set; } = new();
        public long TotalDownloadedBytes { get; set; }
        public bool AnimationsEnabled { get; set; } = true;
    }

    private void LoadSettings()
    {
        // A missing or broken file leaves the defaults.
        try
        {
            // A file holding only "null" gives a null s, and the next line then throws into the
            // same catch. Either all five fields are taken or none are.
            var s = JsonSerializer.Deserialize<SavedSettings>(File.ReadAllText(SettingsFile));
            currentGameName = s.CurrentGameName ?? "";
            gamePaths = s.GamePaths ?? new();
            customGameNames = s.CustomGames ?? new();
            totalDownloadedBytes = s.TotalDownloadedBytes;
            animationsEnabled = s.AnimationsEnabled;
        }
        catch { }
        UpdateAnimToggleVisual();
        UpdatePlayBubble();
        UpdateDownloadHistory();
        // Looks up the catalogue entry whose EnFolder matches the saved game name; with no match,
        // FirstOrDefault gives the default entry and its SmallBgFile is tested before setting a
        // background.
        var cat = GameCatalog.FirstOrDefault(g => g.EnFolder == currentGameName);
        if (cat.SmallBgFile != null) SetBackground(cat.SmallBgFile);
    }

    private async void LoadRemoteConfig()
    {
        try
        {
            // Timeout is five seconds; a slow or failed fetch ends in the catch, and startup then
            // continues with the built-in field values.
            using var http = CreateHttpClient(TimeSpan.FromSeconds(5));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(ConfigUrl));
            var root = doc.RootElement;
            foreach (var prop in root.EnumerateObject())
            {
                // Only capitalised, writable instance fields of plain types are config values.
                var f = typeof(MainWindow).GetField(prop.Name, BindingFlags.Instance | BindingFlags.NonPublic);
                // Enums and decimal are neither string nor primitive, so such fields are never set
                // here; unknown or lowercase-named keys are skipped silently.
                if (f == null || f.IsInitOnly || !char.IsUpper(f.Name[0]) || (f.FieldType != typeof(string) && !f.FieldType.IsPrimitive)) continue;
                // JSON strings give their unescaped content, and numbers or booleans give their
                // literal text, so 14 becomes "14" and true becomes "true". Convert.ChangeType
                // then parses that text into the field's type with the invariant culture.
                string raw = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() : prop.Value.GetRawText();
                // A value that cannot be converted, such as "abc" for an int field, leaves only
                // that field unchanged; the loop goes on.
                try { f.SetValue(this, Convert.ChangeType(raw, f.FieldType, CultureInfo.InvariantCulture)); } catch { }
            }
            for (int n = 1; n <= 3; n++)
            {
                // Each slider's five keys are read separately, so a missing or wrongly typed key
                // skips only its own setter. Booleans must be real JSON true or false, not
                // strings.
                if (root.TryGetProperty($"Slider{n}BgEnabled", out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False) SetSliderBgEnabled(n, v.GetBoolean());
                if (root.TryGetProperty($"Slider{n}BgRadius", out v) && v.TryGetDouble(out var d)) SetSliderBgRadius(n, d);
                if (root.TryGetProperty($"Slider{n}AuraEnabled", out v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False) SetSliderAuraEnabled(n, v.GetBoolean());
                if (root.TryGetProperty($"Slider{n}AuraColor", out v) && v.ValueKind == JsonValueKind.String) SetSliderAuraColor(n, v.GetString());
                if (root.TryGetProperty($"Slider{n}AuraOpacity", out v) && v.TryGetDouble(out d)) SetSliderAuraOpacity(n, d);
            }
            // Reached only when the fetch, parse and every setter succeed.
            configLoaded = true;
        }
        catch (Exception ex) { Log("Config load error: " + ex.Message); }

        // Everything from here runs after success or failure alike. It comes after the config step
        // so styles, timers and loaders read the final field values.
        ApplyStyles();
        ApplyFeaturesSettings();
        ReadCurveVariant();
        ReadFeaturesVariant();
        BuildGridOverlay();
        StartNewsScroll();
        StartProgressAnimation();
        StartHeroFx();
        StartMasterTick();
        StartSysInfo();
        InitUpdateManager();
        // The update manager must exist first. TrimEnd('/') leaves exactly one slash before
        // "Updater/", whether or not BaseUrl ends in one.
        updateManager.UpdateBaseUrl = updateManager.UpdaterBaseUrl = updateManager.FullClientBaseUrl = BaseUrl.TrimEnd('/') + "/Updater/";
        if (string.IsNullOrEmpty(currentGameName)) LoadNews(); else LoadNewsForGame(currentGameName);
        LoadSliders();
        // Each loader runs once now and then on every tick of its own timer. SliderRefreshSeconds
        // and ChatRefreshSeconds may come from the config.
        sliderRefreshTimer = StartRefreshTimer(SliderRefreshSeconds, LoadSliders);
        LoadChat();
        chatRefreshTimer = StartRefreshTimer(ChatRefreshSeconds, LoadChat);
        LoadFeatures();
        LoadImageBox();
    }

    private static DispatcherTimer StartRefreshTimer(int seconds, Action refresh)
    {
        // Zero or negative intervals are raised to one second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(Math.Max(1, seconds)) };
        timer.Tick += (s, e) => refresh();
        timer.Start();
        return timer;
    }

    private async void LoadSliders()
    {
        // The awaits run one after another, so the three texts are fetched in sequence. The keys
        // "1", "3" and "4" go to the controls exactly as listed.
        await LoadSliderText(SlideText3, "1");
        await LoadSliderText(Slider3Label, "3");
        await LoadSliderText(SlideText1, "4");
    }

    // Chat-Leiste: [{"user": "...", "text": "..."}, ...], nur bei geänderter Antwort neu gezeichnet
    private async void LoadChat()
    {
        try
        {
            chatHttpClient ??= CreateHttpClient(TimeSpan.FromSeconds(8));
            string json = await chatHttpClient.GetStringAsync($"{ChatRemoteUrl}?limit={ChatMessageLimit}");
            // Identical responses skip redrawing. The hash is stored before parsing, so if the
            // response then fails to parse, it is not parsed again until the server sends
            // something different.
            if (json.GetHashCode() == lastChatRenderHash) return;
            lastChatRenderHash = json.GetHashCode();
            using var doc = JsonDocument.Parse(json);
            var converter = new BrushConverter();
            // The panel is cleared only after a new response arrives. An unparsable colour string
            // throws inside the loop and leaves the panel partly filled.
            ChatMessagesPanel.Children.Clear();
            // If the server returns more than ChatMessageLimit entries, only the last ones are
            // kept.
            foreach (var m in doc.RootElement.EnumerateArray().TakeLast(ChatMessageLimit))
            {
                var tb = new TextBlock { FontSize = ChatFontSize, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)converter.ConvertFromString(ChatTextColor) };
                tb.Inlines.Add(new Run(StringOrEmpty(m, "user") + ": ") { Foreground = (Brush)converter.ConvertFromString(ChatUserColor), FontWeight = FontWeights.Bold });
                tb.Inlines.Add(new Run(StringOrEmpty(m, "text")));
                ChatMessagesPanel.Children.Add(tb);
            }
        }
        catch (Exception ex) { Log("Chat load error: " + ex.Message); }
    }

    // Features: [{"icon", "title", "img", "content", "date", "link", "detail"}, ...]
    private async void LoadFeatures()
    {
        try
        {
            using var http = CreateHttpClient(TimeSpan.FromSeconds(10));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(FeaturesUrl));
            // Cleared only after the fetch and parse have succeeded, so a failed refresh keeps the
            // previous rows.
            FeaturesPanel.Children.Clear();
            foreach (var f in doc.RootElement.EnumerateArray())
                FeaturesPanel.Children.Add(BuildFeatureRow(StringOrEmpty(f, "icon"), StringOrEmpty(f, "title"), StringOrEmpty(f, "img"), StringOrEmpty(f, "content"), StringOrEmpty(f, "date"), StringOrEmpty(f, "link"), StringOrEmpty(f, "detail")));
        }
        catch (Exception ex) { Log("Features load error: " + ex.Message); }
    }

    // Bildleiste: ["url", ...] oder [{"img": "url"}, ...]
    private async void LoadImageBox()
    {
        try
        {
            using var http = CreateHttpClient(TimeSpan.FromSeconds(10));
            using var doc = JsonDocument.Parse(await http.GetStringAsync(ImageBoxUrl));
            ImageBoxPanel.Children.Clear();
            // With shuffling on, each element gets a random sort key. Otherwise every key is 0,
            // and because OrderBy is stable the server's order is kept.
            foreach (var el in doc.RootElement.EnumerateArray().OrderBy(_ => ImageBoxShuffle ? rng.Next() : 0))
            {
                // Half the gap on each side puts ImageBoxItemGap between neighbours; a gap of 10
                // gives 5 + 5.
                var img = new Image
                {
                    Height = ImageBoxItemH, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(ImageBoxItemGap / 2, 0, ImageBoxItemGap / 2, 0),
                    RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = NewImageBoxTransformGroup()
                };
                img.MouseEnter += (s, e) => ImageBoxHoverZoom(img, 1.15);
                img.MouseLeave += (s, e) => ImageBoxHoverZoom(img, 1);
                ImageBoxPanel.Children.Add(img);
                // Loading is not awaited, so images fill in as they arrive. The method catches its
                // own errors. Decode width is twice the item height, for example 80 gives 160
                // pixels.
                _ = SetImageFromUrlAsync(img, el.ValueKind == JsonValueKind.String ? el.GetString() : StringOrEmpty(el, "img"), (int)(ImageBoxItemH * 2));
            }
        }
        catch (Exception ex) { Log("ImageBox load error: " + ex.Message); }
    }

    /// <summary>
    /// Downloads the image (paths starting with "/" are relative to BaseUrl) and shows it; a
    /// failure leaves the image empty.
    /// </summary>
    private async Task SetImageFromUrlAsync(Image image, string url, int decodeWidth)
    {
        try
        {
            // Only the leading-slash case is rewritten; any other string is used as given.
            if (url.StartsWith("/")) url = BaseUrl.TrimEnd('/') + url;
            // One client with a 15-second timeout is created on first use and shared by all image
            // loads.
            imageBoxHttpClient ??= CreateHttpClient(TimeSpan.FromSeconds(15));
            var bytes = await imageBoxHttpClient.GetByteArrayAsync(url);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // OnLoad reads the whole stream during EndInit, so the bitmap does not depend on the
            // MemoryStream afterwards. Setting only the width makes the height scale with the
            // aspect ratio.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = decodeWidth;
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.EndInit();
            // A frozen bitmap cannot be changed and can be used from any thread.
            bmp.Freeze();
            image.Source = bmp;
        }
        catch (Exception ex) { Log("Bild-Ladefehler " + url + ": " + ex.Message); }
    }
}
