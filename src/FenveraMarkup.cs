/*
 * Turns a small tag language into styled runs inside a TextBlock. Apply scans the text with one
 * regex, keeps the gaps between matches as plain runs, and turns each match into one styled run.
 * Colour tags get their brush from ParseBrush, and file tags get an icon from FileIcon. Text with
 * no recognised tag is assigned as a plain string.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace LandeRia
{
    /// <summary>
    /// BBCode-style inline markup. Renders into any TextBlock with colored, per-run
    /// runs instead of a single background/foreground.
    /// Syntax: [c=#RRGGBB]text[/c], [bg=#RRGGBB]text[/bg], [file=name.ext] (an
    /// italic, file-looking placeholder with a type-indicating emoji; the name cannot
    /// contain spaces or a closing bracket).
    /// </summary>
    internal static class FenveraMarkup
    {
        /// <summary>
        /// A c or bg tag must be closed by the same tag name, and its lazy body stops at the first
        /// such close. Singleline lets a body span line breaks. In "[c=red]a[c=blue]b[/c]c[/c]" the
        /// match ends at the first [/c], so the inner tag shows as text.
        /// </summary>
        private static readonly Regex TagRx = new(@"\[(?<tag>c|bg)=(?<val>[^\]]+)\](?<body>.*?)\[/\k<tag>\]|\[file=(?<file>[^\]\s]+)\]",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static void Apply(TextBlock tb, string markup)
        {
            var src = markup ?? "";
            // Null and empty input both become empty Text.
            if (src.Length == 0 || !TagRx.IsMatch(src)) { tb.Text = src; return; }
            // Clearing first lets Apply be called again on the same TextBlock without appending to
            // its old content.
            tb.Inlines.Clear();
            int last = 0;
            foreach (Match m in TagRx.Matches(src))
            {
                if (m.Index > last) tb.Inlines.Add(new Run(src[last..m.Index]));
                if (m.Groups["file"].Success)
                {
                    var name = m.Groups["file"].Value;
                    var run = new Run(FileIcon(name) + " " + name)
                    {
                        FontStyle = FontStyles.Italic,
                        Foreground = new SolidColorBrush(Color.FromRgb(205, 205, 215)),
                        ToolTip = name,
                    };
                    tb.Inlines.Add(run);
                }
                else
                {
                    // The body is added as it is and is never scanned again, so tags inside it
                    // stay visible.
                    var run = new Run(m.Groups["body"].Value);
                    var brush = ParseBrush(m.Groups["val"].Value);
                    // An unreadable colour leaves the run unstyled: the body still shows, but the
                    // tag is dropped.
                    if (brush != null)
                    {
                        if (m.Groups["tag"].Value.Equals("c", StringComparison.OrdinalIgnoreCase))
                            run.Foreground = brush;
                        else
                            run.Background = brush;
                    }
                    tb.Inlines.Add(run);
                }
                last = m.Index + m.Length;
            }
            if (last < src.Length) tb.Inlines.Add(new Run(src[last..]));
        }

        private static Brush ParseBrush(string val)
        {
            // "#RRGGBB" or "#RRGGBB@0.75" (alpha as a 0..1 fraction, e.g. a semi-transparent
            // background); Math.Clamp clamps it to 0..1 (alpha 0 hides the run entirely).
            try
            {
                var parts = val.Split('@');
                // Any alpha inside the colour is discarded below and replaced by the fraction
                // after '@'.
                var col = (Color)ColorConverter.ConvertFromString(parts[0].Trim());
                double a = parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
                    ? Math.Clamp(d, 0, 1) : 1.0;
                return new SolidColorBrush(Color.FromArgb((byte)(a * 255), col.R, col.G, col.B));
            }
            catch { return null; }
        }

        /// <summary>
        /// Only the last extension counts, after lower-casing, so "Photo.JPG" gets the image icon
        /// and "a.tar.gz" matches ".gz". A name with no extension gets the paperclip.
        /// </summary>
        private static string FileIcon(string name)
        {
            return Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" or ".png" or ".gif" or ".bmp" or ".webp" or ".svg" => "🖼",
                ".mp4" or ".avi" or ".wmv" or ".mov" or ".mkv" or ".flv" or ".m4v" or ".mpg" or ".mpeg" => "🎬",
                ".mp3" or ".wav" or ".ogg" or ".flac" => "🎵",
                ".zip" or ".rar" or ".7z" or ".tar" or ".gz" => "📦",
                ".apk" => "🤖",
                ".exe" or ".msi" or ".bat" => "⚙",
                ".txt" or ".log" or ".md" or ".pdf" or ".doc" or ".docx" or ".xls" or ".xlsx" or ".csv" => "📄",
                _ => "📎",
            };
        }
    }
}
