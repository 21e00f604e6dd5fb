using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// What AlertSearch.Read understood in a sentence: the picked alerts, the families, direction,
    /// bar size and name words that chose them, and the words left over for the filters.
    /// </summary>
    public sealed class AlertSearchResult
    {
        public List<AlertPick> Picks { get; } = new List<AlertPick>();
        public List<string> Families { get; } = new List<string>();
        public List<string> NameWords { get; } = new List<string>();
        public AlertDirection? Direction { get; set; }
        public int? Minutes { get; set; }

        /// <summary>The sentence with the understood words taken out.</summary>
        public string Leftover { get; set; } = "";

        /// <summary>Whether any alert was picked.</summary>
        public bool Understood { get { return Picks.Count > 0; } }

        /// <summary>
        /// What chose the picks, in a few words: the families, then the direction and bar size,
        /// e.g. "Candlesticks · bullish · 5 min". Empty when nothing but names chose them.
        /// </summary>
        public string Heading()
        {
            var parts = new List<string>(Families);
            if (Direction.HasValue) parts.Add(Direction.Value.ToString().ToLowerInvariant());
            if (Minutes.HasValue) parts.Add(Minutes.Value + " min");
            return string.Join(" · ", parts);
        }

        /// <summary>Up to max picks as phrases: the short name or name, with the quality note.</summary>
        public IEnumerable<string> Phrases(int max)
        {
            return Picks.Take(max).Select(p =>
                (string.IsNullOrEmpty(p.ShortName) ? p.Name : p.ShortName)
                + (string.IsNullOrEmpty(p.QualityNote) ? "" : " (" + p.QualityNote + ")"));
        }

        /// <summary>A window name from the picks: the heading, or the only pick's name, or the first pick's "and more".</summary>
        public string SuggestedName()
        {
            string heading = Heading();
            if (heading.Length > 0) return heading;
            if (Picks.Count == 0) return "";
            return Picks.Count == 1 ? Picks[0].Name : Picks[0].Name + " and more";
        }
    }
}
