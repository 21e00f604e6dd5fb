using System;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The market pulse as shares of positive and negative counts, in percent.</summary>
    public struct PulseState
    {
        public double PosPct;
        public double NegPct;
        public bool HasData;

        /// <summary>The state for the two counts; no data when their sum is not a
        /// positive number.</summary>
        public static PulseState From(double pos, double neg)
        {
            double total = pos + neg;
            // A zero, negative, NaN or infinite sum gives the default state, with HasData false.
            if (total <= 0 || double.IsNaN(total) || double.IsInfinity(total))
                return default(PulseState);
            double posPct = pos / total * 100;
            // NegPct is derived from PosPct, so the two always add up to 100. For example, 30
            // highs and 10 lows give 75 and 25.
            return new PulseState { PosPct = posPct, NegPct = 100 - posPct, HasData = true };
        }

        public PulseBias Bias
        {
            get
            {
                if (!HasData)
                    return PulseBias.Unknown;
                // The small margin above 50 keeps an exact 50/50 split, after rounding error,
                // neutral.
                if (NegPct > 50.000000001)
                    return PulseBias.Negative;
                if (PosPct > 50.000000001)
                    return PulseBias.Positive;
                return PulseBias.Neutral;
            }
        }

        /// <summary>The larger share, rounded to a whole percent; 0 without data.</summary>
        public int LeadingPercent
        {
            get
            {
                if (!HasData)
                    return 0;
                // Rounding is away from zero, so 62.5 shows as 63, not the 62 of banker's
                // rounding.
                return (int)Math.Round(Math.Max(PosPct, NegPct), MidpointRounding.AwayFromZero);
            }
        }
    }
}
