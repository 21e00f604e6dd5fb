using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The custom stock figures displayed along an edge of the chart, laid out in a grid of
    /// name and value cells, or folded to a single line. A pill pair can switch between the
    /// fundamentals set and the options set, and a cell can be dragged to reorder the list.
    /// </summary>
    public sealed class StockPanelControl : System.Windows.FrameworkElement
    {
        /// <summary>The narrowest a column may be at a font scale of 1.</summary>
        public const double MinColumn = 200d;

        private IList<StockPanelItem> _items = new List<StockPanelItem>();
        public IList<StockPanelItem> Items
        {
            get { return _items; }
            set
            {
                // A null list is stored as an empty one, so the drawing and hit testing never need
                // a null check.
                _items = value ?? new List<StockPanelItem>();
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        /// <summary>Shown at the left of the strip when there is nothing to display.</summary>
        private string _emptyText = "";
        public string EmptyText
        {
            get { return _emptyText; }
            set
            {
                // Null becomes empty, so the length tests treat it as having no text.
                _emptyText = value ?? "";
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        /// <summary>The row the pointer is over, or -1. Run through the same layout as the
        /// drawing, so a hit always lands on the cell it is over.</summary>
        private int _hover = -1;

        /// <summary>The columns the last paint used.</summary>
        private int _columns = 1;
        public int Columns { get { return _columns; } }

        /// <summary>The rows the last paint used.</summary>
        private int _rows;
        public int Rows { get { return _rows; } }

        /// <summary>The width of one column in the last paint.</summary>
        private double _columnWidth;

        /// <summary>When true, the panel is folded to a single strip with its handle.</summary>
        private bool _collapsed;
        public bool Collapsed
        {
            get { return _collapsed; }
            set
            {
                if (_collapsed == value)
                    return;
                _collapsed = value;
                // The hover row is dropped because folding changes the layout it was measured
                // against.
                _hover = -1;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        /// <summary>True while the pointer is over the handle.</summary>
        private bool _handleHover;

        /// <summary>Raised when the handle is clicked, for the form to expand or fold.</summary>
        public event Action CollapseToggled;

        /// <summary>True when a double-click has just folded the panel, so its release is not
        /// taken as a click on the folded strip.</summary>
        private bool _skipRelease;

        /// <summary>When true a pill pair is shown at the left, for the user to choose between
        /// the fundamentals figures and the options ones.</summary>
        private bool _showSwitch;
        public bool ShowSwitch
        {
            get { return _showSwitch; }
            set
            {
                if (_showSwitch == value)
                    return;
                _showSwitch = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        private StockPanelSet _set = StockPanelSet.Fundamentals;
        /// <summary>Which of the two stock sets is shown. The host sets it from the saved choice
        /// and reads it back when the user chooses, to save it and fetch the other set.</summary>
        public StockPanelSet ActiveSet
        {
            get { return _set; }
            set
            {
                if (_set == value)
                    return;
                _set = value;
                InvalidateVisual();
            }
        }

        /// <summary>Raised when a pill is clicked, with the set the click asked for.</summary>
        public event Action<StockPanelSet> SetChosen;

        private System.Windows.Rect _pillFundamentals = System.Windows.Rect.Empty;
        private System.Windows.Rect _pillOptions = System.Windows.Rect.Empty;

        /// <summary>The pill the pointer is over, or -1.</summary>
        private int _pillHover = -1;

        /// <summary>One leading slot of the grid is taken by the pill pair when it is shown.</summary>
        private int Lead { get { return ShowSwitch ? 1 : 0; } }

        /// <summary>Which pill the point is over, 0 for Fundamentals and 1 for Options, or -1.</summary>
        public int PillAtPoint(Point p)
        {
            if (!_showSwitch)
                return -1;
            if (_pillFundamentals.Contains(p)) return 0; if (_pillOptions.Contains(p)) return 1; return -1;
        }

        /// <summary>The fundamentals pill as laid out this frame, for the host to hit-test a
        /// click on it.</summary>
        public System.Windows.Rect FundamentalsPill { get { return _pillFundamentals; } }
        /// <summary>The options pill as laid out this frame; see <see cref="FundamentalsPill"/>.</summary>
        public System.Windows.Rect OptionsPill { get { return _pillOptions; } }

        private void ClearPills()
        {
            _pillFundamentals = _pillOptions = System.Windows.Rect.Empty;
        }

        /// <summary>
        /// Draws the pair of pill shapes at the given x, centred on the given middle, and lays out
        /// their hit rectangles. The pill of the set shown is filled with the accent colour.
        /// Returns the x after the pills, so the row can begin there.
        /// </summary>
        private double DrawSwitch(DrawingContext dc, double x, double mid, double height, Brush muted)
        {
            var accent = Find("AccentBrush", System.Windows.Media.Brushes.MediumPurple);
            var surface = Find("SurfaceBrush", System.Windows.Media.Brushes.DimGray);
            var lineBrush = Find("LineBrush", System.Windows.Media.Brushes.Gray);
            var text = Find("TextBrush", System.Windows.Media.Brushes.White);
            System.Windows.Media.FormattedText fText = Text("Fundamentals", System.Windows.Media.Brushes.White, bold: true), oText = Text("Options", System.Windows.Media.Brushes.White, bold: true);
            var pad = Math.Round(7 * Scale);
            // The pills are never taller than the row less 2, so they fit a compact strip.
            var h = Math.Min(height - 2, Math.Round((Compact ? 15.0 : 18) * Scale));
            var d = 3d;
            var top = Math.Round(mid - h / 2);
            var fWidth = fText.Width + 2 * pad;
            var oWidth = oText.Width + 2 * pad;
            _pillFundamentals = new Rect(x, top, fWidth, h);
            _pillOptions = new Rect(x + fWidth + d, top, oWidth, h);
            for (var i = 0; i < 2; i++)
            {
                // Pill 0 is selected when the Fundamentals set is shown, and pill 1 otherwise.
                var selected = (i == 0) == (_set == StockPanelSet.Fundamentals);
                var rect = i == 0 ? _pillFundamentals : _pillOptions;
                dc.DrawRoundedRectangle(selected ? accent : _pillHover == i ? Find("ButtonFillBrush", surface) : surface,
                    selected ? null : new System.Windows.Media.Pen(lineBrush, 1d), rect, 4d, 4d);
                var label = Text(i == 0 ? "Fundamentals" : "Options", selected ? System.Windows.Media.Brushes.White : _pillHover == i ? text : muted, bold: true);
                dc.DrawText(label, new Point(rect.X + (rect.Width - label.Width) / 2, rect.Y + (rect.Height - label.Height) / 2));
            }
            // The right edge of the Options pill is where the row's content may start.
            return _pillOptions.Right;
        }

        /// <summary>Raised on a right-click on the panel, with the point in panel coordinates, to
        /// be answered with a context menu.</summary>
        public event Action<Point> MenuRequested;

        /// <summary>Raised when a drag to reorder a value is released, with the index it was
        /// picked up from and the one the pointer is over, both as positions in the item list.
        /// The drag is only this control's to track: the caller owns the list and the layout,
        /// and decides what moving an item means to it.</summary>
        public event Action<int, int> ItemMoved;

        /// <summary>True while an item is being moved to a new place, so the painted item can
        /// follow the pointer and the caller can ask.</summary>
        public bool IsDragging { get { return _dragging; } }

        /// <summary>The index the dragged item would land at if released now, or -1.</summary>
        public int DropIndex { get { return _dropAt; } }

        /// <summary>The current font scale from the app resources, or 1 when it is missing or
        /// out of range.</summary>
        public double Scale
        {
            get
            {
                var value = TryFindResource("AppFontScale");
                // A scale of 0.4 or less, 6 or more, or one that is not a double, falls back to 1,
                // which keeps all the scaled sizes within reason.
                return value is double && (double)value > 0.4 && (double)value < 6 ? (double)value : 1;
            }
        }

        /// <summary>Which edge of the view the strip is docked against.</summary>
        private StockPanelDock _dock;
        public StockPanelDock Dock
        {
            get { return _dock; }
            set
            {
                if (_dock == value)
                    return;
                _dock = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        /// <summary>True when the panel sits along the left or right edge.</summary>
        private bool AtSide
        {
            get { return _dock == StockPanelDock.Left || _dock == StockPanelDock.Right; }
        }

        /// <summary>Uses the narrow one-line cells, for a chart strip or a pane too small for
        /// the ordinary ones.</summary>
        private bool _compact;
        public bool Compact
        {
            get { return _compact; }
            set
            {
                if (_compact == value)
                    return;
                _compact = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        private double RowHeight { get { return Math.Round((Compact ? 16.0 : 20) * Scale); } }

        private double StripHeight { get { return Math.Round((Compact ? 18.0 : 24) * Scale); } }
        private double PadX { get { return Math.Round((Compact ? 8.0 : 10) * Scale); } }

        private double PadY { get { return Math.Round((Compact ? 2.0 : 4) * Scale); } }

        /// <summary>The height the control wants at the given width.</summary>
        public double HeightFor(double width)
        {
            // Folded, a side strip is a fixed 60 tall, scaled, and a top or bottom strip is one
            // strip high.
            if (_collapsed)
                return AtSide ? Math.Round(60.0 * Scale) : StripHeight;
            var count = _items.Count;
            if (count == 0)
                return _emptyText.Length > 0 || ShowSwitch ? RowHeight + 2 * PadY : 0;
            var n = count + Lead;
            var r = StockPanelLayout.Rows(n, StockPanelLayout.Columns(width, n, MinColumn * Scale));
            // The extra 1 leaves room for the one-pixel border line along the edge facing the
            // chart.
            return r * RowHeight + 2 * PadY + 1;
        }

        protected override System.Windows.Size MeasureOverride(System.Windows.Size available)
        {
            // An unbounded width, as inside a horizontal StackPanel or ScrollViewer, is measured
            // as 640 so the row count stays finite.
            var width = double.IsInfinity(available.Width) || double.IsNaN(available.Width) ? 640 : available.Width;
            return new System.Windows.Size(width, HeightFor(width));
        }

        /// <summary>
        /// Frozen, the shared static brush cannot be changed and can be used from any thread.
        /// </summary>
        private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush brush)
        {
            brush.Freeze();
            return brush;
        }

        private static readonly System.Windows.Media.Brush AntiqueWhite = Freeze(new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(250, 235, 215)));

        /// <summary>Resolves a theme brush, or the fallback when a theme has no such key.</summary>
        private System.Windows.Media.Brush Find(string key, System.Windows.Media.Brush fallback)
        {
            return TryFindResource(key) as System.Windows.Media.Brush ?? fallback;
        }

        private System.Windows.Media.Typeface Face(bool bold)
        {
            return new System.Windows.Media.Typeface(TryFindResource(bold ? "NumberFontFamily" : "WordFontFamily") as System.Windows.Media.FontFamily
                    ?? TryFindResource("AppFontFamily") as System.Windows.Media.FontFamily ?? new System.Windows.Media.FontFamily("Segoe UI"), System.Windows.FontStyles.Normal,
                    bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal, System.Windows.FontStretches.Normal);
        }

        private System.Windows.Media.FormattedText Text(string text, System.Windows.Media.Brush brush, bool bold, double maxWidth = double.PositiveInfinity)
        {
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            // Compact cells show names upper-cased, while values keep their own case.
            if (Compact && !bold) text = (text ?? "").ToUpperInvariant();
            var size = (Compact ? bold ? 11 : 9.5 : 12) * Scale;
            var ft = new System.Windows.Media.FormattedText(text ?? "", CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, Face(bold), size, brush, null,
                System.Windows.Media.TextFormattingMode.Display, dpi);
            if (!double.IsPositiveInfinity(maxWidth))
            {
                // The width is kept at 1 or more, because MaxTextWidth rejects a negative width.
                // The text is held to one line, trimmed with an ellipsis.
                ft.MaxTextWidth = Math.Max(1, maxWidth);
                ft.MaxLineCount = 1;
                ft.Trimming = System.Windows.TextTrimming.CharacterEllipsis;
            }
            return ft;
        }

        /// <summary>
        /// Names a stock so it fits the room it is given: its full name when that fits, its
        /// short name when that fits, and otherwise the short name if it has one.
        /// </summary>
        public string NameFor(StockPanelItem item, double room)
        {
            var brush = System.Windows.Media.Brushes.Black;
            // The measuring brush only affects colour, so any brush gives the same width.
            if (Text(item.Label, brush, false).Width <= room) return item.Label;
            if (item.ShortLabel.Length > 0 && Text(item.ShortLabel, brush, false).Width <= room) return item.ShortLabel;
            // When neither name fits, the short name is preferred, and the full name is used only
            // when there is no short name. The caller's ellipsis does the rest.
            return item.ShortLabel.Length > 0 ? item.ShortLabel : item.Label;
        }

        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            // A control under 4 by 4 paints nothing, and the layout fields keep the values from
            // the last paint.
            if (width < 4 || height < 4)
                return;
            var chrome = Find("ChromeBrush", System.Windows.Media.Brushes.Black);
            var line = Find("LineBrush", System.Windows.Media.Brushes.Gray);
            var muted = Find("TextMutedBrush", System.Windows.Media.Brushes.Gray);
            var text = Find("TextBrush", System.Windows.Media.Brushes.White);
            var gain = Find("GainBrush", System.Windows.Media.Brushes.LimeGreen);
            var loss = Find("LossBrush", System.Windows.Media.Brushes.IndianRed);
            dc.DrawRectangle(chrome, null, new Rect(0, 0, width, height));
            var border = new System.Windows.Media.Pen(line, 1);
            // A border along the edge that faces the chart, half a pixel in so the stroke is not
            // spread across two device pixels.
            var bottomEdge = Math.Floor(height) - 0.5;
            var rightEdge = Math.Floor(width) - 0.5;
            switch (_dock)
            {
                case StockPanelDock.Top: dc.DrawLine(border, new System.Windows.Point(0, bottomEdge), new System.Windows.Point(width, bottomEdge)); break;
                case StockPanelDock.Bottom: dc.DrawLine(border, new System.Windows.Point(0, 0.5), new System.Windows.Point(width, 0.5)); break;
                case StockPanelDock.Left: dc.DrawLine(border, new System.Windows.Point(rightEdge, 0), new System.Windows.Point(rightEdge, height)); break;
                default: dc.DrawLine(border, new System.Windows.Point(0.5, 0), new System.Windows.Point(0.5, height)); break;
            }

            var count = _items.Count;
            if (_collapsed)
            {
                // Folded, the rows are zeroed so CellAt and DropIndexAt find no cell in the strip.
                _columns = 1;
                _rows = 0;
                DrawStrip(dc, width, height, muted, text, gain, loss, border);
                DrawHandle(dc, width, height, muted, text, line);
                return;
            }
            if (count == 0)
            {
                var textX = PadX;
                if (ShowSwitch)
                    textX = DrawSwitch(dc, PadX, PadY + RowHeight / 2, RowHeight, muted) + 14 * Scale;
                else
                    ClearPills();
                if (_emptyText.Length > 0)
                    dc.DrawText(Text(_emptyText, muted, false), new Point(textX, PadY + (RowHeight - 14 * Scale) / 2));
                // With no items there is no grid. Zero rows makes CellAt and DropIndexAt return
                // -1.
                _columns = 1;
                _rows = 0;
                DrawHandle(dc, width, height, muted, text, line);
                return;
            }

            // The grid is laid out over one more cell than there are items when the pill pair
            // is shown, so the pills take the first slot.
            var leadIn = Lead;
            var n = count + leadIn;
            // The layout counts the pill slot too, so the pills take the first cell and the items
            // follow from slot 1.
            _columns = StockPanelLayout.Columns(width, n, MinColumn * Scale);
            _rows = StockPanelLayout.Rows(n, _columns);
            // The columns share the full width equally. For example, 900 across 3 columns gives
            // cells of 300. The width is stored so hit testing can divide by the same value.
            var cellWidth = width / _columns;
            _columnWidth = cellWidth;
            var rowH = RowHeight;
            var padX = PadX;
            // The pill rectangles are cleared whenever the pills are not drawn, so PillAtPoint
            // never matches stale rectangles from an earlier frame.
            if (leadIn > 0)
                DrawSwitch(dc, padX, PadY + rowH / 2, rowH, muted);
            else
                ClearPills();
            for (var i = 0; i < count; i++)
            {
                StockPanelLayout.Cell(i + leadIn, _rows, out var col, out var row);
                var item = _items[i];
                var cellLeft = col * cellWidth;
                var rowTop = PadY + row * rowH;
                var cellRight = cellLeft + cellWidth - padX;
                // The item's sign colours the value. A value near a print sits on a marker, red
                // when it is about to print and yellow when it is close, with text that reads
                // on that marker.
                var colour = item.Heat == StockPanelHeat.Soon ? AntiqueWhite
                    : item.Heat == StockPanelHeat.Near ? System.Windows.Media.Brushes.Black : item.Sign > 0 ? gain : item.Sign < 0 ? loss : text;
                var value = Text(item.Value.Length > 0 ? item.Value : "—", item.Value.Length > 0 ? colour : muted, true);
                // The marker is drawn only when the item has both a heat and a value, since a bare
                // dash gets no marker.
                var markerWidth = item.Heat != StockPanelHeat.None && item.Value.Length > 0 ? Math.Round(5.0 * Scale) : 0;
                // The name gets what is left of the cell after the paddings, the value, the marker
                // on both sides and a gap. It never gets less than 24. For example, a 300 wide
                // cell with padX 10, a 60 wide value, a 5 wide marker and Scale 1 leaves 300 − 20
                // − 60 − 10 − 10 = 200.
                var nameRoom = Math.Max(24, cellWidth - 2 * padX - value.Width - 2 * markerWidth - 10 * Scale);
                // The name is picked to fit and then also trimmed with an ellipsis, in case even
                // the short name is too wide.
                var name = Text(NameFor(item, nameRoom), muted, false, nameRoom);
                var top = rowTop + rowH / 2;
                if (i == _hover)
                    dc.DrawRectangle(Find("AccentBrushSoft", System.Windows.Media.Brushes.Transparent), null,
                        new Rect(cellLeft + 2, rowTop, cellWidth - 4, rowH));
                dc.DrawText(name, new Point(cellLeft + padX, top - name.Height / 2));
                if (markerWidth > 0)
                    dc.DrawRoundedRectangle(item.Heat == StockPanelHeat.Soon ? System.Windows.Media.Brushes.Red : System.Windows.Media.Brushes.Yellow, null,
                        new Rect(cellRight - value.Width - markerWidth, rowTop + 1, value.Width + 2 * markerWidth, rowH - 2),
                        3, 3);
                dc.DrawText(value, new Point(cellRight - value.Width, top - value.Height / 2));
            }
            for (var c = 1; c < _columns; c++)
            {
                // Separators sit on rounded column edges, half a pixel in, so each is one device
                // pixel wide.
                var x = Math.Round(c * cellWidth) - 0.5;
                dc.DrawLine(border, new Point(x, PadY + 3), new Point(x, PadY + _rows * rowH - 3));
            }
            DrawCarried(dc, rowH, padX, text, muted);
            DrawHandle(dc, width, height, muted, text, line);
        }

        /// <summary>The handle's rectangle: a short tab against the edge the panel is pushed
        /// to, so it is reachable rather than in the middle of the chart.</summary>
        public Rect HandleRect()
        {
            var width = ActualWidth;
            var height = ActualHeight;
            var thickness = Math.Round(10 * Scale);
            var length = Math.Round(46 * Scale);
            if (_collapsed)
            {
                // Folded against a side, the whole strip is the handle. Folded at the top or
                // bottom, the handle is a 36-wide tab at the right end, clamped at 0 when the
                // control is narrower.
                return AtSide ? new Rect(0, 0, width, height) : new Rect(Math.Max(0, width - Math.Round(36 * Scale)), 0, Math.Round(36 * Scale), height);
            }
            switch (_dock)
            {
                case StockPanelDock.Top: return new Rect(width / 2 - length / 2, height - thickness, length, thickness);
                case StockPanelDock.Bottom: return new Rect(width / 2 - length / 2, 0, length, thickness);
                case StockPanelDock.Left: return new Rect(width - thickness, height / 2 - length / 2, thickness, length);
                default: return new Rect(0, height / 2 - length / 2, thickness, length);
            }
        }

        /// <summary>Which way the chevron points: toward where a click takes it, so the panel's
        /// two states read as collapse and expand rather than as a re-aiming of the arrow.</summary>
        private int ChevronDirection()
        {
            // The directions are 0 up, 1 right, 2 down and 3 left. Unfolded, the chevron points at
            // the docked edge, where the panel goes when folded. Folded, adding 2 turns it to the
            // opposite direction.
            var d = _dock == StockPanelDock.Top ? 0 : _dock == StockPanelDock.Bottom ? 2 : _dock == StockPanelDock.Left ? 3 : 1;
            return _collapsed ? (d + 2) % 4 : d;
        }

        /// <summary>A chevron on the handle, so the click reads as what it does and not as a
        /// drag grip or a sizing handle.</summary>
        private void DrawHandle(System.Windows.Media.DrawingContext dc, double width, double height, System.Windows.Media.Brush muted, System.Windows.Media.Brush text, System.Windows.Media.Brush line)
        {
            var handle = HandleRect();
            // A handle too small to hold a chevron is left undrawn.
            if (handle.Width < 4 || handle.Height < 4)
                return;
            var brush = _handleHover ? text : muted;
            if (!_collapsed)
            {
                dc.PushOpacity(_handleHover ? 1 : 0.55);
                dc.DrawRoundedRectangle(Find("SurfaceBrush", System.Windows.Media.Brushes.DimGray), new System.Windows.Media.Pen(line, 1), handle, 3, 3);
                dc.Pop();
            }
            else if (_handleHover)
                dc.DrawRoundedRectangle(Find("ButtonFillBrush", System.Windows.Media.Brushes.Transparent), null,
                    new Rect(handle.X + 2, handle.Y + 3, Math.Max(0, handle.Width - 4), Math.Max(0, handle.Height - 6)), 4, 4);
            // A chevron pointing the way the view moves, and the reverse when the strip is folded.
            var cx = handle.X + handle.Width / 2;
            var cy = handle.Y + handle.Height / 2;
            var arm = Math.Round(4 * Scale);
            Point a, m, b;
            switch (ChevronDirection())
            {
                case 0: a = new Point(cx - arm, cy + arm / 2); m = new Point(cx, cy - arm / 2); b = new Point(cx + arm, cy + arm / 2); break;
                case 2: a = new Point(cx - arm, cy - arm / 2); m = new Point(cx, cy + arm / 2); b = new Point(cx + arm, cy - arm / 2); break;
                case 3: a = new Point(cx + arm / 2, cy - arm); m = new Point(cx - arm / 2, cy); b = new Point(cx + arm / 2, cy + arm); break;
                default: a = new Point(cx - arm / 2, cy - arm); m = new Point(cx + arm / 2, cy); b = new Point(cx - arm / 2, cy + arm); break;
            }
            var pen = new System.Windows.Media.Pen(brush, Math.Max(1.4, 1.5 * Scale))
            {
                StartLineCap = System.Windows.Media.PenLineCap.Round,
                EndLineCap = System.Windows.Media.PenLineCap.Round,
                LineJoin = System.Windows.Media.PenLineJoin.Round
            };
            var g = new System.Windows.Media.StreamGeometry();
            using (var sc = g.Open())
            {
                sc.BeginFigure(a, false, false);
                sc.LineTo(m, true, true);
                sc.LineTo(b, true, true);
            }
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }

        /// <summary>The folded layout: the values on one line as far as they fit, then a count
        /// of the rest.</summary>
        private void DrawStrip(System.Windows.Media.DrawingContext dc, double width, double height, System.Windows.Media.Brush muted, System.Windows.Media.Brush text, System.Windows.Media.Brush gain, System.Windows.Media.Brush loss, System.Windows.Media.Pen border)
        {
            // A folded side strip is only the handle. No figures are drawn, and the pill hit areas
            // are cleared so a click cannot reach pills that are no longer painted.
            if (AtSide)
            {
                ClearPills();
                return;
            }
            // Room is measured to the left of the 36-wide tab that HandleRect gives the folded top
            // or bottom strip.
            var room = width - Math.Round(36 * Scale) - PadX;
            var x = PadX;
            var middle = height / 2;
            if (ShowSwitch)
                x = DrawSwitch(dc, x, middle, height, muted) + 18 * Scale;
            else
                ClearPills();
            var at = x;
            var shown = 0;
            for (var i = 0; i < _items.Count; i++)
            {
                var item = _items[i];
                // Items with no value are skipped on the strip, but they still count toward the
                // "+N more" total.
                if (item.Value.Length == 0)
                    continue;
                var colour = item.Heat == StockPanelHeat.Soon ? System.Windows.Media.Brushes.Red : item.Heat == StockPanelHeat.Near ? System.Windows.Media.Brushes.Gold : item.Sign > 0 ? gain : item.Sign < 0 ? loss : text;
                var name = Text(item.ShortLabel.Length > 0 ? item.ShortLabel : item.Label, muted, false);
                var value = Text(item.Value, colour, true);
                var entry = name.Width + 6 * Scale + value.Width;
                var remaining = _items.Count - i;
                var more = Text("+" + (remaining - 1), muted, false);
                // An entry is drawn only if it fits with room kept for the trailing count whenever
                // more items follow. The first entry is always drawn, even if it overflows.
                if (at + entry > room - (remaining > 1 ? more.Width + 24 * Scale : 0) && shown > 0)
                    break;
                if (shown > 0)
                    dc.DrawLine(border,
                        new System.Windows.Point(at - 10 * Scale, middle - 6 * Scale), new System.Windows.Point(at - 10 * Scale, middle + 6 * Scale));
                dc.DrawText(name, new System.Windows.Point(at, middle - name.Height / 2));
                dc.DrawText(value, new System.Windows.Point(at + name.Width + 6 * Scale, middle - value.Height / 2));
                at += entry + 20 * Scale;
                shown++;
            }
            var extra = _items.Count - shown;
            if (extra > 0 && shown > 0)
            {
                var more = Text("+" + extra + " more", muted, false);
                // The count is pulled back from the right so it never runs into the handle's
                // reserved width.
                dc.DrawText(more, new System.Windows.Point(Math.Min(at, room - more.Width), middle - more.Height / 2));
            }
            else if (_items.Count == 0 && _emptyText.Length > 0)
                dc.DrawText(Text(_emptyText, muted, false), new System.Windows.Point(x, middle - 7 * Scale));
        }

        /// <summary>The cell under the point, or -1 over an empty one, read out of the same
        /// arithmetic the drawing uses.</summary>
        private int CellAt(System.Windows.Point p)
        {
            if (_rows == 0 || _columnWidth <= 0)
                return -1;
            var col = (int)Math.Floor(p.X / _columnWidth);
            var row = (int)Math.Floor((p.Y - PadY) / RowHeight);
            // The pill pair takes the first grid slot when shown, so any slot index below the lead
            // is reported as no cell. A negative index from the layout also falls under that test.
            // Otherwise the slot index is shifted back by the lead to give a position in the item
            // list.
            if (col < 0 || col >= _columns) return -1; var lead = Lead; var i = StockPanelLayout.IndexAt(col, row, _rows, _items.Count + lead); return i < lead ? -1 : i - lead;
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // While a press is remembered, the move belongs to the drag. Once the drag is picked
            // up the method returns early, so hover, pill and tooltip tracking stay frozen until
            // it ends.
            if (_dragFrom >= 0)
            {
                if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed)
                {
                    if (MoveTo(e.GetPosition(this), true)) return;
                }
                // The button left without a release coming to say so, as when the pointer left
                // the control and was let go outside it.
                else CancelDrag();
            }
            var overHandle = HandleRect().Contains(e.GetPosition(this));
            // The handle takes precedence over a pill when they overlap, and the same order is
            // used on release.
            var overPill = overHandle ? -1 : PillAtPoint(e.GetPosition(this));
            if (overPill != _pillHover)
            {
                _pillHover = overPill;
                InvalidateVisual();
            }
            if (overHandle != _handleHover)
            {
                _handleHover = overHandle;
                InvalidateVisual();
            }
            // The whole folded strip acts as a button, so it shows the hand cursor everywhere.
            Cursor = overHandle || overPill >= 0 || _collapsed ? System.Windows.Input.Cursors.Hand : null;
            var hover = !_collapsed && !overHandle && overPill < 0 ? CellAt(e.GetPosition(this)) : -1;
            // The tooltip is chosen in this order: pill, then handle or folded strip, then the
            // hovered cell. The folded strip gets a tip only when it has items to show.
            var tip = overPill >= 0 ? overPill == 0 ? "Fundamentals: revenue, cash, debt, earnings per share and more" : "Options: put and call volume and the put/call ratio" : overHandle || _collapsed && _items.Count > 0 ? _collapsed ? "Show the stock panel" : "Fold the stock panel away" : hover >= 0 ? TipOf(_items[hover]) + "\nDrag it to put it somewhere else on the panel" : null;
            // The tooltip is set only when its text changes, since assigning it on every move
            // would keep resetting the open tip.
            if (!string.Equals(ToolTip as string, tip, StringComparison.Ordinal))
                ToolTip = tip;
            if (hover == _hover)
                return;
            _hover = hover;
            InvalidateVisual();
        }

        protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            // Capture can be taken away by the system or by another element, for example on a
            // focus change. A drag in progress is then abandoned and no move is reported.
            if (_dragging) CancelDrag();
        }

        protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (_handleHover || _pillHover >= 0)
            {
                _handleHover = false;
                _pillHover = -1;
                InvalidateVisual();
            }
            if (_hover < 0)
                return;
            // The tooltip is cleared only here, with the row hover. A handle or pill tip is left
            // to the next move.
            _hover = -1;
            this.ToolTip = null;
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            if (ReleaseAt(e.GetPosition(this)))
            {
                e.Handled = true;
                return;
            }
            if (_skipRelease)
            {
                _skipRelease = false;
                e.Handled = true;
                return;
            }
            // A click on the handle is never also taken as a pill click.
            var pill = HandleRect().Contains(e.GetPosition(this)) ? -1 : PillAtPoint(e.GetPosition(this));
            if (pill >= 0)
            {
                SetChosen?.Invoke(pill == 0 ? StockPanelSet.Fundamentals : StockPanelSet.Options);
                e.Handled = true;
            }
            else if (_collapsed || HandleRect().Contains(e.GetPosition(this)))
            {
                var toggled = CollapseToggled;
                if (toggled != null)
                {
                    toggled();
                    e.Handled = true;
                }
            }
        }

        /// <summary>A single press remembers the cell for a possible drag, and a double-click
        /// anywhere but on a pill folds the panel.</summary>
        protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _skipRelease = false;
            // Only the first click of a pair records a press. The second click folds the panel, so
            // it must not start a reorder.
            if (e.ClickCount == 1)
                PressAt(e.GetPosition(this));
            // A double-click on a pill is left to the pill, so a quick second click on the set
            // switch does not also fold the panel.
            if (e.ClickCount == 2 && !_collapsed && PillAtPoint(e.GetPosition(this)) < 0)
            {
                var toggled = CollapseToggled;
                if (toggled != null)
                {
                    toggled();
                    _skipRelease = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>A value's tooltip: its full name, its value, and its code and note.</summary>
        public static string TipOf(StockPanelItem item)
        {
            return item.Label + (item.Value.Length > 0 ? ":  " + item.Value : "")
                + (item.Code.Length > 0 ? "\n" + item.Code + (item.Note.Length > 0 ? "  " + item.Note : "") : "");
        }

        /// <summary>The cell under a point in the control's own coordinates, -1 where there is
        /// none, read out of the same arithmetic the drawing uses.</summary>
        public int CellAtPoint(Point p)
        {
            return CellAt(p);
        }

        private int _dragFrom = -1;
        private Point _dragStart;
        private Point _dragPoint;
        private int _dropAt = -1;
        private bool _dragging;

        /// <summary>
        /// The press stage of a reorder: remembers the cell and the point, with no capture yet,
        /// so the drag begins only once the pointer has gone beyond the drag distance.
        /// </summary>
        public void PressAt(System.Windows.Point p)
        {
            _dragging = false;
            // A press on the handle or on the folded strip never starts a reorder. The same goes
            // for a press on the pill slot or an empty cell, because CellAt gives -1 there.
            _dragFrom = _collapsed || HandleRect().Contains(p) ? -1 : CellAt(p);
            _dragStart = p;
            _dropAt = -1;
        }

        /// <summary>Picks the drag up once the pointer has gone past the drag distance, and
        /// follows it from then on; returns false when the pointer is still short of that.</summary>
        public bool MoveTo(System.Windows.Point p, bool capture = false)
        {
            if (_dragFrom < 0)
                return false;
            if (!_dragging)
            {
                // The system drag distance stops a shaky click being read as a move.
                if (Math.Abs(p.X - _dragStart.X) < System.Windows.SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(p.Y - _dragStart.Y) < System.Windows.SystemParameters.MinimumVerticalDragDistance)
                    return false;
                _dragging = true;
                _hover = -1;
                ToolTip = null;
                Cursor = System.Windows.Input.Cursors.SizeAll;
                // Capture is taken only when the caller asks. OnMouseMove asks, so the drag keeps
                // following the pointer after it leaves the control.
                if (capture)
                    CaptureMouse();
            }
            _dragPoint = p;
            _dropAt = DropIndexAt(p);
            InvalidateVisual();
            return true;
        }

        private int DropIndexAt(System.Windows.Point p)
        {
            var n = _items.Count;
            if (n == 0 || _rows == 0 || _columnWidth <= 0)
                return -1;
            // The column and row are clamped, unlike in CellAt, so a drag carried beyond the
            // panel's edge still aims at the nearest cell instead of losing its drop place.
            var col = Math.Max(0, Math.Min(_columns - 1, (int)Math.Floor(p.X / _columnWidth)));
            var row = Math.Max(0, Math.Min(_rows - 1, (int)Math.Floor((p.Y - PadY) / RowHeight)));
            var lead = Lead; var i = StockPanelLayout.IndexAt(col, row, _rows, n + lead);
            // A point past the last filled slot of a partly filled column lands on the last item,
            // and one over the pill slot lands on item 0. The caller therefore always gets a
            // position inside the list while there are items.
            return i < 0 ? n - 1 : Math.Max(0, i - lead);
        }

        /// <summary>Ends the drag, calling back when the item moved anywhere it can land.
        /// Returns true when a drag was in progress, so the host knows the release was a
        /// reorder and not a click.</summary>
        public bool ReleaseAt(System.Windows.Point p)
        {
            // The drag state is read before EndDrag, because EndDrag resets the source and the
            // drop place to -1.
            var moving = _dragging;
            var from = _dragFrom;
            var to = moving ? DropIndexAt(p) : -1;
            EndDrag();
            // A release over the item's own place, or with no drop place, raises nothing.
            // ItemMoved only ever carries two different, non-negative positions.
            if (moving && from >= 0 && to >= 0 && to != from)
                ItemMoved?.Invoke(from, to);
            return moving;
        }

        /// <summary>Abandons a drag without moving anything.</summary>
        public void CancelDrag()
        {
            EndDrag();
        }

        private void EndDrag()
        {
            var wasDragging = _dragging;
            var active = _dragging || _dragFrom >= 0;
            // _dragging is cleared before the capture is released. Releasing raises
            // LostMouseCapture, which then sees no drag and does not run EndDrag a second time.
            _dragging = false;
            _dragFrom = _dropAt = -1;
            if (IsMouseCaptured) ReleaseMouseCapture();
            // The cursor is put back only if the drag had actually begun, since only then was it
            // changed to SizeAll.
            if (wasDragging)
                Cursor = _handleHover || _collapsed ? System.Windows.Input.Cursors.Hand : null;
            if (active)
                InvalidateVisual();
        }

        /// <summary>
        /// The dragged item, painted where the pointer has it: its own cell shaded to mark
        /// where it came from, and a bar at the gap it would join, so the outcome is
        /// seen before the press is released.
        /// </summary>
        private void DrawCarried(System.Windows.Media.DrawingContext dc, double rowH, double padX, System.Windows.Media.Brush text, System.Windows.Media.Brush muted)
        {
            // The source index is checked against the current list, because Items can be replaced
            // while a drag is in progress.
            if (!_dragging || _dragFrom < 0 || _dragFrom >= _items.Count)
                return;
            var accent = Find("AccentBrush", System.Windows.Media.Brushes.DodgerBlue);
            var soft = Find("AccentBrushSoft", System.Windows.Media.Brushes.Transparent);
            StockPanelLayout.Cell(_dragFrom + Lead, _rows, out var fromCol, out var fromRow);
            dc.DrawRectangle(soft, null, new Rect(fromCol * _columnWidth + 2, PadY + fromRow * rowH, _columnWidth - 4, rowH));
            if (_dropAt >= 0 && _dropAt != _dragFrom)
            {
                StockPanelLayout.Cell(_dropAt + Lead, _rows, out var toCol, out var toRow);
                // The bar is drawn above the target row when the item moves up the list and below
                // it when it moves down. That is the side it will end on once the others shift to
                // close the gap.
                var y = PadY + toRow * rowH + (_dropAt < _dragFrom ? 0 : rowH);
                dc.DrawRectangle(accent, null, new Rect(toCol * _columnWidth + padX / 2, y - 1, _columnWidth - padX, 2));
            }
            var item = _items[_dragFrom];
            // The carried card is never narrower than 120, so it stays readable when the columns
            // are narrow.
            var cardWidth = Math.Max(120, _columnWidth - 8);
            var card = new Rect(_dragPoint.X - cardWidth / 2, _dragPoint.Y - rowH / 2, cardWidth, rowH);
            dc.PushOpacity(0.92);
            dc.DrawRoundedRectangle(Find("SurfaceBrush", System.Windows.Media.Brushes.DimGray), new System.Windows.Media.Pen(accent, 1), card, 4, 4);
            var value = Text(item.Value.Length > 0 ? item.Value : "—", text, true);
            var cardRoom = Math.Max(24, cardWidth - 2 * padX - value.Width - 10 * Scale);
            var name = Text(NameFor(item, cardRoom), muted, false, cardRoom);
            dc.DrawText(name, new Point(card.Left + padX, card.Top + (rowH - name.Height) / 2));
            dc.DrawText(value, new Point(card.Right - padX - value.Width, card.Top + (rowH - value.Height) / 2));
            dc.Pop();
        }

        protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
        {
            base.OnMouseRightButtonUp(e);
            var requested = MenuRequested;
            if (requested != null)
            {
                requested(e.GetPosition(this));
                e.Handled = true;
            }
        }
    }
}
