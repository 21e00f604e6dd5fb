/*
 * Checks a streaming top list request end to end against the fake server. The fake's reply echoes
 * the request's window_id, and the listener must receive only that window's metadata and rows, in
 * that order. After cancelling, the test checks what was sent and cancelled.
 */
using System;
using System.Collections.Generic;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using Xunit;

namespace CyleNia.Tests.DataModel
{
    public class TopListRequestTests
    {
        /// <summary>
        /// Turns each callback into a string, so the test can compare both content and order in one
        /// assert.
        /// </summary>
        private class Recorder : TopListRequest.Listener
        {
            public readonly List<string> Events = new List<string>();
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                Events.Add("rows " + rows.Count + " " + rows[0].GetSymbol() + " " + rows[0].GetPrice());
            }
            public void OnMetaData(TopListRequest.Token token)
            {
                Events.Add("info " + token.GetMetaData().Columns[0].WireName);
            }
            public void OnDisconnect(TopListRequest.Token token) { Events.Add("disconnect"); }
        }

        [Fact]
        public void StreamingRequestDeliversItsWindowUntilCancelled()
        {
            // The first TL element belongs to the window "other" and must be ignored. Only two
            // events are expected.
            FakeServer server = new FakeServer(message =>
            {
                string window = FakeServer.Field(message, "window_id");
                return "<API><TL WINDOW=\"other\" TYPE=\"data\"><R SYMBOL=\"X\"/></TL>" +
                    "<TL WINDOW=\"" + window + "\" TYPE=\"info\"><COLUMNS><c_Price CODE=\"Price\"/></COLUMNS></TL>" +
                    "<TL WINDOW=\"" + window + "\" TYPE=\"data\"><R SYMBOL=\"SPY\" c_Price=\"412.5\"/></TL></API>";
            });
            TopListRequest request = new TopListRequest { SingleSymbol = "SPY", Streaming = true, OutsideMarketHours = true };
            request.AddExtraColumn("Price");
            Recorder recorder = new Recorder();

            TopListRequest.Token token = request.Send(server, recorder, "client");
            // The second Cancel adds nothing: exactly one top_list_stop is sent and only one token
            // is cancelled.
            token.Cancel();
            token.Cancel();

            Assert.Equal(new[] { "info c_Price", "rows 1 SPY 412.5" }, recorder.Events);
            // OutsideMarketHours becomes omh=1. The extra column goes out as c_Price=[Price], with
            // the brackets URL-encoded as %5B and %5D.
            Assert.Equal("form=1&SingleSymbol=SPY&omh=1", FakeServer.Field(server.Sent[0], "long_form"));
            Assert.Equal("c_Price=%5BPrice%5D", FakeServer.Field(server.Sent[0], "extra_columns"));
            Assert.Equal("top_list_stop", FakeServer.Field(server.Sent[1], "command"));
            Assert.Equal(2, server.Sent.Count);
            Assert.Single(server.Cancelled);
            Assert.Equal("client", token.GetClientInfo());
        }
    }
}
