using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    public class MiscSupport
    {
        /// <summary>
        /// Parses with invariant culture, so '.' is always the decimal mark; on failure it shows a
        /// message box and returns -1.
        /// </summary>
        public static double nfroma(string s)
        {
            double returnValue;
            if (!double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out returnValue))
            {
                MessageBox.Show("Could not parse " + s + " to double");
                return -1;
            }

            return returnValue;
        }

        public static long strtollDefault(string input, long defaultValue)
        {
            long result;

            if (!long.TryParse(input, out result))
            {
                return defaultValue;
            }

            return result;
        }

        /// <summary>
        /// Same parse rules as nfroma, but silently returns defaultValue on failure.
        /// </summary>
        public static double strtodDefault(string input, double defaultValue)
        {
            double result;

            if (!double.TryParse(input, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result))
            {
                return defaultValue;
            }

            return result;
        }


        /// <summary>
        /// Whole part is days and fraction is part of a day, both counted from 1900-01-01. Example:
        /// 2.5 gives 2 days plus 43200 seconds, which is 216000 seconds, so 1900-01-03 12:00.
        /// </summary>
        public static DateTime importFromDelphi(double delphiTime)
        {
            int epochDay = (int)delphiTime;
            // The added 0.0005 s lifts values like 43199.99999 up to 43200 before truncation.
            int secondsOfTheDay = (int)((delphiTime - epochDay) * 24*60*60 + 0.0005);
            uint epoch = (uint)(epochDay * 60 * 60 * 24);
            uint unixTime = (uint)secondsOfTheDay + epoch;
            DateTime epochStarts = new DateTime(1900, 1, 1, 0, 0, 0);
            DateTime result = epochStarts.AddSeconds(unixTime);
	        return result;
        }

        public static DateTime importFromDelphi(string rawTime)
        {
            return importFromDelphi(strtodDefault(rawTime, 0));
        }

        public static DateTime importTime(string rawTime)
        {
            // rawTime must not be null; a dot routes the text to the fractional-day parser.
            if (rawTime.Contains('.'))
            {
                return importFromDelphi((rawTime));
            }
            else
            {
                long unixTime = strtollDefault(rawTime, 0);
                if (unixTime < 76703 && unixTime > 3654) // Value may be epoch not unixtime
                {
                    return importFromDelphi(unixTime);
                }
                else
                {
                    // Zero also covers unparseable text, because strtollDefault falls back to 0;
                    // it yields default(DateTime).
                    if (unixTime == 0)
                        return new DateTime();
                    else
                        return ToCSharpTime(unixTime);
                }
            }
        }

        /// <summary>
        /// Adds the seconds to 1970-01-01; the result has DateTimeKind.Unspecified.
        /// </summary>
        public static DateTime ToCSharpTime(long unixTime)
        {
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, 0);
            return start.AddSeconds(Convert.ToDouble(unixTime));
        }

        
    }
}
