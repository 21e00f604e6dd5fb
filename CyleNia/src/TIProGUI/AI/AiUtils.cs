/*
 * Static helpers for the AI trading screens. They turn a server XML response into AIStrategy
 * objects, and turn CSV records into RowData and strategy trades. They also merge incoming trade
 * rows into the shared GuiEnvironment.CurrentAiTrades list and prepare a copy of a trade row for
 * order entry, with derived price and time-stop fields. Other helpers find default grid layouts on
 * disk, draw a profit chart that switches between column and area styles by available width,
 * compute week boundaries and size positions. Apart from the cached configuration manager and the
 * shared trade list, the methods keep no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using LumenWorks.Framework.IO.Csv;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;
using System.Windows.Forms.DataVisualization.Charting;
using System.IO;
using System.Xml;

namespace CyleNia.TIProGUI.AI
{
    public class AiUtils
    {
        /// <summary>
        /// Each value maps to a display label in GetAiRiskModeLabel.
        /// </summary>
        public enum AiRiskMode
        {
            RiskOff,
            RiskOn,
            FullRisk
        }

        /// <summary>
        /// Selects which default trade layout file GetStrategyTradesFormDefaultLayout loads.
        /// </summary>
        public enum Filter
        {
            None,
            Open,
            Closed
        }

        /// <summary>
        /// Lazily created by ConfigurationWindowManager() and replaced by OnConfigLoaded, so every
        /// caller shares one instance.
        /// </summary>
        private static ConfigurationWindowManager _configurationWindowManager;
        /// <summary>
        /// The plain, open-trade and closed-trade layout files are chosen by Filter.None,
        /// Filter.Open and Filter.Closed respectively.
        /// </summary>
        private const string DEFAULT_STRATEGY_TRADE_FILE_NAME = "DEFAULT_STRATEGY_TRADES.WTI";
        private const string DEFAULT_STRATEGY_OPEN_TRADE_FILE_NAME = "DEFAULT_STRATEGY_TRADES_OPEN.WTI";
        private const string DEFAULT_STRATEGY_CLOSED_TRADE_FILE_NAME = "DEFAULT_STRATEGY_TRADES_CLOSED.WTI";
        private const string DEFAULT_LONG_TERM_STRATEGY_TRADE_FILE_NAME = "DEFAULT_LONG_TERM_STRATEGY_TRADES.WTI";

        public static Color FontColor
        {
            get
            {
                return Color.FromArgb(217, 217, 217);
            }
        }

        public static string GetAiRiskModeLabel(AiRiskMode riskMode)
        {
            // RiskOff and any value outside the enum fall to the default branch and get
            // "Conservative".
            switch (riskMode)
            {
                case AiRiskMode.FullRisk:
                    return "Aggressive";
                case AiRiskMode.RiskOn:
                    return "Moderate";
                default:
                    return "Conservative";
            }
        }

        /// <summary>
        /// Builds one AIStrategy per child of the strategies node, tagging each with the segment
        /// code and its display name. Missing numeric fields fall back to sentinels: -1 for win
        /// rate and profit factor, 0 for trade counts. An empty or missing node yields an empty
        /// list.
        /// </summary>
        public static List<AIStrategy> GetStrategiesFromResponse(string xml, string segment, List<AiSegment> segments)
        {
            var segmentName = "";

            // The loop does not stop at a match, so if codes repeat the last matching segment's
            // name wins. If nothing matches, the name stays empty.
            foreach (var aiSegment in segments)
            {
                if (segment == aiSegment.Code)
                {
                    segmentName = aiSegment.Name;
                }
            }

            var strategies = new List<AIStrategy>();

            var node = GetStrategiesNode(xml);
            if (node != null)
            {
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    var strategy = new AIStrategy();

                    strategy.Strategy = XmlHelper.Property(childNode, "NAME", "");

                    strategy.WinRate = XmlHelper.Property(childNode, "OOS_WINRATE", -1d);

                    strategy.ProfitFactor = XmlHelper.Property(childNode, "OOS_PROFIT_FACTOR", -1d);

                    var config = XmlHelper.Property(childNode, "CONFIG", "");
                    config = config.Replace(@"http://www.screener.example/View.php?", "");
                    strategy.Config = config;

                    // Any DIRECTION other than "L" is short. A missing DIRECTION defaults to "L",
                    // so it counts as long.
                    strategy.IsLong = XmlHelper.Property(childNode, "DIRECTION", "L") == "L";

                    strategy.TimeFrame = XmlHelper.Property(childNode, "TIMEFRAME", "intraday");

                    strategy.TotalTrades = XmlHelper.Property(childNode, "TOTAL_TRADES", 0);

                    strategy.MaxTradesPerDay = XmlHelper.Property(childNode, "MAX_TRADES_PER_DAY", 0);

                    strategy.CloudLink = XmlHelper.Property(childNode, "CLOUD_LINK", "");

                    strategy.RecentPerformance = RowDataHelper.GetThermograph(XmlHelper.Property(childNode, "PROFIT_PER_DAY", ""), 1, 0.5);

                    // DATE is expected as year-month-day separated by dashes. Any other shape
                    // gives a null OptimizedDate (see GetDate).
                    strategy.OptimizedDate = GetDate(XmlHelper.Property(childNode, "DATE", ""));

                    // CREATION_DATE is a time_t value. Zero or a missing value leaves CreationDate
                    // null rather than converting a zero timestamp.
                    var creationDate = XmlHelper.Property(childNode, "CREATION_DATE", 0);
                    if (creationDate > 0)
                    {
                        strategy.CreationDate = ServerFormats.FromTimeT(creationDate);
                    }
                    else
                    {
                        strategy.CreationDate = null;
                    }

                    strategy.SegmentCode = segment;
                    strategy.Segment = segmentName;

                    strategies.Add(strategy);
                }
            }

            return strategies;
        }

        /// <summary>
        /// Returns the cached manager, creating it and starting a Scan configuration load from the
        /// server on first use. The load reports back through OnConfigLoaded, which swaps in the
        /// manager it is given. A caller on the first call may therefore hold an instance that is
        /// later replaced in the field.
        /// </summary>
        public static ConfigurationWindowManager ConfigurationWindowManager(IConnectionMaster connectionMaster, string config)
        {
            if (_configurationWindowManager == null)
            {
                _configurationWindowManager = new ConfigurationWindowManager();
                _configurationWindowManager.LoadFromServer(connectionMaster, ConfigurationType.Scan, OnConfigLoaded, null, null, false);
            }
            return _configurationWindowManager;
        }

        static void OnConfigLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            _configurationWindowManager = configurationWindowManager;
        }

        /// <summary>
        /// Malformed XML makes XmlDocument.LoadXml throw, so GetStrategiesFromResponse passes that
        /// exception to its caller.
        /// </summary>
        private static XmlNode GetStrategiesNode(string xml)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            return XmlHelper.Node(document, 0);
        }

        /// <summary>
        /// Splits on '-' and needs exactly three parts. For example, "2-3-4" gives year 2, month 3,
        /// day 4, while "20240102" has one part and returns null. A part that fails to parse
        /// becomes 0, and any zero component makes the result null.
        /// </summary>
        public static DateTime? GetDate(string yyyymmdd)
        {
            DateTime? date = null;

            var yearMonthDay = yyyymmdd.Split('-');
            if (yearMonthDay.Length != 3)
            {
                return null;
            }

            int.TryParse(yearMonthDay[0], out int year);
            int.TryParse(yearMonthDay[1], out int month);
            int.TryParse(yearMonthDay[2], out int day);

            if (year != 0 && month != 0 && day != 0)
            {
                date = new DateTime(year, month, day);
            }
            
            return date;
        }

        /// <summary>
        /// Takes the digits after the last dash at the end of the trade id. For example, "X-17"
        /// gives 17. No trailing "-digits" means null, and a parsed value of -1 is also reported as
        /// null.
        /// </summary>
        public static int? GetStrategyId(string tradeId)
        {
            int? id = null;

            const string idRegex = @"-(\d+)$";
            var regex = new Regex(idRegex);
            var match = regex.Match(tradeId);
            if (match.Success && match.Groups.Count > 1)
            {
                ServerFormats.TryParse(match.Groups[1].Value, out int result);
                if (result != -1)
                {
                    id = result;
                }
            }
            
            return id;
        }

        /// <summary>
        /// The reader must already be positioned on a record. The row built from it is handed to
        /// the strategy to produce the trade.
        /// </summary>
        public static StrategyTrade CreateStrategyTrade(CsvReader csvReader, AIStrategy strategy)
        {
            var rowData = GetRowData(csvReader);

            return strategy.GetStrategyTrade(rowData);
        }

        /// <summary>
        /// Copies every header column of the reader's current record into a new RowData, keyed by
        /// the header name.
        /// </summary>
        public static RowData GetRowData(CsvReader csvReader)
        {
            var rowData = new RowData();

            var columnNames = csvReader.GetFieldHeaders();
            foreach (var columnName in columnNames)
            {
                rowData.Data.Add(columnName, csvReader[columnName]);
            }

            return rowData;
        }

        /// <summary>
        /// Looks first in the layout manager's directory, then under the common application data
        /// folder in the application's internal name folder. The first file found is loaded, and
        /// null is returned when neither exists.
        /// </summary>
        public static XmlNode GetStrategyTradesFormDefaultLayout(Filter filter = Filter.None)
        {
            var defaultStrategyLayout = DEFAULT_STRATEGY_TRADE_FILE_NAME;
            if (filter == Filter.Open)
            {
                defaultStrategyLayout = DEFAULT_STRATEGY_OPEN_TRADE_FILE_NAME;
            }
            else if (filter == Filter.Closed)
            {
                defaultStrategyLayout = DEFAULT_STRATEGY_CLOSED_TRADE_FILE_NAME;
            }
            
            var defaultLayoutPath = LayoutManager.Instance().Directory + "\\" + defaultStrategyLayout;
            var defaultLayoutAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                           + "\\"
                                           + GuiEnvironment.AppNameInternal
                                           + "\\"
                                           + defaultStrategyLayout;

            XmlNode node = null;
            
            if (File.Exists(defaultLayoutPath))
            {
                node = LayoutManager.Instance().GetXmlFromFile(defaultLayoutPath);
            }
            else if (File.Exists(defaultLayoutAppDataPath))
            {
                node = LayoutManager.Instance().GetXmlFromFile(defaultLayoutAppDataPath);
            }

            return node;
        }
        
        /// <summary>
        /// Same two-location lookup as GetStrategyTradesFormDefaultLayout, fixed to the long-term
        /// trades layout file.
        /// </summary>
        public static XmlNode GetLongTermStrategyTradesFormDefaultLayout()
        {
            var defaultLayoutPath = LayoutManager.Instance().Directory + "\\" + DEFAULT_LONG_TERM_STRATEGY_TRADE_FILE_NAME;
            var defaultLayoutAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                                           + "\\"
                                           + GuiEnvironment.AppNameInternal
                                           + "\\"
                                           + DEFAULT_LONG_TERM_STRATEGY_TRADE_FILE_NAME;

            XmlNode node = null;
            
            if (File.Exists(defaultLayoutPath))
            {
                node = LayoutManager.Instance().GetXmlFromFile(defaultLayoutPath);
            }
            else if (File.Exists(defaultLayoutAppDataPath))
            {
                node = LayoutManager.Instance().GetXmlFromFile(defaultLayoutAppDataPath);
            }

            return node;
        }

        /// <summary>
        /// Upserts rows into GuiEnvironment.CurrentAiTrades by the "ID" field. An existing row with
        /// that id gets its Data replaced, and an unseen id is appended. Rows with an empty or
        /// missing ID are skipped. If the input holds the same id twice, the later row's data ends
        /// up in the list.
        /// </summary>
        public static void MergeAiTrades(List<RowData> tradeDatas)
        {
            foreach (var rowData in tradeDatas)
            {
                var tradeId = rowData.GetAsString("ID", "");
                if (tradeId != "")
                {
                    // ToList() takes a snapshot before filtering. Only the first existing match is
                    // updated, even if the list holds several rows with this id.
                    var existing = GuiEnvironment.CurrentAiTrades.ToList().Where(x => x.GetAsString("ID", "") == tradeId).ToList();
                    if (existing.Count > 0)
                    {
                        var index = GuiEnvironment.CurrentAiTrades.IndexOf(existing[0]);
                        if (index != -1)
                        {
                            GuiEnvironment.CurrentAiTrades[index].Data = rowData.Data;
                        }
                    }
                    else
                    {
                        GuiEnvironment.CurrentAiTrades.Add(rowData);
                    }
                }
            }
        }

        public static void ClearAiTrades()
        {
            GuiEnvironment.CurrentAiTrades.Clear();
        }

        /// <summary>
        /// Works on a clone, so the caller's row is left unchanged. It maps AI trade fields onto
        /// order fields: the direction flag, risk flags, entry and stop prices, smart stop, target
        /// and time stop.
        /// </summary>
        public static RowData GetAiTradeData(RowData rowData, bool riskOff, bool reenter = false)
        {
            var aiTradeData = rowData.Clone();
            var isLong = aiTradeData.GetAsBool("IsLong");
            if (isLong != null)
            {
                // Written only when IsLong can be read as a bool. Otherwise TradeDirection keeps
                // whatever the source row had.
                aiTradeData.Data["TradeDirection"] = isLong.Value ? "1" : "0";
            }

            aiTradeData.Data["IS_RISK_OFF"] = riskOff ? "1" : "0";
            aiTradeData.Data["TRADE_SOURCE"] = riskOff ? "holly_risk_off" : "holly_risk_on";

            if (aiTradeData.GetAsDouble("EntryPrice", 0) > 0)
            {
                aiTradeData.Data["c_Price"] = aiTradeData.GetAsDouble("EntryPrice", 0);
            }

            if (aiTradeData.GetAsDouble("StopPrice", 0) > 0)
            {
                aiTradeData.Data["StopLossPrice"] = aiTradeData.GetAsDouble("StopPrice", 0);
            }

            // A re-entry row overrides the entry and stop just set. For example, EntryPrice 10 and
            // ReenterPrice 10.5 with IsNewReenter true gives c_Price 10.5. Each override needs a
            // positive re-entry price.
            var isReenter = (aiTradeData.GetAsBool("IsNewReenter"));
            if (isReenter != null && isReenter.Value && aiTradeData.GetAsDouble("ReenterPrice", 0) > 0)
            {
                aiTradeData.Data["c_Price"] = aiTradeData.GetAsDouble("ReenterPrice", 0);
            }

            if (isReenter != null && isReenter.Value && aiTradeData.GetAsDouble("ReenterStopPrice", 0) > 0)
            {
                aiTradeData.Data["StopLossPrice"] = aiTradeData.GetAsDouble("ReenterStopPrice", 0);
            }

            if (aiTradeData.GetAsDouble("SmartStop", 0) > 0)
            {
                aiTradeData.Data["SmartStopD"] = aiTradeData.GetAsDouble("SmartStop", 0);
            }

            // Time-stop rules, in priority order. With the reenter argument, the time stop is five
            // minutes before market close. For a risk-off trade, the row's own TargetPrice and
            // TimeStop are copied. For a risk-on trade, a time stop present in the row is replaced
            // by five minutes before close. A risk-on row without TimeStop gets no TimeStopTimeT
            // set here, and only the risk-off branch sets ProfitTargetPrice.
            if (reenter)
            {
                var nowLocalTime = GuiEnvironment.GetNowInMarketTimeZone();
                aiTradeData.Data["TimeStopTimeT"] = ServerFormats.ToTimeT(GuiEnvironment.GetMarketCloseLocalTime(nowLocalTime).AddMinutes(-5));
            }
            else if (riskOff)
            {
                if (aiTradeData.GetAsDouble("TargetPrice", 0) > 0)
                {
                    aiTradeData.Data["ProfitTargetPrice"] = aiTradeData.GetAsDouble("TargetPrice", 0);
                }

                if (aiTradeData.GetAsDateTime("TimeStop") != null)
                {
                    var timeStop = aiTradeData.GetAsDateTime("TimeStop");
                    aiTradeData.Data["TimeStopTimeT"] = ServerFormats.ToTimeT(timeStop);
                }
            }
            else if (aiTradeData.GetAsDateTime("TimeStop") != null)
            {
                var nowLocalTime = GuiEnvironment.GetNowInMarketTimeZone();
                aiTradeData.Data["TimeStopTimeT"] = ServerFormats.ToTimeT(GuiEnvironment.GetMarketCloseLocalTime(nowLocalTime).AddMinutes(-5));
            }

            return aiTradeData;
        }

        /// <summary>
        /// Styles the first chart area and series for a dark background. Y-axis labels get
        /// two-decimal formatting only when requested. X-axis labels are always hidden.
        /// </summary>
        public static void SetupProfitChart(Chart chart, bool yAxisLabelsVisible)
        {
            chart.ChartAreas[0].AxisX.LabelStyle.Enabled = false;
            chart.Series[0].XValueType = ChartValueType.Time;

            chart.BackColor = Color.Black;
            chart.BorderColor = Color.FromArgb(55, 55, 55);

            chart.ChartAreas[0].BackColor = Color.Black;
            chart.ChartAreas[0].BorderColor = Color.FromArgb(55, 55, 55);

            if (yAxisLabelsVisible)
            {
                chart.ChartAreas[0].AxisY.LabelStyle.IsEndLabelVisible = true;
                chart.ChartAreas[0].AxisY.LabelStyle.ForeColor = Color.FromArgb(55, 55, 55);
                chart.ChartAreas[0].AxisY.LabelStyle.Format = "N2";
            }

            chart.ChartAreas[0].AxisY.MajorGrid.LineColor = Color.FromArgb(55, 55, 55);
            chart.ChartAreas[0].AxisY.MinorGrid.LineColor = Color.FromArgb(55, 55, 55);
        }

        /// <summary>
        /// Clears the primary series and, if present, the second line series that DrawProfitChart
        /// adds.
        /// </summary>
        public static void ClearProfitChart(Chart chart)
        {
            chart.Series[0].Points.Clear();
            if (chart.Series.Count > 1)
            {
                chart.Series[1].Points.Clear();
            }
        }

        /// <summary>
        /// Plots one point per profit at x = 0, 1, 2 and so on in the first series, colored red for
        /// losses and green otherwise. Each value is also added to a second series used as a line
        /// overlay. The overlay is configured and attached only when the first series is already an
        /// Area chart from an earlier draw. SetChartType then picks the style for the next draw.
        /// </summary>
        public static void DrawProfitChart(Chart chart, List<double> profits, double minPixelsPerBar)
        {
            ClearProfitChart(chart);
            
            var series2 = new Series();
            if (chart.Series.Count > 1)
            {
                series2 = chart.Series[1];
            }

            var index = 0;
            foreach (var profit in profits)
            {
                var dataPoint = new DataPoint(index, profit);
                dataPoint.Color = profit < 0 ? Color.Red : Color.Green;
                chart.Series[0].Points.Add(dataPoint);

                var dataPoint1 = new DataPoint(index, profit);
                series2.Points.Add(dataPoint1);
                
                index++;
            }
            
            if (chart.Series[0].ChartType == SeriesChartType.Area)
            {
                series2.Name = "Series2";
                series2.Enabled = true;
                series2.ChartArea = chart.ChartAreas[0].Name;
                series2.BorderColor = Color.FromArgb(255, 255, 0);
                series2.ChartType = SeriesChartType.Line;
                series2.XValueType = ChartValueType.Time;
                series2.YValueType = ChartValueType.Double;
                series2.BorderWidth = 1;
                
                if (!chart.Series.Contains(series2))
                {
                    chart.Series.Add(series2);
                }
            }
            
            // Pads the y range by 5% of the spread on each side. For example, profits from -20 to
            // 80 have a spread of 100, so the axis runs from -25 to 85. When all values are equal,
            // the spread is 0 and the axis is fixed at -1 to 1.
            if (profits.Count > 0)
            {
                var min = profits.Min();
                var max = profits.Max();
                var diff = max - min;

                if (diff > 0)
                {
                    chart.ChartAreas[0].AxisY.Minimum = min - (diff * .05);
                    chart.ChartAreas[0].AxisY.Maximum = max + (diff * .05);
                }
                else
                {
                    chart.ChartAreas[0].AxisY.Minimum = -1;
                    chart.ChartAreas[0].AxisY.Maximum = 1;
                }

                // Called only with at least one point, so the per-bar division in SetChartType
                // never divides by zero here.
                SetChartType(chart, minPixelsPerBar);
            }
        }

        /// <summary>
        /// Measures the plotted x range in pixels and divides it by the number of points. For
        /// example, 300 px across 100 points is 3 px per bar. With minPixelsPerBar 4, that gives an
        /// Area chart with the line series shown; otherwise columns are drawn and the line series
        /// is hidden.
        /// </summary>
        private static void SetChartType(Chart chart, double minPixelsPerBar)
        {
            if (chart.Series.Count > 0)
            {
                var barCount = chart.Series[0].Points.Count;
                // Recalculated first so that the axis minimum, maximum and pixel positions reflect
                // the points just added.
                chart.ChartAreas[0].RecalculateAxesScale();

                var startPosition = chart.ChartAreas[0].AxisX.ValueToPixelPosition(chart.ChartAreas[0].AxisX.Minimum);
                var endPosition = chart.ChartAreas[0].AxisX.ValueToPixelPosition(chart.ChartAreas[0].AxisX.Maximum);

                var width = endPosition - startPosition;

                var pixelsPerBar = width / barCount;

                if (pixelsPerBar < minPixelsPerBar)
                {
                    chart.Series[0].ChartType = SeriesChartType.Area;
                    if (chart.Series.Count > 1)
                    {
                        chart.Series[1].Enabled = true;
                    }
                }
                else
                {
                    chart.Series[0].ChartType = SeriesChartType.Column;
                    if (chart.Series.Count > 1)
                    {
                        chart.Series[1].Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Saturday that ends the week holding the month's last day, with weeks running
        /// Sunday to Saturday. That Saturday can fall in the next month: a month ending on a
        /// Wednesday the 31st gives Saturday the 3rd. When the last day is a Sunday, the Saturday
        /// before it is returned instead, keeping the result inside the month.
        /// </summary>
        public static DateTime SaturdayOfLastWeek(DateTime month)
        {
            var monthDays = DateTime.DaysInMonth(month.Year, month.Month);
            var lastDayOfMonth = new DateTime(month.Year, month.Month, monthDays);
            if (lastDayOfMonth.DayOfWeek != DayOfWeek.Sunday)
            {
                return SaturdayOfWeek(lastDayOfMonth);
            }
            
            return lastDayOfMonth.AddDays(-1);
        }
        
        /// <summary>
        /// Moves forward to the Saturday of a Sunday-to-Saturday week. Only the Saturday case
        /// builds a new date and drops the time of day. The other cases keep the input's time.
        /// </summary>
        public static DateTime SaturdayOfWeek(DateTime day)
        {
            switch (day.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return day.AddDays(6);
                case DayOfWeek.Monday:
                    return day.AddDays(5);
                case DayOfWeek.Tuesday:
                    return day.AddDays(4);
                case DayOfWeek.Wednesday:
                    return day.AddDays(3);
                case DayOfWeek.Thursday:
                    return day.AddDays(2);
                case DayOfWeek.Friday:
                    return day.AddDays(1);
                default:
                    return new DateTime(day.Year, day.Month, day.Day);
            }
        }

        /// <summary>
        /// Moves back to the Sunday starting the week. As in SaturdayOfWeek, only the default
        /// (Sunday) case strips the time of day.
        /// </summary>
        public static DateTime SundayOfWeek(DateTime day)
        {
            switch (day.DayOfWeek)
            {
                case DayOfWeek.Monday:
                    return day.AddDays(-1);
                case DayOfWeek.Tuesday:
                    return day.AddDays(-2);
                case DayOfWeek.Wednesday:
                    return day.AddDays(-3);
                case DayOfWeek.Thursday:
                    return day.AddDays(-4);
                case DayOfWeek.Friday:
                    return day.AddDays(-5);
                case DayOfWeek.Saturday:
                    return day.AddDays(-6);
                default:
                    return new DateTime(day.Year, day.Month, day.Day);
            }
        }

        /// <summary>
        /// Monday to Saturday map back to that week's Monday, but Sunday maps forward to the next
        /// day. Only a Monday input loses its time of day.
        /// </summary>
        public static DateTime MondayOfWeek(DateTime day)
        {
            switch (day.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return day.AddDays(1);
                case DayOfWeek.Tuesday:
                    return day.AddDays(-1);
                case DayOfWeek.Wednesday:
                    return day.AddDays(-2);
                case DayOfWeek.Thursday:
                    return day.AddDays(-3);
                case DayOfWeek.Friday:
                    return day.AddDays(-4);
                case DayOfWeek.Saturday:
                    return day.AddDays(-5);
                default:
                    return new DateTime(day.Year, day.Month, day.Day);
            }
        }

        /// <summary>
        /// Sizes a trade from the configured sizing mode. Fixed shares uses the configured count.
        /// Fixed dollars divides the dollar amount by the entry price and truncates: 5000 at 23.00
        /// gives 217. Stop-based sizing divides risk dollars by the entry-to-stop distance and
        /// rounds: 100 with entry 10.00 and stop 9.50 gives 200. Any other mode, or a missing or
        /// non-positive stop, leaves the default of 1.
        /// </summary>
        public static int GetShares(double entryPrice, double? stopPrice)
        {
            var qty = 1;
            var sizing = GuiEnvironment.AiPositionSizingType;
            switch (sizing)
            {
                case GuiEnvironment.AiPositionSizing.FixedShares:
                    qty = GuiEnvironment.AiSharesPerTrade;
                    break;
                case GuiEnvironment.AiPositionSizing.FixedDollars:
                    qty = (int)(GuiEnvironment.AiDollarsPerTrade / entryPrice);
                    break;
                case GuiEnvironment.AiPositionSizing.BasedOnStopLoss:
                    if (stopPrice != null && stopPrice.Value > 0)
                    {
                        var diffPrice = Math.Abs(entryPrice - stopPrice.Value);
                        // A floor of one cent on the distance keeps a stop at or very near the
                        // entry from producing a huge or infinite share count. For example, 100
                        // risk dollars with a 0.001 distance is treated as 0.01, giving 10000
                        // shares.
                        if (diffPrice < .01)
                        {
                            diffPrice = .01;
                        }
                        qty = (int)Math.Round(GuiEnvironment.AiRiskDollars / diffPrice);
                    }

                    break;
            }

            return qty;
        }
    }
}
