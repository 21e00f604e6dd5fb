using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>One stock's result in a race: the symbol, the number that ranked it, and the
    /// text that went with it.</summary>
    public class RacePlace
    {
        public RacePlace(string symbol, double delta, string text)
        {
            Symbol = symbol ?? "";
            Delta = delta;
            Text = text ?? "";
        }

        public string Symbol { get; }
        public double Delta { get; }
        public string Text { get; }
    }

    /// <summary>One finished race: its number, when it finished, whether it was a replay, and
    /// the stocks that led it - at most three.</summary>
    public class RaceResult
    {
        public RaceResult(int number, DateTime finished, bool replay, IList<RacePlace> places)
        {
            Number = number;
            Finished = finished;
            Replay = replay;
            // The places are copied, so later changes to the caller's list do not reach the
            // result. Null gives no places.
            Places = new List<RacePlace>(places ?? new RacePlace[0]).AsReadOnly();
        }

        public int Number { get; }
        public DateTime Finished { get; }
        public bool Replay { get; }

        /// <summary>The stocks on the podium, the winner first.  There are at most three.</summary>
        public IReadOnlyList<RacePlace> Places { get; }
    }

    /// <summary>One stock in the standings - its wins, seconds and thirds across the day's
    /// results.</summary>
    public class RaceStanding
    {
        public RaceStanding(string symbol, int wins, int seconds, int thirds)
        {
            Symbol = symbol;
            Wins = wins;
            Seconds = seconds;
            Thirds = thirds;
        }

        public string Symbol { get; }
        public int Wins { get; }
        public int Seconds { get; }
        public int Thirds { get; }

        /// <summary>How the standings read: "3 wins, 2 seconds, 1 third", with the parts the
        /// stock has none of left out.</summary>
        public string Tally
        {
            get
            {
                List<string> parts = new List<string>();
                if (0 < Wins)
                    parts.Add(Wins + (1 == Wins ? " win" : " wins"));
                if (0 < Seconds)
                    parts.Add(Seconds + (1 == Seconds ? " second" : " seconds"));
                if (0 < Thirds)
                    parts.Add(Thirds + (1 == Thirds ? " third" : " thirds"));
                // A stock with nothing gives an empty string. Standings only lists stocks that
                // placed, so in practice at least one part is always present.
                return string.Join(", ", parts);
            }
        }
    }

    /// <summary>The day's results: every race recorded for the day, with the stocks that led
    /// each one, most recent first - and so how many races each of those stocks has won.</summary>
    public class RacePodium
    {
        /// <summary>How many places a race keeps.</summary>
        public const int Steps = 3;

        /// <summary>How many results are kept.</summary>
        public const int MostKept = 200;

        /// <summary>Marks the string <see cref="Save"/> writes, so a saved value of another
        /// shape is read as an empty podium.</summary>
        private const string Version = "1";

        private readonly List<RaceResult> _results = new List<RaceResult>();

        /// <summary>The day these results are of, by local date.</summary>
        public DateTime Day { get; private set; }

        /// <summary>The results, most recent first, at most MostKept.</summary>
        public IReadOnlyList<RaceResult> Results => _results.AsReadOnly();

        /// <summary>The most recent race, or null when the day has none.</summary>
        public RaceResult Last => _results.Count == 0 ? null : _results[0];

        /// <summary>Start the results again when <paramref name="day"/> is not the day they
        /// hold.</summary>
        public void Keep(DateTime day)
        {
            // Day holds only a date, so two times on the same local date keep the results. A new
            // instance's Day is DateTime.MinValue, so any later day clears the empty list and sets
            // Day.
            if (day.Date == Day)
                return;
            _results.Clear();
            Day = day.Date;
        }

        /// <summary>Put a finished race on the podium.  Places without a symbol or with no
        /// finite delta are dropped; the rest are ranked by delta, highest first, or lowest
        /// first when <paramref name="loserWins"/>, and the top three are kept.  A race with
        /// nothing to rank, or where every delta is zero, is not recorded.  Returns the result,
        /// or null when there is none.</summary>
        public RaceResult Record(IEnumerable<RacePlace> field, bool loserWins, DateTime finished, DateTime day, bool replay)
        {
            // This runs even when the race turns out to have nothing to record, so a race on a new
            // day clears the old day's results either way.
            Keep(day);
            IList<RacePlace> ranked = (field ?? Enumerable.Empty<RacePlace>())
                .Where(p => null != p && !string.IsNullOrEmpty(p.Symbol) && !double.IsNaN(p.Delta) && !double.IsInfinity(p.Delta))
                .ToList();
            if (0 == ranked.Count || ranked.All(p => 0 == p.Delta))
                return null;
            // The filter runs first, so a field whose only non-zero deltas are NaN or infinite
            // still counts as all zero and is not recorded.
            double sign = loserWins ? -1 : 1;
            // Multiplying by the sign turns "lowest first" into a descending sort. With deltas 2,
            // -1 and 0.5 and loserWins set, the keys are -2, 1 and -0.5, so -1 wins, then 0.5,
            // then 2.
            List<RacePlace> places = ranked
                .OrderByDescending(p => sign * p.Delta)
                .Take(Steps)
                .ToList();
            // Numbers follow on from the newest kept result. Keep has already cleared the list
            // when the day changed, so a new day starts again at race 1.
            RaceResult result = new RaceResult(null == Last ? 1 : Last.Number + 1, finished, replay, places);
            // New results go in at the front, which keeps the list most recent first. Last,
            // Standings and the results table all rely on that order.
            _results.Insert(0, result);
            // Trimming from the end drops the oldest results. A day with 201 races keeps races 2
            // to 201.
            while (_results.Count > MostKept)
                _results.RemoveAt(_results.Count - 1);
            return result;
        }

        /// <summary>How many places the kept results show <paramref name="symbol"/> taking.</summary>
        public int Finishes(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return 0;
            // This counts every place taken, not only wins.
            return _results.Sum(r => r.Places.Count(p => p.Symbol == symbol));
        }

        /// <summary>Every stock that has been on the podium, with its wins, seconds and thirds.
        /// Most wins first, then most seconds, then most thirds, then the most recent race it
        /// placed in, then by symbol.</summary>
        public IList<RaceStanding> Standings()
        {
            // Each row is indexed by place. An array of Steps length covers every place a result
            // can hold.
            Dictionary<string, int[]> tally = new Dictionary<string, int[]>();
            Dictionary<string, int> latest = new Dictionary<string, int>();
            foreach (RaceResult result in _results)
                for (int place = 0; place < result.Places.Count; place++)
                {
                    string symbol = result.Places[place].Symbol;
                    if (!tally.TryGetValue(symbol, out int[] row))
                        tally[symbol] = row = new int[Steps];
                    // The place index doubles as the column: 0 counts wins, 1 seconds and 2
                    // thirds. Places never holds more than Steps entries, so the index always fits
                    // the row.
                    row[place]++;
                    // The first sighting of a symbol is its most recent race, because the results
                    // run newest first. Later sightings must not overwrite it.
                    if (!latest.ContainsKey(symbol))
                        latest[symbol] = result.Number; // results run most recent first
                }
            return tally
                .OrderByDescending(t => t.Value[0])
                .ThenByDescending(t => t.Value[1])
                .ThenByDescending(t => t.Value[2])
                .ThenByDescending(t => latest[t.Key])
                .ThenBy(t => t.Key, StringComparer.Ordinal)
                .Select(t => new RaceStanding(t.Key, t.Value[0], t.Value[1], t.Value[2]))
                .ToList();
        }

        /// <summary>The saved form: the version and the day, then one part for each result,
        /// joined with '|'.  Inside a result the fields are joined with ','.  Symbols and texts
        /// are escaped so that neither separator in them can split a result.</summary>
        public string Save()
        {
            StringBuilder s = new StringBuilder();
            // Day is written as invariant ticks so that Load can read it back whatever the culture
            // is.
            s.Append(Version).Append('|').Append(Day.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture));
            foreach (RaceResult result in _results)
            {
                s.Append('|').Append(result.Number.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(result.Finished.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))
                    .Append(',').Append(result.Replay ? '1' : '0');
                foreach (RacePlace place in result.Places)
                    s.Append(',').Append(Uri.EscapeDataString(place.Symbol))
                        .Append(',').Append(place.Delta.ToString("R",
                            System.Globalization.CultureInfo.InvariantCulture))
                        .Append(',').Append(Uri.EscapeDataString(place.Text));
            }
            return s.ToString();
        }

        /// <summary>The other way.  An empty string, one of another version, or one that will
        /// not read gives an empty podium.</summary>
        public static RacePodium Load(string saved)
        {
            RacePodium podium = new RacePodium();
            if (string.IsNullOrEmpty(saved))
                return podium;
            try
            {
                string[] parts = saved.Split('|');
                // Any other version, or a string with no day, reads as empty instead of throwing.
                if (parts.Length < 2 || Version != parts[0])
                    return podium;
                // Only the date is kept, to match Keep, which compares on the date alone.
                podium.Day = new DateTime(long.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture)).Date;
                for (int which = 2; which < parts.Length; which++)
                {
                    // A result is its number, when it finished, whether it was a replay, and
                    // then the stocks that led it - a symbol, a delta and a text at a time.
                    string[] fields = parts[which].Split(',');
                    // Three result fields plus whole groups of three per place. A result of any
                    // other length throws away the whole podium, not just that result.
                    if (fields.Length < 3 || 0 != (fields.Length - 3) % 3)
                        return new RacePodium();
                    List<RacePlace> places = new List<RacePlace>();
                    // No more than Steps places are read, so Standings can index a row by place.
                    for (int at = 3; at + 2 < fields.Length && places.Count < Steps; at += 3)
                        places.Add(new RacePlace(Uri.UnescapeDataString(fields[at]),
                            double.Parse(fields[at + 1], System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture),
                            Uri.UnescapeDataString(fields[at + 2])));
                    // A result with no places is skipped; Record never stores one like that. The
                    // stored numbers are kept as written, so gaps can remain.
                    if (0 == places.Count)
                        continue;
                    podium._results.Add(new RaceResult(
                        int.Parse(fields[0], System.Globalization.CultureInfo.InvariantCulture),
                        new DateTime(long.Parse(fields[1], System.Globalization.CultureInfo.InvariantCulture)),
                        "1" == fields[2],
                        places));
                }
                // Trims a saved string that holds more results than MostKept, keeping the first
                // ones, which are the most recent.
                while (podium._results.Count > MostKept)
                    podium._results.RemoveAt(podium._results.Count - 1);
                return podium;
            }
            catch (FormatException)
            {
                return new RacePodium();
            }
            catch (OverflowException)
            {
                return new RacePodium();
            }
            catch (ArgumentException)
            {
                return new RacePodium();
            }
        }
    }

    /// <summary>One step of the podium: the stock and its text.  A step with no stock is
    /// hidden but keeps its place.</summary>
    public class RacePodiumStep
    {
        public RacePodiumStep(RacePlace place)
        {
            Symbol = place?.Symbol ?? "";
            Text = place?.Text ?? "";
            // Hidden rather than Collapsed, so an empty step still takes up its room and the other
            // steps stay where they are.
            Shown = null == place ? Visibility.Hidden : Visibility.Visible;
        }

        public string Symbol { get; }
        public string Text { get; }
        public Visibility Shown { get; }
    }

    /// <summary>One cell of the results table: the symbol of a place and its text for the
    /// tooltip.  An empty place reads as nothing.</summary>
    public class RaceBoardCell
    {
        public RaceBoardCell(RacePlace place)
        {
            Symbol = place?.Symbol ?? "";
            // Trim drops the trailing spaces when the text is empty, so "AAPL" plus "" reads
            // "AAPL". An empty place has a null tip.
            Tip = (null == place ? null : (place.Symbol + "  " + place.Text).Trim());
        }

        public string Symbol { get; }
        public string Tip { get; }
    }

    /// <summary>One race on the results table: its number and when it finished, whether it was a
    /// replay, and its three places.</summary>
    public class RaceBoardRow
    {
        public RaceBoardRow(RaceResult result)
        {
            Label = "#" + result.Number;
            // "h:mm" has no AM/PM marker; the full time with the marker is in Tip.
            Time = result.Finished.ToString("h:mm");
            First = new RaceBoardCell(0 < result.Places.Count ? result.Places[0] : null);
            Second = new RaceBoardCell(1 < result.Places.Count ? result.Places[1] : null);
            Third = new RaceBoardCell(2 < result.Places.Count ? result.Places[2] : null);
            Tip = "Race " + result.Number + (result.Replay ? ", a replay," : "") + " finished at " + result.Finished.ToString("h:mm:ss tt");
            ReplayShown = result.Replay ? Visibility.Visible : Visibility.Collapsed;
        }

        public string Label { get; }
        public string Time { get; }
        public string Tip { get; }
        public RaceBoardCell First { get; }
        public RaceBoardCell Second { get; }
        public RaceBoardCell Third { get; }
        public Visibility ReplayShown { get; }
    }

    /// <summary>One stock on the standings table: its position in the list, its symbol and its
    /// tally spelled out.</summary>
    public class RaceStandingRow
    {
        public RaceStandingRow(int rank, RaceStanding standing)
        {
            Rank = rank.ToString();
            Symbol = standing.Symbol;
            Tally = standing.Tally;
        }

        public string Rank { get; }
        public string Symbol { get; }
        public string Tally { get; }
    }

    /// <summary>What the podium view binds to: the latest race's podium, the strip shown when
    /// the podium is collapsed, and the results and standings tables.</summary>
    public class RacePodiumModel : INotifyPropertyChanged
    {
        public void Show(RacePodium podium)
        {
            RaceResult last = null == podium ? null : podium.Last;
            // With no race, Title, the steps and the strip keep their earlier values. They are
            // hidden through Shown, OpenShown and StripShown.
            _any = null != last;
            if (_any)
            {
                Title = "Race " + last.Number + (last.Replay ? " (replay)" : "") + " · " + last.Finished.ToString("h:mm tt");
                First = new RacePodiumStep(0 < last.Places.Count ? last.Places[0] : null);
                Second = new RacePodiumStep(1 < last.Places.Count ? last.Places[1] : null);
                Third = new RacePodiumStep(2 < last.Places.Count ? last.Places[2] : null);
                StripText = (First.Symbol + "  " + First.Text).Trim();
                StripRace = "Race " + last.Number;
            }
            int races = null == podium ? 0 : podium.Results.Count;
            BoardTitle = "Results · " + races + (1 == races ? " race" : " races");
            Recent.Clear();
            if (null != podium)
                foreach (RaceResult result in podium.Results)
                    Recent.Add(new RaceBoardRow(result));
            Standings.Clear();
            if (null != podium)
            {
                int rank = 0;
                foreach (RaceStanding standing in podium.Standings())
                    Standings.Add(new RaceStandingRow(++rank, standing));
            }
            // One notification covers everything Show changed. The private setters below raise
            // nothing on their own.
            Changed();
        }

        public ObservableCollection<RaceBoardRow> Recent { get; } = new ObservableCollection<RaceBoardRow>();
        public ObservableCollection<RaceStandingRow> Standings { get; } = new ObservableCollection<RaceStandingRow>();

        public bool Open
        {
            get => _open;
            set { if (_open != value) { _open = value; Changed(); } }
        }

        public bool BoardOpen
        {
            get => _boardOpen;
            set { if (_boardOpen != value) { _boardOpen = value; Changed(); } }
        }

        /// <summary>Off, the table shows the day's races; on, it shows the day's standings.</summary>
        public bool MostWins
        {
            get => _mostWins;
            set { if (_mostWins != value) { _mostWins = value; Changed(); } }
        }

        /// <summary>Whether the view stands on the left rather than the right; the chevrons and
        /// the rule mirror with it.</summary>
        public bool AtLeft
        {
            get => _atLeft;
            set { if (_atLeft != value) { _atLeft = value; Changed(); } }
        }

        /// <summary>Whether there is a race to show at all.</summary>
        public Visibility Shown => _any ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Whether the podium is up.</summary>
        public Visibility OpenShown => _any && _open ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>Whether the strip is up: there is a race to show and the podium is closed.</summary>
        public Visibility StripShown => !_any || _open ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>Whether the table is showing - with the standings or without them.</summary>
        public Visibility BoardShown => _boardOpen ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>Whether the table is the day's races rather than its standings.</summary>
        public Visibility RecentShown => _boardOpen && !_mostWins ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>Whether the table is the day's standings rather than the races.</summary>
        public Visibility StandingsShown => _boardOpen && _mostWins ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>The chevron that closes the podium.</summary>
        public string CollapseGlyph => _atLeft ? "\uE76B" : "\uE76C";
        /// <summary>The chevron that opens the podium.</summary>
        public string ExpandGlyph => _atLeft ? "\uE76C" : "\uE76B";
        /// <summary>The chevron that opens and folds the table.</summary>
        public string BoardGlyph => _boardOpen ? "\uE70E" : "\uE70D";

        /// <summary>The rule between the view and the chart, on the chart's side.</summary>
        public Thickness Rule => _atLeft ? new Thickness(0, 0, 1, 0) : new Thickness(1, 0, 0, 0);

        /// <summary>
        /// These setters raise no change on their own. They are set only inside Show, whose Changed
        /// call announces them.
        /// </summary>
        public RacePodiumStep First { get => _first; private set => _first = value; }
        public RacePodiumStep Second { get => _second; private set => _second = value; }
        public RacePodiumStep Third { get => _third; private set => _third = value; }
        public string Title { get => _title; private set => _title = value; }
        public string BoardTitle { get => _boardTitle; private set => _boardTitle = value; }
        public string StripText { get => _stripText; private set => _stripText = value; }
        public string StripRace { get => _stripRace; private set => _stripRace = value; }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// An empty property name tells WPF bindings that every property may have changed, which
        /// also refreshes the computed visibilities, glyphs and rule.
        /// </summary>
        private void Changed() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));

        /// <summary>
        /// The podium and the table start open. _any starts false, so nothing shows until Show
        /// finds a race.
        /// </summary>
        private bool _open = true;
        private bool _boardOpen = true;
        private bool _any;
        private bool _mostWins;
        private bool _atLeft;
        private string _title = "";
        private string _boardTitle = "";
        private string _stripText = "";
        private string _stripRace = "";
        /// <summary>
        /// The steps start as empty steps, never null, so bindings to Symbol, Text and Shown always
        /// have something to read.
        /// </summary>
        private RacePodiumStep _first = new RacePodiumStep(null);
        private RacePodiumStep _second = new RacePodiumStep(null);
        private RacePodiumStep _third = new RacePodiumStep(null);
    }
}
