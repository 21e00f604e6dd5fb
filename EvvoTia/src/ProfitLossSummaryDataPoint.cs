/*
 * Holds one profit total at a point in time, with a shown flag.
 */
using System;

namespace EvvoTia
{
    public class ProfitLossSummaryDataPoint
    {
        public DateTime Time;
        public double Profit;
        public bool Shown;
    }
}
