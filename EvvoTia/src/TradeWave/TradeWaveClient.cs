/*
 * Builds a get_signal request for the trade_wave command from a request model and sends it through
 * the connection master's send manager. The reply's bytes go to the static Parse, which returns a
 * response model or null. The pre-market and post-market minute counts are fixed when the client
 * is built. A request sends them only when its PreMarket or PostMarket flag is set, and sends 0
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.ZenbeLio.TradeWaveClient.Models;

namespace EvvoTia
{
    /// <summary>
    /// Asks the data server for the TradeWave signal of one symbol. The Money Machine creates one
    /// client per request and turns the single callback into a task.
    /// </summary>
    public class TradeWaveClient
    {
        private readonly IConnectionMaster _connectionMaster;
        /// <summary>
        /// The minutes sent for a request with PreMarket set, for example 30 gives
        /// "pre_market_minutes" "30"; without the flag "0" goes out.
        /// </summary>
        private readonly int _preMarketMinutes;
        private readonly int _postMarketMinutes;

        public TradeWaveClient(IConnectionMaster connectionMaster, int preMarketMinutes, int postMarketMinutes)
        {
            _connectionMaster = connectionMaster;
            _preMarketMinutes = preMarketMinutes;
            _postMarketMinutes = postMarketMinutes;
        }

        /// <summary>
        /// Sends the request and calls onResponse exactly once: with the parsed signal, or with
        /// null when the server sent no usable reply.
        /// </summary>
        public void GetSignal(TradeWaveRequestModel request, Action<TradeWaveResponseModel> onResponse)
        {
            // The entries alternate name and value. Numbers use the invariant culture, so 1.5 goes
            // out as "1.5" under any user locale. Booleans go out as "1" or "0", and the timeframe
            // as its enum name.
            List<object> args = new List<object>
            {
                "command", "trade_wave",
                "subcommand", "get_signal",
                "symbol", request.Symbol,
                "timeframe", request.Timeframe.ToString(),
                "direction", request.Direction == TradeWaveDirection.Short ? "short" : "long",
                "cloud_number", request.CloudNumber.ToString(CultureInfo.InvariantCulture),
                "entry_close_above_bottom", request.EntryCloseAboveBottom ? "1" : "0",
                "entry_close_above_top", request.EntryCloseAboveTop ? "1" : "0",
                "exit_close_below_bottom", request.ExitCloseBelowBottom ? "1" : "0",
                "exit_close_below_top", request.ExitCloseBelowTop ? "1" : "0",
                "pre_market_minutes", (request.PreMarket ? _preMarketMinutes : 0).ToString(CultureInfo.InvariantCulture),
                "post_market_minutes", (request.PostMarket ? _postMarketMinutes : 0).ToString(CultureInfo.InvariantCulture)
            };
            // The optional filters are added only when set, so a filter that is off sends no key
            // at all rather than an empty value.
            if (request.DifferenceAboveTop.HasValue)
                args.AddRange(new object[] { "difference_above_top", request.DifferenceAboveTop.Value.ToString(CultureInfo.InvariantCulture) });
            if (request.DifferenceBetweenBands.HasValue)
                args.AddRange(new object[] { "difference_between_bands", request.DifferenceBetweenBands.Value.ToString(CultureInfo.InvariantCulture) });

            // The client id is ignored, and every reply goes through Parse to onResponse, so an
            // empty or unreadable reply reaches the caller as null.
            _connectionMaster.SendManager.SendMessage(TalkWithServer.CreateMessage(args.ToArray()),
                (body, clientId) => onResponse(Parse(body, request.Symbol)));
        }

        /// <summary>
        /// Reads a reply of the form
        /// &lt;API&gt;&lt;TRADE_WAVE SYMBOL CAN_ENTER CAN_EXIT FAST SLOW&gt;&lt;SYMBOL&gt;X&lt;/SYMBOL&gt;...&lt;/TRADE_WAVE&gt;&lt;/API&gt;.
        /// </summary>
        public static TradeWaveResponseModel Parse(byte[] body, string symbol)
        {
            if (body == null)
                return null;
            XmlDocument document = XmlHelper.Get(body);
            // Looks for TRADE_WAVE under the document's first node; if the body is not XML, or
            // either node is missing, the result is null.
            XmlNode signal = document == null ? null : document.Node(0).Node("TRADE_WAVE");
            if (signal == null)
                return null;
            // A reply without a SYMBOL attribute takes the requested symbol; a missing CAN_ENTER
            // or CAN_EXIT reads as false.
            TradeWaveResponseModel response = new TradeWaveResponseModel
            {
                Symbol = signal.Property("SYMBOL", symbol),
                CanEnter = signal.Property("CAN_ENTER", false),
                CanExit = signal.Property("CAN_EXIT", false),
                FastValue = signal.PropertyDouble("FAST"),
                SlowValue = signal.PropertyDouble("SLOW")
            };
            // Only SYMBOL child elements with non-empty text are collected, in reply order and
            // duplicates included; other children are ignored.
            foreach (XmlNode child in signal.Enum())
                if (child.Name == "SYMBOL" && child.InnerText != "")
                    response.results.Symbols.Add(child.InnerText);
            return response;
        }
    }
}
