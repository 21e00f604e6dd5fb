/*
 * Chooses gridline spacing, tick positions and label text for a chart's price axis and time axis.
 * PriceStep picks a 1/2/5 x 10^n spacing that keeps gridlines at least minPixels apart. PriceTicks
 * lists the multiples of that spacing, and DecimalsFor, FormatPrice and FormatLast turn the
 * spacing into text precision. TimeTicks looks at the SlotAxis kind and hands the visible slot
 * window to one private generator. Each generator reads dates from the axis (LocalOf, DisplayOf,
 * DayOrdinalOf, IsDayStart) and returns TimeTick values holding a slot, a major flag and a label.
 * Every member is static and no state is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// "Nice number" gridline selection for the price axis -- the classic 1/2/5 x 10^n
    /// ladder -- and time-axis tick selection by bar kind.
    /// </summary>
    public static class AxisTicks
    {
        /// <summary>
        /// Worked example: low 100, high 150, plotHeight 400, minPixels 40 gives range 50 and room
        /// for 10 lines, so raw 5, pow 1, n 5 and step 5; a raw of 0.037 gives pow 0.01, n 3.7,
        /// rounded up to 5, so step 0.05.
        /// </summary>
        public static double PriceStep(double low, double high, double plotHeight, double minPixels)
        {
            double range = high - low;
            // A zero range would make raw 0 and Log10 negative infinity, so an empty, inverted or
            // zero-height plot falls back to a step of 1.
            if (range <= 0 || plotHeight <= 0)
                return 1;
            // Divides the range by how many minPixels gaps fit; the Max(1.0) floor means a plot
            // shorter than minPixels gets one step spanning the whole range.
            double raw = range / Math.Max(1.0, plotHeight / minPixels);
            double pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
            double n = raw / pow;
            // n lies in [1, 10), and rounding it up (never down) keeps the step at least raw, so
            // gridlines never come closer than minPixels; n above 5 rolls over to the next power
            // of ten.
            double nice = n <= 1 ? 1 : n <= 2 ? 2 : n <= 5 ? 5 : 10;
            return nice * pow;
        }

        /// <summary>Prices on multiples of `step` inside [low, high].</summary>
        public static List<double> PriceTicks(double low, double high, double step)
        {
            List<double> ticks = new List<double>();
            if (step <= 0)
                return ticks;
            // Smallest multiple of step at or above low, e.g. low 101.3 with step 5 gives
            // Ceiling(20.26) = 21, so 105.
            double first = Math.Ceiling(low / step) * step;
            // The 1e-9 step tolerance keeps high in the list despite accumulated float error, and
            // the 200-tick cap bounds the loop when step is tiny against the range.
            for (double p = first; p <= high + step * 1e-9 && ticks.Count < 200; p += step)
                ticks.Add(Math.Round(p / step) * step);
            return ticks;
        }

        /// <summary>
        /// Steps of 1 or more show 2 decimals; smaller steps show enough digits to tell adjacent
        /// ticks apart, clamped to 2..8: 0.05 gives Ceiling(1.30) = 2, and 0.001 gives 3, because
        /// the 1e-9 stops a rounding-error 3.0000000000000004 from becoming 4.
        /// </summary>
        public static int DecimalsFor(double step)
        {
            if (step >= 1)
                return 2;
            return Math.Min(8, Math.Max(2, (int)Math.Ceiling(-Math.Log10(step) - 1e-9)));
        }

        /// <summary>A fixed number of decimals, with group separators.</summary>
        public static string FormatPrice(double price, int decimals)
        {
            // The invariant "N" format always uses comma groups and a dot, e.g. 1234.5 with 2
            // decimals gives "1,234.50".
            return price.ToString("N" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Last price with full precision: keeps low-priced stocks' cents and sub-penny
        /// digits visible without padding round numbers to 8 decimals.
        /// </summary>
        public static string FormatLast(double price, int axisDecimals)
        {
            // Precision is at least the axis decimals (clamped 2..8) and at least 4; trailing
            // zeros are then trimmed back, but never below the axis decimals, e.g. 12.5 with 2
            // gives "12.5000" trimmed to "12.50", and 0.12345 gives "0.1235".
            int dec = Math.Max(2, Math.Min(8, axisDecimals));
            int full = Math.Max(4, dec);
            string text = FormatPrice(Math.Round(price, full), full);
            // With at least 4 decimals a finite value always contains a dot, so the trim loop
            // stops at dot + 1 + dec.
            int dot = text.IndexOf('.');
            int cut = text.Length;
            while (cut > dot + 1 + dec && text[cut - 1] == '0')
                cut--;
            return text.Substring(0, cut);
        }

        /// <summary>
        /// Time ticks for the current viewport, by bar kind. Intraday days are
        /// addressed by the axis's own day structure, never by naive local math.
        /// </summary>
        public static List<TimeTick> TimeTicks(SlotAxis axis, double firstSlot, double lastSlot,
            double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            // An empty or inverted window yields no ticks.
            if (lastSlot <= firstSlot)
                return ticks;
            // Order matters: sequence axes are tested first, then monthly and weekly, and any
            // remaining non-daily axis is treated as intraday.
            if (axis.IsSequence)
                return SequenceTicks(axis, firstSlot, lastSlot, slotWidth, minLabelPixels);
            if (axis.IsMonthly)
                return MonthlyTicks(axis, firstSlot, lastSlot, slotWidth, minLabelPixels);
            if (axis.IsWeekly)
                return WeeklyTicks(axis, firstSlot, lastSlot, slotWidth, minLabelPixels);
            if (!axis.IsDaily)
                return IntradayTicks(axis, firstSlot, lastSlot, slotWidth, minLabelPixels);
            return DailyTicks(axis, firstSlot, lastSlot, slotWidth, minLabelPixels);
        }

        // Weekly candles: one label per year start with a month tick between, stepping
        // out to coarser strides as the window widens.
        private static List<TimeTick> WeeklyTicks(SlotAxis axis, double firstSlot,
            double lastSlot, double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            // Weekly bars: advance by calendar month instead of trading-day stride.
            double approxPxPerMonth = slotWidth * 4.35;
            // About 4.35 weekly bars per month; e.g. slotWidth 3 and minLabelPixels 50 give 13.05
            // px per month, and x3 = 39 is too narrow while x6 = 78 fits, so every 6th month.
            int strideMonths = approxPxPerMonth >= minLabelPixels ? 1
                : approxPxPerMonth * 3 >= minLabelPixels ? 3
                : approxPxPerMonth * 6 >= minLabelPixels ? 6 : 12;
            long first = (long)Math.Floor(firstSlot);
            long last = (long)Math.Floor(lastSlot);
            // Seeding from the bar two before the window lets the bar just left of the window
            // (first - 1) count as a month change, so a label straddling the left edge is still
            // produced.
            int prevMonth = axis.LocalOf(first - 2).Month;
            for (long s = first - 1; s <= last; s++)
            {
                DateTime d = axis.LocalOf(s);
                int m = d.Month;
                bool newMonth = m != prevMonth;
                prevMonth = m;
                if (!newMonth)
                    continue;
                // Keeps only months aligned to the stride: January/April/July/October for 3,
                // January/July for 6, January alone for 12.
                if ((m - 1) % strideMonths != 0)
                    continue;
                string label = m == 1 || strideMonths == 12
                    ? d.ToString("yyyy", CultureInfo.InvariantCulture)
                    : d.ToString("MMM", CultureInfo.InvariantCulture);
                ticks.Add(new TimeTick { Slot = s, IsMajor = m == 1, Label = label });
            }
            return ticks;
        }

        // Monthly candles: down to yearly labels, since a decade of monthly bars
        // is already a long axis.
        private static List<TimeTick> MonthlyTicks(SlotAxis axis, double firstSlot,
            double lastSlot, double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            // Each monthly bar is one month wide, so 1-, 3- or 12-month strides are compared
            // against slotWidth directly.
            int strideMonths = slotWidth >= minLabelPixels ? 1
                : slotWidth * 3 >= minLabelPixels ? 3 : 12;
            long first = (long)Math.Floor(firstSlot);
            long last = (long)Math.Floor(lastSlot);
            for (long s = first - 1; s <= last; s++)
            {
                // Normalises negative slots into 0..11 (slot -1 gives 11); slots at multiples of
                // 12 are treated as year starts, labelled with the year and marked major.
                int k = (int)(((s % 12) + 12) % 12);
                if (k % strideMonths != 0)
                    continue;
                DateTime d = axis.LocalOf(s);
                string label = k == 0 || strideMonths == 12
                    ? d.ToString("yyyy", CultureInfo.InvariantCulture)
                    : d.ToString("MMM", CultureInfo.InvariantCulture);
                ticks.Add(new TimeTick { Slot = s, IsMajor = k == 0, Label = label });
            }
            return ticks;
        }

        private static List<TimeTick> SequenceTicks(SlotAxis axis, double firstSlot,
            double lastSlot, double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            int count = axis.SequenceCount;
            if (count == 0)
                return ticks;

            // Smallest ladder value whose pixel span reaches minLabelPixels wins; if none does,
            // the stride stays at 10000.
            int[] steps = { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000 };
            int stride = steps[steps.Length - 1];
            foreach (int candidate in steps)
            {
                if (candidate * slotWidth >= minLabelPixels)
                {
                    stride = candidate;
                    break;
                }
            }

            // Clamps the window to the existing sequence indices 0..count-1.
            long first = Math.Max(0L, (long)Math.Floor(firstSlot));
            long last = Math.Min(count - 1L, (long)Math.Floor(lastSlot));
            var dayStarts = new HashSet<long>();
            for (long s = first; s <= last; s++)
            {
                if (axis.IsDayStart(s))
                    dayStarts.Add(s);
            }

            // first is non-negative here, so this rounds down to a stride multiple (137 with
            // stride 20 gives 120); ticks below first are skipped in the loop.
            long start = first - first % stride;
            for (long s = start; s <= last; s += stride)
            {
                // Time labels are dropped on a day start or within 0.6 x minLabelPixels of one, so
                // they don't collide with the day-start labels added below.
                if (s < first || HasNearby(dayStarts, s, slotWidth, minLabelPixels * 0.6)
                    || dayStarts.Contains(s))
                    continue;
                ticks.Add(new TimeTick
                {
                    Slot = s,
                    IsMajor = false,
                    Label = axis.DisplayOf(s).ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                });
            }

            foreach (long day in dayStarts)
            {
                ticks.Add(new TimeTick
                {
                    Slot = day,
                    IsMajor = true,
                    Label = DayLabel(axis.DisplayOf(day), true),
                });
            }
            // Day starts are appended after the time ticks, so the sort restores slot order.
            ticks.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            return ticks;
        }

        /// <summary>
        /// Linear scan over the set; e.g. slotWidth 2 and minPixels 30 count a slot as nearby up to
        /// 14 slots away, because 15 x 2 = 30 is not below 30.
        /// </summary>
        private static bool HasNearby(HashSet<long> slots, long slot, double slotWidth,
            double minPixels)
        {
            foreach (long value in slots)
            {
                if (value != slot && Math.Abs(value - slot) * slotWidth < minPixels)
                    return true;
            }
            return false;
        }

        private static List<TimeTick> IntradayTicks(SlotAxis axis, double firstSlot,
            double lastSlot, double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            int spd = axis.SlotsPerDay;
            // Sub-minute intervals are offered only on seconds axes; the other list starts at 5
            // minutes.
            int[] choices = axis.IsSeconds
                ? new[] { 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600, 7200,
                    10800, 14400, 21600 }
                : new[] { 300, 600, 900, 1800, 3600, 7200, 10800, 14400, 21600 };
            int step = 0; // minor gridline interval in slots, or 0 for none
            string format = "HH:mm";
            foreach (int seconds in choices)
            {
                // Converts the interval to whole slots, at least 1; e.g. SlotMinutes 1, slotWidth
                // 4 and minLabelPixels 60 reject 300 s (20 px) and 600 s (40 px) and take 900 s,
                // so 15 slots = 60 px.
                int sps = (int)Math.Max(1, Math.Round(seconds / 60.0 / axis.SlotMinutes));
                if (sps * slotWidth >= minLabelPixels)
                {
                    step = sps;
                    if (seconds < 60)
                        format = "HH:mm:ss";
                    break;
                }
            }

            // Each day occupies a fixed block of SlotsPerDay slots starting at ordinal x spd, so
            // days are addressed by ordinal rather than by clock arithmetic.
            int firstDay = axis.DayOrdinalOf(firstSlot);
            int lastDay = axis.DayOrdinalOf(lastSlot);
            double daySpanPixels = spd * slotWidth;
            // Keep day labels apart when days are narrow: show one date per stride.
            int dayStride = daySpanPixels >= minLabelPixels ? 1
                : (int)Math.Ceiling(minLabelPixels / daySpanPixels);
            for (int dayOrdinal = firstDay; dayOrdinal <= lastDay; dayOrdinal++)
            {
                if (dayStride > 1 && dayOrdinal % dayStride != 0)
                    continue;
                double dayStart = (double)dayOrdinal * spd;
                DateTime day = axis.DisplayOf(dayStart);
                // A day start up to one slot left of the window is still labelled; dates turn
                // compact when days are strided or narrower than two labels.
                if (dayStart >= firstSlot - 1 && dayStart <= lastSlot)
                    ticks.Add(new TimeTick
                    {
                        Slot = dayStart,
                        IsMajor = true,
                        Label = DayLabel(day, dayStride > 1 || daySpanPixels < 2 * minLabelPixels)
                    });
                // Minor ticks appear only when an interval fitted and every day is labelled.
                if (step == 0 || dayStride > 1)
                    continue;
                // Walk this day's slots only.
                for (int q = step; q < spd; q += step)
                {
                    double slot = dayStart + q;
                    if (slot < firstSlot || slot > lastSlot)
                        continue;
                    if (q % step != 0) // belt and suspenders: only real gridlines
                        continue;
                    // Skips minor labels within 0.55 x minLabelPixels of this day's start or the
                    // next one's, e.g. 390 slots at 0.5 px with minLabelPixels 60 keeps only q
                    // between 66 and 324.
                    if (q * slotWidth < minLabelPixels * 0.55
                        || (spd - q) * slotWidth < minLabelPixels * 0.55)
                        continue; // too close to a major label
                    DateTime t = axis.DisplayOf(slot);
                    ticks.Add(new TimeTick
                    {
                        Slot = slot,
                        IsMajor = false,
                        Label = t.ToString(format, CultureInfo.InvariantCulture)
                    });
                }
            }
            // Ticks are produced day by day, so sorting puts them in slot order.
            ticks.Sort((a, b) => a.Slot.CompareTo(b.Slot));
            return ticks;
        }

        // Compact "4 Sep" form once the day ticks crowd; otherwise "Tue 4".
        private static string DayLabel(DateTime date, bool compact)
        {
            return compact
                ? date.ToString("d MMM", CultureInfo.InvariantCulture)
                : date.ToString("ddd d", CultureInfo.InvariantCulture);
        }

        // Weekday labels only make sense for short daily history; past that they
        // collide, so escalate to a fixed trading-day stride and label months/years.
        private static List<TimeTick> DailyTicks(SlotAxis axis, double firstSlot,
            double lastSlot, double slotWidth, double minLabelPixels)
        {
            List<TimeTick> ticks = new List<TimeTick>();
            // Strides in bars from 1 up to 252; the first whose pixel span reaches minLabelPixels
            // is used, else 252.
            int[] strides = { 1, 2, 5, 10, 21, 63, 126, 252 };
            int stride = strides[strides.Length - 1];
            foreach (int s in strides)
            {
                if (s * slotWidth >= minLabelPixels)
                {
                    stride = s;
                    break;
                }
            }
            long first = (long)Math.Floor(firstSlot);
            long last = (long)Math.Floor(lastSlot);
            // Rounds down to a stride multiple even for negative slots: first -3 with stride 5
            // gives ((-3 % 5) + 5) % 5 = 2, so start is -5.
            long start = first - ((first % stride) + stride) % stride;
            // -1 matches no month, so the first emitted tick always counts as a new month and
            // shows a month or year name instead of a bare day number.
            int prevMonth = -1;
            for (long s = start; s <= last; s += stride)
            {
                if (s < first - 1)
                    continue;
                DateTime d = axis.LocalOf(s);
                bool newMonth = d.Month != prevMonth;
                bool newYear = d.Month == 1 && newMonth;
                prevMonth = d.Month;
                string label;
                // Coarse strides label only months and years; fine strides show day numbers and
                // switch to the month or year name when the month changes from the previous tick.
                if (stride >= 21)
                    label = newYear ? d.ToString("yyyy", CultureInfo.InvariantCulture)
                        : d.ToString("MMM", CultureInfo.InvariantCulture);
                else
                    label = !newMonth ? d.Day.ToString(CultureInfo.InvariantCulture)
                        : d.ToString(newYear ? "yyyy" : "MMM", CultureInfo.InvariantCulture);
                ticks.Add(new TimeTick { Slot = s, IsMajor = newMonth, Label = label });
            }
            return ticks;
        }

        /// <summary>"Tue 12 Aug '25  13:30" -- the crosshair's date readout.</summary>
        public static string CrosshairTime(SlotAxis axis, double slot)
        {
            // The slot is floored to its bar; daily axes read LocalOf while the others read
            // DisplayOf, and the \\' in the formats prints a literal apostrophe before the
            // two-digit year.
            DateTime t = axis.IsDaily ? axis.LocalOf(Math.Floor(slot))
                : axis.DisplayOf(Math.Floor(slot));
            if (axis.IsMonthly)
                return t.ToString("MMM yyyy", CultureInfo.InvariantCulture);
            if (axis.IsWeekly)
                return "Week of " + t.ToString("d MMM \\'yy", CultureInfo.InvariantCulture);
            return axis.IsDaily
                ? t.ToString("ddd d MMM \\'yy", CultureInfo.InvariantCulture)
                : t.ToString("ddd d MMM \\'yy  "
                    + (axis.IsSeconds || axis.IsSequence ? "HH:mm:ss" : "HH:mm"),
                    CultureInfo.InvariantCulture);
        }
    }
}
