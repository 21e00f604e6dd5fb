using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The rules of a dragged order line: snapping to the chart's tick, the drag slop, the refusals of a move,
    /// and the question before a stop goes past the last price.
    /// </summary>
    public static class TradeLineMove
    {
        /// <summary>
        /// A press that does not move this far on screen is a click, not a drag.
        /// </summary>
        public const double DragSlop = 4;

        /// <summary>How long a moved line waits for its move to be confirmed.</summary>
        public static readonly TimeSpan ConfirmWithin = TimeSpan.FromSeconds(12);

        /// <summary>
        /// The price rounded to the chart's tick: two decimals from a dollar, four below it, halves away from zero.
        /// </summary>
        public static double Snap(double price)
        {
            return Math.Round(price, price >= 1 ? 2 : 4, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// True when the pointer has moved at least the drag slop from where it was pressed.
        /// </summary>
        public static bool PastSlop(double pressY, double y)
        {
            // Exactly the slop counts as a drag: 4 pixels moves, 3.9 does not.
            return Math.Abs(y - pressY) >= DragSlop;
        }

        /// <summary>The smallest change of price that counts as a move: half a tick of the chart's rounding.</summary>
        public static double MinChange(double price)
        {
            return price >= 1 ? 0.005 : 0.00005;
        }

        /// <summary>True when the price really changes.</summary>
        public static bool IsChange(double from, double to)
        {
            // The smaller of the two prices picks the half tick, so a move across a dollar is
            // judged by the finer one: 0.99998 to 1.00002 is under 0.00005 and is no change.
            return Math.Abs(to - from) >= MinChange(Math.Min(from, to));
        }

        /// <summary>The price as the chart's messages show it.</summary>
        public static string PriceText(double price)
        {
            return price.ToString(price < 1 ? "0.00###" : "0.00", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Why a move cannot be asked for, or null: a line that cannot move, a price that is not one, a price that
        /// does not change, or a stop outside its range.
        /// </summary>
        public static string Refusal(TradeLine line, double price)
        {
            if (line == null || !line.Movable || string.IsNullOrEmpty(line.Id)) return "That order cannot be moved from the chart.";
            if (double.IsNaN(price) || double.IsInfinity(price) || price <= 0) return "That is not a price the order can be moved to.";
            // A soft line is always a stop, so its message says so.
            if (!IsChange(line.Price, price)) return line.Soft ? "The stop is already at that price." : "The order is already at that price.";
            // The bounds allow half a tick of slack, so a price that snaps onto the floor or
            // ceiling is not refused for a rounding remainder.
            if (line.MoveFloor > 0 && price < line.MoveFloor - MinChange(line.MoveFloor))
                return "That stop cannot go below " + PriceText(line.MoveFloor) + ".";
            if (line.MoveCeiling > 0 && price > line.MoveCeiling + MinChange(line.MoveCeiling))
                return "That stop cannot go above " + PriceText(line.MoveCeiling) + ".";
            return null;
        }

        /// <summary>The price kept inside a stop's range; a bound of zero or less is no bound.</summary>
        public static double ClampStop(double price, double floor, double ceiling)
        {
            // The floor is applied last, so when the floor is above the ceiling the floor wins.
            if (ceiling > 0 && price > ceiling) price = ceiling;
            if (floor > 0 && price < floor) price = floor;
            return price;
        }

        /// <summary>
        /// True when a stop at that price is at or past the last trade: at or over it for a long, at or under it for a short.
        /// False without a last price.
        /// </summary>
        public static bool StopPastLast(bool isLong, double price, double? last)
        {
            // A NaN last price is false here; without this check every comparison with it would be
            // false anyway, but a short would then still test nothing.
            if (!last.HasValue || last.Value <= 0 || double.IsNaN(last.Value)) return false;
            return isLong ? price >= last.Value : price <= last.Value;
        }

        /// <summary>The question asked before a stop is moved past the last price.</summary>
        public static string StopPastLastQuestion(bool isLong, double price, double last)
        {
            return "A stop at " + PriceText(price) + " is " + (isLong ? "at or above" : "at or below") + " the last price (" + PriceText(last) + "), so the Money Machine may close the position at once. Move it there anyway?";
        }

        /// <summary>The stop type of a soft stop line, the last part of an id that starts with "soft|"; empty for any other line.</summary>
        public static string SoftStopType(TradeLine line)
        {
            if (line == null || !line.Soft || string.IsNullOrEmpty(line.Id) || !line.Id.StartsWith("soft|", StringComparison.Ordinal)) return "";
            // The last bar is used, so "soft|a|trail" gives "trail"; an id ending in "|" gives "".
            int cut = line.Id.LastIndexOf('|');
            return cut < 0 ? "" : line.Id.Substring(cut + 1);
        }

        /// <summary>True when the price is at or past the last trade: at or over it for a buy, at or under it for a sell. False without a last price.</summary>
        public static bool PastLast(bool buy, double price, double? last)
        {
            if (!last.HasValue || last.Value <= 0 || double.IsNaN(last.Value)) return false;
            return buy ? price >= last.Value : price <= last.Value;
        }
    }

    /// <summary>
    /// A dragged order line shown where it was dropped until the move is confirmed or the clock runs out.
    /// </summary>
    public sealed class MoveGhost
    {
        public string Id = "";
        public double From;
        public double To;
        public bool Buy;
        public TradeLineKind Kind;
        public string Quantity = "";
        public string Label = "";
        /// <summary>The time of the drop.</summary>
        public DateTime Since;
        /// <summary>A soft stop, which the Money Machine moves instead of the broker.</summary>
        public bool Soft;
    }

    /// <summary>
    /// The moved order lines of a chart that wait to be confirmed.
    /// </summary>
    public sealed class TradeMoveTracker
    {
        public IList<MoveGhost> Pending { get { return _pending; } }

        readonly List<MoveGhost> _pending = new List<MoveGhost>();

        /// <summary>Add a drop, or retarget the pending one of the same line.</summary>
        public void Add(TradeLine line, double to, DateTime now)
        {
            // Only one ghost per line: a second drop moves the same marker and restarts its clock,
            // keeping the original From.
            MoveGhost existing = _pending.FirstOrDefault(g => g.Id == line.Id);
            if (existing != null) { existing.To = to; existing.Since = now; return; }
            // The label is lowered so it reads inside the failure sentence.
            _pending.Add(new MoveGhost { Id = line.Id, From = line.Price, To = to, Buy = line.Buy, Kind = line.Kind,
                Quantity = line.Quantity, Soft = line.Soft, Label = line.Label.ToLowerInvariant(), Since = now });
        }

        /// <summary>Forget every pending move.</summary>
        public void Clear()
        {
            _pending.Clear();
        }

        /// <summary>
        /// Resolve every pending move against the current lines and the clock; returns a message for each move that was not confirmed in time.
        /// </summary>
        public List<string> Resolve(IList<TradeLine> lines, DateTime now)
        {
            var failures = new List<string>();
            // The walk runs from the end so that RemoveAt does not skip the next entry.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                MoveGhost ghost = _pending[i];
                TradeLine line = lines == null ? null : lines.FirstOrDefault(l => l.Id == ghost.Id);
                // Moved, or gone: the marker clears either way.
                if (line == null || Math.Abs(line.Price - ghost.From) > 1e-9) { _pending.RemoveAt(i); continue; }
                // A line still at its old price waits until ConfirmWithin has passed since the
                // last drop.
                if (now - ghost.Since < TradeLineMove.ConfirmWithin) continue;
                _pending.RemoveAt(i);
                failures.Add("The " + (ghost.Soft ? "Money Machine" : "broker") + " has not moved the " + ghost.Label + " to "
                    + TradeLineMove.PriceText(ghost.To) + " after " + ((int)TradeLineMove.ConfirmWithin.TotalSeconds) + " seconds: it is still at "
                    + TradeLineMove.PriceText(ghost.From) + ".");
            }
            return failures;
        }
    }

    /// <summary>
    /// One order chip drawn on the chart, and where the drawing put its own parts: the chip body, and the cancel mark.
    /// </summary>
    public sealed class TradeChipHit
    {
        public TradeLine Line;
        public Rect Chip;
        public Rect Cancel;
    }
}
