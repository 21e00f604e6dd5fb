using System.Collections.Generic;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>A node of the dock tree.</summary>
    public abstract class SsDockNode { }

    public sealed class SsDockTabGroup : SsDockNode
    {
        public List<SsPanelId> Panels { get; } = new List<SsPanelId>();
        /// <summary>
        /// Which of Panels is the selected tab.
        /// </summary>
        public SsPanelId Active;
    }

    public sealed class SsDockSplit : SsDockNode
    {
        public Orientation Orientation;

        /// <summary>The first child's share of a two-child split, in star units so it
        /// survives a window resize.</summary>
        public double FirstStar = 1;

        /// <summary>The second child's share, paired with FirstStar, so a preset capture
        /// keeps the ratios the user had without dividing them back out.</summary>
        public double SecondStar = 1;

        /// <summary>
        /// A split always has exactly two children.
        /// </summary>
        public SsDockNode First, Second;
    }
}
