/*
 * Adapts a ServerChartDataSource to the IFocusBars interfaces used by the Holly views: each call
 * becomes a BarsRequest, and the caller gets the bars back, or an empty list when the request
 * failed. FocusBarRules then trims such bar lists by each bar's calendar date in a given time
 * zone, keeping one session or a span before an entry, or picking the entry day's close and the
 * next session's open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.HollyV2
{
    /// Candle bars from the server, for the Holly views.
    public sealed class ServerFocusBars : IFocusBars, IDisposable, IFocusBarsBefore
    {
        readonly ServerChartDataSource _source;

        public ServerFocusBars(IConnectionMaster connection, System.Windows.Forms.Control owner)
        {
            _source = new ServerChartDataSource(connection, owner);
        }

        /// Daily bars (minutes 0) or fifteen-minute bars, regular hours only.
        public void Request(string symbol, bool daily, int rows,
            Action<IReadOnlyList<ChartBar>> done)
        {
            // Minutes 0 asks for daily bars; the false leaves extended hours out.
            RequestCandles(symbol, daily ? 0 : 15, false, rows, done);
        }

        /// Bars of any width, at least five rows; an empty list when the request fails.
        public void RequestCandles(string symbol, int minutes, bool extended,
            int rows, Action<IReadOnlyList<ChartBar>> done)
        {
            // Row counts below five are raised to five, so asking for 1 row fetches 5.
            _source.RequestBars(new BarsRequest { Symbol = symbol, Minutes = minutes,
                RowCount = Math.Max(5, rows), Extended = extended }, result =>
            {
                var ok = result != null && !result.Failed;
                done(ok ? result.Bars : new List<ChartBar>());
            });
        }

        /// A page of candles that closed before beforeTimeT, for scrolling back.
        public void RequestCandlesBefore(string symbol, int minutes, bool extended,
            int rows, long beforeTimeT, Action<IReadOnlyList<ChartBar>> done)
        {
            _source.RequestBars(new BarsRequest { Symbol = symbol, Minutes = minutes,
                RowCount = Math.Max(5, rows), Extended = extended,
                BeforeTimeT = beforeTimeT }, result =>
            {
                var ok = result != null && !result.Failed;
                done(ok ? result.Bars : new List<ChartBar>());
            });
        }

        public void Dispose() { _source.Dispose(); }
    }
    public static class FocusBarRules
    {
        public static List<ChartBar> SessionOf(IReadOnlyList<ChartBar> bars, DateTime dayEt, TimeZoneInfo zone)
        {
            var session = bars.Where(b =>
                TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(b.TimeT), zone).Date == dayEt.Date).ToList();
            // If fewer than two bars fall on the day, the whole input is returned as a new list
            // instead.
            return session.Count >= 2 ? session : bars.ToList();
        }

        public static List<ChartBar> SinceEntry(IReadOnlyList<ChartBar> bars,
            DateTime entryEt, TimeZoneInfo zone, int leadDays = 5)
        {
            // With the default leadDays of 5, an entry on day D keeps bars dated D minus 5 and
            // later; if fewer than two are kept, all bars are returned.
            var from = entryEt.Date.AddDays(-leadDays);
            var kept = bars.Where(b =>
                TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(b.TimeT), zone).Date >= from).ToList();
            return kept.Count >= 2 ? kept : bars.ToList();
        }
        public static void DayOne(IReadOnlyList<ChartBar> daily, DateTime entryEt,
            TimeZoneInfo zone, out double? day1Close, out double? nextOpen)
        {
            day1Close = null;
            nextOpen = null;
            ChartBar? first = null, second = null;
            // Bars are walked oldest first, so first ends as the last bar dated on the entry day
            // and second as the earliest bar after it; a close or open of zero or less leaves that
            // result null.
            foreach (var d in daily.OrderBy(x => x.TimeT))
            {
                var day = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(d.TimeT), zone).Date;
                if (day == entryEt.Date) first = d;
                else if (day > entryEt.Date && second == null) second = d;
            }
            if (first.HasValue && first.Value.Close > 0) day1Close = first.Value.Close;
            if (second.HasValue && second.Value.Open > 0) nextOpen = second.Value.Open;
        }
    }
}
