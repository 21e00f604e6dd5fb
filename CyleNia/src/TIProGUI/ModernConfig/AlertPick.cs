using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>An alert the sentence reader picked, with the quality the words asked for (null: none).</summary>
    public sealed class AlertPick
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string Family { get; set; }
        public AlertDirection Direction { get; set; }

        /// <summary>The alert's quality threshold as the words gave it, or null.</summary>
        public string Quality { get; set; }

        /// <summary>What the quality means, in words ("52 days"), or empty.</summary>
        public string QualityNote { get; set; }

        /// <summary>A shorter name for the pick when the words named one, or null.</summary>
        public string ShortName { get; set; }
    }
}
