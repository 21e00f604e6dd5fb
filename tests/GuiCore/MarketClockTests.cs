using System;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.GuiCore
{
    /// <summary>
    /// The market clock on New York time, with the wall clock set by the test.
    /// </summary>
    public class MarketClockTests : IDisposable
    {
        private static void SetUtcNow(int year, int month, int day, int hour, int minute)
        {
            DateTime now = new DateTime(year, month, day, hour, minute, 0, DateTimeKind.Utc);
            GuiEnvironment.UtcNow = () => now;
        }

        public void Dispose()
        {
            GuiEnvironment.UtcNow = () => DateTime.UtcNow;
        }

        [Fact]
        public void AWeekdayOpensAtHalfPastNineNewYorkTime()
        {
            // Monday 14 December 2026; New York is UTC-5 in winter.
            SetUtcNow(2026, 12, 14, 13, 0);
            Assert.True(GuiEnvironment.IsMarketOpenToday());
            Assert.False(GuiEnvironment.IsMarketOpenNow());
            Assert.True(GuiEnvironment.IsPreMarketWithTimeCheck(GuiEnvironment.GetNowInMarketTimeZone()));

            SetUtcNow(2026, 12, 14, 14, 30);
            Assert.True(GuiEnvironment.IsMarketOpenNow());
            Assert.Equal(new DateTime(2026, 12, 14, 16, 0, 0), GuiEnvironment.GetMarketCloseInMarketTimeZone());
            Assert.Equal(-390, GuiEnvironment.MinutesPostMarket());

            // Summer time: 9:30 in New York is 13:30 UTC.
            SetUtcNow(2026, 7, 15, 13, 30);
            Assert.True(GuiEnvironment.IsMarketOpenNow());
        }

        [Fact]
        public void TheWeekendIsClosed()
        {
            SetUtcNow(2026, 12, 12, 15, 0);
            Assert.False(GuiEnvironment.IsMarketOpenToday());
            Assert.False(GuiEnvironment.IsMarketOpenNow());
            Assert.True(GuiEnvironment.IsMarketClosed(DateTime.SpecifyKind(new DateTime(2026, 12, 13), DateTimeKind.Unspecified)));
            Assert.Equal(new DateTime(2026, 12, 14), GuiEnvironment.AddBusinessDays(new DateTime(2026, 12, 11), 1));
        }

        [Fact]
        public void HolidaysCloseAndSomeDaysCloseEarly()
        {
            // Thanksgiving 2026 is Thursday 26 November; the Friday after closes at 13:00.
            SetUtcNow(2026, 11, 26, 16, 0);
            Assert.False(GuiEnvironment.IsMarketOpenNow());
            Assert.True(GuiEnvironment.IsMarketClosed(new DateTime(2026, 4, 3)));        // Good Friday
            Assert.True(GuiEnvironment.IsMarketClosed(new DateTime(2027, 7, 5)));        // 4 July on a Sunday
            Assert.True(GuiEnvironment.IsMarketClosed(new DateTime(2027, 12, 24)));      // Christmas on a Saturday
            Assert.False(GuiEnvironment.IsMarketClosed(new DateTime(2027, 12, 31)));     // New Year on a Saturday is not kept

            SetUtcNow(2026, 11, 27, 18, 30);
            Assert.False(GuiEnvironment.IsMarketOpenNow());
            Assert.Equal(new DateTime(2026, 11, 27, 13, 0, 0), GuiEnvironment.GetMarketCloseInMarketTimeZone());
            Assert.Equal(new DateTime(2026, 11, 27), GuiEnvironment.AddBusinessDays(new DateTime(2026, 11, 25), 1));
        }
    }
}
