using System;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>What the order-ticket guide is pointing at right now.</summary>
    public enum TicketGuideStage {
        /// <summary>
        /// Pointing at the order ticket tab.
        /// </summary>
        TicketTab,
        /// <summary>
        /// Pointing at a chart's Trade button.
        /// </summary>
        ChartTrade,
        /// <summary>
        /// Terminal: once here, Advance always returns it.
        /// </summary>
        Finished
    }

    /// <summary>
    /// The heading and words the order-ticket guide shows for each stage.
    /// </summary>
    public static class TicketGuideMarks {
        public const string TicketTabStep = "Your first trade";
        public const string TicketTabWords = "Click Ticket to open the order ticket. That is where you place your pretend trade.";

        public const string ChartTradeStep = "Next time";
        public const string ChartTradeWords = "You can open the order ticket from any chart too: click Trade.";

        /// <summary>
        /// Returns null for Finished, which the guide never shows.
        /// </summary>
        public static GuideMark For(TicketGuideStage stage) {
            switch (stage) {
                case TicketGuideStage.TicketTab:
                    return new GuideMark(GuideTarget.TicketTab, GuideSide.Left, TicketTabStep, TicketTabWords);
                case TicketGuideStage.ChartTrade:
                    return new GuideMark(GuideTarget.TradeTab, GuideSide.Below, ChartTradeStep, ChartTradeWords);
                default:
                    return null;
            }
        }
    }

    /// <summary>
    /// What the order-ticket guide is doing, as a clock a test drives without a screen.
    ///
    /// <para>
    /// Two steps, in sequence: the ticket tab first, and then the Trade button on a chart. When the
    /// ticket is already showing at the start, the guide begins at the chart's Trade button.
    /// </para>
    ///
    /// <para>
    /// The ticket step gives up after three minutes without the ticket showing. The chart step ends
    /// once there is no chart or the chart's ticket is open, after 20 seconds of the pointer being
    /// shown, or after ten minutes.
    /// </para>
    /// </summary>
    public sealed class TicketGuideSequence {
        public static readonly TimeSpan TicketWait = TimeSpan.FromMinutes(3);
        public static readonly TimeSpan ChartWait = TimeSpan.FromMinutes(10);
        public static readonly TimeSpan ChartStay = TimeSpan.FromSeconds(20);

        public TicketGuideSequence(bool ticketShowing) {
            // A guide that starts with the ticket up skips the ticket step.
            Stage = ticketShowing ? TicketGuideStage.ChartTrade : TicketGuideStage.TicketTab;
        }

        public TicketGuideStage Stage { get; private set; }

        /// <summary>
        /// Time in the current stage; reset on every stage change.
        /// </summary>
        private TimeSpan _inStage = TimeSpan.Zero;
        /// <summary>
        /// Time the pointer has been shown in the current stage; reset on every stage change.
        /// </summary>
        private TimeSpan _seen = TimeSpan.Zero;

        /// <summary>
        /// Moves the sequence on by one tick and returns the stage it is in afterwards.
        /// </summary>
        /// <param name="elapsed">Since the last tick, which a test chooses.</param>
        /// <param name="ticketShowing">Null while nothing can answer this.</param>
        /// <param name="hasChart">False while there is no chart.</param>
        /// <param name="tradeTicketOpen">Whether the chart's own ticket is open.</param>
        /// <param name="pointerShown">False while the pointer is out of view.</param>
        public TicketGuideStage Advance(TimeSpan elapsed, bool? ticketShowing, bool hasChart,
            bool tradeTicketOpen, bool pointerShown) {
            if (TicketGuideStage.Finished == Stage) {
                return Stage;
            }

            // A backwards clock step counts as no time rather than taking time off the waits.
            if (elapsed < TimeSpan.Zero) {
                elapsed = TimeSpan.Zero;
            }

            if (TicketGuideStage.TicketTab == Stage) {
                if (null == ticketShowing) {
                    // Losing the answer after the start ends the guide rather than waiting on it.
                    return Enter(TicketGuideStage.Finished);
                }

                _inStage += elapsed;
                if (!ticketShowing.Value) {
                    return _inStage >= TicketWait ? Enter(TicketGuideStage.Finished) : Stage;
                }

                // Falls through so the same tick checks the chart step's end conditions at once.
                Enter(TicketGuideStage.ChartTrade);

                // The second step starts its own wait: the time spent on the first is not counted against it.
                elapsed = TimeSpan.Zero;
            }
            // Checked before any time is counted, so a closed chart or open ticket ends the guide
            // on this tick.
            if (!hasChart || tradeTicketOpen) {
                return Enter(TicketGuideStage.Finished);
            }

            _inStage += elapsed;
            if (pointerShown) {
                _seen += elapsed;
            }

            // Example: with ticks every 150 ms and the pointer always shown, the step ends after
            // about 134 ticks.
            return _seen >= ChartStay || _inStage >= ChartWait ? Enter(TicketGuideStage.Finished) : Stage;
        }

        public void Finish() {
            Enter(TicketGuideStage.Finished);
        }

        /// <summary>
        /// Every change of stage clears both clocks, so no stage inherits time from the one before.
        /// </summary>
        private TicketGuideStage Enter(TicketGuideStage stage) {
            Stage = stage;
            _inStage = TimeSpan.Zero;
            _seen = TimeSpan.Zero;
            return Stage;
        }
    }
}
