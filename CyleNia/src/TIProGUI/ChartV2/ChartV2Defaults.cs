using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// What a freshly opened chart looks like: symbol, interval, session hours, indicators, studies,
    /// strips and toolbar switches - saved as one JSON object.
    /// </summary>
    public sealed class ChartV2Defaults
    {
        /// <summary>
        /// These initial values are what a chart gets when no file exists, or when the file lacks a
        /// key.
        /// </summary>
        public string Symbol = "SPY";
        public int Minutes = 5;
        // Pre-market and post-market hours have their own flags; Extended below sets both at once.
        public bool Pre = true;
        public bool Post = true;
        /// <summary>True when Pre or Post runs; setting it sets both.</summary>
        public bool Extended
        {
            // Reading Extended as true does not mean both sessions run. Writing it always sets
            // both.
            get { return Pre || Post; }
            set { Pre = Post = value; }
        }

        /// <summary>
        /// True when the blob this defaults object was read from carried <paramref name="key"/> (or when
        /// nothing was read), so an older-build blob alters only what it names and every later knob keeps
        /// its shipped default. Reads only.
        /// </summary>
        public bool Has(string key) { return _keys == null || _keys.Contains(key); }
        /// <summary>
        /// This is called by Read only. Until it is called, _keys stays null and Has reports every
        /// key as present.
        /// </summary>
        internal void SetKeys(IEnumerable<string> keys) { _keys = new HashSet<string>(keys); }
        HashSet<string> _keys;
        public string CandleStyle = "";
        public string Indicators = "";
        public string TiWave = "";
        public string VolumeHorizontal = "";
        public string Pip = "";
        public string Alerts = "";
        public string Trades = "";
        public string StockPanel = "";
        public string Timeframes = "";
        public bool DrawingTools = true;
        public bool Watermark = true;
        public bool ChangeLabel = true;
        public bool Crosshair = true;
        public bool ZoomPad = true;
        public bool Earnings = true;
        public bool Volume = true;
        public string Studies = "";
        public string MoreFolds = "";
        public bool SymbolLookup;
        public bool Compact;
        public int LiveFrame;
        public bool CompactRows;
    }

    /// <summary>
    /// Shared state for the embedded charts:
    /// the cross-window bar cache, the flags folder, the symbol-logo loader, the saved defaults and the
    /// recently used symbols.
    /// </summary>
    public static class ChartV2Environment
    {
        /// <summary>Swappable source of the hidden-account list; null reads the server trade feeds'
        /// list. One place, so the trade feed and the portfolio panel can never disagree.</summary>
        public static Func<IList<string>> HiddenAccountsSource;

        /// <summary>Swappable source of the account display-name overrides; null reads the server
        /// trade feeds' overrides.</summary>
        public static Func<IDictionary<string, string>> AccountNameOverridesSource;

        public static Func<string, RsTradeDefaults> RsDefaultsSource;
        public static Func<RsTradePlan, string, string> RsPlace;
        public static Func<string, RsPairStatus> RsStatus;
        public static Action<string> RsCancel;
        public static Func<string, RsTradePlan, string> RsReprice;
        public static Action<ChartFlattenRequest> FlattenRequested;

        /// <summary>The HiddenAccounts union, as every consumer needs it.</summary>
        public static IList<string> HiddenAccounts()
        {
            Func<IList<string>> src = HiddenAccountsSource;
            if (src != null) return src() ?? new string[0];
            return ServerTradeFeeds.HiddenAccountNames();
        }

        /// <summary>The hidden list as one comparable string, so anything that caches trade-derived
        /// lines can detect a change cheaply. Order-free.</summary>
        public static string HiddenSignature()
        {
            // Blank names are dropped and the rest sorted case-insensitively, so the same set in
            // any order gives the same signature.
            return string.Join("|", HiddenAccounts().Where(n => !string.IsNullOrEmpty(n)).OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>The account display-name overrides.</summary>
        public static IDictionary<string, string> AccountNameOverrides()
        {
            Func<IDictionary<string, string>> src = AccountNameOverridesSource;
            if (src == null) return ServerTradeFeeds.AccountNameOverrides();
            // Unlike HiddenAccounts, a null from the source is passed through, and
            // AccountNameSignature treats it as empty.
            return src();
        }

        /// <summary>The name overrides as one comparable string ("" when none). Order-free.</summary>
        public static string AccountNameSignature()
        {
            IDictionary<string, string> names = AccountNameOverrides();
            if (names == null || names.Count == 0) return "";
            // Only keys are sorted, case-insensitively. Values are compared as written.
            return string.Join("|", names.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(p => p.Key + "=" + p.Value));
        }

        public static readonly ChartBarCache BarCache = new ChartBarCache(48);

        public static string FlagsFolder = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "flags");

        public static Func<string, SymbolPlus.LogoSource> LogoLookup
            = (symbol) => SymbolPlus.CompanyLogoProvider.Shared.Get(symbol);

        /// <summary>
        /// Swappable so tests can fix the clock.
        /// </summary>
        public static Func<DateTime> UtcNow = () => DateTime.UtcNow;
        public static Func<string, string, bool> Ask
            = (text, caption) => System.Windows.Forms.MessageBox.Show(text, caption,
                System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == System.Windows.Forms.DialogResult.Yes;
        static readonly object Gate = new object();
        /// <summary>
        /// Every access goes through Gate, because the defaults Read and PushRecentSymbol may run
        /// on different threads.
        /// </summary>
        static readonly List<string> Recent = new List<string>();           // MRU, newest first; seeded from disk on first read
        const int RecentLimit = 12;
        static bool _recentLoaded;

        /// <summary>Where the defaults files live - alongside the persisted charts and their drawings.</summary>
        public static string Folder
        {
            get
            {
                // With no data directory set, the files go under the temp folder, so nothing
                // persists reliably across machines.
                string dataDir = string.IsNullOrEmpty(CyleNia.TIProGUI.GuiEnvironment.DataDirectory)
                    ? Path.Combine(Path.GetTempPath(), "TIProChartV2") : CyleNia.TIProGUI.GuiEnvironment.DataDirectory;
                return Path.Combine(dataDir, "ChartV2");
            }
        }

        /// <summary>The panel chart's account scope ("" when none registered).</summary>
        public static Func<string> PanelAccountSource;
        public static string PanelAccount() { Func<string> f = PanelAccountSource; return f == null ? "" : (f() ?? ""); }
        /// <summary>Raised when the panel chart's scope changes, so the panel's trade panes refresh.</summary>
        public static event Action PanelAccountChanged;
        public static void RaisePanelAccountChanged() { Action a = PanelAccountChanged; if (a != null) a(); }

        /// <summary>Raised by a chart's own account pill with the chosen name ("" for All).</summary>
        public static event Action<string> ChartAccountChosen;
        internal static void RaiseChartAccountChosen(string account) { Action<string> a = ChartAccountChosen; if (a != null) a(account); }

        /// <summary>
        /// Created lazily under Gate, so all charts share one store rooted at Folder\Drawings.
        /// </summary>
        public static CyleNia.TIProGUI.ChartV2.Drawings.DrawingStore Drawings { get { lock (Gate) return _drawings ?? (_drawings = new CyleNia.TIProGUI.ChartV2.Drawings.DrawingStore(new CyleNia.TIProGUI.ChartV2.Drawings.DrawingFileStore(System.IO.Path.Combine(Folder, "Drawings")))); } }
        static CyleNia.TIProGUI.ChartV2.Drawings.DrawingStore _drawings;

        /// <summary>Most-recently-used symbols, newest first (cap 12; config's "recent" key). Seeded
        /// from disk on the first read of the defaults; PushRecentSymbol records a searched symbol.</summary>
        public static IList<string> RecentSymbols { get { lock (Gate) return new List<string>(Recent); } }

        public static void PushRecentSymbol(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return;
            symbol = symbol.Trim().ToUpperInvariant();
            // This moves an existing symbol to the front instead of duplicating it, then cuts the
            // list to 12. The comparison is ordinal on the upper-cased, trimmed form.
            lock (Gate) { Recent.RemoveAll(s => s == symbol); Recent.Insert(0, symbol); if (Recent.Count > RecentLimit) Recent.RemoveRange(RecentLimit, Recent.Count - RecentLimit); }
        }

        static string DefaultsPath { get { return System.IO.Path.Combine(Folder, "Defaults.json"); } }
        static string SavedDefaultsPath { get { return System.IO.Path.Combine(Folder, "DefaultsSaved.json"); } }

        public static ChartV2Defaults LoadDefaults() { return Read(DefaultsPath, takeRecentSymbols: true); }
        public static void SaveDefaults(ChartV2Defaults defaults) { Write(DefaultsPath, defaults); }

        // A second, parked default kept in its own file beside Defaults.json.
        public static bool HasSavedDefault { get { return System.IO.File.Exists(SavedDefaultsPath); } }
        /// <summary>The parked default, or null when none is stored.</summary>
        public static ChartV2Defaults LoadSavedDefault() { return HasSavedDefault ? Read(SavedDefaultsPath, takeRecentSymbols: false) : null; }
        /// <summary>
        /// Like SaveDefaults, this writes the current recent list, but only the main file's list is
        /// ever read back.
        /// </summary>
        public static void SaveSavedDefault(ChartV2Defaults defaults) { Write(SavedDefaultsPath, defaults); }
        /// <summary>Removes the parked default's file.</summary>
        public static void ForgetSavedDefault() { try { if (System.IO.File.Exists(SavedDefaultsPath)) System.IO.File.Delete(SavedDefaultsPath); } catch (Exception) { } }

        /// <summary>
        /// Read never throws. A missing or corrupt file gives shipped defaults, and a field that
        /// fails to cast gives defaults for the rest from that point.
        /// </summary>
        static ChartV2Defaults Read(string path, bool takeRecentSymbols)
        {
            var d = new ChartV2Defaults();
            try
            {
                if (System.IO.File.Exists(path))
                {
                    var json = JObject.Parse(System.IO.File.ReadAllText(path));
                    // The recorded keys let Has tell an absent setting from one stored at its
                    // default value.
                    d.SetKeys(json.Properties().Select(p => p.Name));
                    d.Symbol = (string)json["symbol"] ?? d.Symbol;
                    d.Minutes = (int?)json["minutes"] ?? d.Minutes;
                    // A negative minute count becomes 5. Zero is kept.
                    if (d.Minutes < 0) d.Minutes = 5;
                    {
                        // Older files carry only "extended". It seeds pre and post when they are
                        // missing, and falls back to true when nothing is present.
                        bool legacyExt = (bool?)json["extended"] ?? d.Extended;
                        d.Pre = (bool?)json["pre"] ?? legacyExt;
                        d.Post = (bool?)json["post"] ?? legacyExt;
                    }
                    d.CandleStyle = (string)json["candleStyle"] ?? "";
                    d.Indicators = (string)json["indicators"] ?? "";
                    d.TiWave = (string)json["tiWave"] ?? "";
                    d.VolumeHorizontal = (string)json["volumeHorizontal"] ?? "";
                    d.Pip = (string)json["pip"] ?? "";
                    d.Alerts = (string)json["alertStrip"] ?? "";
                    d.Trades = (string)json["trades"] ?? "";
                    d.StockPanel = (string)json["stockPanel"] ?? "";
                    d.Timeframes = (string)json["timeframes"] ?? "";
                    d.DrawingTools = (bool?)json["drawingTools"] ?? true;
                    d.Watermark = (bool?)json["watermark"] ?? true;
                    d.ChangeLabel = (bool?)json["changeLabel"] ?? true;
                    d.Crosshair = (bool?)json["crosshair"] ?? true;
                    d.ZoomPad = (bool?)json["zoomPad"] ?? true;
                    d.SymbolLookup = (bool?)json["symbolLookup"] ?? false;
                    d.Earnings = (bool?)json["earnings"] ?? true;
                    d.Volume = (bool?)json["volume"] ?? true;
                    d.Studies = (string)json["studies"] ?? "";
                    d.Compact = (bool?)json["compact"] ?? false;
                    d.CompactRows = (bool?)json["compactRows"] ?? false;
                    d.MoreFolds = (string)json["moreFolds"] ?? "";
                    lock (Gate)
                    {
                        // Only the defaults file seeds the recent-symbols list, and only once.
                        if (takeRecentSymbols && !_recentLoaded)
                        {
                            _recentLoaded = true;
                            // Only the first 12 valid entries in file order are taken, and blanks
                            // and duplicates are skipped.
                            if (json["recent"] is JArray ra)
                                foreach (var r in ra.Reverse())
                                    if (Recent.Count < RecentLimit && !string.IsNullOrWhiteSpace((string)r))
                                    {
                                        string sym = ((string)r).Trim().ToUpperInvariant();
                                        // Walking the array backwards while inserting at the front
                                        // leaves the first file entry first. If a symbol was
                                        // pushed before this seeding ran, it ends up behind the
                                        // file's entries.
                                        if (!Recent.Contains(sym)) Recent.Insert(0, sym); // reversed walk preserves MRU order
                                    }
                        }
                    }
                }
            }
            catch (Exception) { }
            return d;
        }

        static void Write(string path, ChartV2Defaults defaults)
        {
            try
            {
                // Folder may not exist on first save, and the temporary file is written inside it.
                System.IO.Directory.CreateDirectory(Folder);
                var j = new JObject();
                    j.Add("symbol", defaults.Symbol);
                    j.Add("minutes", defaults.Minutes);
                    // "extended" is still written for builds that read only that key.
                    j.Add("extended", defaults.Extended);
                    j.Add("pre", defaults.Pre);
                    j.Add("post", defaults.Post);
                    j.Add("candleStyle", defaults.CandleStyle ?? "");
                    j.Add("indicators", defaults.Indicators ?? "");
                    j.Add("tiWave", defaults.TiWave ?? "");
                    j.Add("volumeHorizontal", defaults.VolumeHorizontal ?? "");
                    j.Add("pip", defaults.Pip ?? "");
                    j.Add("alertStrip", defaults.Alerts ?? "");
                    j.Add("trades", defaults.Trades ?? "");
                    j.Add("stockPanel", defaults.StockPanel ?? "");
                    j.Add("timeframes", defaults.Timeframes ?? "");
                    j.Add("drawingTools", defaults.DrawingTools);
                    j.Add("watermark", defaults.Watermark);
                    j.Add("changeLabel", defaults.ChangeLabel);
                    j.Add("crosshair", defaults.Crosshair);
                    j.Add("zoomPad", defaults.ZoomPad);
                    j.Add("symbolLookup", defaults.SymbolLookup);
                    j.Add("earnings", defaults.Earnings);
                    j.Add("volume", defaults.Volume);
                    j.Add("studies", defaults.Studies ?? "");
                    j.Add("compact", defaults.Compact);
                    j.Add("compactRows", defaults.CompactRows);
                    j.Add("moreFolds", defaults.MoreFolds ?? "");
                    // RecentSymbols takes Gate itself. It must not be called while Gate is already
                    // held here, and the lock is re-entrant anyway.
                    j.Add("recent", new JArray(RecentSymbols));
                // Writing to a temporary file and then replacing means a crash mid-write leaves
                // the previous file intact. Replace needs the target to exist, hence the Move
                // fallback.
                var tmp = path + ".tmp"; System.IO.File.WriteAllText(tmp, j.ToString()); if (System.IO.File.Exists(path)) System.IO.File.Replace(tmp, path, null); else System.IO.File.Move(tmp, path);
            }
            catch (Exception) { }
        }
    }
}
