/*
 * These helpers decide whether a screen point, by default the mouse cursor, rests on something
 * that shows a stock. That can be a chart or single-stock window, a PositionsGrid, or a positions
 * list inside a BrokeragePlus form. IsOnStock walks the WinForms parent chain from the control
 * under the point. Inside a BrokeragePlus form it hands off to OnPositionsAt, which hit-tests the
 * WPF content of an ElementHost and climbs the element tree looking for position rows. ControlAt
 * and OnPositionsAt are replaceable static delegates with the window lookup and hit-test as
 * defaults.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using CyleNia.TIProGUI.ChartV2;
using CyleNia.TIProGUI.EnhancedSingleStockWindow;
using CyleNia.TIProGUI.SingleStockV2;
using Control = System.Windows.Forms.Control;
using Point = System.Drawing.Point;

namespace CyleNia.TIProGUI.IdeaSurfV2
{
    public static class SurfPointer
    {
        // The positions grid's row type, matched by name.
        public const string PositionRowTypeName = "PositionRowViewModel";

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern System.IntPtr WindowFromPoint(System.Drawing.Point point);

        /// <summary>
        /// The cursor position is in screen coordinates, which is what WindowFromPoint and
        /// PointFromScreen expect.
        /// </summary>
        public static bool IsOnStock() { return IsOnStock(System.Windows.Forms.Cursor.Position); }

        public static bool IsOnStock(System.Drawing.Point screen)
        {
            try
            {
                var under = ControlAt(screen);
                // The first ancestor that matches decides the result. Reaching a form whose type
                // name starts with BrokeragePlus ends the walk with the OnPositionsAt result, and
                // that call receives the control originally hit, not the form.
                for (var c = under; c != null; c = c.Parent)
                {
                    if (IsChartOrSingleStock(c)) return true;
                    if (c.GetType().Name == "PositionsGrid") return true;
                    if (c is Form && c.GetType().Name.StartsWith(
                        "BrokeragePlus", System.StringComparison.Ordinal))
                    {
                        return OnPositionsAt(under, screen);
                    }
                }
            }
            catch (System.Exception) { /* no HWND / no GUI: cannot be on a stock */ }
            return false;
        }

        public static bool IsChartOrSingleStock(Control c)
        {
            return c is Charts
                || c is ChartWindowV2
                || c is SingleStockWindowV2
                || c is EnhancedSingleStockDockWindow;
        }

        private static DependencyObject Parent(DependencyObject e)
        {
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so other elements go
            // straight to their logical parent, as does a visual whose visual parent is null.
            var p = e is System.Windows.Media.Visual || e is System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(e) : null;
            return p ?? LogicalTreeHelper.GetParent(e);
        }

        // True when the element is bound to a position row, or lists them.
        public static bool ShowsPositions(DependencyObject e)
        {
            var fe = e as FrameworkElement;
            if (fe != null && IsPositionRow(fe.DataContext)) return true;
            var items = e as ItemsControl;
            if (items != null && IsListOfPositions(items.ItemsSource)) return true;
            return false;
        }

        private static bool IsPositionRow(object o)
        {
            // Only the simple type name is compared, so a PositionRowViewModel type in any
            // namespace matches.
            return o != null && o.GetType().Name == PositionRowTypeName;
        }

        private static bool IsListOfPositions(IEnumerable list)
        {
            if (list == null) return false;
            // A collection declaring IEnumerable of PositionRowViewModel matches even when it is
            // empty.
            foreach (var iface in list.GetType().GetInterfaces())
            {
                if (iface.IsGenericType
                    && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                    && iface.GetGenericArguments()[0].Name == PositionRowTypeName)
                {
                    return true;
                }
            }
            // Otherwise only the first item decides; an empty untyped collection returns false.
            foreach (var item in list) return IsPositionRow(item);
            return false;
        }

        private static Control DefaultControlAt(Point screen)
        {
            var h = WindowFromPoint(screen);
            return h == System.IntPtr.Zero ? null : Control.FromChildHandle(h);
        }

        private static bool DefaultOnPositionsAt(Control under, Point screen)
        {
            // Only the nearest ElementHost with a non-null Child is examined, and its answer is
            // returned whether true or false.
            for (var c = under; c != null; c = c.Parent)
            {
                var host = c as ElementHost;
                if (host == null) continue;
                var root = host.Child;
                if (root == null) continue;
                // PointFromScreen needs the root to be connected to a presentation source, so an
                // unconnected root answers false instead.
                if (PresentationSource.FromVisual(root) == null) return false;
                var p = root.PointFromScreen(new System.Windows.Point(screen.X, screen.Y));
                var hit = VisualTreeHelper.HitTest(root, p);
                for (var e = hit == null ? null : hit.VisualHit; e != null; e = Parent(e))
                {
                    if (ShowsPositions(e)) return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Both hooks are public fields, so assigning new functions changes how IsOnStock finds the
        /// control and tests for positions.
        /// </summary>
        public static Func<Point, Control> ControlAt = DefaultControlAt;
        public static Func<Control, Point, bool> OnPositionsAt = DefaultOnPositionsAt;
    }
}
