using System.Linq;
using System.Text.RegularExpressions;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// One of the things a filter knows how to do: a name, a word, an icon, and the
    /// patterns for the filter names that mean it.
    /// </summary>
    public sealed class FilterGoal
    {
        public string Key { get; set; }
        public string Title { get; set; }
        public string Blurb { get; set; }
        public ChannelIcon Icon { get; set; }

        /// <summary>Patterns matched against a filter's name, as
        /// <c>FilterGuide.NameOf</c> gives it.</summary>
        public Regex[] Matches { get; set; }

        /// <summary>
        /// Matches against the name FilterGuide derives from description and units, not the raw
        /// description. With no patterns set, this is always false.
        /// </summary>
        public bool Has(string description, string units)
        {
            return Matches != null && Matches.Any(r => r.IsMatch(FilterGuide.NameOf(description, units)));
        }
    }
}
