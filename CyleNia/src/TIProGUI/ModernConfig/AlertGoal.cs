using System;
using System.Linq;

namespace CyleNia.TIProGUI.ModernConfig {
    /// <summary>
    /// Groups catalog alerts into "what are you looking for?" buckets. One goal
    /// covers every catalog alert whose family is among its families.
    /// </summary>
    public sealed class AlertGoal {
        public string       Key      { get; set; }
        public string       Title    { get; set; }
        public string       Blurb    { get; set; }
        public ChannelIcon  Icon     { get; set; }
        /// <summary>
        /// Empty by default, so a goal with no families covers no alert.
        /// </summary>
        public string[]     Families { get; set; } = Array.Empty<string>();

        /// <summary>
        /// A null tags value belongs to no goal.
        /// </summary>
        public bool Has(AlertTags tags) =>
            tags != null && Families.Contains(tags.Family);
    }
}
