/*
 * Mirrors a WinForms ToolStrip into observable collections for a rendering surface: menu items
 * become ToolbarEntry objects, hosted IndexPanel and BrokeragePlusStartPanel controls become
 * IndexChip and BrokerageStart objects, and a TickPanel found under an optional root becomes a
 * ConnectionChip. The constructor builds everything once. After that, the strip's ItemAdded and
 * ItemRemoved events trigger a rebuild that reuses existing wrappers from per-item dictionaries,
 * so a surviving item keeps the same wrapper object. The owner must call Sync to refresh the
 * wrappers, and font changes are cached and re-raised as FontChanged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// A boundary around a ToolStrip: it keeps one entry per menu item (in order),
    /// rebuilds when the set changes, and pushes font changes through.  Disposing
    /// it removes its event hooks.
    public sealed class ToolbarModel : IDisposable
    {
        private readonly ToolStrip _strip;
        /// <summary>
        /// These caches map each strip item to its wrapper, so a rebuild hands back the same object
        /// for an item that is still present; the observable collections only hold the current
        /// order.
        /// </summary>
        private readonly Dictionary<ToolStripItem, ToolbarEntry> _entries = new Dictionary<ToolStripItem, ToolbarEntry>();
        private readonly Dictionary<ToolStripItem, IndexChip> _chips = new Dictionary<ToolStripItem, IndexChip>();
        private readonly Dictionary<ToolStripItem, BrokerageStart> _brokerage = new Dictionary<ToolStripItem, BrokerageStart>();

        public ToolbarModel(ToolStrip strip, Control root = null)
        {
            _strip = strip ?? throw new ArgumentNullException(nameof(strip));
            Entries = new ObservableCollection<ToolbarEntry>();
            Indices = new ObservableCollection<IndexChip>();
            Brokerage = new ObservableCollection<BrokerageStart>();
            Connection = new ObservableCollection<ConnectionChip>();
            // The connection indicator lives on the tick-data panel; where it
            // exists under the given root, adopt it.
            TickPanel tick = root == null ? null : FindFirst<TickPanel>(root);
            // Connection is filled only here; rebuilds never touch it, so a TickPanel added after
            // construction is not picked up.
            if (tick != null) Connection.Add(new ConnectionChip(tick));
            _font = strip.Font;
            // The initial build is done explicitly because the strip events only report later
            // changes.
            Rebuild();
            _strip.ItemAdded += OnItemsChanged;
            _strip.ItemRemoved += OnItemsChanged;
            _strip.FontChanged += OnFontChanged;
        }

        public ObservableCollection<ToolbarEntry> Entries { get; }

        public ObservableCollection<IndexChip> Indices { get; }

        public ObservableCollection<BrokerageStart> Brokerage { get; }

        public ObservableCollection<ConnectionChip> Connection { get; }

        // Depth-first search for the first control of the requested type.
        private static T FindFirst<T>(Control root) where T : Control
        {
            foreach (Control child in root.Controls)
            {
                // A child that matches is returned before its own descendants are searched, but
                // the first child's whole subtree is searched before the second child is looked
                // at.
                T found = child as T ?? FindFirst<T>(child);
                if (found != null) return found;
            }
            return null;
        }

        private Font _font;

        /// Fires when the strip's Font is changed so the surface can rebind its
        /// measure to the new size.
        public event EventHandler FontChanged;

        /// The strip's font family, so the rendering surface can match it.
        public string FontFamilyName => _font != null ? _font.FontFamily.Name : "Segoe UI";

        /// The strip's font size in pixels at 96 DPI.
        public double FontPixels => _font != null ? _font.SizeInPoints * 96.0 / 72.0 : 13.0;

        /// Reconcile state with the app's live values.
        public void Sync()
        {
            // Each loop walks a snapshot, so a Sync call that changes a collection does not break
            // the enumeration.
            foreach (ToolbarEntry entry in Entries.ToArray()) entry.Sync();
            foreach (IndexChip chip in Indices.ToArray()) chip.Sync();
            foreach (BrokerageStart start in Brokerage.ToArray()) start.Sync();
            foreach (ConnectionChip chip in Connection.ToArray()) chip.Sync();
        }

        public void Dispose()
        {
            _strip.ItemAdded -= OnItemsChanged;
            _strip.ItemRemoved -= OnItemsChanged;
            _strip.FontChanged -= OnFontChanged;
            // Only index chips and connection chips are detached; brokerage wrappers have no
            // detach step.
            foreach (IndexChip chip in _chips.Values) chip.Detach();
            _chips.Clear();
            foreach (ConnectionChip chip in Connection) chip.Detach();
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            _font = _strip.Font;
            FontChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Any addition or removal causes a full rebuild, which returns early when the order is
        /// unchanged.
        /// </summary>
        private void OnItemsChanged(object sender, ToolStripItemEventArgs e) => Rebuild();

        private void Rebuild()
        {
            RebuildMenus();
            RebuildPanels();
        }

        private void RebuildPanels()
        {
            var hosts = new List<ToolStripControlHost>();
            foreach (ToolStripItem item in _strip.Items)
                if (item is ToolStripControlHost h) hosts.Add(h);

            Reconcile(Indices, _chips,
                hosts.Where(h => h.Control is IndexPanel).Cast<ToolStripItem>().ToList(),
                c => c.Host,
                h => new IndexChip((ToolStripControlHost)h, (IndexPanel)((ToolStripControlHost)h).Control),
                c => c.Detach());
            Reconcile(Brokerage, _brokerage,
                hosts.Where(h => h.Control is BrokeragePlusStartPanel).Cast<ToolStripItem>().ToList(),
                b => b.Host,
                h => new BrokerageStart((ToolStripControlHost)h, (BrokeragePlusStartPanel)((ToolStripControlHost)h).Control),
                b => { });
        }

        /// Same shape as RebuildMenus, for hosted controls rather than menus.
        private static void Reconcile<T>(ObservableCollection<T> list,
            Dictionary<ToolStripItem, T> known,
            List<ToolStripItem> wanted, Func<T, ToolStripItem> sourceOf,
            Func<ToolStripItem, T> make, Action<T> release)
        {
            // The early exit needs the same count and the same source at every position. For
            // example, with strip [A,B] and list [A,B] it returns at once; a reorder to [B,A]
            // fails at index 0 and the list is rebuilt.
            bool unchanged = wanted.Count == list.Count;
            for (int i = 0; unchanged && i < wanted.Count; i++)
                unchanged = sourceOf(list[i]) == wanted[i];
            if (unchanged) return;

            // The list is cleared and refilled rather than moved in place, so observers see a
            // reset followed by adds.
            list.Clear();
            foreach (ToolStripItem item in wanted)
            {
                if (!known.TryGetValue(item, out T entry))
                {
                    entry = make(item);
                    known[item] = entry;
                }
                list.Add(entry);
            }
            // Cached items that are no longer wanted are released and then dropped. ToList copies
            // the keys first, because removing entries while enumerating the dictionary would
            // throw.
            foreach (ToolStripItem item in known.Keys.Where(k => !wanted.Contains(k)).ToList())
            {
                release(known[item]);
                known.Remove(item);
            }
        }

        private void RebuildMenus()
        {
            var wanted = new List<ToolStripItem>();
            foreach (ToolStripItem item in _strip.Items)
                if (item is ToolStripMenuItem) wanted.Add(item);

            // This follows the same reuse-or-create steps as Reconcile, but it has no release step
            // for removed menus.
            bool unchanged = wanted.Count == Entries.Count;
            for (int i = 0; unchanged && i < wanted.Count; i++)
                unchanged = Entries[i].Source == wanted[i];
            if (unchanged) return;

            Entries.Clear();
            foreach (ToolStripItem item in wanted)
            {
                if (!_entries.TryGetValue(item, out ToolbarEntry entry))
                {
                    entry = new ToolbarEntry(item, true);
                    _entries[item] = entry;
                }
                Entries.Add(entry);
            }
            // Menu items that left the strip are removed from the cache only; nothing is called on
            // their entries.
            foreach (ToolStripItem gone in _entries.Keys.Where(k => !wanted.Contains(k)).ToList())
                _entries.Remove(gone);
        }
    }
}
