using System.Drawing;
using static CyleNia.TIProGUI.OddsMakerConfiguration;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// A strategy as it arrives from a link or another window, before it is
    /// turned into an <see cref="MsStrategy"/>.
    /// </summary>
    public sealed class MsCandidate
    {
        public string Name { get; set; } = "";
        public string Config { get; set; } = "";

        /// <summary>Empty where the source never coloured the strategy.</summary>
        public Color Color { get; set; } = Color.Empty;

        /// <summary>
        /// The colour the strategy's own text is drawn in, where the source
        /// carried one - empty where nothing was chosen.
        /// </summary>
        public Color TextColor { get; set; } = Color.Empty;

        /// <summary>Where the strategy came from.</summary>
        public string Source { get; set; } = "";

        /// <summary>The columns the strategy was asked to show, if any.</summary>
        public string Columns { get; set; } = "";

        public bool Disabled { get; set; }
        public int? RepeatMinutes { get; set; }

        /// <summary>
        /// The optimizer settings the source had for it, or null.
        /// </summary>
        public OddsMakerConfigMemento OddsMaker { get; set; }

        /// <summary>What a strategy is, for deciding whether it is already in the list.</summary>
        public string Identity { get { return MsStrategyConfig.Identity(Config); } }

        /// <summary>The strategy this becomes.</summary>
        public MsStrategy ToStrategy()
        {
            MsStrategy strategy = new MsStrategy(Config)
            {
                Origin = Source ?? ""
            };
            // The name is kept as a label only when it differs from the name the configuration
            // already carries, so a strategy that was never renamed gets no label.
            if (!string.IsNullOrWhiteSpace(Name) && Name != MsStrategyConfig.NameOf(Config))
            {
                strategy.Label = Name;
            }
            strategy.Color = Color;
            // Set after Color; the TextColor setter forces it fully opaque.
            strategy.TextColor = TextColor;
            strategy.Enabled = !Disabled;
            strategy.RepeatMinutes = RepeatMinutes;
            if (OddsMaker != null)
            {
                // Cloned so that the candidate and the strategy never share one set of optimizer
                // settings.
                strategy.OddsMaker = (OddsMakerConfigMemento)OddsMaker.Clone();
            }
            return strategy;
        }
    }
}
