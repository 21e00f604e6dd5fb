using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The Radar lesson's picture: rings round a centre, a beam sweeping round, and stocks
    /// lighting up as blips when the beam passes them, each with its symbol and alert.
    /// </summary>
    public sealed class RadarView : TourPicture
    {
        // Seconds the beam takes to go round once.
        private const double Turn = 4.0;

        private static readonly IList<RadarBlip> Blips = new[]
        {
            new RadarBlip { Symbol = "NVDA", Alert = "New high", Angle = 35, Distance = 0.72, Up = true },
            new RadarBlip { Symbol = "TSLA", Alert = "Running down", Angle = 110, Distance = 0.48, Up = false },
            new RadarBlip { Symbol = "AMD", Alert = "Volume spike", Angle = 200, Distance = 0.80, Up = true },
            new RadarBlip { Symbol = "PLTR", Alert = "Gap up", Angle = 265, Distance = 0.36, Up = true },
            new RadarBlip { Symbol = "SOFI", Alert = "Crossed below VWAP", Angle = 320, Distance = 0.62, Up = false },
        };

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            if (width <= 0 || height <= 0) return;
            Color ink = ColorOf("TextMutedBrush", Color.FromRgb(142, 154, 166));
            Color accent = ColorOf("AccentBrush", Color.FromRgb(78, 201, 176));
            Color up = ColorOf("GainBrush", Color.FromRgb(34, 197, 94));
            Color down = ColorOf("LossBrush", Color.FromRgb(239, 68, 68));
            Point centre = new Point(width / 2, height / 2);
            double radius = Math.Min(width, height) / 2 - 8;

            Pen ring = new Pen(new SolidColorBrush(Alpha(ink, 0.35)), 1);
            for (int i = 1; i <= 3; i++)
                dc.DrawEllipse(null, ring, centre, radius * i / 3, radius * i / 3);
            dc.DrawLine(ring, new Point(centre.X - radius, centre.Y), new Point(centre.X + radius, centre.Y));
            dc.DrawLine(ring, new Point(centre.X, centre.Y - radius), new Point(centre.X, centre.Y + radius));

            // While standing still the beam rests at the top and every blip shows.
            double beam = Moving ? (Seconds % Turn) / Turn * 360 : 0;
            Point tip = At(centre, radius, beam);
            dc.DrawLine(new Pen(new SolidColorBrush(Alpha(accent, 0.9)), 2), centre, tip);
            for (int trail = 1; trail <= 6; trail++)
                dc.DrawLine(new Pen(new SolidColorBrush(Alpha(accent, 0.45 - trail * 0.07)), 2), centre, At(centre, radius, beam - trail * 4));

            foreach (RadarBlip blip in Blips)
            {
                // A blip glows when the beam has just passed it and fades over most of a turn.
                double since = ((beam - blip.Angle) % 360 + 360) % 360;
                double glow = Moving ? Math.Max(0, 1 - since / 300) : 1;
                if (glow <= 0.02) continue;
                Color color = blip.Up ? up : down;
                Point at = At(centre, radius * blip.Distance, blip.Angle);
                dc.DrawEllipse(new SolidColorBrush(Alpha(color, glow)), null, at, 4 + 2 * Ease(glow), 4 + 2 * Ease(glow));
                FormattedText symbol = Text(blip.Symbol, 11, Alpha(color, glow), true);
                dc.DrawText(symbol, new Point(at.X + 8, at.Y - symbol.Height));
                FormattedText alert = Text(blip.Alert, 9.5, Alpha(ink, glow));
                dc.DrawText(alert, new Point(at.X + 8, at.Y));
            }
        }

        // The point at a distance from the centre along a bearing, clockwise from the top.
        private static Point At(Point centre, double distance, double degrees)
        {
            double radians = (degrees - 90) * Math.PI / 180;
            return new Point(centre.X + Math.Cos(radians) * distance, centre.Y + Math.Sin(radians) * distance);
        }
    }
}
