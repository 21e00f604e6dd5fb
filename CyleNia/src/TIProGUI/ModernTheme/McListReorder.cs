/*
 * Lets the user drag a row of an ItemsControl to a new position without moving anything itself.
 * Setting Enabled to true hooks preview mouse and key handlers on the list. A press on a row arms
 * a drag through Pressed, and moving past the system drag threshold makes Moved return the row's
 * index. Begin then dims that row, sets a move cursor and starts an auto-scroll timer, and Over
 * marks the row under the pointer on every move. Releasing calls Dropped, which raises Reordered
 * with the from and to indices, while Escape, a lost capture or a move with the button already up
 * cancel instead. All of this shares one private Drag object attached to the list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Drag to reorder the rows of an ItemsControl, with Escape to cancel.
    /// Opt in with McListReorder.Enabled on the list. The move is reported
    /// through the Reordered event instead of being performed.
    /// </summary>
    public static class McListReorder
    {
        /// <summary>
        /// The change callback acts only when the new value is true and the target is an
        /// ItemsControl; that is when the mouse and key handlers are added to the list.
        /// </summary>
        public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
            "Enabled", typeof(bool), typeof(McListReorder), new PropertyMetadata(false, OnEnabledChanged));

        /// <summary>
        /// Set on the row under the pointer while a row is carried, telling its
        /// template on which edge the carried row would land.
        /// </summary>
        public static readonly DependencyProperty DropEdgeProperty = DependencyProperty.RegisterAttached(
            "DropEdge", typeof(McDropEdge), typeof(McListReorder), new PropertyMetadata(McDropEdge.None));

        /// <summary>
        /// Bubbles up from the list with the carried row's original index and the index of the row
        /// it was dropped on; handlers must perform the move.
        /// </summary>
        public static readonly RoutedEvent ReorderedEvent = EventManager.RegisterRoutedEvent(
            "Reordered", RoutingStrategy.Bubble, typeof(McReorderedEventHandler), typeof(McListReorder));

        public static bool GetEnabled(DependencyObject element)
        {
            return (bool)element.GetValue(EnabledProperty);
        }

        public static void SetEnabled(DependencyObject element, bool value)
        {
            element.SetValue(EnabledProperty, value);
        }

        /// <summary>
        /// Written only by Mark and cleared by Mark or End, so a row template can bind to it to
        /// draw the drop indicator.
        /// </summary>
        public static McDropEdge GetDropEdge(DependencyObject element) =>
            (McDropEdge)element.GetValue(DropEdgeProperty);

        public static void SetDropEdge(DependencyObject element, McDropEdge value) =>
            element.SetValue(DropEdgeProperty, value);

        /// <summary>
        /// Elements that are not UIElements are ignored without error.
        /// </summary>
        public static void AddReorderedHandler(DependencyObject element, McReorderedEventHandler handler)
        {
            if (element is UIElement ui)
                ui.AddHandler(ReorderedEvent, handler);
        }

        public static void RemoveReorderedHandler(DependencyObject element, McReorderedEventHandler handler)
        {
            if (element is UIElement ui)
                ui.RemoveHandler(ReorderedEvent, handler);
        }

        /// <summary>
        /// Per-list drag state: Pressed covers the gap between an arming press and the drag
        /// threshold, Carrying the time a row is lifted, and Last is the newest pointer point,
        /// which the scroll timer reuses while the mouse is still.
        /// </summary>
        private sealed class Drag
        {
            public bool Pressed;
            public Point PressedAt;
            public bool Carrying;
            /// <summary>
            /// -1 until a press lands on a row.
            /// </summary>
            public int Index = -1;
            public Point Last;
            public FrameworkElement Marked;
            public FrameworkElement Lifted;
            public double LiftedOpacity;
            public object OldCursor;
            /// <summary>
            /// OldCursor holds the list's local Cursor value from before the drag, and CursorSet
            /// tells End that it has to be put back.
            /// </summary>
            public bool CursorSet;
            public DispatcherTimer Scroller;
        }

        /// <summary>
        /// Attached rather than a property anyone is expected to read. It rides the
        /// list so the state follows the visual, and falls with it.
        /// </summary>
        private static readonly DependencyProperty StateProperty = DependencyProperty.RegisterAttached(
            "State", typeof(Drag), typeof(McListReorder));

        /// <summary>
        /// Creates the state on first use and stores it on the list, so each list keeps one Drag
        /// that is reused by every later drag.
        /// </summary>
        private static Drag StateOf(ItemsControl list)
        {
            Drag state = list.GetValue(StateProperty) as Drag;
            if (state == null)
            {
                state = new Drag();
                list.SetValue(StateProperty, state);
            }
            return state;
        }

        private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is ItemsControl list) || !(bool)e.NewValue) return;

            // Pressed only arms a drag; nothing is handled here, so the press still reaches the
            // row and its controls.
            list.PreviewMouseLeftButtonDown += (s, a) => Pressed(list, a.OriginalSource as DependencyObject, a.GetPosition(list));
            list.PreviewMouseMove += (s, a) =>
            {
                Point point = a.GetPosition(list);
                bool down = a.LeftButton == MouseButtonState.Pressed;
                if (IsCarrying(list))
                {
                    // If the button is already up while carrying, the move ends the drag as a
                    // cancel rather than a drop.
                    if (!down) { Cancel(list); list.ReleaseMouseCapture(); return; }
                    Over(list, point);
                    a.Handled = true;
                    return;
                }
                // Moved returns -1 until the threshold is crossed, so plain clicks never begin a
                // carry.
                int index = Moved(list, point, down);
                if (index < 0) return;
                Begin(list, index);
                // Capture keeps moves and the release arriving at the list after the pointer
                // leaves it.
                list.CaptureMouse();
                Over(list, point);
                a.Handled = true;
            };
            list.PreviewMouseLeftButtonUp += (s, a) =>
            {
                // A release with no carry just disarms the press, so a later move cannot start a
                // drag from an old click.
                if (!IsCarrying(list)) { StateOf(list).Pressed = false; return; }
                // Dropped runs before the capture is released because Dropped ends the carry; the
                // LostMouseCapture handler then sees nothing carried and does not cancel the drag
                // that just completed.
                Dropped(list, a.GetPosition(list));
                list.ReleaseMouseCapture();
                a.Handled = true;
            };
            // Capture taken by anything else while carrying cancels the drag.
            list.LostMouseCapture += (s, a) => { if (IsCarrying(list)) Cancel(list); };
            list.PreviewKeyDown += (s, a) =>
            {
                if (a.Key != Key.Escape || !IsCarrying(list)) return;
                // Cancel comes before the release for the same reason as in the drop path.
                Cancel(list);
                list.ReleaseMouseCapture();
                a.Handled = true;
            };
        }

        /// <summary>
        /// Whether a row of the list is being carried right now.
        /// </summary>
        public static bool IsCarrying(ItemsControl list) => (list.GetValue(StateProperty) as Drag)?.Carrying ?? false;

        /// <summary>
        /// Arms a drag when the press lands on a row. Ignored when reordering is not
        /// allowed or the press started on a control inside the row.
        /// </summary>
        public static bool Pressed(ItemsControl list, DependencyObject source, Point at)
        {
            Drag state = StateOf(list);
            // Clearing first means a press that fails any check below also disarms an earlier one.
            state.Pressed = false;
            if (!GetAllowed(list)) return false;
            FrameworkElement row = RowOf(list, source);
            // A press on a button, text box, scroll part or Ignore element inside the row is left
            // to that element.
            if (row == null || OnAControl(source, row)) return false;
            int index = list.ItemContainerGenerator.IndexFromContainer(row);
            if (index < 0) return false;
            state.Pressed = true;
            state.PressedAt = at;
            state.Index = index;
            return true;
        }

        /// <summary>
        /// Returns the pressed row's index once the pointer has moved past the drag
        /// threshold on either axis, otherwise -1.
        /// </summary>
        public static int Moved(ItemsControl list, Point at, bool leftDown)
        {
            Drag state = StateOf(list);
            if (!state.Pressed || state.Carrying) return -1;
            if (!leftDown) { state.Pressed = false; return -1; }
            // Both distances must stay under their minimums to keep waiting; if both minimums were
            // 4, a press at (10,10) and a move to (12,15) would start a drag because the Y
            // distance is 5.
            if (Math.Abs(at.X - state.PressedAt.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(at.Y - state.PressedAt.Y) < SystemParameters.MinimumVerticalDragDistance) return -1;
            // Disarmed here so this press cannot begin a second carry.
            state.Pressed = false;
            return state.Index;
        }

        public static void Begin(ItemsControl list, int index)
        {
            Drag drag = StateOf(list);
            // Ending any earlier drag first restores its opacity and cursor before the values
            // below are captured again.
            End(list, drag);
            // An index out of range leaves nothing carried.
            if (index < 0 || index >= list.Items.Count) return;
            drag.Carrying       = true;
            drag.Pressed        = false;
            drag.Index          = index;
            // The hooked move handler calls Over right after Begin, which replaces this point
            // before the timer's first tick.
            drag.Last           = new Point(0, 0);
            // The container can be null, for example when the row is virtualized, and then nothing
            // is dimmed.
            drag.Lifted         = list.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (drag.Lifted != null)
            {
                drag.LiftedOpacity  = drag.Lifted.Opacity;
                drag.Lifted.Opacity = 0.55;
            }
            // ReadLocalValue gives UnsetValue when the list has no local cursor, and End then
            // clears the value instead of setting one, so a styled or inherited cursor returns.
            drag.OldCursor      = list.ReadLocalValue(FrameworkElement.CursorProperty);
            drag.CursorSet      = true;
            list.Cursor         = Cursors.SizeAll;
            // The timer keeps scrolling while the pointer rests near an edge and no move events
            // arrive.
            drag.Scroller       = new DispatcherTimer(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(90) };
            drag.Scroller.Tick += (s, a) =>
            {
                if (!drag.Carrying) return;
                // Rows shift under a still pointer when the list scrolls, so the mark is redone
                // only after a scroll.
                if (Scroll(list, drag.Last)) Mark(list, drag, drag.Last);
            };
            drag.Scroller.Start();
        }

        public static bool Over(ItemsControl list, Point at)
        {
            Drag drag = StateOf(list);
            if (!drag.Carrying) return false;
            // Stored for the scroll timer to reuse.
            drag.Last = at;
            Scroll(list, at);
            Mark(list, drag, at);
            return true;
        }

        public static bool Dropped(ItemsControl list, Point at)
        {
            Drag drag = StateOf(list);
            if (!drag.Carrying) return false;
            int from = drag.Index;
            // The target comes from the pointer, not from the marked row, so the drop lands on
            // whatever row is under or nearest the release point; it is read before End clears the
            // marks.
            int to   = RowUnder(list, at);
            End(list, drag);
            // No event when no row is found or the row is dropped onto its own place, for example
            // from 2 to 2.
            if (to < 0 || to == from) return false;
            list.RaiseEvent(new McReorderedEventArgs(from, to));
            return true;
        }

        public static void Cancel(ItemsControl list)
        {
            End(list, StateOf(list));
        }

        /// <summary>
        /// Each step checks its own field, so with no drag in progress End changes only the two
        /// flags.
        /// </summary>
        private static void End(ItemsControl list, Drag drag)
        {
            drag.Carrying = false;
            drag.Pressed  = false;
            if (drag.Scroller != null) { drag.Scroller.Stop(); drag.Scroller = null; }
            if (drag.Marked  != null)  { drag.Marked.ClearValue(DropEdgeProperty); drag.Marked = null; }
            if (drag.Lifted  != null)  { drag.Lifted.Opacity = drag.LiftedOpacity; drag.Lifted = null; }
            if (drag.CursorSet)
            {
                // UnsetValue means there was no local cursor, so the value is cleared rather than
                // assigned.
                if (drag.OldCursor == DependencyProperty.UnsetValue) list.ClearValue(FrameworkElement.CursorProperty);
                else list.Cursor = drag.OldCursor as Cursor;
                drag.CursorSet = false;
            }
        }

        private static void Mark(ItemsControl list, Drag drag, Point at)
        {
            int index = RowUnder(list, at);
            FrameworkElement row = index >= 0 ? list.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement : null;
            // Carrying row 3, pointing at row 5 gives End and pointing at row 1 gives Start; the
            // carried row itself and an empty spot give None.
            McDropEdge edge = row == null || index == drag.Index ? McDropEdge.None : index > drag.Index ? McDropEdge.End : McDropEdge.Start;
            // The old row loses its mark only when the pointer has moved to a different row.
            if (drag.Marked != null && drag.Marked != row) drag.Marked.ClearValue(DropEdgeProperty);
            if (row != null) row.SetValue(DropEdgeProperty, edge);
            drag.Marked = row;
        }

        private static FrameworkElement RowOf(ItemsControl list, DependencyObject source)
        {
            if (source == null) return null;
            // ContainerFromElement walks up from the element to the container of this list and
            // returns null when there is none.
            return ItemsControl.ContainerFromElement(list, source) as FrameworkElement;
        }

        /// <summary>
        /// True when the press started on a button, a text box, a scroll bar, a thumb
        /// or an element marked Ignore inside the row, so those keep their own clicks.
        /// </summary>
        private static bool OnAControl(DependencyObject source, FrameworkElement row)
        {
            // The walk stops at the row, so only elements inside it count.
            for (DependencyObject p = source; p != null && p != row; p = Parent(p))
                if (p is ButtonBase || p is TextBoxBase || p is ScrollBar || p is Thumb ||
                    (p is FrameworkElement pe && GetIgnore(pe)))
                    return true;
            return false;
        }

        /// <summary>
        /// The visual parent of a visual, the logical parent of anything else.
        /// </summary>
        private static DependencyObject Parent(DependencyObject at)
        {
            // VisualTreeHelper.GetParent accepts only Visual or Visual3D, so text elements such as
            // a Run are walked through their logical parent.
            return at is Visual || at is Visual3D
                ? VisualTreeHelper.GetParent(at)
                : LogicalTreeHelper.GetParent(at);
        }

        private static int RowUnder(ItemsControl list, Point at)
        {
            // Hit testing covers the pointer over a row; the loop below handles gaps between rows
            // and points above or below all of them.
            FrameworkElement hit = RowOf(list, list.InputHitTest(at) as DependencyObject);
            if (hit != null)
            {
                int index = list.ItemContainerGenerator.IndexFromContainer(hit);
                if (index >= 0) return index;
            }
            int best = -1;
            double score = double.MaxValue;
            for (int i = 0; i < list.Items.Count; i++)
            {
                FrameworkElement row = list.ItemContainerGenerator.ContainerFromIndex(i) as FrameworkElement;
                // Skips unrealized rows, rows with no height and rows no longer under the list.
                if (row == null || row.ActualHeight <= 0 || !row.IsDescendantOf(list)) continue;
                Rect box = row.TransformToAncestor(list).TransformBounds(new Rect(0, 0, row.ActualWidth, row.ActualHeight));
                // The gap is zero inside the row's box; for a box from 40 to 60, Y 70 and Y 30
                // both give 10.
                double gap = at.Y < box.Top ? box.Top - at.Y : at.Y > box.Bottom ? at.Y - box.Bottom : 0;
                // Using >= keeps the earlier row when two gaps are equal.
                if (gap >= score) continue;
                score = gap;
                best = i;
            }
            // -1 only when no realized row qualifies.
            return best;
        }

        /// <summary>
        /// Scrolls the ScrollViewer inside this list by a line when the pointer is
        /// near its top or bottom edge. Returns whether it scrolled.
        /// </summary>
        private static bool Scroll(ItemsControl list, Point at)
        {
            ScrollViewer viewer = FindScroller(list);
            // Nothing happens without a ScrollViewer or with nothing to scroll.
            if (viewer == null || viewer.ScrollableHeight <= 0) return false;
            // The band is 26 units at each edge: in a list 300 high, Y below 26 scrolls up and Y
            // above 274 scrolls down, one line per call from Over or the timer.
            if (at.Y < 26 && viewer.VerticalOffset > 0) { viewer.LineUp();   return true; }
            if (at.Y > list.ActualHeight - 26 && viewer.VerticalOffset < viewer.ScrollableHeight) { viewer.LineDown(); return true; }
            return false;
        }

        /// <summary>
        /// Depth-first, returning the first ScrollViewer met in child order.
        /// </summary>
        private static ScrollViewer FindScroller(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is ScrollViewer viewer) return viewer;
                ScrollViewer found = FindScroller(child);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Excuses presses on an element inside a row from reordering, beyond the
        /// buttons, text boxes and scrolling pieces that are excused without being asked.
        /// </summary>
        public static readonly DependencyProperty IgnoreProperty = DependencyProperty.RegisterAttached(
            "Ignore", typeof(bool), typeof(McListReorder), new PropertyMetadata(false));

        public static bool GetIgnore(DependencyObject element)
        {
            return (bool)element.GetValue(IgnoreProperty);
        }

        public static void SetIgnore(DependencyObject element, bool value)
        {
            element.SetValue(IgnoreProperty, value);
        }

        /// <summary>
        /// Whether presses on the list may start a reorder.
        /// </summary>
        public static readonly DependencyProperty AllowedProperty = DependencyProperty.RegisterAttached(
            "Allowed", typeof(bool), typeof(McListReorder), new PropertyMetadata(true));

        /// <summary>
        /// Read only by Pressed, so turning it off stops new drags but not a carry already in
        /// progress.
        /// </summary>
        public static bool GetAllowed(DependencyObject element)
        {
            return (bool)element.GetValue(AllowedProperty);
        }

        public static void SetAllowed(DependencyObject element, bool value)
        {
            element.SetValue(AllowedProperty, value);
        }
    }
}
