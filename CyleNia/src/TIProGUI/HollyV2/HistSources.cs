/*
 * Converts historical-source and history-preset values to and from short lowercase text keys, and
 * holds a history span that can be copied. Parsing trims the text and ignores case. Null or
 * unrecognised text yields the caller's fallback, so a stored key read back with Parse or
 * ParsePreset returns the same value.
 */
using System;

namespace CyleNia.TIProGUI.HollyV2
{
    // Text form of a historical bar source, for persistence.
    public static class HistSources
    {
        /// <summary>
        /// Any value other than History, including an undefined enum value, is written as
        /// "curated".
        /// </summary>
        public static string Format(HistSource source) { return source == HistSource.History ? "history" : "curated"; }

        public static HistSource Parse(string text, HistSource fallback)
        {
            // Null becomes empty and surrounding whitespace is dropped, so " History " still
            // parses and blank text gives the fallback.
            string t = (text ?? "").Trim();
            if (string.Equals(t, "history", StringComparison.OrdinalIgnoreCase)) return HistSource.History;
            if (string.Equals(t, "curated", StringComparison.OrdinalIgnoreCase)) return HistSource.Curated;
            return fallback;
        }
    }

    // A history span: a fixed preset or a custom range.
    public sealed class HistoryRange
    {
        public HistoryPreset Preset;
        public DateTime From;
        public DateTime To;

        /// <summary>
        /// DateTime and the enum are value types, so editing the copy leaves the original
        /// unchanged.
        /// </summary>
        public HistoryRange Clone() { return new HistoryRange { Preset = Preset, From = From, To = To }; }

        // Stable keys for persistence.
        public static string PresetKey(HistoryPreset preset)
        {
            switch (preset)
            {
                case HistoryPreset.PreviousDay: return "prev";
                case HistoryPreset.Days7: return "7";
                case HistoryPreset.Days30: return "30";
                case HistoryPreset.Days60: return "60";
                case HistoryPreset.Custom: return "custom";
                // LastDay and any value not listed above share the key "last", which ParsePreset
                // reads back as LastDay.
                default: return "last";
            }
        }

        public static HistoryPreset ParsePreset(string key, HistoryPreset fallback)
        {
            switch ((key ?? "").Trim().ToLowerInvariant())
            {
                case "last": return HistoryPreset.LastDay;
                case "prev": return HistoryPreset.PreviousDay;
                case "7": return HistoryPreset.Days7;
                case "30": return HistoryPreset.Days30;
                case "60": return HistoryPreset.Days60;
                case "custom": return HistoryPreset.Custom;
                default: return fallback;
            }
        }
    }
}
