/*
 * Builds the launcher's news and feature widgets in code and drives a scrolling image strip. A
 * feature row shows a clipped thumbnail, title, date and preview text. Clicking the row toggles an
 * inline detail panel, the plus sign opens a full popup, and the round arrow starts the faction
 * join. The popup is a dimmed overlay on the window's root Canvas, and _newsPopupOverlay tracks it
 * so that only one exists at a time. Other helpers read the saved layout variant, build the
 * transform stack used for hover zoom, and advance the image strip's offset on each timer tick.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace LandeRia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the news popup and replaces any open one. Nothing is shown when the window content
        /// is not a Canvas or the text is blank.
        /// </summary>
        private void ShowNewsDetailPopup(string icon, string title, string imgUrl, string text, string link = "", string date = "")
        {
            // Runs before the early return, so a call with blank text still closes a popup that is
            // already open.
            CloseNewsDetailPopup();
            var canvas = Content as Canvas;
            if (canvas == null || string.IsNullOrWhiteSpace(text)) return;

            // Sized from ActualWidth and ActualHeight once, at creation. Later window resizes do
            // not resize it.
            var overlay = new Border
            {
                Width = ActualWidth, Height = ActualHeight,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B0000000")),
                Cursor = Cursors.Hand
            };
            // Keeps the overlay above the other canvas children. ReadFeaturesVariant's label uses
            // Z-index 500, so the overlay covers it.
            Panel.SetZIndex(overlay, 900);

            var popup = new Border
            {
                Width = 560, MaxHeight = 420,
                CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80EF4444")),
                BorderThickness = new Thickness(1), Padding = new Thickness(0),
                Background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString("#F2160505"),
                    (Color)ColorConverter.ConvertFromString("#F20D0202"), 160),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#DC2626"),
                    BlurRadius = 34, ShadowDepth = 0, Opacity = 0.18
                },
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };

            // Column 0 is a 3-pixel red accent stripe and column 1 holds the content. The unnamed
            // Border below has no column set, so it falls into column 0.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.Children.Add(new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626")),
                CornerRadius = new CornerRadius(12, 0, 0, 12)
            });

            var body = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
            var hdr = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            var closeBtn = new TextBlock
            {
                Text = "?", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")),
                FontSize = 13, FontWeight = FontWeights.Bold, Cursor = Cursors.Hand
            };
            // Marks the event handled and closes directly. The overlay's own close handler listens
            // to MouseLeftButtonDown, which the popup already swallows.
            closeBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; CloseNewsDetailPopup(); };
            // Docked right so the title takes the remaining width on the left.
            DockPanel.SetDock(closeBtn, Dock.Right);
            hdr.Children.Add(closeBtn);
            hdr.Children.Add(new TextBlock
            {
                Text = ( icon + " " + title ).Trim().ToUpperInvariant(), Foreground = Brushes.White,
                FontSize = 12, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap
            });

            // Added last, so when a date is present it fills the leftover DockPanel space,
            // right-aligned against the close button.
            if( !string.IsNullOrWhiteSpace(date) )
                hdr.Children.Add(new TextBlock
                {
                    Text = date, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#66FCA5A5")),
                    FontSize = 8.5, FontFamily = new FontFamily("Consolas"),
                    Margin = new Thickness(0, 4, 6, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Right
                });
            body.Children.Add(hdr);

            if (!string.IsNullOrWhiteSpace(imgUrl))
            {
                var img = new Image
                {
                    MaxHeight = 120, Stretch = Stretch.Uniform,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 8)
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                body.Children.Add(img);
                // Fire-and-forget. The popup appears at once and the image fills in whenever the
                // download completes.
                _ = SetImageFromUrlAsync(img, imgUrl, 300);
            }

            var txt = new StackPanel();
            txt.Children.Add(new TextBlock
            {
                Text = text, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6D8D8D8")),
                FontSize = 10.5, TextWrapping = TextWrapping.Wrap, LineHeight = 16
            });

            if (!string.IsNullOrWhiteSpace(link))
            {
                var moreBtn = new Border
                {
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center, CornerRadius = new CornerRadius(8),
                    BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#90DC2626")),
                    BorderThickness = new Thickness(1), Margin = new Thickness(0, 12, 0, 2),
                    Padding = new Thickness(18, 6, 18, 6), Cursor = Cursors.Hand,
                    Background = new LinearGradientBrush(
                        (Color)ColorConverter.ConvertFromString("#FF7F1D1D"),
                        (Color)ColorConverter.ConvertFromString("#FFDC2626"), 90),
                    Effect = new DropShadowEffect
                    {
                        Color = (Color)ColorConverter.ConvertFromString("#DC2626"),
                        BlurRadius = 14, ShadowDepth = 0, Opacity = 0.5
                    }
                };
                moreBtn.Child = new TextBlock
                {
                    Text = "WEITER LESEN →", Foreground = Brushes.White,
                    FontSize = 10, FontWeight = FontWeights.Bold
                };
                // Paths starting with "/" become absolute by prefixing a fixed site root. Any
                // other value is used unchanged and checked at click time.
                string url = link.StartsWith("/") ? "https://game-portal.example" + link : link;

                moreBtn.MouseLeftButtonUp += (s, e) =>
                {
                    e.Handled = true;
                    // Only absolute http or https URLs reach the shell, so a malformed or non-web
                    // link makes the button do nothing.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                        || ( uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps ))
                        return;
                    // Exceptions from starting the browser are swallowed, so a failed launch
                    // leaves the popup open with no message.
                    try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true }); } catch { }
                };
                moreBtn.MouseEnter += (s, e) => moreBtn.BorderBrush = new SolidColorBrush(Colors.White);
                moreBtn.MouseLeave += (s, e) => moreBtn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#90DC2626"));
                txt.Children.Add(moreBtn);
            }

            // The scroll area is capped at 250 pixels, so long text scrolls inside the popup's
            // 420-pixel MaxHeight instead of growing it.
            body.Children.Add(new ScrollViewer { MaxHeight = 250, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = txt });
            Grid.SetColumn(body, 1);
            grid.Children.Add(body);
            popup.Child = grid;
            overlay.Child = popup;
            // Clicking the dimmed area outside the popup closes it.
            overlay.MouseLeftButtonDown += (s, e) => CloseNewsDetailPopup();
            // Stops the click from bubbling up to the overlay, so clicks inside the popup do not
            // close it.
            popup.MouseLeftButtonDown += (s, e) => e.Handled = true;

            // Stored before insertion so the next CloseNewsDetailPopup can find and remove this
            // overlay.
            _newsPopupOverlay = overlay;
            canvas.Children.Add(overlay);
        }

        /// <summary>
        /// Safe to call repeatedly. The field is cleared even when the content is no longer a
        /// Canvas, dropping the reference without removing anything.
        /// </summary>
        private void CloseNewsDetailPopup()
        {
            if (_newsPopupOverlay != null)
            {
                var canvas = Content as Canvas;
                if (canvas != null) canvas.Children.Remove(_newsPopupOverlay);
            }
            _newsPopupOverlay = null;
        }

        /// <summary>
        /// Converts an HTML fragment into readable plain text for the detail views. For example,
        /// "&lt;p&gt;A&amp;amp;B&lt;/p&gt;&lt;br&gt;" gives "A&amp;B\n\n" before trimming and
        /// "A&amp;B" after.
        /// </summary>
        private static string HtmlToPlainText(string html)
        {
            if (string.IsNullOrWhiteSpace(html)) return "";
            // Line-ending tags such as br, closing p, div, li and h1 to h6 become newlines first.
            // The strip step below would otherwise erase the line breaks.
            string text = System.Text.RegularExpressions.Regex.Replace(html, "<(br|/p|/div|/li|/h[1-6])[^>]*>", "\n", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Removes every remaining tag, including opening tags like <p>.
            text = System.Text.RegularExpressions.Regex.Replace(text, "<[^>]+>", "");
            // Entities are decoded after tag stripping. An encoded "&lt;b&gt;" therefore survives
            // as literal text "<b>" and is not removed as a tag.
            text = System.Net.WebUtility.HtmlDecode(text);
            // Collapses runs of three or more newlines into one blank line. Adjacent block tags
            // can produce those runs.
            text = System.Text.RegularExpressions.Regex.Replace(text, "\n{3,}", "\n\n");
            return text.Trim();
        }

        /// <summary>
        /// Each call builds an independent row. The expanded flag and brushes are captured by that
        /// row's handlers, so rows never share state.
        /// </summary>
        private Border BuildFeatureRow(string icon, string title, string imgUrl, string content, string date, string link, string detail = "")
        {
            // Captured separately for the plus-sign handler that opens the popup with this row's
            // link.
            string capturedLink = link;
            bool expanded = false;
            var borderIdle = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#40DC2626"));
            var borderHover = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#99EF4444"));
            var bgIdle = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6100505"));
            var bgHover = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F2180707"));

            var row = new Border
            {
                Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(4, 16, 16, 4),
                Background = bgIdle,
                BorderBrush = borderIdle,
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };

            var rowGrid = new Grid();
            // Columns: 3-pixel accent stripe, 58-pixel thumbnail, flexible text, and a 40-pixel
            // action area holding the plus sign and join button.
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });

            var accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
            rowGrid.Children.Add(new Border
            {
                Background = accent,
                CornerRadius = new CornerRadius(4, 0, 0, 4)
            });

            var imgHost = new Border { ClipToBounds = true };
            // Slants the thumbnail's right edge. The image is 58 wide at the top and 44 at the
            // bottom over a 66-pixel height.
            imgHost.Clip = new PathGeometry(PathFigureCollection.Parse("M0,0 L58,0 L44,66 L0,66 Z"));
            if (!string.IsNullOrWhiteSpace(imgUrl))
            {
                var img = new Image { Stretch = Stretch.UniformToFill, Opacity = 0.9 };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                imgHost.Child = img;
                _ = SetImageFromUrlAsync(img, imgUrl, 80);
            }
            else
            {
                // With no image URL, a dark gradient with the icon glyph fills the thumbnail slot
                // instead.
                imgHost.Background = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString("#3B0A0A"),
                    (Color)ColorConverter.ConvertFromString("#160404"), 135);
                imgHost.Child = new TextBlock
                {
                    Text = icon, FontSize = 22,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                };
            }
            Grid.SetColumn(imgHost, 1);
            rowGrid.Children.Add(imgHost);

            var textSp = new StackPanel { Margin = new Thickness(10, 6, 4, 6), VerticalAlignment = System.Windows.VerticalAlignment.Center };
            var titleDock = new DockPanel();
            // The date is docked right and added before the title, so the title takes the rest of
            // the width and truncates with an ellipsis.
            if (!string.IsNullOrWhiteSpace(date))
            {
                var dateTb = new TextBlock
                {
                    Text = date, FontSize = 7.5,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FCA5A5")),
                    FontFamily = new FontFamily("Consolas"),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                DockPanel.SetDock(dateTb, Dock.Right);
                titleDock.Children.Add(dateTb);
            }
            titleDock.Children.Add(new TextBlock
            {
                Text = ( icon + " " + title ).Trim().ToUpperInvariant(), Foreground = Brushes.White,
                FontSize = 9.5, FontWeight = FontWeights.Bold, TextTrimming = TextTrimming.CharacterEllipsis
            });
            textSp.Children.Add(titleDock);
            // MaxHeight with ellipsis trimming limits the preview to a short snippet. The full
            // text appears only in the detail panel or popup.
            textSp.Children.Add(new TextBlock
            {
                Text = content, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#80FFFFFF")),
                FontSize = 8.5, TextWrapping = TextWrapping.Wrap, MaxHeight = 24,
                TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 3, 0, 0)
            });
            Grid.SetColumn(textSp, 2);
            rowGrid.Children.Add(textSp);

            var plusTb = new TextBlock { Text = "+", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFff7300")), FontSize = 13, FontWeight = FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };

            var linkSp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            linkSp.Children.Add(plusTb);

            var goArrow = new TextBlock
            {
                Text = "->", Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#22C55E")),
                FontSize = 11, FontWeight = FontWeights.Bold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var goBtn = new Border
            {
                Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6622C55E")),
                BorderThickness = new Thickness(1),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Child = goArrow
            };

            // Both handlers set the background to null, so hovering does not visibly change the
            // button.
            goBtn.MouseEnter += (s, e) => goBtn.Background = null;
            goBtn.MouseLeave += (s, e) => goBtn.Background = null;
            // Handled here so the row's own MouseLeftButtonUp does not also toggle the detail
            // panel.
            goBtn.MouseLeftButtonUp += (s, e) => { e.Handled = true; JoinFactionViaSignup(); };
            linkSp.Children.Add(goBtn);
            Grid.SetColumn(linkSp, 3);
            rowGrid.Children.Add(linkSp);

            // Prefers the separate detail HTML and falls back to the preview content. If both are
            // blank the result is "", and the plus-sign popup will refuse to open.
            string detailText = HtmlToPlainText(string.IsNullOrWhiteSpace(detail) ? content : detail);
            // Starts collapsed and is shown only while the row is expanded.
            var detailPanel = new Border
            {
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(8, 0, 8, 8),
                CornerRadius = new CornerRadius(12),
                BorderThickness = new Thickness(1.5),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#90F59E0B")),
                Background = new LinearGradientBrush(
                    Color.FromArgb(242, 180, 83, 9), Color.FromArgb(245, 154, 52, 17), 45),
                Padding = new Thickness(10, 8, 10, 8),
                Effect = new DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString("#F59E0B"),
                    BlurRadius = 22, ShadowDepth = 0, Opacity = 0.6
                }
            };
            var detailSp = new StackPanel();
            if (!string.IsNullOrWhiteSpace(imgUrl))
            {
                var detImg = new Image
                {
                    MaxHeight = 70, Stretch = Stretch.UniformToFill,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 6)
                };
                RenderOptions.SetBitmapScalingMode(detImg, BitmapScalingMode.HighQuality);
                detailSp.Children.Add(detImg);
                _ = SetImageFromUrlAsync(detImg, imgUrl, 140);
            }
            detailSp.Children.Add(new TextBlock
            {
                Text = detailText, Foreground = Brushes.White,
                FontSize = 9, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            detailPanel.Child = detailSp;

            var rowStack = new StackPanel();
            rowStack.Children.Add(rowGrid);
            rowStack.Children.Add(detailPanel);
            row.Child = rowStack;

            // The hover look applies only while collapsed. An expanded row already uses the hover
            // brushes and must keep them when the pointer leaves.
            row.MouseEnter += (s, e) =>
            {
                if (!expanded) { row.Background = bgHover; row.BorderBrush = borderHover; }
            };
            row.MouseLeave += (s, e) =>
            {
                if (!expanded) { row.Background = bgIdle; row.BorderBrush = borderIdle; }
            };
            row.MouseLeftButtonUp += (s, e) =>
            {
                // Extra guard so a click on the join button never toggles the row, even if that
                // event were not already handled.
                if (goBtn.IsMouseOver) return;
                expanded = !expanded;
                // Expanding also reports the item to the status bar. When the icon is blank, it
                // and its separating space are left out.
                if (expanded) { row.Background = bgHover; row.BorderBrush = borderHover; detailPanel.Visibility = Visibility.Visible; SetStatus("[INFO] " + ( ( string.IsNullOrWhiteSpace(icon) ? "" : icon + " " ) + title ).Trim().ToUpperInvariant()); }
                else { row.Background = bgIdle; row.BorderBrush = borderIdle; detailPanel.Visibility = Visibility.Collapsed; }
            };
            // Handled so the row does not toggle as well. The popup receives the already-converted
            // plain text, not the raw HTML.
            plusTb.MouseLeftButtonUp += (s, e) => { e.Handled = true; ShowNewsDetailPopup(icon, title, imgUrl, detailText, capturedLink, date); };

            return row;
        }

        /// <summary>
        /// Reads the features layout variant, optionally writes the next one back, and shows a
        /// small label with the result. All file errors are swallowed, so a failure leaves
        /// FeaturesVariant unchanged.
        /// </summary>
        private void ReadFeaturesVariant()
        {
            string dbg = "";
            try
            {
                string dataPath = Path.Combine(AppPaths.DataDir, "features_variant.txt");
                // The data directory copy wins. The file next to the executable is used only when
                // the data copy is missing.
                string fv = File.Exists(dataPath) ? dataPath : Path.Combine(AppContext.BaseDirectory, "features_variant.txt");
                // When FeaturesViewModeLocked is set, the saved file is ignored and the current
                // FeaturesVariant stays.
                if (File.Exists(fv) && !FeaturesViewModeLocked)
                {
                    string raw = File.ReadAllText(fv).Trim();
                    // Takes the first digit run anywhere in the file, so "v2" gives 2 and "-1"
                    // gives 1. A run too large for int makes Parse throw, and the outer catch
                    // leaves the variant unchanged.
                    var m = System.Text.RegularExpressions.Regex.Match(raw, @"\d+");
                    // Clamped to 0 through 2, so a stored "7" becomes 2.
                    if (m.Success) FeaturesVariant = Math.Max(0, Math.Min(2, int.Parse(m.Value)));
                    else dbg = "?" + raw;
                }
                if (FeaturesLayoutRandom)
                {
                    // Always writes to the data-directory path, even when the value was read from
                    // the fallback. Variant 0 writes 1, 1 writes 2, and 2 writes 0.
                    try { File.WriteAllText(dataPath, ( ( FeaturesVariant + 1 ) % 3 ).ToString()); } catch { }
                }
            }
            catch { }
            try
            {
                // Hit-testing is off so the label never intercepts clicks on the features area
                // underneath.
                var diag = new TextBlock
                {
                    Text = "FT-V" + FeaturesVariant + dbg,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff7300")),
                    FontSize = 9, FontWeight = FontWeights.Bold,
                    IsHitTestVisible = false
                };
                // The label is placed only when FeaturesPanel sits directly on a Canvas, at a
                // fixed position of 8, 575.
                var canvas = FeaturesPanel.Parent as Canvas;
                if (canvas != null)
                {
                    Panel.SetZIndex(diag, 500);
                    canvas.Children.Add(diag);
                    Canvas.SetLeft(diag, 8);
                    Canvas.SetTop(diag, 575);
                }
            }
            catch { }
        }

        /// <summary>
        /// Child order matters: ImageBoxHoverZoom finds its scale at index 1, so the first
        /// ScaleTransform stays untouched by hover zooming.
        /// </summary>
        private static TransformGroup NewImageBoxTransformGroup()
        {
            var tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(1d, 1d));
            tg.Children.Add(new ScaleTransform(1d, 1d));
            tg.Children.Add(new TranslateTransform(0, 0));
            tg.Children.Add(new SkewTransform(0, 0));
            tg.Children.Add(new RotateTransform(0));
            return tg;
        }

        private void ImageBoxHoverZoom(Image img, double target)
        {
            // Images without this transform stack are skipped silently rather than throwing.
            if (!( img.RenderTransform is TransformGroup tg ) || tg.Children.Count < 2) return;
            if (!( tg.Children[1] is ScaleTransform sc )) return;
            // A 220 ms ease-out animation starts from the current animated value, so quick hover
            // changes reverse smoothly mid-animation.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var dur = TimeSpan.FromMilliseconds(220);
            sc.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(target, dur) { EasingFunction = ease });
            sc.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(target, dur) { EasingFunction = ease });
            // Any target above 1 counts as zoomed in and adds an orange glow. A target of 1 or
            // less removes the effect.
            img.Effect = target > 1
                ? new DropShadowEffect { Color = Colors.OrangeRed, BlurRadius = 18, ShadowDepth = 0, Opacity = 0.85 }
                : null;
        }

        /// <summary>
        /// Advances the strip one step per tick and loops back to the start.
        /// </summary>
        private void ImageBoxSlideTimer_Tick(object sender, EventArgs e)
        {
            // If the content fits in the viewport there is nothing to scroll, so the offset stays
            // put.
            if ( ImageBoxScroll.ScrollableWidth <= 0 ) return;
            // The step is the product of three factors. For example, speed 0.5, boost 2 and scale
            // 1 move the strip 1 pixel per tick.
            imageBoxSlideOffset += ImageBoxSpeed * ImageBoxSpeedBoost * AnimScaleImageBox;
            // On reaching the last scrollable position, the offset jumps back to 0 instead of
            // scrolling past the end.
            if ( imageBoxSlideOffset >= ImageBoxScroll.ExtentWidth - ImageBoxScroll.ViewportWidth )
                imageBoxSlideOffset = 0;
            ImageBoxScroll.ScrollToHorizontalOffset(imageBoxSlideOffset);
            // Refreshes the strip's cylinder effect after each scroll step.
            UpdateImageBoxCylinder();
        }

        /// <summary>
        /// Milliseconds per animation frame. For example, AnimFps of 60 gives about 16.67 ms.
        /// </summary>
        private double AnimTickMs => 1000.0 / AnimFps;
        /// <summary>
        /// Zero when animations are off, which makes every scale built on it zero as well.
        /// </summary>
        private double AnimFactor => animationsEnabled ? 1.0 : 0.0;
        /// <summary>
        /// Per-tick step built from the frame time divided by CinemaFadeSteps and scaled by
        /// _tickDtRatio. It is 0 whenever animations are disabled.
        /// </summary>
        private double AnimScale30 => AnimTickMs / CinemaFadeSteps * AnimFactor * _tickDtRatio;
    }
}
