/*
 * Checks the two meanings of the third argument of RowData's typed getters: a number is a default,
 * and a string is a cache key.
 */
using CyleNia.MiscSupport;
using Xunit;

namespace CyleNia.Tests.DataServer
{
    public class RowDataTests
    {
        [Fact]
        public void ADefaultPassedToGetAsDoubleIsADefaultNotACacheKey()
        {
            RowData row = new RowData();
            row.Data["c_Price"] = "12.5";
            Assert.Equal(12.5, row.GetAsDouble("c_Price", 0));
            // c_FCP and c_TV are absent, so their defaults come back.
            Assert.Equal(7.0, row.GetAsDouble("c_FCP", 7));
            Assert.Equal(3, row.GetAsInt("c_TV", 3));
            // Nothing was cached under the defaults.
            Assert.Single(row.Data);
        }

        [Fact]
        public void ACacheKeyHoldingAFailedParseReadsAsTheDefault()
        {
            RowData row = new RowData();
            row.Data["c_Price"] = "n/a";
            // "n/a" does not parse, so GetAsDouble with a string key returns null. Reading that
            // key afterwards with GetAsString gives the supplied default "***".
            Assert.Null(row.GetAsDouble("c_Price", "price"));
            Assert.Equal("***", row.GetAsString("price", "***"));
        }
    }
}
