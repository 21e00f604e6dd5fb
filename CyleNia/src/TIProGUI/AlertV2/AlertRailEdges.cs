using System;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Where the column rail is docked, and how that is saved.
    /// </summary>
    public static class AlertRailEdges
    {
        public static bool IsRow(AlertRailEdge edge)
        {
            return edge == AlertRailEdge.Top || edge == AlertRailEdge.Bottom;
        }

        /// <summary>
        /// Where a point on a view falls, as the rail of that edge would have it.
        ///
        /// Null means the point is in none of them - it is in the middle of the
        /// view, more than about a third of its size away from every side, or
        /// outside the view altogether.
        /// </summary>
        /// <remarks>
        /// On a tie, as in a corner, Right wins, then Left, then Top.
        /// </remarks>
        public static AlertRailEdge? EdgeAt(double width, double height, double x, double y)
        {
            // Points on the border are still inside; zero or negative sizes give null.
            if (width <= 0 || height <= 0 || x < 0 || y < 0 || x > width || y > height) return null;

            // Each distance is a fraction of the view's size; x = 30 in a 100 wide view gives left
            // 0.3 and right 0.7.
            double left   = x / width, right  = 1 - left;
            double top    = y / height, bottom = 1 - top;

            double nearest = Math.Min(Math.Min(left, right), Math.Min(top, bottom));

            // Beyond roughly a third from every side the point is in the middle and belongs to no
            // edge.
            if (nearest > 0.33333333433333334) return null;

            // The checks run in this order, so a corner tie goes to Right, then Left, then Top.
            if (nearest == right)  return AlertRailEdge.Right;
            if (nearest == left)   return AlertRailEdge.Left;
            if (nearest == top)    return AlertRailEdge.Top;

            return AlertRailEdge.Bottom;
        }

        /// <summary>
        /// Where the rail was left; Right when nothing valid was saved.
        /// </summary>
        public static AlertRailEdge FromSaved(string saved)
        {
            AlertRailEdge edge;

            // IsDefined rejects numeric text such as "7", which TryParse accepts as an undefined
            // value; the case of names is ignored.
            return Enum.TryParse(saved, true, out edge) && Enum.IsDefined(typeof(AlertRailEdge), edge)
                ? edge
                : AlertRailEdge.Right;
        }

        /// <summary>
        /// The default because no value at all is written: "no value" is how
        /// this file has always said "Right", and every setting already
        /// written means that still.
        /// </summary>
        public static string ToSaved(AlertRailEdge edge)
        {
            // Right is written as null, and FromSaved reads null back as Right.
            return edge == AlertRailEdge.Right ? null : edge.ToString();
        }
    }
}
