using System;
using System.Collections.Generic;

namespace CyleNia.TIProGUI.AssistantV2
{
    /// <summary>
    /// One index, measured at one moment: its level, its change from the previous close,
    /// and a short trend.
    /// </summary>
    public sealed class SnapshotIndex
    {
        public string Symbol;
        public string Name;
        public double? Last;
        /// <summary>Points, from the previous close.</summary>
        public double? Change;
        public double? ChangePercent;
        /// <summary>
        /// Null unless both Last and Change are set. A last of 105 with a change of 5 gives a
        /// previous close of 100.
        /// </summary>
        public double? PreviousClose => Last.HasValue && Change.HasValue ? Last - Change : (double?)null;
        /// <summary>
        /// Defaults to an empty array, never null, so callers can enumerate it without a check.
        /// </summary>
        public IReadOnlyList<double> Trend = new double[0];
        /// <summary>The name when there is one, else the symbol.</summary>
        public string Label => string.IsNullOrWhiteSpace(Name) ? Symbol : Name.Trim();
    }
}
