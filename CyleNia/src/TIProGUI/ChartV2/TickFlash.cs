/*
 * Briefly washes the border background with the gain or loss colour, fading from 0.32 opacity to
 * zero over 650 ms, and records the flash count, direction and colour.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyleNia.TIProGUI.ChartV2
{
    public class TickFlash : Border
    {
        public static bool Enabled = true;

        public int Flashes { get; private set; }

        public bool LastUp { get; private set; }

        public Color LastTint { get; private set; }

        public void Flash(bool up)
        {
            if (!Enabled) return;
            SolidColorBrush shade = TryFindResource(up ? "GainBrush" : "LossBrush") as SolidColorBrush;
            // These fixed colours apply when the resource is missing or is not a solid brush. Each
            // flash uses a new brush, which replaces the previous one.
            Color tint = shade != null ? shade.Color : (up ? Color.FromRgb(63, 185, 80) : Color.FromRgb(229, 83, 75));
            SolidColorBrush wash = new SolidColorBrush(tint) { Opacity = 0 };
            Background = wash;
            wash.BeginAnimation(Brush.OpacityProperty, new DoubleAnimation(0.32, 0, TimeSpan.FromMilliseconds(650))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            });
            Flashes += 1;
            LastUp = up;
            LastTint = tint;
        }
    }
}
