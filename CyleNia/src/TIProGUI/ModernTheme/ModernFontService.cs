using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernTheme
{
    // The font the modern windows use: the application's when one has been set, otherwise
    // the default face and size, and a window's own family or size where it has one. The
    // values reach the windows as resources, so a change shows while a window is open.
    public static class ModernFontService
    {
        public const string DefaultFamily = "Segoe UI";
        public const double DefaultPixels = 12;

        /// <summary>
        /// Keeps weak track of the registered window resources, so a window that is never
        /// unregistered is not held alive by this list alone.
        /// </summary>
        static readonly ResourceTargets Targets = new ResourceTargets("ModernFontService");

        // Null while the windows keep the default font.
        static string _family;
        // The size in points, read only while _family is set.
        static double _points;

        // The sizes Set accepts, in points.
        public const double MinPoints = 4;
        public const double MaxPoints = 72;

        internal static int TargetCount
        {
            get
            {
                return Targets.Count;
            }
        }

        // Whether no application font has been set.
        public static bool IsDefault { get { return _family == null; } }

        /// <summary>
        /// The family the application asks for, or the default face while none has been set.
        /// </summary>
        public static string Family
        {
            get
            {
                return _family ?? DefaultFamily;
            }
        }

        /// <summary>
        /// Nine points while no font is set: 9 * 96 / 72 gives 12 pixels, so the default size
        /// equals DefaultPixels and the scale is 1.
        /// </summary>
        public static double Points
        {
            get
            {
                return _family == null ? 9 : _points;
            }
        }

        // The size in pixels.
        public static double Pixels
        {
            get
            {
                // MaxPoints is 72, so this is points to 96-dpi pixels: 10.5 points give 14 pixels.
                return Points * 96 / MaxPoints;
            }
        }

        // How far this font is from the default size, for the metrics a window builds in code.
        public static double Scale
        {
            get
            {
                // For example, 15 pixels against the 12-pixel default gives a scale of 1.25.
                return Pixels / DefaultPixels;
            }
        }

        /// <summary>
        /// Raised after every registered window has taken the new font, with a null sender.
        /// </summary>
        public static event EventHandler Changed;

        public static void Register(ResourceDictionary resources)
        {
            Targets.Add(resources);
            // A window registered after a change still gets the font at once, without waiting for
            // the next Announce.
            ApplyEffective(resources);
        }

        public static void Unregister(ResourceDictionary resources)
        {
            Targets.Remove(resources);
        }

        // Where a problem with following the application's font is written; the same
        // message is written only once in a row.
        public static Action<string, Exception> ProblemWriter = (message, exception) =>
        {
            if (exception == null)
                SupportUploadLogger.Log("ModernFontService — " + message);
            else
                SupportUploadLogger.LogError("ModernFontService — " + message, exception);
        };

        static string _lastProblem;

        // Follows a Windows Forms font; the classic default font puts the windows back to
        // their own default.
        public static void SetFromClassic(System.Drawing.Font font)
        {
            try
            {
                if (font == null)
                {
                    Reset();
                    return;
                }
                string family = font.Name;
                double points = font.SizeInPoints;
                // The classic default face and size count as "no application font", so the modern
                // windows keep their own default rather than copying the classic one.
                if (string.Equals(family, GuiEnvironment.DEFAULT_FONT, StringComparison.OrdinalIgnoreCase)
                        && Math.Abs(points - GuiEnvironment.DEFAULT_FONTSIZE) < 0.01)
                    Reset();
                else if (string.IsNullOrWhiteSpace(family) || double.IsNaN(points) || points < MinPoints || points > MaxPoints)
                    Complain("the application's font (" + (family ?? "no name") + ", " + points
                        + " points) is not one the modern windows can follow; they keep the font they have", null);
                else
                    Set(family, points);
            }
            catch (Exception ex)
            {
                Complain("following the application's font failed; the modern windows keep the font they have", ex);
            }
        }

        static void Complain(string message, Exception exception)
        {
            // Only a repeat of the very last message is dropped; a different message in between
            // lets it be written again.
            if (message == _lastProblem)
                return;
            _lastProblem = message;
            try
            {
                // A writer that throws must not stop the font from being followed, so its failure
                // is swallowed.
                ProblemWriter?.Invoke(message, exception);
            }
            catch (Exception)
            {
            }
        }

        public static void Set(string family, double points)
        {
            if (string.IsNullOrWhiteSpace(family))
                throw new ArgumentException("A font needs a family.", "family");
            if (double.IsNaN(points) || points < MinPoints || points > MaxPoints)
                throw new ArgumentOutOfRangeException("points", "A font of " + points + " points is not one anybody can read.");
            // Setting the same family and nearly the same size again raises no Changed and touches
            // no window.
            if (_family == family && Math.Abs(_points - points) < 0.001)
                return;
            _family = family;
            _points = points;
            Announce();
        }

        public static void Reset()
        {
            // Already on the default: nothing changes, so nothing is announced.
            if (_family == null)
                return;
            _family = null;
            Announce();
        }

        // ------------------------------------------------------------------
        // Per window fonts. A window may wear a family, a size, or both of its own;
        // where it has none it follows the application's.
        // ------------------------------------------------------------------

        // The family one window wears, or null when the window keeps the application's.
        public static string OwnFamily(ResourceDictionary resources)
        {
            if (resources == null)
                return null;
            Own own;
            return Owns.TryGetValue(resources, out own) ? own.Family : null;
        }

        // The size one window wears, in points, or null for the application's size.
        public static double? OwnPoints(ResourceDictionary resources)
        {
            if (resources == null)
                return null;
            Own own;
            return Owns.TryGetValue(resources, out own) ? own.Points : (double?)null;
        }

        public static bool HasOwn(ResourceDictionary resources)
        {
            // A window counts as having its own font if it overrides either value.
            return OwnFamily(resources) != null || OwnPoints(resources).HasValue;
        }

        // What this window wears at the moment — its own where it has one, the
        // application's where it does not.
        public static string FamilyFor(ResourceDictionary resources)
        {
            return OwnFamily(resources) ?? Family;
        }

        public static double PointsFor(ResourceDictionary resources)
        {
            return OwnPoints(resources) ?? Points;
        }

        // Sets both of a window's own values at once, null removing that one; with both
        // null the window goes back to following the application.
        public static void SetOwn(ResourceDictionary resources, string family, double? points)
        {
            if (resources == null)
                throw new ArgumentNullException("resources");
            // A blank family is treated as no family of its own.
            if (string.IsNullOrWhiteSpace(family))
                family = null;
            // With neither value left the entry goes, so HasOwn turns false and the window follows
            // the application again.
            if (family == null && !points.HasValue)
                Owns.Remove(resources);
            else
            {
                Own own = Owns.GetOrCreateValue(resources);
                own.Family = family;
                own.Points = points;
            }
            ApplyEffective(resources);
        }

        public static void ClearOwn(ResourceDictionary resources)
        {
            SetOwn(resources, null, null);
        }

        sealed class Own
        {
            public string Family;
            public double? Points;
        }

        /// <summary>
        /// Weakly keyed, so a window's own font does not keep its resource dictionary alive.
        /// </summary>
        static readonly ConditionalWeakTable<ResourceDictionary, Own> Owns
            = new ConditionalWeakTable<ResourceDictionary, Own>();

        // The font resources one window is handed.
        sealed class FontTokens : ResourceDictionary
        {
        }

        // Puts the family, size and scale a window wears into its resources. The built
        // token sets are kept per thread, because a resource dictionary belongs to the
        // thread that built it.
        static void ApplyEffective(ResourceDictionary resources)
        {
            string family = FamilyFor(resources);
            // The same conversion as Pixels, but for this window's own size where it has one.
            double pixels = PointsFor(resources) * 96 / MaxPoints;
            Dictionary<string, FontTokens> built = _built
                ?? (_built = new Dictionary<string, FontTokens>());
            // "R" with the invariant culture gives a key that round-trips the size exactly and
            // does not change with the user's locale.
            string key = family + "|" + pixels.ToString("R", CultureInfo.InvariantCulture);
            FontTokens tokens;
            // Windows wearing the same family and size on one thread share one token set.
            if (!built.TryGetValue(key, out tokens))
            {
                tokens = new FontTokens();
                tokens["AppFontFamily"] = new FontFamily(family);
                tokens["AppFontSize"] = pixels;
                tokens["AppFontScale"] = pixels / DefaultPixels;
                built[key] = tokens;
            }
            TokenSlot.Put(resources, tokens);
        }

        // The token sets built on this thread, keyed by family and size.
        [ThreadStatic]
        static Dictionary<string, FontTokens> _built;

        static void Announce()
        {
            // Each failure clears the last message first, so every failing window is reported even
            // when the messages repeat.
            Targets.ForEach(ApplyEffective, (message, exception) =>
            {
                _lastProblem = null;
                Complain(message, exception);
            });
            EventHandler changed = Changed;
            if (changed != null)
                changed(null, EventArgs.Empty);
        }
    }
}
