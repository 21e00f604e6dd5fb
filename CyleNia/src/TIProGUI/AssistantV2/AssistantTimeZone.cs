/*
 * Translates a time zone's Windows id into its IANA name by a lookup in a fixed table. A null zone
 * gives null, and so does any id the table lacks, including one that is already an IANA name such
 * as "Europe/London". For example, a zone whose Id is "Tokyo Standard Time" gives "Asia/Tokyo".
 */
using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// Maps Windows time zone ids to their IANA names.
    /// </summary>
    public static class AssistantTimeZone
    {
        /// <summary>The IANA name of the zone, or null when it is not one of those known.</summary>
        public static string Iana(TimeZoneInfo zone) =>
            zone != null && Names.TryGetValue(zone.Id, out var name) ? name : null;

        /// <summary>
        /// Keys match without regard to case, so "eastern standard time" still finds
        /// "America/New_York". The initializer adds entries one at a time, so a repeated key, even
        /// one differing only in case, throws when the class first initializes. "Central Europe"
        /// and "Central European" are separate keys that map to different cities.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Eastern Standard Time", "America/New_York" },
            { "Central Standard Time", "America/Chicago" },
            { "Mountain Standard Time", "America/Denver" },
            { "US Mountain Standard Time", "America/Phoenix" },
            { "Pacific Standard Time", "America/Los_Angeles" },
            { "Alaskan Standard Time", "America/Anchorage" },
            { "Hawaiian Standard Time", "Pacific/Honolulu" },
            { "Atlantic Standard Time", "America/Halifax" },
            { "Newfoundland Standard Time", "America/St_Johns" },
            { "Canada Central Standard Time", "America/Regina" },
            { "Central Standard Time (Mexico)", "America/Mexico_City" },
            { "SA Pacific Standard Time", "America/Bogota" },
            { "E. South America Standard Time", "America/Sao_Paulo" },
            { "UTC", "UTC" },
            { "GMT Standard Time", "Europe/London" },
            { "W. Europe Standard Time", "Europe/Berlin" },
            { "Central Europe Standard Time", "Europe/Budapest" },
            { "Central European Standard Time", "Europe/Warsaw" },
            { "Romance Standard Time", "Europe/Paris" },
            { "GTB Standard Time", "Europe/Bucharest" },
            { "E. Europe Standard Time", "Europe/Chisinau" },
            { "Russian Standard Time", "Europe/Moscow" },
            { "Israel Standard Time", "Asia/Jerusalem" },
            { "Arabian Standard Time", "Asia/Dubai" },
            { "India Standard Time", "Asia/Kolkata" },
            { "Singapore Standard Time", "Asia/Singapore" },
            { "China Standard Time", "Asia/Shanghai" },
            { "Tokyo Standard Time", "Asia/Tokyo" },
            { "Korea Standard Time", "Asia/Seoul" },
            { "AUS Eastern Standard Time", "Australia/Sydney" },
            { "New Zealand Standard Time", "Pacific/Auckland" },
        };
    }
}
