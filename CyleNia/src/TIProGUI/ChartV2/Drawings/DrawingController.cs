using System;
using System.Windows;
using System.Windows.Input;

namespace CyleNia.TIProGUI.ChartV2.Drawings
{
    /// <summary>
    /// The chart's pointer state machine: tool placement, body/handle drags, hit-testing,
    /// magnets and constraints. The pane owns one controller and forwards mouse input / key input /
    /// repaints to it; the controller signals back through <see cref="Invalidated"/>,
    /// <see cref="ToolChanged"/>, <see cref="SettingsRequested"/>. It never touches WPF controls.
    /// Coordinate input is logical (96-DPI, pane-local) points; hit-testing/constraints happen in
    /// pixel space, output is stored as Anchors.
    /// 
    /// State machine: Idle → (tool selected) Placing → pointer down/up = first anchor/"internal pin"
    /// → second pick = done (Trend/Ray/ExtLine/Rect) or next internal anchor (multi-anchor shapes) or done (H/V).
    /// Escape cancels the in-progress shape without deleting anything and returns to Idle.
    /// </summary>
    public sealed class DrawingController
    {
        const double HandleRadius = 7;      // pixels
        const double LineHitDistance = 6;   // pixels
        const double DragStartDistance = 4; // pixels before a click becomes a drag
        const double WeakMagnetDistance = 18;

        readonly IChartContext _chart;
        ChartDrawing _placing;          // in-progress shape (not yet in store)
        int _placingIndex;              // index of the anchor being placed
        Point _downPoint;               // mouse-down position of the current placement pick
        bool _downActive, _dragCreate;  // drag-create: press then drag to size
        enum DragKind { None, Body, Handle }
        DragKind _drag;
        ChartDrawing _dragOriginal;     // pre-drag snapshot (cloned)
        DrawingHandle _dragHandle;      // which handle is being dragged
        Point _dragStart;               // pixel position where the drag started (body drag)

        public DrawingController(IChartContext chart)
        {
            _chart = chart;
            chart.Store.Changed += OnStoreChanged;
        }

        public DrawingTool Tool { get; private set; } = DrawingTool.Cursor;
        /// <summary>"Stay in drawing mode": keep the same tool armed after committing one shape.</summary>
        public bool StayInDrawingMode { get; set; }
        public MagnetMode Magnet { get; set; } = MagnetMode.Off;
        public Guid? SelectedId { get; private set; }
        public Guid? HoverId { get; private set; }
        public int HoverHandle { get; private set; }
        /// <summary>The shape being placed/dragged (not in the store until committed), for rendering.</summary>
        public ChartDrawing Preview { get; private set; }
        /// <summary>Last snap indicator position in pane-local logical pixels.</summary>
        public Point? SnapIndicator { get; private set; }
        /// <summary>Cursor the pane should show.</summary>
        public ChartCursor Cursor { get; private set; } = ChartCursor.Arrow;
        /// <summary>True while a placement or drag is in progress.</summary>
        public bool IsBusy => _placing != null || _drag != DragKind.None;

        /// <summary>Overlay repaint requested.</summary>
        public event Action Invalidated;
        /// <summary>The active tool changed — pane should sync its button state.</summary>
        public event Action<DrawingTool> ToolChanged;
        /// <summary>A drawing was double-clicked: open its settings dialog.</summary>
        public event Action<Guid> SettingsRequested;

        /// <summary>Arm a drawing tool (or Cursor). Arming discards any half-drawn shape and deselects.</summary>
        public void SetTool(DrawingTool tool)
        {
            CancelPlacement();
            if (tool != DrawingTool.Cursor)
                SelectedId = null;
            if (Tool != tool) { Tool = tool; ToolChanged?.Invoke(tool); }
            Cursor = tool == DrawingTool.Cursor ? ChartCursor.Arrow : ChartCursor.Cross;
            Invalidate();
        }

        public void Deselect()
        {
            if (SelectedId != null) { SelectedId = null; Invalidate(); }
        }

        public void Select(Guid id)
        {
            if (SelectedId != id) { SelectedId = id; Invalidate(); }
        }

        /// <summary>True when <paramref name="p"/> is over a handle of the selected drawing
        /// (used by the pane for the grab/grabbing cursor).</summary>
        public bool HitsSelectedHandle(Point p)
        {
            var d = Selected;
            return d != null && !d.Locked && d.Visible && HandleAt(d, p) >= 0;
        }

        /// <summary>The currently selected drawing object, or null.</summary>
        public ChartDrawing Selected
        {
            get
            {
                if (SelectedId == null) return null;
                return _chart.Store.Find(_chart.Symbol, SelectedId.Value);
            }
        }

