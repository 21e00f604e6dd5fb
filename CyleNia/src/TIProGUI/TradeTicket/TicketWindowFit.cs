using System;

namespace CyleNia.TIProGUI.TradeTicket
{
    // Converts unit-space sizes to device pixels for a window at a given scale. A scale that is
    // not positive counts as 1.
    public static class TicketWindowFit
    {
        // The client height that fits the content plus the overhead. It is rounded up, with a
        // little slack so floating-point noise doesn't add a pixel.
        public static int ClientHeight(double contentHeight, double overhead, double scale)
        {
            if (!(scale > 0))
                scale = 1;
            // The 0.01 slack keeps noise from adding a pixel: 100 × 1.5 = 150.000001 gives 150,
            // not 151. Negative inputs count as 0.
            return (int)Math.Ceiling((Math.Max(0, contentHeight) + Math.Max(0, overhead)) * scale - 0.01);
        }

        public static int Pixels(double units, double scale)
        {
            if (!(scale > 0))
                scale = 1;
            // Half pixels round up, for example 10.5 becomes 11.
            return (int)Math.Round(units * scale, MidpointRounding.AwayFromZero);
        }
    }
}
