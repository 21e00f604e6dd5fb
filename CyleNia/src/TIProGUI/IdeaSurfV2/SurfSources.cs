/*
 * Finds the open windows that can be surfed and turns each into one ISurfSource, and also holds
 * helpers the sources share. FindAll gathers forms from OpenWindows and orders them by first
 * sighting. It drops race windows that another open form holds in a field, then builds a source
 * per form through Make. Sources are cached in weak per-form tables, so a cached entry does not
 * keep a closed form alive. Reflection lookups are cached per type pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media;
using Visual = System.Windows.Media.Visual;
using Color = System.Drawing.Color;
using System.Windows.Forms.Integration;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.HollyV2;
using CyleNia.TIProGUI.PriceAlertsV2;
using CyleNia.TIProGUI.Surfer;
using CyleNia.TIProGUI.RealTimeStockRace.NextGen;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.IdeaSurfV2 {
    public static class SurfSources {
        /// <summary>
        /// Stores the source built for each form, keyed weakly so closed forms can be collected.
        /// </summary>
        static readonly ConditionalWeakTable<Form, ISurfSource> Known = new ConditionalWeakTable<Form, ISurfSource>();
        /// <summary>
        /// Per-form count of Make failures while the form was visible. It is a one-element array so
        /// it can be incremented in place.
        /// </summary>
        static readonly ConditionalWeakTable<Form, int[]> Looked = new ConditionalWeakTable<Form, int[]>();
        /// <summary>
        /// Ordinal of each form's first sighting, taken from the _seen counter.
        /// </summary>
        static readonly ConditionalWeakTable<Form, long[]> FirstSeen = new ConditionalWeakTable<Form, long[]>();
        static long _seen;
        public static Func<IEnumerable<Form>> OpenWindows = AllWindows;
        /// <summary>
        /// After this many visible failures, a form is no longer probed.
        /// </summary>
        const int LookLimit = 30;
        public static Action<string> LogLine = line => SupportUploadLogger.Log(line);
        /// <summary>
        /// The last summary line logged; a new line is logged only when it differs from this one.
        /// </summary>
        static string _logged;
        /// <summary>
        /// Per-thread nesting depth of WithoutLogging. Logging is suppressed while it is above
        /// zero.
        /// </summary>
        [ThreadStatic]
        static int _quiet;
        [DllImport("user32.dll")]
        static extern bool EnumThreadWindows(uint threadId, EnumWindowsProc callback, IntPtr lParam);
        [DllImport("kernel32.dll")]
        static extern uint GetCurrentThreadId();
        delegate bool EnumWindowsProc(IntPtr handle, IntPtr lParam);
        /// <summary>
        /// A null alert or a missing time counts as not older, so such rows are kept.
        /// </summary>
        internal static bool IsOlderThan(RowData alert, DateTime cutoff) {
            DateTime? t = alert == null ? (DateTime?)null : CommonAlertFields.GetTime(alert);
            return t.HasValue && t.Value < cutoff;
        }
        /// <summary>
        /// A counter rather than a flag lets nested calls restore correctly, and the finally block
        /// decrements even if look throws.
        /// </summary>
        public static T WithoutLogging<T>(Func<T> look) {
            ++_quiet;
            try { return look(); }
            finally { --_quiet; }
        }
        public static IReadOnlyList<ISurfSource> FindAll() {
            var open = new List<Form>();
            foreach (Form f in OpenWindows())
                if (f != null && !f.IsDisposed && !open.Contains(f)) open.Add(f);
            // The first call for a form assigns it the next ordinal. For example, forms first seen
            // third and first sort as 1 then 3, whatever order they are enumerated in.
            open = open.OrderBy(f => FirstSeen.GetValue(f, _ => new[] { ++_seen })[0]).ToList();
            var reborn = new HashSet<Form>();
            // A race window held by another open form is skipped, so only its holder is handled
            // here.
            foreach (Form form in open) {
                NextGenRaceWindow successor = FieldOf<NextGenRaceWindow>(form);
                if (successor != null) reborn.Add(successor);
            }
            var sources = new List<ISurfSource>();
            var seen = new HashSet<object>();
            foreach (Form form in open) {
                if (reborn.Contains(form)) continue;
                // Non-Surfable containers of other forms are skipped; the forms nested inside them
                // are collected separately.
                if (!(form is Surfable) && HoldsForms(form)) continue;
                ISurfSource source;
                if (!Known.TryGetValue(form, out source)) {
                    // A symbol-linking form with no cached source never gets one made here.
                    if (form is IAcceptSymbolLinking) continue;
                    int[] done = Looked.GetValue(form, _ => new int[1]);
                    if (done[0] >= LookLimit) continue;
                    source = Make(form);
                    // A hidden form that yields no source does not count toward the limit, so it
                    // is retried once it is visible.
                    if (source == null) { if (form.Visible) ++done[0]; continue; }
                    Known.Add(form, source);
                }
                // Sources sharing an Identity appear only once, and the first in order wins.
                if (seen.Add(source.Identity)) sources.Add(source);
            }
            string line = string.Join(", ", sources.Select(s => s.Kind + " \"" + s.Title + "\""));
            if (line != _logged && _quiet == 0) {
                _logged = line;
                // Logging failures are swallowed so FindAll still returns its list.
                try { LogLine?.Invoke("Idea Surfing — " + sources.Count + " window(s) to surf of " + open.Count + " open" + (sources.Count == 0 ? "" : ": " + line)); } catch (Exception) { }
            }
            return sources;
        }
        /// <summary>
        /// Tries each window kind in a fixed order: Surfable, Holly trade and strategy windows,
        /// then race windows. After that it looks for an alert view and then a price-alerts view,
        /// found by field or inside hosted WPF content. The first match wins, and the result is
        /// null when nothing matches.
        /// </summary>
        static ISurfSource Make(Form form) {
            Surfable classic = form as Surfable;
            if (classic != null) return new ClassicSurfSource(form, classic);
            AiTradesWindowV2 trades = form as AiTradesWindowV2;
            if (trades != null) return new HollyTradesSurfSource(trades);
            AiStrategyWindowV2 strategies = form as AiStrategyWindowV2;
            if (strategies != null) return new HollyStrategiesSurfSource(strategies);
            NextGenRaceWindow race = form as NextGenRaceWindow;
            if (race != null) return new RaceSurfSource(race);
            AlertWindowV2View view = FieldOf<AlertWindowV2View>(form) ?? FindView<AlertWindowV2View>(form);
            if (view != null) return new AlertViewSurfSource(form, view);
            PriceAlertsV2View prices = FieldOf<PriceAlertsV2View>(form) ?? FindView<PriceAlertsV2View>(form);
            if (prices != null) return new PriceAlertsSurfSource(form, prices);
            return null;
        }
        /// <summary>
        /// Starts from Application.OpenForms and adds any window enumerated on the current thread
        /// that maps to a Form not yet listed. Enumeration failures are ignored.
        /// </summary>
        public static IEnumerable<Form> AllWindows() {
            var tops = new List<Form>();
            foreach (Form form in System.Windows.Forms.Application.OpenForms.OfType<Form>().ToList())
                if (!tops.Contains(form)) tops.Add(form);
            try {
                EnumThreadWindows(GetCurrentThreadId(), (handle, l) => {
                    Form f = Control.FromHandle(handle) as Form;
                    if (f != null && !tops.Contains(f)) tops.Add(f);
                    return true;
                }, IntPtr.Zero);
            } catch (Exception) { }
            return WithInside(tops);
        }
        public static List<Form> WithInside(IEnumerable<Form> tops) {
            var all = new List<Form>();
            foreach (Form top in tops) AddWithInside(top, all, 0);
            return all;
        }
        /// <summary>
        /// Walks depth-first and stops below depth 12. A form already listed is skipped along with
        /// its children.
        /// </summary>
        static void AddWithInside(Control control, List<Form> all, int depth) {
            if (control == null || control.IsDisposed || depth > 12) return;
            Form f = control as Form;
            if (f != null) { if (all.Contains(f)) return; all.Add(f); }
            foreach (Control child in control.Controls) AddWithInside(child, all, depth + 1);
        }
        /// <summary>
        /// Caches the first matching field per (owner type, wanted type), including misses stored
        /// as null, so types are scanned once.
        /// </summary>
        static readonly Dictionary<(Type, Type), FieldInfo> Fields = new Dictionary<(Type, Type), FieldInfo>();
        public static T FieldOf<T>(object owner) where T : class {
            if (owner == null) return null;
            Type t = owner.GetType();
            FieldInfo field;
            if (!Fields.TryGetValue((t, typeof(T)), out field)) {
                field = null;
                // Walks from the concrete type up to, but not including, Form. The most-derived
                // type's first field assignable to T wins.
                for (Type block = t; block != null && field == null && block != typeof(Form); block = block.BaseType)
                    field = block.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                                 .FirstOrDefault(f => typeof(T).IsAssignableFrom(f.FieldType));
                Fields[(t, typeof(T))] = field;
            }
            // A failed field read returns null.
            try { return field?.GetValue(owner) as T; } catch (Exception) { return null; }
        }
        /// <summary>
        /// Searches child controls but not nested forms, descending into ElementHost WPF content.
        /// It returns the first view found depth-first.
        /// </summary>
        public static T FindView<T>(Control root) where T : DependencyObject {
            if (root == null) return null;
            foreach (Control child in root.Controls) {
                if (child is Form) continue;
                T view = child is ElementHost host ? FindIn<T>(host.Child, 0, new HashSet<DependencyObject>()) : FindView<T>(child);
                if (view != null) return view;
            }
            return null;
        }
        static T FindIn<T>(DependencyObject node, int depth, HashSet<DependencyObject> seen) where T : DependencyObject {
            // Depth is capped at 14, and the seen set stops a node from being visited twice.
            if (node == null || depth > 14 || !seen.Add(node)) return null;
            T hit = node as T;
            if (hit != null) return hit;
            // A node that is not a Visual is not searched further.
            if (!(node is Visual)) return null;
            int count = VisualTreeHelper.GetChildrenCount(node);
            for (int i = 0; i < count; ++i) {
                T found = FindIn<T>(VisualTreeHelper.GetChild(node, i), depth + 1, seen);
                if (found != null) return found;
            }
            return null;
        }
        public static bool HoldsForms(Control root) {
            if (root == null) return false;
            foreach (Control child in root.Controls)
                if (child is Form || HoldsForms(child)) return true;
            return false;
        }
        /// <summary>
        /// Cuts at the first " — " after position 0, so "Gappers — 12 rows" gives "Gappers". A
        /// caption that starts with the separator is only trimmed.
        /// </summary>
        public static string TitleOf(string caption) {
            caption = caption ?? "";
            int cut = caption.IndexOf(" — ", StringComparison.Ordinal);
            return (cut > 0 ? caption.Substring(0, cut) : caption).Trim();
        }
        public static bool IsOpen(Form form) => form != null && !form.IsDisposed && !form.Disposing;
        internal static bool IsLocked(HollyShell shell) {
            try { return shell != null && shell.LockedIsUp; } catch (Exception) { return false; }
        }
        public static bool IsLaidOut(DependencyObject element, DependencyObject root) {
            // Climbs the visual parent, falling back to the logical parent. Any UIElement that is
            // not Visible along the way means not laid out, and the result is true only if root is
            // reached.
            for (DependencyObject node = element; node != null; node = ((node as Visual) != null ? VisualTreeHelper.GetParent(node) : null) ?? LogicalTreeHelper.GetParent(node)) {
                if (node is UIElement t && t.Visibility != Visibility.Visible) return false;
                if (node == root) return true;
            }
            return false;
        }
        internal static void SurfColorsForGrid(DataGridView grid, out Color gold, out Color wash, out Color ink) {
            // The background is the cell style back color, else the grid background, else white.
            var back = !grid.DefaultCellStyle.BackColor.IsEmpty ? grid.DefaultCellStyle.BackColor
                     : (!grid.BackgroundColor.IsEmpty ? grid.BackgroundColor : Color.White);
            // A relative luminance above 0.4 selects the light palette.
            bool light = ModernPalette.RelativeLuminance(System.Windows.Media.Color.FromRgb(back.R, back.G, back.B)) > 0.4;
            var dictionary = new ResourceDictionary();
            (light ? ModernPalette.Light : ModernPalette.Dark).ApplyTo(dictionary, ModernThemeService.Accent);
            System.Windows.Media.Color g = ((SolidColorBrush)dictionary["SurfGoldBrush"]).Color;
            System.Windows.Media.Color w = ((SolidColorBrush)dictionary["SurfWashBrush"]).Color;
            System.Windows.Media.Color i = ((SolidColorBrush)dictionary["SurfInkBrush"]).Color;
            // Blends the wash over the background into an opaque color. For example, an alpha of
            // 51 gives an amount of 0.2, so a channel of 255 over a background of 0 becomes 51.
            double amount = w.A / 255.0;
            gold = Color.FromArgb(g.R, g.G, g.B);
            ink = Color.FromArgb(i.R, i.G, i.B);
            wash = Color.FromArgb((int)Math.Round(w.R * amount + back.R * (1 - amount)),
                                  (int)Math.Round(w.G * amount + back.G * (1 - amount)),
                                  (int)Math.Round(w.B * amount + back.B * (1 - amount)));
        }
        /// <summary>
        /// The clock and the recent-alert window are replaceable delegates used by the alert
        /// filter.
        /// </summary>
        public static Func<DateTime> AlertNow = () => ServerFormats.Now;
        public static Func<int> RecentAlertMinutes = () => IdeaSurfer.Instance.Settings.RecentAlertMinutes;
    }
}
