using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.TopListV2;
using SWF = System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2 {

    /// <summary>
    /// When they step away, the day moves without them. The main window notices what
    /// was added to their alert windows since they last looked, and says so, once.
    /// </summary>
    public static class WhileAwayRecap {
        private const int MostWindows = 6;
        private const int AlertsPerWindow = 300;
        private static readonly TimeSpan TouchEvery = TimeSpan.FromMinutes(1);
        // this is information, not an alarm. If the server will not say, we say nothing.
        private static readonly TimeSpan GiveUpAfter = TimeSpan.FromSeconds(30);

        private static AwayClock _clock;
        private static string _dataDirectory;
        private static SWF.Timer _touch;
        private static bool _looked;

        /// When true, the card is to be shown for something they asked to see,
        /// so the stretch since they last looked is not what decides.
        public static bool Forced { get; set; }

        /// <summary>
        /// Call from Main, very early: it stamps the clock while they are still away.
        /// </summary>
        public static void Begin(string dataDirectory) {
            // Only the first call sets anything up; a null or empty data directory leaves the
            // recap off for the whole run, because ShowOnce returns while the clock is null.
            if (_clock != null || string.IsNullOrEmpty(dataDirectory)) return;
            _dataDirectory = dataDirectory;
            _clock = AwayClock.Load(dataDirectory);
            // The value read from disk is kept, because Touch writes the current time to the file
            // straight away.
            var fromDisk = _clock.LastSeenUtc;
            // Touch reloads and saves its own copy, so the in-memory clock keeps the stamp from
            // the last session, and that stamp is what ShowOnce measures the away stretch from.
            Touch();
            // reading the file is not an answer to whether there is something new to say
            _clock.LastSeenUtc = fromDisk;

            // A Windows Forms timer ticks on the UI thread, so the stamp is refreshed only while
            // the message loop runs. A hang or a crash leaves the last saved minute as the time
            // they were last seen.
            _touch = new SWF.Timer { Interval = (int)TouchEvery.TotalMilliseconds };
            _touch.Tick += delegate { Touch(); };
            _touch.Start();
        }

        /// <summary>
        /// Writes straight away, and then once a minute.
        /// </summary>
        private static void Touch() {
            try {
                // Loading before writing keeps the LastToldToUtc that Finish may have saved since
                // Begin ran. A failed write is swallowed and the next tick tries again.
                var clock = AwayClock.Load(_dataDirectory);
                clock.LastSeenUtc = DateTime.UtcNow;
                clock.Save(_dataDirectory);
            } catch (Exception ex) { ex.ToString(); }
        }

        /// <summary>
        /// Once, shortly after the window has appeared. Asks every alert window what
        /// matched in the stretch they were away for, and lets the card be said.
        /// </summary>
        public static void ShowOnce(FirstRunHost host) {
            if (_looked || _clock == null || host?.Owner == null ||
                host.Connection == null) {
                return;
            }
            // This is set before any work is done, so a throw or an early return below still
            // counts as the one look for this run.
            _looked = true;
            try {
                var marketZone = GuiEnvironment.GetMarketTimeZone();
                var userZone = ServerFormats.CurrentTimeZone;
                var nowUtc = DateTime.UtcNow;
                DateTime? seenAt = _clock.LastSeenUtc == null
                    ? (DateTime?)null
                    : TimeZoneInfo.ConvertTimeFromUtc(_clock.LastSeenUtc.Value, marketZone);
                // Both ends are in market time, so WhileAway.Range can judge the stretch against
                // the trading calendar.
                var now = TimeZoneInfo.ConvertTimeFromUtc(nowUtc, marketZone);

                // "You were away" is something the program decides, from the market's clock
                var from = Forced ? null : seenAt;
                // A null result means there is no stretch worth reporting; when Forced is set, the
                // start is left for Range to choose.
                var range = WhileAway.Range(from, now, TopListLastClose.Calendar.Application());
                if (range == null) {
                    return;
                }

                // The range comes back as market wall-clock times. Marking them Unspecified lets
                // ConvertTimeToUtc read them in marketZone; a Local or Utc kind that did not match
                // marketZone would make it throw.
                var fromUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(range.Item1, DateTimeKind.Unspecified), marketZone);
                var toUtc = TimeZoneInfo.ConvertTimeToUtc(
                    DateTime.SpecifyKind(range.Item2, DateTimeKind.Unspecified), marketZone);
                // Both LastSeenUtc from the earlier session and LastToldToUtc are passed, so the
                // same stretch is not reported twice.
                if (!WhileAway.ShouldLook(Forced, DayStreak.FirstRunToday,
                        _clock.LastSeenUtc, nowUtc, _clock.LastToldToUtc, toUtc)) {
                    return;
                }

                // Windows sharing a config, compared without regard to case, are asked only once.
                // At most six configs are asked, in the order the forms were opened.
                var configs = System.Windows.Forms.Application.OpenForms.Cast<SWF.Form>()
                    .OfType<AlertWindowV2>()
                    .Where(w => !w.IsDisposed && !string.IsNullOrWhiteSpace(w.Config))
                    .Select(w => w.Config)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(MostWindows)
                    .ToList();
                if (configs.Count == 0) {
                    return;
                }

                var endedAtClose = TopListLastClose.IsClosed(now, TopListLastClose.Calendar.Application());
                // History is asked in the user's time zone, but the end is also kept in UTC for
                // the bar request and for the clock.
                new Gatherer(host, configs,
                        TimeZoneInfo.ConvertTimeFromUtc(fromUtc, userZone),
                        TimeZoneInfo.ConvertTimeFromUtc(toUtc, userZone), toUtc, endedAtClose)
                    .Start();
            } catch (Exception ex) {
                // Any failure is logged and nothing is shown; _looked stays true, so there is no
                // retry in this run.
                TILogger.Error("While you were away: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Asks each alert window for what it matched, then the bars for the candidates,
        /// and shows the card once everything has answered.
        /// </summary>
        sealed class Gatherer {
            readonly FirstRunHost _host;
            readonly List<string> _configs;
            readonly DateTime _fromUser;
            readonly DateTime _toUser;
            readonly DateTime _toUtc;
            readonly bool _endedAtClose;
            readonly List<AwayAlert> _alerts = new List<AwayAlert>();
            readonly List<AwayStory> _stories = new List<AwayStory>();
            readonly List<History> _histories = new List<History>();
            int _windowsLeft;
            int _barsLeft;
            ServerChartDataSource _bars;
            SWF.Timer _giveUp;
            bool _over;

            public Gatherer(FirstRunHost host, List<string> configs,
                DateTime fromUser, DateTime toUser, DateTime toUtc, bool endedAtClose) {
                _host = host;
                _configs = configs;
                _fromUser = fromUser;
                _toUser = toUser;
                _toUtc = toUtc;
                _endedAtClose = endedAtClose;
            }

            public void Start() {
                // The give-up timer ends with Finish(false), so if the server is slow nothing is
                // recorded and the same stretch is asked about next time.
                _giveUp = new SWF.Timer { Interval = (int)GiveUpAfter.TotalMilliseconds };
                _giveUp.Tick += delegate { Finish(false); };
                _giveUp.Start();

                _windowsLeft = _configs.Count;
                foreach (var config in _configs) {
                    // Start and End are passed reversed, StartTime being the later time and
                    // EndTime the earlier, and the request is capped at 300 rows per window.
                    var history = _host.Connection.HistoryManager.GetHistory(new HistoryRequest {
                        Config = config,
                        StartTime = _toUser,
                        EndTime = _fromUser,
                        MaxCount = AlertsPerWindow
                    });
                    var rows = new List<RowData>();
                    var answered = false;
                    // Data and status events can arrive on a server thread, so rows is locked and
                    // copied before it is handed to the main thread.
                    history.HistoryData += delegate(List<RowData> data, History sender) {
                        lock (rows) rows.AddRange(data);
                    };
                    history.HistoryStatus += delegate(History sender) {
                        // Only the final disposition (Done) counts.
                        if (sender.HistoryDisposition != HistoryDisposition.Done) {
                            return;
                        }
                        List<RowData> got;
                        lock (rows) {
                            // This guards against a second final status for the same window, which
                            // would count it down twice.
                            if (answered) return;
                            answered = true;
                            got = rows.ToList();
                        }
                        var name = sender.WindowName;
                        OnMain(delegate { WindowAnswered(got, name); });
                    };
                    _histories.Add(history);
                    history.Start();
                }
            }

            /// A window's answer comes in on whatever thread the server talks from.
            void OnMain(Action act) {
                var owner = _host.Owner;
                // If the owner is gone the answer is dropped; _windowsLeft then never reaches zero
                // and the give-up timer ends the gathering.
                if (owner == null || owner.IsDisposed) return;
                try { owner.BeginInvoke(act); } catch (Exception ex) { ex.ToString(); }
            }

            void WindowAnswered(List<RowData> rows, string windowName) {
                // An answer that arrives after the give-up timer fired is ignored.
                if (_over) return;
                foreach (var row in rows) {
                    var time = CommonAlertFields.GetTime(row);
                    // Rows without a time are skipped. A missing symbol becomes empty and a
                    // missing price becomes 0.
                    if (!time.HasValue) continue;
                    _alerts.Add(new AwayAlert {
                        Symbol = CommonAlertFields.GetSymbol(row, ""),
                        Time = time.Value,
                        Price = CommonAlertFields.GetPrice(row, 0),
                        WindowName = windowName
                    });
                }
                // The bars are only asked for once every window has answered, so candidates are
                // chosen from all of the alerts together.
                if (--_windowsLeft > 0) return;
                foreach (var history in _histories) {
                    try { history.Stop(); } catch (Exception ex) { ex.ToString(); }
                }
                var candidates = WhileAway.Candidates(_alerts);
                if (candidates.Count == 0) {
                    Finish(true);
                    return;
                }
                _bars = new ServerChartDataSource(_host.Connection, _host.Owner);
                _barsLeft = candidates.Count;
                // Bars are asked for up to one minute past the end, at 400 one-minute bars, so the
                // bar holding the last minute is included.
                var endTimeT = (long)ChartBar.ToTimeT(_toUtc);
                foreach (var alert in candidates) {
                    var alertTimeT = ServerFormats.ToTimeT(alert.Time);
                    _bars.RequestBars(new BarsRequest {
                        Symbol = alert.Symbol,
                        Minutes = 1,
                        RowCount = 400,
                        BeforeTimeT = endTimeT + 60
                    }, result => {
                        if (_over) return;
                        // A failed bar request gives no story but still counts down, so Finish
                        // still runs.
                        if (result != null && !result.Failed) {
                            _stories.Add(WhileAway.Story(alert, result.Bars, alertTimeT, endTimeT));
                        }
                        if (--_barsLeft == 0) Finish(true);
                    });
                }
            }

            void Finish(bool answered) {
                if (_over) return;
                _over = true;
                _giveUp?.Stop();
                _giveUp?.Dispose();
                foreach (var history in _histories) {
                    try { history.Stop(); } catch (Exception ex) { ex.ToString(); }
                }
                // _bars is null if there were no candidates or the timer fired early; the
                // null-conditional skips the dispose.
                try { ((IDisposable)_bars)?.Dispose(); } catch (Exception ex) { ex.ToString(); }
                // if the server would not answer, what they saw last time still stands,
                // and so does the stretch they ask about next time.
                if (!answered) {
                    return;
                }
                // LastToldToUtc is saved even when nothing was picked, so a quiet stretch is not
                // asked about again.
                var chosen = WhileAway.Pick(_stories);
                // recorded here, when the program heard back, not when the reading was asked for
                var clock = AwayClock.Load(WhileAwayRecap._dataDirectory);
                clock.LastToldToUtc = _toUtc;
                clock.Save(WhileAwayRecap._dataDirectory);
                if (chosen.Count == 0) {
                    return;
                }
                GuiEnvironment.RecordUseCase("WhileAway.Shown", _host.Connection.SendManager);
                WhileAwayCard.Show(_host, chosen, _endedAtClose);
            }
        }


    }
}
