/*
 * Labels the pre- and post-market parts of each visible trading day, marks where the regular
 * session opens and closes, and tells a tooltip which part a point falls in. Slot offsets of the
 * open and close within a day are the calendar minutes since session start divided by the slot
 * length, and every x is capped at NewestDayEdgeX. DrawSessionLabels clears the label lists and
 * counters, then for each day draws a label before its boundary. That order lets DrawBoundary drop
 * a time word that would overlap a label already placed, or a word placed earlier.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed partial class ChartCanvas
    {
        /// <summary>
        /// Returns null outside the plot, at or past the newest day's edge, or when session bands
        /// don't apply.
        /// </summary>
        public string SessionTipAt(Point p)
        {
            if (!SessionBandsApply || p.X < 0 || p.Y < 0 || p.X >= _view.PlotWidth || p.Y >= _view.PlotHeight || p.X >= NewestDayEdgeX())
                return null;
            var cal = _axis.Calendar;
            var perDay = _axis.SlotsPerDay;
            double slot = _view.XToSlot(p.X);
            int day = _axis.DayOrdinalOf(slot);
            // The slot's offset inside its day. For example, with session start 240, open 570 and
            // 5-minute slots, the open sits 66 slots in.
            double inDay = slot - day * perDay;
            double open = (cal.OpenMinute - cal.SessionStartMinute) / _axis.SlotMinutes;
            double close = (cal.CloseMinute - cal.SessionStartMinute) / _axis.SlotMinutes;
            return SessionBands.Tip(cal, day, SessionBands.PartAt(inDay, open, close, perDay), SlotAxis.DisplayZone);
        }

        void DrawSessionLabels(DrawingContext dc, double w, double h, double dpi)
        {
            _sessionLabels.Clear(); _boundaryWordBoxes.Clear(); SessionBoundaryMarksDrawn = 0; SessionBoundaryWordsDrawn = 0;
            if (!SessionBandsApply) return;
            var cal = _axis.Calendar;
            int perDay = _axis.SlotsPerDay;
            double preSlots = (cal.OpenMinute - cal.SessionStartMinute) / _axis.SlotMinutes;
            double rthSlots = (cal.CloseMinute - cal.SessionStartMinute) / _axis.SlotMinutes;
            int firstDay = _axis.DayOrdinalOf(_view.FirstVisibleSlot);
            int lastDay = _axis.DayOrdinalOf(_view.LastVisibleSlot);
            double stop = NewestDayEdgeX();
            // Scale is floored at 0.5, and the icon, gap and padding are scaled from 14, 5 and 6
            // px, then rounded.
            double k = Math.Max(0.5, Scale);
            double icon = Math.Round(14 * k);
            double gap = Math.Round(5 * k);
            double pad = Math.Round(6 * k);
            var display = SlotAxis.DisplayZone;
            for (int d = firstDay; d <= lastDay; d++)
            {
                double dayStart = d * perDay;
                // Every edge is capped at the newest day's edge, so future slots get no bands.
                double preX0 = Math.Min(stop, _view.SlotToX(dayStart));
                double openX = Math.Min(stop, _view.SlotToX(dayStart + preSlots));
                double closeX = Math.Min(stop, _view.SlotToX(dayStart + rthSlots));
                double postX1 = Math.Min(stop, _view.SlotToX(dayStart + perDay));
                // Only days at least 150 px wide (scaled) get boundary time words.
                bool wide = _view.SlotToX(dayStart + perDay) - _view.SlotToX(dayStart) >= 150 * k;
                // Pre-market is labelled when it has width, its open edge is right of x 0, and the
                // uncapped open is not past the newest edge.
                if (openX > preX0 && openX > 0 && _view.SlotToX(dayStart + preSlots) <= stop)
                {
                    DrawSessionLabel(dc, SessionPart.Pre, d, preX0, openX, w, h, icon, gap, pad, dpi);
                    DrawBoundary(dc, cal, d, true, openX, w, h, wide, k, dpi, display);
                }
                // Post-market works the same way, with the close edge left of the plot's right
                // side.
                if (postX1 > closeX && closeX < w && _view.SlotToX(dayStart + rthSlots) <= stop)
                {
                    DrawSessionLabel(dc, SessionPart.Post, d, closeX, postX1, w, h, icon, gap, pad, dpi);
                    DrawBoundary(dc, cal, d, false, closeX, w, h, wide, k, dpi, display);
                }
            }
        }

        void DrawSessionLabel(DrawingContext dc, SessionPart part, int day, double x0, double x1,
            double w, double h, double icon, double gap, double pad, double dpi)
        {
            // Only the part of the band inside 0..w counts as room.
            double width = Math.Min(x1, w) - Math.Max(x0, 0);
            if (width <= 0) return;
            var brush = part == SessionPart.Pre ? _theme.PreInk : _theme.PostInk;
            var text = _theme.Format(SessionBands.Name(part), brush, true, dpi, 11);
            var level = SessionBands.LabelLevel(width, text.Width, icon, gap, pad);
            // LabelLevel decides between icon plus text, icon only, or nothing.
            if (level == SessionLabelLevel.None) return;
            double labelWidth = level == SessionLabelLevel.Full ? icon + gap + text.Width : icon;
            double labelHeight = Math.Max(icon, text.Height);
            double left = Math.Round(SessionBands.LabelLeft(x0, Math.Min(x1, w), 0, labelWidth, pad));
            double top = Math.Round(h - labelHeight - 6 * Math.Max(0.5, Scale));

            // The band's own face, drawn from its 24-unit viewBox at icon size.
            double scale = icon / SessionBands.IconBox;
            // The icon is moved into place, then scaled from its 24-unit box; the two transforms
            // are popped in reverse order.
            dc.PushTransform(new TranslateTransform(left, top + (labelHeight - icon) / 2));
            dc.PushTransform(new ScaleTransform(scale, scale));
            var pen = new Pen(brush, SessionBands.IconStroke)
                { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            dc.DrawGeometry(null, pen, part == SessionPart.Pre ? SessionBands.Sun : SessionBands.Moon);
            dc.Pop();
            dc.Pop();
            if (level == SessionLabelLevel.Full)
                dc.DrawText(text, new Point(left + icon + gap, top + (labelHeight - text.Height) / 2));
            // Placed boxes are kept so boundary words can avoid them.
            _sessionLabels.Add(new SessionLabelDrawn { Part = part, Day = day, Level = level,
                Box = new Rect(left, top, labelWidth, labelHeight) });
        }

        void DrawBoundary(DrawingContext dc, SessionCalendar cal, int day, bool open, double x,
            double w, double h, bool wide, double s, double dpi, TimeZoneInfo display)
        {
            // The mark is drawn only strictly inside the plot width.
            if (x <= 0 || x >= w) return;
            double px = Crisp(x);
            dc.DrawLine(_theme.SessionMarkPen, new Point(px, 0), new Point(px, h));
            SessionBoundaryMarksDrawn++;
            if (!wide) return;
            var text = _theme.Format(SessionBands.BoundaryText(cal, day, open, display), _theme.TextDim, false, dpi, 9);
            double top = Math.Round(h - text.Height - 6 * s);
            // The time word sits right of an opening line and left of a closing line, 4 px
            // (scaled) away.
            double left = open ? px + 4 * s : px - 4 * s - text.Width;
            // A word is dropped if it would come within 2 px of either plot edge, if it touches
            // any session label, or if its box, widened 6 px (scaled) on each side, touches an
            // earlier word. The stored box is unpadded.
            if (left < 2 || left + text.Width > w - 2) return;
            var box = new Rect(left, top, text.Width, text.Height);
            foreach (var label in _sessionLabels)
                if (label.Box.IntersectsWith(box)) return;
            var wordBox = new Rect(box.Left - 6 * s, box.Top, box.Width + 12 * s, box.Height);
            foreach (var other in _boundaryWordBoxes)
                if (other.IntersectsWith(wordBox)) return;
            _boundaryWordBoxes.Add(box);
            dc.DrawText(text, new Point(left, top));
            SessionBoundaryWordsDrawn++;
        }
    }
}
