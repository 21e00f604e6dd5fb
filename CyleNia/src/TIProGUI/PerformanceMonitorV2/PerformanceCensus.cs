using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using CyleNia.TIProGUI.EocV2;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.MarketExplorerV2;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.PriceAlertsV2;
using CyleNia.TIProGUI.SingleStockV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WatchlistV2;
using static CyleNia.ZenbeLio.TopListRequest;

namespace CyleNia.TIProGUI.PerformanceMonitorV2
{
    /// <summary>
    /// Counts the windows the GUI has open, by category, for
    /// <see cref="PerformanceRules"/> to weigh and for the usage counts sent
    /// to the server. Read once a cycle by the Performance Monitor.
    ///
    /// This takes a snapshot of what is open and classifies what it finds instead
    /// of keeping its own running tally.
    /// </summary>
    public static class PerformanceCensus
    {
        /// <summary>
        /// How to find a window this census does not know about.
        ///
        /// First to answer wins. A plugin calls Register; nothing here needs to know
        /// the plugin exists.
        /// </summary>
        private static readonly List<WindowClassifier> Registered = new List<WindowClassifier>();

        /// <summary>
        /// A window that counts for nothing. Its own list so a caller cannot change
        /// the answer for every window this did not recognise.
        /// </summary>
        private static readonly IReadOnlyList<WindowCensusEntry> NotCounted = new WindowCensusEntry[0];

        public static void Register(WindowClassifier classifier)
        {
            if (classifier == null) throw new ArgumentNullException("classifier");
            lock (Registered)
            {
                if (!Registered.Contains(classifier)) Registered.Add(classifier);
            }
        }

        public static void Unregister(WindowClassifier classifier)
        {
            lock (Registered) Registered.Remove(classifier);
        }

        /// <summary>
        /// Counts the given windows. Public so a test can ask what it would find
        /// without putting real windows up.
        /// </summary>
        public static PerformanceCounts Count(IEnumerable<Form> forms)
        {
            // Snapshot taken under the lock, so a Register or Unregister on another thread during
            // the count neither throws from a changed list nor changes the answer halfway through.
            PerformanceCounts counts = new PerformanceCounts();
            WindowClassifier[] registeredNow;
            lock (Registered) registeredNow = Registered.ToArray();
            foreach (Form form in forms)
            {
                if (form == null || form.IsDisposed) continue;

                // Classify may return null when neither a classifier, a known type nor the generic
                // check matches; that form then adds only to the per-form counts below.
                IReadOnlyList<WindowCensusEntry> entries = Classify(form, registeredNow);
                foreach (WindowCensusEntry entry in entries ?? NotCounted)
                    counts.Tally(entry.Kind).Add(entry);

                // A form counts once for each of these.
                if (form.WindowState == FormWindowState.Minimized && form.Visible) counts.MinimizedWindows++;
                if (IsPinned(form)) counts.PinnedWindows++;
                counts.SymbolLinks += LinkedCount(form);

                // A dock form is counted both as a dock panel and by its child count; the children
                // themselves are still classified when they appear among the forms passed in.
                MainDockForm dock = form as MainDockForm;
                if (dock != null)
                {
                    counts.DockPanelWindows++;
                    counts.DockedWindows += dock.ChildForms.Count;
                }
            }
            return counts;
        }

        /// <summary>
        /// What kind of window this is, and how many grids. An empty list means
        /// nothing here is counted: not that it does no work.
        /// </summary>
        public static IReadOnlyList<WindowCensusEntry> Classify(Form form)
        {
            WindowClassifier[] registeredNow;
            lock (Registered) registeredNow = Registered.ToArray();
            // The public form never returns null, unlike the private one, so callers can always
            // enumerate the result.
            return Classify(form, registeredNow) ?? NotCounted;
        }

        private static IReadOnlyList<WindowCensusEntry> Classify(Form form, WindowClassifier[] registered)
        {
            foreach (WindowClassifier classifier in registered)
            {
                // A classifier returns null to pass the form on; an empty list stops the search
                // and means the form counts for nothing.
                IReadOnlyList<WindowCensusEntry> found = classifier(form);
                if (found != null) return found;
            }
            // Registered classifiers run before the known types, so a plugin can take over a
            // window this would otherwise count.
            return Specific(form) ?? Generic(form);
        }

