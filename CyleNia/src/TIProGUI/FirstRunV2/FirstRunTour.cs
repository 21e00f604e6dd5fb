using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The tour, counted the way it is said to them.
    /// </summary>
    public static class FirstRunTour
    {
        /// <summary>
        /// The pages, in the order they are shown.
        /// </summary>
        public static readonly IReadOnlyList<TourPage> Pages = new[]
        {
            new TourPage("\uE909", "We see it first",
                "CyleNia is like YOUR PERSONAL stock radar. It watches every trade and tells you the moment a stock does something you need to see!",
                TourVisual.Radar),
            new TourPage("\uE8FD", "And the most powerful screener",
                "Your screener finds the stocks doing something interesting. The list moves as prices move. Watch it as a race, a heat map, or a simple list.",
                TourVisual.Screener),
            new TourPage("\uE99A", "How Holly picks the strategies for each session",
                "Every night, Holly tests her strategies again on real market data. Only the ones that make the cut can send signals the next day.",
                TourVisual.Holly),
            new TourPage("\uE9D2", "Try it before you risk money",
                "OddsMaker tests your idea FOR YOU on other stocks and past days. Then practice it with pretend money.",
                TourVisual.Odds),
        };

        /// "1 of 4".
        public static string Progress(int index)
        {
            // The index is counted from 0; index 0 of four pages gives "1 of 4". It does not check
            // the index against the page count.
            return (index + 1).ToString() + " of " + Pages.Count.ToString();
        }

        /// <summary>
        /// Where they were, back to the page that counts it; the first page if they had not started or had finished.
        /// </summary>
        public static int ResumeAt(int seen)
        {
            // A seen count equal to or past the page count means they finished, so they start
            // again at the first page, the same as for 0 or negatives.
            return seen > 0 && seen < Pages.Count ? seen : 0;
        }
    }
}
