using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace EvvoTia
{
    /// <summary>
    /// The day's profit and loss as a line chart: the total of all positions (SUMMARY) or one
    /// line per symbol (DETAIL). The profit is sampled every few seconds into
    /// ProfitLossSummaryDataPoint / ProfitLossDetailDataPoint; LoadChartURL draws the points
    /// again (the browser page of the first commit is not in the tree, so the chart is drawn
    /// here).
    /// </summary>
    public class ChromiumProfitLossControl : UserControl
    {
        public enum ProfitLossType
        {
            SUMMARY,
            DETAIL
        }

        private const int SAMPLE_INTERVAL_MS = 10000;

        private readonly Chart _chart = new Chart { Dock = DockStyle.Fill };
        private readonly Timer _timer = new Timer { Interval = SAMPLE_INTERVAL_MS };
        private readonly List<ProfitLossSummaryDataPoint> _summaryDataPoints = new List<ProfitLossSummaryDataPoint>();
        private readonly List<ProfitLossDetailDataPoint> _detailDataPoints = new List<ProfitLossDetailDataPoint>();
        private bool _summaryChartShown;
        private bool _detailChartShown;

        public ChromiumProfitLossControl(ProfitLossType profitLossType, bool startSampling)
        {
            ProfitLossTypeSetting = profitLossType;
            Text = profitLossType == ProfitLossType.SUMMARY ? "Daily Profit/Loss Summary" : "Daily Profit/Loss Detail";
            ChartArea area = new ChartArea("main");
            area.AxisX.LabelStyle.Format = "HH:mm";
            area.AxisY.LabelStyle.Format = "N0";
            _chart.ChartAreas.Add(area);
            _chart.Legends.Add(new Legend("legend") { Docking = Docking.Bottom });
            Controls.Add(_chart);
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
            _chart.Series.Clear();
            if (ProfitLossTypeSetting == ProfitLossType.SUMMARY)
            {
                Series series = new Series("Total") { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime, Color = Color.Blue };
                lock (_summaryDataPoints)
                {
                    foreach (ProfitLossSummaryDataPoint point in _summaryDataPoints)
                    {
                        series.Points.AddXY(point.Time, point.Profit);
                        point.Shown = true;
                    }
                }
                _chart.Series.Add(series);
                _summaryChartShown = true;
            }
            else
            {
                lock (_detailDataPoints)
                {
                    foreach (var group in _detailDataPoints.GroupBy(x => x.AccountName + " " + x.Symbol))
                    {
                        Series series = new Series(group.Key) { ChartType = SeriesChartType.Line, XValueType = ChartValueType.DateTime };
                        foreach (ProfitLossDetailDataPoint point in group)
                        {
                            series.Points.AddXY(point.Time, point.Profit);
                            point.Shown = true;
                        }
                        _chart.Series.Add(series);
                    }
                }
                _detailChartShown = true;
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
