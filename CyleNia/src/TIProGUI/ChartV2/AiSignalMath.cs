using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// What happened after one AI call. <see cref="MaxGainPercent"/>
    /// only counts what happened before the 3% stop: the number is what the call
    /// COULD have paid, not what was kept.
    /// </summary>
    public sealed class AiSignalOutcome
    {
        public bool IsLong;
        public double Entry;
        /// <summary>Fixed 3% stop from entry.</summary>
        public double Stop;
        /// <summary>Bar index of the bar containing entry time.</summary>
        public int EntryIndex;
        /// <summary>Newest loaded bar index.</summary>
        public int NowIndex;
        public double Now;
        public double NowPercent;
        public double Peak;
        public int PeakIndex = -1;
        public double MaxGainPercent;
        public bool Stopped;
        public int StopIndex = -1;
        public double Worst;
        public int WorstIndex = -1;
        public double SavedPercent;
        public bool IsWinner { get { return !Stopped && NowPercent > 0; } }
        /// <summary>A saving worth a chip: narrow misses do not count.</summary>
        public bool ShowsSaved { get { return Stopped && SavedPercent >= AiSignalMath.MinSavedPercent; } }
    }

    /// <summary>
    /// AI signal math: outcomes, numbering, labels and focus navigation. Pure, unit testable.
    /// </summary>
    public static class AiSignalMath
    {
        public const double StopPercent = 3.0;
        public const double MinSavedPercent = 0.5;

        /// <summary>
        /// Follows one call bar by bar from its entry: the best price before the stop,
        /// the stop itself and the worst price after it. Null when there are no bars,
        /// no entry price, or the entry lies before the loaded bars.
        /// </summary>
        public static AiSignalOutcome Compute(bool isLong, double entryTimeT, double entryPrice,
            IList<ChartBar> bars)
        {
            if (bars == null || bars.Count == 0 || entryPrice <= 0 || entryTimeT < bars[0].TimeT)
                return null;
            int entry = 0;
            while (entry + 1 < bars.Count && bars[entry + 1].TimeT <= entryTimeT) entry++;
            var o = new AiSignalOutcome
            {
                IsLong = isLong,
                Entry = entryPrice,
                Stop = isLong ? entryPrice * (1 - StopPercent / 100) : entryPrice * (1 + StopPercent / 100),
                EntryIndex = entry, NowIndex = bars.Count - 1,
                Now = bars[bars.Count - 1].Close, Peak = entryPrice
            };
            o.NowPercent = Gain(isLong, entryPrice, o.Now);
            for (int i = entry; i < bars.Count; i++)
            {
                var bar = bars[i];
                // The bar the signal printed in: judged on its close, not its wick.
                double favorable = i == entry ? bar.Close : (isLong ? bar.High : bar.Low);
                double adverse = i == entry ? bar.Close : (isLong ? bar.Low : bar.High);
                if (!o.Stopped)
                {
                    // The stop check comes first, so a bar that hits the stop never updates the
                    // peak.
                    if (isLong ? adverse <= o.Stop : adverse >= o.Stop)
                    {
                        o.Stopped = true;
                        o.StopIndex = i;
                        o.Worst = adverse;
                        o.WorstIndex = i;
                    }
                    else if (Gain(isLong, entryPrice, favorable) > Gain(isLong, entryPrice, o.Peak))
                    {
                        o.Peak = favorable;
                        o.PeakIndex = i;
                    }
                }
                else if (isLong ? adverse < o.Worst : adverse > o.Worst)
                {
                    o.Worst = adverse;
                    o.WorstIndex = i;
                }
            }
            o.MaxGainPercent = Math.Max(0, Gain(isLong, entryPrice, o.Peak));
            if (o.Stopped)
                o.SavedPercent = Math.Max(0, -StopPercent - Gain(isLong, entryPrice, o.Worst));
            return o;
        }

        /// <summary>Last bar a call's story reaches (own stop, dot, or trough).</summary>
        public static int SpanEnd(AiSignalOutcome o)
        {
            if (!o.Stopped) return o.NowIndex;
            if (!o.ShowsSaved) return o.StopIndex;
            // A saved chip reaches the trough, which can lie after the stop bar.
            return Math.Max(o.StopIndex, o.WorstIndex);
        }

        public static bool[] Featured(IList<AiSignalOutcome> outcomes, int focus)
        {
            var featured = new bool[outcomes.Count];
            if (focus >= 0 && focus < outcomes.Count)
            {
                // Someone asked for that one: only it is featured.
                featured[focus] = true;
                return featured;
            }
            for (int i = 0; i < outcomes.Count; i++)
            {
                featured[i] = true;
                // A call is featured only if no later call, or later tie by array order, enters
                // before its span ends.
                for (int j = 0; j < outcomes.Count && featured[i]; j++)
                {
                    if (j == i) continue;
                    bool middle = outcomes[j].EntryIndex > outcomes[i].EntryIndex
                        || (outcomes[j].EntryIndex == outcomes[i].EntryIndex && j > i);
                    if (middle && outcomes[j].EntryIndex <= SpanEnd(outcomes[i])) featured[i] = false;
                }
            }
            return featured;
        }

        /// <summary>
        /// One step of signal focus: no focus means the newest signal, and the result
        /// is clamped between the oldest and the newest. Returns -1 when there
        /// is nothing to focus.
        /// </summary>
        public static int Step(int count, int current, int delta)
        {
            if (count <= 0) return -1;
            // An out-of-range focus counts as the newest, so Step(5, -1, -1) gives 3.
            int seat = current < 0 || current >= count ? count - 1 : current;
            return Math.Max(0, Math.Min(count - 1, seat + delta));
        }

        /// <summary>
        /// The N in "AI Buy Signal N", numbered by entry time. Ties keep array order.
        /// With fewer than two calls nothing is numbered.
        /// </summary>
        public static int[] Numbers(IList<double> entryTimes)
        {
            var numbers = new int[entryTimes.Count];
            if (entryTimes.Count < 2) return numbers;
            var order = Enumerable.Range(0, entryTimes.Count).OrderBy(i => entryTimes[i]).ToList();
            for (int n = 0; n < order.Count; n++) numbers[order[n]] = n + 1;
            return numbers;
        }

        public static string Label(bool isLong, int number)
        {
            return (isLong ? "AI Buy Signal" : "AI Sell Signal") + (number > 0 ? " " + number : "");
        }

        /// <summary>
        /// Same direction, entries at most a minute apart and within half a cent.
        /// </summary>
        public static bool SameCall(bool isLongA, double entryTimeA, double entryPriceA,
            bool isLongB, double entryTimeB, double entryPriceB)
        {
            return isLongA == isLongB && Math.Abs(entryTimeA - entryTimeB) <= 60
                && Math.Abs(entryPriceA - entryPriceB) < 0.005;
        }

        /// <summary>
        /// Which way the anchor has left the plot, as a mark on the "AI ..." label --
        /// empty while it is on screen or unknown.
        /// </summary>
        public static string OffScaleMark(double anchorY, double plotHeight)
        {
            if (double.IsNaN(anchorY)) return "";
            if (anchorY < 0) return "▲";          // above the top of the plot
            if (anchorY > plotHeight) return "▼"; // below the bottom of the plot
            return "";
        }

        /// <summary>
        /// Does a chip's box intersect any of the other boxes? Empty boxes are skipped.
        /// Pure, unit testable.
        /// </summary>
        public static bool HitsAny(Rect chip, IEnumerable<Rect> boxes)
        {
            foreach (var box in boxes)
            {
                if (box.IsEmpty) continue;
                if (chip.IntersectsWith(box)) return true;
            }
            return false;
        }

        /// <summary>
        /// Gain as a percentage of entry. A long gains while price rises, a
        /// short gains while it falls; callers decide what a negative number means.
        /// </summary>
        public static double Gain(bool isLong, double entry, double price)
        {
            return entry <= 0 ? 0 : (isLong ? price - entry : entry - price) / entry * 100.0;
        }

        /// <summary>"+12.3%" / "−4.1%" (one decimal, sign of the value).</summary>
        public static string Signed(double percent)
        {
            double rounded = Math.Round(percent, 1);
            // The minus is U+2212, and a value rounding to 0.0 gets no sign.
            string sign = rounded > 0 ? "+" : rounded < 0 ? "\u2212" : "";
            return sign + Math.Abs(rounded).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }

    /// <summary>
    /// Where one chip ends up, and whether it needs a leader line back to its target.
    /// </summary>
    public sealed class ChipPlan
    {
        /// <summary>True when the chip had to leave its desired place.</summary>
        public bool Moved;
        /// <summary>The chip's final place; empty when no free place was found.</summary>
        public Rect Chip = Rect.Empty;
        /// <summary>A thin segment back to its target.</summary>
        public bool NeedsLeader;
        public Point LeaderFrom;
        public Point LeaderTo;
    }

    /// <summary>
    /// The placement decision behind AI chips: a chip takes the first free slot
    /// among its role's options, clear of the plot edge, candles and chips already
    /// kept; otherwise the nearest free spot within reach. Pure, unit testable.
    /// </summary>
    public sealed class ChipPlacement
    {
        public const double EdgeMargin = 2.0;
        private const double SearchStep = 4.0;
        private const double SlideLeftLimit = 400;
        private readonly double _width, _height;
        private readonly List<Rect> _candles = new List<Rect>();
        /// <summary>
        /// Widest candle width bounds how far left of a chip a touching candle can start.
        /// </summary>
        private readonly double _widest;
        private readonly List<Rect> _kept = new List<Rect>();

        public ChipPlacement(Size plot, IEnumerable<Rect> candles, IEnumerable<Rect> kept)
        {
            _width = plot.Width;
            _height = plot.Height;
            _candles.AddRange(candles);
            _candles.Sort((a, b) => a.Left.CompareTo(b.Left));
            foreach (var c in _candles) _widest = Math.Max(_widest, c.Width);
            if (kept != null)
                foreach (var k in kept)
                    if (!k.IsEmpty) _kept.Add(k);
        }

        /// <summary>Chips are placed INTO the layout, so one chip's seat is every later one's obstacle.</summary>
        public void Keep(Rect placed)
        {
            if (!placed.IsEmpty) _kept.Add(placed);
        }

        public bool IsFree(Rect chip)
        {
            if (chip.IsEmpty || chip.Left < EdgeMargin || chip.Top < EdgeMargin
                || chip.Right > _width - EdgeMargin || chip.Bottom > _height - EdgeMargin)
                return false;
            foreach (var k in _kept)
                if (k.IntersectsWith(chip)) return false;
            // A candle cannot reach a chip without being within its own width to the
            // left of it, so only that window has to be walked -- found by bisection.
            int lo = 0, hi = _candles.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                var c = _candles[mid];
                // Finds the first candle whose left edge is within the widest width left of the
                // chip; the candles are sorted by Left.
                if (c.Left < chip.Left - _widest) lo = mid + 1;
                else hi = mid;
            }
            for (int i = lo; i < _candles.Count; i++)
            {
                var c = _candles[i];
                if (c.Left > chip.Right) break;
                if (c.IntersectsWith(chip)) return false;
            }
            return true;
        }

        public ChipPlan Place(Rect desired, Point anchor, ChipRole role, double gap,
            double reach, double candleHalf, double lineEndX = double.NaN, bool above = true,
            double marginLeft = double.NaN, Rect? signalBox = null)
        {
            var options = new List<Rect>();
            var note = new List<bool>();   // true: the chip sits on its own line and needs no leader
            double w = desired.Width, h = desired.Height;
            var target = new Rect(anchor.X, anchor.Y, 0, 0);
            if (role == ChipRole.Dollar)
            {
                // First the signal box's left side, then centred above or below it;
                // then further left, stepping down or up while within reach; last,
                // along the chip's own line to the right.
                var box = signalBox ?? new Rect(anchor.X - candleHalf, anchor.Y - candleHalf,
                    2 * candleHalf, 2 * candleHalf);
                target = box;
                double xLeft = box.Left - gap;
                double xCenter = box.Left + box.Width / 2.0;
                double below = above ? box.Top - gap - h : box.Bottom + gap;
                options.Add(new Rect(xLeft - w, desired.Top, w, h));
                note.Add(false);
                options.Add(new Rect(xCenter - w / 2.0, below, w, h));
                note.Add(false);
                // Leftward slide is capped at 400 and stops at the plot edge; vertical steps are
                // added only within reach.
                for (double step = SearchStep; step <= SlideLeftLimit && xLeft - w - step >= EdgeMargin; step += SearchStep)
                {
                    options.Add(new Rect(xLeft - w - step, desired.Top, w, h));
                    note.Add(false);
                    if (step <= reach)
                    {
                        options.Add(new Rect(xCenter - w / 2.0,
                            below + (above ? -step : step), w, h));
                        note.Add(false);
                    }
                }
                double limit = double.IsNaN(lineEndX) ? anchor.X + 1000 : lineEndX;
                for (double x = desired.Left; x + w <= limit; x += SearchStep)
                {
                    options.Add(new Rect(x, desired.Top, w, h));
                    note.Add(true);
                    // Caps the option list near 600 so a far line end cannot explode the search.
                    if (options.Count > 600) break;
                }
            }
            else if (role == ChipRole.Newest)
            {
                // Left margin first, the right edge of the plot second.
                double left = double.IsNaN(marginLeft) ? desired.Left : marginLeft;
                options.Add(new Rect(left, desired.Top, w, h));
                note.Add(false);
                options.Add(new Rect(_width - EdgeMargin - w, desired.Top, w, h));
                note.Add(false);
            }
            else
            {
                options.Add(desired);
                note.Add(false);
            }
            var plan = new ChipPlan();
            for (int i = 0; i < options.Count; i++)
            {
                if (!IsFree(options[i])) continue;
                // Moved is set whenever the chosen option is not the first or differs from desired
                // by half a pixel.
                Finish(plan, options[i], target, gap, note[i], i > 0 || !SameAs(options[i], desired));
                return plan;
            }
            Rect best = Rect.Empty;
            double bestCost = double.MaxValue;
            // Moving away from the preferred side costs a little extra.
            const double TopPenalty = 0.5;
            for (double dy = -reach; dy <= reach; dy += SearchStep)
                for (double dx = -reach; dx <= reach; dx += SearchStep)
                {
                    // Vertical moves count 0.8 of horizontal ones; the reach is a boundary.
                    double move = Math.Sqrt(dx * dx + 0.64 * dy * dy);
                    // Skipping moves already costlier than the best prunes the grid search.
                    if (move > reach || move >= bestCost) continue;
                    var rect = new Rect(desired.Left + dx, desired.Top + dy, w, h);
                    if (!IsFree(rect)) continue;
                    bool nicely = above ? dy <= 0 : dy >= 0;
                    double cost = move + (nicely ? 0 : TopPenalty);
                    if (cost < bestCost) { best = rect; bestCost = cost; }
                }
            // When nothing free lies within reach the plan keeps an empty chip.
            if (!best.IsEmpty) Finish(plan, best, target, gap, false, true);
            return plan;
        }

        private static bool SameAs(Rect a, Rect b)
        {
            return Math.Abs(a.Left - b.Left) < 0.5 && Math.Abs(a.Top - b.Top) < 0.5;
        }

        /// <summary>
        /// Nearest points of two rectangles; on an axis where they overlap, both
        /// points sit in the middle of the overlap.
        /// </summary>
        private static void Nearest(Rect a, Rect b, out Point onA, out Point onB)
        {
            double ax, bx;
            if (a.Right < b.Left) { ax = a.Right; bx = b.Left; }
            else if (b.Right < a.Left) { ax = a.Left; bx = b.Right; }
            else ax = bx = (Math.Max(a.Left, b.Left) + Math.Min(a.Right, b.Right)) / 2.0;
            double ay, by;
            if (a.Bottom < b.Top) { ay = a.Bottom; by = b.Top; }
            else if (b.Bottom < a.Top) { ay = a.Top; by = b.Bottom; }
            else ay = by = (Math.Max(a.Top, b.Top) + Math.Min(a.Bottom, b.Bottom)) / 2.0;
            onA = new Point(ax, ay);
            onB = new Point(bx, by);
        }

        private static void Finish(ChipPlan plan, Rect chip, Rect target, double gap, bool onOwnLine, bool moved)
        {
            plan.Chip = chip;
            plan.Moved = moved;
            Nearest(chip, target, out var from, out var to);
            double dx = to.X - from.X, dy = to.Y - from.Y;
            // A leader is drawn only when the chip sits more than twice the gap from its target.
            if (!onOwnLine && Math.Sqrt(dx * dx + dy * dy) > 2 * gap)
            {
                plan.NeedsLeader = true;
                plan.LeaderFrom = from;
                plan.LeaderTo = to;
            }
        }
    }
}
