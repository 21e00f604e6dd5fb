/*
 * Holds plain public fields for one charted symbol, with no behaviour.
 */
using System;

namespace CyleNia.TIProGUI.HollyV2
{
    public sealed class ChartSubject
    {
        public string Symbol;
        public bool IsLong;
        public bool IsToday;
        public Double Entry;
        public Double? Stop;
        public bool StopMoved;
        public DateTime EntryTime;
        /// <summary>
        /// Nullable fields stay null until assigned, so readers must check HasValue.
        /// </summary>
        public DateTime? ExitTime;
        public Double? ExitPrice;
        public Double? Last;
    }
}
