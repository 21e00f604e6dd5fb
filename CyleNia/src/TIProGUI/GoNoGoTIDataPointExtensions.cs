/*
 * Adds two go-level helpers: one builds and populates a GoLevelBarIndicator for a data point, and
 * the other filters the GO_LEVEL column out of a column list.
 */
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;

namespace CyleNia.TIProGUI
{
    public static class GoNoGoTIDataPointExtensions
    {
        public static GoLevelBarIndicator GoLevelBarIndicator(this Charts.TIDataPoint tiDataPoint)
        {
            GoLevelBarIndicator goLevelBar = new();

            goLevelBar.Populate(tiDataPoint);

            return goLevelBar;
        }
    }

    public static class TiqColumnExtensions
    {
        public static List<TiqColumn> ToAddToChartList(this List<TiqColumn> tiqColumns)
        {
            // Returns a new list in the original order, without any column whose resolved
            // reference name equals GO_LEVEL, ignoring case.
            return tiqColumns.Where(x => !x.ResolvedReferenceName().EqualsIgnoreCase(GoLevelBarIndicator.Name)).ToList();
        }
    }
}
