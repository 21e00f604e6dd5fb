using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// What a new subscriber starts with on a first run: the top list offered for the trading style
    /// they picked, the first thing the assistant is asked, the starter watchlist, and where the
    /// panels are placed on the screen.
    /// </summary>
    public static class StarterWorkspace {
        /// <summary>The exchanges a stock is actually bought on, written once rather than three times.</summary>
        private const string Exchanges = "&X_NYSE=on&X_ARCA=on&X_AMEX=on&XN=on&EntireUniverse=3";

        /// <summary>The panels may not run wider than this between them, whatever the display is.</summary>
        public const int MaxWidth = 2560;

        /// <summary>The widest the top list is placed at.</summary>
        public const int MaxListWidth = 560;

        /// <summary>The widest the assistant is placed at beside the other panels.</summary>
        public const int MaxAssistantWidth = 1600;

        /// <summary>
        /// The narrowest the assistant is placed at in the side-by-side layout, unless the strip
        /// itself is narrower.
        /// </summary>
        public const int MinAssistantWidth = 1000;

        /// <summary>The space left between panels and between a panel and the screen's edge.</summary>
        private const int Gap = 8;

        /// <summary>
        /// The top list for each style: five columns, with the list ordered by the column that matters
        /// to that style.
        /// </summary>
        public static string TopListConfig(TradingStyle style) {
            // Any style not named below, day trading included, gets the top gainers list.
            switch (style) {
                case TradingStyle.SwingTrading:
                    // Price, the gain the list is ordered by, and how actively the stock is being traded.
                    return "form=1&sort=MaxFCP&count=50&MinPrice=10&MinTV=1000000&MinRV=1.1" +
                        Exchanges + "&WN=Strong+Stocks+Today&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&col_ver=1";

                // Ordered by relative volume rather than by gain, with lower price and volume
                // floors than swing trading.
                case TradingStyle.Exploring:
                    // No gain floor at all: just ask for whatever is trading most unusually right now.
                    return "form=1&sort=MaxRV&count=50&MinPrice=1&MinTV=500000" +
                        Exchanges + "&WN=Unusual+Volume+Today&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&col_ver=1";

                default:
                    return "form=1&sort=MaxFCP&count=50&MinPrice=1&MinTV=500000&MinRV=1.1" +
                        Exchanges + "&WN=Top+Gainers+Today&show0=D_Symbol&show1=Price&show2=FCP&show3=RV&show4=TV&col_ver=1";
            }
        }

        /// <summary>
        /// What the assistant is asked first, as plain English naming an alert window for the style.
        /// </summary>
        public static string FirstAsk(TradingStyle style) {
            // Each ask names the same price floor as the style's top list, so the alert window and
            // the list agree.
            switch (style) {
                case TradingStyle.SwingTrading:
                    return "I swing trade. Build me an alert window for stocks over $10 breaking out to new highs on heavy volume.";

                case TradingStyle.Exploring:
                    return "I'm new to this. Build me an alert window that shows stocks making big moves right now on unusual volume.";

                default:
                    return "I day trade. Build me an alert window for stocks breaking out to new highs on heavy volume, price over $1.";
            }
        }

        /// <summary>Whether the first run fills the starter watchlist.</summary>
        public static bool UseStarterWatchlist = true;

        /// <summary>
        /// The four panels every layout returns a rectangle for, so a caller can index any of them
        /// without checking.
        /// </summary>
        public enum Slot { TopList, Chart, Alerts, Assistant }

        /// <summary>
        /// Where the four panels go, as rectangles the GUI can place and the first run can check.
        ///
        /// <para>
        /// On a wide enough area the top list runs down the left, the chart and the alerts share the
        /// middle and the assistant runs down the right. Otherwise the panels are set two by two.
        /// </para>
        /// </summary>
        /// <param name="workArea">The usable desktop: everything but the taskbar.</param>
        /// <param name="mainWindow">
        /// Where the toolbar is, so the panels sit below it rather than under it.
        /// </param>
        public static IDictionary<Slot, Rectangle> Arrange(Rectangle workArea, Rectangle mainWindow) {
            // Without a toolbar strip the panels start at the very top of the work area.
            int top = workArea.Top;
            if (IsToolbarStrip(workArea, mainWindow)) {
                top = mainWindow.Bottom + Gap;
            }

            // Example: a 1920-wide work area gives 1904, centred with 8 pixels either side; a
            // 3840-wide one is capped at 2560.
            int width = Math.Min(workArea.Width - 2 * Gap, MaxWidth);
            int left = workArea.Left + (workArea.Width - width) / 2;
            int stripHeight = Step(workArea.Bottom - Gap - top);
            // The chart takes eleven twentieths of the strip after one gap, and the alerts take
            // what is left below it.
            int chartHeight = Step(Math.Max(Minimum.Height, (stripHeight - Gap) * 11 / 20));
            int bottomTop = top + chartHeight + Gap;
            // When the chart's minimum height wins, the alerts may run past the bottom of the work
            // area rather than shrink below the minimum.
            int bottomHeight = Step(Math.Max(Minimum.Height, top + stripHeight - bottomTop));
            // Three columns only when three minimum-width panels and two gaps fit: 3 × 480 + 16 =
            // 1456 pixels.
            if (width >= 3 * Minimum.Width + 2 * Gap) {
                // Example: a width of 1904 gives (1904 − 16) / 5 = 377, raised to 480; the list
                // reaches 560 only from about 2816.
                int listWidth = Step(Math.Max(Minimum.Width, Math.Min(MaxListWidth, (width - 2 * Gap) / 5)));
                // Example: a width of 1904 gives 566, stepped down to 560, which leaves the chart
                // 1904 − 16 − 480 − 560 = 848.
                int assistantWidth = Step(Math.Max(Minimum.Width, (width - 2 * Gap) * 3 / 10));
                int chartWidth = Step(width - 2 * Gap - listWidth - assistantWidth);
                int centreLeft = left + listWidth + Gap;
                return new Dictionary<Slot, Rectangle> {
                    { Slot.TopList, new Rectangle(left, top, listWidth, stripHeight) },
                    { Slot.Chart, new Rectangle(centreLeft, top, chartWidth, chartHeight) },
                    { Slot.Alerts, new Rectangle(centreLeft, bottomTop, chartWidth, bottomHeight) },
                    { Slot.Assistant, new Rectangle(left + width - assistantWidth, top, assistantWidth, stripHeight) }
                };
            }

            // Two by two: the list and the alerts share the left column, and the chart and the
            // assistant the right.
            int narrowList = Step(Math.Max(Minimum.Width, Math.Min(MaxListWidth, (width - 1 * Gap) / 3)));
            int chartLeft = left + narrowList + Gap;
            // The right column fills to the area's edge, but never below the minimum width, so on
            // a narrow area it can run past the right edge.
            int chartRight = Step(Math.Max(Minimum.Width, left + width - chartLeft));
            return new Dictionary<Slot, Rectangle> {
                { Slot.TopList, new Rectangle(left, top, narrowList, chartHeight) },
                { Slot.Alerts, new Rectangle(left, bottomTop, narrowList, bottomHeight) },
                { Slot.Chart, new Rectangle(chartLeft, top, chartRight, chartHeight) },
                { Slot.Assistant, new Rectangle(chartLeft, bottomTop, chartRight, bottomHeight) }
            };
        }

        /// <summary>Whether the main window is a short strip near the top of the work area, which the panels step around.</summary>
        public static bool IsToolbarStrip(Rectangle workArea, Rectangle mainWindow) {
            // A window taller than a third of the work area, or starting below its top third, is
            // taken as a full window and ignored.
            return mainWindow.Height > 0 &&
                mainWindow.Height < workArea.Height / 3 &&
                mainWindow.Bottom > workArea.Top &&
                mainWindow.Top < workArea.Top + workArea.Height / 3;
        }

        /// <summary>
        /// The list and the chart side by side below the toolbar, as wide as the toolbar is, with the
        /// assistant centred over the same strip. The alerts share the list's place.
        /// </summary>
        public static IDictionary<Slot, Rectangle> SideBySide(Rectangle workArea, Rectangle mainWindow) {
            int top = workArea.Top;
            if (IsToolbarStrip(workArea, mainWindow)) {
                top = mainWindow.Bottom + Gap;
            }

            // As wide as the toolbar, but never narrower than two minimum panels and a gap (968),
            // nor wider than the work area or the cap.
            int width = Math.Min(Math.Min(workArea.Width - 2 * Gap, MaxWidth),
                Math.Max(mainWindow.Width, 2 * Minimum.Width + Gap));
            // Kept under the toolbar where it fits, otherwise pulled back inside the work area's
            // right and left edges.
            int left = Math.Max(workArea.Left + Gap,
                Math.Min(mainWindow.Left, workArea.Right - Gap - width));
            // The height is held to 45% of the width, so a tall screen does not stretch the
            // panels.
            int stripHeight = Step(Math.Max(Minimum.Height, Math.Min(workArea.Bottom - Gap - top, width * 45 / 100)));
            // The list takes 37% but always leaves the chart at least the minimum width beside it.
            int listWidth = Step(Math.Max(Minimum.Width, Math.Min(width * 37 / 100, width - Gap - Minimum.Width)));
            int chartWidth = Step(Math.Max(Minimum.Width, width - Gap - listWidth));
            Rectangle strip = new Rectangle(left, top, listWidth, stripHeight);
            Rectangle chart = new Rectangle(left + listWidth + Gap, top, chartWidth, stripHeight);
            // Sixty percent of the width, held between 1000 and 1600, then cut to the strip's
            // width. Example: 1904 gives 1142, stepped to 1136.
            int assistantWidth = Step(Math.Max(Minimum.Width,
                Math.Min(width, Math.Min(MaxAssistantWidth, Math.Max(MinAssistantWidth, width * 60 / 100)))));
            int assistantLeft = left + Math.Max(0, (width - assistantWidth) / 2);
            Rectangle assistant = new Rectangle(assistantLeft, top, assistantWidth, stripHeight);
            return new Dictionary<Slot, Rectangle> {
                { Slot.TopList, strip },
                { Slot.Chart, chart },
                { Slot.Alerts, strip },
                { Slot.Assistant, assistant }
            };
        }

        /// <summary>
        /// Whole pixels on an eight-pixel grid, never below zero.
        /// </summary>
        private static int Step(int pixels) {
            // Rounds toward zero, so a width only ever shrinks onto the grid: 377 becomes 376, and
            // a negative size becomes 0.
            return Math.Max(0, pixels / 8 * 8);
        }

        /// <summary>
        /// The trading styles offered on a first run, with the words shown for each.
        /// </summary>
        public static readonly IReadOnlyList<StyleChoice> Choices = new[] {
            new StyleChoice(TradingStyle.DayTrading, "Day trading", "I buy and sell on the same day. (Most people start here.)"),
            new StyleChoice(TradingStyle.SwingTrading, "Swing trading", "I hold stocks for a few days or weeks."),
            new StyleChoice(TradingStyle.Exploring, "Just exploring", "Show me what the market is doing.")
        };

        /// <summary>
        /// The sixteen symbols the starter watchlist holds.
        /// </summary>
        public static readonly IReadOnlyList<string> StarterSymbols = new[] {
            "AMZN", "NVDA", "MSFT", "AAPL", "PLTR", "IBM", "DELL", "PFE", "XOM", "GS", "TSLA", "IREN", "NBIS",
            "GME", "JBLU", "XRX"
        };

        /// <summary>
        /// The smallest a panel is placed at.
        /// </summary>
        public static readonly Size Minimum = new Size(480, 240);
    }
}
