using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WpfForms = System.Windows.Forms;

namespace CyleNia.TIProGUI.Treemap
{
    /// <summary>
    /// A WPF treemap of the top list's rows, hosted in Windows Forms by TreemapView. Rows and
    /// positions may be set from any thread; they are only handed to the canvas on the dispatcher,
    /// in Draw.
    /// </summary>
    public sealed class ClassicTreemapView : Grid
    {
        private readonly TopListV2.TreemapCanvas _canvas;
        private readonly Border _hoverPill;
        private readonly TextBlock _hoverText;
        /// <summary>
        /// Guards _pending, _positions and _drawPosted, which other threads write while the
        /// dispatcher reads them.
        /// </summary>
        private readonly object _lock = new object();
        private readonly Dictionary<string, ClassicTreemapPosition> _positions = new Dictionary<string, ClassicTreemapPosition>(StringComparer.Ordinal);
        /// <summary>
        /// Rows set but not yet drawn. Draw swaps them into _rows, so only the latest set before a
        /// draw is ever used.
        /// </summary>
        private List<ClassicTreemapRow> _pending;
        private List<ClassicTreemapRow> _rows = new List<ClassicTreemapRow>();
        /// <summary>
        /// True while a Draw is queued, so a burst of updates costs one draw.
        /// </summary>
        private bool _drawPosted;
        private string _units = "%";
        private bool _valueIsChange = true;
        private int _maxTiles = int.MaxValue;
        private TopListV2.TreemapEntry _hover;

        /// <summary>Fires with the clicked entry's symbol.</summary>
        public event Action<String> SymbolClicked;

        /// <summary>Fires on a right-click, for the host to show its menu.</summary>
        public event Action MenuRequested;

        /// <summary>Fires on a left press anywhere, for the host to release any popup it holds - the menu, the legend.</summary>
        public event Action BodyClicked;

        /// <summary>Fires with the resolved surface colour: once when the view loads, again on every theme switch.</summary>
        public event Action<Color> SurfaceChanged;

