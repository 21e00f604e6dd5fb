/*
 * Finds the biggest up-from-open mover of the last completed session, then reads its five-minute
 * bars, the alerts it fired and the symbols that shared its profile when the move began. Control
 * runs as a chain of callbacks: Start asks a historical top list, OnBiggest asks for candles, and
 * OnBars splits into two branches, a fingerprint then look-alike query and an alert history read.
 * _waiting counts those two branches, and each calls Step once. Finish runs only once, from the
 * last Step, from any failure or from the give-up timer. It tears everything down and hands the
 * result, or null, to the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.HollyV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.EndOfDayV2
{
    /// <summary>
    /// Work out one session's biggest move, its alerts, and the symbols with a similar profile at the
    /// time the move started, using the existing top list and history requests.
    /// </summary>
    public sealed class EodMoverFinder : IDisposable
    {
        /// <summary>The longest we wait for data; past it, the finder reports that nothing was found.</summary>
        public static readonly TimeSpan Patience = TimeSpan.FromSeconds(45);

        /// <summary>
        /// Holds every top list asked for, so Dispose can stop any that is still running.
        /// </summary>
        readonly IConnectionMaster _connection;
        readonly Control _owner;
        readonly Action<EodMover> _done;
        readonly List<TopList> _lists          = new List<TopList>();
        readonly System.Windows.Forms.Timer _giveUp = new System.Windows.Forms.Timer();
        ServerFocusBars _bars;
        History         _history;
        EodMover        _mover;
        /// <summary>
        /// Starts at 2 in OnBars, one count for the fingerprint branch and one for the alert
        /// branch; Finish(_mover) runs when it reaches zero.
        /// </summary>
        int             _waiting;
        /// <summary>
        /// Once set, late answers from top lists, bars or history are ignored.
        /// </summary>
        bool            _finished;

        /// <remarks>Raised once per session found.</remarks>
        public static event Action<EodMover> Found;

        public EodMoverFinder(IConnectionMaster connection, Control owner, Action<EodMover> done)
        {
            _connection = connection;
            _owner      = owner;
            _done       = done;
            // A Windows Forms timer ticks on the UI thread, so the timeout ends the search with
            // null on the same thread as the answers. It fires 45000 ms after Start.
            _giveUp.Interval = (int)Patience.TotalMilliseconds;
            _giveUp.Tick    += (s, e) => Finish(null);
        }

        /// <summary>Begin.</summary>
        public void Start()
        {
            try
            {
                // Demo logins, or a connection without a login or top list manager, end at once
                // with null and never start the timer.
                if (_connection?.LoginManager == null || _connection.LoginManager.IsDemo || _connection.TopListManager == null)
                {
                    Finish(null);
                    return;
                }
                TopListLastClose.Calendar calendar = TopListLastClose.Calendar.Application();
                DateTime? close = TopListLastClose.LastClose(GuiEnvironment.GetNowInMarketTimeZone(), calendar);
                // Without a last close there is no session to look at, so the search ends with
                // null.
                if (close == null)
                {
                    Finish(null);
                    return;
                }
                _mover = new EodMover
                {
                    SessionDay = close.Value.Date,
                    Close      = close.Value,
                    Open       = calendar.Open(close.Value.Date),
                };
                _giveUp.Start();
                // Asks for up to five rows as of TopListLastClose.BeforeClose ahead of the close,
                // sorted by MaxFOP.
                Ask("form=1&sort=MaxFOP&MinPrice=1&MaxPrice=100&MinTV=500000&MinRV=1.5"
                  + "&XN=on&X_NYSE=on&X_AMEX=on&X_ARCA=on&WN=Up+Most+From+The+Open"
                  + "&show0=D_Symbol&show1=D_Name&show2=Price&show3=FOP&show4=FCP&show5=TV&show6=RV&col_ver=1",
                    close.Value - TopListLastClose.BeforeClose, 5, OnBiggest);
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("EodMoverFinder.Start", ex);
                Finish(null);
            }
        }

        void OnBiggest(List<RowData> rows)
        {
            // Takes the first row that has a symbol and a positive c_FOP. An empty answer, or one
            // with no such row, ends with null.
            RowData row = rows.FirstOrDefault(r => !string.IsNullOrEmpty(CommonAlertFields.GetSymbol(r, ""))
                                                && r.GetAsDouble("c_FOP", 0) > 0);
            if (row == null)
            {
                Finish(null);
                return;
            }
            _mover.Symbol      = CommonAlertFields.GetSymbol(row, "").Trim().ToUpperInvariant();
            _mover.CompanyName = CommonAlertFields.GetCompanyName(row, "");
            _mover.Price       = row.GetAsDouble("c_Price", 0);
            _mover.UpFromOpen  = row.GetAsDouble("c_FOP", 0);

            _bars = new ServerFocusBars(_connection, _owner);
            // Close is a market-zone wall time. Marking it Unspecified lets ConvertTimeToUtc treat
            // it as market time and not reject a Local or Utc Kind. The sixty seconds added below
            // push the end bound one minute past that close.
            long endUtc = (long)ChartBar.ToTimeT(TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(_mover.Close, DateTimeKind.Unspecified), GuiEnvironment.GetMarketTimeZone()));
            _bars.RequestCandlesBefore(_mover.Symbol, 5, false, 100, endUtc + 60,
                OnBars);
        }

        void OnBars(IReadOnlyList<ChartBar> bars)
        {
            // The candle answer does not go through Ask, so the finished check is repeated here.
            if (_finished)
                return;
            TimeZoneInfo market = GuiEnvironment.GetMarketTimeZone();
            // Keeps only bars on the session day that start in [Open, Close). For example, with a
            // 16:00 close, a bar starting at 16:00 is dropped and one starting at 15:55 is kept. A
            // null answer gives an empty list.
            _mover.Bars = (bars ?? new List<ChartBar>()).Select(b => new SessionBar
            {
                Start = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(b.TimeT), market),
                Open  = b.Open, High = b.High, Low = b.Low, Close = b.Close,
            }).Where(b => b.Start.Date == _mover.SessionDay && b.Start >= _mover.Open && b.Start < _mover.Close).ToList();
            _mover.Start = EodRules.FindMoveStart(_mover.Bars, _mover.Open, TimeSpan.FromMinutes(5));

            // If no move start is found, the profile is taken 15 minutes after the open; a 9:30
            // open gives 9:45.
            DateTime lookAlikesAt = _mover.Start?.At ?? _mover.Open.AddMinutes(15);
            _mover.LookAlikesAt = lookAlikesAt;
            _waiting = 2;

            // Builds a single-symbol query that shows the symbol as show0 and each fingerprint
            // code as show1, show2 and so on, in the order of EodRules.FingerprintCodes.
            string histo = "form=1&EntireUniverse=3&SingleSymbol=" + Uri.EscapeDataString(_mover.Symbol)
                         + "&show0=D_Symbol" + string.Concat(EodRules.FingerprintCodes.Select((code, i) => "&show" + (i + 1) + "=" + code))
                         + "&col_ver=1";
            Ask(histo, lookAlikesAt, 1, OnFingerprint);
            AskAlerts(lookAlikesAt);
        }

        void OnFingerprint(List<RowData> rows)
        {
            RowData first = rows.FirstOrDefault();
            var readings = new Dictionary<string, double>();
            if (first != null)
                foreach (string code in EodRules.FingerprintCodes)
                {
                    // NaN marks a column that is missing or unreadable, so that code is left out
                    // of the readings instead of being stored as zero.
                    double value = first.GetAsDouble("c_" + code, double.NaN);
                    if (!double.IsNaN(value))
                        readings[code] = value;
                }
            _mover.Fingerprint = readings;
            _mover.ProfileConfig = EodRules.BuildProfileConfig(_mover.Symbol, readings);
            // With no profile the whole search ends with null, and any alerts already read are
            // discarded.
            if (_mover.ProfileConfig == null)
            {
                Finish(null);
                return;
            }
            // Asks up to 25 symbols matching the profile at the same moment. The symbols are
            // passed to EodRules.Others with the mover's own symbol, and this branch then counts
            // down once.
            Ask(_mover.ProfileConfig, _mover.LookAlikesAt, 25, found =>
            {
                _mover.LookAlikes = EodRules.Others(found.Select(r => CommonAlertFields.GetSymbol(r, "")), _mover.Symbol);
                Step();
            });
        }

        /// <summary>
        /// The alerts the symbol fired, read once from the alert history with the chart's alert configuration.
        /// </summary>
        void AskAlerts(DateTime at)
        {
            try
            {
                // With no alert config or no history manager the alert branch counts down at once,
                // and the mover keeps an empty alert list.
                string alertsConfig = AlertConfigs.ForSymbol(ChartGlobalSettings.Charts?.BrowserCharts?.ALERTS_CONFIG_STRING, _mover.Symbol);
                if (alertsConfig == null || _connection.HistoryManager == null)
                {
                    Step();
                    return;
                }
                // Maps each alert type to a display name and a colour; an unknown name falls back
                // to the raw type.
                GeneralInfo names = GuiEnvironment.GetGeneralInfo(_connection.SendManager);
                DateTime from = _mover.Start?.HighAt ?? _mover.Close;
                from = from.AddMinutes(10);
                _history = _connection.HistoryManager.GetHistory(new HistoryRequest
                {
                    Config    = alertsConfig,
                    StartTime = from,
                    EndTime   = at.AddMinutes(-20),
                    MaxCount  = 200,
                });
                bool answered = false;
                // Every batch on the owner thread adds its alerts until the search finishes, but
                // only the first batch counts down _waiting.
                _history.HistoryData += (List<RowData> alerts, History sender) =>
                    MiscHelper.BeginInvokeIfRequired(_owner, () =>
                    {
                        if (_finished)
                            return;
                        foreach (RowData row in alerts ?? new List<RowData>())
                        {
                            DateTime? time = CommonAlertFields.GetTime(row);
                            string type    = CommonAlertFields.GetAlertType(row, "");
                            if (time != null && !string.IsNullOrEmpty(type))
                            {
                                AlertColorType color = names.GetAlertColor(type);
                                _mover.Alerts.Add(new EodAlert
                                {
                                    At      = time.Value,
                                    Name    = names.GetAlertName(type) ?? type,
                                    Price   = CommonAlertFields.GetPrice(row, 0),
                                    Bullish = color == AlertColorType.Bullish,
                                });
                            }
                        }
                        if (!answered)
                        {
                            answered = true;
                            Step();
                        }
                    });
                _history.Start();
            }
            catch (Exception ex)
            {
                // A failure here still counts the alert branch down, so the fingerprint branch
                // alone can finish the search.
                ex.ToString();
                Step();
            }
        }

        void Step()
        {
            // The pre-decrement takes _waiting from 2 to 1 on the first call and from 1 to 0 on
            // the second, which finishes the search.
            if (!_finished && --_waiting <= 0)
                Finish(_mover);
        }

        /// <summary>Ask for one historical top list, once, and hear the answer on the owner's thread.</summary>
        void Ask(string config, DateTime atMarket, int count, Action<List<RowData>> then)
        {
            // The caller gives market time; the historical time frame is sent in the server's time
            // zone.
            DateTime server = GuiEnvironment.ConvertTimeCheckingKindProperty(
                atMarket, GuiEnvironment.GetMarketTimeZone(), ServerFormats.CurrentTimeZone);
            var spec = new TopListTimeFrame { Kind = TimeFrameKind.Historical, Time = server, Count = count };
            TopList list = _connection.TopListManager.GetTopList(spec.ApplyTo(config), false);
            _lists.Add(list);
            bool answered = false;
            list.TopListData += (rows, start, end, sender) =>
                MiscHelper.BeginInvokeIfRequired(_owner, () =>
                {
                    // A list can raise data more than once. Only the first answer is used, and the
                    // list is then stopped so it sends no more.
                    if (_finished || answered)
                        return;
                    answered = true;
                    sender.Stop();
                    try
                    {
                        // A null answer becomes an empty list, so every handler gets a list. An
                        // exception in a handler ends the search with null.
                        then(rows ?? new List<RowData>());
                    }
                    catch (Exception ex)
                    {
                        SupportUploadLogger.LogError("EodMoverFinder - an answer could not be read", ex);
                        Finish(null);
                    }
                });
            list.Start();
        }

        void Finish(EodMover mover)
        {
            if (_finished)
                return;
            _finished = true;
            // Teardown comes before the callbacks, so nothing still pending can run while they
            // execute.
            Dispose();
            if (mover != null)
                try { Found?.Invoke(mover); } catch (Exception ex) { SupportUploadLogger.LogError("EodMoverFinder.Found", ex); }
            // _done is called on every path. It gets null for a demo login, no session, no row, no
            // profile, a failed answer or a timeout. Found is raised only for a real result.
            _done?.Invoke(mover);
        }

        public void Dispose()
        {
            // Setting _finished here means that a Dispose from outside, before Finish, stops later
            // callbacks, and _done is then never called.
            _finished = true;
            _giveUp.Stop();
            _giveUp.Dispose();
            foreach (TopList list in _lists)
                try { list.Stop(); } catch (Exception ex) { ex.ToString(); }
            _lists.Clear();
            // Teardown errors are swallowed, so one failing stop cannot keep the remaining
            // resources from being released.
            try { _history?.Stop(); } catch (Exception ex) { ex.ToString(); }
            _history = null;
            try { _bars?.Dispose(); } catch (Exception ex) { ex.ToString(); }
            _bars = null;
        }
    }
}
