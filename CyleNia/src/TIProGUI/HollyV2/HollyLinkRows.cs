/*
 * For writes a signal's fields into RowData under fixed column names, so a reader gets the same
 * keys whether the signal is a today or a historical one. Only a today signal adds a segment name
 * and the re-entry fields. Every time goes through the toUserZone function, which by default is
 * EasternToUserZone.
 */
using System;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>What the window offers in the Link column: a signal as a row, its symbol
    /// plus its trade fields.
    /// The server gives Eastern times; the row carries them in the user's zone, or as
    /// they are when the conversion fails.</summary>
public static class HollyLinkRows
    {
        /// <summary>
        /// The market zone is fetched on the first conversion and kept. If fetching fails, it stays
        /// null and is asked for again on the next call.
        /// </summary>
        static TimeZoneInfo _eastern;

        public static DateTime EasternToUserZone(DateTime eastern)
        {
            try
            {
                if (_eastern == null)
                    _eastern = GuiEnvironment.GetMarketTimeZone();
                // The kind is cleared first because ConvertTime throws when a Utc or Local kind
                // does not match the source zone.
                return TimeZoneInfo.ConvertTime(
                    DateTime.SpecifyKind(eastern, DateTimeKind.Unspecified),
                    _eastern, ServerFormats.CurrentTimeZone);
            }
            catch (Exception) { return eastern; }
        }

        /// <param name="toUserZone">Converts the signal's Eastern times; by default to
        /// the user's zone.</param>
        public static RowData For(string symbol, object signal,
            Func<DateTime, DateTime> toUserZone = null)
        {
            // A caller may pass another conversion; null falls back to EasternToUserZone.
            Func<DateTime, DateTime> toZone = toUserZone ?? EasternToUserZone;
            var row = new RowData();
            row.Data["Symbol"] = symbol;
            // A null signal, or one of neither type, gives a row holding only Symbol.
            var t = signal as TodaySignal;
            var h = signal as HistoricalSignal;
            if (t != null)
            {
                row.Data["IS_TRADE"] = 1;
                row.Data["IS_AI_TRADE"] = 1;
                row.Data["ID"] = t.Id;
                row.Data["IsLong"] = t.IsLong;
                row.Data["EntryTime"] = toZone(t.EntryTime);
                row.Data["EntryPrice"] = t.Entry;
                row.Data["StopPrice"] = t.Stop;
                row.Data["StrategyName"] = t.StrategyName ?? "";
                row.Data["SegmentName"] = t.SegmentName ?? "";
                // Optional values are written only when present, so an absent key means the value
                // is absent. For example, an open trade has no ExitTime key.
                if (t.Last.HasValue)
                    row.Data["LastPrice"] = t.Last.Value;
                if (t.ExitTime.HasValue)
                    row.Data["ExitTime"] = toZone(t.ExitTime.Value);
                if (t.ExitPrice.HasValue)
                    row.Data["ExitPrice"] = t.ExitPrice.Value;
                if (!string.IsNullOrEmpty(t.ExitReason))
                    row.Data["ExitReason"] = t.ExitReason;
                // The re-entry keys are spelled "Reenter…", unlike the signal's Reentry
                // properties, and a reader must use these spellings.
                if (t.ReentryTime.HasValue)
                    row.Data["ReenterTime"] = toZone(t.ReentryTime.Value);
                if (t.ReentryPrice.HasValue)
                    row.Data["ReenterPrice"] = t.ReentryPrice.Value;
                if (t.ReentryStop.HasValue)
                    row.Data["ReenterStopPrice"] = t.ReentryStop.Value;
            }
            else if (h != null)
            {
                row.Data["IS_TRADE"] = 1;
                row.Data["IS_AI_TRADE"] = 1;
                row.Data["ID"] = h.Id;
                row.Data["IsLong"] = h.IsLong;
                row.Data["EntryTime"] = toZone(h.EntryTime);
                row.Data["EntryPrice"] = h.Entry;
                // A historical signal's StopLevel fills the same StopPrice key as a today signal's
                // Stop.
                row.Data["StopPrice"] = h.StopLevel;
                // A historical row gets no SegmentName and no re-entry keys.
                row.Data["StrategyName"] = h.StrategyName ?? "";
                if (h.Last.HasValue)
                    row.Data["LastPrice"] = h.Last.Value;
                if (h.ExitTime.HasValue)
                    row.Data["ExitTime"] = toZone(h.ExitTime.Value);
                if (h.ExitPrice.HasValue)
                    row.Data["ExitPrice"] = h.ExitPrice.Value;
                if (!string.IsNullOrEmpty(h.ExitReason))
                    row.Data["ExitReason"] = h.ExitReason;
            }
            return row;
        }
    }
}
