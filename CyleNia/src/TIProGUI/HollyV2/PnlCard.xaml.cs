using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>
    /// The P&amp;L summary card.
    ///
    /// "Today's P&amp;L" or "Historical P&amp;L" in the same layout — only the
    /// words and the numbers change.
    ///
    /// It holds no state. Callers push a summary in.
    /// </summary>
    public partial class PnlCard : UserControl
    {
        public PnlCard()
        {
            InitializeComponent();
        }

        /// <summary>The chart inside, for callers that need to set pan/zoom or read its cursors back.</summary>
        public EquityChart Chart { get { return Equity; } }

        /// <summary>Highlights the given id on the chart.</summary>
        public void Highlight(string id)
        {
            Equity.HighlightId = id;
        }

        /// <summary>Fills the card from the default view — today against earlier sessions.</summary>
        public void ShowToday(PnlSummary s)
        {
            TitleText.Text = "TODAY’S P&L";
            // An empty subtitle stands in for zero signals, so the card never reads "0 signals";
            // one signal takes the singular.
            SubText.Text   = s.Count > 0 ? s.Count.ToString(CultureInfo.InvariantCulture) + (s.Count == 1 ? " signal" : " signals") : "";

            Total(s.Total);

            SetChip(Chip1Box, Chip1, "Winners " + s.Winners.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip2Box, Chip2, "Losers " + s.Losers.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip3Box, Chip3, "Stopped " + s.Stopped.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip4Box, Chip4, "Win rate " + (s.WinRate.HasValue ? HollyMath.Percent(s.WinRate.Value) : "—"), true);

            Equity.TimeFormat = "H:mm";
            Equity.Curve      = s.Curve;
            Equity.Points     = s.Equity;

            // Three readings: what's open, what's realized by the stops, and both together.
            Foot("Open",           HollyMath.SignedWholeDollars(s.Open),     ToneOf(s.Open),
                 "Realized (stops)", HollyMath.SignedWholeDollars(s.Realized), ToneOf(s.Realized),
                 "Combined",       HollyMath.SignedWholeDollars(s.Combined), ToneOf(s.Combined));
        }

        /// <summary>
        /// The historical view: the same card, by entry date.
        /// </summary>
        public void ShowHistorical(PnlSummary s)
        {
            TitleText.Text = "HISTORICAL P&L";
            SubText.Text   = s.Count > 0 ? "by entry date" : "";

            Total(s.Total);

            SetChip(Chip1Box, Chip1, "Winners " + s.Winners.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip2Box, Chip2, "Losers " + s.Losers.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip3Box, Chip3, "Signals " + s.Count.ToString(CultureInfo.InvariantCulture), true);
            SetChip(Chip4Box, Chip4, "Win rate " + (s.WinRate.HasValue ? HollyMath.Percent(s.WinRate.Value) : "—"), true);

            // The historical curve has no intraday curve, so Curve is cleared; otherwise the last
            // today-view curve would stay on the chart.
            Equity.TimeFormat = "M/d";     // days, not sessions
            Equity.Curve      = null;
            Equity.Points     = s.Equity;

            Foot("Signals", s.Count.ToString(CultureInfo.InvariantCulture), Tone.Flat,
                 "Avg $", HollyMath.SignedWholeDollars(s.Average), ToneOf(s.Average),
                 "Best", HollyMath.SignedWholeDollars(s.Best), ToneOf(s.Best));
        }

        // --- mechanics --------------------------------------------------

        private void Total(double total)
        {
            TotalText.Text = HollyMath.SignedWholeDollars(total);
            // Bound as a resource reference, so the ink follows a theme change without the card
            // being filled again.
            TotalText.SetResourceReference(TextBlock.ForegroundProperty, ToneBehavior.InkKey(ToneOf(total)));
        }

        private static Tone ToneOf(double v)
        {
            // Anything under half a dollar either way counts as flat, because the figures are
            // shown in whole dollars and would round to zero.
            return Math.Abs(v) < 0.5 ? Tone.Flat : v > 0 ? Tone.Gain : Tone.Loss;
        }

        private static void SetChip(System.Windows.Controls.Border box, TextBlock text, string value, bool visible)
        {
            text.Text       = value;
            box.Visibility  = visible ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// One cell of the footer: a label over its value.
        /// </summary>
        private static void FootCell(TextBlock label, TextBlock value, string name, string text, Tone tone)
        {
            label.Text       = name.ToUpperInvariant();
            value.Text       = text;
            value.SetResourceReference(TextBlock.ForegroundProperty,
                tone == Tone.Flat ? "TextBrush" : ToneBehavior.InkKey(tone));
        }

        /// <summary>
        /// Takes the three cells in left-to-right order; labels are upper-cased by FootCell, so
        /// callers pass them in any case.
        /// </summary>
        private void Foot(string l1, string v1, Tone t1, string l2, string v2, Tone t2, string l3, string v3, Tone t3)
        {
            FootCell(Foot1Label, Foot1, l1, v1, t1);
            FootCell(Foot2Label, Foot2, l2, v2, t2);
            FootCell(Foot3Label, Foot3, l3, v3, t3);
        }
    }
}
