/*
 * Edits a list of color stops in a WPF control built from a canvas bar, two bracket tiles, a
 * detail panel for the selected stop, a preset strip and a preview card. Every edit changes _stops
 * or _selected and then calls Redraw. Redraw can recompute the value range, then repaints the
 * canvas and rebuilds the tiles, the detail panel and the preview. The fields _low, _high and _log
 * are shared by T, X, ValueAt and Tidy, which map values to pixels and back. A drag runs in order:
 * a handle's mouse-down sets _dragging and captures the mouse on the bar, each move shifts the
 * selected stop, and mouse-up merges equal values and resets the range. The host gets Apply or
 * Cancel through Closing and reads the result from Gradient.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;
using MediaColor = System.Windows.Media.Color;
using winfColor = System.Drawing.Color;
using winfGradient = CyleNia.ZenbeLio.GradientInfo;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// Picks the colors a field or a highlighting variable uses.
    /// 
    /// The bar shows the ramp between the stops. Beyond the lowest and the highest stop (the two
    /// brackets) the color holds flat. Tap the bar to add a stop, drag a stop to move it, and edit
    /// the selected stop below the bar; a preset replaces the colors.
    /// Above the bar, the dots are the stocks in today's book; the preview card paints them.
    /// </summary>
    public sealed class GradientEditorView : UserControl
    {
        /// <summary>
        /// The working stop list that every edit changes. It is not kept sorted, so code that needs
        /// order sorts by Value itself. Gradient is built from it on every read.
        /// </summary>
        private readonly List<GradientStop> _stops;
        /// <summary>
        /// Holds only finite sample values. They drive the dots, the widening of the range and the
        /// preview rows, and Suggest needs at least three of them.
        /// </summary>
        private readonly List<GradientSample> _samples;
        /// <summary>
        /// Passed to Range, ApplyPalette and Suggest, and it picks the color of the very first stop
        /// placed in Bar_MouseDown.
        /// </summary>
        private bool _signed;
        /// <summary>
        /// Null until Build assigns it, which is why SetSamples checks it before use.
        /// </summary>
        private Button _suggest;
        /// <summary>
        /// Falls back to GradientPresets.Named when the caller passes null.
        /// </summary>
        private readonly IList<GradientPreset> _presets;
        /// <summary>
        /// The stop that the detail panel, a drag and the Delete key act on. It is compared by
        /// reference and cleared whenever the stop list is replaced or the stop is removed.
        /// </summary>
        private GradientStop _selected;
        // The stop whose value _valueBox was filled with; its commit goes there, not to a stop
        // selected since.
        private GradientStop _boxStop;

        /// <summary>
        /// Raised with true by Apply and false by Cancel. The view never closes itself, so the host
        /// must handle this.
        /// </summary>
        public event Action<bool> Closing;
        /// <summary>
        /// Raised by the Classic editor link. FieldChanged carries the Tag, which is the key, of
        /// the field picked in the combo box.
        /// </summary>
        public event Action ClassicRequested;
        public event Action<string> FieldChanged;

        /// <summary>
        /// Field initializers such as _subtitle and _bar run before this body, so Build can use
        /// them. _samples must be filled before Build, because Build reads its count for the
        /// preview label and for the Suggest button's visibility.
        /// </summary>
        public GradientEditorView(string title, string subtitle, winfGradient current,
            IEnumerable<GradientSample> samples, bool signed, IList<GradientPreset> presets,
            IList<KeyValuePair<string, string>> fields = null, string fieldCode = null)
        {
            _stops = GradientModel.StopsOf(current);
            // NaN and infinite values are dropped here because they would poison Min, Max and the
            // log math in Redraw.
            _samples = (samples ?? Enumerable.Empty<GradientSample>())
                .Where(s => !double.IsNaN(s.Value) && !double.IsInfinity(s.Value)).ToList();
            _signed = signed;
            _presets = presets ?? GradientPresets.Named;

            // The styles are merged before Build so that TryStyle can find the button styles while
            // the controls are created.
            Resources.MergedDictionaries.Add(new ModernControlStyles());
            ModernThemeService.Register(Resources);
            SetResourceReference(BackgroundProperty, "BgBrush");
            Content = Build(title, subtitle, fields, fieldCode);

            // Drawing waits for Loaded, because before layout _bar.ActualWidth is 0 and Redraw
            // stops early below 10 pixels. With no stops and at least three samples the editor
            // opens on a suggestion instead of an empty bar.
            Loaded += (s, e) =>
            {
                if (_stops.Count == 0 && _samples.Count >= 3) Suggest();
                else Redraw(resetRange: true);
            };

            // The range is kept and only the pixel positions change, because X scales by the
            // current bar width.
            SizeChanged += (s, e) => Redraw(resetRange: false);
            // Delete inside a TextBox still edits text, so only presses from elsewhere remove the
            // stop. Focusable and the Focus call in Select are what let this handler receive keys.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Delete && _selected != null && !(e.OriginalSource is TextBox))
                {
                    RemoveSelected();
                    e.Handled = true;
                }
            };
            Focusable = true;
        }

        /// <summary>
        /// Converts the current stops on each read, so it always reflects the latest edit. Redraw
        /// reads it once per pass.
        /// </summary>
        public winfGradient Gradient => GradientModel.ToGradient(_stops);

        /// <summary>
        /// The selection is cleared because the old stop objects are gone, and the range is
        /// recomputed for the new values.
        /// </summary>
        public void SetGradient(winfGradient gradient)
        {
            _stops.Clear();
            _stops.AddRange(GradientModel.StopsOf(gradient));
            _selected = null;
            Redraw(resetRange: true);
        }

        /// <summary>
        /// Applies the same finite-value filter as the constructor. An empty stop list with three
        /// or more samples gets a fresh suggestion, and Suggest draws through Replace.
        /// </summary>
        public void SetSamples(IEnumerable<GradientSample> samples, bool signed, string subtitle)
        {
            _samples.Clear();
            _samples.AddRange((samples ?? Enumerable.Empty<GradientSample>())
                .Where(s => !double.IsNaN(s.Value) && !double.IsInfinity(s.Value)));
            _signed = signed;
            _subtitle.Text = subtitle;
            // Hidden rather than Collapsed keeps the button's centre column sized, so the bracket
            // tiles do not shift.
            if (_suggest != null) _suggest.Visibility = _samples.Count >= 3 ? Visibility.Visible : Visibility.Hidden;
            if (_stops.Count == 0 && _samples.Count >= 3) Suggest();
            else Redraw(resetRange: true);
        }

        // -- Layout ---------------------------------------------------------

        private const double BarTop = 22, BarHeight = 46, HandleSize = 20;

        private readonly TextBlock _subtitle = new TextBlock { FontSize = 12, Margin = new Thickness(0, 4, 0, 0) };
        /// <summary>
        /// The transparent background makes empty canvas areas hit-testable, so taps and drags
        /// there still reach the bar's mouse handlers.
        /// </summary>
        private readonly Canvas _bar = new Canvas { Height = 96, ClipToBounds = false, Background = Brushes.Transparent };
        private readonly StackPanel _stopPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        private readonly StackPanel _preview = new StackPanel();
        private readonly WrapPanel _presetStrip = new WrapPanel();
        private readonly TextBlock _hint = new TextBlock { FontSize = 11.5, Margin = new Thickness(0, 4, 0, 0) };
        private readonly Border _bottomBracket = new Border();
        private readonly Border _topBracket = new Border();
        /// <summary>
        /// One shared box that every RebuildStopPanel reuses. Its event handlers are wired once in
        /// Build, and _boxStop tells CommitValue which stop it was showing.
        /// </summary>
        private readonly TextBox _valueBox = new TextBox { Width = 90, FontSize = 13, Margin = new Thickness(0, 0, 10, 0) };
        /// <summary>
        /// Reused across rebuilds like _valueBox. Its Click handler is wired once in Build.
        /// </summary>
        private readonly CheckBox _hardEdge = new CheckBox { Content = "Hard edge", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };

        /// <summary>
        /// DockPanel order matters here: bottom, titles, then the right-hand preview are docked
        /// first, and the last child added, left, fills the rest.
        /// </summary>
        private UIElement Build(string title, string subtitle, IList<KeyValuePair<string, string>> fields,
            string fieldCode)
        {
            var root = new DockPanel { Margin = new Thickness(26, 20, 26, 18) };

            // Apply and Cancel on the right; Flip, Clear and the way back to the classic editor on the left.
            var bottom = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
            DockPanel.SetDock(bottom, Dock.Bottom);

            var ok = PrimaryButton("Apply");
            ok.Click += (s, e) => Closing?.Invoke(true);

            var cancel = QuietButton("Cancel");
            cancel.Click += (s, e) => Closing?.Invoke(false);
            cancel.Margin = new Thickness(0, 0, 8, 0);


            var actions = new StackPanel { Orientation = Orientation.Horizontal };
            actions.Children.Add(cancel);
            actions.Children.Add(ok);
            DockPanel.SetDock(actions, Dock.Right);
            bottom.Children.Add(actions);

            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Flip goes through Replace, so the selection is cleared and the range is reset.
            tools.Children.Add(Link("⇄  Flip", () => Replace(GradientModel.Flip(_stops))));
            // Clear empties the list in place and resets the range; with no stops Redraw draws the
            // flat empty bar.
            tools.Children.Add(Link("Clear", () => { _stops.Clear(); _selected = null; Redraw(true); }));
            tools.Children.Add(Link("Classic editor", () => ClassicRequested?.Invoke()));
            bottom.Children.Add(tools);

            root.Children.Add(bottom);

            var titles = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            DockPanel.SetDock(titles, Dock.Top);
            var name = new TextBlock { Text = title, FontSize = 22, FontWeight = FontWeights.SemiBold };
            name.SetResourceReference(ForegroundProperty, "TextBrush");
            titles.Children.Add(name);

            _subtitle.Text = subtitle;
            _subtitle.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            titles.Children.Add(_subtitle);

            // The field picker exists only when fields are given. Its item Tag holds the key and
            // Content holds the display name.
            if (fields != null && fields.Count > 0)
            {
                var picker = new ComboBox
                {
                    Width = 380,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 10, 0, 0),
                    IsEditable = true,
                    IsTextSearchEnabled = true,
                    FontSize = 13
                };
                foreach (var f in fields) picker.Items.Add(new ComboBoxItem { Content = f.Value, Tag = f.Key });
                // If no item's Tag matches fieldCode, nothing is selected. This is set before
                // SelectionChanged is subscribed, so the first selection does not raise
                // FieldChanged.
                picker.SelectedItem = picker.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == fieldCode);

                picker.SelectionChanged += (s, e) =>
                {
                    if (picker.SelectedItem is ComboBoxItem item)
                    {
                        // Retitles the editor to the field's display name before the host is told
                        // the new key.
                        name.Text = (string)item.Content;
                        FieldChanged?.Invoke((string)item.Tag);
                    }
                };
                titles.Children.Add(picker);
            }

            root.Children.Add(titles);

            var preview = Card();
            preview.Width = 250;
            preview.Margin = new Thickness(18, 0, 0, 0);
            var previewStack = new StackPanel();
            // The heading is chosen once here, from the samples given to the constructor.
            previewStack.Children.Add(Label(_samples.Count > 0 ? "TODAY, IN THESE COLORS" : "IN THESE COLORS"));
            previewStack.Children.Add(_preview);
            preview.Child = previewStack;
            DockPanel.SetDock(preview, Dock.Right);
            root.Children.Add(preview);

            var left = new StackPanel();

            var editor = Card();
            var body = new StackPanel();

            // The two bracket tiles share one line with Suggest for me centered between them.
            // One element per cell, so nothing can overlap whatever the window width.

            var header = new Grid { Margin = new Thickness(0, 0, 0, 14) };
            // Three columns, auto, star and auto: the bottom bracket stays in the default column
            // 0, the top bracket goes in column 2, and Suggest sits centred in the star column.
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            header.Children.Add(_bottomBracket);

            Grid.SetColumn(_topBracket, 2);
            header.Children.Add(_topBracket);

            _suggest = PrimaryButton("✦  Suggest for me");
            _suggest.ToolTip = "Sets the brackets and colors from the numbers in this column right now";
            _suggest.HorizontalAlignment = HorizontalAlignment.Center;
            _suggest.VerticalAlignment = VerticalAlignment.Center;
            // Suggest is offered only when there are three or more samples, matching the guard in
            // Suggest itself.
            _suggest.Visibility = _samples.Count >= 3 ? Visibility.Visible : Visibility.Hidden;
            _suggest.Click += (s, e) => Suggest();
            Grid.SetColumn(_suggest, 1);
            header.Children.Add(_suggest);

            body.Children.Add(header);

            body.Children.Add(_bar);

            _hint.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            body.Children.Add(_hint);
            body.Children.Add(_stopPanel);

            editor.Child = body;
            left.Children.Add(editor);

            left.Children.Add(Label("START FROM", new Thickness(0, 18, 0, 8)));
            left.Children.Add(_presetStrip);
            BuildPresets();

            root.Children.Add(left);

            // All bar and detail-panel handlers are wired here, once, so that the many Redraw and
            // RebuildStopPanel passes never stack duplicates.
            _bar.MouseLeftButtonDown += Bar_MouseDown;
            _bar.MouseMove += Bar_MouseMove;
            _bar.MouseLeftButtonUp += Bar_MouseUp;
            // Losing focus commits the typed value as well as Return, so clicking elsewhere still
            // applies it.
            _valueBox.LostFocus += (s, e) => CommitValue();
            _valueBox.KeyDown += (s, e) => { if (e.Key == Key.Return) { CommitValue(); e.Handled = true; } };
            _hardEdge.Click += (s, e) => ToggleHardEdge();

            _hardEdge.SetResourceReference(Control.ForegroundProperty, "TextBrush");

            return root;
        }

        /// <summary>
        /// The shared rounded panel. Its brushes are resource references, so they follow theme
        /// changes without a rebuild.
        /// </summary>
        private static Border Card()
        {
            var b = new Border { CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 14, 18, 14), BorderThickness = new Thickness(1) };
            b.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            b.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return b;
        }

        private static TextBlock Label(string text, Thickness? margin = null)
        {
            var t = new TextBlock { Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold, Margin = margin ?? new Thickness(0, 0, 0, 10) };
            t.SetResourceReference(ForegroundProperty, "TextMutedBrush");
            return t;
        }

        private Button PrimaryButton(string text)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(22, 6, 22, 6),
                FontWeight = FontWeights.SemiBold,
                Style = TryStyle("Mc.PrimaryButton")
            };
        }

        private Button QuietButton(string text)
        {
            return new Button
            {
                Content = text,
                Padding = new Thickness(16, 6, 16, 6),
                Style = TryStyle("Mc.Button")
            };
        }


        /// <summary>
        /// FindResource throws when the key is missing. A null Style leaves the button with its
        /// default look instead of failing the whole build.
        /// </summary>
        private Style TryStyle(string key)
        {
            try { return (Style)FindResource(key); } catch (ResourceReferenceKeyNotFoundException) { return null; }
        }

        /// <summary>
        /// A text-only button: the template below is reduced to a bare ContentPresenter, so only
        /// the accent-colored text shows.
        /// </summary>
        private Button Link(string text, Action act)
        {
            var b = new Button
            {
                Cursor = Cursors.Hand,
                Margin = new Thickness(0, 0, 18, 0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            var t = new TextBlock { Text = text, FontSize = 12.5 };
            t.SetResourceReference(ForegroundProperty, "AccentBrush");
            b.Content = t;
            b.Template = PlainTemplate();
            b.Click += (s, e) => act();
            return b;
        }

        private static ControlTemplate PlainTemplate()
        {
            return new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) };
        }

        // -- Conversions ----------------------------------------------------

        private static MediaColor M(winfColor c) => MediaColor.FromArgb(255, c.R, c.G, c.B);
        /// <summary>
        /// D, like M above it, forces alpha to 255, so any transparency in a color is dropped in
        /// both directions between WPF and System.Drawing.
        /// </summary>
        private static winfColor D(MediaColor c) => winfColor.FromArgb(255, c.R, c.G, c.B);

        /// <summary>The values at the left and right ends of the bar, and whether the bar is laid
        /// out logarithmically between them.</summary>
        private double _low;
        /// <summary>
        /// While _high is not above _low there is no usable range, and Redraw recomputes one
        /// whatever it was asked.
        /// </summary>
        private double _high;
        private bool _log;

        /// <summary>
        /// Maps a value to a fraction of the bar without clamping, and returns 0.5 for a degenerate
        /// range. Linear 0..200 puts 50 at 0.25. Log 1..1000 puts 10 at 1/3. On the log path values
        /// under _low are lifted to _low, so Log10 never sees them.
        /// </summary>
        private double T(double value)
        {
            if (_high <= _low) return 0.5;
            if (_log) return (Math.Log10(Math.Max(value, _low)) - Math.Log10(_low))
                           / (Math.Log10(_high) - Math.Log10(_low));
            return (value - _low) / (_high - _low);
        }

        /// <summary>
        /// Clamping pins values outside the range to the bar ends, and a width floor of 1 avoids a
        /// zero scale before layout.
        /// </summary>
        private double X(double value) => Math.Max(0, Math.Min(1, T(value))) * Math.Max(1, _bar.ActualWidth);

        /// <summary>
        /// The inverse of X. On a 400-pixel linear bar from 0 to 200, x = 100 gives 50. The log
        /// path gives the matching geometric value.
        /// </summary>
        private double ValueAt(double x)
        {
            double t = Math.Max(0, Math.Min(1, x / Math.Max(1, _bar.ActualWidth)));
            if (!_log) return _low + t * (_high - _low);
            return Math.Pow(10, Math.Log10(_low) + t * (Math.Log10(_high) - Math.Log10(_low)));
        }

        /// <summary>
        /// Tapped and dragged values land on round numbers instead of raw pixel values. Linear
        /// rounding uses NiceStep of the span, and log rounding passes 2 to RoundFigures.
        /// </summary>
        private double Tidy(double value)
        {
            if (!_log) return GradientModel.Round(value, GradientModel.NiceStep(_high - _low));
            return GradientModel.RoundFigures(value, 2);
        }

        /// <summary>Recompute the range from the stops and the data only when asked (or when there
        /// is no usable range yet) — otherwise every drag would rescale the whole bar.</summary>
        private void Redraw(bool resetRange)
        {
            // The range is also rebuilt when it is unusable, as on the first draw when both ends
            // are still 0.
            if (resetRange || _high <= _low)
            {
                // When the values call for it the bar is laid out logarithmically, with some room
                // on either side; otherwise it covers the stops' range widened to the samples.
                var all = _stops.Select(s => s.Value).Concat(_samples.Select(s => s.Value)).ToList();
                // The log layout pads by a factor of 1.4 each way, so values 10..500 give a bar
                // from about 7.14 to 700.
                _log = GradientModel.WantsLogScale(all);
                if (_log) { _low = all.Min() / 1.4; _high = all.Max() * 1.4; }
                else
                {
                    // Range starts from the stops and the sign setting, and the samples can only
                    // widen it. Stops spanning 0..100 with samples spanning -20..80 give -20..100.
                    GradientModel.Range(_stops, _signed, out _low, out _high);
                    if (_samples.Count > 0)
                    {
                        _low = Math.Min(_low, _samples.Min(s => s.Value));
                        _high = Math.Max(_high, _samples.Max(s => s.Value));
                    }
                }
            }

            // Children are cleared before the width check, so a bar too narrow to draw shows
            // nothing stale.
            double width = _bar.ActualWidth;
            _bar.Children.Clear();
            if (width < 10) return;

            var gradient = Gradient;
            bool empty = _stops.Count == 0;

            // The ramp, sampled across the width of the bar.
            var brush = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            if (empty)
            {
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(MediaColor.FromRgb(0x22, 0x28, 0x30), 0));
                brush.GradientStops.Add(new System.Windows.Media.GradientStop(MediaColor.FromRgb(0x22, 0x28, 0x30), 1));
            }
            else
            {
                // The ramp is sampled at 121 points through ValueAt. Brush offsets are linear in
                // pixels, so this makes the painted ramp follow a log layout too.
                const int steps = 120;
                for (int i = 0; i <= steps; i++)
                {
                    double value = ValueAt(width * i / steps);
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(M(gradient.GetColor(value)), i / (double)steps));
                }

                // Every break gets two stops at (nearly) the same offset — below the stop, then
                // above — so the edge is actually hard. With one stop the brush blends across the
                // offset and a "hard" edge looks soft.
                foreach (var b in _stops.Where(s => s.HardEdge))
                {
                    // T is unclamped here, and Max and Min keep both extra offsets inside 0..1. A
                    // break at the middle gets stops at 0.4995 and 0.5005.
                    double off = T(b.Value);
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(M(b.Below), Math.Max(0, off - 0.0005)));
                    brush.GradientStops.Add(new System.Windows.Media.GradientStop(M(b.Above), Math.Min(1, off + 0.0005)));
                }
            }
            var rect = new Rectangle
            {
                Width = width, Height = BarHeight, RadiusX = 10, RadiusY = 10,
                Fill = brush, Cursor = Cursors.Cross, ToolTip = "Click to add a stop here"
            };
            Canvas.SetTop(rect, BarTop);
            _bar.Children.Add(rect);

            foreach (var s in _samples)
            {
                // Dots ignore hit tests, so a tap on a dot still lands on the bar below it.
                var dot = new Ellipse
                {
                    Width = 6, Height = 6,
                    Fill = new SolidColorBrush(MediaColor.FromArgb(204, 255, 255, 255)),
                    IsHitTestVisible = false
                };
                // The offset of 3 centres the 6-pixel dot on the sample's position.
                Canvas.SetLeft(dot, X(s.Value) - 3);
                Canvas.SetTop(dot, 12);
                _bar.Children.Add(dot);
            }

            // The end labels show the tidied range ends, and the left one notes when the layout is
            // logarithmic.
            AddScaleLabel(GradientModel.Show(Tidy(_low)) + (_log ? "   log scale" : ""), 0, right: false);
            AddScaleLabel(GradientModel.Show(Tidy(_high)), width, right: true);

            // The two holds. Left of the bottom stop and right of the top stop the color no
            // longer changes, so that stretch is shaded slightly: it reads as "this part is
            // frozen" without competing with the ramp itself.
            if (!empty)
            {
                // With a single stop, bottom and top share one x. The holds then shade the whole
                // bar on both sides of it, and both bracket marks meet there.
                double bottom = X(_stops.Min(s => s.Value));
                double top = X(_stops.Max(s => s.Value));
                AddHold(0, bottom);
                AddHold(top, width);
                AddBracketMark(bottom, bottom: true);
                AddBracketMark(top, bottom: false);
            }

            // Handles are added in value order. Later canvas children draw on top, so where
            // handles overlap the higher value is in front.
            foreach (var s in _stops.OrderBy(s => s.Value)) AddHandle(s);

            _hint.Text = empty
                ? (_samples.Count >= 3 ? "Press Suggest for me, tap the bar, or start from a preset below."
                                       : "Tap the bar to place a color, or start from a preset below.")
                : (_samples.Count > 0 ? "Dots are today's stocks.  " : "") +
                  "Outside the brackets the color holds.  Drag a stop to move it; tap the bar to add one.";

            // RebuildStopPanel also clears _selected when the selected stop is no longer in
            // _stops, for example after a merge.
            RebuildBrackets();
            RebuildStopPanel();
            RebuildPreview(gradient, empty);
        }

        /// <summary>A dark shade over the part of the strip where the color no longer changes.</summary>
        private void AddHold(double x0, double x1)
        {
            // Stretches under one pixel wide are skipped, as when the extreme stop sits at the bar
            // end.
            if (x1 - x0 < 1) return;
            var shade = new Rectangle
            {
                Width = x1 - x0, Height = BarHeight,
                Fill = new SolidColorBrush(MediaColor.FromArgb(85, 0, 0, 0)),
                IsHitTestVisible = false
            };
            Canvas.SetLeft(shade, x0);
            Canvas.SetTop(shade, BarTop);
            _bar.Children.Add(shade);
        }

        /// <summary>The bracket glyph, drawn on the strip itself so it reads as one object.
        /// A thick white stroke with rounded joins and end caps.</summary>
        private void AddBracketMark(double x, bool bottom)
        {
            // The glyph reaches 5 pixels past the band at both ends. Its arms point right for the
            // bottom bracket and left for the top. The invariant culture keeps the decimal point
            // that Geometry.Parse expects.
            const double y0 = BarTop - 5, y1 = BarTop + BarHeight + 5;
            double edge = bottom ? 7 : -7;
            var outline = new Path
            {
                Data = Geometry.Parse(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "M{0},{1} L{2},{1} L{2},{3} L{0},{3}", x + edge, y0, x, y1)),
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 3,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                IsHitTestVisible = false
            };
            _bar.Children.Add(outline);
        }

        private void RebuildBrackets()
        {
            // With one stop, bottom and top are the same object, so the top tile shows a dash.
            // With no stops both tiles do.
            var ordered = _stops.OrderBy(s => s.Value);
            var bottom = ordered.FirstOrDefault();
            var top = ordered.LastOrDefault();
            FillBracket(_bottomBracket, bottom, bottom: true);
            FillBracket(_topBracket, ReferenceEquals(bottom, top) ? null : top, bottom: false);
        }

        /// <summary>One tile per bracket: the bracket glyph beside its label, its editable value
        /// and the color that holds beyond it.</summary>
        private void FillBracket(Border tile, GradientStop stop, bool bottom)
        {
            // The two Border tiles are reused, and their whole content is rebuilt on every Redraw.
            // A tile is highlighted only when its stop is the selected one.
            bool selected = stop != null && ReferenceEquals(stop, _selected);

            tile.CornerRadius = new CornerRadius(12);
            tile.Padding = new Thickness(12, 8, 14, 8);
            tile.BorderThickness = new Thickness(selected ? 2 : 1);
            tile.Cursor = Cursors.Hand;
            tile.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            tile.SetResourceReference(Border.BorderBrushProperty, selected ? "AccentBrush" : "LineBrush");

            var row = new StackPanel { Orientation = Orientation.Horizontal };

            var glyph = new TextBlock
            {
                Text = bottom ? "[" : "]",
                FontSize = 30, FontWeight = FontWeights.Light,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, -6, 10, 0)
            };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            stack.Children.Add(Label(bottom ? "BOTTOM BRACKET" : "TOP BRACKET", new Thickness(0, 0, 0, 3)));

            var line = new StackPanel { Orientation = Orientation.Horizontal };

            var who = new TextBlock()
            {
                Text = bottom ? "Below" : "Above",
                FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0)
            };
            who.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            line.Children.Add(who);

            if (stop == null)
            {
                var empty = new TextBlock { Text = "—", FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
                empty.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
                line.Children.Add(empty);
            }
            else
            {

                var box = new TextBox { Text = GradientModel.Show(stop.Value), Width = 64, FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
                var target = stop;  // capture: the lambda must not chase _selected

                Action commit = () =>
                {
                    // Unparsable text puts the stop's current value back in the box and changes
                    // nothing.
                    if (!NumberEntry.TryParse(box.Text, out var v)) { box.Text = GradientModel.Show(target.Value); return; }
                    // Nothing happens when the value is unchanged or when the stop has left _stops
                    // since this tile was built.
                    if (v == target.Value || !_stops.Contains(target)) return;
                    target.Value = v; _selected = target; MergeSameValues(); Redraw(resetRange: true);    // a bracket moved — its whole tile needs a pass
                };

                // Each pass builds a fresh box, so these handlers never pile up on one instance.
                box.LostFocus += (s, e) => { commit(); };
                box.KeyDown += (s, e) => { if (e.Key == Key.Return) { commit(); e.Handled = true; } };
                line.Children.Add(box);

                var more = new TextBlock
                {
                    Text = "is all", FontSize = 13,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 6, 0)
                };
                more.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                line.Children.Add(more);

                // The swatch shows the color that holds beyond this bracket: Below for the bottom
                // tile, Above for the top.
                line.Children.Add(new Border
                {
                    Width = 26, Height = 18, CornerRadius = new CornerRadius(5),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = new SolidColorBrush(M(bottom ? stop.Below : stop.Above)),
                    BorderThickness = new Thickness(1),
                    BorderBrush = new SolidColorBrush(MediaColor.FromArgb(85, 255, 255, 255))
                });
            }
            stack.Children.Add(line);

            if (bottom)
            {
                row.Children.Add(glyph);
                row.Children.Add(stack);
            }
            else
            {
                row.Children.Add(stack);
                glyph.Margin = new Thickness(10, -6, 0, 0);
                row.Children.Add(glyph);
            }


            tile.Child = row;

            // Removing before adding keeps exactly one handler, even though FillBracket runs on
            // the same Border after every Redraw.
            tile.MouseLeftButtonDown -= BracketTile_MouseDown;
            tile.MouseLeftButtonDown += BracketTile_MouseDown;
            tile.Tag = stop;    // set even when null, so a tile that lost its bracket forgets it
        }

        private void BracketTile_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Leave the value box to its own click.
            if (e.OriginalSource is TextBox || (e.OriginalSource is DependencyObject source && FindParent<TextBox>(source) != null)) return;

            if (sender is Border tile && tile.Tag is GradientStop stop) Select(stop);
        }

        /// <summary>
        /// Returns the element itself or its nearest ancestor of type T. Visuals climb the visual
        /// tree, and other elements, such as text content, climb the logical tree.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            for (var p = child; p != null; p = p is System.Windows.Media.Visual || p is System.Windows.Media.Media3D.Visual3D
                      ? System.Windows.Media.VisualTreeHelper.GetParent(p)
                      : LogicalTreeHelper.GetParent(p))
                if (p is T hit) return hit;
            return null;
        }

        /// <summary>
        /// The label is measured before placement, so a right-aligned label ends exactly at x.
        /// </summary>
        private void AddScaleLabel(string text, double x, bool right)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontSize = 10.5,
                IsHitTestVisible = false
            };
            tb.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(tb, right ? x - tb.DesiredSize.Width : x);
            Canvas.SetTop(tb, 0);
            _bar.Children.Add(tb);
        }

        /// <summary>
        /// Each handle sits centred under its value, just below the band. The selected one gets a
        /// brighter, thicker outline and a bold label.
        /// </summary>
        private void AddHandle(GradientStop stop)
        {
            bool selected = ReferenceEquals(stop, _selected);
            double x = X(stop.Value);

            var grid = new Grid { Width = HandleSize, Height = HandleSize, Cursor = Cursors.SizeWE, ToolTip = GradientModel.Show(stop.Value) };
            grid.Children.Add(new Ellipse
            {
                Fill = new SolidColorBrush(M(stop.Color)),
                Stroke = selected ? System.Windows.Media.Brushes.White : new SolidColorBrush(MediaColor.FromArgb(204, 255, 255, 255)),
                StrokeThickness = selected ? 3 : 2
            });
            // For a hard edge, half of the 20-pixel circle is covered in Below, while the ellipse
            // beneath keeps showing Color.
            if (stop.HardEdge)
                grid.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M10,1.5 A8.5,8.5 0 0 0 10,18.5 Z"),    // the half that holds 'below'
                    Fill = new SolidColorBrush(M(stop.Below)),
                    IsHitTestVisible = false
                });

            Canvas.SetLeft(grid, x - HandleSize / 2);
            Canvas.SetTop(grid, BarTop + BarHeight + 6);
            _bar.Children.Add(grid);

            // A white tick up to the bar, so the handle visibly OWNS the value under it.
            var tick = new Rectangle { Width = 2, Height = 6, Fill = System.Windows.Media.Brushes.White, IsHitTestVisible = false };
            Canvas.SetLeft(tick, x - 1);
            Canvas.SetTop(tick, BarTop + BarHeight);
            _bar.Children.Add(tick);

            var label = new TextBlock
            {
                Text = GradientModel.Show(stop.Value),
                FontSize = 11,
                FontWeight = selected ? FontWeights.Bold : FontWeights.Normal,
                IsHitTestVisible = false
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, selected ? "TextBrush" : "TextMutedBrush");
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, x - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, BarTop + BarHeight + 28);
            _bar.Children.Add(label);

            // The mouse is captured on the bar, not the handle, because Select's redraw discards
            // this grid. Marking the event handled stops it bubbling to Bar_MouseDown, which would
            // otherwise add a stop.
            grid.MouseLeftButtonDown += (s, e) => { Select(stop); _dragging = true; _bar.CaptureMouse(); e.Handled = true; };
        }

        /// <summary>
        /// True only between a handle's mouse-down and the next mouse-up on the bar.
        /// </summary>
        private bool _dragging;

        private void Bar_MouseMove(object sender, MouseEventArgs e)
        {
            // A move counts only while a handle drag is active and the bar still holds capture.
            // Capture lost elsewhere ends the updates.
            if (!_dragging || _selected == null || !_bar.IsMouseCaptured) return;
            // The range stays fixed during a drag, so the bar does not rescale under the pointer.
            // A stop can be dragged past its neighbours.
            _selected.Value = Tidy(ValueAt(e.GetPosition(_bar).X));
            Redraw(resetRange: false);
            e.Handled = true;
        }

        private void Bar_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Merging and resetting the range wait until release, so stops that coincide mid-drag
            // survive until the drag ends.
            if (!_dragging) return;
            _dragging = false;
            _bar.ReleaseMouseCapture();
            MergeSameValues();
            Redraw(resetRange: true);
            e.Handled = true;
        }

        /// <summary>
        /// For each value held by more than one stop, the selected stop wins if it is in the group,
        /// otherwise the first one does. A, B and C at 10 with B selected leaves B; with none
        /// selected it leaves A. Equality is exact on doubles.
        /// </summary>
        private void MergeSameValues()
        {
            foreach (var group in _stops.GroupBy(s => s.Value).Where(g => g.Count() > 1).ToList())
                foreach (var extra in group.Where(s => !ReferenceEquals(s, _selected)).Skip(group.Any(s => ReferenceEquals(s, _selected)) ? 0 : 1).ToList())
                    _stops.Remove(extra);
        }

        private void Bar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            var p = e.GetPosition(_bar);
            // Only taps within 4 pixels of the band add or select a stop, so taps among the labels
            // and handles are ignored.
            if (p.Y < BarTop - 4 || p.Y > BarTop + BarHeight + 4) return;

            double value = Tidy(ValueAt(p.X));
            // The value is tidied before this comparison, so a tap that rounds onto an existing
            // stop selects it instead of adding a duplicate.
            var existing = _stops.FirstOrDefault(s => s.Value == value);
            if (existing != null) { Select(existing); return; }

            // The very first stop takes one of three fixed colors, chosen by the sign setting and
            // the value's sign. Later stops start with the color the ramp already shows at that
            // value.
            var color = _stops.Count == 0
                ? (_signed ? (value < 0
                    ? winfColor.FromArgb(255, 0xb0, 0x34, 0x34)
                    : winfColor.FromArgb(255, 0x2e, 0x9e, 0x5b))
                      : winfColor.FromArgb(255, 0x1f, 0x4e, 0x8f))
                : Gradient.GetColor(value);
            var stop = new GradientStop(value, color);
            _stops.Add(stop);
            Select(stop);
            e.Handled = true;
        }

        /// <summary>
        /// Focus is taken so the Delete handler receives keys, and the range is kept so selecting
        /// does not rescale the bar.
        /// </summary>
        private void Select(GradientStop stop)
        {
            _selected = stop;
            Focus();
            Redraw(resetRange: false);
        }

        /// <summary>
        /// Clearing _selected here is what drops a selection whose stop was removed. _boxStop is
        /// set first, so a later commit from the box goes to the stop it was showing.
        /// </summary>
        private void RebuildStopPanel()
        {
            _stopPanel.Children.Clear();
            if (_selected == null || !_stops.Contains(_selected)) { _selected = null; return; }

            _boxStop = _selected;
            _valueBox.Text = GradientModel.Show(_selected.Value);
            _stopPanel.Children.Add(_valueBox);

            foreach (var c in Swatches)
            {
                // The swatch equal to the stop's color gets a thick white border.
                bool isSel = D(c).ToArgb() == _selected.Color.ToArgb();
                var swatch = new Border
                {
                    Width = 22, Height = 22, CornerRadius = new CornerRadius(11),
                    Margin = new Thickness(0, 0, 5, 0), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(c),
                    BorderThickness = new Thickness(isSel ? 2.5 : 1),
                    BorderBrush = isSel ? System.Windows.Media.Brushes.White : new SolidColorBrush(MediaColor.FromArgb(85, 255, 255, 255))
                };
                var chosen = c;
                // The handler reads _selected when it is clicked, and this panel is rebuilt
                // whenever the selection changes.
                swatch.MouseLeftButtonDown += (s, e) => { _selected.Color = D(chosen); Redraw(false); e.Handled = true; };
                _stopPanel.Children.Add(swatch);
            }

            // The WinForms color dialog, for any color not among the swatches.
            var more = QuietButton("More…");
            more.Padding = new Thickness(10, 2, 10, 2);
            more.Click += (s, e) =>
            {
                // The dialog opens on the current color, and its result replaces the stop color
                // only on OK.
                using (var dlg = new System.Windows.Forms.ColorDialog { Color = _selected.Color, FullOpen = true })
                {
                    if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) { _selected.Color = dlg.Color; Redraw(false); }
                }
            };
            _stopPanel.Children.Add(more);

            // Only the display is synced here. ToggleHardEdge changes the stop and does not read
            // the checkbox.
            _hardEdge.IsChecked = _selected.HardEdge;

            _stopPanel.Children.Add(_hardEdge);

            var remove = QuietButton("Remove");
            remove.Padding = new Thickness(10, 2, 10, 2);
            remove.Click += (s, e) => RemoveSelected();
            _stopPanel.Children.Add(remove);
        }

        /// <summary>
        /// Commits to _boxStop rather than _selected. Bad text restores that stop's value, and an
        /// unchanged value does nothing.
        /// </summary>
        private void CommitValue()
        {
            if (_selected == null) return;
            if (!NumberEntry.TryParse(_valueBox.Text, out double v)) { _valueBox.Text = GradientModel.Show(_boxStop.Value); return; }
            if (v == _boxStop.Value) return;
            _boxStop.Value = v;
            MergeSameValues();
            Redraw(resetRange: true);
        }

        /// <summary>
        /// Only Below is changed. Clearing a hard edge copies Above into it, and setting one
        /// borrows from below.
        /// </summary>
        private void ToggleHardEdge()
        {
            if (_selected == null) return;
            if (_selected.HardEdge) _selected.Below = _selected.Above;      // back to a blend
            else
            {
                // A hard edge: the part directly below switches to the color one step lower.
                var lower = _stops.Where(s => s.Value < _selected.Value).OrderByDescending(s => s.Value).FirstOrDefault();
                _selected.Below = lower?.Above ?? winfColor.FromArgb(255, 0x1a, 0x1f, 0x26);
            }
            Redraw(resetRange: false);
        }

        /// <summary>
        /// The range is reset because removing an extreme stop can shrink it.
        /// </summary>
        private void RemoveSelected()
        {
            if (_selected == null) return;
            _stops.Remove(_selected);
            _selected = null;
            Redraw(resetRange: true);
        }

        /// <summary>
        /// Any replacement of the whole list goes through here, so the selection and the range
        /// always start fresh.
        /// </summary>
        private void Replace(List<GradientStop> stops)
        {
            _stops.Clear();
            _stops.AddRange(stops);
            _selected = null;
            Redraw(resetRange: true);
        }

        /// <summary>
        /// A preset's swatch spreads its colors evenly: three colors sit at offsets 0, 0.5 and 1,
        /// and a single color at 0 gives a flat fill.
        /// </summary>
        private void BuildPresets()
        {
            _presetStrip.Children.Clear();
            foreach (var preset in _presets)
            {
                var row = new StackPanel { Margin = new Thickness(0, 0, 14, 12), Cursor = Cursors.Hand, ToolTip = preset.Name };
                var swatch = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
                var palette = preset.Exact != null
                    ? GradientModel.StopsOf(preset.Exact).Select(s => s.Color).ToList()
                    : preset.Colors.ToList();
                for (int i = 0; i < palette.Count; i++)
                    swatch.GradientStops.Add(new System.Windows.Media.GradientStop(M(palette[i]), palette.Count == 1 ? 0 : i / (double)(palette.Count - 1)));
                row.Children.Add(new Border
                {
                    Width = 132, Height = 26, CornerRadius = new CornerRadius(8), Background = swatch,
                    BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(MediaColor.FromArgb(51, 255, 255, 255))
                });
                var caption = new TextBlock { Text = preset.Name, FontSize = 11, Margin = new Thickness(2, 4, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 132 };
                caption.SetResourceReference(ForegroundProperty, "TextMutedBrush");
                row.Children.Add(caption);

                var chosen = preset;
                row.MouseLeftButtonDown += (s, e) =>
                {
                    // An exact preset replaces the stops wholesale. Any other recolors the current
                    // stops through ApplyPalette.
                    if (chosen.Exact != null) Replace(GradientModel.StopsOf(chosen.Exact));
                    else Replace(GradientModel.ApplyPalette(_stops, chosen.Colors, _signed));
                    e.Handled = true;
                };
                _presetStrip.Children.Add(row);
            }
        }

        private void Suggest()
        {
            // Fewer than three samples, or an empty result from GradientModel.Suggest, leaves the
            // stops untouched.
            if (_samples.Count < 3) return;

            var fresh = GradientModel.Suggest(_samples.Select(s => s.Value).ToList(), _signed);
            if (fresh.Length == 0) return;

            // The suggestion replaces the bracket VALUES but keeps the colors the user already
            // had. Only when there is nothing to keep do we start from the default presets' colors.
            var palette = _stops.Count > 1
                ? _stops.OrderBy(s => s.Value).Select(s => s.Color).ToList()
                : (IList<winfColor>)(_signed ? GradientPresets.Named[0].Colors : GradientPresets.Named[1].Colors);

            Replace(GradientModel.ApplyPalette(
                fresh.Select(v => new GradientStop(v, winfColor.White)).ToList(), palette, _signed));
        }

        /// <summary>How the column would shade right now — the top nine of today's stocks, or,
        /// without samples, seven evenly spaced values from the top of the range to the bottom,
        /// each painted the way the grid will paint it.</summary>
        private void RebuildPreview(winfGradient gradient, bool empty)
        {
            // Samples give the top nine by value. Without samples, seven rows run down from _high
            // to _low in sixths, so 0..60 gives 60, 50, … 0.
            _preview.Children.Clear();
            var rows = _samples.Count > 0
              ? _samples.OrderByDescending(s => s.Value).Take(9).ToList()
              : Enumerable.Range(0, 7).Select(i => new GradientSample { Symbol = "", Value = _high - (_high - _low) * i / 6 }).ToList();

            foreach (var s in rows)
            {
                // An empty gradient uses a fixed fill with white text. Otherwise the text color
                // comes from AltColor for that fill.
                var fill = empty ? winfColor.FromArgb(0xff, 0x22, 0x28, 0x30) : gradient.GetColor(s.Value);
                var ink = empty ? winfColor.White : CyleNia.ZenbeLio.GradientInfo.AltColor(fill);

                var swatch = new Border
                {
                    CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 4), Padding = new Thickness(10, 5, 10, 5),
                    Background = new SolidColorBrush(M(fill))
                };

                var line = new DockPanel();

                var value = new TextBlock {
                    Text = GradientModel.Show(Math.Round(s.Value, 2)), 
                    Foreground = new SolidColorBrush(M(ink)),
                    FontWeight = FontWeights.SemiBold, 
                    FontSize = 12
                };

                DockPanel.SetDock(value, Dock.Right);
                line.Children.Add(value);

                line.Children.Add(new TextBlock {
                    Text = s.Symbol ?? "", 
                    Foreground = new SolidColorBrush(M(ink)),
                    FontWeight = FontWeights.Bold, 
                    FontSize = 12
                });

                swatch.Child = line;
                _preview.Children.Add(swatch);
            }
        }

        /// <summary>
        /// The twenty colors offered in the detail panel. A swatch is marked when its opaque ARGB
        /// equals the stop's color.
        /// </summary>
        private static readonly MediaColor[] Swatches = new[]
        {
            MediaColor.FromRgb(0x7f, 0x00, 0x00), MediaColor.FromRgb(0xc6, 0x28, 0x28),
            MediaColor.FromRgb(0xf0, 0x80, 0x80), MediaColor.FromRgb(0xef, 0x6c, 0x00),
            MediaColor.FromRgb(0xff, 0xc2, 0x3d), MediaColor.FromRgb(0xf9, 0xe0, 0x6b),
            MediaColor.FromRgb(0x9c, 0xcc, 0x65), MediaColor.FromRgb(0x2e, 0x9e, 0x5b),
            MediaColor.FromRgb(0x0b, 0x6e, 0x2e), MediaColor.FromRgb(0x00, 0x96, 0x88),
            MediaColor.FromRgb(0x67, 0xa8, 0xf0), MediaColor.FromRgb(0x1f, 0x4e, 0x8f),
            MediaColor.FromRgb(0x0d, 0x1b, 0x2a), MediaColor.FromRgb(0x6a, 0x1b, 0x9a),
            MediaColor.FromRgb(0xb3, 0x88, 0xff), MediaColor.FromRgb(0xff, 0xff, 0xff),
            MediaColor.FromRgb(0x99, 0x99, 0x99), MediaColor.FromRgb(0x3a, 0x3a, 0x3a),
            MediaColor.FromRgb(0x1a, 0x1f, 0x26), MediaColor.FromRgb(0x00, 0x00, 0x00)
        };


    }
}
