/*
 * Defines a delegate that maps a form to a read-only list of census entries, and an enum of six
 * window kinds.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    public delegate IReadOnlyList<WindowCensusEntry> WindowClassifier(Form form);

    public enum WindowKind
    {
        Alerts,
        PriceAlerts,
        TopLists,
        BrokeragePlus,
        SingleStock,
        Chart,
    }
}
