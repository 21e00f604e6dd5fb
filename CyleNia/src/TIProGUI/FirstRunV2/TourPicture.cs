using System;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// One of the interface pictures the walkthrough tours, drawn by hand rather than captured from
    /// a real window.
    ///
    /// While it is loaded, a picture is redrawn on every rendered frame, unless the system's
    /// client-area animation setting is off, in which case it stands still.
    /// </summary>
    public abstract class TourPicture : FrameworkElement {
        private bool _moving;
        private readonly System.DateTime _start = DateTime.UtcNow;

        protected TourPicture() {
            SnapsToDevicePixels = true;
            // Animates only where the system's client-area animation setting is on, read once at
            // load.
            Loaded += (s, e) => Move(SystemParameters.ClientAreaAnimation);
            // Unhooks from the rendering event so an unloaded picture is not kept alive or
            // redrawn.
            Unloaded += (s, e) => Move(false);
        }

        /// <summary>Seconds since the picture was built, or zero while it stands still.</summary>
        protected double Seconds {
            // Counts from construction, not from load, so a picture loaded late starts partway
            // through its motion.
            get { return _moving ? (DateTime.UtcNow - _start).TotalSeconds : 0; }
        }

        protected bool Moving { get { return _moving; } }

        private void Move(bool on) {
            // Guards against subscribing to Rendering twice, which would redraw twice per frame.
            if (on == _moving) {
                return;
            }

            _moving = on;
            if (on) {
                CompositionTarget.Rendering += OnFrame;
            } else {
                CompositionTarget.Rendering -= OnFrame;
            }
        }

        private void OnFrame(object sender, EventArgs e) {
            InvalidateVisual();
        }

        protected Color ColorOf(string key, Color fallback) {
            // Only a solid brush resource is used; a missing key or any other brush type gives the
            // fallback.
            return (TryFindResource(key) as SolidColorBrush) is SolidColorBrush brush ? brush.Color : fallback;
        }

        protected static Color Alpha(Color c, double share) {
            // The share is clamped to 0 to 1 before scaling, so out-of-range values cannot wrap
            // the byte.
            return Color.FromArgb((byte)(Math.Max(0, Math.Min(255, share * 255))), c.R, c.G, c.B);
        }

        protected static Color Blend(Color a, Color b, double share) {
            // Share 0 gives a and 1 gives b; shares outside 0 to 1 are not clamped.
            return Color.FromRgb((byte)(a.R + (b.R - a.R) * share),
                (byte)(a.G + (b.G - a.G) * share), (byte)(a.B + (b.B - a.B) * share));
        }

        protected FormattedText Text(string s, double size, Color color, bool bold = false, bool mono = false) {
            // PixelsPerDip from the element's DPI keeps text sharp on scaled displays.
            return new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily(mono ? "Consolas" : "Segoe UI"), FontStyles.Normal,
                    bold ? FontWeights.SemiBold : FontWeights.Normal, FontStretches.Normal),
                size, new SolidColorBrush(color), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        }

        /// <summary>Cubic ease-out over the range 0 to 1: a stamp arrives and settles rather than snapping on.</summary>
        protected static double Ease(double x) {
            // Example: Ease(0.5) = 1 − 0.5³ = 0.875, so most of the motion is done by the
            // midpoint.
            return 1 - Math.Pow(1 - Math.Max(0, Math.Min(1, x)), 3);
        }
    }
}
