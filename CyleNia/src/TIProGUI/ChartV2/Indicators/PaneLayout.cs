using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>Computed pane rectangles (pane-local logical pixels).</summary>
    public sealed class PaneRects
    {
        public double MainHeight;
        public readonly List<double> SubTops = new List<double>();
        public readonly List<double> SubHeights = new List<double>();
        /// <summary>Top of the 5px divider above sub-pane <c>i</c> (the divider sits
        /// between the pane above it and pane <c>i</c>).</summary>
        public readonly List<double> DividerTops = new List<double>();
        public double TotalHeight;
    }

    /// <summary>
    /// Pure pane-height math.
    /// </summary>
    public static class PaneLayout
    {
        public const double DividerHeight = 5;
        public const double MinMainHeight = 130;
        public const double MinSubHeight = 56;
        public const double DefaultSubFraction = 0.20;

        /// <summary>Compute the main price pane height and every sub-pane's top/height, given the
        /// pane's total height and a per-sub-pane height fraction (clamped).</summary>
        public static PaneRects Compute(double total, IList<double> subFractions)
        {
            var r = new PaneRects { TotalHeight = total };
            int n = subFractions.Count;
            if (n == 0) { r.MainHeight = total; return r; }
            double divTotal = n * DividerHeight;
            // Each fraction becomes pixels with a 56 px floor. For example, 0.2 of 600 gives 120
            // px.
            double[] subH = subFractions.Select(f => Math.Max(MinSubHeight, f * total)).ToArray();
            double s = subH.Sum();
            // Sub-panes may use what is left after the main minimum and dividers, but never less
            // than their own minimums. The main pane gives way first when the total is small.
            double budget = Math.Max(n * MinSubHeight, total - MinMainHeight - divTotal);
            if (s > budget)
            {
                // Scales all sub-panes down in proportion. Re-applying the 56 px floor can leave
                // the sum slightly over budget.
                double k = budget / s;
                for (int i = 0; i < n; i++) subH[i] = Math.Max(MinSubHeight, subH[i] * k);
            }
            double main = total - subH.Sum() - divTotal;
            // As a last resort the main pane keeps 40 px. Sub-panes give up height from the bottom
            // up, but each keeps at least 20 px.
            if (main < 40)
            {
                double deficit = 40 - main;
                for (int i = n - 1; i >= 0 && deficit > 0; i--)
                {
                    double give = Math.Min(deficit, Math.Max(0, subH[i] - 20));
                    subH[i] -= give; deficit -= give;
                }
                // The main pane is never reported below 40 px, even if the panes then overflow
                // total.
                main = Math.Max(40, total - subH.Sum() - divTotal);
            }
            r.MainHeight = main;
            double y = main;
            for (int i = 0; i < n; i++)
            {
                r.DividerTops.Add(y); y += DividerHeight;
                r.SubTops.Add(y);
                r.SubHeights.Add(subH[i]);
                y += subH[i];
            }
            return r;
        }

        /// <summary>Return the index of the divider whose 5px band (±2px) contains the y, or -1.</summary>
        public static int DividerAt(PaneRects rects, double y)
        {
            for (int i = 0; i < rects.DividerTops.Count; i++)
                if (y >= rects.DividerTops[i] - 2 && y <= rects.DividerTops[i] + DividerHeight + 2)
                    return i;
            return -1;
        }

        /// <summary>The sub-pane containing the y, or -1 (in the main price pane, or a divider).</summary>
        public static int SubPaneAt(PaneRects rects, double y)
        {
            for (int i = 0; i < rects.SubTops.Count; i++)
                if (y >= rects.SubTops[i] && y < rects.SubTops[i] + rects.SubHeights[i])
                    return i;
            return -1;
        }

        /// <summary>Drag the divider above sub-pane <paramref name="divider"/> by
        /// <paramref name="dy"/> pixels (downward positive): sub-pane <c>divider</c>'s height
        /// grows by <c>-dy</c> and the sub-pane above it shrinks by the same amount. The dragged
        /// sub-pane keeps <see cref="MinSubHeight"/>; the sub-pane above keeps <see cref="MinSubHeight"/>,
        /// or for divider 0 the main pane keeps <see cref="MinMainHeight"/>.
        /// Mutates the supplied fractions in place.</summary>
        public static void DragDivider(IList<double> fractions, double total, int divider, double dy)
        {
            if (divider < 0 || divider >= fractions.Count || total <= 0) return;
            double below = fractions[divider] * total;
            // Divider 0 sits under the main pane, so there is no sub-pane "above" to take height
            // from. The limit comes from the main pane below instead.
            double above = divider == 0 ? double.MaxValue : fractions[divider - 1] * total;
            double grow = -dy;                                  // dragging up grows the lower pane
            double aboveFloor = divider == 0 ? 0 : MinSubHeight;
            // Shrinking stops once the dragged pane reaches MinSubHeight.
            grow = Math.Max(MinSubHeight - below, grow);
            if (divider > 0)
                grow = Math.Min(above - aboveFloor, grow);
            else
                grow = Math.Min(Math.Max(0, total - fractions.Sum() * total - fractions.Count * DividerHeight - MinMainHeight), grow);
            fractions[divider] = (below + grow) / total;
            if (divider > 0)
                fractions[divider - 1] = (above - grow) / total;
        }

        /// <summary>Single-pane vertical fit: Low/High over the pane's loaded range, 8% padding
        /// each side, and a fallback pad when the range is degenerate
        /// (no spread at all, or all-NaN-only data).</summary>
        public static void FitScale(double low, double high, out double scaleLow, out double scaleHigh)
        {
            double r = high - low;
            // A flat or NaN range gets a pad of 2% of |high|, at least 1. For high=50, r=1, giving
            // a scale of 49.92 to 50.08.
            if (r <= 0 || double.IsNaN(r)) r = Math.Max(Math.Abs(high) * 0.02, 1);
            scaleLow = low - r * 0.08;
            scaleHigh = high + r * 0.08;
        }
    }
}