        public ClassicTreemapView()
        {
            _canvas = new TopListV2.TreemapCanvas { Grouped = true, Animate = true };
            // The hovered tile is described in the pill below.
            _canvas.HoverChanged += entry => { _hover = entry; ShowHover(); };
            _canvas.Activated += (entry, doubleClick) =>
            {
                // Only a single click sends the symbol on; a double click or an entry without a
                // symbol is ignored.
                if (!doubleClick && !string.IsNullOrEmpty(entry?.Symbol)) SymbolClicked?.Invoke(entry.Symbol);
            };
            _hoverText = new TextBlock { FontSize = 12.0, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            _hoverText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _hoverPill = new Border
            {
                Child = _hoverText,
                CornerRadius = new CornerRadius(11),
                Padding = new Thickness(10, 3, 10, 4),
                Margin = new Thickness(8),
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            _hoverPill.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            _hoverPill.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            // The text rendering the labels draw at.
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            UseLayoutRounding = true;
            Children.Add(_canvas);
            Children.Add(_hoverPill);
            // This is a preview handler, so the host hears of every left press even when the
            // canvas handles the click itself.
            PreviewMouseLeftButtonDown += (s, e) => BodyClicked?.Invoke();
            // The right-click is marked handled so it does not bubble further once the host has
            // been asked for its menu.
            MouseRightButtonUp += (s, e) => { e.Handled = true; MenuRequested?.Invoke(); };

            ModernTheme.ModernThemeService.Register(Resources);
            ModernTheme.ModernFontService.Register(Resources);
            // A view outlives the panels it is moved between; re-subscribe each time it lands on a surface.
            Loaded += (s, e) =>
            {
                // A second load would register again without this unregister, leaving duplicate
                // registrations on the same dictionary.
                ModernTheme.ModernThemeService.Unregister(Resources);
                ModernTheme.ModernThemeService.Register(Resources);
                ModernTheme.ModernFontService.Unregister(Resources);
                ModernTheme.ModernFontService.Register(Resources);
                // This is paired with the Unloaded handler below, so a view moved between panels
                // holds one subscription at a time.
                ModernTheme.ModernThemeService.Changed += OnThemeChanged;
                RaiseSurface();
                PostDraw();
            };
            Unloaded += (s, e) => ModernTheme.ModernThemeService.Changed -= OnThemeChanged;
        }

        /// <summary>
        /// Null or empty falls back to "%".
        /// </summary>
        public string Units { get => _units; set { _units = string.IsNullOrEmpty(value) ? "%" : value; PostDraw(); } }

        /// <summary>
        /// This does not queue a draw. It only affects the hover text, which is rebuilt on the next
        /// hover change.
        /// </summary>
        public bool ValueIsChange { get => _valueIsChange; set => _valueIsChange = value; }

        /// <summary>
        /// Negative values clamp to 0.
        /// </summary>
        public int MaxTiles { get => _maxTiles; set { _maxTiles = Math.Max(0, value); PostDraw(); } }

        public IReadOnlyList<ClassicTreemapRow> Rows => _rows;

        /// <summary>
        /// The rows are copied to a list at once, so the caller may change its source afterwards.
        /// Null means no rows.
        /// </summary>
        public void SetRows(IEnumerable<ClassicTreemapRow> rows)
        {
            var next = (rows ?? Enumerable.Empty<ClassicTreemapRow>()).ToList();
            lock (_lock) _pending = next;
            PostDraw();
        }

        /// <summary>Records a symbol's position. Thread-safe.</summary>
        public void SetPosition(String symbol, double shares, bool open)
        {
            if (string.IsNullOrEmpty(symbol)) return;
            // A later call for the same symbol replaces the earlier one. Unlike the other setters,
            // this does not queue a draw, so the change shows on the next one.
            lock (_lock) _positions[symbol] = new ClassicTreemapPosition(shares, open);
        }

        /// <summary>Forgets every recorded position.</summary>
        public void ClearPositions() { lock (_lock) _positions.Clear(); PostDraw(); }

        /// <summary>Clears the tiles and the pending data.</summary>
        public void ClearTiles() => SetRows(null);

        private void PostDraw()
        {
            // The check and the set happen under one lock, so two threads cannot both queue a
            // draw.
            lock (_lock) { if (_drawPosted) return; _drawPosted = true; }
            // Render priority folds every change made before the frame into a single draw.
            Dispatcher.BeginInvoke(DispatcherPriority.Render, (Action)Draw);
        }

        private void Draw()
        {
            Dictionary<String, ClassicTreemapPosition> snapshot;
            lock (_lock)
            {
                // This is cleared before reading, so a change arriving during the draw queues
                // another one instead of being lost.
                _drawPosted = false;
                if (_pending != null) { _rows = _pending; _pending = null; }
                // The positions are copied so ClassicTreemap reads them outside the lock while
                // other threads keep writing.
                snapshot = new Dictionary<String, ClassicTreemapPosition>(_positions, StringComparer.Ordinal);
            }
            // ClassicTreemap picks the tiles, and the canvas paints them.
            _canvas.SetEntries(ClassicTreemap.Entries(_rows, _units, snapshot, _maxTiles, null), TopListV2.TreemapSmallest.Off);
        }

        private void ShowHover()
        {
            if (_hover == null) { _hoverPill.Visibility = Visibility.Collapsed; return; }
            _hoverText.Text = ClassicTreemap.Describe(_hover, _valueIsChange);
            // The pill goes to whichever end of the canvas the cursor is not over.
            var mouse = _canvas.IsMouseOver ? Mouse.GetPosition(_canvas).Y : double.NaN;
            _hoverPill.VerticalAlignment = TopListV2.TreemapSizing.HoverAtTop(mouse, _canvas.ActualHeight) ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            _hoverPill.Visibility = Visibility.Visible;
        }

        private void OnThemeChanged(object sender, EventArgs e) => Dispatcher.BeginInvoke((Action)RaiseSurface);

        private void RaiseSurface()
        {
            // A theme without a solid surface brush raises nothing.
            if (TryFindResource("SurfaceBrush") is SolidColorBrush brush) SurfaceChanged?.Invoke(brush.Color);
        }

        /// <summary>The theme's surface colour now, or null outside a theme.</summary>
        public Color? Surface => (TryFindResource("SurfaceBrush") as SolidColorBrush)?.Color;

        /// <summary>The current tiles at the panel's size, for a screenshot.</summary>
        public BitmapSource Snapshot()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            // Pixel size is the layout size times the DPI scale, e.g. 400 x 1.5 = 600. It is at
            // least 1, because RenderTargetBitmap rejects a zero size.
            var w = Math.Max(1, (int)Math.Ceiling(ActualWidth * dpi.DpiScaleX));
            var h = Math.Max(1, (int)Math.Ceiling(ActualHeight * dpi.DpiScaleY));
            // The bitmap DPI is matched to the scale so it maps back to the same layout size.
            var bitmap = new RenderTargetBitmap(w, h, 96 * dpi.DpiScaleX, 96 * dpi.DpiScaleY, PixelFormats.Pbgra32);
            bitmap.Render(this);
            return bitmap;
        }

        /// <summary>
        /// Call this when the view is finally discarded. Unloaded only drops the theme
        /// subscription, not the dictionary registrations.
        /// </summary>
        public void Release()
        {
            ModernTheme.ModernThemeService.Changed -= OnThemeChanged;
            ModernTheme.ModernThemeService.Unregister(Resources);
            ModernTheme.ModernFontService.Unregister(Resources);
        }
    }

