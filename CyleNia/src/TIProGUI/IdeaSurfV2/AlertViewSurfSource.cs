/*
 * Turns a form that hosts an alert-style WPF view into a surf source. It names the window,
 * classifies it by its form type and produces ranked symbol picks. When the form holds a race
 * window in a field, Top first asks RaceSurfSource.Leaders for the race order and uses the view's
 * rows only when that yields nothing. Rows follow the treemap's size order when the treemap is on.
 * For the Alerts kind, rows older than the recent-alert window are skipped. Show and Clear pass
 * the picked row, or null, to the view's MarkSurfed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;

namespace CyleNia.TIProGUI.IdeaSurfV2 {
    internal sealed class AlertViewSurfSource : ISurfSource {
        readonly Form _form;
        readonly AlertWindowV2View _view;
        public AlertViewSurfSource(Form form, AlertWindowV2View view) { _form = form; _view = view; }
        /// <summary>
        /// The key joins the form type name and the trimmed title, so two windows of the same type
        /// with the same title get the same key.
        /// </summary>
        public string Key => _form.GetType().Name + "|" + Title;
        public string Title => SurfSources.TitleOf(_form.Text);
        public string Kind {
            get {
                string type = _form.GetType().Name;
                // The order of checks matters: a held race window wins over the treemap, and both
                // win over the type-name prefixes. For example, an "AlertWindowV2" form with its
                // treemap on reports "Treemap".
                if (SurfSources.FieldOf<NextGenRaceWindow>(_form) != null) return "Race";
                if (SafeTreemapOn()) return "Treemap";
                if (type.StartsWith("TopList", StringComparison.Ordinal)) return "Top List";
                if (type.StartsWith("MultiStrategy", StringComparison.Ordinal)) return "Multi-Strategy";
                if (type.StartsWith("Watchlist", StringComparison.Ordinal)) return "Watchlist";
                if (type.StartsWith("AlertWindow", StringComparison.Ordinal)) return "Alerts";
                if (type.StartsWith("Eoc", StringComparison.Ordinal)) return "RBI/GBI";
                if (type.StartsWith("MarketExplorer", StringComparison.Ordinal)) return "Market Explorer";
                // The fallback strips a trailing "WindowV2", so "FooWindowV2" gives "Foo". Any
                // other name is returned unchanged.
                return type.EndsWith("WindowV2", StringComparison.Ordinal) ? type.Substring(0, type.Length - "WindowV2".Length) : type;
            }
        }
        public Form Window => _form;
        public object Identity => _view;
        public bool IsShowing => SurfSources.IsOpen(_form);
        /// <summary>
        /// Any exception while reading the treemap state counts as off, so Kind and Top keep
        /// working.
        /// </summary>
        bool SafeTreemapOn() {
            try { return _view.Treemap != null && _view.Treemap.On; } catch (Exception) { return false; }
        }
        public IReadOnlyList<SurfPick> Top(int count) {
            NextGenRaceWindow race = SurfSources.FieldOf<NextGenRaceWindow>(_form);
            if (race != null) {
                IReadOnlyList<SurfPick> leaders = RaceSurfSource.Leaders(race, count, this);
                // An empty race result falls through to the alert rows instead of returning no
                // picks.
                if (leaders.Count > 0) return leaders;
            }
            var picks = new List<SurfPick>();
            IReadOnlyList<AlertRowV2> rows = _view.Rows;
            if (SafeTreemapOn()) {
                // If sorting by size throws, the plain row order is used instead.
                try { rows = _view.TreemapRowsBySize(); } catch (Exception) { rows = _view.Rows; }
            }
            // Only the "Alerts" kind gets a time floor. For example, at 10:30 with 15 recent
            // minutes the floor is 10:15, and rows timed before it are skipped; rows without a
            // time are kept.
            DateTime? recentFloor = Kind == "Alerts" ? SurfSources.AlertNow() - TimeSpan.FromMinutes(SurfSources.RecentAlertMinutes()) : (DateTime?)null;
            foreach (AlertRowV2 row in rows) {
                if (picks.Count >= count) break;
                if (row == null || string.IsNullOrEmpty(row.Symbol)) continue;
                if (recentFloor != null && SurfSources.IsOlderThan(row.Source, recentFloor.Value)) continue;
                // Rank is the pick's position among the kept rows, so skipped rows leave no gaps.
                picks.Add(new SurfPick { Symbol = row.Symbol, Exchange = row.Exchange, Row = row.Source,
                                         Item = row, Source = this, Rank = picks.Count });
            }
            return picks;
        }
        public void Show(SurfPick pick) => _view.MarkSurfed(pick.Item as AlertRowV2);
        public void Clear() => _view.MarkSurfed(null);
    }
}
