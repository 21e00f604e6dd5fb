/*
 * Checks that ServerFormats turns server time_t values into times in its CurrentTimeZone and back,
 * and that it reads and writes numbers the same way whatever the thread culture. Each test changes
 * one process-wide setting and restores it in finally.
 */
using System;
using CyleNia.MiscSupport;
using Xunit;

namespace CyleNia.Tests.Support
{
    public class ServerFormatsTests
    {
        [Fact]
        public void TimeTRoundTripsThroughTheUsersZone()
        {
            TimeZoneInfo saved = ServerFormats.CurrentTimeZone;
            try
            {
                // A fixed -5 hour zone with no daylight rule makes the result predictable: 14:30
                // UTC becomes 09:30 local.
                ServerFormats.CurrentTimeZone = TimeZoneInfo.CreateCustomTimeZone("Test-5", TimeSpan.FromHours(-5), "Test-5", "Test-5");
                // 2024-01-31 14:30:00 UTC.
                DateTime? local = ServerFormats.FromTimeT(1706711400);

                Assert.Equal(new DateTime(2024, 1, 31, 9, 30, 0), local);
                Assert.Equal(1706711400, ServerFormats.ToTimeT(local.Value));
                Assert.Equal(local, ServerFormats.DecodeServerTime("1706711400"));
                // 0 is the server's "no time".
                Assert.Null(ServerFormats.FromTimeT(0));
                // The conversion works the other way too: a null time is written as 0.
                Assert.Equal(0, ServerFormats.ToTimeT((DateTime?)null));
            }
            finally
            {
                ServerFormats.CurrentTimeZone = saved;
            }
        }

        [Fact]
        public void NumbersUseTheInvariantFormatWhateverTheCulture()
        {
            System.Globalization.CultureInfo saved = System.Threading.Thread.CurrentThread.CurrentCulture;
            try
            {
                // German culture uses a comma as the decimal separator, so culture-bound parsing
                // would misread "1234.5".
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
                double value;
                Assert.True(ServerFormats.TryParse(ServerFormats.ToString(1234.5), out value));
                Assert.Equal(1234.5, value);
                // The m suffix multiplies: 1.5 × 1,000,000 = 1,500,000.
                Assert.True(ServerFormats.TryParseWithAbbreviations("1.5m", out value));
                Assert.Equal(1500000, value);
                // A suffix with no number in front of it is refused.
                Assert.False(ServerFormats.TryParseWithAbbreviations("M", out value));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = saved;
            }
        }
    }
}
