/*
 * Reads the GO_LEVEL value from a chart data point's row data. When the value exactly matches one
 * of the levels 0 to 4, it records the level and that level's fixed colour. Populate drives the
 * flow: GetGoLevel parses the value, GetLevelHexColor finds the matching map entry, and the
 * display flags report whether Color ended up non-null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    public class GoLevelBarIndicator
    {
        /// <summary>
        /// The row-data key read by GetGoLevel, also used by TiqColumnExtensions to drop that
        /// column from chart lists. It is a mutable static field, so changing it affects both.
        /// </summary>
        public static string Name = "GO_LEVEL";

        public decimal? Level { get; set; }
        public string HexColor { get; set; }
        public System.Drawing.Color? Color { get; set; }

        public bool ShouldDisplayGoNoGoIndicator 
        { 
            get => this.Color != null; 
        }
        public bool ShouldNotDisplayGoNoGoIndicator 
        { 
            get => !this.ShouldDisplayGoNoGoIndicator; 
        }

        public void Populate(Charts.TIDataPoint tiDataPoint)
        {
            decimal? level = GetGoLevel(tiDataPoint.RowData);

            if (level == null) return;

            // Level is stored even when no colour matches. For example, "2.5" sets Level to 2.5
            // but leaves HexColor and Color null, so the indicator is not displayed.
            this.Level = (decimal)level;

            var levelHexColor = GetLevelHexColor((decimal)this.Level);

            if (levelHexColor is null) return;

            this.HexColor = levelHexColor.HexColor;
            this.Color = System.Drawing.ColorTranslator.FromHtml(this.HexColor);
        }

        public decimal? GetGoLevel(RowData rowData)
        {
            if (!rowData.Data.Keys.Contains(Name)) return null;

            var goLevel = rowData.Data[Name].ToString();

            if (string.IsNullOrEmpty(goLevel)) return null;

            decimal decimalGoLevel = 0.0m;

            // Parsing uses the current culture. Text that is not a number gives null, just like a
            // missing key.
            if (!decimal.TryParse(goLevel, out decimalGoLevel)) return null;

            return decimalGoLevel;
        }

        /// <summary>
        /// Matches by decimal equality, which ignores trailing zeros, so 3.0 finds the entry for 3.
        /// Any value outside the table gives null. A fresh map list is built on each call.
        /// </summary>
        public LevelHexColorMap GetLevelHexColor(decimal level)
        {
            return new LevelHexColorMaps().HexColorMaps.FirstOrDefault(x => x.Level == level);
        }

        #region Inner Classes
        

        public class LevelHexColorMaps
        {
            public List<LevelHexColorMap> HexColorMaps = new()
            {
                new LevelHexColorMap { Level = 0, HexColor = "#8b008b" },
                new LevelHexColorMap { Level = 1, HexColor = "#ee82ee" },
                new LevelHexColorMap { Level = 2, HexColor = "#d2691e" },
                new LevelHexColorMap { Level = 3, HexColor = "#7fffd4" },
                new LevelHexColorMap { Level = 4, HexColor = "#00bfff" }
            };
        }

        public class LevelHexColorMap
        {
            public decimal Level { get; set; }
            public string? HexColor { get; set; }
        }
        #endregion
    }
}
