using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public static class OmCoach
    {
        #region BLOCK 1: Reading trades in plain words

        /// <summary>
        /// Reads a finished run's trades in plain words: what was made after costs, whether any of it
        /// stands at a second look, and the two or three changes to make next with what each one is
        /// measured to do.
        /// </summary>
        public static OmCoachResult Analyze ( IReadOnlyList<OmTrade> trades , OmSizing sizing , OmSetup setup ,
            DateTime marketOpen , int sessionMinutes = OmSetup.RegularSessionMinutes , OmCoachThresholds thresholds = null )
        {
            // With no thresholds passed, the defaults apply, and the result keeps them so its text
            // can be read against the same limits.
            OmCoachThresholds th = thresholds ?? new OmCoachThresholds ( ) ;
            OmCoachResult result = new OmCoachResult ( ) { Thresholds = th } ;

            // Empty or missing input gives back an empty result, with no grade work and no fixes.
            if ( trades == null || trades.Count == 0 || sizing == null )
                return result ;

            // A session shorter than two minutes cannot be split into entry windows, so the
            // 390-minute default is used instead.
            if ( sessionMinutes < 2 )
                sessionMinutes = OmSetup.RegularSessionMinutes ;

            // Shares are set on every trade before anything is summed, because net, flipped and
            // ThinEdge all read t.Shares. This also changes the trades the caller passed in.
            foreach ( OmTrade t in trades )
                t.Shares = sizing.SharesFor ( t.EntryPrice ) ;

            double roundTrip = sizing.RoundTripCommission ;
            double slippage = sizing.SlippagePerShare ;

            Func < OmTrade , double > net = t => t.Net ( roundTrip , slippage ) ;

            //Turning the trade around keeps the shares, but not the spread: you cross it on the way in and
            //on the way out either way, so it is paid again.
            Func < OmTrade , double > flipped = t => -t.Gross - roundTrip - slippage * t.Shares ;

            List < DateTime > sessions =
                trades.Select ( t => t.EntryDay ).Distinct ( ).OrderBy ( d => d ).ToList ( ) ;

            //The last sessions are set aside to be looked at again: a change found only on the data it
            //was made on proves nothing.
            int holdout = (int) Math.Ceiling ( sessions.Count * th.HoldoutShare ) ;
            // Both parts need at least MinDaysPerPart sessions. For example, 10 sessions with a
            // 0.2 share gives 2 held out, and with a minimum of 3 per part nothing is held out.
            if ( holdout < th.MinDaysPerPart || sessions.Count - holdout < th.MinDaysPerPart )
                holdout = 0 ;

            DateTime? firstHeldOut = holdout > 0 ? (DateTime?) sessions [ sessions.Count - holdout ] : null ;

            // Splitting is by entry day, so all of one day's trades land on the same side of the
            // split.
            List < OmTrade > found = firstHeldOut.HasValue
                ? trades.Where ( t => t.EntryDay < firstHeldOut.Value ).ToList ( ) : trades.ToList ( ) ;
            List < OmTrade > heldOut = firstHeldOut.HasValue
                ? trades.Where ( t => t.EntryDay >= firstHeldOut.Value ).ToList ( ) : new List < OmTrade > ( ) ;

            //SCAN block: the first pass - totals, then the grade.
            result.Trades = trades.Count ;
            result.Days = sessions.Count ;
            result.HoldoutDays = holdout ;
            result.Net = trades.Sum ( net ) ;
            result.Pf = ProfitFactor ( trades , net ) ;
            // The negated comparison also catches a NaN profit factor, so a run with nothing won
            // or lost grades Bad.
            result.Grade = !( result.Pf >= th.MarginalPf ) ? OmCoachGrade.Bad
                : result.Pf < th.GoodPf ? OmCoachGrade.Marginal : OmCoachGrade.Good ;

            // An infinite profit factor means wins with no losers at all; it is already at least
            // GoodPf, and this line makes that explicit.
            if ( double.IsPositiveInfinity ( result.Pf ) )
                result.Grade = OmCoachGrade.Good ;

            result.ReturnPercent = sizing.StartingEquity > 0
                ? result.Net / sizing.StartingEquity * 100.0 : double.NaN ;
            // A NaN return, which happens when there is no starting equity, compares false here,
            // so such a run is never worth trading.
            bool worthTrading = result.ReturnPercent >= th.ShipReturnPercent ;

            if ( heldOut.Count > 0 )
                result.HoldoutHeld = heldOut.Sum ( net ) > 0 && ProfitFactor ( heldOut , net ) >= th.MarginalPf ;

            bool isLong = setup != null ? setup.Long : trades [ 0 ].IsLong ;
            result.Headline = ( isLong ? "Buying" : "Shorting" ) + ( result.Net >= 0 ? " made " : " lost " )
                + Money ( Math.Abs ( result.Net ) ) + " after costs on " + result.Trades.ToString ( "N0" , CultureInfo.CurrentCulture )
                + ( result.Trades == 1 ? " trade" : " trades" ) + " (profit factor " + Pf ( result.Pf ) + ")." ;

            // With too few trades, the only fix offered is to test more. Good is capped at
            // Marginal, and the method returns before any other fix is measured.
            if ( trades.Count < th.MinTrades )
            {
                result.TooFewTrades = true ;
                if ( result.Grade == OmCoachGrade.Good )
                    result.Grade = OmCoachGrade.Marginal ;
                result.Word = result.Grade == OmCoachGrade.Bad ? "BAD" : "TOO FEW" ;
                if ( worthTrading )
                    result.NotReadyBecause = "only " + trades.Count + ( trades.Count == 1 ? " trade" : " trades" )
                        + ": test more before trading it" ;
                result.Fixes.Add ( new OmCoachFix
                {
                    Kind = OmCoachFixKind.TooFewTrades , NetBefore = result.Net , PfBefore = result.Pf ,
                    TradesAfter = trades.Count , Title = "Test more trades before changing anything" ,
                    Why = "Only " + trades.Count + ( trades.Count == 1 ? " trade" : " trades" )
                        + " came back. Any change found in so few would be luck. Test more days or a wider entry window."
                } ) ;
                return result ;
            }

            List < OmCoachFix > entryFixes = new List < OmCoachFix > ( ) ;
            List < OmCoachFix > exitFixes = new List < OmCoachFix > ( ) ;
            List < OmCoachFix > problems = new List < OmCoachFix > ( ) ;

            //Buying or shorting: if the other side made more than this one, try it before anything else.
            OmCoachFix flip = Flip ( trades , heldOut , holdout , net , flipped , setup , isLong , result , th ) ;
            if ( flip != null )
                ( flip.NeedsRun ? exitFixes : entryFixes ).Add ( flip ) ;

            //When in the session trades were taken: set aside an hour or two that lost where most won.
            OmCoachFix window = Window ( trades , found , heldOut , holdout , net , setup , marketOpen ,
                sessionMinutes , result , th ) ;
            if ( window != null )
                entryFixes.Add ( window ) ;

            //A stop is an exit change: the same entries, measured with it.
            OmCoachFix stop = Stop ( trades , net , setup , result , th ) ;
            if ( stop != null )
                exitFixes.Add ( stop ) ;

            //PROBLEMS block: things that change whether the result is trusted at all.
            OmCoachFix thin = ThinEdge ( trades , roundTrip , slippage , result , th ) ;
            if ( thin != null )
                problems.Add ( thin ) ;

            OmCoachFix one = Concentrated ( trades , net , result , th ) ;
            if ( one != null )
                problems.Add ( one ) ;

            OmCoachFix two = Clustered ( trades , net , result , th ) ;
            if ( two != null )
                problems.Add ( two ) ;

            //ORDER block: biggest measurable improvement first, then by kind.
            result.Fixes.AddRange ( entryFixes.OrderByDescending ( f => f.NetAfter - f.NetBefore ) ) ;
            result.Fixes.AddRange ( exitFixes ) ;
            result.Fixes.AddRange ( problems ) ;

            // A result carried by two days, whether in money or in trades, can never grade Good on
            // its own.
            if ( one != null || two != null )
            {
                if ( result.Grade == OmCoachGrade.Good )
                    result.Grade = OmCoachGrade.Marginal ;
            }

            //Not ready when nothing is wrong with the method but something is wrong with the trust:
            //one day out of proportion, the spread taking the edge, or a result that
            //fell over on the last sessions.
            if ( worthTrading )
            {
                if ( one != null )
                    result.NotReadyBecause = "most of it was made on two days: it may not happen again" ;
                else if ( two != null )
                    result.NotReadyBecause = "most of its trades came on two days: it may not happen again" ;
                else if ( thin != null )
                    result.NotReadyBecause = "the edge is thin: costs and the spread could eat it" ;
                else if ( !result.HoldoutHeld.HasValue )
                    result.NotReadyBecause = "too few days to check it on days it was not found on" ;
                else if ( !result.HoldoutHeld.Value )
                    result.NotReadyBecause = "it did not make money on the last " + holdout
                        + " days" ;
                // ReadyToShip depends on NotReadyBecause still being empty at this point; the
                // too-few-trades path returned earlier, so nothing else has set it.
                result.ReadyToShip = result.NotReadyBecause.Length == 0 && result.Grade != OmCoachGrade.Bad ;
            }

            // A run that is ready always grades Good, even when it was capped at Marginal above.
            if ( result.ReadyToShip )
                result.Grade = OmCoachGrade.Good ;

            result.Word = result.ReadyToShip ? "READY" : result.Grade == OmCoachGrade.Bad ? "BAD"
                : result.Grade == OmCoachGrade.Marginal ? "NEEDS WORK" : "GOOD" ;
            return result ;
        }

        /// <summary>
        /// True when the setup carries no stop, no target, and no advanced exit: then taking each trade
        /// the other way is an exact mirror of it. Any exit-shaping setting breaks the mirror.
        /// </summary>
        public static bool Mirrors ( OmSetup setup )
        {
            // This has to stay in step with the mirrors test inside Flip.
            return setup != null && !setup.UseStop && !setup.UseTarget && setup.Advanced == OmAdvancedExit.None ;
        }

        /// <summary>
        /// Net P/L after costs of the trades taken the other way. NaN when there are no trades. For a run
        /// that is not a mirror, this number means nothing: the Gross in the trades does not carry the stop
        /// or target that would have changed it.
        /// </summary>
        public static double MirrorNet ( IReadOnlyList < OmTrade > trades , OmSizing sizing )
        {
            if ( trades == null || trades.Count == 0 || sizing == null )
                return double.NaN ;
            double sum = 0 ;
            foreach ( OmTrade t in trades )
            {
                t.Shares = sizing.SharesFor ( t.EntryPrice ) ;
                // Each trade pays the commission and the slippage again on the other side, the
                // same as the flipped function in Analyze.
                sum += -t.Gross - sizing.RoundTripCommission - sizing.SlippagePerShare * t.Shares ;
            }
            return sum ;
        }

        #endregion //BLOCK 1: Reading trades in plain words

        #region BLOCK 2: The fixes

        /// <summary>Buying when shorting made more money, or the other way around.</summary>
        private static OmCoachFix Flip ( IReadOnlyList < OmTrade > trades , List < OmTrade > heldOut ,
            int holdout , Func < OmTrade , double > net , Func < OmTrade , double > flipped ,
            OmSetup setup , bool isLong , OmCoachResult result , OmCoachThresholds th )
        {
            if ( setup == null )
                return null ;

            //Losing on most days is not the same as a bad set of two days.
            List < double > days = trades.GroupBy ( t => t.EntryDay ).Select ( g => g.Sum ( net ) ).ToList ( ) ;
            double losingDayShare = days.Count == 0 ? 0
                : (double) days.Count ( v => v < 0 ) / days.Count ;
            // Despite the name, this is the sum over every losing day, and it serves as the
            // denominator for the share below.
            double lossFromWorstTwoDays = days.Where ( v => v < 0 ).Sum ( ) ;
            double topTwoLoss = days.Where ( v => v < 0 ).OrderBy ( v => v ).Take ( 2 ).Sum ( ) ;
            // With no losing days the share is 1, and with two days or fewer the check below
            // ignores it.
            double topTwoShareOfLoss = lossFromWorstTwoDays < 0 ? topTwoLoss / lossFromWorstTwoDays : 1 ;

            bool otherSideRealistic = losingDayShare >= th.FlipLosingDayShare
                && ( days.Count <= 2 || topTwoShareOfLoss <= th.FlipMaxTopTwoDaysShare ) ;

            string otherSide = isLong ? "Short" : "Buy" ;
            OmSetup flippedSetup = setup.Clone ( ) ;
            flippedSetup.Long = !isLong ;

            string why = result.Net >= 0
                ? ( isLong ? "Buying" : "Shorting" ) + " made money, but the other side may make more"
                : otherSideRealistic
                    ? ( isLong ? "Buying" : "Shorting" ) + " lost on " + Percent ( losingDayShare )
                        + " of its days, not just on a few bad ones"
                    : ( isLong ? "Buying" : "Shorting" ) + " lost, but much of it on two days ("
                        + Percent ( topTwoShareOfLoss ) + " of the loss): treat the other side with care" ;

            OmCoachFix fix = new OmCoachFix
            {
                Kind = OmCoachFixKind.FlipSide , Setup = flippedSetup ,
                NetBefore = result.Net , PfBefore = result.Pf , TradesAfter = trades.Count
            } ;

            //A stop, a target or a trailing stop means the other side does not mirror this one, so a
            //synthesized result would mislead: say it is worth a run, in plain words.
            bool mirrors = !setup.UseStop && !setup.UseTarget && setup.Advanced == OmAdvancedExit.None ;
            // A flip that is not a mirror is only suggested when the current grade is not Good,
            // because its effect cannot be measured here.
            if ( !mirrors )
            {
                if ( result.Grade == OmCoachGrade.Good )
                    return null ;
                fix.Title = otherSide + " it instead" ;
                fix.Why = why + ". With a stop, a target or a trailing stop the other side does not "
                    + "mirror this one, so it takes a test run to know." ;
                return fix ;
            }

            double onTheOtherSide = trades.Sum ( flipped ) ;
            double pfOnTheOtherSide = ProfitFactor ( trades , flipped ) ;
            // The other side has to beat this side and also make money outright.
            if ( onTheOtherSide <= result.Net || onTheOtherSide <= 0 )
                return null ;

            fix.Title = otherSide + " it instead" ;
            fix.NetAfter = onTheOtherSide ;
            fix.PfAfter = pfOnTheOtherSide ;
            fix.Why = why + ". The same entries and exits the other way would have made "
                + Money ( onTheOtherSide ) + " after the same costs. "
                + "Shorting may not be possible on every name: a test cannot know what can be borrowed." ;

            if ( holdout > 0 )
            {
                double heldOutSide = heldOut.Sum ( flipped ) ;
                // HeldUp asks that the other side both made money on the held-out days and did
                // better there than this side did.
                fix.HeldUp = heldOutSide > 0 && heldOutSide > heldOut.Sum ( net ) ;
                fix.HoldoutText = fix.HeldUp == true
                    ? "Held up on the last " + holdout + " days too (" + Money ( heldOutSide , true ) + ")."
                    : "Did not hold up on the last " + holdout + " days (" + Money ( heldOutSide , true )
                        + "): the loss may not last." ;
            }
            else
                fix.HoldoutText = "Not checked on separate days: the run has too few days." ;

            return fix ;
        }

        /// <summary>
        /// Trading only part of the session: the stretch of time that made the most money while still
        /// keeping enough of the trades.
        /// </summary>
        private static OmCoachFix Window ( IReadOnlyList < OmTrade > trades , List < OmTrade > found ,
            List < OmTrade > heldOut , int holdout , Func < OmTrade , double > net , OmSetup setup ,
            DateTime marketOpen , int sessionMinutes , OmCoachResult result , OmCoachThresholds th )
        {
            if ( setup == null || found.Count < th.MinTrades )
                return null ;

            // Buckets are at least 5 minutes wide, and the last one may be partial; for example,
            // 390 minutes at 30 gives 13 buckets.
            int size = Math.Max ( 5 , th.WindowBucketMinutes ) ;
            int buckets = ( sessionMinutes + size - 1 ) / size ;
            Func < OmTrade , int > bucketOf = t =>
            {
                double afterOpen = ( t.EntryTime.TimeOfDay - marketOpen.TimeOfDay ).TotalMinutes ;
                // Entries before the open or after the session end are clamped into the first or
                // last bucket.
                return Math.Max ( 0 , Math.Min ( buckets - 1 , (int) Math.Floor ( afterOpen / size ) ) ) ;
            } ;

            double [ ] moneyBucket = new double [ buckets ] ;
            int [ ] countBucket = new int [ buckets ] ;
            foreach ( OmTrade t in found )
            {
                int b = bucketOf ( t ) ;
                moneyBucket [ b ] += net ( t ) ;
                countBucket [ b ]++ ;
            }
            // A window can only be narrowed when trades fall in at least two buckets.
            if ( Enumerable.Range ( 0 , buckets ).Count ( b => countBucket [ b ] > 0 ) < 2 )
                return null ;

            int first = Array.FindIndex ( countBucket , c => c > 0 ) ;
            int last = Array.FindLastIndex ( countBucket , c => c > 0 ) ;
            double wholeWindow = found.Sum ( net ) ;
            // The window is chosen on the found trades only, so the held-out days stay a fair
            // check.
            int mustKeep = (int) Math.Ceiling ( found.Count * th.WindowMinKeep ) ;

            double bestMoney = double.NegativeInfinity ;
            int bestFrom = -1 , bestTo = -1 ;
            for ( int from = first ; from <= last ; from++ )
            {
                double money = 0 ;
                int count = 0 ;
                for ( int to = from ; to <= last ; to++ )
                {
                    money += moneyBucket [ to ] ;
                    count += countBucket [ to ] ;
                    // The full span of trades is skipped, because choosing it would change
                    // nothing.
                    if ( from == first && to == last )
                        continue ;
                    if ( count < mustKeep || money <= bestMoney )
                        continue ;
                    bestMoney = money ;
                    bestFrom = from ;
                    bestTo = to ;
                }
            }

            // The gain has to be at least $1 and at least WindowMinGainShare of the size of the
            // whole-window result.
            if ( bestFrom < 0 || bestMoney - wholeWindow
                < Math.Max ( 1 , Math.Abs ( wholeWindow ) * th.WindowMinGainShare ) )
                return null ;

            Func < OmTrade , bool > inside = t => { int b = bucketOf ( t ) ; return b >= bestFrom && b <= bestTo ; } ;

            bool? holdsUp = null ;
            string holdText = "Not checked on separate days: the run has too few days." ;
            if ( holdout > 0 )
            {
                double heldOutBefore = heldOut.Sum ( net ) ;
                double heldOutAfter = heldOut.Where ( inside ).Sum ( net ) ;
                holdsUp = heldOutAfter > heldOutBefore ;
                // A window that does worse on the held-out days is dropped, not offered with a
                // warning.
                if ( holdsUp == false )
                    return null ;
                holdText = "Found on the first " + ( result.Days - holdout ) + " days and still better on the last "
                    + holdout + " (" + Money ( heldOutAfter , true ) + " against " + Money ( heldOutBefore , true )
                    + ")." ;
            }

            List < OmTrade > keptTrades = trades.Where ( inside ).ToList ( ) ;

            OmSetup windowed = setup.Clone ( ) ;
            // EntryStartMinutes counts forward from the open and EntryEndMinutes counts back from
            // the close. Max only ever narrows, so an existing limit is never widened.
            windowed.EntryStartMinutes = Math.Max ( setup.EntryStartMinutes , bestFrom * size ) ;
            windowed.EntryEndMinutes = Math.Max ( setup.EntryEndMinutes ,
                sessionMinutes - Math.Min ( sessionMinutes , ( bestTo + 1 ) * size ) ) ;
            // Gives up when the two limits meet or cross, which can happen when the setup already
            // had a narrower limit.
            if ( windowed.EntryStartMinutes >= sessionMinutes - windowed.EntryEndMinutes )
                return null ;

            string from2 = Clock ( marketOpen.AddMinutes ( windowed.EntryStartMinutes ) ) ;
            string to2 = Clock ( marketOpen.AddMinutes ( sessionMinutes - windowed.EntryEndMinutes ) ) ;
            double keptNet = keptTrades.Sum ( net ) ;

            return new OmCoachFix
            {
                Kind = OmCoachFixKind.NarrowWindow , Setup = windowed ,
                NetBefore = result.Net , PfBefore = result.Pf ,
                NetAfter = keptNet , PfAfter = ProfitFactor ( keptTrades , net ) ,
                TradesAfter = keptTrades.Count ,
                Title = "Only take entries from " + from2 + " to " + to2 ,
                Why = "The trades entered outside " + from2 + "–" + to2 + " made " + Money ( result.Net - keptNet , true )
                    + " together. Keeping " + Percent ( (double) keptTrades.Count / trades.Count ) + " of the trades.",
                HeldUp = holdsUp ,
                HoldoutText = holdText
            } ;
        }

        /// <summary>
        /// Losers far larger than winners: a stop keeps a bad trade from becoming one. The distance is
        /// each stock's Smart Stop filter, so the fix is testable: the same setup with a stop added.
        /// </summary>
        private static OmCoachFix Stop ( IReadOnlyList < OmTrade > trades , Func < OmTrade , double > net ,
            OmSetup setup , OmCoachResult result , OmCoachThresholds th )
        {
            if ( setup == null || setup.UseStop )
                return null ;

            List < double > wins = trades.Select ( net ).Where ( v => v > 0 ).ToList ( ) ;
            List < double > losses = trades.Select ( net ).Where ( v => v < 0 ).ToList ( ) ;
            if ( wins.Count == 0 || losses.Count == 0 )
                return null ;

            double averageWin = wins.Average ( ) ;
            double averageLoss = -losses.Average ( ) ;
            // A stop is suggested only when the average loss is at least StopLossToWinRatio times
            // the average win.
            if ( averageLoss < averageWin * th.StopLossToWinRatio )
                return null ;

            OmSetup withStop = setup.Clone ( ) ;
            withStop.UseStop = true ;
            withStop.StopMode = OmLevelMode.Filter ;
            withStop.StopFilter = "SmartStopD" ;

            return new OmCoachFix
            {
                Kind = OmCoachFixKind.AddStop , Setup = withStop ,
                NetBefore = result.Net , PfBefore = result.Pf , TradesAfter = trades.Count ,
                Title = "Add a Smart Stop" ,
                Why = "The average loser (" + Money ( averageLoss ) + ") is "
                    + ( averageLoss / averageWin ).ToString ( "0.0" , CultureInfo.CurrentCulture )
                    + " times the average winner (" + Money ( averageWin ) + "): a few big losses do the damage. "
                    + "A stop at each stock's Smart Stop distance cuts them; it takes a test run to see what it costs in winners."
            } ;
        }

        /// <summary>
        /// The average trade's move is barely above the cost of trading: little is left once costs are
        /// paid. The fix is more room for the move, which no setting here provides.
        /// </summary>
        private static OmCoachFix ThinEdge ( IReadOnlyList < OmTrade > trades , double roundTrip , double slippage ,
            OmCoachResult result , OmCoachThresholds th )
        {
            double totalShares = trades.Sum ( t => (double) t.Shares ) ;
            if ( totalShares <= 0 )
                return null ;

            //The average trade's move, in dollars a share, versus what the trade costs a share.
            double averageMove = trades.Sum ( t => t.MovePerShare * t.Shares ) / totalShares ;
            // Slippage is floored at MinSpread, and the commission is spread across all the
            // shares; for example, $2 over 200 shares adds 1¢ a share.
            double costPerShare = Math.Max ( th.MinSpread , slippage )
                + roundTrip * trades.Count / totalShares ;
            // Only a positive move below ThinEdgeMultiple times the cost is flagged. A losing
            // average move is left to the other findings.
            if ( averageMove <= 0 || averageMove >= costPerShare * th.ThinEdgeMultiple )
                return null ;

            return new OmCoachFix
            {
                Kind = OmCoachFixKind.ThinEdge ,
                NetBefore = result.Net , PfBefore = result.Pf , TradesAfter = trades.Count ,
                Title = "The edge is about the size of the spread" ,
                Why = "The average trade moved " + Cents ( averageMove ) + " a share in its favor before costs, "
                    + "and costs are about " + Cents ( costPerShare ) + " a share. "
                    + "A real spread or a slow fill takes most of it. Longer holds or bigger movers give "
                    + "more room."
            } ;
        }

        /// <summary>Most of the money on two days: the result is not a strategy yet.</summary>
        private static OmCoachFix Concentrated ( IReadOnlyList < OmTrade > trades , Func < OmTrade , double > net ,
            OmCoachResult result , OmCoachThresholds th )
        {
            if ( result.Net <= 0 )
                return null ;

            List < double > byDay = trades.GroupBy ( t => t.EntryDay ).Select ( g => g.Sum ( net ) )
                .OrderByDescending ( v => v ).ToList ( ) ;
            // With fewer than three days, "two days made most of it" says nothing.
            if ( byDay.Count < 3 )
                return null ;

            double topTwo = byDay.Take ( 2 ).Sum ( ) ;
            // A share above 1 is possible when the other days lost money in total.
            if ( topTwo / result.Net <= th.ConcentratedTopTwoShare )
                return null ;

            return new OmCoachFix
            {
                Kind = OmCoachFixKind.Concentrated , NetBefore = result.Net , PfBefore = result.Pf ,
                TradesAfter = trades.Count ,
                Title = "Two days made most of it" ,
                Why = "The two best days made " + Money ( topTwo ) + " of the " + Money ( result.Net )
                    + ". Without them the result is " + Money ( result.Net - topTwo , true )
                    + ". Test more days before trusting it."
            } ;
        }

        /// <summary>
        /// Every trade came on the same couple of days even though the test ran many: the result rests
        /// on a few market days, not a spread across the period. Its own finding next to
        /// <see cref="Concentrated"/>, which reads the same shape as money instead of as trades.
        /// </summary>
        private static OmCoachFix Clustered ( IReadOnlyList < OmTrade > trades , Func < OmTrade , double > net ,
            OmCoachResult result , OmCoachThresholds th )
        {
            OmDaySpread spread = OmDaySpread.Read ( trades , net ) ;
            if ( !spread.Lopsided ( th.ClusteredTopTwoTradeShare ) )
                return null ;

            return new OmCoachFix
            {
                Kind = OmCoachFixKind.Clustered ,
                NetBefore = result.Net , PfBefore = result.Pf , TradesAfter = trades.Count ,
                Title = "Most of the trades came on two days" ,
                Why = OmDaySpread.Words ( spread.BusiestTrades , spread.Trades , spread.BusiestDays )
            } ;
        }

        #endregion //BLOCK 2: The fixes

        #region BLOCK 3: Numbers

        /// <summary>Gross profit over gross loss. NaN when nothing won or lost.</summary>
        public static double ProfitFactor ( IEnumerable < OmTrade > trades , Func < OmTrade , double > result )
        {
            double won = 0 , lost = 0 ;
            foreach ( OmTrade t in trades )
            {
                double v = result ( t ) ;
                if ( v > 0 ) won += v ;
                else if ( v < 0 ) lost -= v ;
            }
            if ( lost > 0 )
                return won / lost ;
            // Wins with no losses give +∞, and nothing won or lost gives NaN; Pf shows these as
            // "∞" and "n/a".
            return won > 0 ? double.PositiveInfinity : double.NaN ;
        }

        /// <summary>A profit factor for a sentence: 1.42, "n/a", or "∞".</summary>
        public static string Pf ( double pf )
        {
            if ( double.IsNaN ( pf ) )
                return "n/a" ;
            if ( double.IsPositiveInfinity ( pf ) )
                return "∞" ;
            return pf.ToString ( "0.00" , CultureInfo.CurrentCulture ) ;
        }

        private static string Money ( double v , bool sign = false )
        {
            string body = "$" + Math.Abs ( v ).ToString ( "N0" , CultureInfo.CurrentCulture ) ;
            // The sign sits in front of the dollar sign, as in -$1,200; a plus appears only when
            // asked for and only above zero.
            return ( v < 0 ? "-" : sign && v > 0 ? "+" : "" ) + body ;
        }

        private static string Percent ( double share )
        {
            return ( share * 100 ).ToString ( "0" , CultureInfo.CurrentCulture ) + "%" ;
        }

        private static string Cents ( double dollars )
        {
            return ( dollars * 100 ).ToString ( "0.#" , CultureInfo.CurrentCulture ) + "¢" ;
        }

        private static string Clock ( DateTime t )
        {
            return t.ToString ( "h:mm tt" , CultureInfo.CurrentCulture ) ;
        }

        #endregion //BLOCK 3: Numbers
    }
}
