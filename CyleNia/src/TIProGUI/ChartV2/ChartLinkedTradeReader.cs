/*
 * Builds one trade-history marker from a row flagged both as a trade and as an AI trade. The row
 * must also carry an entry time and positive entry and stop prices, or it yields null. Exit and
 * re-entry values are filled only when both their time and a positive price are present, so
 * partial data leaves those fields at their defaults.
 */
using System;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Converts AI trade rows into trade-history chart markers. Times are
    /// epoch seconds.
    /// </summary>
    public static class ChartLinkedTradeReader
    {
        public static ChartLinkedTrade FromRow(RowData row)
        {
            if (row == null) return null;
            // Both flags must equal 1; a missing column reads as 0 and rejects the row.
            if (row.GetAsInt("IS_TRADE", null, 0) != 1) return null;
            if (row.GetAsInt("IS_AI_TRADE", null, 0) != 1) return null;
            DateTime? entry = row.GetAsDateTime("EntryTime");
            double entryPrice = row.GetAsDouble("EntryPrice", 0);
            double stopPrice = row.GetAsDouble("StopPrice", 0);
            if (!entry.HasValue || entryPrice <= 0 || stopPrice <= 0) return null;
            ChartLinkedTrade trade = new ChartLinkedTrade
            {
                Symbol = (CommonAlertFields.GetSymbol(row, "") ?? "").Trim().ToUpperInvariant(),
                Id = row.GetAsString("ID", ""),
                Strategy = row.GetAsString("StrategyName", ""),
                Segment = row.GetAsString("SegmentName", ""),
                ExitReason = row.GetAsString("ExitReason", ""),
                IsLong = row.GetAsBool("IsLong") ?? true,
                EntryTimeT = ServerFormats.ToTimeT(entry),
                EntryPrice = entryPrice,
                StopPrice = stopPrice,
                LastPrice = row.GetAsDouble("LastPrice", 0)
            };
            DateTime? exit = row.GetAsDateTime("ExitTime");
            double? exitPrice = row.GetAsDouble("ExitPrice", null);
            // A missing or zero exit price leaves ExitTimeT and ExitPrice unset even when an exit
            // time exists.
            if (exit.HasValue && exitPrice.HasValue && exitPrice.Value > 0)
            {
                trade.ExitTimeT = ServerFormats.ToTimeT(exit);
                trade.ExitPrice = exitPrice.Value;
            }
            double? reenterStop = row.GetAsDouble("ReenterStopPrice", null);
            // The re-entry stop is kept independently of whether a re-entry time and price exist.
            if (reenterStop.HasValue && reenterStop.Value > 0) trade.ReenterStopPrice = reenterStop.Value;
            DateTime? reenter = row.GetAsDateTime("ReenterTime");
            double? reenterPrice = row.GetAsDouble("ReenterPrice", null);
            if (reenter.HasValue && reenterPrice.HasValue && reenterPrice.Value > 0)
            {
                trade.ReenterTimeT = ServerFormats.ToTimeT(reenter);
                trade.ReenterPrice = reenterPrice.Value;
            }
            return trade;
        }
    }
}