    /// <summary>
    /// The classic treemap as a Windows Forms panel.
    /// </summary>
    public class TreemapView : WpfForms.UserControl
    {
        private readonly WpfForms.Integration.ElementHost _host;

        public TreemapView()
        {
            View = new ClassicTreemapView();
            View.SymbolClicked += symbol => SymbolClicked?.Invoke(symbol);
            View.MenuRequested += () => MenuRequested?.Invoke();
            View.BodyClicked += () => BodyClicked?.Invoke();
            // Windows Forms colours have no alpha from here, so the surface colour is copied as
            // opaque RGB. This keeps the host's edges matching the WPF surface.
            View.SurfaceChanged += color => BackColor = _host.BackColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
            _host = new WpfForms.Integration.ElementHost { Dock = WpfForms.DockStyle.Fill, Child = View };
            // This is seeded now, because SurfaceChanged fires only once the view loads.
            if (View.Surface is Color surface) BackColor = _host.BackColor = System.Drawing.Color.FromArgb(surface.R, surface.G, surface.B);
            Controls.Add(_host);
        }

        /// <summary>The WPF view inside, for anything that wants to drive the treemap directly.</summary>
        public ClassicTreemapView View { get; }

        /// <summary>Fires with the clicked entry's symbol.</summary>
        public event Action<String> SymbolClicked;

        /// <summary>Fires on a right-click, for the host to show its menu.</summary>
        public event Action MenuRequested;

        /// <summary>Fires on a left press anywhere, for the host to release any popup it holds - the menu, the legend.</summary>
        public event Action BodyClicked;

        public string Units { get => View.Units; set => View.Units = value; }

        public bool ValueIsChange { get => View.ValueIsChange; set => View.ValueIsChange = value; }

        public int MaxTiles { get => View.MaxTiles; set => View.MaxTiles = value; }

        public IReadOnlyList<ClassicTreemapRow> Rows => View.Rows;

        public void SetRows(IEnumerable<ClassicTreemapRow> rows) => View.SetRows(rows);

        public void SetPosition(String symbol, double shares, bool open) => View.SetPosition(symbol, shares, open);

        public void ClearPositions() => View.ClearPositions();

        /// <summary>Clears the tiles and the pending data.</summary>
        public void ClearTiles() => View.ClearTiles();

        /// <summary>The current tiles, for a screenshot.</summary>
        public System.Drawing.Bitmap GetBitmap()
        {
            // The WPF bitmap goes through PNG to reach a System.Drawing.Bitmap.
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(View.Snapshot()));
            using (var stream = new MemoryStream())
            {
                encoder.Save(stream);
                stream.Position = 0;
                // A Bitmap built from a stream needs that stream to stay open. Copying it lets the
                // stream be disposed.
                using (var decoded = new System.Drawing.Bitmap(stream))
                    return new System.Drawing.Bitmap(decoded);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) View.Release();
            base.Dispose(disposing);
        }
    }
}
