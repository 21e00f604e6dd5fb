/*
 * Checks the rules behind the HollyV2 chart and signal list, each called as a static helper on
 * data built inline. The rules covered are extending the candles with a live price, hiding candles
 * after an early close, resolving a custom history range and keying historical signals. Times are
 * plain DateTime values with no time zone.
 */
using System;
using System.Collections.Generic;
using CyleNia.TIProGUI.HollyV2;
using Xunit;

namespace CyleNia.Tests.SingleStock
{
    public class HollyChartTests
    {
        private static HollyCandle Candle(DateTime time, double price)
        {
            return new HollyCandle { Time = time, Open = price, High = price, Low = price, Close = price };
        }

        [Fact]
        public void LivePricePastTheLastCandleOpensOneOnTheSizeGrid()
        {
            // Tuesday 3 March 2026, five minute candles: the last one is 10:00-10:05, now is 10:07.
            var candles = new List<HollyCandle> { Candle(new DateTime(2026, 3, 3, 10, 0, 0), 50) };
            // 10:07 is past the 10:00 candle's five minute span. A candle is added at 10:05, the
            // grid point at or before now, and opened at the live price 51.
            bool changed = FocusChartRules.ApplyLivePrice(candles, 51, new DateTime(2026, 3, 3, 10, 7, 0), "5");
            Assert.True(changed);
            Assert.Equal(2, candles.Count);
            Assert.Equal(new DateTime(2026, 3, 3, 10, 5, 0), candles[1].Time);
            Assert.Equal(51, candles[1].Open);
        }

        [Fact]
        public void OnAHalfDayCandlesAfterOneAreHiddenPostMarket()
        {
            // Friday 27 November 2026, the day after Thanksgiving, closes at 13:00.
            var candles = new List<HollyCandle>
            {
                Candle(new DateTime(2026, 11, 27, 12, 55, 0), 10),
                Candle(new DateTime(2026, 11, 27, 13, 5, 0), 11),
            };
            // With these flags, the 13:05 candle after the 13:00 close is hidden and the 12:55 one
            // is kept.
            List<HollyCandle> shown = FocusChartRules.Visible(candles, "5", true, false);
            Assert.Single(shown);
            Assert.Equal(12, shown[0].Time.Hour);
        }

        [Fact]
        public void ACustomRangeEndingTodayBeforeTheCloseEndsOnTheLastFinishedDay()
        {
            // Wednesday 4 March 2026 at 10:00, the close at 16:00: today is still rolling up.
            var range = new HistoryRange { Preset = HistoryPreset.Custom, From = new DateTime(2026, 3, 2), To = new DateTime(2026, 3, 4) };
            DateTime from, to;
            HistoryRanges.Resolve(range, new DateTime(2026, 3, 4, 10, 0, 0), new DateTime(2026, 3, 4, 16, 0, 0),
                day => day.DayOfWeek == DayOfWeek.Saturday || day.DayOfWeek == DayOfWeek.Sunday, out from, out to);
            Assert.Equal(new DateTime(2026, 3, 3), to);
        }

        [Fact]
        public void HistoricalRecordsWithoutAnEntryTimeKeepApartByTheirSignalTime()
        {
            Func<long, Dictionary<string, string>> row = timeT => new Dictionary<string, string>
            {
                { "symbol", "ABC" }, { "entry_price", "10" }, { "is_long", "1" }, { "timet", timeT.ToString() },
            };
            var now = new DateTime(2026, 3, 4);
            // The rows carry no entry time, so only timet tells them apart. Its two values are
            // 86,400 seconds apart and must give different Ids.
            HistoricalSignal first = HollyAdapters.ToHistorical(row(1772548200), t => t, null, now);
            HistoricalSignal second = HollyAdapters.ToHistorical(row(1772634600), t => t, null, now);
            Assert.NotEqual(first.Id, second.Id);
        }
    }
}
