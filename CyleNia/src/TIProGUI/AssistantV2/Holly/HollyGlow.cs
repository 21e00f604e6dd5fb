using System;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // The blonde hero's hair glow: a slow 4.2 second breathing cycle. Two add-on layers over the picture - a halo that
    // extends past the hair itself - plus a gentle zoom. Both the animation timelines and the off-screen test render use
    // these exact curves, so they are defined once, here.
    public static class HollyGlow
    {
        public const double Period = 4.2;       // seconds per full breath
        public const double ZoomMax = 1.035;    // peak scale, applied with a sine ease in and out
        public const double ZoomSeconds = 9;    // one smooth zoom loop, separate from the breath

        // Core glow opacity. A slow primary sine with one bounded secondary term: a single rounded swell per
        // cycle, never a hard on-off flash. The 0.06 floor keeps it subtle at its rest, not invisible.
        public static double Glow(double seconds)
        {
            // One radian per 4.2 seconds of phase times 2π. At 1.05 seconds, w is π/2, a quarter
            // breath.
            double w = 2 * Math.PI * seconds / Period;
            // The unclamped value stays within 0.52 ± 0.39, so roughly 0.13 to 0.91.
            double v = 0.52 + 0.30 * Math.Sin(w - 1.0) + 0.09 * Math.Sin(3 * w + 0.6);
            // The clamp bounds the result to 0.06..1 whatever the terms add up to.
            return Clamp(v, 0.06, 1);
        }

        // Soft outer halo: a wider, quieter swell that trails the core by about a quarter cycle, so the two
        // rise together and fall away together - the light is felt around the hair rather than read as a glow alone.
        public static double Halo(double seconds)
        {
            double w = 2 * Math.PI * seconds / Period;
            // The phase is 1.55 against the core's 1.0, about 0.55 rad later. The unclamped range
            // is 0.38 ± 0.32, roughly 0.06 to 0.70.
            double v = 0.38 + 0.27 * Math.Sin(w - 1.55) + 0.05 * Math.Sin(2 * w);
            return Clamp(v, 0.05, 0.8);
        }

        private static double Clamp(double v, double lo, double hi) => v < lo ? lo : (v > hi ? hi : v);
    }
}
