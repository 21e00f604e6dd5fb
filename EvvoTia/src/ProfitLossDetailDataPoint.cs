/*
 * Holds one profit reading for a symbol and account at a time, with a shown flag.
 */
using System;

namespace EvvoTia
{
    public class ProfitLossDetailDataPoint
    {
        public string Symbol;
        public string AccountName;
        public DateTime Time;
        public double Profit;
        public bool Shown;
    }
}
