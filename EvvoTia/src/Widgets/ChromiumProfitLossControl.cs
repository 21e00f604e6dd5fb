using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvvoTia
{
    /// <summary>
    /// The day's profit and loss as a line chart: the total of all positions (SUMMARY) or one
    /// line per symbol (DETAIL). The profit is sampled every few seconds into
    /// ProfitLossSummaryDataPoint / ProfitLossDetailDataPoint; LoadChartURL draws the points
    /// again (the browser page of the first commit is not in the tree, so the chart is drawn
    /// here, with plain GDI+ because Mono's chart control is not implemented).
    /// </summary>
    public class ChromiumProfitLossControl : UserControl
    {
        public enum ProfitLossType
        {
            SUMMARY,
            DETAIL
        }

        private const int SAMPLE_INTERVAL_MS = 10000;

        private static readonly Color[] LINE_COLORS = { Color.Blue, Color.Green, Color.Red, Color.Orange, Color.Purple, Color.Teal, Color.Brown, Color.Magenta };
        private readonly Timer _timer = new Timer { Interval = SAMPLE_INTERVAL_MS };
        private readonly List<ProfitLossSummaryDataPoint> _summaryDataPoints = new List<ProfitLossSummaryDataPoint>();
        private readonly List<ProfitLossDetailDataPoint> _detailDataPoints = new List<ProfitLossDetailDataPoint>();
        private bool _summaryChartShown;
        private bool _detailChartShown;

        public ChromiumProfitLossControl(ProfitLossType profitLossType, bool startSampling)
        {
            ProfitLossTypeSetting = profitLossType;
            Text = profitLossType == ProfitLossType.SUMMARY ? "Daily Profit/Loss Summary" : "Daily Profit/Loss Detail";
            BackColor = Color.White;
            DoubleBuffered = true;
            _timer.Tick += delegate { Sample(); LoadChartURL(); };
            if (startSampling)
                _timer.Start();
        }

        public ProfitLossType ProfitLossTypeSetting { get; private set; }

        public BindingList<Position> Positions { get; set; }
        public BindingList<Account> Accounts { get; set; }
        public BindingList<TradingStrategy> Strategies { get; set; }

        public bool InitialProfitLossSummaryChartShown()
        {
            return _summaryChartShown;
        }

        public bool InitialProfitLossDetailChartShown()
        {
            return _detailChartShown;
        }

        public void ClearProfitLossSummaryDataPoints()
        {
            lock (_summaryDataPoints)
                _summaryDataPoints.Clear();
        }

        public void ClearProfitLossDetailDataPoints()
        {
            lock (_detailDataPoints)
                _detailDataPoints.Clear();
        }

        /// <summary>
        /// Takes one reading of the positions' profit (realized plus unrealized).
        /// </summary>
        public void Sample()
        {
            if (Positions == null)
                return;
            DateTime now = DateTime.Now;
            List<Position> positions = Positions.ToList().Where(x => x != null).ToList();
            lock (_summaryDataPoints)
            {
                _summaryDataPoints.Add(new ProfitLossSummaryDataPoint
                {
                    Time = now,
                    Profit = (double)positions.Sum(x => x.RealizedProfit + (x.UnrealizedProfit ?? 0))
                });
            }
            lock (_detailDataPoints)
            {
                foreach (Position position in positions)
                {
                    _detailDataPoints.Add(new ProfitLossDetailDataPoint
                    {
                        Symbol = position.Symbol,
                        AccountName = position.Account == null ? "" : position.Account.PrivacyName,
                        Time = now,
                        Profit = (double)(position.RealizedProfit + (position.UnrealizedProfit ?? 0))
                    });
                }
            }
        }

        /// <summary>
        /// Draws the readings taken so far.
        /// </summary>
        public void LoadChartURL()
        {
            if (ProfitLossTypeSetting == ProfitLossType.SUMMARY)
            {
                lock (_summaryDataPoints)
                {
                    foreach (ProfitLossSummaryDataPoint point in _summaryDataPoints)
                        point.Shown = true;
                }
                _summaryChartShown = true;
            }
            else
            {
                lock (_detailDataPoints)
                {
                    foreach (ProfitLossDetailDataPoint point in _detailDataPoints)
                        point.Shown = true;
                }
                _detailChartShown = true;
            }
            Invalidate();
        }

        /// <summary>
        /// The lines to draw: the total, or one per account and symbol.
        /// </summary>
        private List<KeyValuePair<string, List<Tuple<DateTime, double>>>> ChartLines()
        {
            var lines = new List<KeyValuePair<string, List<Tuple<DateTime, double>>>>();
            if (ProfitLossTypeSetting == ProfitLossType.SUMMARY)
            {
                lock (_summaryDataPoints)
                    lines.Add(new KeyValuePair<string, List<Tuple<DateTime, double>>>("Total",
                        _summaryDataPoints.Where(x => x.Shown).Select(x => Tuple.Create(x.Time, x.Profit)).ToList()));
            }
            else
            {
                lock (_detailDataPoints)
                {
                    foreach (var group in _detailDataPoints.Where(x => x.Shown).GroupBy(x => x.AccountName + " " + x.Symbol))
                        lines.Add(new KeyValuePair<string, List<Tuple<DateTime, double>>>(group.Key, group.Select(x => Tuple.Create(x.Time, x.Profit)).ToList()));
                }
            }
            return lines;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var lines = ChartLines();
            var points = lines.SelectMany(x => x.Value).ToList();
            Rectangle plot = new Rectangle(60, 10, Math.Max(1, Width - 80), Math.Max(1, Height - 50));
            e.Graphics.DrawRectangle(Pens.Gray, plot);
            if (points.Count == 0)
                return;
            DateTime first = points.Min(x => x.Item1), last = points.Max(x => x.Item1);
            double low = Math.Min(0, points.Min(x => x.Item2)), high = Math.Max(0, points.Max(x => x.Item2));
            double seconds = Math.Max(1, (last - first).TotalSeconds), range = Math.Max(1, high - low);
            Func<Tuple<DateTime, double>, PointF> toScreen = p => new PointF(
                plot.Left + (float)((p.Item1 - first).TotalSeconds / seconds * plot.Width),
                plot.Bottom - (float)((p.Item2 - low) / range * plot.Height));
            e.Graphics.DrawString(high.ToString("N0"), Font, Brushes.Black, 2, plot.Top);
            e.Graphics.DrawString(low.ToString("N0"), Font, Brushes.Black, 2, plot.Bottom - Font.Height);
            e.Graphics.DrawString(first.ToString("HH:mm"), Font, Brushes.Black, plot.Left, plot.Bottom + 2);
            e.Graphics.DrawString(last.ToString("HH:mm"), Font, Brushes.Black, plot.Right - 35, plot.Bottom + 2);
            for (int i = 0; i < lines.Count; i++)
            {
                Color color = LINE_COLORS[i % LINE_COLORS.Length];
                PointF[] screen = lines[i].Value.OrderBy(x => x.Item1).Select(toScreen).ToArray();
                using (Pen pen = new Pen(color, 2))
                using (Brush brush = new SolidBrush(color))
                {
                    if (screen.Length > 1)
                        e.Graphics.DrawLines(pen, screen);
                    else if (screen.Length == 1)
                        e.Graphics.FillEllipse(brush, screen[0].X - 2, screen[0].Y - 2, 4, 4);
                    e.Graphics.DrawString(lines[i].Key, Font, brush, plot.Left + 5 + 110 * i, plot.Bottom + 2 + Font.Height);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
