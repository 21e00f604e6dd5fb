/*
 * Holds one price bar as plain public fields and converts between Unix seconds and UTC DateTime
 * values.
 */
using System;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// One price bar: its time in seconds since 1970 (UTC), open, high, low, close and volume.
    /// </summary>
    public struct ChartBar
    {
        public long TimeT;
        public double Open;
        public double High;
        public double Low;
        public double Close;
        public double Volume;

        public ChartBar(long timeT, double open, double high, double low, double close, double volume)
        {
            TimeT = timeT;
            Open = open;
            High = high;
            Low = low;
            Close = close;
            Volume = volume;
        }

        /// <summary>
        /// A bar whose close equals its open counts as up.
        /// </summary>
        public bool IsUp { get { return Close >= Open; } }

        public static DateTime ToUtc(double timeT)
        {
            // Takes seconds as a double, so fractions pass through; 90 gives 00:01:30 on the epoch
            // day.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(timeT);
        }

        public static double ToTimeT(DateTime utc)
        {
            // ToUniversalTime treats an Unspecified or Local value as local time and shifts it to
            // UTC before subtracting.
            return (utc.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
