/*
 * Draws an animated card picture: a rounded gradient background, seven stars, a crescent and the
 * chosen assistant's face inside an orange ring. Each frame is drawn in OnRender from the base
 * class's Seconds and Moving values. When Moving is false, every animated value takes a fixed
 * pose. The face brush is loaded on the first render and reused after that.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// The end card's night sky: twinkling stars, a moon sliding down, and the chosen assistant's
    /// face in a glowing orange ring.
    /// </summary>
    public sealed class NightBadge : TourPicture {
        private static readonly Point[] Stars = {
            new Point(.12, .18), new Point(.30, .08), new Point(.78, .14), new Point(.88, .32),
            new Point(.18, .40), new Point(.66, .06), new Point(.50, .22)
        };
        private static readonly Color Orange = Color.FromRgb(0xFF, 0x8A, 0x00);

        private Brush _face;

        protected override void OnRender(DrawingContext dc) {
            double w = ActualWidth, h = ActualHeight;
            // Nothing is drawn until layout gives the control a positive size.
            if (w <= 0 || h <= 0) return;
            double t = Seconds;
            // The palette's IsLight picks the light or the dark colors for the sky, the stars and
            // the moon.
            bool light = ModernThemeService.PaletteFor(Resources).IsLight;

            dc.DrawRoundedRectangle(new LinearGradientBrush(
                light ? Color.FromRgb(0xE8, 0xEE, 0xFA) : Color.FromRgb(0x0B, 0x11, 0x1D),
                light ? Color.FromRgb(0xFF, 0xDC, 0xB0) : Color.FromRgb(0x4A, 0x2A, 0x14), 90),
                null, new Rect(0, 0, w, h), 14, 14);

            Color star = light ? Color.FromRgb(0x8A, 0x97, 0xC8) : Color.FromRgb(0xFF, 0xF2, 0xD8);
            for (int i = 0; i < Stars.Length; i++) {
                // Twinkle opacity runs from 0.35 to 1, and each star's phase is offset by i*1.7 so
                // the stars do not pulse together. For example, where the sine is 0, tw is 0.675
                // and the alpha is 172.
                double tw = Moving ? 0.35 + 0.65 * (0.5 + 0.5 * Math.Sin(t * 2.2 + i * 1.7)) : 0.8;
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb((byte)(255 * tw), star.R, star.G, star.B)), null,
                    new Point(Stars[i].X * w, Stars[i].Y * h), 1.2, 1.2);
            }
            // The moon sliding down into its spot.
            double fall = Moving ? (t % 9) / 9.0 : 0.6;
            // Clone gives a copy whose Transform can be set each frame. fall climbs from 0 to just
            // under 1 over each 9 seconds, moving the moon's y from 0.55h to about 0.20h. At rest,
            // fall is 0.6, which puts the moon at 0.34h.
            var moon = Geometry.Parse("M0 -7a7 7 0 1 0 6 11a6 6 0 1 1 -6 -11z").Clone();
            moon.Transform = new TranslateTransform(w * 0.82, h * (0.55 - 0.35 * fall));
            dc.DrawGeometry(new SolidColorBrush(light ? Color.FromRgb(0xF0, 0x8A, 0x1C) : Color.FromRgb(0xFF, 0xB0, 0x3A)),
                null, moon);

            // _face stays non-null after the first attempt, including the Transparent fallback, so
            // a failed load is not retried.
            if (null == _face) {
                // Loaded once; a blank face when it cannot be read.
                try {
                    HollyHeroKind holly = AssistantFaces.Chosen(AssistantFaces.HeroSetting());
                    _face = HollyHero.FaceBrush(holly, HollyHero.FaceSource(holly)) ?? Brushes.Transparent;
                } catch (Exception) { _face = Brushes.Transparent; }
            }
            var center = new Point(w * 0.46, h * 0.60);
            // r is 0.26 of the shorter side. For example, a 200 by 100 picture gives r = 26, with
            // the glow ring drawn at 28.
            double r = Math.Min(w, h) * 0.26;
            // The glow holds still when the picture is not moving.
            double glow = Moving ? 0.5 + 0.5 * Math.Sin(t * 2) : 1;
            // The glow alpha runs from 70 to 140 while the picture moves and sits at 140 when it
            // is still.
            dc.DrawEllipse(null, new System.Windows.Media.Pen(
                new SolidColorBrush(Color.FromArgb((byte)(70 + 70 * glow), Orange.R, Orange.G, Orange.B)), 7),
                center, r + 2, r + 2);
            dc.DrawEllipse(_face, new System.Windows.Media.Pen(new SolidColorBrush(Orange), 2), center, r, r);
        }
    }
}
