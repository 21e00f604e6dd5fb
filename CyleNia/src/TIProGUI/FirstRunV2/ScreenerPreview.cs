using System;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The Screener lesson's picture: a top list whose rows slide in one after another, each
    /// with its symbol, price and change, the biggest movers first.
    /// </summary>
    public sealed class ScreenerPreview : TourPicture
    {
        private static readonly string[] Symbols = { "SMCI", "NVDA", "COIN", "MARA", "AMD", "PLTR" };
        private static readonly double[] Prices = { 912.40, 121.77, 241.05, 22.18, 164.30, 27.92 };
        private static readonly double[] Changes = { 8.4, 5.1, 4.6, 3.9, 2.7, 2.2 };

        // Seconds between one row and the next.
        private const double Beat = 0.35;
        private const double RowHeight = 30;

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            if (width <= 0 || ActualHeight <= 0) return;
            Color ink = ColorOf("TextBrush", Color.FromRgb(239, 243, 245));
            Color muted = ColorOf("TextMutedBrush", Color.FromRgb(142, 154, 166));
            Color line = ColorOf("LineBrush", Color.FromRgb(42, 52, 64));
            Color up = ColorOf("GainBrush", Color.FromRgb(34, 197, 94));
            Color surface = ColorOf("SurfaceBrush", Color.FromRgb(19, 28, 36));
            dc.DrawRoundedRectangle(new SolidColorBrush(surface), new Pen(new SolidColorBrush(line), 1),
                new Rect(0.5, 0.5, width - 1, ActualHeight - 1), 8, 8);
            FormattedText header = Text("TOP GAINERS", 10, muted, true);
            dc.DrawText(header, new Point(14, 10));
            double top = 10 + header.Height + 8;
            // The rows come in over and over while moving; standing still shows them all.
            double cycle = Symbols.Length * Beat + 2.5;
            double t = Moving ? Seconds % cycle : cycle;
            for (int i = 0; i < Symbols.Length; i++)
            {
                double share = Ease((t - i * Beat) / 0.4);
                if (share <= 0) continue;
                double y = top + i * RowHeight;
                if (y + RowHeight > ActualHeight) break;
                double slide = (1 - share) * 24;
                dc.PushOpacity(share);
                dc.DrawLine(new Pen(new SolidColorBrush(Alpha(line, 0.8)), 1), new Point(10, y + RowHeight - 1), new Point(width - 10, y + RowHeight - 1));
                dc.DrawText(Text(Symbols[i], 12, ink, true), new Point(14 + slide, y + 6));
                FormattedText price = Text(Prices[i].ToString("0.00"), 12, muted, false, true);
                dc.DrawText(price, new Point(width * 0.5 - price.Width / 2 + slide, y + 6));
                FormattedText change = Text("+" + Changes[i].ToString("0.0") + "%", 12, up, true, true);
                double pill = change.Width + 12;
                dc.DrawRoundedRectangle(new SolidColorBrush(Alpha(up, 0.16)), null,
                    new Rect(width - 14 - pill + slide, y + 4, pill, RowHeight - 9), 5, 5);
                dc.DrawText(change, new Point(width - 14 - pill + 6 + slide, y + 6));
                dc.Pop();
            }
        }
    }
}
