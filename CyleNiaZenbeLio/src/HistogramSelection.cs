/*
 * Carries a chosen histogram value together with its two cumulative counts.
 */
namespace CyleNia.ZenbeLio
{
    public struct HistogramSelection
    {
        public double value;
        public int cumulativeLessCount;
        public int cumulativeMoreCount;

    }
}
