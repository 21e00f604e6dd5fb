using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// A sample stock the filter previews draw: its symbol, its name, and its daily bars, given as
    /// the text of a price table, one day a line, newest first, the fields split by tabs:
    /// date ("Jul 31, 2012"), open, high, low, close, volume ("1,397,000") and adjusted close.
    /// </summary>
    public class Instrument
    {
        private readonly List<Bar> _bars = new List<Bar>();

        public Instrument(string symbol, string description, string dailyBars)
        {
            Symbol = symbol;
            Description = description;
            foreach (string line in (dailyBars ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Bar bar = ParseLine(line);
                if (null != bar)
                    _bars.Add(bar);
            }
            // The table runs newest first; the charts want the oldest first, today last.
            _bars.Sort((a, b) => a.Date.CompareTo(b.Date));
        }

        public string Symbol { get; private set; }

        public string Description { get; private set; }

        /// <summary>The days, oldest first.</summary>
        public IList<Bar> Bars { get { return _bars; } }

        /// <summary>One line of the table, or null when it is not a whole day.</summary>
        private static Bar ParseLine(string line)
        {
            string[] fields = line.Split('\t');
            if (fields.Length < 5)
                return null;
            DateTime date;
            double open, high, low, close;
            if (!DateTime.TryParseExact(fields[0].Trim(), "MMM d, yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
                || !double.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out open)
                || !double.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out high)
                || !double.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out low)
                || !double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out close))
                return null;
            int volume = 0;
            if (fields.Length > 5)
                int.TryParse(fields[5].Trim(), NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out volume);
            return new Bar(date, high, low, open, close, volume);
        }
    }
}
