/*
 * Animates the main window: a highlighted card, ember sparks rising from it, and a picture strip
 * whose items bend, fade and glow in one of many curve styles. AnimScale33 and AnimScaleImageBox
 * turn the tick length into per-tick step multipliers. ReadCurveVariant sets CurveVariant from
 * variant.txt, writes the next number back for the following start, and puts a label for it on
 * screen. HeroTick advances the phase heroT; a breathing curve derived from it drives the card's
 * transforms and how often embers spawn, and it keeps the embers list in step with EmberCanvas.
 * UpdateImageBoxCylinder reads CurveVariant for each strip item and keeps one reusable glow effect
 * per item in _ibGlowFx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace LandeRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ratio of the tick length to 33 ms, times AnimFactor and _tickDtRatio. With AnimTickMs 16
        /// and both factors at 1 it gives about 0.485, so each tick takes half-size steps and the
        /// motion per second stays about the same.
        /// </summary>
        private double AnimScale33 { get { return (AnimTickMs / 33.0) * AnimFactor * _tickDtRatio; } }            // 雪/火花（原默认33ms）
        /// <summary>
        /// Math.Max(1, …) keeps a zero or negative ImageBoxIntervalMs from becoming the divisor.
        /// </summary>
        private double AnimScaleImageBox { get { return (AnimTickMs / Math.Max(1, ImageBoxIntervalMs)) * AnimFactor * _tickDtRatio; } }

        /// <summary>
        /// Looks for the DataDir copy first and falls back to the BaseDirectory copy. The DataDir
        /// path is always the one written, so the next start reads the advanced number from there,
        /// for example 99 wraps to 0.
        /// </summary>
        private void ReadCurveVariant()
        {
            string raw = "";
            try
            {
                string p = System.IO.Path.Combine(AppPaths.DataDir, "variant.txt");
                string src = File.Exists(p) ? p : System.IO.Path.Combine(AppContext.BaseDirectory, "variant.txt");
                if (File.Exists(src))
                {
                    string text = File.ReadAllText(src).Trim();
                    // Takes only the first run of digits ("v12x" gives 12), clamped to 0..99. A
                    // run too long for int makes int.Parse throw. The outer catch then leaves
                    // CurveVariant unchanged and skips the write.
                    var m = System.Text.RegularExpressions.Regex.Match(text, @"\d+");
                    if (m.Success) CurveVariant = Math.Max(0, Math.Min(99, int.Parse(m.Value)));
                    else raw = "?" + text;
                }
                // This write runs even when no file was found, so the next start gets CurveVariant
                // + 1.
                try { File.WriteAllText(p, ((CurveVariant + 1) % 100).ToString()); } catch { }
            }
            catch { }
            try  // 左下角显示当前效果编号，方便按截图描述
            {
                // With CurveVariant 7 the label reads "IB-V7". Unparsed text "abc" gives "IB-V"
                // plus the unchanged CurveVariant plus "?abc".
                var tag = new System.Windows.Controls.TextBlock {
                    Text = "IB-V" + CurveVariant + raw,
                    Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#ff7300")),
                    FontSize = 9, FontWeight = System.Windows.FontWeights.Bold, IsHitTestVisible = false };
                System.Windows.Controls.Panel.SetZIndex(tag, 500);
                // Uses the first Canvas found as the parent of ImageBoxCanvas or ImageBoxScroll.
                // If neither has one, no label is added. The label sits at a fixed position (8,
                // 558) with z-index 500.
                var host = ImageBoxCanvas.Parent as System.Windows.Controls.Canvas ?? ImageBoxScroll.Parent as System.Windows.Controls.Canvas;
                if (host == null) return;
                host.Children.Add(tag);
                System.Windows.Controls.Canvas.SetLeft(tag, 8);
                System.Windows.Controls.Canvas.SetTop(tag, 558);
            }
            catch { }
        }

        // ---------- 主界面 UI 特效：提示卡呼吸 + 光环 + 余烬火星 ----------
        private void StartHeroFx() { heroFxOn = true; }
        /// <summary>
        /// Each tick advances heroT by 0.033 × AnimScale33, so its rate follows the tick scale.
        /// </summary>
        private void HeroTick(object s, EventArgs e)
        {
            heroT += 0.033 * AnimScale33;
            // Uses an 8-unit cycle: c rises over 0..2.5, holds at 1 until 5, then falls to 0 at 8.
            // For example, ph 6.5 gives 1 − 1.5/3 = 0.5.
            double ph = heroT % 8; double c = ph < 2.5 ? ph / 2.5 : (ph < 5 ? 1 : 1 - (ph - 5) / 3);  // 0..1 呼吸
            // Smoothstep eases both ends: 0.25 becomes 0.15625, while 0.5 stays 0.5.
            c = c*c*(3 - 2*c);
            // At the peak the card lifts 34 and shifts 14 left. It also bobs by 3 at a frequency
            // of ImageBoxSpeedBoost. Null checks let the tick run without these elements.
            if (HeroTrans != null) { HeroTrans.Y = 4 - 34 * c + 3 * Math.Sin(heroT * ImageBoxSpeedBoost); HeroTrans.X = -14 * c; }
            // Scale runs from 1 to 1.22 with a ±0.02 wobble.
            if (HeroScale != null) { double sc = 1 + 0.22 * c + 0.02 * Math.Sin(heroT * 0.9); HeroScale.ScaleX = sc; HeroScale.ScaleY = sc; }
            // Aura opacity spans 0.35..0.8, ±0.1.
            if (HeroAura != null) HeroAura.Opacity = 0.35 + 0.45 * c + 0.1 * Math.Sin(heroT * 2.1);
            // 余烬火星：从提示卡附近向上飘升渐隐
            if (emberRnd.NextDouble() < (0.2 + 0.4 * c) * AnimScale33 && embers.Count < 70)
            {
                // Spawns inside the box x 600..980, y 480..620.
                double x0 = 600 + emberRnd.NextDouble() * 380, y0 = 480 + emberRnd.NextDouble() * 140;
                var dot = new Ellipse { Width = 2 + emberRnd.NextDouble() * 3.5, Height = 2 + emberRnd.NextDouble() * 3.5,
                    Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(emberRnd.NextDouble() < 0.6 ? "#ff8830" : "#ffd080")),
                    IsHitTestVisible = false, Effect = new DropShadowEffect { Color = Colors.OrangeRed, BlurRadius = 8, ShadowDepth = 0, Opacity = 0.9 } };
                Canvas.SetLeft(dot, x0); Canvas.SetTop(dot, y0);
                EmberCanvas.Children.Add(dot);
                // Stores the shape, a sideways drift in ±0.8, an upward speed of 0.8..2.6 and a
                // life of 0.
                embers.Add((dot, (emberRnd.NextDouble() - 0.5) * 1.6, -(0.8 + emberRnd.NextDouble() * 1.8), 0));
            }
            // Walks backwards so RemoveAt doesn't shift entries not yet visited.
            for (int i = embers.Count - 1; i >= 0; i--)
            {
                // The tuple is a copy, so the updated life has to be written back in the else
                // branch.
                var (ember, vx, vy, life) = embers[i]; life += 0.033 * AnimScale33;
                double lx = Canvas.GetLeft(ember) + vx * AnimScale33 + 0.5 * Math.Sin(heroT * 4 + i), ty = Canvas.GetTop(ember) + vy * AnimScale33;
                // Opacity falls linearly and reaches 0 at life 3.2.
                Canvas.SetLeft(ember, lx); Canvas.SetTop(ember, ty); ember.Opacity = Math.Max(0, 1 - life / 3.2);
                // The shape and its list entry are removed together, so the canvas and the list
                // stay in step.
                if (life > 3.2 || ty < 40) { EmberCanvas.Children.Remove(ember); embers.RemoveAt(i); }
                else embers[i] = (ember, vx, vy, life);
            }
        }

        // ---------- 图片栏 3D 效果（圆柱贴面 + 中间↔两侧视差）----------
        private void UpdateImageBoxCylinder()
        {
            // ViewportWidth is 0 before layout, and t would divide by zero.
            double vw = ImageBoxScroll.ViewportWidth;
            if (vw <= 0) return;
            // tsec drives the time-based styles. idx counts only items that reach the end of the
            // loop.
            double tsec = Environment.TickCount64 / 1000.0; int idx = 0; double acc = 0;
            foreach (var ch in ImageBoxPanel.Children)
            {
                if (ch is not FrameworkElement fe) continue;
                // acc grows before the transform checks, so a skipped item still shifts the items
                // after it. Positions assume children sit left to right, separated only by their
                // margins.
                double w = fe.ActualWidth, slideX = acc + fe.Margin.Left - ImageBoxScroll.HorizontalOffset;
                acc += w + fe.Margin.Left + fe.Margin.Right;
                // Expects the group's index 0 to be a scale, 2 a translate, 3 a skew and 4 a
                // rotate. Index 1 is left untouched. The skew and rotate are optional.
                if (fe.RenderTransform is not TransformGroup tg || tg.Children.Count < 5) continue;
                if (tg.Children[0] is not ScaleTransform sc || tg.Children[2] is not TranslateTransform tl) continue;
                var skew = tg.Children[3] as SkewTransform; var rot = tg.Children[4] as RotateTransform;
                // t is −1 at the left edge, 0 at the center and 1 at the right. With vw 800 and an
                // item center at 600: (600 − 400)/400 = 0.5, so u = 0.25.
                double t = (slideX + w / 2 - vw / 2) / (vw / 2); t = Math.Max(-1, Math.Min(1, t));
                double u = t * t; double sx, sy, off, eop;
                double skewV = 0, rotT = 0, glow = 0;
                int v = CurveVariant;
                // Cases 0–28 are explicit. 29 and larger take default. For v ≥ 30 the tier block
                // overwrites the default shape, but glow keeps the default's value unless layer 1
                // or 2 sets it.
                switch (v)
                {
                    // At t 0.5: sx 0.95, sy 0.975, off −4, eop 0.875.
                    case 0: sx = 1.05 - 0.4*u; sy = 1.05 - 0.3*u; off = -16*u; eop = 1 - 0.5*u; break;
                    case 1: sx = 0.6 + 0.45*u; sy = 0.65 + 0.35*u; off = 14*u - 10; eop = 0.5 + 0.5*u; break;
                    case 2: sx = 1 - 0.4*u; sy = 1 - 0.15*u; off = 0; eop = 1 - 0.6*u; break;
                    // ep is near 1 only close to the center, which sinks the middle item. At t 0,
                    // sx is 0.45 and eop 0.25. At t 0.5, ep ≈ 0.018 and sx ≈ 0.71.
                    case 3: double ep = Math.Exp(-u/0.0625); sx = (1 - 0.28*u)*(1 - 0.55*ep); sy = (1 - 0.1*u)*(1 - 0.55*ep); off = 12*u; eop = (1 - 0.35*u)*(1 - 0.75*ep); break;
                    case 4: sx = sy = 1 - 0.25*u; off = 18*u - 10; eop = 1 - 0.4*u; break;
                    case 5: sx = sy = 0.85 + 0.2*Math.Cos(t*Math.PI); off = 14*Math.Sin(t*Math.PI); eop = 0.9; break;
                    case 6: sx = 1.3 - 0.7*u; sy = 1.3 - 0.5*u; off = -8*u; eop = 1 - 0.3*u; break;
                    case 7: sx = 1 - 0.5*u; sy = 1; off = 0; eop = 1 - 0.2*u; break;
                    case 8: sx = 0.55 + 0.5*u; sy = 0.6 + 0.45*u; off = -16*u + 10; eop = 0.55 + 0.45*u; break;
                    case 9: sx = 1.15 - 0.7*u; sy = 1.15 - 0.55*u; off = -26*u; eop = 1 - 0.6*u; break;
                    // |cos| narrows items to zero width at the edges.
                    case 10: double fc = Math.Cos(t*Math.PI/2); sx = Math.Abs(fc); sy = 1 - 0.2*u; off = 0; eop = 0.4 + 0.6*Math.Abs(fc); break;
                    case 11: sx = sy = 1 - 0.25*u; off = -10*u; eop = 0.25 + 0.75*(1 - u); glow = 1 - u; break;
                    // Raising the sine to the 8th power leaves short spikes. idx × 1.9 staggers
                    // them between items.
                    case 12: double fl = Math.Pow(Math.Max(0, Math.Sin(tsec*6 + idx*1.9)), 8); sx = sy = 1 - 0.3*u + 0.15*fl; off = -10*u; eop = Math.Min(1, 0.5 + 0.5*(1 - u) + fl); glow = fl; break;  // 火焰闪动
                    case 13: double br = 1 + 0.08*Math.Sin(tsec*2.5); sx = (1.05 - 0.4*u)*br; sy = (1.05 - 0.3*u)*br; off = -16*u; eop = 1 - 0.5*u; break;  // 轻微呼吸
                    case 14: sx = sy = 1 - 0.3*u; off = 14*Math.Sin(t*3 - tsec*3); eop = 0.8; break;
                    // A narrow well: at t 0.2, pw = e^−1 ≈ 0.37.
                    case 15: double pw = Math.Exp(-u/0.04); sx = sy = 1 - 0.3*u + 0.1*pw; off = -22*pw; eop = 0.6 + 0.4*(1 - u); break;  // 引力井
                    case 16: sx = 1 - 0.35*u; sy = 1 - 0.25*u; off = CinemaGapSteps * Math.Sin(tsec*2) * t; eop = 0.9; break;
                    case 17: glow = Math.Pow(1 - Math.Min(1, Math.Abs(t)), 2) * (0.6 + 0.4 * Math.Sin(tsec*4)); sx = 1.05 - 0.35*u; sy = 1.05 - 0.3*u; off = -14*u; eop = 1 - 0.4*u; break;
                    case 18: double fb = Math.Exp(-u/0.06); sx = sy = 1 - 0.35*u + 0.15*fb; off = -18*fb; eop = 0.7 + 0.3*(1 - u); glow = fb; break;  // 火灵
                    case 19: double sa = 1 - Math.Abs(t); sx = sy = 0.7 + 0.35*sa; off = 0; eop = 0.2 + 0.8*sa; break;
                    // Snaps t to quarters. t 0.6 becomes 0.5, giving sx 0.975, off −5 and eop
                    // 0.875.
                    case 20: double st = Math.Round(t*4)/4; sx = sy = 1.1 - 0.5*st*st; off = -20*st*st; eop = 0.5 + 0.5*(1 - st*st); break;  // 阶梯
                    case 21: sx = 1 - 0.3*u; sy = 1 - 0.15*u; off = -8*u; eop = 0.9; skewV = t * 18; break;
                    // The 0.15 floor keeps edge items visible.
                    case 22: double bc = Math.Cos(t*Math.PI); sx = Math.Max(0.15, Math.Abs(bc)); sy = 0.9; off = 8*(1 - Math.Abs(bc)); eop = 0.5 + 0.5*Math.Abs(bc); rotT = t * 8; break;
                    case 23: double rp = Math.Pow(Math.Max(0, Math.Sin(t*2.5 - tsec*4)), 3); sx = 1 - 0.35*u; sy = 1 - 0.25*u; off = -12*u; eop = Math.Min(1, 0.4 + 0.6*(1 - u) + 0.4*rp); glow = rp; break;  // 火海涟漪
                    case 24: sx = sy = 1 - 0.2*u; off = 0; eop = 0.12 + 0.88*(1 - u); break;
                    case 25: double vf = Math.Exp(-u/0.03)*Math.Abs(Math.Sin(tsec*3)); sx = sy = 1 - 0.35*u; off = -26*vf - 10*u; eop = 0.8; break;
                    case 26: sx = 1 - 0.35*u; sy = 1 - 0.25*u; off = -12*u; eop = 1 - 0.5*u; rotT = t * 14; break;
                    // Items are fully on only while the sine exceeds 0.6.
                    case 27: double fk = Math.Sin(tsec*9 + idx*0.7) > 0.6 ? 1 : 0; sx = sy = 1 - 0.3*u; off = 0; eop = Math.Min(1, (1 - 0.5*u)*(0.5 + 0.5*fk)); break;  // 闪烁
                    case 28: double h2 = 1 + 0.06*Math.Sin(tsec*2); sx = (1 - 0.35*u)*h2; sy = (1 - 0.25*u)*h2; off = -10*u; eop = 0.85 + 0.15*Math.Sin(tsec*2); break;  // 呼吸
                    default: glow = Math.Exp(-u/0.05); sx = 1.1 - 0.45*u; sy = 1.1 - 0.35*u; off = -16*u + 8*Math.Sin(t*4 - tsec*3); eop = 1 - 0.5*u; break;
                }
                if (v >= 30)
                {
                    // (v-30)/7 选基础形状，(v-30)%7 选叠加层
                    int tier = (v - 30) / 7, layer = (v - 30) % 7;
                    // flat is 1 at the center and 0 at the edges.
                    double flat = 1 - Math.Abs(t);
                    switch (tier)
                    {
                        case 0: sx = sy = 1; off = 0; eop = 1; break;
                        case 1: sx = 1.05 - 0.4*u; sy = 1.05 - 0.3*u; off = -16*u; eop = 1 - 0.5*u; break;
                        case 2: sx = 0.6 + 0.45*u; sy = 0.65 + 0.35*u; off = 14*u - 10; eop = 0.5 + 0.5*u; break;
                        case 3: sx = 1 - 0.4*u; sy = 1 - 0.15*u; off = 0; eop = 1 - 0.6*u; break;
                        case 4: double te = Math.Exp(-u/0.0625); sx = sy = (1 - 0.28*u)*(1 - 0.55*te); off = 12*u; eop = (1 - 0.35*u)*(1 - 0.75*te); break;
                        case 5: sx = sy = 0.85 + 0.2*Math.Cos(t*Math.PI); off = 14*Math.Sin(t*Math.PI); eop = 0.9; break;
                        case 6: double ts = Math.Round(t*4)/4; sx = sy = 1.1 - 0.5*ts*ts; off = -20*ts*ts; eop = 0.5 + 0.5*(1 - ts*ts); break;
                        case 7: sx = sy = 0.7 + 0.35*flat; off = 0; eop = 0.2 + 0.8*flat; break;
                        case 8: sx = 1.3 - 0.7*u; sy = 1.3 - 0.5*u; off = -8*u; eop = 1 - 0.3*u; break;
                        default: sx = 1 - 0.5*u; sy = 1; off = 0; eop = 1 - 0.2*u; break;
                    }
                    switch (layer)
                    {
                        case 1: glow = Math.Pow(1 - Math.Min(1, Math.Abs(t)), 2) * (0.6 + 0.4 * Math.Sin(tsec*4)); break;
                        // Flicker adds to the opacity, capped at 1.
                        case 2: double flk = Math.Pow(Math.Max(0, Math.Sin(tsec*6 + idx*1.9)), 8); eop = Math.Min(1, eop + flk); glow = flk; break;
                        case 3: off += 10*Math.Sin(t*3 - tsec*3); break;
                        case 4: skewV = t * 18; break;
                        case 5: rotT = t * 14; break;
                        case 6: off -= 22*Math.Exp(-u/0.03)*Math.Abs(Math.Sin(tsec*3)); break;
                    }
                }
                sc.ScaleX = sx; sc.ScaleY = sy; tl.Y = off;
                if (skew != null) skew.AngleX = skewV;
                if (rot != null) rot.Angle = rotT;
                fe.Opacity = eop;
                // Below 0.05 the effect is cleared, but the cached instance stays. Each element
                // gets one DropShadowEffect, reused across ticks.
                if (glow > 0.05)
                {
                    if (!_ibGlowFx.TryGetValue(fe, out var fx)) fx = _ibGlowFx[fe] = new DropShadowEffect { Color = Colors.OrangeRed, BlurRadius = 20, ShadowDepth = 0 };
                    fx.Opacity = Math.Min(1, glow); fe.Effect = fx;
                }
                else fe.Effect = null;
                idx++;
            }
        }
    }
}
