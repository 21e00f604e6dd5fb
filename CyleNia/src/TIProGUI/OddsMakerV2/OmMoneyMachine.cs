using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// What a Money Machine axis needs beside the strategy: how many trades it may hold at
    /// once, and either a share count or a dollar amount for each trade.
    /// </summary>
    public sealed class OmMmDefaults
    {
        /// <summary>How much each trade buys with, shares or dollars.</summary>
        public int Size;

        /// <summary>True when the size is in dollars.</summary>
        public bool Dollars;

        /// <summary>How many trades may be held at once.</summary>
        public int MaxAtOnce;

        /// <summary>What is wrong with these settings, or null when they are fine.</summary>
        public string Problem()
        {
            // Checked in order, and only the first problem found is returned.
            if (Size <= 0)
            {
                return Dollars ? "Each trade needs a dollar amount." : "Each trade needs a number of shares.";
            }
            if (MaxAtOnce <= 0)
            {
                return "Say how many trades it may hold at once.";
            }
            // Above 100 at once is refused; exactly 100 passes.
            if (MaxAtOnce > 100)
            {
                return "100 trades at once is the most.";
            }

            return null;
        }

        /// <summary>The defaults taken from a test's sizing.</summary>
        public static OmMmDefaults FromTest(OmSizing sizing)
        {
            // With no sizing the default is 100 shares, five at once. A sizing value below 1 is
            // raised to 1, so Problem never sees a zero size from here.
            return new OmMmDefaults
            {
                Dollars = sizing != null && sizing.Type == PositionSizingType.Dollars,
                Size = sizing == null ? 100 : Math.Max(1, sizing.Value),
                MaxAtOnce = 5,
            };
        }
    }

    /// <summary>What the machine said after a launch was handed to it.</summary>
    public sealed class OmMmLaunchResult
    {
        /// <summary>True when the machine took the change.</summary>
        public bool Sent;

        /// <summary>True when the answer is not known yet.</summary>
        public bool Pending;

        /// <summary>What it said, for the report and the window.</summary>
        public string Message = "";

        /// <summary>Closes off anything still waiting on it.</summary>
        public Action Cancel;
    }

    /// <summary>What is handed to the Money Machine to launch a strategy.</summary>
    public sealed class OmMmLaunch
    {
        public int Trades;

        public string AlertConfig = "";

        public string Name = "";

        public double ProfitFactor;

        /// <summary>The exits and the window, as the machine will trade them.</summary>
        public OmMmExits Exits = new OmMmExits();

        /// <summary>Where the answer goes, when it comes after this returns.</summary>
        public Action<OmMmLaunchResult> Done;

        public string AccountName = "";

        public bool ToCalrarel;
    }

    /// <summary>The market's hours around the current time.</summary>
    public sealed class OmMarketClock
    {
        public DateTime Now;
        /// <summary>True when today is a day the market trades.</summary>
        public bool TradingToday;
        public DateTime OpenToday;
        public DateTime CloseToday;
        /// <summary>The next open.</summary>
        public DateTime NextOpen;
    }

    /// <summary>Where the market is right now, and what can be said about it.</summary>
    public sealed class OmMarketStatus
    {
        /// <summary>The state of the market right now.</summary>
        public OmMarketState State;

        /// <summary>The next open, for the state that needs it.</summary>
        public DateTime NextOpen;

        /// <summary>What is said.</summary>
        public string Words = "";

        /// <summary>
        /// Returns null for a null clock, so callers must check for it.
        /// </summary>
        public static OmMarketStatus Of(OmMarketClock c)
        {
            if (c == null)
            {
                return null;
            }

            CultureInfo culture = CultureInfo.CurrentCulture;
            // Open runs from OpenToday inclusive to CloseToday exclusive, so the close minute
            // itself counts as closed.
            if (c.TradingToday && c.Now >= c.OpenToday && c.Now < c.CloseToday)
            {
                return new OmMarketStatus
                {
                    State = OmMarketState.Open,
                    NextOpen = c.OpenToday,
                    Words = "Market open · closes " + c.CloseToday.ToString("h:mm tt", culture),
                };
            }

            // After today's close, or on a day that does not trade, the market is treated as
            // closed and the day of the next open is named.
            if (c.TradingToday && c.Now < c.OpenToday)
            {
                return new OmMarketStatus
                {
                    State = OmMarketState.PreMarket,
                    NextOpen = c.OpenToday,
                    Words = "Pre-market · opens " + c.OpenToday.ToString("h:mm tt", culture),
                };
            }

            // Today is over or not traded; name the day of the next open.
            string when = c.NextOpen.Date == c.Now.Date.AddDays(1)
                ? "tomorrow"
                : c.NextOpen.ToString("ddd", culture);
            return new OmMarketStatus
            {
                State = OmMarketState.Closed,
                NextOpen = c.NextOpen,
                Words = "Market closed · opens " + when + " " + c.NextOpen.ToString("h:mm tt", culture),
            };
        }
    }

    /// <summary>
    /// A link to the alert window a strategy is applied to: applies a configuration to it,
    /// notices when the window has gone or was changed meanwhile, and undoes the last apply.
    /// </summary>
    public sealed class OmAlertWindowLink
    {
        private readonly IHoldAlertStrategy _window;
        private readonly Func<bool> _gone;

        public OmAlertWindowLink(IHoldAlertStrategy window, Func<bool> gone)
        {
            _window = window;
            _gone = gone;
        }

        public IHoldAlertStrategy Window => _window;

        /// <summary>True when the window is no longer there.</summary>
        public bool Gone
        {
            get
            {
                // With no window there is nothing to apply to, so a null window counts as gone.
                if (_window == null)
                {
                    return true;
                }

                try
                {
                    // With no gone check, a window that exists is taken as present. A check that
                    // throws counts as gone, so Apply and Undo stop rather than touch it.
                    return _gone != null && _gone();
                }
                catch
                {
                    return true;
                }
            }
        }

        /// <summary>The window's configuration when the work started.</summary>
        public string StartedFrom { get; private set; }

        /// <summary>The configuration the last apply replaced, for undoing it.</summary>
        public string Previous { get; private set; }

        public bool CanUndo => Previous != null && !Gone;

        public void WorkStarted()
        {
            // Taken as null when gone. Check then skips the changed-meanwhile test until the next
            // start.
            StartedFrom = Gone ? null : _window.AlertStrategyConfig;
        }

        public OmApplyCheck Check()
        {
            if (Gone)
            {
                return OmApplyCheck.Gone;
            }

            // Compared with Same, so settings written in another order do not count as a change.
            if (StartedFrom != null && !Same(_window.AlertStrategyConfig, StartedFrom))
            {
                return OmApplyCheck.ChangedMeanwhile;
            }

            return OmApplyCheck.Ok;
        }

        public bool Apply(string config)
        {
            if (Gone || string.IsNullOrWhiteSpace(config))
            {
                return false;
            }

            string current = _window.AlertStrategyConfig;
            // Any apply, even of the same settings, clears the start point, so the next Check does
            // not report the window's own apply as a change.
            StartedFrom = null;
            // When the settings are already in place, Previous is left as it was. An earlier undo
            // then still works.
            if (Same(current, config))
            {
                return true;
            }

            Previous = current;
            _window.SetAlertStrategy(config);
            return true;
        }

        public bool Undo()
        {
            if (!CanUndo)
            {
                return false;
            }

            string previous = Previous;
            // Cleared before the set, so a single apply is undone only once.
            Previous = null;
            _window.SetAlertStrategy(previous);
            return true;
        }

        /// <summary>True when two configurations hold the same settings, in any order.</summary>
        public static bool Same(string a, string b)
        {
            return Normal(a) == Normal(b);
        }

        private static string Normal(string config)
        {
            if (string.IsNullOrWhiteSpace(config))
            {
                return "";
            }

            // Pieces are split on '&', trimmed, emptied out and sorted ordinally. "b=2&a=1" and
            // "a=1& b=2&" both become "a=1&b=2".
            return string.Join("&", config.Trim().Split('&')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .OrderBy(p => p, StringComparer.Ordinal));
        }
    }

    /// <summary>One side of a long/short test - its trades and what they came out with.</summary>
    public sealed class OmPickSide
    {
        public object Run;
        public int Trades;
        public double Net = double.NaN;

        /// <summary>How many of the last entry days were held back.</summary>
        public int HeldDays;

        /// <summary>How many trades fell in those days.</summary>
        public int HeldTrades;

        /// <summary>Net over those days alone (see <see cref="OmCoachThresholds.HoldoutShare"/>).</summary>
        public double HeldNet = double.NaN;

        /// <summary>
        /// One side's result: the net of all its trades, and the net of the trades on the
        /// last share of its entry days, held back on their own.
        /// </summary>
        public static OmPickSide Of(object run, IReadOnlyList<OmTrade> trades, OmSizing sizing, OmCoachThresholds thresholds = null)
        {
            OmCoachThresholds limits = thresholds ?? new OmCoachThresholds();
            List<OmTrade> all = trades == null ? new List<OmTrade>() : trades.ToList();

            // The last share of the entry days is held back and read on its own.
            var days = all.Select(t => t.EntryDay).Distinct().OrderBy(d => d).ToList();
            // The holdout is rounded up. With 20 days and a share of 0.25, five days are held
            // back.
            int holdout = (int)Math.Ceiling(days.Count * limits.HoldoutShare);

            // If either part would fall under the minimum day count, no days are held back and
            // HeldNet is NaN.
            if (holdout < limits.MinDaysPerPart || days.Count - holdout < limits.MinDaysPerPart)
            {
                holdout = 0; // not enough days to hold any back and still say anything
            }

            // Days are sorted, so every trade on or after the first held day is in the holdout.
            List<OmTrade> last = holdout > 0 ? all.Where(t => t.EntryDay >= days[days.Count - holdout]).ToList() : new List<OmTrade>();
            return new OmPickSide
            {
                Run = run, Trades = all.Count,
                Net = NetOf(all, sizing),
                HeldDays = holdout, HeldTrades = last.Count,
                HeldNet = NetOf(last, sizing),
            };
        }

        /// <summary>The net of the trades after costs, sized as given; NaN when there are none.</summary>
        public static double NetOf(IList<OmTrade> trades, OmSizing sizing)
        {
            if (trades == null || trades.Count == 0 || sizing == null)
            {
                return double.NaN;
            }

            double net = 0;
            foreach (OmTrade t in trades)
            {
                // Shares are written onto each trade from the sizing, so the trades passed in are
                // changed by this.
                t.Shares = sizing.SharesFor(t.EntryPrice);
                net += t.Net(sizing.RoundTripCommission, sizing.SlippagePerShare);
            }

            return net;
        }
    }

    /// <summary>What changes when a side's result comes in.</summary>
    public sealed class OmPickEffect
    {
        public OmPickEffectKind Kind;
        public bool Long; // the side to run next, or the winner
        public bool Optimize; // set with the winner
        public object WinnerRun; // set with the winner
        public string Toast = "";
    }

    /// <summary>
    /// "The TI Quant Direction Selection": tests a strategy both ways, long and short, the
    /// first side picked at random, and keeps the better side. With tuning on, each side
    /// gets a quick tune first and the winner then gets the full optimization.
    /// </summary>
    public sealed class OmDirectionSelection
    {
        /// <summary>The method's name.</summary>
        public const string Method = "The TI Quant Direction Selection";

        /// <summary>The steps, with tuning.</summary>
        public const string MethodSteps = "A random side first, a quick tune of 2 tests on each side, then the full optimization on the better side only (which keeps the load on the server small).";

        /// <summary>The steps, without tuning.</summary>
        public const string MethodRawSteps = "A random side first, then the other, and the better side is kept (no tuning, since you asked only for results).";

        /// <summary>The basis's tooltip when each side was tuned.</summary>
        public const string TunedBasisTooltip = "Each way got a short tune (two tests) before the choice. The amounts are after costs on the last days, which the tuning never fitted on.";

        /// <summary>The basis's tooltip when each side was tested as set up.</summary>
        public const string RawBasisTooltip = "Each way was tested as set up, with no tuning. The amounts are after costs.";

        /// <summary>Tests in each side's quick tune.</summary>
        public const int QuickTuneRuns = 2;

        public const string CardTooltip = Method + ": "
            + MethodSteps;

        public static readonly TimeSpan PauseBeforeOptimizing = TimeSpan.FromSeconds(3);
        public enum Stage { Off, First, Second, Full }
        public Stage At { get; private set; } = Stage.Off;
        public bool ThenOptimize { get; private set; }
        public bool FirstLong { get; private set; } // which side runs first - coin flip at the start
        private OmPickSide _first;

        /// <summary>Set once both sides are in.</summary>
        public bool Done { get; private set; }

        /// <summary>Which side won; true for long.</summary>
        public bool WinnerLong { get; private set; }

        /// <summary>The run on each side.</summary>
        public object LongRun { get; private set; }
        public object ShortRun { get; private set; }

        /// <summary>How many trades each side took.</summary>
        public int LongTrades { get; private set; }
        public int ShortTrades { get; private set; }

        /// <summary>True when the verdict was read on the held-back days of both sides.</summary>
        public bool Held { get; private set; }

        /// <summary>The fewer of the two sides' held-back days. Meaningful only when Held.</summary>
        public int HeldDays { get; private set; }

        /// <summary>What each side came out with, after costs - what was read on.</summary>
        public double LongNet { get; private set; } = double.NaN;
        public double ShortNet { get; private set; } = double.NaN;

        /// <summary>A coin flip; injectable (returns [0,1)) for a reproducible test.</summary>
        public static bool FirstSideIsLong(Func<double> rand)
        {
            Func<double> r = rand ?? new Random().NextDouble;
            return r() < 0.5;
        }

        public static OmDirectionSelection Begin(bool thenOptimize, Func<double> rand)
        {
            return new OmDirectionSelection
            {
                At = Stage.First, ThenOptimize = thenOptimize, FirstLong = FirstSideIsLong(rand),
            };
        }

        /// <summary>The side being tested now: the first side, then the other.</summary>
        public bool SideNow => At == Stage.Second ? !FirstLong : FirstLong;

        /// <summary>Stops the selection.</summary>
        public void End() { At = Stage.Off; }

        /// <summary>Ends the selection once the full optimization is over; does nothing in any other stage.</summary>
        public void EndFull() { if (At == Stage.Full) { At = Stage.Off; } }

        /// <summary>Where a side's result comes in. The effect names what the window does about it - nothing at all, another side, or the verdict.</summary>
        public OmPickEffect TakeSide(OmPickSide side)
        {
            if (At == Stage.First)
            {
                // The first result is stored, and the other side is asked for next.
                bool other = !FirstLong;
                _first = side;
                At = Stage.Second;
                string toast = ThenOptimize
                    ? SideWord(FirstLong) + " is tuned. Now the other way - " + SideWord(other) + "…"
                    : SideWord(FirstLong) + " is in. Now " + SideWord(other).ToLowerInvariant() + "…";
                return new OmPickEffect
                {
                    Kind = OmPickEffectKind.OtherSide, Long = other,
                    Toast = toast,
                };
            }

            // A result that arrives in any other stage, or before a first side is stored, is
            // ignored and changes nothing.
            if (At != Stage.Second || _first == null)
            {
                return new OmPickEffect { Kind = OmPickEffectKind.None };
            }

            OmPickSide longSide = FirstLong ? _first : side;
            OmPickSide shortSide = FirstLong ? side : _first;
            // Both sides must have held-back days to read on them. Otherwise the whole of each
            // side is used, so the two nets compare like with like.
            bool held = longSide.HeldDays > 0 && shortSide.HeldDays > 0; // held both ways, or read on the whole of each
            double longNet = held ? longSide.HeldNet : longSide.Net;
            double shortNet = held ? shortSide.HeldNet : shortSide.Net;
            bool winnerLong = Winner(longNet, shortNet);
            var winner = winnerLong ? longSide : shortSide;

            // The full optimization only follows when asked for and the winning side traded at all.
            bool optimize = ThenOptimize && winner.Trades > 0;
            Done = true;
            WinnerLong = winnerLong; LongRun = longSide.Run; ShortRun = shortSide.Run;
            LongTrades = longSide.Trades; ShortTrades = shortSide.Trades;
            LongNet = longNet; ShortNet = shortNet; Held = held;
            HeldDays = held ? Math.Min(longSide.HeldDays, shortSide.HeldDays) : 0;
            // The first side is dropped, so a late result after the verdict falls into the None
            // case.
            _first = null;
            At = optimize ? Stage.Full : Stage.Off;
            return new OmPickEffect
            {
                Kind = OmPickEffectKind.Winner, Long = winnerLong, WinnerRun = winner.Run, Optimize = optimize,
                Toast = optimize ? VerdictWords(winnerLong, longNet, shortNet, held) : "",
            };
        }

        /// <summary>
        /// True when long is the better side, also on a tie. A side with no trades loses to
        /// one that has them; with no trades on either side, short is taken.
        /// </summary>
        public static bool Winner(double longNet, double shortNet)
        {
            // NaN means no trades, so a long side without trades loses, even when short has none
            // too.
            if (double.IsNaN(longNet))
            {
                return false;
            }

            if (double.IsNaN(shortNet))
            {
                return true;
            }

            // On equal nets, long is kept.
            return shortNet <= longNet;
        }

        /// <summary>"Buying" for a long run's word, "Shorting" for a short one.</summary>
        public static string SideWord(bool isLong)
        {
            return isLong ? "Buying" : "Shorting";
        }

        /// <summary>What is said for the side the selection starts with - "Starting with a Randomized Directional Call - Buying".</summary>
        public static string StartingWords(bool firstLong)
        {
            return "Starting with a Randomized Directional Call - " + SideWord(firstLong);
        }

        /// <summary>The method's name followed by <see cref="StartingWords"/>.</summary>
        public static string DirectionStartWords(bool firstLong)
        {
            return Method + " · " + StartingWords(firstLong);
        }

        /// <summary>The title while a side is being tested; null otherwise.</summary>
        public string Title()
        {
            if (At == Stage.First)
            {
                return StartingWords(FirstLong) + " · 1 of 2";
            }

            if (At == Stage.Second)
            {
                return "Now the other way - " + SideWord(!FirstLong) + " · 2 of 2";
            }

            return null;
        }

        /// <summary>What a tuning band's head says about the pass it is on - "Getting a feel for buying", or "...for shorting".</summary>
        public static string TuneTitle(bool isLong)
        {
            return "Getting a feel for " + SideWord(isLong).ToLowerInvariant();
        }

        /// <summary>The toast that names the winner before the full optimization.</summary>
        public static string VerdictWords(bool winnerLong, double longNet, double shortNet, bool held)
        {
            return Method + ": " + SideWord(winnerLong) + " is the better way: buying " + Nets(longNet) + ", shorting " + Nets(shortNet)
                + (held ? " on the last days" : "")
                + ". Now the full optimization - " + SideWord(winnerLong) + "…";
        }

        /// <summary>The banner's head once the pick is done.</summary>
        public string BannerHead(bool showingPickRun)
        {
            // Neither side made money.
            bool noProfitable = !(LongNet > 0) && !(ShortNet > 0);
            return "⇅  " + (ThenOptimize ? "Tuned" : "Tested") + " both ways · " + (WinnerLong ? "Long" : "Short") + (noProfitable ? " lost less" : " wins") + (showingPickRun ? "" : " · then fully optimized");
        }

        /// <summary>What the verdict was read on.</summary>
        public string BasisWords => Held ? "after costs, last " + HeldDays + " days" : "after costs";

        /// <summary>The method's tooltip, with or without tuning.</summary>
        public string MethodTooltip => ThenOptimize ? MethodSteps : MethodRawSteps;

        /// <summary>The basis's tooltip - what each side was tested with, tuned or not.</summary>
        public string BasisTooltip => ThenOptimize ? TunedBasisTooltip : RawBasisTooltip;

        public static string Nets(double v)
        {
            // NaN is how a side with no trades is carried through, and it shows as words here
            // rather than as an amount.
            return double.IsNaN(v) ? "no trades" : OmEquityCurve.Short(v);
        }
    }
}
