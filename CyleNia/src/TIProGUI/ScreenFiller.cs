using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Stretches a group of windows, keeping how they sit relative to each other, so that
    /// together they cover a screen's working area. Used for cloud layouts saved to fill the
    /// screen.
    /// </summary>
    public static class ScreenFiller
    {
        /// <summary>
        /// Fills the screen there is; with several, the area they cover together.
        /// </summary>
        public static void FillScreens(List<Form> forms)
        {
            Rectangle area = Screen.AllScreens.Select(s => s.WorkingArea).Aggregate(Rectangle.Union);
            Fill(area, forms);
        }

        public static void FillScreen(Screen screen, List<Form> forms)
        {
            Fill(screen.WorkingArea, forms);
        }

        /// <summary>
        /// Maps the box around the windows onto the area: each window keeps its share of the
        /// box's width and height.
        /// </summary>
        public static void Fill(Rectangle area, List<Form> forms)
        {
            List<Form> shown = forms.Where(f => !f.IsDisposed && f.WindowState == FormWindowState.Normal).ToList();
            if (shown.Count == 0)
                return;
            Rectangle box = shown.Select(f => f.DesktopBounds).Aggregate(Rectangle.Union);
            if (box.Width <= 0 || box.Height <= 0)
                return;
            double scaleX = (double)area.Width / box.Width;
            double scaleY = (double)area.Height / box.Height;
            foreach (Form form in shown)
            {
                Rectangle old = form.DesktopBounds;
                int left = area.Left + (int)Math.Round((old.Left - box.Left) * scaleX);
                int top = area.Top + (int)Math.Round((old.Top - box.Top) * scaleY);
                int right = area.Left + (int)Math.Round((old.Right - box.Left) * scaleX);
                int bottom = area.Top + (int)Math.Round((old.Bottom - box.Top) * scaleY);
                form.DesktopBounds = new Rectangle(left, top, right - left, bottom - top);
            }
        }
    }
}
