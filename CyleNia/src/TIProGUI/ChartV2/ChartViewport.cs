using System;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The visible window onto the chart: which slots and which prices are
    /// drawn, and where the pixels are.
    ///
    /// Every slot is SlotWidth pixels wide, and RightSlot is the slot at
    /// the right edge of the plot.
    /// </summary>
    public sealed class ChartViewport
    {
        public const double MinSlotWidthPx = 0.4;
        public const double MaxSlotWidthPx = 90.0;

        public double PlotWidth = 800.0;
        public double PlotHeight = 400.0;
        public double SlotWidth = 9.0;
        public double RightSlot = 0.0;
        public double MinSlotWidth = 0.4;

        public double PriceHigh = 1.0;
        public double PriceLow = 0.0;
        public bool AutoPrice = true;

        /// <summary>The slot shown at the left edge.</summary>
        public double FirstVisibleSlot { get { return XToSlot(0.0); } }

        /// <summary>The slot shown at the right edge.</summary>
        public double LastVisibleSlot { get { return RightSlot; } }

        /// <summary>X of a (possibly fractional) slot: a bar's left corner.</summary>
        public double SlotToX(double slot)
        {
            // Slots grow to the right, and RightSlot sits at the right edge of the plot; a slot
            // one to the left is SlotWidth pixels further left.
            return PlotWidth - (RightSlot - slot) * SlotWidth;
        }

        /// <summary>The slot under an x coordinate.</summary>
        public double XToSlot(double x)
        {
            return RightSlot - (PlotWidth - x) / SlotWidth;
        }

        public double PriceToY(double price)
        {
            double span = PriceHigh - PriceLow;
            // An empty or reversed price range puts every price in the middle rather than dividing
            // by zero.
            if (span <= 0.0) return PlotHeight / 2.0;
            return PlotHeight * (PriceHigh - price) / span;
        }

        public double YToPrice(double y)
        {
            // The height is held to at least one pixel, so a zero-height plot does not divide by
            // zero.
            return PriceHigh - (PriceHigh - PriceLow) * y / Math.Max(1.0, PlotHeight);
        }

        /// <summary>Widens or narrows slots about an x coordinate; the slot under it stays put.</summary>
        public void ZoomAt(double x, double factor)
        {
            double slot = XToSlot(x);
            SlotWidth = Math.Max(MinSlotWidth, Math.Min(MaxSlotWidthPx, SlotWidth * factor));
            // RightSlot is set again from the new width so that the slot under x keeps its
            // position.
            RightSlot = slot + (PlotWidth - x) / SlotWidth;
        }

        /// <summary>Moves the window along time, dx pixels.</summary>
        public void PanPixels(double dx)
        {
            RightSlot -= dx / SlotWidth;
        }

        /// <summary>Rescales prices about a y coordinate; the price under it stays put.</summary>
        public void ScalePriceAt(double y, double factor)
        {
            double price = YToPrice(y);
            AutoPrice = false;
            // A factor above one narrows the range around the price; one below widens it. Zero
            // divides by zero.
            PriceHigh = price + (PriceHigh - price) / factor;
            PriceLow = price - (price - PriceLow) / factor;
        }

        public void PanPriceByPixels(double dy)
        {
            double unit = (PriceHigh - PriceLow) / Math.Max(1.0, PlotHeight);
            AutoPrice = false;
            PriceHigh += dy * unit;
            PriceLow += dy * unit;
        }

        /// <summary>
        /// Sets the scale to low and high, padded on both sides by
        /// padFraction of the span.
        /// </summary>
        public void FitPrice(double low, double high, double padFraction)
        {
            if (double.IsNaN(low) || double.IsNaN(high) || double.IsInfinity(low) || double.IsInfinity(high))
                return;
            double span = high - low;
            // A flat series gets a span of 0.2% of the price, at least 0.01: a price of 50 gives
            // 0.1.
            if (span <= 0.0) span = Math.Max(Math.Abs(high) * 0.002, 0.01);
            PriceLow = low - span * padFraction;
            PriceHigh = high + span * padFraction;
        }

        /// <summary>
        /// Sets the scale to low and high, padding the bottom by bottomPad of
        /// the span and keeping up to topPixels (at most MinSlotWidthPx of
        /// the plot's height) free above the highest price.
        /// </summary>
        public void FitPriceWithHeadroom(double low, double high, double bottomPad, double topPixels)
        {
            if (double.IsNaN(low) || double.IsNaN(high) || double.IsInfinity(low) || double.IsInfinity(high))
                return;
            double span = high - low;
            if (span <= 0.0) span = Math.Max(Math.Abs(high) * 0.002, 0.01);
            double usable = Math.Max(1.0, PlotHeight);
            // The headroom may take at most 0.4 of the height.
            double headroom = Math.Max(0.0, Math.Min(topPixels, usable * MinSlotWidthPx));
            // Solves for the span that leaves headroom pixels free above high: with 100 pixels of
            // 400, a span of 10 and a pad of 0.1, the top is raised by 3.67, or by the bottom pad
            // if that is larger.
            double topSpan = Math.Max(span * bottomPad, headroom * span * (1.0 + bottomPad) / (usable - headroom));
            PriceLow = low - span * bottomPad;
            PriceHigh = high + topSpan;
        }

        public ChartViewport Clone()
        {
            // A shallow copy; every field is a value, so the copy changes independently.
            return (ChartViewport)MemberwiseClone();
        }
    }
}
