/*
 * Turns one result's facts into a verdict and the sentences a results screen shows around it. Tell
 * runs TellCore first, which settles how sure the result is, the verdict, the reason it failed and
 * the lines about the other direction. TellSimple then reads those fields to write the
 * plain-language lines, and the per-day cap and clustering lines come last. ReasonOf and HowSureOf
 * are ordered ladders: the first rung that matches decides the outcome. The static step helpers
 * turn the list of changes tried during tuning into one line per change that made a difference,
 * plus a single count of the changes that did nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>Which of the three comes out the other end.</summary>
    public enum OmResultVerdict { Pending, Worked, NotWorked }

    /// <summary>Why a result does not count.  The order is the order they are tried in, and the
    /// first one that holds names the reason.</summary>
    public enum OmNotWorkedReason { None, LostMoney, TooFewTrades, NotHeld }

    /// <summary>How much a winning result can be trusted.</summary>
    public enum OmHowSure { Solid, MaybeLuck, ProbablyLuck }

    /// <summary>The story part of one screen: the verdict, and the plain-English lines around it.</summary>
    public sealed class OmResultStory
    {
        /// <summary>
        /// Pending whenever the facts say tuning is still running; otherwise Worked only when
        /// ReasonOf finds no reason to reject the result.
        /// </summary>
        public OmResultVerdict Verdict { get; private set; }

        public string Headline { get; private set; } = "";
        public string MoreLine { get; private set; } = "";
        public string ProofLine { get; private set; } = "";
        public string ConfidenceLine { get; private set; } = "";
        public string ReasonLine { get; private set; } = "";

        public string OtherSideLine { get; private set; } = "";
        public string OtherSideButton { get; private set; } = "";
        /// <summary>
        /// True whenever the other direction is offered: always for a failed result whose other
        /// side works, but for a working result only when the other side returned more.
        /// </summary>
        public bool OtherSideLeads { get; private set; }

        public string PutToWorkTitle { get; private set; } = "";
        public string DimReason { get; private set; } = "";

        /// <summary>Which rung this is, so the screen draws its dial without working it out again.</summary>
        public OmNotWorkedReason Reason { get; private set; }
        /// <summary>
        /// Set for every result, including pending and failed ones, because TellCore works it out
        /// before any early return.
        /// </summary>
        public OmHowSure HowSure { get; private set; }

        /// <summary>"Maybe luck" and so on.</summary>
        public string HowSureLine { get; private set; } = "";

        // ---- Plain-language lines ----

        /// <summary>"If you had put $50 in each trade, you would have made $2,840 over 285 days."</summary>
        public string MoneyHeadline { get; private set; } = "";

        /// <summary>"215 of 286 trades made money."</summary>
        public string CountLine { get; private set; } = "";

        /// <summary>"Before tuning it lost -$2,405", when the build changed it.</summary>
        public string TunedLine { get; private set; } = "";

        /// <summary>"It also made money on the last 20 days."</summary>
        public string SureLine { get; private set; } = "";

        /// <summary>"Shorting it would have made $1,200."</summary>
        public string MoneyOtherLine { get; private set; } = "";

        /// <summary>The per-day cap in words, or "".</summary>
        public string CapLine { get; private set; } = "";

        /// <summary>How clustered the trades were, or "".</summary>
        public string SpreadLine { get; private set; } = "";

        public const string BacktestLabel = "Backtest: past results, not a promise.";

        /// <summary>From this many tests on, the tuning counts as heavy.</summary>
        public const int HeavyTuningTests = 20;

        /// <summary>
        /// The order of calls matters. TellSimple reads Verdict, Reason, HowSure and OtherSideLine,
        /// so it only gives the right lines after TellCore has filled them in.
        /// </summary>
        public static OmResultStory Tell(OmResultFacts f)
        {
            OmResultStory s = TellCore(f);
            TellSimple(f, s);
            s.CapLine = OmDayCap.Words(f.CappedDays, f.TradeDays, f.CapFullAt);
            // The clustering line stays empty unless the facts mark the trades as clustered.
            s.SpreadLine = f.Clustered ? OmDaySpread.Words(f.ClusteredTrades, f.Trades, f.ClusteredDays) : "";
            return s;
        }

        /// <summary>Sets the plain-language lines from what the facts carry, once the others are known.</summary>
        static void TellSimple(OmResultFacts f, OmResultStory s)
        {
            // With no dollar figure, every plain-language line, including CountLine and SureLine,
            // stays empty.
            if (double.IsNaN(f.Made)) return;

            string days = f.Days > 0 ? " over " + Days(f.Days) : "";
            // Zero reads "made" while tuning is pending but "lost" once the result is final. This
            // matches ReasonOf, which treats Made <= 0 as lost money.
            s.MoneyHeadline = s.Verdict == OmResultVerdict.Pending
                ? "So far, " + f.SizeWords + " in each trade would have " + (f.Made >= 0 ? "made " : "lost ")
                    + OmPlain.Dollars(f.Made) + days + "."
                : "If you had put " + f.SizeWords + " in each trade, you would have "
                    + (f.Made > 0 ? "made " : "lost ") + OmPlain.Dollars(f.Made) + days + ".";
            s.CountLine = f.Winners.ToString("N0", CultureInfo.CurrentCulture) + " of " + Count(f.Trades, "trade", "trades")
                + " made money.";

            // Needs at least one kept change, a known starting figure and a gap of a dollar or
            // more. For example, a start of 100.4 and an end of 100.9 differ by only 0.5, so no
            // line is written.
            if ((f.Tuned || f.Tuning) && f.ChangesKept > 0 && !double.IsNaN(f.StartMade)
                && Math.Abs(f.StartMade - f.Made) >= 1)
                s.TunedLine = "Before tuning it " + (f.StartMade >= 0 ? "made " : "lost ")
                    + OmPlain.Dollars(f.StartMade) + ".";

            // Keys off the exact text TellCore put in OtherSideLine. An empty line means the other
            // side is not offered, and the "Neither direction" sentence is copied through
            // unchanged, so rewording that sentence in TellCore changes what this does.
            if (!double.IsNaN(f.OtherMade) && s.OtherSideLine.Length > 0
                && s.OtherSideLine != "Neither direction worked on this one.")
                s.MoneyOtherLine = (f.Long ? "Shorting" : "Buying") + " it would have made " + OmPlain.Dollars(f.OtherMade) + ".";
            else if (s.OtherSideLine == "Neither direction worked on this one.")
                s.MoneyOtherLine = s.OtherSideLine;

            s.SureLine = SureWords(f, s);
        }

        static string SureWords(OmResultFacts f, OmResultStory s)
        {
            // Pending results never reach ReasonOf, so Reason is still None here. Without this
            // return they would fall through to the HowSure wording for finished results.
            if (s.Verdict == OmResultVerdict.Pending) return "Still tuning. Nothing is final yet.";

            // Failure reasons are checked before HowSure. Lost money leaves SureLine empty.
            switch (s.Reason)
            {
                case OmNotWorkedReason.LostMoney:
                    return "";
                case OmNotWorkedReason.TooFewTrades:
                    return "Only " + Count(f.Trades, "trade", "trades") + ": too few to tell. Nothing worth trading yet.";
                case OmNotWorkedReason.NotHeld:
                    return "It lost money on the last " + Days(f.HoldoutDays) + ", so it is not ready.";
            }
            // Reached only when Reason is None, that is, for a result that worked.
            switch (s.HowSure)
            {
                case OmHowSure.Solid:
                    return "It also made money on the last " + Days(f.HoldoutDays)
                        + (f.Tuned ? ", which the tuning never looked at." : ".");
                case OmHowSure.ProbablyLuck:
                    // A failed holdout was already caught above as NotHeld, so ProbablyLuck here
                    // means concentrated or clustered. Concentrated gets this message even when
                    // both are true.
                    if (f.Concentrated || !f.Clustered) return "Careful: one or two days made most of the money.";
                    return "Careful: most of the trades came on two days.";
                default:
                    // MaybeLuck here means either no holdout at all (null) or heavy tuning,
                    // meaning TestsRun reached HeavyTuningTests.
                    return f.HoldoutHeld == null
                        ? "Worth watching: too few days yet to check it on fresh ones."
                        : "Worth watching: it took " + f.TestsRun.ToString("N0", CultureInfo.CurrentCulture)
                            + " tries to find, so some of it may be luck.";
            }
        }

        static OmResultStory TellCore(OmResultFacts f)
        {
            OmResultStory s = new OmResultStory();

            s.HowSure = HowSureOf(f);
            s.HowSureLine = HowSureWords(f, s.HowSure);
            // Tuning only changes the button title. The verdict logic below handles the rest.
            s.PutToWorkTitle = f.Tuning ? "Use what we have so far" : "Now put it to work";

            // While tuning, Reason stays None and the other-side fields stay empty, so TellSimple
            // writes no MoneyOtherLine.
            if (f.Tuning)
            {
                s.Verdict = OmResultVerdict.Pending;
                s.Headline = "So far: " + Pct(f.StartReturnPercent) + " to " + Pct(f.ReturnPercent);
                s.MoreLine = MoreWords(f);
                s.ProofLine = ProofWords(f);
                return s;
            }

            s.Reason = ReasonOf(f);
            s.Verdict = s.Reason == OmNotWorkedReason.None ? OmResultVerdict.Worked : OmResultVerdict.NotWorked;

            bool hasOther = !double.IsNaN(f.OtherReturnPercent);
            // The other direction counts as working only if its return is known and positive and
            // it made at least MinTrades trades.
            bool otherWorks = hasOther && f.OtherReturnPercent > 0 && !(f.OtherTrades < f.MinTrades);
            string dir = f.Long ? "Shorting" : "Buying";
            string other = f.Long ? "Short" : "Long";

            if (s.Verdict == OmResultVerdict.Worked)
            {
                // Three headlines: tuned with no kept changes, tuned with changes (start to end),
                // or a plain backtest that was never tuned.
                s.Headline = f.Tuned
                    ? (f.ChangesKept == 0
                        ? "The OddsMaker kept your strategy as it was: " + Pct(f.ReturnPercent)
                        : "The OddsMaker took your strategy from " + Pct(f.StartReturnPercent) + " to " + Pct(f.ReturnPercent))
                    : "Your strategy made " + Pct(f.ReturnPercent) + " in the backtest";
                s.MoreLine = MoreWords(f);
                s.ProofLine = ProofWords(f);
                s.ConfidenceLine = ConfidenceWords(f, s.HowSure);

                // A working result offers the switch only when the other side did better, for
                // example 12.0% against 8.5%.
                if (otherWorks && f.OtherReturnPercent > f.ReturnPercent)
                {
                    s.OtherSideLine = dir + " it would have made " + Pct(f.OtherReturnPercent) + " in the backtest.";
                    s.OtherSideButton = "Switch to " + other;
                    s.OtherSideLeads = true;
                }
                return s;
            }

            // NotHeld gets its own headline because the result did make money in the test. Every
            // other reason shares the plain "did not work" headline.
            s.Headline = s.Reason == OmNotWorkedReason.NotHeld
                ? "Not ready: it did not hold up on the last days."
                : "This strategy did not work.";
            s.ReasonLine = ReasonWords(f, s.Reason);
            s.DimReason = DimWords(s.Reason);

            // Three cases: the other side works (offer it), it was never run (offer to try it,
            // with no line), or it ran and also failed (say neither worked).
            if (otherWorks)
            {
                s.OtherSideLine = dir + " it would have made " + Pct(f.OtherReturnPercent) + " in the backtest.";
                s.OtherSideButton = "Switch to " + other;
                s.OtherSideLeads = true;
            }
            else if (!hasOther)
            {
                s.OtherSideButton = "Try the other direction";
            }
            else
            {
                s.OtherSideLine = "Neither direction worked on this one.";
            }
            return s;
        }

        public static OmNotWorkedReason ReasonOf(OmResultFacts f)
        {
            // When there is no dollar figure, net and return percent decide. Either one at or
            // below zero counts as a loss. A NaN return percent compares false here, so it alone
            // does not mark a loss.
            if (double.IsNaN(f.Made) ? f.Net <= 0 || f.ReturnPercent <= 0 : f.Made <= 0) return OmNotWorkedReason.LostMoney;
            if (f.Trades < f.MinTrades) return OmNotWorkedReason.TooFewTrades;
            // HoldoutHeld is a nullable bool. Null, meaning nothing was held out, does not fail
            // here and only lowers HowSure.
            if (f.HoldoutHeld == false) return OmNotWorkedReason.NotHeld;
            return OmNotWorkedReason.None;
        }

        /// <summary>
        /// Checked in order, so a failed holdout or concentrated or clustered trades outrank heavy
        /// tuning. For example, 50 tests run with clustered trades still gives ProbablyLuck.
        /// </summary>
        public static OmHowSure HowSureOf(OmResultFacts f)
        {
            // Failing the held-out days, or concentrated or clustered trades, is luck whatever else can be said of it.
            if (f.HoldoutHeld == false || f.Concentrated || f.Clustered) return OmHowSure.ProbablyLuck;

            // Nothing held out to check it on, or heavy tuning, leaves room for luck.
            if (f.HoldoutHeld == null || f.TestsRun >= HeavyTuningTests) return OmHowSure.MaybeLuck;

            return OmHowSure.Solid;
        }

        public static string HowSureName(OmHowSure h)
        {
            switch (h)
            {
                case OmHowSure.MaybeLuck: return "Maybe luck";
                case OmHowSure.Solid: return "Solid";
                default: return "Probably luck";
            }
        }

        static string HowSureWords(OmResultFacts f, OmHowSure h)
        {
            string reasoning;
            switch (h)
            {
                case OmHowSure.Solid:
                    reasoning = "It held up on the last " + Days(f.HoldoutDays) + ", which it never saw while it was "
                        + (f.Tuned ? "tuned." : "tested.");
                    break;
                case OmHowSure.ProbablyLuck:
                    // Unlike SureWords, this also runs for failed and pending results, so a failed
                    // holdout must be checked first here.
                    if (f.HoldoutHeld == false) reasoning = "It did not make money on the last " + Days(f.HoldoutDays) + ".";
                    else if (!f.Concentrated && f.Clustered) reasoning = "Most of its trades came on two days.";
                    else reasoning = "One or two days made most of the money.";
                    break;
                default:
                    reasoning = f.HoldoutHeld == null
                        ? "There were too few days to check it on days it had not seen."
                        : "It held up on the last " + Days(f.HoldoutDays) + ", but it took many tests to find.";
                    break;
            }

            // Added at any level once TestsRun reaches HeavyTuningTests. For example, 56 tests
            // gives " 56 tests were tried.", and exactly 1 test would read "1 test was".
            string run = f.TestsRun >= HeavyTuningTests
                ? " " + Count(f.TestsRun, "test was", "tests were") + " tried."
                : "";
            return "How sure are we: " + HowSureName(h) + ". " + reasoning + run;
        }

        static string ConfidenceWords(OmResultFacts f, OmHowSure h)
        {
            switch (h)
            {
                case OmHowSure.Solid:
                    // Kept changes get their own wording. Otherwise it names the holdout days.
                    return f.Tuned && f.ChangesKept > 0
                        ? "Strong: the kept changes held up on days it had not seen"
                        : "Strong: it also made money on the last " + Days(f.HoldoutDays);
                case OmHowSure.ProbablyLuck:
                    return f.Concentrated || !f.Clustered
                        ? "Careful: one or two days made most of it"
                        : "Careful: most of its trades came on two days";
                default:
                    return "Promising: worth watching";
            }
        }

        static string MoreWords(OmResultFacts f)
        {
            string onTrades = " on " + Count(f.Trades, "trade", "trades");
            // Insert(0, ...) puts "+" in front of a non-negative net. A negative net keeps the
            // sign that OmEquityCurve.Short gives it.
            if (!f.Tuned && !f.Tuning)
                return OmEquityCurve.Short(f.Net).Insert(0, f.Net >= 0 ? "+" : "") + onTrades;

            // The gain over the start is shown only when it is positive. For example, a start of
            // -2405 and an end of 2840 gives 5245, shown as "+" then Short(5245) then " more". A
            // zero or negative gain falls back to the net alone.
            double gain = f.Net - f.StartNet;
            return gain > 0
                ? "+" + OmEquityCurve.Short(gain) + " more" + onTrades
                : OmEquityCurve.Short(f.Net).Insert(0, f.Net >= 0 ? "+" : "") + onTrades;
        }

        static string ProofWords(OmResultFacts f)
        {
            if (!f.Tuned && !f.Tuning)
                return "Tested on " + Count(f.Trades, "trade", "trades") + " over " + Days(f.Days) + ".";

            // The filter count is preferred when there is one. Otherwise the sentence counts the
            // tests run.
            string ran = f.FiltersChecked > 0
                ? "Checked " + Count(f.FiltersChecked, "filter", "filters") + " on "
                    + Count(f.StartTrades, "trade", "trades") + ". "
                : "Ran " + Count(f.TestsRun, "test", "tests") + ". ";

            if (f.Tuning) return ran + "Kept " + Count(f.ChangesKept, "change", "changes") + " so far.";

            // With no kept changes the sentence says so, and names the holdout days only when
            // there were some.
            if (f.ChangesKept == 0)
                return ran + "None of the changes it tried did better"
                    + (f.HoldoutDays > 0 ? " on the last " + Days(f.HoldoutDays) : "") + ", so none were kept.";

            string kept = f.ChangesKept == 1
                ? "Kept the 1 change"
                : "Kept the " + f.ChangesKept.ToString("N0", CultureInfo.CurrentCulture) + " changes";
            return ran + kept + (f.HoldoutDays > 0
                ? " that also held up on the last " + Days(f.HoldoutDays) + " it had never seen."
                : " that made more.");
        }

        static string ReasonWords(OmResultFacts f, OmNotWorkedReason r)
        {
            switch (r)
            {
                case OmNotWorkedReason.LostMoney:
                    // Follows the same split as ReasonOf: dollars when known, otherwise the return
                    // percent.
                    return !double.IsNaN(f.Made)
                        ? "It lost " + OmPlain.Dollars(f.Made) + " with " + f.SizeWords + " in each trade."
                        : "It lost money in the test: " + Pct(f.ReturnPercent) + ".";
                case OmNotWorkedReason.TooFewTrades:
                    return "It made only " + Count(f.Trades, "trade", "trades") + ", too few to tell.";
                case OmNotWorkedReason.NotHeld:
                    return "It made " + Pct(f.ReturnPercent) + " in the test, but it did not hold up on the last "
                        + Days(f.HoldoutDays) + ", which it had not seen.";
                default:
                    return "";
            }
        }

        static string DimWords(OmNotWorkedReason r)
        {
            switch (r)
            {
                case OmNotWorkedReason.LostMoney: return "It lost money in the test, so there is nothing worth opening yet.";
                case OmNotWorkedReason.TooFewTrades: return "It made too few trades to tell, so there is nothing worth opening yet.";
                case OmNotWorkedReason.NotHeld: return "It did not hold up on days it had not seen, so there is nothing worth opening yet.";
                default: return "";
            }
        }

        /// <summary>"We tried 56 changes.  13 helped and were kept, 43 did nothing."</summary>
        public static string ChangesSentence(int tried, int kept, int nothing)
        {
            // A run with no changes tried means the strategy was tested exactly as it was set up.
            if (tried == 0) return "We tested it as it was set up.";

            string s = "We tried " + Count(tried, "change", "changes") + ". "
                + (kept == 1 ? "1 helped and was kept" : kept == 0 ? "None helped enough to keep"
                    : kept.ToString("N0", CultureInfo.CurrentCulture) + " helped and were kept");
            // For example, (56, 13, 43) gives "We tried 56 changes. 13 helped and were kept, 43
            // did nothing." When nothing is 0, the sentence ends after the kept part.
            return nothing > 0 ? s + ", " + nothing.ToString("N0", CultureInfo.CurrentCulture) + " did nothing." : s + ".";
        }

        /// <summary>True when this change made no difference at all, so it need not have been shown.</summary>
        public static bool DidNothing(OmAutoStep step)
        {
            // A null step never counts as doing nothing. Any change under one dollar either way
            // does.
            return step != null && Math.Abs(step.NetAfter - step.NetBefore) < 1.0;
        }

        /// <summary>One of the changes the tuning tried, written out as a plain line.</summary>
        public static string StepLine(OmAutoStep step, bool money = true)
        {
            // Reads step directly, so callers must pass a step that is not null.
            string mark = step.Kept ? "✓" : "✕";
            string tried = money
                ? step.Title + ":  " + Signed(step.NetBefore) + " → " + Signed(step.NetAfter)
                : step.Title + (step.Kept ? "  (kept)" : "  (not kept)");
            return mark + "  " + tried;
        }

        /// <summary>Every change that made a difference, one line apiece, then the ones that did
        /// nothing counted once.  <paramref name="money"/> off leaves the figures out and says
        /// only whether each change was kept.</summary>
        public static List<string> StepLines(IEnumerable<OmAutoStep> steps, bool money = true)
        {
            // A null sequence is treated as empty, and the order of the changes is kept in the
            // output.
            List<OmAutoStep> all = (steps ?? Enumerable.Empty<OmAutoStep>()).ToList();
            List<string> shown = all.Where(s => !DidNothing(s)).Select(s => StepLine(s, money)).ToList();
            int nothing = all.Count(DidNothing);
            if (nothing > 0)
                shown.Add(nothing == 1 ? "1 change did nothing" : nothing.ToString("N0", CultureInfo.CurrentCulture) + " changes did nothing");
            return shown;
        }

        public static string Pct(double p)
        {
            // NaN and infinite values show as "?". Otherwise one decimal place in the current
            // culture, for example 12.345 becomes "12.3%".
            return (double.IsNaN(p) || double.IsInfinity(p)) ? "?" : p.ToString("0.0", CultureInfo.CurrentCulture) + "%";
        }

        static string Signed(double v)
        {
            return (v >= 0 ? "+" : "") + OmEquityCurve.Short(v);
        }

        static string Days(int n)
        {
            return Count(n, "day", "days");
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 reads "0 days". N0 adds the culture's group
        /// separators, for example "1,234 trades" in English cultures.
        /// </summary>
        static string Count(long n, string one, string many)
        {
            return n == 1 ? "1 " + one : n.ToString("N0", CultureInfo.CurrentCulture) + " " + many;
        }
    }
}
