/*
 * Drives the launcher's timed animations and two developer keys. NewsScrollTimer_Tick advances
 * three things on every tick: a ticker that shows up to four news entries, fading them in one at a
 * time, holding them with a slight font-size pulse, then fading them out one at a time before
 * moving to the next chunk; a single-line ticker that fades in, holds and fades out; and three
 * labels that scroll horizontally and wrap around their clip width. With animations off, both
 * tickers instead advance in one jump after each 20 seconds of accumulated tick time.
 * ProgressTimer_Tick eases the two bars toward their targets during a real download, or in demo
 * mode swings them back and forth with simulated percent and speed text. F3 toggles that demo and
 * F1 toggles the measuring grid. The slider and chat ticks measure slider 1's new texts, blink and
 * cycle the attention texts and scroll the chat strip.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace LandeRia;

public partial class MainWindow
{
    private void NewsScrollTimer_Tick(object sender, EventArgs e)
    {
        // Uses the measured tick duration when one is known and otherwise falls back to the
        // nominal AnimTickMs.
        noAnimAccum += _lastDtMs > 0 ? _lastDtMs : AnimTickMs;
        // Ohne Animationen wird alle 20 s statisch weitergeschaltet
        bool staticStep = !animationsEnabled && noAnimAccum >= 20000;
        // The counter is zeroed after each static step, and on every tick while animations run, so
        // turning animations off always starts a fresh 20-second count.
        if (staticStep)
            noAnimAccum = 0;
        if (animationsEnabled)
            noAnimAccum = 0;

        if (news1IdTexts != null && news1IdTexts.Length != 0)
        {
            // A chunk holds at most four entries: 10 entries give 4 blocks, 2 entries give 2.
            int blockCount = Math.Min(NewsMaxIdsPerPage, news1IdTexts.Length);
            if (!animationsEnabled)
            {
                // Blocks are rebuilt when a step is due, or when none exist, their count no longer
                // fits or one is still faded, shrunken or pulsing, for example right after
                // animations were switched off in the middle of a cycle.
                if (staticStep || newsCinemaBlocks == null || newsCinemaBlocks.Length != blockCount
                    || newsCinemaBlocks.Any(b => b.Opacity != 1 || b.FontSize != News1FontSize))
                {
                    // The chunk only moves on when the current blocks already match, so the first
                    // build after switching modes shows the current chunk. With 10 entries, start
                    // 8 and 4 blocks: (8 + 4) % 10 = 2.
                    if (staticStep && newsCinemaBlocks != null && newsCinemaBlocks.Length == blockCount)
                        newsChunkStartId = (newsChunkStartId + blockCount) % news1IdTexts.Length;

                    NewsPanel1.Children.Clear();
                    newsCinemaBlocks = new TextBlock[blockCount];
                    for (int i = 0; i < blockCount; i++)
                    {
                        // Indexes wrap, so a chunk near the end continues at the start: start 8 of
                        // 10 entries shows 8, 9, 0, 1.
                        int id = (newsChunkStartId + i) % news1IdTexts.Length;
                        var block = new TextBlock
                        {
                            Foreground = Brushes.White, FontSize = News1FontSize,
                            FontFamily = new FontFamily("Comic Sans MS"), Width = 470,
                            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center, Opacity = 1,
                            IsHitTestVisible = false, Margin = new Thickness(0, 4, 0, 4)
                        };
                        FenveraMarkup.Apply(block, news1IdTexts[id].Trim());
                        NewsPanel1.Children.Add(block);
                        newsCinemaBlocks[i] = block;
                    }
                }
            }
            else if (newsCinemaPhase == 0)
            {
                // Einblenden: ein Block nach dem anderen
                if (newsCinemaBlocks == null || newsCinemaBlocks.Length != blockCount)
                {
                    // Same build as the static path, but blocks start invisible so the fade-in can
                    // reveal them; index and progress restart at the first block.
                    NewsPanel1.Children.Clear();
                    newsCinemaBlocks = new TextBlock[blockCount];
                    for (int i = 0; i < blockCount; i++)
                    {
                        int id = (newsChunkStartId + i) % news1IdTexts.Length;
                        var block = new TextBlock
                        {
                            Foreground = Brushes.White, FontSize = News1FontSize,
                            FontFamily = new FontFamily("Comic Sans MS"), Width = 470,
                            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                            HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0,
                            IsHitTestVisible = false, Margin = new Thickness(0, 4, 0, 4)
                        };
                        FenveraMarkup.Apply(block, news1IdTexts[id].Trim());
                        NewsPanel1.Children.Add(block);
                        newsCinemaBlocks[i] = block;
                    }
                    newsCinemaCurrentId = 0;
                    newsCinemaProgress = 0;
                }

                if (newsCinemaCurrentId < blockCount)
                {
                    // Progress grows by AnimScale30 per tick, so t runs from 0 to 1 over
                    // CinemaFadeSteps.
                    newsCinemaProgress += AnimScale30;
                    double t = newsCinemaProgress / CinemaFadeSteps;
                    // Quadratic ease-in-out: t = 0.25 gives 0.125, t = 0.5 gives 0.5, t = 0.75
                    // gives 0.875.
                    double eased = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
                    var current = newsCinemaBlocks[newsCinemaCurrentId];
                    if (current != null)
                    {
                        current.Opacity = eased;
                        // The font grows from 4 points to News1FontSize together with the opacity.
                        current.FontSize = 4 + eased * (News1FontSize - 4);
                    }
                    if (newsCinemaProgress >= CinemaFadeSteps)
                    {
                        // The last step can push t past 1, where the formula no longer gives
                        // exactly 1, so size and opacity are set to their final values explicitly.
                        if (current != null)
                        {
                            current.FontSize = News1FontSize;
                            current.Opacity = 1;
                        }
                        newsCinemaCurrentId++;
                        newsCinemaProgress = 0;
                    }
                }
                else if (newsCinemaProgress < CinemaGapSteps)
                {
                    // Once every block is visible, progress restarts at zero and counts up to
                    // CinemaGapSteps as a pause before the hold phase.
                    newsCinemaProgress += AnimScale30;
                }
                else
                {
                    newsCinemaPhase = 1;
                    newsCinemaProgress = 0;
                }
            }
            else if (newsCinemaPhase == 1)
            {
                // Halten: leichtes Pulsieren der Schriftgroesse
                double pulse = Math.Sin(newsCinemaProgress * 0.04);
                // The pulse is a sine of the progress, so every block's size swings at most one
                // point above or below News1FontSize.
                if (newsCinemaBlocks != null)
                {
                    foreach (var block in newsCinemaBlocks)
                    {
                        if (block != null)
                            block.FontSize = News1FontSize + pulse;
                    }
                }
                newsCinemaProgress += AnimScale30;
                // After CinemaHoldAllSteps the fade-out starts again from the first block.
                if (newsCinemaProgress >= CinemaHoldAllSteps)
                {
                    newsCinemaPhase = 2;
                    newsCinemaCurrentId = 0;
                    newsCinemaProgress = 0;
                }
            }
            else if (newsCinemaCurrentId < blockCount)
            {
                // Ausblenden: ein Block nach dem anderen
                newsCinemaProgress += AnimScale30;
                // t runs from 1 down to 0, mirroring the fade-in so opacity and size shrink back
                // toward 0 and 4 points.
                double t = 1 - newsCinemaProgress / CinemaFadeSteps;
                double eased = t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
                if (newsCinemaBlocks != null && newsCinemaBlocks[newsCinemaCurrentId] != null)
                {
                    newsCinemaBlocks[newsCinemaCurrentId].Opacity = eased;
                    newsCinemaBlocks[newsCinemaCurrentId].FontSize = 4 + eased * (News1FontSize - 4);
                }
                if (newsCinemaProgress >= CinemaFadeSteps)
                {
                    newsCinemaCurrentId++;
                    newsCinemaProgress = 0;
                }
            }
            else
            {
                // Dropping the blocks makes the next tick build a fresh chunk. The start jumps by
                // the block count and resets to 0 instead of wrapping: 10 entries, start 8 becomes
                // 12 and then 0, not 2.
                newsCinemaPhase = 0;
                newsCinemaProgress = 0;
                newsCinemaBlocks = null;
                newsChunkStartId += blockCount;
                if (newsChunkStartId >= news1IdTexts.Length)
                    newsChunkStartId = 0;
            }
        }

        if (newsLines2 != null && newsLines2.Length != 0)
        {
            if (!animationsEnabled)
            {
                // The static step moves the second ticker on by one line, wrapping to the first.
                if (staticStep)
                    newsChunkStart2 = (newsChunkStart2 + 1) % newsLines2.Length;
                NewsLabel2.Opacity = 1;
                FenveraMarkup.Apply(NewsLabel2, newsLines2[newsChunkStart2]);
            }
            else if (newsAnimPhase2 == 0)
            {
                // Fade-in is linear: opacity equals progress over newsFadeInSteps.
                newsAnimProgress2 += AnimScale30;
                NewsLabel2.Opacity = newsAnimProgress2 / newsFadeInSteps;
                var text = new StringBuilder();
                // Guards the index so a shortened line list cannot throw here.
                if (newsChunkStart2 < newsLines2.Length)
                    text.AppendLine(newsLines2[newsChunkStart2]);
                FenveraMarkup.Apply(NewsLabel2, text.ToString().TrimEnd());
                if (newsAnimProgress2 >= newsFadeInSteps)
                {
                    newsAnimPhase2 = 1;
                    newsAnimProgress2 = 0;
                }
            }
            else if (newsAnimPhase2 == 1)
            {
                NewsLabel2.Opacity = 1;
                newsAnimProgress2 += AnimScale30;
                if (newsAnimProgress2 >= newsHoldSteps)
                {
                    newsAnimPhase2 = 2;
                    newsAnimProgress2 = 0;
                }
            }
            else
            {
                newsAnimProgress2 += AnimScale30;
                // Linear fade-out; after it completes the next line is chosen and the fade-in
                // restarts.
                NewsLabel2.Opacity = 1 - newsAnimProgress2 / newsFadeOutSteps;
                if (newsAnimProgress2 >= newsFadeOutSteps)
                {
                    newsAnimPhase2 = 0;
                    newsAnimProgress2 = 0;
                    newsChunkStart2++;
                    if (newsChunkStart2 >= newsLines2.Length)
                        newsChunkStart2 = 0;
                }
            }
        }

        double clip3Width = SlideClip3.Width;
        double text3Width = SlideText3.ActualWidth;
        // ActualWidth is 0 until the label has been measured, and scrolling is skipped until then.
        if (text3Width > 0)
        {
            slide3Pos += slide3Speed * AnimScale30;
            // Once the text has moved 10 px past the clip's right edge it restarts fully hidden 10
            // px left of the clip, so it re-enters from the left.
            if (slide3Pos > clip3Width + 10)
                slide3Pos = -text3Width - 10;
            Canvas.SetLeft(SlideText3, slide3Pos);
        }

        double redClipWidth = RedScrollClip.Width;
        double redTextWidth = RedScrollLabel.ActualWidth;
        if (redTextWidth > 0)
        {
            // Same rightward wrap as above, using Slider2ScrollSpeed.
            redScrollPos += Slider2ScrollSpeed * AnimScale30;
            if (redScrollPos > redClipWidth + 10)
                redScrollPos = -redTextWidth - 10;
            Canvas.SetLeft(RedScrollLabel, redScrollPos);
        }

        double slider3ClipWidth = Slider3Clip.Width;
        double slider3TextWidth = Slider3Label.ActualWidth;
        if (slider3TextWidth > 0)
        {
            // This label moves leftward; after leaving the left edge it restarts 10 px beyond the
            // clip's right edge.
            slider3Pos -= Slider3ScrollSpeed * AnimScale30;
            if (slider3Pos < -slider3TextWidth - 10)
                slider3Pos = slider3ClipWidth + 10;
            Canvas.SetLeft(Slider3Label, slider3Pos);
        }

        if (staticStep)
        {
            // With animations off, each static step pushes these positions and offsets forward by
            // a large fixed amount at once.
            slide3Pos += 120;
            redScrollPos += 120;
            slider3Pos -= 120;
            chatSlideOffset += 90;
            imageBoxSlideOffset += 90;
            slider1Offset += 120;
            slider4AnimProgress += 999;
        }
    }

    private void SliderAnimTimer_Tick(object sender, EventArgs e)
    {
        // Slider1 runs in NewsScrollTimer_Tick; a new text (width reset to 0) is measured here once
        // and restarts that run fully hidden left of the clip.
        if (slider1TextWidth > 0 || SlideText3.ActualWidth <= 0) return;
        slider1TextWidth = SlideText3.ActualWidth;
        slide3Pos = -slider1TextWidth - 10;
    }

    private void Slider4AnimTimer_Tick(object sender, EventArgs e)
    {
        if (slider4Texts == null || slider4AnimPhase == 0) return;
        // A wider text scrolls leftward through SlideClip4 and re-enters from the right.
        double w = SlideText1.ActualWidth;
        if (w > SlideClip4.Width)
        {
            slide4Pos -= slide4Speed * AnimScale30;
            if (slide4Pos < -w - 10) slide4Pos = SlideClip4.Width + 10;
        }
        else slide4Pos = 0;
        Canvas.SetLeft(SlideText1, slide4Pos);
        // Progress counts in seconds (one AnimScale30 step is 30 ms). Phase 1 blinks the text
        // AtentionBlinkCount times, phase 2 holds it AtentionPauseSeconds, then the next text follows.
        slider4AnimProgress += AnimScale30 * 0.03;
        if (slider4AnimPhase == 1)
        {
            double blink = Math.Max(0.05, AtentionBlinkSpeed);
            slider4BlinkCount = (int)(slider4AnimProgress / (2 * blink));
            SlideText1.Opacity = (int)(slider4AnimProgress / blink) % 2 == 0 ? 1 : 0.2;
            if (slider4BlinkCount >= AtentionBlinkCount) { slider4AnimPhase = 2; slider4AnimProgress = 0; SlideText1.Opacity = 1; }
        }
        else if (slider4AnimProgress >= AtentionPauseSeconds)
        {
            slider4TextIndex = (slider4TextIndex + 1) % slider4Texts.Length;
            FenveraMarkup.Apply(SlideText1, slider4Texts[slider4TextIndex]);
            slider4AnimPhase = 1;
            slider4AnimProgress = 0;
        }
    }

    private void ChatSlideTimer_Tick(object sender, EventArgs e)
    {
        // Messages taller than the chat strip scroll upward and start again from below.
        double h = ChatMessagesPanel.ActualHeight, view = ChatBorder.ActualHeight;
        if (h <= view) { chatSlideOffset = 0; Canvas.SetTop(ChatMessagesPanel, 0); return; }
        chatSlideOffset += ChatScrollSpeed * AnimScale30;
        if (chatSlideOffset > h) chatSlideOffset = -view;
        Canvas.SetTop(ChatMessagesPanel, -chatSlideOffset);
    }

    private void StartProgressAnimation()
    {
        // Records the start time that the demo oscillation in ProgressTimer_Tick measures from.
        progressStart = DateTime.Now;
    }

    private void ProgressTimer_Tick(object sender, EventArgs e)
    {
        if (realDownloadActive)
        {
            // During a real download the bars ease toward targets set elsewhere; rope and segments
            // receive each bar width divided by 252.
            ProgressBar1.Width = SmoothTo(ProgressBar1.Width, _bar1Target);
            ProgressBar2.Width = SmoothTo(ProgressBar2.Width, _bar2Target);
            if (ropeMode)
                UpdateRope(ProgressBar1.Width / 252);
            if (segmentedMode)
                UpdateSegments(ProgressBar2.Width / 252);
            return;
        }

        // When there is neither a real download nor the demo, the bars stay as they are.
        if (!downloadMode)
            return;

        // Demo: beide Balken pendeln mit unterschiedlicher Geschwindigkeit
        double elapsed = (DateTime.Now - progressStart).TotalSeconds * 3;
        // Elapsed time runs three times faster than real time. Each cycle maps to a triangle wave:
        // a cycle fraction of 0.25 fills 50 %, 0.5 fills 100 %, and 0.75 fills 50 % again.
        double cycle1 = elapsed % ProgressCycleSeconds / ProgressCycleSeconds;
        double fill1 = cycle1 < 0.5 ? cycle1 * 2 : 2 - cycle1 * 2;
        ProgressBar1.Width = BarMaxW * fill1;
        // The second bar runs 1.7 times faster, so the two bars drift out of step.
        double cycle2 = elapsed * 1.7 % ProgressCycleSeconds / ProgressCycleSeconds;
        double fill2 = cycle2 < 0.5 ? cycle2 * 2 : 2 - cycle2 * 2;
        ProgressBar2.Width = BarMaxW * fill2;
        if (ropeMode)
            UpdateRope(fill1);
        if (segmentedMode)
            UpdateSegments(fill2);

        ProgressPercentLabel.Text = $"{(int)(fill1 * 100)}%";
        // The displayed speed rises from 2.5 to 11 MB/s with the fill, plus random jitter of up to
        // ±1, and never drops below 0.1.
        double baseSpeed = 2.5 + fill1 * 8.5;
        double jitter = (rng.NextDouble() - 0.5) * 2;
        double speed = Math.Max(0.1, baseSpeed + jitter);
        // Values above 1024 MB/s are shown in GB/s with two decimals.
        if (speed > 1024)
        {
            DownloadSpeedLabel.Text = $"{speed / 1024:F2} GB/s";
            return;
        }
        DownloadSpeedLabel.Text = $"{speed:F1} MB/s";
    }

    private void MainWindow_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.F1)
        {
            // F1 shows or hides the grid and the coordinate bubble together; hiding also removes
            // any measured selection.
            bool show = GridOverlay.Visibility != System.Windows.Visibility.Visible;
            GridOverlay.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            CoordBubble.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
            {
                SelectionRect.Visibility = Visibility.Collapsed;
                SelectionResult.Visibility = Visibility.Collapsed;
            }
        }

        if (e.Key == System.Windows.Input.Key.F3)
        {
            // F3 stops a running demo and returns to signal mode. Otherwise, including while a
            // real download is active, it starts the demo, clears realDownloadActive and restarts
            // the demo clock.
            if (downloadMode && !realDownloadActive)
            {
                progressDemo = false;
                downloadMode = false;
                SetSegmentedProgress(false);
                SetRopeMode(false);
                SetProgressTint(null);
                SwitchToSignalMode();
            }
            else
            {
                progressDemo = true;
                downloadMode = true;
                realDownloadActive = false;
                SetSegmentedProgress(true);
                SetRopeMode(true);
                ProgressCanvas1.Visibility = Visibility.Visible;
                ProgressPercentBorder.Visibility = Visibility.Visible;
                ProgressCanvas2.Visibility = Visibility.Visible;
                SysInfoCanvas.Visibility = Visibility.Collapsed;
                SetProgressTint(System.Windows.Media.Colors.Red);
                progressStart = DateTime.Now;
            }
        }
    }
}