        public static DrawingKind KindOf(DrawingTool tool)
        {
            switch (tool)
            {
                case DrawingTool.TrendLine: return DrawingKind.TrendLine;
                case DrawingTool.Ray: return DrawingKind.Ray;
                case DrawingTool.ExtendedLine: return DrawingKind.ExtendedLine;
                case DrawingTool.HorizontalLine: return DrawingKind.HorizontalLine;
                case DrawingTool.HorizontalRay: return DrawingKind.HorizontalRay;
                case DrawingTool.VerticalLine: return DrawingKind.VerticalLine;
                case DrawingTool.Rectangle: return DrawingKind.Rectangle;
            }
            throw new ArgumentException("not a drawing tool: " + tool);
        }

        // === Input =============================================================================

        /// <summary>Left mouse down. Returns true when the controller consumed the event (the pane
        /// should capture the mouse then).</summary>
        public bool PointerDown(PointerState ptr, int clickCount)
        {
            if (Tool != DrawingTool.Cursor)
                return PlaceDown(ptr);

            // 1) a handle of the selected drawing → start dragging that handle
            var sel = Selected;
            if (sel != null && !sel.Locked && sel.Visible)
            {
                int h = HandleAt(sel, ptr.P);
                if (h >= 0) { BeginDrag(DragKind.Handle, sel, ptr.P, h); return true; }
            }
            // 2) hit a drawing
            var hit = HitTest(ptr.P);
            if (hit == null)
            {
                Deselect();
                return false; // click on empty chart → normal pan (capture handled by the pane)
            }
            if (SelectedId != hit.Id)
            {
                SelectedId = hit.Id;
                Invalidate();
            }
            // The second click of a double-click has already selected the drawing. It opens
            // settings and starts no drag.
            if (clickCount >= 2)
            {
                SettingsRequested?.Invoke(hit.Id);
                return true;
            }
            if (!hit.Locked) BeginDrag(DragKind.Body, hit, ptr.P, -1);
            return true;
        }

        public void PointerMove(PointerState ptr, bool leftDown)
        {
            SnapIndicator = null;
            if (_placing != null)
            {
                UpdatePlacing(ptr);
                // A press followed by more than 4 px of movement turns placement into drag-create,
                // so the release commits instead of waiting for a second click.
                if (_downActive && Distance(ptr.P, _downPoint) > DragStartDistance)
                    _dragCreate = true;
                Cursor = ChartCursor.Cross;
                Invalidate();
                return;
            }
            if (_drag != DragKind.None)
            {
                UpdateDrag(ptr);
                Invalidate();
                return;
            }
            UpdateHover(ptr.P);
        }

        public void PointerUp(PointerState ptr)
        {
            if (_placing != null && _downActive)
            {
                _downActive = false;
                if (_dragCreate)
                {
                    // drag-create: release commits the anchor at the release point
                    UpdatePlacing(ptr);
                    CommitPlacement();
                }
                // else: click-click mode — keep waiting for the next click/move to commit
                return;
            }
            if (_drag != DragKind.None)
            {
                UpdateDrag(ptr);
                FinishDrag();
            }
        }

        public bool KeyDown(Key key, bool ctrl, bool shift)
        {
            switch (key)
            {
                case Key.Escape:
                    if (_placing != null || _drag != DragKind.None)
                    {
                        // CancelDrag clears both a drag and a placement. SetTool then discards
                        // placement state and returns to the cursor tool, leaving the selection as
                        // it was.
                        CancelDrag();
                        SetTool(DrawingTool.Cursor);
                        return true;
                    }
                    if (Tool != DrawingTool.Cursor) { SetTool(DrawingTool.Cursor); return true; }
                    if (SelectedId != null) { Deselect(); return true; }
                    return false;
                case Key.Delete:
                case Key.Back:
                    var sel = Selected;
                    if (sel != null && !sel.Locked)
                    {
                        // The selection is cleared before Remove, so the store's Changed handler
                        // never sees a selection pointing at the removed drawing.
                        SelectedId = null;
                        _chart.Store.Remove(_chart.Symbol, sel.Id);
                        return true;
                    }
                    return false;
                case Key.Z:
                    if (!ctrl) return false;
                    if (shift) _chart.Store.Redo(); else _chart.Store.Undo();
                    return true;
                case Key.Y:
                    if (!ctrl) return false;
                    _chart.Store.Redo();
                    return true;
            }
            return false;
        }

        // === Placement ========================================================================

