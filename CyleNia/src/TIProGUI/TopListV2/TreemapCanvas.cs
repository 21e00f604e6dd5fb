/*
 * Draws a sized-rectangle chart (treemap) of entries as a WPF element and turns pointer input into
 * hover and activation events. SetEntries stores the entries and smallest-tile choice, then LayOut
 * asks TreemapLayout for tiles that fill the current size (grouped or ungrouped), snaps them, and
 * posts Laid when the shown or hidden counts change. OnRender draws each tile's fill, symbol and
 * value text, logo, position badge, hover outline and Surf mark. When Animate is on, tiles glide
 * for 240 ms from their previous on-screen rectangles, matched by symbol. Logo sources are cached
 * per symbol with a change handler; the cache is trimmed after each frame and emptied on unload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.AlertV2;
using TFontWeights = System.Windows.FontWeights;

namespace CyleNia.TIProGUI.TopListV2
{
    public sealed class TreemapCanvas : FrameworkElement
    {
        private const double Pad = 6.0;
        private const double Gap = 1.0;
        public const double SurfLineContrast = 3.0;
        private const double TileCorner = 1.5;
        /// <summary>
        /// Length of a glide; GlideProgress divides elapsed time by it, so progress runs from 0 to
        /// 1 over this span.
        /// </summary>
        private static readonly TimeSpan GlideTime = TimeSpan.FromMilliseconds(240);

        private List<TreemapEntry> _entries = new List<TreemapEntry>();
        private TreemapSmallest _smallest = TreemapSmallest.Medium;
        private List<TreemapTile> _tiles = new List<TreemapTile>();
        /// <summary>
        /// Index into _tiles of the tile under the pointer, or -1 when there is none.
        /// </summary>
        private int _hover = -1;
        /// <summary>
        /// Count of entries the layout could not fit, taken from the layout result's NotShown.
        /// </summary>
        private int _notShown;
        /// <summary>
        /// With _laidWidth and _laidHeight, lets LayOut skip work when it has already run at the
        /// same size; clearing it forces a fresh layout.
        /// </summary>
        private bool _laidOut;
        private double _laidWidth, _laidHeight;
        /// <summary>
        /// Counts last sent through Laid. They start at -1, so the first real layout always posts.
        /// </summary>
        private int _raisedShown = -1, _raisedNotShown = -1;
        /// <summary>
        /// Rectangles each symbol occupied when the current glide began. A null value means no
        /// glide, and GlideProgress then reports 1.
        /// </summary>
        private Dictionary<string, Rect> _from;
        private DateTime _glideStart;
        private bool _gliding;
        private AlertRowV2 _surfed;

        public int Shown => _tiles.Count;
        /// <summary>
        /// True only between Loaded and Unloaded; OnLogoChanged ignores notifications while it is
        /// false.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Every source in this map has OnLogoChanged attached, and removing a source from it
        /// always detaches the handler first.
        /// </summary>
        private readonly Dictionary<string, LogoSource> _logos = new Dictionary<string, LogoSource>();

        // The device pixels per DIP of the last render, so text and logos snap to the real pixel grid.
        private double _dip = 1.0;

        /// <summary>
        /// Passes the clicked entry and whether the click count was two or more.
        /// </summary>
        public event Action<TreemapEntry, bool> Activated;

        public event Action<TreemapEntry> HoverChanged;

        // Lets the pane sync its screen-reader announcement after the lay-out,
        // which is what knows «shown» and «not shown».
        public event Action<int, int> Laid;

        /// <summary>
        /// The theme handler is attached on Loaded and detached on Unloaded, so the static event
        /// only references the canvas while it is in the visual tree.
        /// </summary>
        public TreemapCanvas()
        {
            Focusable = false;
            ClipToBounds = true;
            SnapsToDevicePixels = true;
            UseLayoutRounding = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            Loaded += (s, e) => { _loaded = true; ModernThemeService.Changed += OnThemeChanged; };
            Unloaded += (s, e) =>
            {
                _loaded = false;
                ModernThemeService.Changed -= OnThemeChanged;
                // Drop the subscriptions while the canvas is unreachable: a downloaded logo notifies
                // through a listener we must not keep alive after the pane closes.
                ForgetLogos();
                StopGlide();
            };
        }

        public AlertRowV2 Surfed
        {
            get => _surfed;
            set
            {
                // Comparison is by reference, so assigning the same row object again does not
                // redraw.
                if (ReferenceEquals(_surfed, value)) return;
                _surfed = value;
                InvalidateVisual();
            }
        }

        public IReadOnlyList<TreemapTile> Tiles => _tiles;

        public int NotShown => _notShown;

        // Pruning the handler map to the tiles this frame uses keeps a long session
        // bounded by the live universe rather than by every symbol observed since launch.
        private void ForgetLogosExcept(HashSet<string> keep)
        {
            // Skips the scan when the cache holds no more symbols than the keep set.
            if (_logos.Count <= keep.Count) return;
            // The keys are copied first so that removing entries does not modify the dictionary
            // while its keys are being enumerated.
            foreach (string symbol in _logos.Keys.Where(s => !keep.Contains(s)).ToList())
            {
                // The handler is detached before removal so the source no longer references this
                // canvas.
                _logos[symbol].PropertyChanged -= OnLogoChanged;
                _logos.Remove(symbol);
            }
        }

        /// <summary>
        /// An empty keep set drops and unsubscribes every cached source.
        /// </summary>
        private void ForgetLogos() => ForgetLogosExcept(new HashSet<string>());

        public TilePaint Paint() => PaintFrom(ColorOf);

        /// <summary>
        /// Takes the resource lookup as a delegate, so it needs no element instance. Ink is chosen
        /// by TreemapColors.Ink from the surface and the fixed light and dark colours. Flat mixes
        /// the surface toward the muted text colour at 0.22. The gain and loss fills pass through
        /// Readable with the ink and 4.5.
        /// </summary>
        public static TilePaint PaintFrom(Func<string, Color, Color> colorOf)
        {
            Color surface = colorOf("SurfaceBrush", Color.FromRgb(0x0E, 0x14, 0x1B));
            Color gain = colorOf("GainBrush", Color.FromRgb(0x2E, 0xA0, 0x68));
            Color loss = colorOf("LossBrush", Color.FromRgb(0xD6, 0x40, 0x45));
            Color light = Color.FromRgb(0xF6, 0xF8, 0xFA);
            Color dark = Color.FromRgb(0x10, 0x16, 0x1D);
            Color ink = TreemapColors.Ink(surface, light, dark);
            return new TilePaint
            {
                Surface = surface,
                Ink = ink,
                Flat = TreemapColors.Mix(surface, colorOf("TextMutedBrush", Color.FromRgb(0x8C, 0x96, 0xA0)), 0.22),
                GainFill = TreemapColors.Readable(gain, ink, 4.5),
                LossFill = TreemapColors.Readable(loss, ink, 4.5)
            };
        }

        /// <summary>
        /// Resolves the key from this element upward. A missing resource, or one that is not a
        /// SolidColorBrush, yields the fallback.
        /// </summary>
        private Color ColorOf(string key, Color fallback) =>
            (TryFindResource(key) as SolidColorBrush)?.Color ?? fallback;

        /// <summary>
        /// Builds a new brush on each call and freezes it, so WPF does no change tracking on it.
        /// </summary>
        private static SolidColorBrush Frozen(Color color)
        {
            SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        public bool Grouped { get; set; }

        public bool Animate { get; set; }

        /// <summary>
        /// When animating over an existing layout, captures where tiles are currently drawn
        /// (mid-glide positions included) before the entries change. It then re-lays out, starts
        /// the glide, and re-checks which tile is under the pointer.
        /// </summary>
        public void SetEntries(List<TreemapEntry> entries, TreemapSmallest smallest)
        {
            Dictionary<string, Rect> from = Animate && _laidOut ? Where() : null;
            _entries = entries ?? new List<TreemapEntry>();
            _smallest = smallest;
            // Remembered so that listeners hear about a cleared hover only when one was actually
            // showing.
            bool hoverWasShown = _hover >= 0;
            _hover = -1;
            // Without this, LayOut would return early because the size has not changed.
            _laidOut = false;
            // LayOut calls StopGlide, which clears _from, so the glide must be started after this
            // call.
            LayOut();
            if (from != null && from.Count > 0) StartGlide(from);
            InvalidateVisual();
            int hovered = IsMouseOver ? TileAt(Mouse.GetPosition(this)) : -1;
            // _hover was reset to -1 above, so any hit differs from it and SetHover raises
            // HoverChanged for the new entry.
            if (hovered >= 0) SetHover(hovered);
            else if (hoverWasShown)
            {
                Cursor = Cursors.Arrow;
                HoverChanged?.Invoke(null);
            }
        }

        /// <summary>
        /// Posted through the dispatcher so the redraw runs on the element's thread after the
        /// current work.
        /// </summary>
        private void OnThemeChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke(new Action(InvalidateVisual));

        public void RefreshTheme() => InvalidateVisual();

        /// <summary>
        /// Any size change discards the memo; LayOut then recomputes, which also ends a running
        /// glide.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            _laidOut = false;
            LayOut();
        }

        private void LayOut()
        {
            double width = ActualWidth, height = ActualHeight;
            // OnRender calls LayOut on every frame, and this check makes those calls free while
            // the size is unchanged.
            if (_laidOut && width == _laidWidth && height == _laidHeight) return;
            // The negated form also treats NaN sizes as empty.
            if (!(width > 0) || !(height > 0))
            {
                _tiles = new List<TreemapTile>();
                _notShown = 0;
                _laidOut = false;
                return;
            }
            _laidOut = true;
            _laidWidth = width;
            _laidHeight = height;

            // The grouped layout takes the minimum tile dimensions directly, while the ungrouped
            // one takes them converted by MinShareFor into a share of this area.
            Size floor = TreemapSmallestBoxes.MinTile(_smallest);
            double share = TreemapLayout.MinShareFor(floor.Width, floor.Height, width, height);
            TreemapResult result = Grouped
                ? TreemapLayout.ComputeGrouped(
                      _entries.Select(e => e.Size).ToList(), _entries.Select(e => e.Group).ToList(),
                      width, height, floor.Width, floor.Height)
                : TreemapLayout.Compute(
                      _entries.Select(e => e.Size).ToList(), width, height, share);
            _tiles = result.Tiles.Select(TreemapLayout.Snap).ToList();
            _notShown = result.NotShown;
            // A smaller layout can leave the old hover index past the end of the tile list.
            if (_hover >= _tiles.Count) _hover = -1;
            StopGlide();
            // Raised once, in the background, when the counts differ from those last announced.
            if (_raisedShown != _tiles.Count || _raisedNotShown != _notShown)
            {
                _raisedShown = _tiles.Count;
                _raisedNotShown = _notShown;
                // Copied into locals so the posted callback reports the counts from this layout
                // even if the fields change before it runs.
                int shown = _tiles.Count, hidden = _notShown;
                Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => Laid?.Invoke(shown, hidden)));
            }
        }

        /// <summary>
        /// Linear scan over laid-out rectangles, not glide positions. Right and bottom edges are
        /// excluded, so a point on a shared edge hits only one tile. Empty tiles are skipped.
        /// </summary>
        private int TileAt(Point point)
        {
            for (int i = 0; i < _tiles.Count; i++)
            {
                TreemapTile tile = _tiles[i];
                if (tile.Width <= 0 || tile.Height <= 0) continue;
                if (point.X >= tile.X && point.X < tile.Right
                    && point.Y >= tile.Y && point.Y < tile.Bottom)
                {
                    return i;
                }
            }
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            SetHover(TileAt(e.GetPosition(this)));
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            SetHover(-1);
        }

        private void SetHover(int index)
        {
            if (index == _hover) return;
            _hover = index;
            // The hand cursor signals that a tile can be clicked.
            Cursor = index >= 0 ? Cursors.Hand : Cursors.Arrow;
            InvalidateVisual();
            HoverChanged?.Invoke(EntryOf(index));
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            TreemapEntry entry = EntryOf(TileAt(e.GetPosition(this)));
            if (entry != null) Activated?.Invoke(entry, e.ClickCount >= 2);
        }

        public TreemapEntry EntryAt(int tile) => EntryOf(tile);

        /// <summary>
        /// Maps a tile to its entry through the tile's Index. An out-of-range tile or Index gives
        /// null, which callers treat as no tile.
        /// </summary>
        private TreemapEntry EntryOf(int tile)
        {
            if (tile < 0 || tile >= _tiles.Count) return null;
            int index = _tiles[tile].Index;
            return index >= 0 && index < _entries.Count ? _entries[index] : null;
        }

        /// <summary>
        /// Records each symbol's rectangle as currently drawn at the present glide progress, so a
        /// new glide starts from where the tiles appear. If a symbol repeats, its first tile wins.
        /// </summary>
        private Dictionary<string, Rect> Where()
        {
            Dictionary<string, Rect> where = new Dictionary<string, Rect>();
            double progress = GlideProgress();
            for (int i = 0; i < _tiles.Count; i++)
            {
                TreemapEntry entry = EntryOf(i);
                if (entry?.Symbol != null && !where.ContainsKey(entry.Symbol))
                    where[entry.Symbol] = Placed(i, entry, progress);
            }
            return where;
        }

        /// <summary>
        /// Restarts the clock on every call but hooks the per-frame Rendering event only once.
        /// </summary>
        private void StartGlide(Dictionary<string, Rect> from)
        {
            _from = from;
            _glideStart = DateTime.UtcNow;
            if (_gliding) return;
            _gliding = true;
            CompositionTarget.Rendering += OnGlideFrame;
        }

        private void StopGlide()
        {
            _from = null;
            if (!_gliding) return;
            _gliding = false;
            CompositionTarget.Rendering -= OnGlideFrame;
        }

        /// <summary>
        /// Redraws each frame; the frame that reaches 1 stops the glide and then draws the tiles at
        /// their targets.
        /// </summary>
        private void OnGlideFrame(object sender, EventArgs e)
        {
            if (GlideProgress() >= 1) StopGlide();
            InvalidateVisual();
        }

        /// <summary>
        /// Clamped to the range 0 to 1. For example, 120 ms after the start gives 120 / 240 = 0.5.
        /// </summary>
        private double GlideProgress()
        {
            if (_from == null) return 1;
            double t = (DateTime.UtcNow - _glideStart).TotalMilliseconds / GlideTime.TotalMilliseconds;
            return t >= 1 ? 1 : t <= 0 ? 0 : t;
        }

        /// <summary>
        /// Interpolates from the symbol's earlier rectangle to its laid-out one. A symbol with no
        /// earlier rectangle grows out of a zero-size point at its target's centre.
        /// </summary>
        private Rect Placed(int tile, TreemapEntry entry, double progress)
        {
            TreemapTile t = _tiles[tile];
            Rect target = new Rect(t.X, t.Y, t.Width, t.Height);
            if (progress >= 1 || _from == null) return target;
            Rect origin = entry?.Symbol != null && _from.TryGetValue(entry.Symbol, out Rect at)
                ? at
                : new Rect(target.X + target.Width / 2, target.Y + target.Height / 2, 0, 0); // grow in
            // Ease-out cubic: progress 0.5 gives 1 − 0.5³ = 0.875, so most of the movement happens
            // early.
            double p = 1 - Math.Pow(1 - progress, 3);
            return new Rect(origin.X + (target.X - origin.X) * p, origin.Y + (target.Y - origin.Y) * p,
                Math.Max(0, origin.Width + (target.Width - origin.Width) * p),
                Math.Max(0, origin.Height + (target.Height - origin.Height) * p));
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth, height = ActualHeight;
            TilePaint paint = Paint();
            Color surface = paint.Surface;
            // The background is painted before the size check, so even an empty element is filled
            // with the surface colour.
            dc.DrawRectangle(Frozen(surface), null, new Rect(0, 0, width, height));
            if (width <= 0 || height <= 0) return;
            LayOut();
            Color ink = paint.Ink;
            // Stored in _dip so that TextAt and DrawLogo snap to the same pixel grid as this
            // frame.
            double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            _dip = dip;
            HashSet<string> logosWanted = new HashSet<string>();
            double progress = GlideProgress();
            for (int tile = 0; tile < _tiles.Count; tile++)
            {
                TreemapEntry entry = EntryOf(tile);
                if (entry == null) continue;
                Rect placed = Placed(tile, entry, progress);
                // Skips tiles shrunk below one DIP, for example at the start of a grow-in.
                if (placed.Width < 1 || placed.Height < 1) continue;
                // The gap is removed from the right and bottom edges only, leaving a line of at
                // least one device pixel between neighbours.
                Rect cell = TreemapPixels.Cell(placed, Gap, dip);
                Color fill = paint.Fill(entry);
                dc.DrawRectangle(Frozen(fill), null, cell);
                DrawContent(dc, cell, entry, fill, ink, dip, logosWanted);
                DrawPosition(dc, cell, entry, dip);
                if (tile == _hover)
                {
                    // Inset by 1 so the 2-wide pen stays inside the cell.
                    dc.DrawRectangle(null, new Pen(Frozen(ink), 2), new Rect(cell.X + 1, cell.Y + 1,
                        Math.Max(0, cell.Width - 2), Math.Max(0, cell.Height - 2)));
                }
                if (WearsSurfMark(entry, _surfed)) DrawSurfed(dc, cell, dip, fill);
            }
            // Keeps only the logos this frame drew, unsubscribing the rest.
            ForgetLogosExcept(logosWanted);
        }

        // The mark rides exactly one treemap row: its AlertRowV2, matched by reference rather
        // than Symbol because two rows may be distinct rows for the same symbol.
        public static bool WearsSurfMark(TreemapEntry entry, AlertRowV2 surfed) =>
            surfed != null && surfed.Surfed && entry != null && ReferenceEquals(entry.Row, surfed);

        // The colour drawn under a tile's Surf mark, or null when the gold already
        // reads against the tile's fill.
        public static Color? SurfHalo(Color gold, Color fill)
        {
            // A contrast of 3 or more needs no halo; this matches SurfLineContrast.
            if (TreemapColors.Contrast(gold, fill) >= 3) return null;
            Color dark = Color.FromRgb(0x10, 0x16, 0x1D);
            Color light = Color.FromRgb(0xF6, 0xF8, 0xFA);
            double darkContrast = TreemapColors.Contrast(dark, fill), lightContrast = TreemapColors.Contrast(light, fill);
            // Picks whichever fixed colour contrasts more with the fill; a tie goes to dark.
            return darkContrast >= lightContrast ? dark : light;
        }

        private void DrawSurfed(DrawingContext dc, Rect cell, double dip, Color fill)
        {
            if (cell.Width < 8 || cell.Height < 8) return; // a sliver cannot carry the mark
            // Three device pixels expressed in DIPs; at 1.5 pixels per DIP that is 2 DIPs.
            double width = 3 / dip;
            Color gold = ColorOf("SurfGoldBrush", Color.FromRgb(0xF2, 0xB0, 0x1E));
            // Inset by half the pen width so the stroke lies fully inside the cell.
            Rect stroke = new Rect(cell.X + width / 2, cell.Y + width / 2,
                cell.Width - width, cell.Height - width);
            Color? halo = SurfHalo(gold, fill);
            if (halo != null)
                dc.DrawRectangle(null, new Pen(Frozen(halo.Value), width + 2 / dip), stroke);
            dc.DrawRectangle(null, new Pen(Frozen(gold), width), stroke);
        }

        /// <summary>
        /// Uses the inherited font family, and snaps the size to whole device pixels through
        /// TreemapPixels.FontSize.
        /// </summary>
        private FormattedText Text(string text, double size, FontWeight weight, Color color, double dip) =>
            new FormattedText(text, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface(TextElement.GetFontFamily(this), FontStyles.Normal, weight, FontStretches.Normal),
                TreemapPixels.FontSize(size, dip), Frozen(color), dip);

        /// <summary>
        /// Snaps the baseline rather than the top, so glyphs rest on a device-pixel row.
        /// </summary>
        private Point TextAt(FormattedText text, double x, double top) =>
            new Point(TreemapPixels.Snap(x, _dip), TreemapPixels.Snap(top + text.Baseline, _dip) - text.Baseline);

        /// <summary>
        /// Measures at the nominal size, then shrinks with FitSize down to least. If the text is
        /// still too wide, it is cut to one line with an ellipsis. A room of zero or less skips
        /// fitting.
        /// </summary>
        private FormattedText Fitted(string text, double size, double least, FontWeight weight, Color color, double room, double dip)
        {
            FormattedText measured = Text(text, size, weight, color, dip);
            if (measured.Width > room && room > 0)
            {
                double fitted = TreemapPixels.FitSize(size, measured.Width, room, least, dip);
                measured = Text(text, fitted, weight, color, dip);
                if (measured.Width > room)
                {
                    measured.MaxTextWidth = room;
                    measured.MaxLineCount = 1;
                    measured.Trimming = TextTrimming.CharacterEllipsis;
                }
            }
            return measured;
        }

        private void DrawContent(DrawingContext dc, Rect cell, TreemapEntry entry, Color fill, Color missing, double dip, HashSet<string> logosWanted)
        {
            // Leaves 6 DIPs of margin on each side.
            double room = cell.Width - 12;
            if (room < 12 || cell.Height < 16) return;
            double shorter = Math.Min(cell.Width, cell.Height);
            // Symbol size is 26% of the shorter side, clamped to 11–30; a shorter side of 80 gives
            // 20.8.
            double symbolSize = Math.Max(11, Math.Min(30, shorter * 0.26));
            FormattedText symbol = Fitted(entry.Symbol ?? "", symbolSize, 9, TFontWeights.Bold, missing, room, dip);
            FormattedText value = string.IsNullOrEmpty(entry.Value)
                ? null
                : Fitted(entry.Value, Math.Max(9.5, Math.Min(18, symbolSize * 0.62)), 8.5, TFontWeights.SemiBold,
                    TreemapColors.Mix(fill, missing, 0.88), room, dip);
            double group = symbol.Height;
            // The value line is dropped unless both lines, a 1-DIP gap and 4 DIPs of slack fit in
            // the cell's height.
            if (value != null && cell.Height >= symbol.Height + value.Height + 1 + 4) group += value.Height + 1;
            else value = null;
            double top = cell.Y + (cell.Height - group) / 2;
            // This rectangle covers the centred text block and is used only to test whether the
            // logo would overlap it.
            Rect content = new Rect(cell.X + (cell.Width - Math.Max(symbol.Width, value?.Width ?? 0)) / 2,
                top, Math.Max(symbol.Width, value?.Width ?? 0), group);

            if (shorter >= 46 && cell.Width >= 64)
            {
                // Logo size is 22% of the shorter side, clamped to 16–32.
                double logoSize = Math.Max(16, Math.Min(32, shorter * 0.22));
                Rect logoBox = TreemapPixels.Snap(new Rect(cell.X + 6, cell.Y + 6, logoSize, logoSize), _dip);
                Rect withGap = new Rect(logoBox.X - 2, logoBox.Y - 2, logoBox.Width + 4, logoBox.Height + 4);
                if (!withGap.IntersectsWith(content) && logoBox.Bottom <= cell.Bottom - 3)
                {
                    // Recording the symbol keeps its cached source from being pruned after this
                    // frame.
                    logosWanted.Add(entry.Symbol ?? "");
                    DrawLogo(dc, logoBox, entry.Symbol);
                }
            }

            Point symbolAt = TextAt(symbol, cell.X + (cell.Width - symbol.Width) / 2, top);
            dc.DrawText(symbol, symbolAt);
            if (value != null)
                dc.DrawText(value, TextAt(value, cell.X + (cell.Width - value.Width) / 2, symbolAt.Y + symbol.Height + 1));
        }

        /// <summary>
        /// Draws an accent outline for held entries and a badge pill in the top-right corner. The
        /// pill appears only when the cell is at least 80×56 and the pill ends 8 DIPs above the
        /// middle. When a pill is drawn, the method returns early, so the held dot appears only
        /// without one.
        /// </summary>
        private void DrawPosition(DrawingContext dc, Rect cell, TreemapEntry entry, double dip)
        {
            if (string.IsNullOrEmpty(entry.Badge) && !entry.Held) return;
            Color accent = ColorOf("AccentBrush", Color.FromRgb(0x2D, 0xB8, 0xA8));
            Color accentFg = ColorOf("AccentFgBrush", Colors.White);
            if (entry.Held && cell.Width >= 6 && cell.Height >= 6)
                dc.DrawRectangle(null, new Pen(Frozen(accent), 2), new Rect(cell.X + 1, cell.Y + 1, cell.Width - 2, cell.Height - 2));
            if (!string.IsNullOrEmpty(entry.Badge) && cell.Width >= 80 && cell.Height >= 56)
            {
                FormattedText pill = Fitted(entry.Badge, 10.5, 8.5, TFontWeights.SemiBold, accentFg,
                    Math.Min(cell.Width * 0.6, cell.Width - 12 - 8), dip);
                Rect at = TreemapPixels.Snap(new Rect(cell.Right - 6 - pill.Width - 8, cell.Y + 6, pill.Width + 8, pill.Height + 2), dip);
                if (at.Bottom <= cell.Y + cell.Height / 2 - 8)
                {
                    // A held entry gets a solid accent pill; otherwise the accent is mixed toward
                    // the surface colour at 0.45.
                    Color fill = entry.Held ? accent : TreemapColors.Mix(accent, ColorOf("SurfaceBrush", Color.FromRgb(0x0E, 0x14, 0x1B)), 0.45);
                    dc.DrawRoundedRectangle(Frozen(fill), null, at, at.Height / 2, at.Height / 2);
                    dc.DrawText(pill, TextAt(pill, at.X + 4, at.Y + 1));
                    return;
                }
            }
            if (entry.Held && cell.Width >= 10 && cell.Height >= 10)
                dc.DrawEllipse(Frozen(accent), new Pen(Frozen(accentFg), 1), new Point(cell.Right - 6, cell.Y + 6), 3, 3);
        }

        private void DrawLogo(DrawingContext dc, Rect box, string symbol)
        {
            LogoSource source = LogoFor(symbol);
            if (source == null) return;
            if (source.HasImage)
            {
                dc.DrawRoundedRectangle(Frozen(ColorOf("LogoChipBrush", Color.FromRgb(0xFA, 0xFB, 0xFC))), null,
                    box, TileCorner, TileCorner);
                // UniformToFill covers the whole box, cropping any overflow. The chip colour
                // painted underneath shows through transparent parts of the image.
                ImageBrush image = new ImageBrush(source.Image) { Stretch = Stretch.UniformToFill };
                // Freezing throws if the brush cannot be frozen, so it is attempted only when
                // allowed.
                if (image.CanFreeze) image.Freeze();
                dc.DrawRoundedRectangle(image, null, box, TileCorner, TileCorner);
            }
            else
            {
                // Without an image, the source's fallback brush is drawn with its initial centred
                // in white, at half the box height and at least 10.
                dc.DrawRoundedRectangle(source.FallbackBrush, null, box, TileCorner, TileCorner);
                FormattedText initial = Text(source.Initial, Math.Max(10, box.Height * 0.5), TFontWeights.Bold, Colors.White, _dip);
                dc.DrawText(initial, TextAt(initial, box.X + (box.Width - initial.Width) / 2,
                    box.Y + (box.Height - initial.Height) / 2));
            }
        }

        // a downloaded logo only appears once its tile is drawing, which may be one
        // frame later; a notification during this canvas's lifetime asks for that redraw
        private LogoSource LogoFor(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return null;
            if (_logos.TryGetValue(symbol, out LogoSource found)) return found;
            LogoSource source;
            // A provider failure returns null without caching anything, so the next frame asks
            // again.
            try
            {
                source = CompanyLogoProvider.Shared.Get(symbol);
            }
            catch (Exception)
            {
                return null;
            }
            // Attached before caching so that a later notification from this source triggers a
            // redraw.
            source.PropertyChanged += OnLogoChanged;
            _logos[symbol] = source;
            return source;
        }

        private void OnLogoChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (_loaded) InvalidateVisual();
        }

        public struct TilePaint
        {
            public Color Surface;
            public Color Ink;
            public Color Flat;
            public Color GainFill;
            public Color LossFill;

            public Color Fill(TreemapEntry entry)
            {
                // A NaN Strength selects the Change-based colouring instead.
                if (!double.IsNaN(entry.Strength))
                    return TreemapColors.Fill(entry.Strength, entry.Up, Flat, GainFill, LossFill);
                return TreemapColors.Fill(entry.Change, Flat, GainFill, LossFill);
            }
        }
    }
}
