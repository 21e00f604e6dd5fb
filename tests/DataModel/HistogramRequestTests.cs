/*
 * Checks that a histogram request sends a symbol count request carrying its config, and reads only
 * its own filter from the reply.
 */
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.DataModel
{
    public class HistogramRequestTests
    {
        [Fact]
        public void ReadsOnlyTheAskedFilterAndDefaultsNotMoreToLess()
        {
            // The reply also lists an RV filter with a total of 9. TotalCount must be 120, which
            // shows that only Price, the asked filter, is read.
            FakeServer server = new FakeServer(message =>
                "<API><FILTERS>" +
                "<F CODE=\"RV\" TOTAL=\"9\"><R VALUE=\"1\" LESS=\"9\" NOT_MORE=\"9\"/></F>" +
                "<F CODE=\"Price\" TOTAL=\"120\"><R VALUE=\"5\" LESS=\"10\" NOT_MORE=\"12\"/><R VALUE=\"50\" LESS=\"100\"/></F>" +
                "</FILTERS></API>");
            HistogramRequestFixed request = new HistogramRequestFixed("form=1&MinRV=1", "Price", server);
            HistogramRequest answered = null;
            request.ResponseFromServer += r => answered = r;

            // The fake answers inside this call, so ResponseFromServer has fired before the
            // asserts run.
            request.SendRequest();

            Assert.Same(request, answered);
            Assert.Equal("symbol_count_request", FakeServer.Field(server.Sent[0], "command"));
            Assert.Equal("form=1&MinRV=1", FakeServer.Field(server.Sent[0], "long_form"));
            Assert.Equal(120, request.TotalCount);
            Assert.Equal(2, request.Result.Count);
            // The first Price row gives NOT_MORE 12. The second row has no NOT_MORE, so its count
            // falls back to LESS, which is 100.
            Assert.Equal(12, request.Result[0].cumulativeMoreCount);
            Assert.Equal(50.0, request.Result[1].value);
            Assert.Equal(100, request.Result[1].cumulativeMoreCount);
        }
    }
}
