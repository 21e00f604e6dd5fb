using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// The 3D face of the treemap: the same tiles as the 2D board, drawn as boxes whose
    /// height follows each entry's size. Switching eases the camera tilt and the box heights
    /// in or out. Left-click reports the entry, as the 2D face does.
    /// </summary>
    public sealed class Treemap3D : Grid
    {
        //A quick switch just reverses and finishes where it was.
        public static readonly TimeSpan SwitchTime = TimeSpan.FromMilliseconds(650);

        private sealed class Block
        {
            public string Symbol;
            public TreemapEntry Entry;
            public Color Fill;
            public bool Lit;
            public BlockFaces Faces;
            public Rect Now, Goal;
            public double Height, Tall, Drawn;
            public bool New = true, Seen;
            public readonly List<Point[]> Shape = new List<Point[]>();
            public Border Label;
            public TextBlock Symbol1, Value;
        }

        private sealed class Painter : FrameworkElement
        {
            public Action<DrawingContext> Paint;

            protected override void OnRender(DrawingContext dc)
            {
                Paint?.Invoke(dc);
            }
        }

        public const double FullTilt = 48;
        public const double TallestShare = 0.32;
        private const double Px = 100;
        private const double Gap = 1;

        private TreemapCanvas _source;
        private readonly Painter _painter = new Painter { ClipToBounds = true, IsHitTestVisible = false };
        private readonly PerspectiveCamera _camera = new PerspectiveCamera { FieldOfView = 38 };
        private readonly Dictionary<string, Block> _shown = new Dictionary<string, Block>();
        private readonly Canvas _labels = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        private bool _running, _wanted;
        private double _progress;
        private DateTime _last = DateTime.UtcNow;
        private Block _hover;
        private Brush _floorInk;
        private double _floorWide, _floorDeep;
        private double[] _drawnKey;
        private int _version;

        public Treemap3D()
        {
            Visibility = Visibility.Collapsed;
            Background = Brushes.Transparent;
            ClipToBounds = true;

            _painter.Paint = Paint;
            Children.Add(_painter);
            Children.Add(_labels);

            MouseMove += (s, e) => SetHover(BlockAt(e.GetPosition(this)));
            MouseLeave += (s, e) => SetHover(null);
            MouseLeftButtonDown += (s, e) =>
            {
                var block = BlockAt(e.GetPosition(this));
                if (block?.Entry != null) Activated?.Invoke(block.Entry, e.ClickCount >= 2);
            };
            Unloaded += (s, e) => Stop();
            // Frames only run while loaded, so an unfinished or standing view restarts its loop
            // when it is loaded again.
            Loaded += (s, e) => { if (_wanted || _progress > 0) Start(); };
        }

        /// <summary>A block was left-clicked - false on the first click of a double-click.</summary>
        public event Action<TreemapEntry, bool /*doubleClick*/> Activated;

        /// <summary>The block the mouse is on, or null when it is off them all.</summary>
        public event Action<TreemapEntry> HoverChanged;

        /// <summary>How much of the flat view still shows: 1 while the boxes are down, falling to 0 as they rise.</summary>
        public event Action<double> Faded;

        /// <summary>True while the card is on its way to showing, or is showing. False while it restores.</summary>
        public bool Wanted => _wanted;

        /// <summary>How much of the switch has been done, 0 to 1. Rising while switching 3D in, falling while out.</summary>
        public double Progress => _progress;

        /// <summary>How tall a block of this symbol is standing now, or NaN if the view is not showing it.</summary>
        public double HeightOf(string symbol) => _shown.TryGetValue(symbol ?? "", out Block block) ? block.Tall : double.NaN;

        /// <summary>The colour a block of this symbol is showing now, or transparent if the view is not showing it.</summary>
        public Color ColorOf(string symbol) => _shown.TryGetValue(symbol ?? "", out Block block) ? block.Fill : Colors.Transparent;

        /// <summary>The board being shown.</summary>
        public TreemapCanvas Source
        {
            get => _source;
            set => _source = value;
        }

        /// <summary>Switch the boxes up from flat, or put them back down and hide the view.</summary>
        public void Show(bool on, bool atOnce = false)
        {
            _wanted = on;
            if (atOnce)
            {
                // Jumping straight to the end skips the animation; Faded is sent at once because
                // no frame will send it.
                _progress = on ? 1 : 0;
                Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                Faded?.Invoke(on ? 0 : 1);
                if (on) Start(); else Stop();
                return;
            }
            if (on) Visibility = Visibility.Visible;
            Start();
        }

        /// <summary>
        /// Drop every block's colour and the floor's ink, so the next frame paints them afresh
        /// from the board's palette, keeping every block's size.
        /// </summary>
        public void Repaint()
        {
            // The default colour never equals a board colour with alpha set, so every block gets
            // dressed again on the next frame.
            foreach (Block block in _shown.Values) block.Fill = default(Color);
            _floorInk = null;
            // Bumping the version changes the redraw key, so the next frame repaints even if no
            // colour ends up different.
            _version++;
        }

        /// <summary>
        /// The side, end and top of a box of this colour.
        /// </summary>
        public static BlockFaces Faces(Color fill)
        {
            BlockFaces faces = Blocks3D.Faces(Blocks3D.Scale(fill, 0.62), Blocks3D.Scale(fill, 0.86));
            faces.Top = fill;
            faces.End = Blocks3D.Scale(fill, 0.72);
            return faces;
        }

        /// <summary>How far the camera has tipped at this stage of the switch: 0 flat, FullTilt standing.</summary>
        public static double TiltAt(double progress) => FullTilt * Blocks3D.Ease(progress);

        //Whatever lies flat over the board fades away through the first third of the switch.
        public static double FlatShown(double progress) => Math.Max(0, 1 - progress * 3);

        private void Start()
        {
            if (_running || !IsLoaded) return;
            _running = true;
            _last = DateTime.UtcNow;
            CompositionTarget.Rendering += Frame;
        }

        private void Stop()
        {
            if (!_running) return;
            _running = false;
            CompositionTarget.Rendering -= Frame;
        }

        private void Frame(object sender, EventArgs e)
        {
            if (AlertV2.UnseenHold.IsUnseen(this)) return; //Skip work while the view is not seen.
            DateTime now = DateTime.UtcNow;
            // Long gaps, such as after the view was unseen, are cut to a tenth of a second so the
            // switch does not jump.
            double seconds = Math.Min(0.1, (now - _last).TotalSeconds);
            _last = now;

            double before = _progress;
            double step = seconds / SwitchTime.TotalSeconds;
            // With a 650 ms switch, a 16 ms frame moves progress by about 0.025; it stays clamped
            // to 0 to 1.
            _progress = _wanted ? Math.Min(1, _progress + step) : Math.Max(0, _progress - step);
            if (before != _progress) Faded?.Invoke(FlatShown(_progress));

            if (_source != null && ActualWidth > 0 && ActualHeight > 0) Draw(seconds);

            // Once fully flat and no longer wanted, the view hides, shows the flat board fully,
            // drops the hover and stops its frame loop.
            if (!_wanted && _progress == 0)
            {
                Visibility = Visibility.Collapsed;
                Faded?.Invoke(1);
                SetHover(null);
                Stop();
            }
        }

        private void Draw(double seconds)
        {
            double boardWidth = _source.ActualWidth / Px;
            double boardDepth = _source.ActualHeight / Px;
            if (boardWidth <= 0 || boardDepth <= 0) return;

            //The tallest block stands TallestShare of the board's width or depth, whichever is smaller.
            double most = TallestShare * Math.Min(boardWidth, boardDepth);
            double step = Blocks3D.Step(seconds, 0.2);
            double standing = Blocks3D.Ease(_progress);

            Floor(boardWidth, boardDepth);

            double ratio = ActualWidth / Math.Max(1, ActualHeight);
            //The camera aims at the middle of the board.
            Blocks3D.Aim(_camera, new Point3D(boardWidth / 2, 0, boardDepth / 2), boardWidth, boardDepth, most, TiltAt(_progress), ratio);

            IReadOnlyList<TreemapTile> tiles = _source.Tiles;
            var entries = new List<TreemapEntry>(tiles.Count);
            for (int i = 0; i < tiles.Count; i++) entries.Add(_source.EntryAt(i));

            //Heights from the entries' sizes.
            double[] heights = TreemapHeights.Of(entries.Select(entry => entry?.Size ?? double.NaN).ToList());
            TreemapCanvas.TilePaint paint = _source.Paint();

            foreach (Block block in _shown.Values) block.Seen = false;

            for (int i = 0; i < tiles.Count; i++)
            {
                TreemapEntry entry = entries[i];
                if (entry == null) continue;
                string symbol = entry.Symbol ?? "";
                // Seen is cleared each frame, so a block already marked this frame means a second
                // entry with the same symbol; only the first one drives the block.
                if (_shown.TryGetValue(symbol, out Block block) && block.Seen) continue; //Duplicate symbols keep the first block.
                if (block == null) block = Add(symbol);

                block.Seen = true;
                block.Entry = entry;

                TreemapTile tile = tiles[i];
                block.Goal = new Rect(tile.X / Px, tile.Y / Px,
                    Math.Max(0, tile.Width - Gap) / Px, Math.Max(0, tile.Height - Gap) / Px);
                block.Height = heights[i] * most;

                // A block's first frame snaps to its tile, so new blocks appear in place instead
                // of sliding in from the origin.
                if (block.New)
                {
                    block.Now = block.Goal;
                    block.New = false;
                }

                Color fill = paint.Fill(entry);
                // Dress also runs when the hover moved onto or off the block, even if the board
                // colour did not change.
                if (fill != block.Fill || block.Lit != (block == _hover)) Dress(block, fill);
            }

            //Blocks that dropped out of the board go at once.
            foreach (Block block in _shown.Values.Where(b => !b.Seen).ToList()) Remove(block);

            foreach (Block block in _shown.Values)
            {
                block.Now = new Rect(
                    block.Now.X + (block.Goal.X - block.Now.X) * step,
                    block.Now.Y + (block.Goal.Y - block.Now.Y) * step,
                    Math.Max(0, block.Now.Width + (block.Goal.Width - block.Now.Width) * step),
                    Math.Max(0, block.Now.Height + (block.Goal.Height - block.Now.Height) * step));
                // Tall eases toward Height by the same step as the footprint, so height changes
                // glide across frames.
                block.Tall += (block.Height - block.Tall) * step;

                // A floor of 0.001 keeps a fully flat block from collapsing to zero height.
                double drawn = Math.Max(0.001, block.Tall * standing);
                block.Drawn = drawn;
                Place(block, paint, drawn);
            }

            if (Moved()) _painter.InvalidateVisual();
        }

        //Repaint only when something drawn has changed.
        private bool Moved()
        {
            var key = new List<double>
            {
                ActualWidth, ActualHeight,
                _camera.Position.X, _camera.Position.Y, _camera.Position.Z, _camera.LookDirection.Y, _camera.LookDirection.Z,
                _floorWide, _floorDeep, _version, SurfFade
            };
            foreach (Block block in _shown.Values)
            {
                key.Add(block.Now.X);
                key.Add(block.Now.Y);
                key.Add(block.Now.Width);
                key.Add(block.Now.Height);
                key.Add(block.Drawn);
                // Packs the colour's four channels into one number, so any change of colour or
                // alpha changes the key and forces a repaint.
                key.Add((uint)(block.Fill.A << 24 | block.Fill.R << 16 | block.Fill.G << 8 | block.Fill.B));
                key.Add(block.Lit ? 1 : 0);
                key.Add(WearsMark(block) ? 1 : 0);
            }
            //Values within 1e-5 of the last drawn ones count as the same.
            bool same = _drawnKey != null && _drawnKey.Length == key.Count;
            // The first difference ends the loop; the new key is stored either way, so the next
            // frame compares against this one.
            for (int i = 0; same && i < key.Count; i++) same = Math.Abs(key[i] - _drawnKey[i]) < 1e-5;
            _drawnKey = key.ToArray();
            return !same;
        }

        /// <summary>The box's top corners on the page, in order around it, or null once one of them cannot be projected.</summary>
        public static Point[] TopOutline(Func<Point3D, Point?> project, Rect floor, double tall)
        {
            var corners = new[]
            {
                new Point3D(floor.X, tall, floor.Y), new Point3D(floor.Right, tall, floor.Y),
                new Point3D(floor.Right, tall, floor.Bottom), new Point3D(floor.X, tall, floor.Bottom)
            };
            var outline = new Point[corners.Length];
            for (int i = 0; i < corners.Length; i++)
            {
                Point? point = project(corners[i]);
                if (point == null) return null;
                outline[i] = point.Value;
            }
            return outline;
        }

        /// <summary>How far the surf outline and the labels have faded in, 0 to 1.</summary>
        private double SurfFade => Math.Max(0, Math.Min(1, (_progress - 0.25) / 0.4));

        private bool WearsMark(Block block) => _source != null
            && TreemapCanvas.WearsSurfMark(block.Entry, _source.Surfed);

        private void DrawSurfOutline(DrawingContext dc, Block block)
        {
            Point[] outline = TopOutline(point => ToView(point), block.Now, block.Drawn);
            double fade = SurfFade;
            // The outline is skipped while fully faded, or when the top is under 8 pixels wide or
            // deep on the page.
            if (outline == null || fade <= 0 || Math.Abs(outline[1].X - outline[0].X) < 8 || Math.Abs(outline[3].Y - outline[0].Y) < 8) return;

            var figure = new StreamGeometry();
            using (StreamGeometryContext c = figure.Open())
            {
                c.BeginFigure(outline[0], false, true);
                for (int i = 1; i < outline.Length; i++) c.LineTo(outline[i], true, false);
            }
            figure.Freeze();

            Brush gold = TryFindResource("SurfGoldBrush") as Brush ?? new SolidColorBrush(Color.FromRgb(0xF2, 0xB0, 0x1E));
            var pen = new Pen(gold, 3) { LineJoin = PenLineJoin.Round };

            // The halo is drawn wider under the gold line, only when SurfHalo returns a colour for
            // this top face.
            Color? halo = TreemapCanvas.SurfHalo(((gold as SolidColorBrush)?.Color) ?? Color.FromRgb(0xF2, 0xB0, 0x1E), block.Faces.Top);
            dc.PushOpacity(fade);
            if (halo != null) dc.DrawGeometry(null, new Pen(new SolidColorBrush(halo.Value), 5) { LineJoin = PenLineJoin.Round }, figure);
            dc.DrawGeometry(null, pen, figure);
            dc.Pop();
        }

        /// <summary>The ground the boxes stand on, and the ink it is painted with.</summary>
        private void Floor(double width, double height)
        {
            _floorWide = width;
            _floorDeep = height;
            // The ink is kept between frames and is only made again after Repaint clears it.
            if (_floorInk == null) _floorInk = Blocks3D.Solid(Blocks3D.Mix(_source.Paint().Surface, Colors.Black, 0.18));
        }

        private Block Add(string symbol)
        {
            var block = new Block { Symbol = symbol };
            block.Symbol1 = new TextBlock { FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            block.Value = new TextBlock { FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            StackPanel panel = new StackPanel();
            panel.Children.Add(block.Symbol1);
            panel.Children.Add(block.Value);
            block.Label = new Border { Child = panel };
            _labels.Children.Add(block.Label);
            _shown[symbol] = block;
            return block;
        }

        private void Remove(Block block)
        {
            _labels.Children.Remove(block.Label);
            _shown.Remove(block.Symbol);
            if (block == _hover) SetHover(null);
        }

        private void Dress(Block block, Color fill)
        {
            block.Fill = fill;
            block.Lit = block == _hover;
            //The block under the pointer is drawn brighter.
            block.Faces = Faces(block.Lit ? Blocks3D.Mix(fill, Colors.White, 0.18) : fill);
        }

        private void Place(Block block, TreemapCanvas.TilePaint paint, double tall)
        {
            Rect area = block.Now;
            Point centre = ToView(new Point3D(area.X + area.Width / 2, tall, area.Y + area.Height / 2));
            Point left = ToView(new Point3D(area.X, tall, area.Y + area.Height / 2));
            Point right = ToView(new Point3D(area.Right, tall, area.Y + area.Height / 2));
            // Six pixels are kept free of the label's width so it does not touch the edges of the
            // box.
            double width = Math.Abs(right.X - left.X) - 6;

            if (width < 26)
            {
                block.Label.Visibility = Visibility.Hidden;
                return;
            }
            block.Label.Visibility = Visibility.Visible;

            Brush ink = Blocks3D.Solid(paint.Ink);
            // The font follows a fifth of the width, kept from 9.5 to 22; a 60 pixel top gives 12.
            double fontSize = Math.Max(9.5, Math.Min(22, width * 0.20));
            block.Symbol1.Text = block.Entry?.Symbol ?? "";
            block.Symbol1.FontSize = fontSize;
            block.Symbol1.Foreground = ink;
            block.Value.Text = block.Entry?.Value ?? "";
            block.Value.FontSize = Math.Max(8.5, fontSize * 0.62);
            block.Value.Foreground = ink;
            // The value line only shows when the top is at least 46 pixels wide and there is a
            // value to show.
            block.Value.Visibility = width >= 46 && !string.IsNullOrEmpty(block.Value.Text) ? Visibility.Visible : Visibility.Collapsed;

            block.Label.MaxWidth = width;
            // The same fade as SurfFade, so labels and surf outlines appear together.
            block.Label.Opacity = Math.Max(0, Math.Min(1, (_progress - 0.25) / 0.4));
            block.Label.Measure(new Size(width, double.PositiveInfinity));
            Size size = block.Label.DesiredSize;
            Canvas.SetLeft(block.Label, Math.Round(centre.X - size.Width / 2));
            Canvas.SetTop(block.Label, Math.Round(centre.Y - size.Height / 2));
        }

        private Point ToView(Point3D point) => Blocks3D.ToScreen(_camera, point, new Size(ActualWidth, ActualHeight));

        /// <summary>
        /// The order the boxes are painted in, far first and nearest last (so drawn last, on top).
        /// Overlapping boxes are ordered by which side of them the eye is on; of the boxes left
        /// free, the furthest goes first, and a cycle is broken at its furthest box.
        /// </summary>
        private List<Block> DrawOrder()
        {
            var order = _shown.Values.ToList();
            int count = order.Count;
            Point3D eye = _camera.Position;

            //Distance of each box's middle from the eye - the tiebreak.
            var distance = order.Select(b => (new Point3D(
                b.Now.X + b.Now.Width / 2, b.Drawn / 2, b.Now.Y + b.Now.Height / 2) - eye).Length).ToArray();

            var after = new List<int>[count];               //Boxes to be painted after this one.
            var waiting = new int[count];                   //How many boxes must be painted before this one.
            for (int i = 0; i < count; i++) after[i] = new List<int>();
            for (int a = 0; a < count; a++)
                for (int b = a + 1; b < count; b++)
                {
                    int side = FirstOf(order[a].Now, order[b].Now, eye);
                    if (side == 0) continue;                //No order follows for these two.
                    // A side of -1 puts a first and b after it, so a is painted before b; the far
                    // box keeps a waiting count until the near one is placed.
                    int near = side < 0 ? a : b, far = side < 0 ? b : a;
                    after[near].Add(far);
                    waiting[far]++;
                }

            //Kahn's sort, taking the furthest free box each time.
            var result = new List<Block>(count);
            var done = new bool[count];
            for (int slot = 0; slot < count; slot++)
            {
                int pick = -1;
                for (int i = 0; i < count; i++)
                    if (!done[i] && waiting[i] == 0 && (pick < 0 || distance[i] > distance[pick])) pick = i;
                // No box is free only when the pairwise orders form a cycle; taking the furthest
                // left keeps every box drawn exactly once.
                if (pick < 0)
                    for (int i = 0; i < count; i++)         //A cycle: take the furthest box left.
                        if (!done[i] && (pick < 0 || distance[i] > distance[pick])) pick = i;
                done[pick] = true;
                result.Add(order[pick]);
                // Once a box is painted, boxes that waited on it lose one from their count and may
                // become free in the next slot.
                foreach (int next in after[pick]) waiting[next]--;
            }
            return result;
        }

        /// <summary>
        /// How two boxes are ordered by the side of them the eye is on: -1 when the second is
        /// painted after the first, 1 when the first is painted after the second, 0 when the two
        /// axes disagree or neither gives an order.
        /// </summary>
        public static int FirstOf(Rect a, Rect b, Point3D eye)
        {
            int byX = Side(a.Left, a.Right, b.Left, b.Right, eye.X);
            int byZ = Side(a.Top, a.Bottom, b.Top, b.Bottom, eye.Z);
            // When both axes give an order and they disagree, neither wins and the pair falls back
            // to the distance tiebreak.
            return byX != 0 ? (byZ != 0 && byX != byZ ? 0 : byX) : byZ;
        }

        private static int Side(double a0, double a1, double b0, double b1, double eye)
        {
            // When the eye lies between the two boxes along this axis, the axis gives no order.
            if (a1 <= b0) return eye >= b0 ? -1 : eye <= a1 ? 1 : 0; //A is the low one of these two
            if (b1 <= a0) return eye >= a0 ? 1 : eye <= b1 ? -1 : 0; //B is the low one
            return 0;                                       //They overlap along this axis
        }

        private void Paint(DrawingContext dc)
        {
            // Outlines are gathered again on every paint, so hit testing only finds faces drawn in
            // the last paint.
            foreach (Block block in _shown.Values) block.Shape.Clear();
            if (_floorInk == null || ActualWidth <= 0 || ActualHeight <= 0 || _floorWide <= 0 || _floorDeep <= 0) return;

            // The floor sits just below zero so box bottoms are not hidden under it.
            Fill(dc, _floorInk, null, P(0, -0.001, _floorDeep), P(_floorWide, -0.001, _floorDeep), P(_floorWide, -0.001, 0), P(0, -0.001, 0));

            Point3D eye = _camera.Position;
            foreach (Block block in DrawOrder()) //Nearer to the camera is drawn last, so it sits on top.
            {
                Rect area = block.Now;
                // Boxes with almost no footprint are skipped and get no outline, so they cannot be
                // hovered or clicked.
                if (area.Width < 0.0001 || area.Height < 0.0001) continue;
                BlockFaces from = block.Faces;
                double left = area.Left, right = area.Right, tall = block.Drawn;
                double top = area.Top, bottom = area.Bottom, mid = (top + bottom) / 2;

                //Each face is drawn only when the eye is on its side of the box.
                if (eye.Z < top)
                    Fill(dc, Blocks3D.Solid(from.Deep), block, P(right, 0, top), P(left, 0, top), P(left, tall, top), P(right, tall, top));

                if (eye.X > right)
                    Fill(dc, Blocks3D.Solid(from.End), block, P(right, 0, bottom), P(right, 0, top), P(right, tall, top), P(right, tall, bottom));
                if (eye.X < left)
                    Fill(dc, Blocks3D.Solid(from.End), block, P(left, 0, top), P(left, 0, bottom), P(left, tall, bottom), P(left, tall, top));

                if (eye.Z > bottom)
                    Fill(dc, Along(from.Deep, from.Bright, P(left, tall / 2, bottom), P(right, tall / 2, bottom)),
                        block, P(left, 0, bottom), P(right, 0, bottom), P(right, tall, bottom), P(left, tall, bottom));

                // The top is drawn only when the eye is above it, so a box taller than the camera
                // shows no top.
                if (eye.Y > tall)
                    Fill(dc, Along(Blocks3D.Mix(from.Deep, from.Top, 0.6), from.Top, P(left, tall, mid), P(right, tall, mid)),
                        block, P(left, tall, bottom), P(right, tall, bottom), P(right, tall, top), P(left, tall, top));

                if (WearsMark(block)) DrawSurfOutline(dc, block);
            }
        }

        private static Point3D P(double x, double y, double z) => new Point3D(x, y, z);

        /// <summary>Fill a face given by its corners, and keep its outline on the block for hit testing.</summary>
        private void Fill(DrawingContext dc, Brush brush, Block block, params Point3D[] corners)
        {
            Point[] flat = corners.Select(ToView).ToArray();

            var figure = new StreamGeometry();
            using (StreamGeometryContext c = figure.Open())
            {
                c.BeginFigure(flat[0], true, true);
                for (int i = 1; i < flat.Length; i++) c.LineTo(flat[i], false, false);
            }
            figure.Freeze();

            Pen stroke = null;
            if (block != null)
            {
                //A thin stroke of the same brush closes the seams between faces.
                stroke = new Pen(brush, 0.6) { LineJoin = PenLineJoin.Round };
                stroke.Freeze();
                // Only block faces are kept for hit testing; the floor is passed with no block and
                // never gets picked.
                block.Shape.Add(flat);
            }
            dc.DrawGeometry(brush, stroke, figure);
        }

        /// <summary>A gradient along a face from one point to another on the page, or a solid brush when the two meet.</summary>
        private Brush Along(Color from, Color to, Point3D start, Point3D end)
        {
            Point a = ToView(start), b = ToView(end);
            // When the gradient ends project within half a pixel of each other, a gradient would
            // have no direction, so a solid brush is used instead.
            if ((a - b).Length < 0.5) return Blocks3D.Solid(to);
            var brush = new LinearGradientBrush(from, to, a, b) { MappingMode = BrushMappingMode.Absolute };
            brush.Freeze();
            return brush;
        }

        private static bool Inside(IList<Point> shape, Point point)
        {
            bool hit = false;
            // Even-odd ray test: each edge crossing the horizontal line through the point to its
            // right flips the result.
            for (int i = 0, j = shape.Count - 1; i < shape.Count; j = i++)
                if (shape[i].Y > point.Y != shape[j].Y > point.Y &&
                    point.X < (shape[j].X - shape[i].X) * (point.Y - shape[i].Y) / (shape[j].Y - shape[i].Y) + shape[i].X)
                    hit = !hit;
            return hit;
        }

        /// <summary>The blocks in the order they are painted, far to near.</summary>
        public IReadOnlyList<string> DrawnFarToNear() => DrawOrder().Select(b => b.Symbol).ToList();

        public Rect FloorOf(string symbol) => _shown.TryGetValue(symbol ?? "", out Block block) ? block.Now : Rect.Empty;

        public Point3D Eye => _camera.Position;

        /// <summary>Where on the page the top middle of each block now is.</summary>
        public IReadOnlyDictionary<string, Point> Middles()
            => _shown.Values.ToDictionary(b => b.Symbol, b => ToView(new Point3D(b.Now.X + b.Now.Width / 2, b.Drawn, b.Now.Y + b.Now.Height / 2)));

        /// <summary>The symbol of the block under this point on the page, or null.</summary>
        public string SymbolAt(Point point) => BlockAt(point)?.Symbol;

        private Block BlockAt(Point point)
        {
            var order = DrawOrder();
            // Hit testing walks the painting order backwards, so the topmost face on screen wins.
            for (int i = order.Count - 1; i >= 0; i--) //The box painted last wins wherever two boxes share a point on screen.
                foreach (Point[] corners in order[i].Shape)
                    if (Inside(corners, point)) return order[i];
            return null;
        }

        private void SetHover(Block block)
        {
            // The hover event only fires when the block under the pointer changes.
            if (block == _hover) return;
            _hover = block;
            Cursor = block == null ? Cursors.Arrow : Cursors.Hand;
            HoverChanged?.Invoke(block?.Entry);
        }
    }
}
