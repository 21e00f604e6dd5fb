namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>One series of an <see cref="OmChart"/>: a value per category, drawn in a theme brush.</summary>
    public sealed class OmSeries
    {
        public string Name;
        public double[] Values = new double[0];

        /// <summary>The theme brush key; null for the chart's own gain/loss colours.</summary>
        public string BrushKey;

        public double Thickness = 1.5;

        /// <summary>Lines only: fill the area between the line and the baseline.</summary>
        public bool Fill;
    }
}
