using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    // The colors the modern windows wear: the application's palette, accent and up/down
    // pair, and a window's own palette or accent where it has one. The colors reach the
    // windows as resources, so a change shows while a window is open.
    public static class ModernThemeService
    {
        /// <summary>
        /// Keeps weak track of the registered window resources, so a window that is never
        /// unregistered is not held alive by this list alone.
        /// </summary>
        static readonly ResourceTargets Targets = new ResourceTargets("ModernThemeService");

        // Where the user's choice is kept between runs.
        static readonly UserThemeStore Store = new UserThemeStore();

        static readonly object Gate = new object();
        static bool _loaded;
        static ModernPalette _current;
        static Color _accent;
        static UpDownChoice _upDown;

        /// <summary>The accent a window wears when nobody has chosen one.</summary>
        public static Color DefaultAccent { get { return ModernAccent.Teal.Color; } }

        /// <summary>The application's palette.</summary>
        public static ModernPalette Current { get { Load(); return _current; } }

        /// <summary>The application's accent.</summary>
        public static Color Accent { get { Load(); return _accent; } }

        /// <summary>The application's up/down colors; the default scheme keeps each palette's own.</summary>
        public static UpDownChoice UpDown { get { Load(); return _upDown; } }

        /// <summary>
        /// Raised after every registered window has taken the application's new colors, with a
        /// null sender.
        /// </summary>
        public static event EventHandler Changed;

        /// <summary>Raised after one window's own palette or accent was set or cleared.</summary>
        public static event Action<ResourceDictionary> OwnChanged;

        /// <summary>Raised after a window's resources were registered and colored.</summary>
        public static event Action<ResourceDictionary> Registered;

        public static void Register(ResourceDictionary resources)
        {
            if (resources == null)
                throw new ArgumentNullException("resources");
            Targets.Add(resources);
            // A window registered after a change still gets the colors at once.
            ApplyEffective(resources);
            Action<ResourceDictionary> registered = Registered;
            if (registered != null)
                registered(resources);
        }

        public static void Unregister(ResourceDictionary resources)
        {
            if (resources != null)
                Targets.Remove(resources);
        }

        public static bool IsRegistered(ResourceDictionary resources)
        {
            return resources != null && Targets.Contains(resources);
        }

        /// <summary>
        /// Sets the application's palette and accent and keeps them for the next run. A null
        /// palette keeps the current one, a null accent keeps the current accent.
        /// </summary>
        public static void Set(ModernPalette palette, Color? accent = null)
        {
            if (!Change(palette, accent))
                return;
            try
            {
                Store.Save(_current.Name);
                Store.SaveAccent(AccentName(_accent));
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("ModernThemeService — the colors could not be saved", ex);
            }
            Announce();
        }

        /// <summary>
        /// Sets the palette and accent for this run only; the saved choice is left as it is.
        /// </summary>
        public static void SetForThisRun(ModernPalette palette, Color? accent)
        {
            if (Change(palette, accent))
                Announce();
        }

        public static void SetUpDown(UpDownChoice choice)
        {
            if (choice == null)
                throw new ArgumentNullException("choice");
            Load();
            // The same choice again raises no Changed and touches no window.
            if (choice.ToString() == _upDown.ToString())
                return;
            _upDown = choice;
            try
            {
                Store.SaveUpDown(choice.ToString());
            }
            catch (Exception ex)
            {
                SupportUploadLogger.LogError("ModernThemeService — the up/down colors could not be saved", ex);
            }
            Announce();
        }

        static bool Change(ModernPalette palette, Color? accent)
        {
            Load();
            ModernPalette newPalette = palette ?? _current;
            Color newAccent = accent ?? _accent;
            if (ReferenceEquals(newPalette, _current) && newAccent == _accent)
                return false;
            _current = newPalette;
            _accent = newAccent;
            return true;
        }

        // The name kept for an accent: one of the named accents, or the color itself.
        static string AccentName(Color accent)
        {
            ModernAccent named = ModernAccent.Of(accent);
            return named != null ? named.Name : accent.ToString();
        }

        static void Load()
        {
            if (_loaded)
                return;
            lock (Gate)
            {
                if (_loaded)
                    return;
                ModernPalette palette = ModernPalette.Dark;
                Color accent = DefaultAccent;
                UpDownChoice upDown = UpDownChoice.Default;
                try
                {
                    palette = ModernPalette.FindByName(Store.Load());
                    accent = ParseAccent(Store.LoadAccent());
                    upDown = UpDownChoice.Parse(Store.LoadUpDown());
                }
                catch (Exception ex)
                {
                    // Unreadable settings leave the default colors.
                    SupportUploadLogger.LogError("ModernThemeService — the saved colors could not be read", ex);
                }
                _current = palette;
                _accent = accent;
                _upDown = upDown;
                _loaded = true;
            }
        }

        static Color ParseAccent(string text)
        {
            if (!string.IsNullOrWhiteSpace(text) && text.Trim().StartsWith("#"))
            {
                try
                {
                    return (Color)ColorConverter.ConvertFromString(text.Trim());
                }
                catch (FormatException)
                {
                }
            }
            return ModernAccent.FindByName(text).Color;
        }

        // ------------------------------------------------------------------
        // Per window colors. A window may wear a palette, an accent, or both of its own;
        // where it has none it follows the application's.
        // ------------------------------------------------------------------

        sealed class Own
        {
            public ModernPalette Palette;
            public Color? Accent;
        }

        /// <summary>
        /// Weakly keyed, so a window's own colors do not keep its resource dictionary alive.
        /// </summary>
        static readonly ConditionalWeakTable<ResourceDictionary, Own> Owns
            = new ConditionalWeakTable<ResourceDictionary, Own>();

        // The palette one window wears, or null when the window keeps the application's.
        public static ModernPalette OwnPalette(ResourceDictionary resources)
        {
            Own own;
            return resources != null && Owns.TryGetValue(resources, out own) ? own.Palette : null;
        }

        // The accent one window wears, or null when the window keeps the application's.
        public static Color? OwnAccent(ResourceDictionary resources)
        {
            Own own;
            return resources != null && Owns.TryGetValue(resources, out own) ? own.Accent : null;
        }

        public static bool HasOwn(ResourceDictionary resources)
        {
            return OwnPalette(resources) != null || OwnAccent(resources).HasValue;
        }

        // What this window wears at the moment — its own where it has one, the
        // application's where it does not.
        public static ModernPalette PaletteFor(ResourceDictionary resources)
        {
            return OwnPalette(resources) ?? Current;
        }

        public static Color AccentFor(ResourceDictionary resources)
        {
            return OwnAccent(resources) ?? Accent;
        }

        // Sets both of a window's own values at once, null removing that one; with both
        // null the window goes back to following the application.
        public static void SetOwn(ResourceDictionary resources, ModernPalette palette, Color? accent)
        {
            if (resources == null)
                throw new ArgumentNullException("resources");
            if (palette == null && !accent.HasValue)
                Owns.Remove(resources);
            else
            {
                Own own = Owns.GetOrCreateValue(resources);
                own.Palette = palette;
                own.Accent = accent;
            }
            ApplyEffective(resources);
            Action<ResourceDictionary> changed = OwnChanged;
            if (changed != null)
                changed(resources);
        }

        public static void ClearOwn(ResourceDictionary resources)
        {
            SetOwn(resources, null, null);
        }

        // Puts the palette, accent and up/down pair a window wears into its resources. A
        // window with a palette of its own keeps that palette's up/down pair.
        static void ApplyEffective(ResourceDictionary resources)
        {
            ModernPalette palette = PaletteFor(resources);
            UpDownPair upDown = OwnPalette(resources) != null ? null : UpDown.PairFor(palette);
            palette.ApplyTo(resources, AccentFor(resources), upDown);
        }

        static void Announce()
        {
            Targets.ForEach(ApplyEffective, (message, exception) =>
                SupportUploadLogger.LogError("ModernThemeService — " + message, exception));
            EventHandler changed = Changed;
            if (changed != null)
                changed(null, EventArgs.Empty);
        }
    }
}
