/*
 * Draws a looping, animated five-card strip of strategy stages on a WPF render surface, with
 * linked timing helpers. When Moving is set, the clock is wrapped into a 9-second loop. Each card
 * rises into place, lights up on its own beat, and is joined to the next card by an arrow that a
 * spark travels along. The last card then sends out signal sparks, and a dimming "night" with a
 * moon fades in and out before the loop starts again. When Moving is clear, a single still frame
 * is drawn with every card lit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2
{
    // Strategies try out for tomorrow: backtest, one setting at a time,
    // then the top pass becomes the roster, then the roster trades.
    public sealed class HollyTryoutPreview : TourPicture
    {
        /// <summary>
        /// Each entry is a card's bold label followed by two caption lines, in display order;
        /// OnRender and MiniPicture both index this list by step number.
        /// </summary>
        public static readonly IReadOnlyList<Tuple<string, string, string>> Steps = new[]
        {
            Tuple.Create("Backtest", "each strategy", "nightly"),
            Tuple.Create("Optimize", "one setting", "at a time"),
            Tuple.Create("Tryout", "make the", "cut"),
            Tuple.Create("Roster", "listed", "each morning"),
            Tuple.Create("Signals", "fire in the", "next session"),
        };

        /// <summary>
        /// With steps lighting every 1.35 s, step 4 lights at 5.4 s and stays lit until night falls
        /// at 8.1 s. The last 0.9 s of the 9 s loop is night.
        /// </summary>
        public const double Loop = 9.0;
        public const double StepEvery = 1.35;
        public const double NightAt = 8.1;

        // the spark, the flash and the moon
        private static readonly Color Amber = Color.FromRgb(0xFF, 0xB0, 0x3A);
        /// <summary>
        /// The accent shade depends on whether the current theme palette is light or dark, so it is
        /// looked up again on every use.
        /// </summary>
        private Color Orange
        {
            get
            {
                return ModernThemeService.PaletteFor(Resources).IsLight
                    ? Color.FromRgb(0xD9, 0x73, 0x0D)
                    : Color.FromRgb(0xFF, 0x8A, 0x00);
            }
        }

        /// <summary>
        /// Step i is lit from i × 1.35 s until nightfall; for example, step 2 is lit from 2.7 s up
        /// to 8.1 s.
        /// </summary>
        public static bool IsOn(int i, double t)
        {
            return t >= i * StepEvery && t < NightAt;
        }

        /// <summary>
        /// Night strength is 0 before 8.1 s, then follows half a sine wave over the last 0.9 s. It
        /// peaks at 1 at 8.55 s and is back to 0 at 9.0 s, where the loop restarts.
        /// </summary>
        public static double Night(double t)
        {
            return t < NightAt ? 0 : Math.Sin((t - NightAt) / (Loop - NightAt) * Math.PI);
        }

        /// <summary>
        /// Each card's entrance starts 0.15 s after the previous one and its eased input runs over
        /// 0.4 s; step 2, for example, goes from 0.3 s to 0.7 s. OnRender passes the unwrapped
        /// seconds here, so the entrance plays only once.
        /// </summary>
        public static double RiseIn(int i, double sinceOpen)
        {
            return Ease((sinceOpen - i * 0.15) / 0.4);
        }

        // which node the light is on right now — it lifts while it holds
        public static int Newest(double t)
        {
            // Returns -1 during the night. Otherwise it floors t / 1.35, capped at the last index:
            // t = 3.0 gives 2, and t = 7.0 gives 5, which is capped to 4.
            return t >= NightAt ? -1 : Math.Min(Steps.Count - 1, (int)Math.Floor(t / StepEvery));
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;
            // Nothing is drawn until the element has a positive size.
            if (width <= 0 || height <= 0) return;

            Color text = ColorOf("TextBrush", Colors.White);
            Color muted = ColorOf("TextMutedBrush", Colors.Gray);
            Color line = ColorOf("LineBrush", Colors.DimGray);
            Color surface = ColorOf("SurfaceBrush", Color.FromRgb(0x12, 0x1B, 0x2E));
            Color chrome = ColorOf("ChromeBrush", Color.FromRgb(0x0B, 0x11, 0x1D));
            Color gain = ColorOf("GainBrush", Colors.LimeGreen);
            const double pulseHz = 5.0;

            double t = Seconds;
            // The still frame freezes the clock at 5.5 s, a time when no night tint shows, and
            // treats the last step as newest.
            double time = Moving ? t % Loop : 5.5;
            int newest = Moving ? Newest(time) : 4;
            dc.DrawText(Text("STRATEGIES TRY OUT FOR TOMORROW", 9, muted, bold: true), new Point(4, 6));

            double gap = 10;
            // row is each card's width: the 4 px side margins and four 10 px gaps are shared out
            // across five cards, so a width of 548 gives 100.
            double row = Math.Max(0, (width - 8 - gap * 4) / 5);
            // top is the card height: height minus 70, limited to 0–118.
            double top = Math.Max(0, Math.Min(118, height - 70));
            // centerY is the y of each card's top edge; the number node sits centred on it.
            double centerY = 46;

            for (int i = 0; i < Steps.Count; i++)
            {
                double rise = Moving ? RiseIn(i, t) : 1;
                // A card whose entrance has not yet started is skipped entirely, arrow included.
                if (rise <= 0) continue;

                bool on = !Moving || IsOn(i, time);
                // live is true for the first 0.45 s after a step lights, which makes its node
                // swell by 1.28.
                bool live = Moving && time >= i * StepEvery && time < i * StepEvery + 0.45;

                // the last step keeps pulsing while the signals go out
                bool working = i == 4 && on && time >= 5.4 && (time - 5.4) % 1.1 < 0.55;

                double x = 4 + i * (row + gap);
                // the newest lit step lifts and breathes
                double pop = 1.0;
                if (Moving && i == newest) pop = 1.1;
                double breathe = Moving && i == newest ? 0.5 + 0.5 * Math.Sin(t * pulseHz) : 0;
                // Opacity follows the rise, halved when unlit. The card slides up from 14 px below
                // as it rises. The newest card is scaled by 1.1 around its own centre.
                dc.PushOpacity(rise * (on ? 1 : 0.55));
                dc.PushTransform(new TranslateTransform(0, (1 - rise) * 14));
                dc.PushTransform(new ScaleTransform(
                    pop,
                    pop,
                    x + row / 2,
                    centerY + top / 2));
                var rect = new Rect(x, centerY, row, top);
                // The glow is a wide translucent stroke drawn before the card. The card's fill
                // covers the inner half of that stroke, so only an outer halo shows. While the
                // last card is working (time 6.6 gives (6.6 − 5.4) % 1.1 = 0.1 < 0.55) the halo is
                // fixed at 9 px.
                if (on)
                    dc.DrawRoundedRectangle(
                        null,
                        new Pen(new SolidColorBrush(Alpha(Orange, (working ? 0.45 : 0.2) + 0.2 * breathe)), working ? 9 : 6 + 3 * breathe),
                        rect,
                        12,
                        12);
                // The border is orange when the card is lit and the line colour otherwise.
                dc.DrawRoundedRectangle(new SolidColorBrush(surface), new Pen(new SolidColorBrush(on ? Orange : line), working ? 3 : 2), rect, 12, 12);

                // the node itself
                double node = live ? 13 * 1.28 : 13;
                // The node is always drawn orange, even on unlit cards, with a dark number centred
                // on it.
                dc.DrawEllipse(new SolidColorBrush(Orange), null, new Point(x + row / 2, centerY), node, node);
                var numberText = Text(
                    (i + 1).ToString(CultureInfo.InvariantCulture), 13, Color.FromRgb(0x0B, 0x11, 0x1D), bold: true);
                dc.DrawText(numberText,
                    new Point(x + row / 2 - numberText.Width / 2,
                        centerY - numberText.Height / 2));

                // The mini picture sits 18 px below the card's top edge, inset 8 px on each side,
                // and is 18 px tall.
                MiniPicture(dc, i, new Rect(x + 8, centerY + 18, Math.Max(0, row - 16), 18), t, on, gain, muted);

                var label = Text(Steps[i].Item1, 12, text, bold: true);
                // The label and the two caption lines are placed at fixed fractions of the card
                // height (46% and 66%), each centred on the card.
                dc.DrawText(label, new Point(x + row / 2 - label.Width / 2, centerY + top * 0.46));
                var caption = Text(Steps[i].Item2, 9, muted);
                var caption2 = Text(Steps[i].Item3, 9, muted);
                dc.DrawText(caption, new Point(x + row / 2 - caption.Width / 2, centerY + top * 0.66));
                dc.DrawText(caption2, new Point(x + row / 2 - caption2.Width / 2, centerY + top * 0.66 + caption.Height));

                // These pops undo the opacity, translate and scale pushed above, so the arrow that
                // follows is not scaled or faded by them.
                dc.Pop();
                dc.Pop();
                dc.Pop();

                // the arrow between steps draws over its time, with a spark
                if (i < Steps.Count - 1)
                {
                    double ax = x + row + 1;
                    double ay = centerY + top / 2;
                    // An arrow brightens 0.55 s after its own step lights. It dims again at
                    // nightfall and fades in with the card's rise.
                    double start = i * StepEvery + 0.55;
                    bool drawn = !Moving || (time >= start && time < NightAt);
                    var arrow = new SolidColorBrush(Alpha(Orange, (drawn ? 1 : 0.45) * rise));
                    // The shaft and the triangular head both fit inside the 10 px gap; the head's
                    // tip is at ax + 9.
                    dc.DrawLine(new Pen(arrow, 2), new Point(ax, ay), new Point(ax + 10 - 4, ay));
                    var head = new StreamGeometry();
                    using (var ctx = head.Open())
                    {
                        ctx.BeginFigure(new Point(ax + 10 - 1, ay), true, true);
                        ctx.LineTo(new Point(ax + 10 - 6, ay - 4), true, false);
                        ctx.LineTo(new Point(ax + 10 - 6, ay + 4), true, false);
                    }

                    head.Freeze();
                    dc.DrawGeometry(arrow, null, head);

                    // a spark rides the arrow while it's being drawn
                    if (Moving && time >= start && time < start + 0.8)
                    {
                        // For 0.8 s after the arrow brightens, the spark travels from ax − 2 to ax
                        // + 10. Its brightness follows a sine hump, so it fades in and then out.
                        double lit = (time - start) / 0.8;
                        double sway = Math.Sin(lit * Math.PI);
                        // The dots are drawn from the furthest trailing one to the lead one, so
                        // the lead dot ends up on top. Each trailing dot lags by 0.08 of the
                        // progress, is 0.6 px smaller, and is fainter at 0.35 / k.
                        for (int k = 3; k >= 0; k--)
                        {
                            double s = Math.Max(0, lit - k * 0.08);
                            dc.DrawEllipse(
                                new SolidColorBrush(Alpha(Amber, sway * (k == 0 ? 1 : 0.35 / k))),
                                null,
                                new Point(ax - 2 + s * 12, ay),
                                3.5 - k * 0.6,
                                3.5 - k * 0.6);
                        }
                    }
                }
            }

            // a soft pulse of light washes down when the signals go out
            double pulseAt = (time - 5.4);
            // The wash starts when the last step lights at 5.4 s and fades out linearly over 0.3
            // s.
            if (Moving && pulseAt >= 0 && pulseAt < 0.3)
                dc.DrawRoundedRectangle(
                    new SolidColorBrush(Alpha(Amber, 0.18 * (1 - pulseAt / 0.3))),
                    null,
                    new Rect(0, centerY - 16, width, top + 32),
                    14,
                    14);

            // signal sparks fly out from the last step
            Point signalAt = new Point(4 + 4 * (row + gap) + row / 2, centerY + top / 2);
            // Eight sparks are spaced 45° apart around the centre of the last card. They repeat
            // every 1.1 s, and each one is delayed by a further 0.06 s.
            for (int k = 0; k < 8 && Moving; k++)
            {
                // C# % keeps the sign of the dividend, so a spark whose delay has not yet passed
                // gets a negative age and is skipped. Each spark shows for 0.6 s per cycle, fading
                // linearly.
                double age = (pulseAt - k * 0.06) % 1.1;
                if (pulseAt <= 0 || time >= NightAt || age < 0 || age >= 0.6) continue;
                double angle = k / 8.0 * Math.PI * 2;
                // Sparks start just outside the card and move 22 px further per second of age;
                // vertical reach is squashed to 0.72 to make an oval burst.
                double reach = row * 0.62 + age * 22;
                dc.DrawEllipse(
                    new SolidColorBrush(Alpha(Amber, 1 - age / 0.6)),
                    null,
                    new Point(signalAt.X + Math.Cos(angle) * reach, signalAt.Y + Math.Sin(angle) * reach * 0.72),
                    2.6,
                    2.6);
            }

            var foot = Text("The next night the tryout starts over with that day's data.", 10, muted);
            dc.DrawText(foot, new Point(4, centerY + top + 12));

            // the night settles over it
            double overnight = Night(time);
            // The overlay reaches 55% chrome opacity and the moon reaches full strength at the
            // peak of Night.
            if (overnight > 0)
            {
                dc.DrawRectangle(
                    new SolidColorBrush(Alpha(chrome, 0.55 * overnight)),
                    null,
                    new Rect(0, 0, width, height));
                // The parsed path is cloned and moved as a copy to 22 px from the right edge and
                // 18 px from the top.
                var moon = Geometry.Parse("M0 -11a11 11 0 1 0 9 17a9 9 0 1 1 -9 -17z").Clone();
                moon.Transform = new TranslateTransform(width - 22, 18);
                dc.DrawGeometry(new SolidColorBrush(Alpha(Amber, overnight)), null, moon);
            }
        }

        private void MiniPicture(DrawingContext dc, int step, Rect r, double s, bool on, Color gain, Color muted)
        {
            // Unlit mini pictures use the muted colour at 70% opacity; the animation is driven by
            // the unwrapped seconds.
            Color ink = on ? Orange : Alpha(muted, 0.7);
            var pen = new Pen(new SolidColorBrush(ink), 1.4);
            switch (step)
            {
                case 0: // a price line over the tested range
                {
                    var geometry = new StreamGeometry();
                    using (var ctx = geometry.Open())
                    {
                        const int points = 10;
                        // Eleven points rise from 10% to 90% of the height. An alternating-sign
                        // wobble of up to 0.12 is added and the result is clamped to the box; p =
                        // 5 sits near 50%.
                        for (int p = 0; p <= points; p++)
                        {
                            double fraction = p / (double)points;
                            double wobble = 0.12 * Math.Sin(p * 2.3 + s * 6) * (p % 2 == 0 ? 1 : -1);
                            var pt = new Point(
                                r.Left + r.Width * p / points,
                                r.Bottom - r.Height * Math.Max(0, Math.Min(1, fraction * 0.8 + 0.1 + wobble)));
                            if (p == 0) ctx.BeginFigure(pt, isFilled: false, isClosed: false);
                            else ctx.LineTo(pt, true, false);
                        }
                    }

                    geometry.Freeze();
                    dc.DrawGeometry(null, pen, geometry);
                    break;
                }
                case 1: // a dial turning one setting
                {
                    var c = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
                    double rad = r.Height / 2;
                    dc.DrawEllipse(null, pen, c, rad, rad);
                    // The hand turns 2.2 radians per second, so one full turn takes about 2.86 s,
                    // and it reaches 80% of the radius.
                    double angle = s * 2.2;
                    dc.DrawLine(
                        new Pen(new SolidColorBrush(ink), 1.8),
                        c,
                        new Point(c.X + Math.Cos(angle) * rad * 0.8, c.Y + Math.Sin(angle) * rad * 0.8));
                    break;
                }
                case 2: // a cut line and the marks that pass it
                {
                    double lineY = r.Top + r.Height * 0.5;
                    dc.DrawLine(
                        new Pen(new SolidColorBrush(ink), 1) { DashStyle = DashStyles.Dash },
                        new Point(r.Left, lineY),
                        new Point(r.Right, lineY));
                    for (int m = 0; m < 5; m++)
                    {
                        // Each mark cycles every 1.25 s, offset from its neighbour by 0.37 of a
                        // cycle. Even marks stay in the band above the dashed line (0–0.35 of the
                        // height) and are drawn in the gain colour when lit. Odd marks stay in the
                        // band below it (0.6–1.0).
                        double fraction = (s * 0.8 + m * 0.37) % 1.0;
                        bool crossing = m % 2 == 0;
                        double yy = r.Top + r.Height * (crossing
                            ? 0.35 * Ease(fraction)         // climbs past the line
                            : 0.6 + 0.4 * Ease(fraction));  // slides away under it
                        dc.DrawEllipse(
                            new SolidColorBrush(crossing && on ? gain : ink),
                            null,
                            new Point(r.Left + r.Width * (m + 0.5) / 5, yy),
                            2,
                            2);
                    }

                    break;
                }
                case 3: // the list filling in
                {
                    // The number of filled bars steps through 1, 2, 3 every 2 s. The three bars
                    // shorten from 80% to 65% to 50% of the width, never narrower than 2 px, and
                    // unfilled bars are drawn at 25% opacity.
                    int rows = 1 + (int)(s * 1.5 % 3);
                    for (int row = 0; row < 3; row++)
                        dc.DrawRectangle(
                            new SolidColorBrush(Alpha(ink, row < rows ? 1 : 0.25)),
                            null,
                            new Rect(r.Left + 4, r.Top + row * r.Height / 3 + 2, Math.Max(2, r.Width * (0.8 - row * 0.15) - 4), 2.4));
                    break;
                }
                default: // a call going out
                {
                    var c = new Point(r.Left + r.Width / 2, r.Top + r.Height / 2);
                    // The ring grows from radius 3 to 10 while fading out, repeating about every
                    // 0.71 s.
                    double ring = s * 1.4 % 1.0;
                    dc.DrawEllipse(new SolidColorBrush(ink), null, c, 2.6, 2.6);
                    dc.DrawEllipse(
                        null,
                        new Pen(new SolidColorBrush(Alpha(ink, 1 - ring)), 1.2),
                        c,
                        3 + ring * 7,
                        3 + ring * 7);
                    break;
                }
            }
        }
    }
}
