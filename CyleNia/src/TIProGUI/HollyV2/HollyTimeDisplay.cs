using System;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The Holly windows put their times in the user's zone: the website sends
    /// Eastern, and the conversion is one local call here. Also the zone's label, for
    /// what the window shows next to the time.</summary>
public static class HollyTimeDisplay
    {
        /// <summary>Eastern to the user's zone. Replaceable; the default is
        /// HollyLinkRows.EasternToUserZone.</summary>
        public static Func<DateTime, DateTime> ToUser = HollyLinkRows.EasternToUserZone;

        /// <summary>What the user's zone is called. Replaceable; the default is the label
        /// of the program's current zone.</summary>
        public static Func<string> ZoneLabel = DefaultLabel;

        /// <summary>Eastern to the user's zone; as it is when no conversion is set.</summary>
        public static DateTime User(DateTime eastern) => ToUser?.Invoke(eastern) ?? eastern;

        /// <summary>What the user's zone is called; "ET" when no label is set.</summary>
        public static string Label
        {
            get
            {
                var label = ZoneLabel;
                // A null label function gives "ET", the zone the server times are in.
                return label != null ? label() : "ET";
            }
        }

        /// <summary>The label of a zone: "ET", "CT", "MT" and "PT" for the US zones,
        /// "UTC" for UTC or any fixed zone at offset zero, "local" for any other.</summary>
        public static string LabelOf(TimeZoneInfo zone)
        {
            if (zone == null) return "local";
            switch (zone.Id)
            {
                case "Eastern Standard Time": return "ET";
                case "Central Standard Time": return "CT";
                case "Mountain Standard Time": return "MT";
                case "Pacific Standard Time": return "PT";
                case "UTC": return "UTC";
            }
            // Zones with no name listed above, at offset zero and without daylight saving, are
            // labeled UTC; an offset-zero zone with summer time is "local".
            return zone.BaseUtcOffset == TimeSpan.Zero && !zone.SupportsDaylightSavingTime
                ? "UTC" : "local";
        }

        private static string DefaultLabel() => LabelOf(ServerFormats.CurrentTimeZone);
    }
}