        /// <summary>
        /// The windows this knows about by type.
        ///
        /// The narrowest kind comes first. A chart in snapshot mode counts for nothing.
        /// </summary>
        private static IReadOnlyList<WindowCensusEntry> Specific(Form form)
        {
            // The enhanced single stock window is tested before any broader type it may also
            // match, since the first match wins.
            if (form is EnhancedSingleStockDockWindow) return GridsOf(WindowKind.SingleStock, form);
            Charts charts = form as Charts;
            // A chart in snapshot mode returns the empty list rather than null, so Generic is
            // never tried on it.
            if (charts != null) return charts.SnapshotMode ? NotCounted : Windows(WindowKind.Chart);
            if (form is AlertForm || form is MultiStrategy) return GridsOf(WindowKind.Alerts, form);
            if (form is LimitAlertsForm) return GridsOf(WindowKind.PriceAlerts, form);
            if (form is TopListForm) return GridsOf(WindowKind.TopLists, form);

            if (form is AlertWindowV2 || form is MultiStrategyWindowV2) return CountedBy(WindowKind.Alerts, form);
            if (form is TopListWindowV2 || form is WatchlistWindowV2 || form is MarketExplorerWindowV2) return CountedBy(WindowKind.TopLists, form);
            if (form is PriceAlertsWindowV2) return CountedBy(WindowKind.PriceAlerts, form);
            if (form is EocWindowV2) return CountedBy(WindowKind.Alerts, form);
            if (form is ChartWindowV2) return Windows(WindowKind.Chart);
            if (form is SingleStockWindowV2) return Windows(WindowKind.SingleStock);
            return null;
        }

        /// <summary>
        /// Anything that is both a top list listener and a data grid holder, either
        /// the form itself or one of its direct child controls.
        ///
        /// The check is capability rather than type so a hosting this monitor has
        /// not seen yet still counts.
        /// </summary>
        private static IReadOnlyList<WindowCensusEntry> Generic(Form form)
        {
            if (form is Listener)
            {
                IHaveGrids holder = form as IHaveGrids;
                // A listener without grids is not counted at all, and its children are not
                // searched.
                return holder == null ? NotCounted : GridsOf(WindowKind.TopLists, form);
            }
            // Left null when no child qualifies, so the caller falls through to NotCounted instead
            // of an empty list of its own.
            List<WindowCensusEntry> found = null;
            foreach (Control child in form.Controls)
            {
                // Child forms are skipped here because they are already counted among the open
                // forms; counting them again would double them.
                if (child is Form) continue;
                if (!(child is Listener) || !(child is IHaveGrids)) continue;
                if (found == null) found = new List<WindowCensusEntry>();
                found.AddRange(GridsOf(WindowKind.TopLists, child));
            }
            return found;
        }

        public static IReadOnlyList<WindowCensusEntry> Windows(WindowKind kind)
        {
            // One window with no grids or rows, for kinds weighed by window count alone.
            return new WindowCensusEntry[] { new WindowCensusEntry(kind, 0, 0) };
        }

        public static IReadOnlyList<WindowCensusEntry> GridsOf(WindowKind kind, object window)
        {
            int grids = 0, rows = 0;
            IHaveGrids holder = window as IHaveGrids;
            // A holder with a null grid list still counts as one window, with 0 grids and 0 rows.
            if (holder != null && holder.DataGrids != null)
            {
                foreach (DataGridView grid in holder.DataGrids)
                {
                    grids++;
                    // Rows are summed across all grids: two grids of 100 and 40 rows give grids 2,
                    // rows 140.
                    rows += grid.Rows.Count;
                }
            }
            return new WindowCensusEntry[] { new WindowCensusEntry(kind, grids, rows) };
        }

        public static IReadOnlyList<WindowCensusEntry> CountedBy(WindowKind kind, object window)
        {
            // Self reporting rather than reflection, so it costs nothing per tick.
            // A window that does not implement it is counted as one window with no
            // grids of its own.
            IPerformanceCounted counted = window as IPerformanceCounted;
            return new WindowCensusEntry[] { new WindowCensusEntry(kind,
                counted == null ? 0 : counted.PerformanceGrids,
                counted == null ? 0 : counted.PerformanceRows) };
        }

        /// <summary>
        /// A window the user has pinned. A layout window counts unless its parent
        /// form is a document dock; a dock form counts when the dock itself is pinned.
        /// </summary>
        private static bool IsPinned(Form form)
        {
            ISaveLayout saveable = form as ISaveLayout;
            // A layout window inside a document dock is left out so it is not counted along with
            // the pinned dock that holds it.
            if (saveable != null && saveable.Pinned && !(form.ParentForm is WindowDocumentDock)) return true;
            MainDockForm dock = form as MainDockForm;
            return dock != null && dock.Pinned;
        }

        /// <summary>
        /// The number of symbol links in this window: one for the form itself when
        /// it accepts linking, otherwise one for each direct child control that
        /// accepts linking and has it enabled.
        /// </summary>
        private static int LinkedCount(Form form)
        {
            IAcceptSymbolLinking linked = form as IAcceptSymbolLinking;
            // When the form itself accepts linking its children are not looked at, so a form
            // counts for at most one link that way.
            if (linked != null) return linked.LinkEnabled ? 1 : 0;

            int count = 0;
            foreach (Control control in form.Controls)
            {
                if (control is Form) continue;
                IAcceptSymbolLinking child = control as IAcceptSymbolLinking;
                if (child != null && child.LinkEnabled) count++;
            }
            return count;
        }
    }
}
