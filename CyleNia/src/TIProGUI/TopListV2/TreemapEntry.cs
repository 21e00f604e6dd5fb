/*
 * Holds what one symbol needs for a treemap tile or a scatter point: its row, grouping, numeric
 * values and display texts. The numbers start as NaN and the texts as empty, so an unset value can
 * be told apart from zero.
 */
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>One symbol as the treemap and the scatter show it.</summary>
    public sealed class TreemapEntry
    {
        public string Symbol { get; set; }
        public AlertRowV2 Row { get; set; }
        public int Group { get; set; }
        public string Badge { get; set; }
        public bool Held { get; set; }
        public double Size { get; set; } = double.NaN;
        public double Change { get; set; } = double.NaN;
        public double Price { get; set; } = double.NaN;
        public double Heat { get; set; } = double.NaN;
        public double Strength { get; set; } = double.NaN;
        public bool Up { get; set; } = true;
        public string HeatValue { get; set; } = "";
        public string Value { get; set; } = "";
    }
}
