using System;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerV2 {
    using OddsMaker = CyleNia.ZenbeLio.OddsMaker;
    /// <summary>One test run, start to finish.
    /// <para>
    /// The page makes one, starts it, and listens to the progress, the trades
    /// and the result it reports.
    /// </para>
    /// <para>
    /// Threading: OddsMaker raises its events on background threads. Everything
    /// in this class goes back through the post callback the page gives it, and
    /// work left over from a run that has since been stopped is dropped.
    /// </para></summary>
    public sealed class OmRunController {
        // ---- what the page told us ---------------------------------

        /// <summary>Makes the run.</summary>
        private readonly Func<OddsMakerRequest, OddsMaker> _factory;
        private readonly Action<Action> _post;
        private readonly Func<DateTime> _now;
        private readonly Func<DateTime, bool> _isClosed;
        private readonly Func<DateTime, DateTime> _exchangeClock;

        // ---- the run in hand ---------------------------------------

        private OddsMaker _run;
        private int _serial;

        public OmRunController(
            Func<OddsMakerRequest, OddsMaker> factory,
            Action<Action> post,
            Func<DateTime> now,
            Func<DateTime, bool> isClosed,
            Func<DateTime, DateTime> exchangeClock
        ) {
            _factory = factory;
            // With no post callback, work runs at once on whatever thread raised it.
            _post = post ?? (a => a());
            _now = now ?? (() => DateTime.Now);
            _isClosed = isClosed;
            _exchangeClock = exchangeClock ?? OmCsv.ExchangeClock();
        }

        /// <summary>How far along the run is, the number of winners so far, the
        /// number of trades so far, and what to say about them.
        /// The percentage is the server's; -1 when it did not say.</summary>
        public event Action<double, int, int, string> Progress;
        /// <summary>Every line of result for the current run: the profit of
        /// this trade in dollars, for the number of shares the page asks for at
        /// its entry price. Raised on the post callback.</summary>
        public event Action<double> TradeSeen;
        /// <summary>The whole run is on the page; examine it.</summary>
        public event Action<OmRunResult> Finished;
        /// <summary>The run stopped and produced nothing. The page owns the
        /// wording, because it has the test to hand back.</summary>
        public event Action<string> Failed;

        public bool Running {
            get { return _run != null; }
        }
        public OddsMakerRequest Request {
            get { return _request; }
        }

        /// <summary>Stops whatever is running and sends this test. When it
        /// cannot be sent, Failed is raised.</summary>
        public void Start(OmSetup setup, string alertConfig, string name, Func<double, int> sharesFor)
        {
            Stop();

            _setup = setup.Clone();
            _config = alertConfig ?? "";
            _name = name ?? "";
            // When no rule is given, every trade counts as 100 shares.
            _sharesFor = sharesFor ?? (p => 100);
            _server = new OmServerSummary();
            _casino = double.NaN;
            _request = _setup.ToRequest(_config);

            // Each run captures its own serial; Stop and a new Start both move it on, and that is
            // how stale reports are recognised.
            var serial = ++_serial;
            try
            {
                var run = _factory(_request);
                run.OddsMakerProgressXml += (node, sender) => On(serial, sender, () => OnProgress(node));
                run.OddsMakerCSV += (csv, sender) => On(serial, sender, () => Finish(csv));
                // Speed, not display: the row reports what a trade makes before
                // the file does, so the page's running profit keeps up with the
                // bar. The whole file is still the thing that counts.
                run.OddsMakerCSVRow += (row, sender) => OnRow(serial, sender, row);
                _run = run;

                OmTiming.Mark("built the request");
                run.Start();
                // Set after Start, so a report that arrives during Start itself is not marked as
                // the first answer.
                _firstAnswer = true;
            }
            catch (Exception e)
            {
                _run = null;
                // Moves the serial past the one the handlers captured, so nothing a half-built run
                // raises is delivered.
                _serial++;
                if (Failed != null) Failed("The test could not be sent: " + e.Message);
            }
        }

        /// <summary>Abandons whatever is running. Safe when nothing is.</summary>
        public void Stop()
        {
            var run = _run;
            _run = null;
            _serial++;
            if (run == null) return;
            try { run.Stop(); }
            catch { /* killing it is as good as stopped */ }
        }

        /// <summary>Work that arrives after the run it belongs to has been
        /// stopped or replaced is dropped; the rest is handed to the post
        /// callback.</summary>
        private void On(int serial, OddsMaker sender, Action work)
        {
            // A report from a run that has since been stopped or replaced fails either test; the
            // serial is checked again inside the posted work because Stop may come between posting
            // and running.
            if (serial != _serial || !ReferenceEquals(sender, _run)) return;
            _post(() => { if (serial == _serial) work(); });
        }

        /// <summary>How many shares a trade at the given entry price is worth.</summary>
        private Func<double, int> _sharesFor = p => 100;

        private void OnRow(int serial, OddsMaker sender, string row)
        {
            // With no one listening there is nothing to gain from parsing the row.
            if (serial != _serial || !ReferenceEquals(sender, _run) || TradeSeen == null)
                return;

            // The entry price is in field 4; the outcome is in one of the
            // fields 10 to 13, and the exit price is the field before it.
            var f = row.Split(',');
            // Fields up to 14 must exist, since the scan reaches field 13 and the entry price is
            // field 4.
            if (f.Length < 15) return;
            int outcome = -1;
            for (int i = 10; i <= 13; i++)
                if (f[i] == "Winner" || f[i] == "Loser") { outcome = i; break; }
            if (outcome < 0) return;
            double entry, exitP;
            if (!ServerFormats.TryParse(f[4], out entry) || !ServerFormats.TryParse(f[outcome - 1], out exitP)
                || entry <= 0) return;

            // A short trade gains when the price falls, so the difference is reversed. For
            // example, entry 20.00 and exit 19.50 make 0.50 short and -0.50 long; at 100 shares
            // that is 50 or -50 dollars.
            double wager = _setup.Long ? exitP - entry : entry - exitP;
            double dollars = wager * _sharesFor(entry);
            _post(() => { if (serial == _serial) TradeSeen?.Invoke(dollars); });
        }
        private void Finish(string csv) {
            var request = _request;
            // A stop or a target counts as on when it is given above zero or when its filter is
            // used, and the file is read with that in mind.
            bool stopping = (request.StopLoss.HasValue && request.StopLoss.Value > 0) || request.UseStopFilter;
            bool target = (request.ProfitTarget.HasValue && request.ProfitTarget.Value > 0) || request.UseTargetFilter;

            OmTiming.Mark("file received");
            var loaded = OmCsv.Load(csv, _setup.Long, stopping, target, _exchangeClock);
            OmTiming.Mark("file read");

            // When the server's summary says zero trades, an empty file is a
            // finished run with zero trades to report.
            if (_server.Present && _server.TotalCount == 0) loaded.NotAnOddsMakerFile = false;

            var result = new OmRunResult {
                Csv = csv,
                Loaded = loaded,
                Setup = _setup,
                AlertConfig = _config,
                Name = _name,
                Server = _server,
                RanAt = DateTime.Now,
                RunDays = _setup.TestDays,
                Casino = _casino,
                Best = _server.Present ? _server.Best : double.NaN,
                Worst = _server.Present ? _server.Worst : double.NaN,

                // Decided here, where the test and the time it ran are known.
                LastEntryDay = OmRunCalendar.LastEntryDayOfRunAt(
                    _exchangeClock(_now()), _setup.ExitKind, _setup.DaysAhead, _isClosed)
            };
            result.Reconciliation = OmReconcile.Check(loaded, _server);

            // Stopped only after the result is built, because Stop moves the serial and drops
            // anything still queued for this run.
            Stop();

            // ... and tell the page.
            if (Finished != null) Finished(result);
        }

        // ---- the run's own bookkeeping -----------------------------

        private OmSetup _setup;
        private OddsMakerRequest _request;
        private string _config = "";
        private string _name = "";
        private OmServerSummary _server = new OmServerSummary();
        private double _casino = double.NaN;
        private bool _firstAnswer;

        private void OnProgress(XmlNode progress) {
            string node = XmlHelper.SafeName(progress, "");
            if (_firstAnswer) {
                _firstAnswer = false;
                OmTiming.Mark("first answer from the server");
            }

            if (node == "ERROR") {
                string m = XmlHelper.Property(progress, "MESSAGE", "");
                // Any message that mentions DEMO is replaced with the one for delayed data.
                if (m.Contains("DEMO"))
                    m = "The OddsMaker is not available on delayed (demo) data.";
                else if (m == "Please log in to use the OddsMaker.")
                    m += " Then run it again.";
                // Stop comes before Failed so a handler that starts a new run is not undone
                // afterwards.
                Stop();
                if (Failed != null) Failed(m);
                return;
            }

            // The server's own summary of the whole test. The local result is
            // checked against it when the file arrives - see OmReconcile.
            if (node == "SUMMARY") {
                OmTiming.Mark("server finished (summary)");
                _server = new OmServerSummary {
                    Present = true,
                    TotalCount = XmlHelper.Property(progress, "TOTAL_COUNT", 0),
                    WinnerCount = (int)XmlHelper.Property(progress, "WINNER_COUNT", 0.0),
                    LoserCount = (int)XmlHelper.Property(progress, "LOSER_COUNT", 0.0),
                    TotalWinners = (int)XmlHelper.Property(progress, "TOTAL_WINNERS", 0.0),
                    WinnerTotal = XmlHelper.Property(progress, "WINNER_TOTAL", 0.0),
                    LoserTotal = XmlHelper.Property(progress, "LOSER_TOTAL", 0.0),
                    Best = XmlHelper.Property(progress, "BEST", 0.0),
                    Worst = XmlHelper.Property(progress, "WORST", 0.0)
                };
                // The casino factor stays NaN unless the server sends a non-empty value for it.
                if (!string.IsNullOrEmpty(XmlHelper.Property(progress, "CASINO_FACTOR", "")))
                    _casino = XmlHelper.Property(progress, "CASINO_FACTOR", 0.0);
                // Nothing was found: finish now with an empty file.
                if (_server.TotalCount == 0)
                    Finish("");
                return;
            }

            // Anything else is a progress report.
            double pct = XmlHelper.Property(progress, "PERCENT_COMPLETE", -1.0);
            int total = XmlHelper.Property(progress, "TOTAL_COUNT", 0);
            int winners = (int)XmlHelper.Property(progress, "TOTAL_WINNERS", 0.0);
            // With no trades yet the text is left empty, which also avoids dividing by zero. For
            // example, 250 trades with 140 winners reads "250 trades so far, 56% winners".
            string sub = total == 0 ? "" : total.ToString("N0",
                System.Globalization.CultureInfo.CurrentCulture) + " trades so far, " +
                (winners * 100.0 / total).ToString("0.#",
                    System.Globalization.CultureInfo.CurrentCulture) + "% winners";

            if (Progress != null) Progress(pct, winners, total, sub);
        }
    }
}
