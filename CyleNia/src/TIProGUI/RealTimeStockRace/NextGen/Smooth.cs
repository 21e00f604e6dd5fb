using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
    /// <summary>
    /// Motion that reads as live instead of as teleporting.
    ///
    /// Slide    - a row lands in a new slot. Its y offset starts at the distance
    ///            it moved and a critically damped spring pulls it back to rest.
    /// Flash    - a price changed. The cell tints green or red and fades,
    ///            green for up, red for down.
    /// Width    - a bar changes width. With Steady set it glides over a second;
    ///            otherwise a spring carries it to the new width.
    ///
    /// All springs are stepped from CompositionTarget.Rendering, which is only
    /// hooked while something is in flight.
    /// </summary>
    public static class Smooth
    {
        /// <summary>
        /// The displayed vertical offset, in pixels, of an element from its
        /// layout slot; a spring eases it back to zero.
        /// </summary>
        public static readonly DependencyProperty SlideProperty =
            DependencyProperty.RegisterAttached("Slide", typeof(double), typeof(Smooth),
                new PropertyMetadata(0.0, OnSlideChanged));

        public static void SetSlide(DependencyObject element, double value) => element?.SetValue(SlideProperty, value);
        public static double GetSlide(DependencyObject element) => element == null ? 0 : (double)element.GetValue(SlideProperty);

        /// <summary>
        /// Adds the new distance to wherever the element currently stands and
        /// lets the spring pull it back to its slot.
        /// </summary>
        private static void OnSlideChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element)
            {
                return;
            }

            double distance = (double)e.NewValue;
            // Offsets under half a pixel are not worth a spring; this also skips the write back to
            // zero that ends a move.
            if (Math.Abs(distance) < 0.5)
            {
                return; // slot change with no offset
            }

            // A spring still in flight is continued: the offset restarts from
            // where the last one stands, so a fast race never pauses between moves.
            if (element.RenderTransform is not TranslateTransform transform)
            {
                transform = new TranslateTransform();
                element.RenderTransform = transform;
            }

            Spring spring = Springs.TryGetValue(transform, out Spring current) ? current : null;
            // Starting from the spring's live X keeps the row visually where it is. Example: a row
            // still 30 px below its slot that moves down another 40 px starts at 70.
            double atRest = spring != null ? spring.X : transform.Y;
            double offset = atRest + distance;

            // Clear any Y animation so it does not override what the spring sets.
            transform.BeginAnimation(TranslateTransform.YProperty, null);
            if (spring == null)
            {
                spring = new Spring { Apply = apply => transform.Y = apply };
            }

            spring.X = offset;
            spring.Target = 0;

            // A long move is given a softer spring.
            spring.Tune(SlideStiffness(offset), 1.0);
            // Applied at once so the row appears at its old place on this frame, before the first
            // spring step.
            transform.Y = offset;

            Run(transform, spring);
        }

        private static double SlideStiffness(double distance)
        {
            // Stiffness falls 1 per 95 px moved, with a floor of 3.4. Example: 190 px gives 8.2 -
            // 2 = 6.2; 456 px or more gives 3.4.
            return Math.Max(3.4, 8.2 - Math.Abs(distance) / 95.0);
        }

        /// <summary>
        /// A value bound to a cell; each change after the first makes the cell
        /// flash in the colour of the runner's price direction.
        /// </summary>
        public static readonly DependencyProperty FlashProperty =
            DependencyProperty.RegisterAttached("Flash", typeof(double), typeof(Smooth),
                new PropertyMetadata(0.0, OnFlashChanged));

        public static void SetFlash(DependencyObject element, double value) => element?.SetValue(FlashProperty, value);
        public static double GetFlash(DependencyObject element) => element == null ? 0 : (double)element.GetValue(FlashProperty);

        /// <summary>
        /// The tint appears in a step and then fades rather than fading from
        /// opaque: each new tick takes over the same element.
        /// </summary>
        private static readonly Duration Fade = new Duration(TimeSpan.FromMilliseconds(700));

        private static void OnFlashChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Border border)
            {
                return;
            }

            // The first write, from the default of zero, does not flash.
            if (0.0 == (double)e.OldValue)
            {
                return;
            }

            var race = border.DataContext as RaceRunner;
            // Without a RaceRunner in the DataContext the flash is always the up colour.
            Color colour = Tint(border, race == null || race.PriceUp);
            // A new brush per tick, because an animated brush cannot be reused and the old one may
            // still be fading.
            var brush = new SolidColorBrush(colour);
            border.Background = brush;
            brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(
                Color.FromArgb(0, colour.R, colour.G, colour.B), Fade)
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        }

        private static Color Tint(FrameworkElement element, bool up)
        {
            // The theme's own win and lose brushes; the hardcoded green and red
            // are the fallback when those brushes are absent.
            var tick = element.TryFindResource(up ? "Win" : "Lose") as SolidColorBrush;
            Color c = tick == null
                ? (up ? Color.FromRgb(34, 197, 94) : Color.FromRgb(239, 68, 68))
                : tick.Color;
            // Alpha 120 of 255 keeps the cell text readable under the tint.
            return Color.FromArgb(120, c.R, c.G, c.B);
        }

        /// <summary>
        /// When set, width changes glide linearly over a second instead of
        /// being carried by a spring.
        /// </summary>
        public static readonly DependencyProperty SteadyProperty =
            DependencyProperty.RegisterAttached("Steady", typeof(bool), typeof(Smooth),
                new PropertyMetadata(false));

        public static void SetSteady(DependencyObject element, bool value) => element?.SetValue(SteadyProperty, value);
        public static bool GetSteady(DependencyObject element) => element != null && (bool)element.GetValue(SteadyProperty);

        public static readonly DependencyProperty WidthProperty =
            DependencyProperty.RegisterAttached("Width", typeof(double), typeof(Smooth),
                new PropertyMetadata(double.NaN, OnWidthChanged));

        public static void SetWidth(DependencyObject element, double value) => element?.SetValue(WidthProperty, value);
        public static double GetWidth(DependencyObject element) => element == null ? double.NaN : (double)element.GetValue(WidthProperty);

        private static readonly Duration SteadyGlide = new Duration(TimeSpan.FromMilliseconds(1000));

        private static void OnWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element)
            {
                return;
            }

            double value = (double)e.NewValue;
            // NaN and negative widths are ignored entirely, so the bar stays at its current width.
            if (double.IsNaN(value) || value < 0)
            {
                return;
            }

            // The first width is set directly; there is nothing to animate from.
            if (double.IsNaN((double)e.OldValue))
            {
                element.BeginAnimation(FrameworkElement.WidthProperty, null);
                element.Width = value;
                return;
            }

            // A value that matches where the bar is already headed is ignored.
            Springs.TryGetValue(element, out Spring interrupted);
            // Compares against the spring's target, not its current width, so repeating the same
            // value does not restart a glide that is still in motion.
            double already = interrupted != null ? interrupted.Target : element.Width;
            if (!double.IsNaN(already) && Math.Abs(value - already) < 0.5)
            {
                return;
            }

            // Steady bars glide; a spring in flight hands over its current width.
            if (GetSteady(element))
            {
                if (interrupted != null)
                {
                    Springs.Remove(element);
                    // Hands the spring's current width over as the glide's starting point.
                    // Removing the spring first stops the next frame from overwriting the
                    // animation.
                    element.Width = interrupted.X;
                }

                element.BeginAnimation(FrameworkElement.WidthProperty,
                    new DoubleAnimation(value, SteadyGlide) { FillBehavior = FillBehavior.HoldEnd });
                return;
            }

            if (interrupted == null)
            {
                // Release a held Width animation so the spring's writes take effect.
                double held = element.Width;
                element.BeginAnimation(FrameworkElement.WidthProperty, null);
                element.Width = held;
                // The clamp keeps overshoot from writing a negative Width, which WPF rejects.
                interrupted = new Spring { X = held, Apply = w => element.Width = Math.Max(0, w) };
            }

            interrupted.Target = value;
            // With zeta 1.0 the spring is critically damped: it settles without overshoot in
            // theory; the overshoot clamp above is for the integrator.
            interrupted.Tune(7.5, 1.0);
            Run(element, interrupted);
        }

        // One render-paced loop driving any number of springs. Springs are
        // released at rest, so an idle screen has no per-frame work.
        private static void Run(DependencyObject key, Spring spring)
        {
            // One spring per key: a new spring for the same element or transform replaces the old
            // one in the loop.
            Springs[key] = spring;

            if (_hooked)
            {
                return;
            }

            _hooked = true;
            // The clock is reset on hook, so the first frame after an idle period does not count
            // the idle time.
            _lastFrame = Clock.Elapsed.TotalSeconds;
            CompositionTarget.Rendering += Frame;
        }

        /// <summary>Longest step the spring integrates in one pass.</summary>
        private const double SimulationWindow = 0.0020833333333333333;

        /// <summary>Longest elapsed time a single frame advances the springs.</summary>
        private const double MaxFrameDelta = 0.05;

        private static double _lastFrame;
        private static bool _hooked;

        private static void Frame(object sender, EventArgs e)
        {
            double now = Clock.Elapsed.TotalSeconds;

            // Elapsed seconds, capped so a stall does not arrive as one giant step.
            double delta = Math.Min(MaxFrameDelta, now - _lastFrame);
            _lastFrame = now;
            if (delta <= 0)
            {
                return;
            }

            // Landed keys are collected first and removed after the loop, because removing from
            // the dictionary while enumerating it throws.
            List<DependencyObject> landed = null;
            foreach (KeyValuePair<DependencyObject, Spring> item in Springs)
            {
                if (item.Value.Step(delta))
                {
                    (landed ?? (landed = new List<DependencyObject>())).Add(item.Key);
                }
            }

            if (landed != null)
            {
                foreach (DependencyObject key in landed)
                {
                    Springs.Remove(key);
                }
            }

            if (Springs.Count > 0)
            {
                return;
            }

            // Nothing left in flight: unhook until the next Run, which resets the clock.
            CompositionTarget.Rendering -= Frame;
            _hooked = false;
        }

        private sealed class Spring
        {
            public double X;
            public double V;
            public double Target;
            public Action<double> Apply;

            public void Tune(double omega, double zeta)
            {
                Omega = omega;
                Zeta = zeta;
            }

            public double Omega = 7.5;
            public double Zeta = 1.0;

            /// <summary>True at rest; the target is then applied exactly.</summary>
            public bool Step(double dt)
            {
                // Semi-implicit Euler, sub-stepped.
                for (double remaining = dt; remaining > 1e-9; remaining -= SimulationWindow)
                {
                    double step = Math.Min(SimulationWindow, remaining);
                    // Damped spring acceleration; with zeta 1 it is critically damped at angular
                    // frequency omega.
                    double velocity = -Omega * Omega * (X - Target) - 2 * Zeta * Omega * V;
                    V += velocity * step;
                    X += V * step;
                }

                // Rest needs both a position within 0.25 px and a speed under 3 px per second, so
                // a fast pass through the target does not count as rest.
                if (Math.Abs(X - Target) < 0.25 && Math.Abs(V) < 3.0)
                {
                    X = Target;
                    V = 0;
                    Apply(X);
                    return true;
                }

                Apply(X);
                return false;
            }
        }

        private static readonly Dictionary<DependencyObject, Spring> Springs = new Dictionary<DependencyObject, Spring>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
    }
}
