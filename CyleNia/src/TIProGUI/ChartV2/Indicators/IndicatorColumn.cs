namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>
    /// A column of this indicator, ready to hand to the scan.
    /// </summary>
    public sealed class IndicatorColumn
    {
        /// <summary>The column's name - unique in the result.</summary>
        public string Name;

        /// <summary>The value, or scan code, the column computes.</summary>
        public string Formula;

        /// <summary>The name and the formula, each in doubled braces.</summary>
        public string Prototype()
        {
            // In this format string "{{" and "}}}" stay literal braces; only Name and Formula are
            // inserted.
            return " {{" + Name + "}  {{" + Formula + "}}} ";
        }
    }
}