        bool PlaceDown(PointerState ptr)
        {
            if (_placing == null)
            {
                var first = Snap(ptr, null);
                var kind = KindOf(Tool);
                int count = ChartDrawing.AnchorCountOf(kind);
                var d = new ChartDrawing { Kind = kind, Anchors = new DrawingAnchor[count] };
                for (int i = 0; i < count; i++) d.Anchors[i] = first;
                _placing = d;
                _placingIndex = 1;
                // Single-anchor kinds (horizontal/vertical lines) commit on the first press, with
                // no preview or drag-create state.
                if (count == 1) { CommitPlacement(); return true; }
                _downPoint = ptr.P;
                _downActive = true;
                _dragCreate = false;
                Preview = d;
                Invalidate();
                return true;
            }
            // second pick (or further internal anchors for a multi-anchor shape)
            UpdatePlacing(ptr);
            // The last anchor commits the shape. For a two-anchor shape _placingIndex starts at 1,
            // so the second pick always commits.
            if (_placingIndex >= _placing.Anchors.Length - 1)
                CommitPlacement();
            else
            {
                _placingIndex++;
                Invalidate();
            }
            return true;
        }

        void UpdatePlacing(PointerState ptr)
        {
            ChartViewport view = _chart.View;
            SlotAxis axis = _chart.Axis;
            Point? reference = null;
            // Anchor 0 has no predecessor, so the Shift constraint only applies from the second
            // anchor on. It is measured against the previous anchor.
            if (_placingIndex > 0)
                reference = DrawingGeometry.ToPixel(_placing.Anchors[_placingIndex - 1], view, axis);
            _placing.Anchors[_placingIndex] = Snap(ptr, reference);
            Preview = _placing;
        }

        void CommitPlacement()
        {
            var done = _placing;
            _placing = null;
            Preview = null;
            SnapIndicator = null;
            _downActive = false;
            // reject zero-size/degenerate shapes silently
            if (!IsDegenerate(done))
            {
                _chart.Store.Add(_chart.Symbol, done);
                SelectedId = done.Id;
            }
            // The tool is reset even when the shape was rejected, so a degenerate click still ends
            // the drawing mode unless StayInDrawingMode is set.
            if (!StayInDrawingMode) SetTool(DrawingTool.Cursor);
            Invalidate();
        }

        bool IsDegenerate(ChartDrawing d)
        {
            // Single-anchor shapes have no size to check and are never degenerate.
            if (d.Anchors.Length < 2) return false;
            var a = DrawingGeometry.ToPixel(d.Anchors[0], _chart.View, _chart.Axis);
            var b = DrawingGeometry.ToPixel(d.Anchors[1], _chart.View, _chart.Axis);
            if (d.Kind == DrawingKind.Rectangle)
                return Math.Abs(a.X - b.X) < 2 || Math.Abs(a.Y - b.Y) < 2;
            return Distance(a, b) < 2;
        }

        void CancelPlacement()
        {
            SnapIndicator = null;
            _placing = null;
            _downActive = false;
            _dragCreate = false;
            // During a body/handle drag Preview holds the dragged shape, so it is left alone here.
            // Arming a tool must not blank a drag in progress.
            if (_drag == DragKind.None) Preview = null;
        }

        // === Dragging =========================================================================

        void BeginDrag(DragKind kind, ChartDrawing drawing, Point start, int handle)
        {
            _drag = kind;
            _dragOriginal = drawing.Clone();
            _dragStart = start;
            if (handle >= 0)
            {
                var shape = DrawingGeometry.Build(drawing, _chart.View, _chart.Axis);
                // The handle is captured from the geometry at drag start. Its XAnchor/YAnchor say
                // which anchor's time and/or price the pointer moves.
                _dragHandle = shape.Handles[handle];
            }
            Preview = drawing.Clone();
            Invalidate();
        }

