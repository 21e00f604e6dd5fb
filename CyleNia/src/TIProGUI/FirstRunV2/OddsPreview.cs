/*
 * Draws a looping example of a back-tested alert question in timed stages. The sentence types
 * itself word by word, ten day cells light up in turn and drop their alerts, and a bar counts the
 * alerts as they land. A results card then slides up with a running-gain line and three statistics
 * that count up, and finally a pill appears. Every stage is driven by one clock value t, taken
 * from Seconds modulo Loop and compared against the public timing constants. The per-day layout
 * comes from PerDay and every statistic from Wins, so PerDay must sum to Wins.Length for the
 * render loop's index into Wins to stay in range. When Moving is false, t is pinned to Loop and
 * each stage is drawn finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>The Odds lesson's picture: a question built from chips, its days tested one by one, and the results it would have got.</summary>
    public sealed class OddsPreview : TourPicture
    {
        /// <summary>Long enough to read the sentence, watch the days run over and see how those 19 alerts turned out.</summary>
        public const double Loop = 14.0;

        /// <summary>Every word is there by now; the days start to go over after it.</summary>
        public const double WordsEnd = 2.8;

        /// <summary>When the first day starts its run; each later day starts DayEvery after the one before.</summary>
        public const double DaysAt = 3.0;

        /// <summary>
        /// Gap between day starts; the tenth day starts at 3.0 + 9 × 0.4 = 6.6 s.
        /// </summary>
        public const double DayEvery = 0.4;

        /// <summary>When the results panel starts to come forward.</summary>
        public const double ResultsAt = 7.4;

        /// <summary>
        /// The panel eases in over this span, finishing at 7.4 + 2.4 = 9.8 s, which is also when
        /// the card's highlight flash begins.
        /// </summary>
        public const double ResultsFor = 2.4;

        /// <summary>When the "Use this strategy" pill appears.</summary>
        public const double PillAt = 10.2;

        /// <summary>What each winning alert adds, in percent.</summary>
        public const double WinGain = 1.2;

        /// <summary>What each losing alert costs, in percent.</summary>
        public const double LossGain = -0.9;

        /// <summary>The example's statistics, all worked out from Wins.</summary>
        public static int Alerts
        {
            get { return Wins.Length; }
        }

        /// <summary>
        /// Percent of alerts that won: 14 of 19 gives round(73.68) = 74.
        /// </summary>
        public static int WinRate
        {
            get
            {
                return (int)Math.Round(100.0 * Wins.Count(w => w) / Wins.Length);
            }
        }

        public static double AverageGain
        {
            get
            {
                // Mean per-alert gain: (14 × 1.2 + 5 × −0.9) / 19 = 12.3 / 19 ≈ 0.647, shown as
                // 0.6.
                return Math.Round(Wins.Average(w => w ? WinGain : LossGain), 1);
            }
        }

        public static double Total
        {
            get
            {
                // Sum of all gains: 16.8 − 4.5 = 12.3, which is also where the chart's line ends.
                return Math.Round(Wins.Sum(w => w ? WinGain : LossGain), 1);
            }
        }

        /// <summary>How many of the alerts have landed by <paramref name="t"/> seconds.</summary>
        public static int Dropped(double t)
        {
            int n = 0;
            // Alert i of a day counts once t reaches the day's start + 0.1·i + 0.3, the moment its
            // dot finishes falling in OnRender; the last one lands at 3.0 + 3.6 + 0.1 + 0.3 = 7.0
            // s, before the results start.
            for (int day = 0; day < PerDay.Length; day++)
                for (int i = 0; i < PerDay[day]; i++)
                    if (t >= DaysAt + day * DayEvery + i * 0.1 + 0.3)
                        n += 1;
            return n;
        }

        /// <summary>0..1 for the results panel coming forward.</summary>
        public static double Results(double t)
        {
            // Negative before ResultsAt; both ends of the range are left to Ease.
            return Ease((t - ResultsAt) / ResultsFor);
        }

        protected override void OnRender(DrawingContext dc)
        {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn until the control has a size.
            if (w <= 0 || h <= 0)
                return;
            Color text = ColorOf("TextBrush", Colors.White), muted = ColorOf("TextMutedBrush", Colors.Gray),
                dim = ColorOf("TextDimBrush", Colors.Gray), line = ColorOf("LineBrush", Colors.DimGray),
                surface = ColorOf("SurfaceBrush", Colors.DimGray), accent = ColorOf("AccentBrush", Colors.Orange),
                gain = ColorOf("GainBrush", Colors.LimeGreen), loss = ColorOf("LossBrush", Colors.IndianRed);

            // Wraps the clock every 14 s; a still picture uses t = 14, past every stage's start.
            double t = Moving ? Seconds % Loop : Loop;

            string[] words = Question.SelectMany((q, i) => q.Item1.Split(' ')).ToArray();
            // 18 words in all; at t = 1.4 half show, ceil(9) = 9: the first two pieces and "on"
            // from the third.
            int visible = (int)Math.Ceiling(Math.Min(1.0, t / WordsEnd) * words.Length);
            double x = 8, y = 4, line2 = 22;
            int word = 0;
            foreach (var q in Question)
            {
                string[] parts = q.Item1.Split(' ');
                // Words of this piece still allowed, clamped to 0..its length; once a piece gets
                // none, every later piece gets none too, so the loop can stop.
                int show = Math.Max(0, Math.Min(parts.Length, visible - word));
                word += parts.Length;
                if (show == 0)
                    break;
                string s = string.Join(" ", parts.Take(show));
                FormattedText ft = Text(s, 12, q.Item2 ? accent : text, q.Item2, false);
                // Chips get 7 px padding each side, matching the text offset at x + 7.
                double cw = ft.Width + (q.Item2 ? 14 : 0);
                // Wraps to a new 22 px row when the piece would cross the 8 px right margin.
                if (x + cw > w - 8)
                {
                    x = 8;
                    y += line2;
                }
                if (q.Item2)
                {
                    dc.DrawRoundedRectangle(new SolidColorBrush(Alpha(accent, 0.14)), new Pen(new SolidColorBrush(Alpha(accent, 0.55)), 1), new Rect(x, y, cw, 19), 9.5, 9.5);
                    dc.DrawText(ft, new Point(x + 7, y + (19 - ft.Height) / 2));
                }
                else
                {
                    dc.DrawText(ft, new Point(x, y + (19 - ft.Height) / 2));
                }
                x += cw + 5;
            }

            // The days, in order, each one lighting up and paying out its own alerts as it goes.
            double top = 52, rowH = 40, dayW = (w - 16) / PerDay.Length;
            // k walks Wins in day order across all days; the inner drawing loop advances it, while
            // the net loop reads ahead without moving it.
            int k = 0;
            for (int day = 0; day < PerDay.Length; day++)
            {
                double start = DaysAt + day * DayEvery;
                double go = Moving ? Ease((t - start) / 0.25) : 1;
                double net = 0;
                for (int q = 0; q < PerDay[day]; q++)
                    net += Wins[k + q] ? WinGain : LossGain;
                Rect cell = new Rect(8 + day * dayW + 2, top, dayW - 4, rowH);
                // The border is accent only while the day is mid-run (0 < go < 1).
                dc.DrawRoundedRectangle(new SolidColorBrush(Alpha(surface, 0.5 + 0.5 * go)), new Pen(new SolidColorBrush(Alpha(go > 0 && go < 1 ? accent : line, 0.8)), 1), cell, 5, 5);
                // Tinted as soon as the day has been tested.
                double done = Moving ? Ease((t - start - 0.35) / 0.3) : 1;
                // Tint strength grows with the day's net, capped at 2: day 0 (two wins, +2.4)
                // reaches alpha 0.26, day 1 (one loss, −0.9) 0.172, in loss colour.
                if (done > 0)
                    dc.DrawRoundedRectangle(new SolidColorBrush(Alpha(net >= 0 ? gain : loss, 0.10 + 0.08 * Math.Min(2, Math.Abs(net)) * done)), null, cell, 5, 5);
                for (int i = 0; i < PerDay[day]; i++, k++)
                {
                    // This ease completes at start + 0.1·i + 0.3, the same instant Dropped counts
                    // the alert.
                    double land = Moving ? Ease((t - start - 0.1 * i - 0.05) / 0.25) : 1;
                    if (land <= 0)
                        continue;
                    // Dots sit at evenly spaced fractions (i+1)/(count+1) of the cell width, so a
                    // three-alert day puts them at quarters.
                    double px = cell.X + cell.Width * (i + 1) / (PerDay[day] + 1);
                    // Each dot falls from 6 px below the cell's top to 8 px above its bottom.
                    double py = cell.Y + 6 + (cell.Height - 14) * land;
                    dc.DrawEllipse(new SolidColorBrush(Wins[k] ? gain : loss), null, new Point(px, py), 3.5, 3.5);
                }
            }

            int n = Moving ? Dropped(t) : Alerts;
            // Wins among the first n alerts, which are the ones already landed, in order.
            int wins = Wins.Take(n).Count(v => v);
            double days = top + rowH + 7, barW = w - 16;
            dc.DrawRoundedRectangle(new SolidColorBrush(Alpha(line, 0.5)), null, new Rect(8, days, barW, 6), 3, 3);
            if (n > 0)
            {
                // Both segments are fractions of all 19 alerts, so the bar reads full only when
                // every alert has landed; green comes first, then red.
                dc.DrawRoundedRectangle(new SolidColorBrush(gain), null, new Rect(8, days, barW * wins / Alerts, 6), 3, 3);
                dc.DrawRoundedRectangle(new SolidColorBrush(loss), null, new Rect(8 + barW * wins / Alerts, days, barW * (n - wins) / Alerts, 6), 3, 3);
            }

            double about = Moving ? Results(t) : 1;
            if (about > 0)
            {
                // The card rises 40 px to y = 74 as about goes from 0 to 1.
                Rect card = new Rect(18, 74 + (1 - about) * 40, w - 36, h - 74 - 32);
                // Fully opaque from about = 0.625 on.
                dc.PushOpacity(Math.Min(1, about * 1.6));
                dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromArgb(50, 0, 0, 0)), null, new Rect(card.X + 1, card.Y + 4, card.Width, card.Height), 9, 9);
                // Highlight strength: zero before 9.8 s, then 1 at 9.8 s, fading linearly to 0 by
                // 10.7 s; always 0 in a still picture.
                double committee = Moving ? Math.Max(0, 1 - (t - ResultsAt - ResultsFor) / 0.9) * (t >= 9.8 ? 1 : 0) : 0;
                // The highlighted border runs at alpha 0.4 + 0.6 × committee and width 1 + 1.5 ×
                // committee.
                dc.DrawRoundedRectangle(new SolidColorBrush(ColorOf("ChromeBrush", surface)), new Pen(new SolidColorBrush(committee > 0 ? Alpha(accent, DayEvery + 0.6 * committee) : line), 1 + 1.5 * committee), card, 9, 9);

                Rect chart = new Rect(card.X + 10, card.Y + 10, card.Width * 0.5, card.Height - 20);
                // Cumulative gain after each alert, starting from a zero point: 20 points, x =
                // alert index.
                List<Point> run = new List<Point>() {new Point(0, 0)};
                double at = 0;
                foreach (bool win in Wins)
                    run.Add(new Point(run.Count, at += win ? WinGain : LossGain));
                // min is held at or below zero so the chart's range always includes the starting
                // level.
                double max = run.Max(q => q.Y), min = Math.Min(0, run.Min(q => q.Y));
                // Fractional count of segments to draw, growing from 0 to 19 as the card comes in.
                double drawn = about * (run.Count - 1);
                Func<double, Point> place = i =>
                {
                    // Interpolates linearly between whole points for a fractional index (2.5 lands
                    // halfway between points 2 and 3); b is clamped so index 19 works.
                    int a = (int)Math.Floor(i), b = Math.Min(run.Count - 1, a + 1);
                    double fb = i - a, fh = run[a].Y + (run[b].Y - run[a].Y) * fb;
                    return new Point(chart.X + chart.Width * i / (run.Count - 1), chart.Bottom - chart.Height * (fh - min) / (max - min));
                };
                StreamGeometry stream = new StreamGeometry();
                using (StreamGeometryContext sc = stream.Open())
                {
                    sc.BeginFigure(place(0), false, false);
                    // Whole segments up to floor(drawn), then a final partial one to the exact
                    // head.
                    for (int i = 1; i <= (int)drawn; i++)
                        sc.LineTo(place(i), true, true);
                    sc.LineTo(place(drawn), true, true);
                }
                stream.Freeze();
                dc.DrawGeometry(null, new Pen(new SolidColorBrush(accent), 2) { LineJoin = PenLineJoin.Round }, stream);
                // The head of the line gets a faint halo and a solid dot.
                Point dot = place(drawn);
                dc.DrawEllipse(new SolidColorBrush(Alpha(accent, 0.25)), null, dot, 7, 7);
                dc.DrawEllipse(new SolidColorBrush(accent), null, dot, 3, 3);

                // The statistics sit right of the chart, one per third of the card's height.
                double cx = chart.Right + 14, zone = (card.Height - 16) / 3;
                // Numbers scale with about so they count up: at about 0.5 the win rate reads
                // round(74 × 0.5) = 37%.
                string[] big = { (int)Math.Round(WinRate * about) + "%", "+" + (AverageGain * about).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%", "+" + (Total * about).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%" };
                string[] small = { "win rate", "average gain", "total, " + Alerts + " alerts" };
                for (int i = 0; i < 3; i++)
                {
                    // During the flash the win rate blends from gain toward accent, and the other
                    // two blend from text toward accent.
                    Color numeral = committee > 0 ? Blend(gain, accent, committee) : gain;
                    FormattedText numberText = Text(big[i], 15, i == 0 ? numeral : Blend(text, accent, committee), true, true);
                    dc.DrawText(numberText, new Point(cx, card.Y + 8 + i * zone));
                    FormattedText legend = Text(small[i], 9, muted, false, false);
                    // Legends sit under their number, 3 px up into its line height.
                    dc.DrawText(legend, new Point(cx, card.Y + 8 + i * zone + numberText.Height - 3));
                }
                // Ends the opacity pushed for the card.
                dc.Pop();
            }

            FormattedText disclaimer = Text("Example numbers, not real results", 9, dim, false, false);
            dc.DrawText(disclaimer, new Point(w - 8 - disclaimer.Width, h - 18));

            if (t >= PillAt)
            {
                // Pulses between 0 and 1 with a period of about 1.57 s (2π / 4).
                double pulse = Moving ? 0.5 + 0.5 * Math.Sin((t - PillAt) * 4) : 1;
                // The pill fades in over 0.4 s.
                double pillIn = Moving ? Ease((t - PillAt) / DayEvery) : 1;
                FormattedText pillText = Text("Use this strategy", 11, ColorOf("AccentFgBrush", Colors.Black), true, false);
                Rect pill = new Rect(8, h - 24, pillText.Width + 24, 22);
                dc.PushOpacity(pillIn);
                // The halo stroke is drawn first so the filled pill covers its inner half.
                dc.DrawRoundedRectangle(null, new Pen(new SolidColorBrush(Alpha(accent, 0.25 + 0.35 * pulse)), 3 + 3 * pulse), pill, 11, 11);
                dc.DrawRoundedRectangle(new SolidColorBrush(accent), null, pill, 11, 11);
                dc.DrawText(pillText, new Point(pill.X + 12, pill.Y + (pill.Height - pillText.Height) / 2));
                // Ends the pill's opacity.
                dc.Pop();
            }
        }

        /// <summary>The sentence, in pieces; the pieces marked true are drawn as chips.</summary>
        public static readonly (string, bool)[] Question = new[]
        {
            ("I want alerts like", false), ("New high on volume", true), ("on stocks", false), ("over $5", true),
            ("tested over the last", false), ("30 days", true),
        };

        /// <summary>How many alerts each day produced - 19 in all.</summary>
        public static readonly int[] PerDay = { 2, 1, 3, 2, 1, 2, 3, 1, 2, 2 };

        /// <summary>Which of those alerts were winners.</summary>
        public static readonly bool[] Wins = Enumerable.Range(0, 19).Select(i => !(i == 2 || i == 6 || i == 10 || i == 13 || i == 17)).ToArray();
    }
}
