/*
 * Builds and keeps in step the chart-type popup (kind radio pills, a glyph catalog list,
 * outline/hollow/3D/watermark toggles, line-weight slider and colour swatches), rebuilds alert
 * price markers when the limit-alert manager reports activity, assembles the right-click menu for
 * the main chart or the PIP pane, maps Alt+letter to drawing tools, and tears everything down in
 * Dispose. Every style edit clones _candleStyle, changes the clone and assigns it back through the
 * CandleStyle property. SyncCandlePopup then pushes the resulting style into the controls, with
 * the _syncingKind and _syncingWeight flags stopping those display writes from feeding back as
 * edits. Alert callbacks are re-posted to the UI thread, and RefreshMarkers compares a string
 * signature so repeated calls only redraw when the marker set changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The chart-type popup, the context menu, alert markers, drawing-tool
    /// hotkeys and disposal.
    /// </summary>
    public partial class ChartV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Builds every popup control once and wires its handlers; each handler edits a clone of
        /// the current style and assigns it back, so the CandleStyle setter sees a new object
        /// rather than an in-place mutation it would never hear about.
        /// </summary>
        private void WireCandlePopup()
        {
            Style rowStyle = (Style)FindResource("Mc.PillSmall");
            foreach (ChartKind kind in ChartKinds.All)
            {
                // Each lambda compares against its own copy of the kind it was built for.
                ChartKind captured = kind;
                RadioButton button = new RadioButton
                {
                    Style = rowStyle,
                    Content = ChartKinds.Label(kind),
                    GroupName = "ChartV2Kind",
                    Focusable = false,
                    ToolTip = ChartKinds.Tip(kind),
                    Margin = new Thickness(0, 0, 4, 0),
                    IsChecked = kind == _candleStyle.Kind,
                };
                FollowFont(button, 11);
                // Checked also fires when SyncCandlePopup sets IsChecked, so the guard below is
                // what keeps a refresh from looping back into a style change.
                button.Checked += (s, e) =>
                {
                    // Display-only sync; never write back.
                    if (_syncingKind || _candleStyle.Kind == captured) return;
                    CandleStyle style = _candleStyle.Clone();
                    style.Kind = captured;
                    CandleStyle = style;
                };
                // The map lets SyncCandlePopup find each pill by kind and tick only the one that
                // matches the style.
                _kindButtons[kind] = button;
                KindBar.Children.Add(button);
            }

            // The catalog list beside the button: one row per kind, with its glyph.
            foreach (ChartKind kind in ChartKinds.All)
            {
                ChartKind captured = kind;
                // The glyph's stroke takes TextBrush by resource reference, so it recolours when
                // the theme changes; Uniform stretch scales the path's small coordinate box into
                // the 20x16 slot.
                var glyph = new Path
                {
                    Data = Geometry.Parse(KindGeometry(kind)),
                    Width = 20,
                    Height = 16,
                    Stretch = Stretch.Uniform,
                    StrokeThickness = 1.5,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                glyph.SetResourceReference(Shape.StrokeProperty, "TextBrush");

                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        glyph,
                        new TextBlock { Text = ChartKinds.Label(kind), VerticalAlignment = VerticalAlignment.Center },
                    },
                };
                Button item = new Button
                {
                    Style = (Style)FindResource("Cv.ListRow"),
                    Content = content,
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(2, 0, 2, 1),
                    ToolTip = ChartKinds.Tip(kind),
                    Tag = kind,
                };
                item.SetResourceReference(Control.FontSizeProperty, "Cv.Font13");
                // The automation id is built from the kind's label, so each row can be found by
                // name.
                AutomationProperties.SetAutomationId(item, "Kind" + ChartKinds.Label(kind));
                item.Click += (s, e) =>
                {
                    // The popup closes even when the same kind is picked again; the kind check
                    // after it only skips a style change that would alter nothing.
                    CandlePopup.IsOpen = false;
                    if (_candleStyle.Kind == captured) return;
                    CandleStyle style = _candleStyle.Clone();
                    style.Kind = captured;
                    CandleStyle = style;
                };
                KindList.Children.Add(item);
            }
            KindMoreButton.Click += (s, e) =>
            {
                CandlePopup.IsOpen = false;
                // The popup is closed before the larger style card opens in MorePopup.
                OpenChartStyle();
            };
            // Puts the current kind's glyph and tooltip on the chart-type button before the user
            // touches anything.
            ShowKindOnButton();

            OutlineBox.Click += (s, e) =>
            {
                CandleStyle style = _candleStyle.Clone();
                // IsChecked is a nullable bool; comparing with true maps the indeterminate state
                // to false.
                style.BodyOutline = OutlineBox.IsChecked == true;
                CandleStyle = style;
            };
            HollowBox.Click += (s, e) =>
            {
                CandleStyle style = _candleStyle.Clone();
                style.HollowUp = HollowBox.IsChecked == true;
                CandleStyle = style;
            };
            LineWeightSlider.ValueChanged += (s, e) =>
            {
                // Set while SyncCandlePopup moves the slider, so that programmatic move is not
                // taken as a user edit.
                if (_syncingWeight) return; // display-only sync
                // The slider is rounded to whole pixels; for example 2.6 becomes 3.
                int pixels = (int)Math.Round(LineWeightSlider.Value);
                // Back to the usual weight is "not overridden", not an explicit
                // number that would stop tracking it.
                int weight = pixels == CandleStyle.UsualWeight(_candleStyle.Kind) ? 0 : pixels;
                // The label shows the pixel value even when the stored weight is 0.
                LineWeightText.Text = pixels.ToString();
                // Stops a reassignment when rounding lands on the weight already stored.
                if (weight == _candleStyle.LineWeight) return;
                CandleStyle style = _candleStyle.Clone();
                style.LineWeight = weight;
                CandleStyle = style;
            };
            // Two check boxes drive the same Chart3D flag; Show3DOn then sets both to the current
            // value.
            Chart3DBox.Click += (s, e) => Chart3D = Chart3DBox.IsChecked == true;
            Chart3DMoreBox.Click += (s, e) => Chart3D = Chart3DMoreBox.IsChecked == true;
            Show3DOn();
            WatermarkBox.Click += (s, e) => ShowWatermark = WatermarkBox.IsChecked == true;

            // Right-click clears the override, left-click picks the colour.
            WireSwatch(UpBodySwatch, s => s.UpBodyColor, (s, v) => s.UpBodyColor = v);
            // Each swatch gets a getter and setter for one nullable hex field of the style; null
            // means the colour is not overridden.
            WireSwatch(DownBodySwatch, s => s.DownBodyColor, (s, v) => s.DownBodyColor = v);
            WireSwatch(UpOutlineSwatch, s => s.UpOutlineColor, (s, v) => s.UpOutlineColor = v);
            WireSwatch(DownOutlineSwatch, s => s.DownOutlineColor, (s, v) => s.DownOutlineColor = v);
            // The theme's own colour is the seed, so the picker opens on what
            // you can see rather than on black.
            WireSwatch(BackgroundSwatch, s => s.BackgroundColor, (s, v) => s.BackgroundColor = v,
                () => EffectiveChartTheme().Bg);
            WireSwatch(GridSwatch, s => s.GridColor, (s, v) => s.GridColor = v,
                () => EffectiveChartTheme().Grid);
            WireSwatch(TextSwatch, s => s.TextColor, (s, v) => s.TextColor = v,
                () => EffectiveChartTheme().Text);
            // The preset row is built after the swatches, but it writes the same BackgroundColor
            // field that BackgroundSwatch edits.
            BuildBackgroundPresets();
            CandleColorsFollow.Click += (s, e) =>
            {
                CandleStyle style = _candleStyle.Clone();
                // Setting all four candle colours to null returns them to the theme's up and down
                // colours.
                style.UpBodyColor = null;
                style.DownBodyColor = null;
                style.UpOutlineColor = null;
                style.DownOutlineColor = null;
                CandleStyle = style;
                // Called straight away so the swatches and the follow button's enabled state match
                // the new style.
                SyncCandlePopup();
            };
            ChartColorsReset.Click += (s, e) =>
            {
                CandleStyle style = _candleStyle.Clone();
                // Clears only the chart colours (background, grid, text); the candle colours are
                // left as they are.
                style.BackgroundColor = null;
                style.GridColor = null;
                style.TextColor = null;
                CandleStyle = style;
                SyncCandlePopup();
            };
        }

        // The theme with the style's own background, grid and text colours laid
        // over it, so the popup shows what the chart will actually draw.
        private ChartTheme EffectiveChartTheme()
        {
            // Starts from the theme resolved for this control, then overlays any background, grid
            // and text overrides held by the current style.
            return ChartTheme.From(this).WithChartColors(_candleStyle);
        }

        private void BuildBackgroundPresets()
        {
            // A preset whose value is null stands for the theme's own background rather than a
            // fixed colour.
            foreach (var preset in BackgroundChoices)
            {
                var chosen = preset;
                var swatch = new Button
                {
                    Style = (Style)FindResource("Cv.Swatch"),
                    Width = 26,
                    Margin = new Thickness(0, 0, 6, 0),
                    ToolTip = "Background: " + preset.Key
                        + (preset.Value == null ? " (what the theme gives it)" : ""),
                };
                if (preset.Value == null)
                {
                    // Bound by resource reference, so this swatch keeps tracking the theme
                    // background after theme changes.
                    swatch.SetResourceReference(Control.BackgroundProperty, "BgBrush");
                    var mark = new TextBlock
                    {
                        Text = "A",
                        FontSize = 11,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    mark.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    swatch.Content = mark;
                }
                else
                {
                    // A preset value that cannot be parsed shows as black instead of throwing.
                    swatch.Background = new SolidColorBrush(CandleStyle.Parse(preset.Value, Colors.Black));
                }
                AutomationProperties.SetName(swatch, "Chart background " + preset.Key);
                swatch.Click += (s, e) =>
                {
                    CandleStyle style = _candleStyle.Clone();
                    // Stores the preset's value as it is; the null preset therefore clears the
                    // background override.
                    style.BackgroundColor = chosen.Value;
                    CandleStyle = style;
                    SyncCandlePopup();
                };
                BackgroundPresets.Children.Add(swatch);
            }
        }

        /// <summary>
        /// The colour a picker opens on: the explicit choice when there is
        /// one, otherwise the theme's own colour, otherwise what the swatch
        /// is showing.
        /// </summary>
        public static System.Drawing.Color SeedColor(
            string chosen, Brush theme, Brush shown)
        {
            // Order of preference: a readable explicit colour, then the theme brush, then the
            // swatch's own brush, then white.
            if (!string.IsNullOrEmpty(chosen))
            {
                // FromHtml throws on text it cannot read; the catch lets such a value fall through
                // to the brush fallbacks.
                try { return System.Drawing.ColorTranslator.FromHtml(chosen); }
                catch (Exception) { } // unreadable colour; start elsewhere
            }
            // Only solid brushes yield a colour; a gradient or null theme brush falls back to the
            // shown brush.
            SolidColorBrush brush = theme as SolidColorBrush ?? shown as SolidColorBrush;
            // The alpha channel is dropped, so the picker always opens on an opaque colour.
            return brush != null
                ? System.Drawing.Color.FromArgb(brush.Color.R, brush.Color.G, brush.Color.B)
                : System.Drawing.Color.White;
        }

        /// <summary>
        /// Left-click opens the picker seeded by SeedColor and writes the pick back as hex;
        /// right-click writes null to clear the override.
        /// </summary>
        private void WireSwatch(Button swatch, Func<CandleStyle, string> get,
            Action<CandleStyle, string> set, Func<Brush> themeColor = null)
        {
            swatch.Click += (s, e) =>
            {
                // The seed is the style's stored value, then the theme colour if a provider was
                // given, then whatever the swatch currently paints.
                var current = SeedColor(get(_candleStyle),
                    themeColor == null ? null : themeColor(), swatch.Background);
                // PickColor returns false on cancel, which leaves the style untouched; on success
                // it has written the chosen colour into current.
                if (!PickColor(MorePopup, ref current)) return;
                CandleStyle style = _candleStyle.Clone();
                set(style, CandleStyle.ToHex(System.Windows.Media.Color.FromRgb(
                    current.R, current.G, current.B)));
                CandleStyle = style;
                SyncCandlePopup();
            };
            swatch.MouseRightButtonUp += (s, e) =>
            {
                CandleStyle style = _candleStyle.Clone();
                set(style, null);
                CandleStyle = style;
                SyncCandlePopup();
                // Marking the routed event handled stops the right-click from travelling further
                // up the visual tree once the override is cleared.
                e.Handled = true;
            };
        }

        // A mini rendering of each kind's shape, so the flyout is readable at 20px.
        private static string KindGeometry(ChartKind kind)
        {
            // The strings are WPF path mini-language; Bars, Line and Area have their own shapes,
            // and every other kind, Candles included, falls to the two-candle default.
            switch (kind)
            {
                case ChartKind.Bars: return "M7,3 V21 M3.5,8 H7 M7,16 H10.5 M17,2 V19 M13.5,6 H17 M17,13 H20.5";
                case ChartKind.Line: return "M2.5,17 L8,10 L13,14 L21.5,4.5";
                case ChartKind.Area: return "M2.5,17 L8,10 L13,14 L21.5,4.5 L21.5,20 L2.5,20 Z";
                default: return "M7,3 V6 M7,18 V21 M4.5,6 H9.5 V18 H4.5 Z M17,2 V5 M17,13 V17 M14.5,5 H19.5 V13 H14.5 Z";
            }
        }

        private void ShowKindOnButton()
        {
            // Parses the same geometry the catalog rows use, so the button and the list show
            // matching shapes.
            KindGlyph.Data = Geometry.Parse(KindGeometry(_candleStyle.Kind));
            CandleButton.ToolTip = "Chart type: " + ChartKinds.Label(_candleStyle.Kind) + " (click to change)";
            AutomationProperties.SetName(CandleButton,
                "Chart type: " + ChartKinds.Label(_candleStyle.Kind));
            // Layout is re-run after the button's glyph and tooltip change.
            ApplyResponsiveLayout();
        }

        public void OpenChartStyle()
        {
            // Opens the style fold of the More card and syncs its contents before the popup is
            // shown.
            SetMoreFold("style", true, false);
            SyncMore();
            MorePopup.PlacementTarget = _moreButton;
            // Right-aligns the card with the More button: a 32px button and a 300px card give an
            // offset of -268, so the card extends to the left.
            MorePopup.HorizontalOffset = _moreButton.ActualWidth - WholePx(MoreCardWidth);
            // The scroll area keeps at least 240px; a 500px-tall view allows 430px, while a
            // 250px-tall view still gets 240px.
            MoreScroll.MaxHeight = Math.Max(240, ActualHeight - 70);
            MorePopup.IsOpen = true;
            // Scroll the style section into view once the popup has laid out.
            Dispatcher.BeginInvoke(new Action(() => ChartStyleToggle.BringIntoView()));
        }

        /// <summary>
        /// Refreshes the chart type popup from the current style, without
        /// pushing the style back through the binding.
        /// </summary>
        private void SyncCandlePopup()
        {
            // Refreshes the chart-type button first so its glyph matches the kind ticked below.
            ShowKindOnButton();
            // Setting IsChecked fires Checked; the flag makes those handlers return early.
            _syncingKind = true;
            foreach (var pair in _kindButtons)
            {
                pair.Value.IsChecked = pair.Key == _candleStyle.Kind;
            }
            _syncingKind = false;
            // The catalog list marks the current kind with the hover fill.
            foreach (Button item in KindList.Children.OfType<Button>().Where(r => r.Tag is ChartKind))
            {
                // Only rows tagged with a kind are considered, so any other children of the list
                // are left alone.
                if ((ChartKind)item.Tag == _candleStyle.Kind)
                    item.SetResourceReference(Control.BackgroundProperty, "ButtonFillBrush");
                else
                    item.ClearValue(Control.BackgroundProperty);
            }
            bool candles = _candleStyle.Kind == ChartKind.Candles;
            // Outline and hollow settings apply only to candles, so their controls are disabled
            // for every other kind.
            OutlineBox.IsEnabled = HollowBox.IsEnabled = UpOutlineSwatch.IsEnabled = DownOutlineSwatch.IsEnabled = candles;

            OutlineBox.IsChecked = _candleStyle.BodyOutline;
            WatermarkBox.IsChecked = _showWatermark;

            HollowBox.IsChecked = _candleStyle.HollowUp;

            // Same guard as for the kind pills: moving the slider here must not save a weight.
            _syncingWeight = true;
            // PenWidth is handed the kind's usual weight and the result is cast to int, which
            // truncates any fraction.
            int usual = (int)_candleStyle.PenWidth(CandleStyle.UsualWeight(_candleStyle.Kind));
            LineWeightSlider.Value = usual;
            LineWeightText.Text = usual.ToString();
            _syncingWeight = false;
            ChartTheme theme = ChartTheme.From(this);
            // The swatches show what the chart would draw, not what the style holds.
            _candleStyle.Resolve(true, theme.Up, theme.IsLight, out Brush upBody, out Brush upOutline);
            _candleStyle.Resolve(false, theme.Down, theme.IsLight, out Brush downBody, out Brush downOutline);
            UpBodySwatch.Background = upBody;
            DownBodySwatch.Background = downBody;
            UpOutlineSwatch.Background = upOutline;
            DownOutlineSwatch.Background = downOutline;
            FollowUpChip.Background = theme.Up;
            FollowDownChip.Background = theme.Down;
            // The follow-theme button is enabled only while at least one candle colour is
            // overridden.
            CandleColorsFollow.IsEnabled = _candleStyle.UpBodyColor != null ||
                _candleStyle.DownBodyColor != null || _candleStyle.UpOutlineColor != null ||
                _candleStyle.DownOutlineColor != null;

            // The outline commands read as switched off while there is no outline to draw.
            UpOutlineSwatch.Opacity = DownOutlineSwatch.Opacity = _candleStyle.BodyOutline ? 1 : 0.45;

            // The effective theme includes the style's own chart colours, so these swatches match
            // the rendered chart.
            ChartTheme effective = EffectiveChartTheme();
            BackgroundSwatch.Background = effective.Bg;
            System.Windows.Media.Color grid = ChartTheme.ColorOf(effective.Grid);
            System.Windows.Media.Color backdrop = ChartTheme.ColorOf(effective.Bg);
            // The grid colour may be translucent, so it is blended over the background to show how
            // it looks on the chart. With grid alpha 128 (0.502), a red channel of 255 over a
            // backdrop red of 0 gives round(128.0) = 128.
            double gridAlpha = grid.A / 255.0;
            GridSwatch.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(
                (byte)Math.Round(grid.R * gridAlpha + backdrop.R * (1 - gridAlpha)),
                (byte)Math.Round(grid.G * gridAlpha + backdrop.G * (1 - gridAlpha)),
                (byte)Math.Round(grid.B * gridAlpha + backdrop.B * (1 - gridAlpha))));
            TextSwatch.Background = effective.Text;
            ChartColorsReset.IsEnabled = _candleStyle.HasChartColors;
        }

        private void HookAlerts()
        {
            // Returns early when already subscribed, so the handlers are never attached twice, and
            // also when the manager does not exist yet; RefreshMarkers retries on its next call.
            if (_alertsHooked || GuiEnvironment.LimitAlertsMessageManager == null) return;
            _alertsHooked = true;
            GuiEnvironment.LimitAlertsMessageManager.MessageProcessed += OnAlertMessage;
            GuiEnvironment.LimitAlertsMessageManager.StatusProcessed += OnAlertStatus;
        }

        private void UnhookAlerts()
        {
            // Detaches only what HookAlerts attached, which keeps the flag and the subscriptions
            // paired.
            if (!_alertsHooked || GuiEnvironment.LimitAlertsMessageManager == null) return;
            _alertsHooked = false;
            GuiEnvironment.LimitAlertsMessageManager.MessageProcessed -= OnAlertMessage;
            GuiEnvironment.LimitAlertsMessageManager.StatusProcessed -= OnAlertStatus;
        }

        /// <summary>
        /// The alert manager can raise its callbacks from a worker thread; the chart
        /// works on the UI thread, so every message is re-posted there.
        /// </summary>
        private void OnAlertMessage(string type, XmlNode message)
        {
            // The message's type and body are not read; any message just schedules a marker
            // refresh on the UI thread.
            Dispatcher.BeginInvoke(new Action(RefreshMarkers));
        }

        private void OnAlertStatus()
        {
            Dispatcher.BeginInvoke(new Action(RefreshMarkers));
        }

        /// <summary>
        /// Rebuilds the chart's lines from the service, and only when that set
        /// has changed, so the refresh timer can call it every tick.
        /// </summary>
        public void RefreshMarkers()
        {
            // Refreshes already queued by the alert handlers can still run after Dispose; this
            // check makes them do nothing.
            if (_disposed) return;
            // Subscribes lazily, because the alert manager may not have existed when the view was
            // created.
            if (!_alertsHooked) HookAlerts();
            List<PriceMarker> markers = PriceAlertService.MarkersFor(_symbol);
            // Each marker contributes id, round-trip price and colour. Invariant culture keeps the
            // decimal separator fixed, and the "R" format means even a tiny price move changes the
            // signature.
            string signature = string.Join("|",
                markers.Select(m => m.Id + "@" + m.Price.ToString("R", CultureInfo.InvariantCulture) + m.Color));
            // Equal signatures mean nothing visible changed, so neither canvas is touched.
            if (signature == _markerSignature) return;
            _markerSignature = signature;
            _canvas.SetMarkers(markers);
            // The PIP pane gets the same marker list as the main chart when it exists.
            if (_pip != null) _pip.SetMarkers(markers);
        }

        private double LastPrice(double fallback)
        {
            // Falls back to the caller's value when no bars are loaded yet.
            return _bars.Count > 0 ? _bars[_bars.Count - 1].Close : fallback;
        }

        private void OnMarkerMoved(PriceMarker marker, double price)
        {
            // Passing the dragged price as the fallback means that, with no bars loaded, the
            // marker's own price serves as the last price.
            PriceAlertService.Move(PriceAlertService.Find(marker.Id), price, LastPrice(price));
        }

        private void OnContextMenuRequested(ChartContextMenuArgs args)
        {
            BuildContextMenu(args).IsOpen = true;
        }

        public ContextMenu BuildContextMenu(ChartContextMenuArgs args)
        {
            // The main chart's menu resets the main canvas view and uses its last close as the
            // fallback price.
            return BuildContextMenu(args, _canvas, LastPrice(args.Price),
                () => _canvas.ResetView());
        }

        /// <param name="on">
        /// The pane the menu was raised on: the main chart gets the classic
        /// items, the PIP its own.
        /// </param>
        public ContextMenu BuildContextMenu(ChartContextMenuArgs args, ChartCanvas on,
            double lastPrice, Action reset)
        {
            // A pane without a price asks with NaN; fall back to the last price.
            if (double.IsNaN(args.Price))
            {
                // Builds a copy of the arguments with only the price replaced, so the alert items
                // and the copy-price item work on a real number.
                args = new ChartContextMenuArgs
                {
                    Location = args.Location, Price = lastPrice,
                    TimeT = args.TimeT, Marker = args.Marker,
                    DrawingId = args.DrawingId, OnPlot = args.OnPlot,
                };
            }
            string price = AxisTicks.FormatPrice(args.Price, 2);
            var menu = new ContextMenu
            {
                Style = (Style)FindResource("Cv.Menu"),
                PlacementTarget = on,
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint,
            };

            // Alert items are added first, so they appear at the top of the menu.
            AddAlertItems(menu, args, on, lastPrice);

            if (args.DrawingId.HasValue)
            {
                // The drawing is looked up again by id, and if it is no longer in the store its
                // items are simply left out.
                ChartDrawing drawing = _store.Find(_symbol, args.DrawingId.Value);
                if (drawing != null)
                {
                    menu.Items.Add(Separator());
                    menu.Items.Add(Item(drawing.Locked
                            ? "Unlock " + ChartDrawing.NameOf(drawing.Kind).ToLowerInvariant()
                            : "Lock " + ChartDrawing.NameOf(drawing.Kind).ToLowerInvariant(), true,
                        delegate
                        {
                            // Toggles the lock on a clone and saves it through the store rather
                            // than mutating the stored drawing.
                            ChartDrawing changed = drawing.Clone();
                            changed.Locked = !changed.Locked;
                            _store.Update(_symbol, changed);
                        }));
                    menu.Items.Add(Item("Duplicate " + ChartDrawing.NameOf(drawing.Kind).ToLowerInvariant(), true,
                        delegate { DuplicateDrawing(drawing); }));
                    // Delete is shown but disabled while the drawing is locked.
                    menu.Items.Add(Item("Delete " + ChartDrawing.NameOf(drawing.Kind).ToLowerInvariant(), !drawing.Locked,
                        delegate { _store.Remove(_symbol, drawing.Id); }));
                }
            }

            // Reference identity decides which pane raised the menu: the main canvas gets the
            // classic items, and any other pane gets a PIP reset only when it has been resized.
            if (ReferenceEquals(on, _canvas))
            {
                AddClassicItems(menu, args);
            }
            else if (_pip != null && _pipState.HasOwnSize)
            {
                Divide(menu);
                menu.Items.Add(Item("Reset PIP size", true, delegate { _pip.ResetSize(); }));
            }

            Divide(menu);
            menu.Items.Add(Item("Copy price " + price, true, delegate
            {
                // The clipboard can be held by another process, and WPF then throws COMException;
                // the copy is silently skipped in that case.
                try { Clipboard.SetText(price); }
                catch (System.Runtime.InteropServices.COMException) { }
            }));
            // The caller supplies the reset action, so the same item resets whichever pane raised
            // the menu.
            menu.Items.Add(Item("Reset chart view", true, reset));
            AddAspectItems(menu);

            return menu;
        }

        private MenuItem Item(string header, bool enabled, Action click)
        {
            var item = new MenuItem { Header = header, IsEnabled = enabled, Style = (Style)FindResource("Cv.MenuItem") };
            // Wraps the action so each item runs it on Click without needing event arguments.
            item.Click += delegate { click(); };
            return item;
        }

        private Separator Separator()
        {
            return new Separator { Style = (Style)FindResource("Cv.MenuSeparator") };
        }

        private System.Drawing.Point ScreenPoint(Point p)
        {
            Point screen = _canvas.PointToScreen(p);
            // Screen coordinates are truncated to whole pixels.
            return new System.Drawing.Point((int)screen.X, (int)screen.Y);
        }

        private void DuplicateDrawing(ChartDrawing drawing)
        {
            ChartDrawing copy = drawing.Duplicate();
            // The copy is shifted a small gap along the time axis so it does
            // not hide the original.
            double gap = PadBottomGap / _canvas.View.SlotWidth;
            for (int i = 0; i < copy.Anchors.Length; i++)
            {
                // Each anchor goes time to slot, is shifted, then goes back to time, so the copy
                // keeps its shape in slot space.
                copy.Anchors[i].TimeT = _axis.TimeOf(_axis.SlotOf(copy.Anchors[i].TimeT) + gap);
            }
            _store.Add(_symbol, copy);
            // The copy becomes the selection, so it can be dragged straight away.
            _canvas.Controller.Select(copy.Id);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // WPF reports Alt combinations as Key.System.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // Only Alt-held keys are tried; marking them handled stops other handlers from also
            // acting on that key press.
            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0 && TryToolHotkey(key))
                e.Handled = true;
        }

        /// <summary>
        /// Alt + letter picks a drawing tool.
        /// </summary>
        public bool TryToolHotkey(Key key)
        {
            // Returns true only for T, H, J, V and R; any other key is left for normal handling.
            switch (key)
            {
                case Key.T: _canvas.Controller.SetTool(DrawingTool.TrendLine); return true;
                case Key.H: _canvas.Controller.SetTool(DrawingTool.HorizontalLine); return true;
                case Key.J: _canvas.Controller.SetTool(DrawingTool.HorizontalRay); return true;
                case Key.V: _canvas.Controller.SetTool(DrawingTool.VerticalLine); return true;
                case Key.R: _canvas.Controller.SetTool(DrawingTool.Rectangle); return true;
                default: return false;
            }
        }

        public void Dispose()
        {
            // Safe to call twice; the second call returns here.
            if (_disposed) return;
            // Bars are saved before the disposed flag is set, while the view still counts as live.
            SaveBarsToCache();
            _disposed = true;
            _generation++;
            _refresh.Stop();
            if (_liveTimer != null) _liveTimer.Stop();
            DetachColorLock();
            // Handlers are detached from the theme service, store and alert manager so those
            // long-lived objects stop calling into this view.
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            DisposeFont();
            _store.Changed -= OnStoreChanged;
            StopTrades();
            UnhookAlerts();
            DisposeTradeFeeds();
            DisposeStockPanel();
            DisposeTrading();
            DisposeTicket();
            if (_pip != null) _pip.Dispose();
            DisposeHeader();
            DisposeAlerts();
            DisposeZoomPad();
            DisposeSymbolLookup();
            DisposeLike();
            // The data source is disposed last, after every consumer above has been stopped.
            _source.Dispose();
        }

        public string StockPanelJson
        {
            // Returns the stock panel state in its saved text form.
            get { return _stockState.Save(); }
        }

        public StockPanelState StockPanelSettings
        {
            // Returns the result of Clone on the state rather than the state field itself.
            get { return _stockState.Clone(); }
        }

        public bool StockPanelShown
        {
            // Reflects the saved state's visible flag, which can differ from whether the host is
            // actually showing; StockPanelOnScreen reads the host instead.
            get { return _stockState.Visible; }
        }

        public bool StockPanelCollapsed
        {
            get { return _stockState.Collapsed; }
        }

        public StockPanelDock StockDock
        {
            get { return _stockState.Dock; }
        }

        public StockPanelControl StockPanelView
        {
            get { return _stockPanel; }
        }

        public bool StockPanelOnScreen
        {
            get { return StockPanelHost.Visibility == Visibility.Visible; }
        }

        public IList<string> StockCodes
        {
            // Computed on each read through EffectiveStockCodes.
            get { return EffectiveStockCodes(); }
        }

        public IList<StockMetricInfo> StockCatalog
        {
            get { return _stockCatalog; }
        }
    }
}