        void UpdateDrag(PointerState ptr)
        {
            ChartViewport view = _chart.View;
            SlotAxis axis = _chart.Axis;
            // Each move rebuilds from the pre-drag snapshot, not from the last preview, so
            // rounding through the axis never accumulates over many moves.
            var d = _dragOriginal.Clone();
            if (_drag == DragKind.Body)
            {
                double dxPx = ptr.P.X - _dragStart.X;
                double dyPx = ptr.P.Y - _dragStart.Y;
                for (int i = 0; i < d.Anchors.Length; i++)
                {
                    var orig = _dragOriginal.Anchors[i];
                    // The body is moved in pixel space and converted back per anchor. This keeps
                    // every anchor shifted by the same screen offset even when the axis or price
                    // scale is nonlinear.
                    double slot = axis.SlotOf(orig.TimeT) + dxPx / view.SlotWidth;
                    double price = view.YToPrice(view.PriceToY(orig.Price) + dyPx);
                    d.Anchors[i] = new DrawingAnchor(axis.TimeOf(slot), price);
                }
            }
            else // Handle
            {
                // constraint reference: the other anchor (for H/V anchor-2 constraints)
                Point? reference = null;
                // A reference point exists only when one handle owns both coordinates of a single
                // anchor of a two-anchor shape. The other anchor (1 − index) is then the pivot for
                // the Shift angle lock.
                if (_dragHandle.XAnchor >= 0 && _dragHandle.XAnchor == _dragHandle.YAnchor
                    && d.Anchors.Length == 2)
                    reference = DrawingGeometry.ToPixel(_dragOriginal.Anchors[1 - _dragHandle.XAnchor], view, axis);
                var snap = Snap(ptr, reference);
                // A negative anchor index means the handle does not control that coordinate, so
                // that part of the snap is ignored.
                if (_dragHandle.XAnchor >= 0) d.Anchors[_dragHandle.XAnchor].TimeT = snap.TimeT;
                if (_dragHandle.YAnchor >= 0) d.Anchors[_dragHandle.YAnchor].Price = snap.Price;
            }
            Preview = d;
        }

        void FinishDrag()
        {
            var dragged = Preview;
            var original = _dragOriginal;
            _drag = DragKind.None;
            _dragOriginal = null;
            Preview = null;
            SnapIndicator = null;
            // A drag with no real movement, or one that collapses the shape, leaves the store
            // untouched and adds no undo step.
            if (dragged != null && Moved(original, dragged) && !IsDegenerate(dragged))
                _chart.Store.Update(_chart.Symbol, dragged); // one mutation = one undo step
            Invalidate();
        }

        void CancelDrag()
        {
            _drag = DragKind.None;
            _dragOriginal = null;
            _placing = null;
            _downActive = false;
            Preview = null;
        }

        static bool Moved(ChartDrawing a, ChartDrawing b)
        {
            for (int i = 0; i < a.Anchors.Length; i++)
            {
                // The tolerances treat sub-microsecond time jitter and sub-1e-9 price noise from
                // the pixel round trip as "not moved".
                if (Math.Abs(a.Anchors[i].TimeT - b.Anchors[i].TimeT) > 1e-6 ||
                    Math.Abs(a.Anchors[i].Price - b.Anchors[i].Price) > 1e-9)
                    return true;
            }
            return false;
        }

        // === Hit-testing & hover ===============================================================

        void UpdateHover(Point p)
        {
            Guid? hoverId = null;
            int handle = -1;
            var cursor = Tool == DrawingTool.Cursor ? ChartCursor.Arrow : ChartCursor.Cross;
            if (Tool == DrawingTool.Cursor)
            {
                var sel = Selected;
                if (sel != null && !sel.Locked && sel.Visible)
                {
                    // Handles of the selected drawing take priority over line hits of any drawing,
                    // matching the order in PointerDown.
                    handle = HandleAt(sel, p);
                    if (handle >= 0) { hoverId = sel.Id; cursor = ChartCursor.Move; }
                }
                if (handle < 0)
                {
                    var hit = HitTest(p);
                    if (hit != null)
                    {
                        hoverId = hit.Id;
                        cursor = hit.Locked ? ChartCursor.Arrow : ChartCursor.Hand;
                    }
                }
            }
            // Invalidate only fires on a real change, so plain mouse movement does not repaint the
            // overlay on every event.
            if (hoverId != HoverId || handle != HoverHandle || cursor != Cursor)
            {
                HoverId = hoverId;
                HoverHandle = handle;
                Cursor = cursor;
                Invalidate();
            }
        }

        int HandleAt(ChartDrawing d, Point p)
        {
            var shape = DrawingGeometry.Build(d, _chart.View, _chart.Axis);
            int best = -1;
            // The search starts at HandleRadius. A handle only counts within 7 px, and with `<=` a
            // later handle at the same distance wins.
            double bestDist = HandleRadius;
            for (int i = 0; i < shape.Handles.Count; i++)
            {
                double dist = Distance(shape.Handles[i].P, p);
                if (dist <= bestDist) { best = i; bestDist = dist; }
            }
            return best;
        }

