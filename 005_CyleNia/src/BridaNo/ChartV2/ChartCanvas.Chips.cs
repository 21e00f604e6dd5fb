using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartCanvas
    {
        /// <summary>
        /// The chip call in the AI signal drawing's own words: the chip rides on the band (the
        /// anchor's price line) at anchorX, walks as its role says, sits above the band when it
        /// rides, keeps clear of the line up to rightEdge, starts no further left than trailX,
        /// and keeps off the badge.
        /// </summary>
        private Rect DrawAiChip(DrawingContext dc, Color color, string label, string value, Brush valueInk,
            double left, double top, string tip, bool kept, double band, double anchorX, ChipRole walk, bool ride,
            double rightEdge, double trailX, Rect? badge = null)
        {
            return DrawAiChip(dc, color, label, value, valueInk, left, top, tip, kept, anchorY: band, anchorX: anchorX,
                role: walk, above: ride, lineEndX: rightEdge, marginLeft: trailX, signalBox: badge);
        }
    }
}