        /// <summary>Topmost visible drawing whose line/fill is within tolerance of p.
        /// Later drawings paint on top, so they win.</summary>
        public ChartDrawing HitTest(Point p)
        {
            var list = _chart.Store.For(_chart.Symbol);
            // The list is walked from the end so the last-added (topmost painted) drawing wins
            // overlapping hits.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var d = list[i];
                if (!d.Visible) continue;
                var shape = DrawingGeometry.Build(d, _chart.View, _chart.Axis);
                // A filled rectangle is hit anywhere inside its area. An unfilled one is hit only
                // near its outline.
                bool returnFilled = d.Kind == DrawingKind.Rectangle && d.Style.FillOpacity > 0;
                if (DrawingGeometry.Distance(shape, p, returnFilled) <= LineHitDistance)
                    return d;
            }
            return null;
        }

        // === Magnets & constraints =============================================================

        /// <summary>Final anchor for a pixel position: Shift angle constraint (relative to
        /// <paramref name="reference"/>), then magnet snap to an OHLC level of the bar under the
        /// cursor (holding Ctrl gives Strong while the magnet is off).</summary>
        public DrawingAnchor Snap(PointerState ptr, Point? reference)
        {
            Point p = ptr.P;
            if (ptr.Shift && reference != null)
                p = ConstrainAngle(reference.Value, p);
            // Ctrl only forces Strong when the magnet is off. With Weak or Strong selected, Ctrl
            // changes nothing.
            var mode = ptr.Ctrl && Magnet == MagnetMode.Off ? MagnetMode.Strong : Magnet;
            if (mode != MagnetMode.Off)
            {
                var snapped = SnapToBar(p, mode);
                if (snapped != null)
                {
                    p = snapped.Value;
                    SnapIndicator = p;
                }
            }
            return DrawingGeometry.FromPixel(p, _chart.View, _chart.Axis);
        }

        /// <summary>Constrain the angle from reference to p to the nearest 45° step.
        /// Roughly horizontal (<22.5°) → horizontal; roughly vertical (>67.5°) → vertical; the
        /// rest → the pure diagonal (45°).</summary>
        public static Point ConstrainAngle(Point reference, Point p)
        {
            double dx = p.X - reference.X;
            double dy = p.Y - reference.Y;
            double ax = Math.Abs(dx), ay = Math.Abs(dy);
            // Using absolute legs folds all four quadrants into 0–90°. For dx=10, dy=−3 the sector
            // is about 16.7°, so the result snaps to horizontal.
            double sector = Math.Atan2(ay, ax) * 180 / Math.PI; // 0 = horizontal, 90 = vertical
            if (sector < 22.5) return new Point(p.X, reference.Y);
            if (sector > 67.5) return new Point(reference.X, p.Y);
            // pure diagonal: project onto the 45°-ish mean of both legs
            double d = (ax + ay) / 2;
            return new Point(reference.X + Math.Sign(dx) * d, reference.Y + Math.Sign(dy) * d);
        }

        /// <summary>Magnet (Weak = 18 px gate, Strong always): snap to the nearest of the
        /// bar-under-cursor's O/H/L/C when within the gate; returns null when not magnetic.</summary>
        Point? SnapToBar(Point p, MagnetMode mode)
        {
            var view = _chart.View;
            // Slots are floored so the bar under the cursor is found with the same rounding used
            // for indicator slots.
            long slot = (long)Math.Floor(view.XToSlot(p.X));
            // BarSlots must be sorted ascending and aligned with Bars. A missing slot (gap or
            // outside data) yields a negative index, and no snap.
            int idx = Array.BinarySearch(_chart.BarSlots, slot);
            if (idx < 0) return null;
            var bar = _chart.Bars[idx];
            // The snapped x is the centre of the bar's slot, not the cursor x.
            double x = view.SlotToX(slot + 0.5);
            double[] levels = { bar.Open, bar.High, bar.Low, bar.Close };
            double bestY = 0, bestDist = double.MaxValue;
            foreach (var lvl in levels)
            {
                double y = view.PriceToY(lvl);
                double dist = Math.Abs(y - p.Y);
                if (dist < bestDist) { bestDist = dist; bestY = y; }
            }
            var snapped = new Point(x, bestY);
            // Weak measures the full 2-D distance to the snapped point. Both the bar-centre offset
            // and the price offset count towards the 18 px gate.
            if (mode == MagnetMode.Weak && Distance(snapped, p) > WeakMagnetDistance)
                return null;
            return snapped;
        }

        // === Store plumbing ====================================================================

        void OnStoreChanged(string symbol)
        {
            // selection may point at a removed drawing (e.g. on undo/redo)
            if (SelectedId != null && _chart.Store.Find(_chart.Symbol, SelectedId.Value) == null)
                SelectedId = null;
            Invalidate();
        }

        void Invalidate() => Invalidated?.Invoke();

        static double Distance(Point a, Point b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
