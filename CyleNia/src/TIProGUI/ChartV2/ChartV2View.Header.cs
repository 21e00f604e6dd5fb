using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ChartV2 {
    /// <summary>
    /// The pane header: logo tile, symbol box, Last, change, open change, relative volume,
    /// volume, the live light, and the surfed-from chip.
    ///
    /// The relative-volume box is blue from 3× (the same <see cref="ColumnColoring.Blue"/> V1 uses).
    /// </summary>
    public partial class ChartV2View {
        // === The compact header ===
        // The narrow pane's header: the name, open change, volume and status blocks are hidden, and what
        // stays is set in smaller, fixed sizes.

        /// <summary>
        /// Puts the compact header on this pane at <paramref name="step"/>. The header labels show below
        /// step 1, the logo tile below step 2, and the change below step 3. The way back is
        /// <see cref="UndoCompactHeader"/>.
        /// </summary>
        private void ApplyCompactStep(int step) {
            var shown = Visibility.Visible;
            var hidden = Visibility.Collapsed;
            // Labels go inline first, and the wide header's stacked name is hidden before the
            // blocks below are hidden.
            SetInlineLabels(true);
            HideStackedName();                           // the wide header's own stack of these, not this one

            ChangeDollars.Visibility = shown;
            VolumeBlock.Visibility = RelVolBlock.Visibility = OpenChangeBlock.Visibility = NameBlock.Visibility =
            Divider2.Visibility = StatusBlock.Visibility = hidden;
            // Higher steps hide more: labels go from step 1, the logo from step 2, the Last change
            // and its divider from step 3.
            foreach (var label in HeaderLabels)          // the header labels: only below step 1
                label.Visibility = step < 1 ? shown : hidden;

            LogoTile.Visibility = LogoGap.Visibility = step < 2 ? shown : hidden;      // the logo: only below step 2
            ChangeBlock.Visibility = Divider1.Visibility = step < 3 ? shown : hidden;   // the Last change: only below step 3

            // The whole header tighter as one block: a small logo chip, and the symbol in its own box.
            LogoTile.Height = LogoTile.Width = WholePx(20);
            LogoTile.CornerRadius = new CornerRadius(4);
            LogoTile.Padding = new Thickness(1);                 // a thin frame around the chip
            LogoInitial.FontSize = Px(11);
            LogoGap.Width = WholePx(6);
            SymbolBox.FontSize = Px(15);
            SymbolBox.Padding = new Thickness(WholePx(2), 0, WholePx(9), 0);
            // From step 3 the symbol box narrows to 86, and the Last block gains an 8 px left
            // margin in place of the hidden change.
            SymbolBlock.Width = WholePx(step >= 3 ? 86 : 90);
            SymbolBlock.Height = WholePx(22);
            SymbolDropButton.Width = WholePx(18);                // the recent-symbols arrow
            NameBlock.Margin = new Thickness(WholePx(8), 0, 0, 0);
            NameText.FontSize = Px(11);
            NameText.MaxWidth = WholePx(160);
            LastText.FontSize = Px(15);
            LastText.Margin = new Thickness(0);

            // The stacked text is smaller than the big header's one row, so each value sizes to its line.
            ChangeDollars.FontSize = ChangePercent.FontSize = OpenDollars.FontSize = OpenPercent.FontSize
                = RelVolText.FontSize = VolumeText.FontSize = Px(PadBottomGap);
            ChangeDollars.Margin = OpenDollars.Margin = new Thickness(0);
            ChangePercent.Margin = OpenPercent.Margin = new Thickness(WholePx(5), 0, 0, 0);
            ChangeRow.Margin = OpenChangeRow.Margin = new Thickness(0);     // the inline pair needs no nudge
            // NaN clears any fixed height, so these rows size to their own line at the smaller
            // font.
            LastFlash.Height = ChangeRow.Height = OpenChangeRow.Height
                = RelVolBox.Height = VolumeBox.Height = double.NaN;         // the inline pair and the boxes size to the line
            foreach (var label in HeaderLabels)
                label.Height = double.NaN;
            LastBlock.Margin = new Thickness(step >= 3 ? WholePx(8) : 0, 0, 0, 0);
            ChangeBlock.Margin = new Thickness(WholePx(PadBottomGap), 0, 0, 0);
            OpenChangeBlock.Margin = new Thickness(WholePx(10), 0, 0, 0);
            VolumeBlock.Margin = new Thickness(WholePx(PadBottomGap), 0, 0, 0);
            Divider1.Height = Divider2.Height = WholePx(14);
            Divider1.Margin = Divider2.Margin = new Thickness(WholePx(10), 0, WholePx(10), 0);

            StatusBlock.Margin = new Thickness(WholePx(10), 0, 0, 0);
            LiveText.FontSize = Px(10);
            MiniTools.Margin = new Thickness(WholePx(6), 0, 0, 0);

            // The band's own padding, and no minimum height, so the compact header runs as one tight band.
            ChartV2HeaderBand.Padding = new Thickness(8, 2, 6, 2);
            ChartV2HeaderBand.MinHeight = 0;
            // Widths are pinned again for the new fonts; the stamps hold the font size, so every
            // cell is measured again.
            ReserveCells();
        }

        /// <summary>Puts the pane back on the full one-row header.</summary>
        private void UndoCompactHeader() {
            SetInlineLabels(false);
            AsOfText.Visibility = Visibility.Visible;
            LogoTile.CornerRadius = new CornerRadius(7);
            LogoTile.Padding = new Thickness(3);
            // Sizes go back to theme resources rather than fixed numbers, so the full header
            // follows theme font changes again.
            LogoInitial.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font20");
            LogoGap.Width = PadBottomGap;
            SymbolDropButton.Width = 30;  // back to the wide header's own size
            SymbolBox.Padding = new Thickness(6, 0, 16, 0);
            NameBlock.Margin = new Thickness(16, 0, 0, 0);
            NameText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font16");
            VolumeBlock.Margin = new Thickness(26, 0, 0, 0);
            Divider2.Margin = new Thickness(26, 0, 26, 0);
            LiveText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            MiniTools.Margin = new Thickness(6, 0, 0, 0);
        }

        // ---- setup / dispose ---------------------------------------------------------

        /// <summary>The header's two timers (the quote-flush throttle and the live status refresh), and the recent-symbols arrow.</summary>
        private void InitHeader() {
            // The quote throttle: ticks that arrive inside the cooling window fold into one flush when the
            // timer fires, instead of redrawing a change that someone would never read (V1's _quoteTimer).
            _quoteTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(QuoteIntervalMilliseconds) };
            _quoteTimer.Tick += (s, e) => {
                // A tick with nothing pending ends the cooling window, so the next quote paints at
                // once instead of waiting for the timer.
                if (_hasPendingQuote)
                    FlushQuote();
                else {
                    _quoteCooling = false;
                    _quoteTimer.Stop();
                }
            };

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _statusTimer.Tick += (s, e) => UpdateLive();
            _statusTimer.Start();

            // The box's drop arrow shows the recent symbols. A menu, not a combo box, so Enter still
            // commits the typed text.
            SymbolDropButton.Click += (s, e) => {
                var menu = BuildRecentMenu();
                menu.PlacementTarget = SymbolBox;
                menu.Placement = PlacementMode.Bottom;
                menu.IsOpen = true;
            };
        }

        /// <summary>
        /// Type a symbol with the pane focused. Preview, because the key would land nowhere while the chart
        /// holds the focus; and never while the focus is inside a text entry. The character is pre-filled
        /// and the caret put at the end, so a second character does not replace the first.
        /// </summary>
        protected override void OnPreviewTextInput(TextCompositionEventArgs e) {
            base.OnPreviewTextInput(e);
            if (e.Handled || _disposed)
                return;
            if (string.IsNullOrEmpty(e.Text) || !char.IsLetterOrDigit(e.Text[0]))
                return;
            // Both the event's source and the keyboard focus are checked, since either one can be
            // a text entry while the other is not.
            if (IsTextEntry(e.OriginalSource) || IsTextEntry(Keyboard.FocusedElement))
                return;         // typing into a text box is typing, not steering
            // The box is overwritten, not appended to, so the first key starts a new symbol; the
            // caret goes to the end so the keys that follow append.
            SymbolBox.Text = e.Text.ToUpperInvariant();
            SymbolBox.Focus();
            Keyboard.Focus(SymbolBox);
            SymbolBox.CaretIndex = SymbolBox.Text.Length;
            e.Handled = true;
        }

        private static bool IsTextEntry(object element) => element is TextBoxBase ||
            element is PasswordBox || element is ComboBox;

        /// <summary>The symbol box's picklist: the environment's most-recent list, excluding what is shown.</summary>
        public ContextMenu BuildRecentMenu() {
            var menu = new ContextMenu { Style = (Style)FindResource("Cv.Menu") };
            // The symbol on screen is left out, so picking from the list always changes the chart.
            var recents = ChartV2Environment.RecentSymbols.Where(s => s != _symbol).ToList();
            foreach (var recent in recents) {
                // A local copy per pass, so each menu item's handler keeps its own symbol.
                string chosen = recent;
                menu.Items.Add(Item(chosen, true, () => UserChoseSymbol(chosen)));
            }
            // With nothing to offer, the menu still opens, holding one item that cannot be chosen,
            // so the arrow never looks dead.
            if (recents.Count == 0)
                menu.Items.Add(Item("No recent symbols", false, () => { }));
            return menu;
        }

        // ---- symbol ------------------------------------------------------------------

        private void SetHeaderSymbol(string symbol) {
            if (_disposed || symbol == _headerSymbol)
                return;
            _headerSymbol = symbol;
            ChartV2Environment.PushRecentSymbol(symbol);
            // The generation check: the replies can land in either order, and a late one must not paint
            // the symbol the user already left.
            int generation = ++_headerGeneration;

            // The old symbol's price state is cleared before any reply is requested. Otherwise the
            // first quote for the new symbol would flash against the old Last, or would measure
            // against the old close.
            _haveQuote = false;
            _fallbackPreviousClose = 0;
            _quotePreviousClose = 0;
            _fallbackOpen = 0;
            _shownLast = 0;
            _lastQuoteTimeT = 0;
            _hasPendingQuote = false;

            NameText.Text = "";
            NameText.ToolTip = null;                // the old symbol's company, not this one's
            SymbolBox.ToolTip = "Symbol: type one and press Enter";
            ExchangeText.Text = "";
            LastText.Text = "";
            ClearChange();
            ReserveAndFit();
            RelVolText.Text = "—";
            RelVolBlock.ToolTip = null;
            _canvas.RelativeVolume = null;
            if (_pip != null)
                _pip.Canvas.RelativeVolume = null;
            VolumeText.Text = "—";
            VolumeBlock.ToolTip = "Volume today";
            ShowFlag(null);
            ShowLogo(symbol);

            UpdateLive();

            // The old subscriptions are disposed before the new ones are made. The generation
            // check in each callback still covers a tick that was already in flight.
            _quotes?.Dispose();
            _quotes = _source.SubscribeQuotes(symbol, quote => {
                if (generation == _headerGeneration && !_disposed)
                    OnQuote(quote);
            });
            _stats?.Dispose();
            _stats = _source.SubscribeStats(symbol, stats => {
                if (generation == _headerGeneration && !_disposed)
                    ShowStats(stats);
            });

            _source.RequestSymbolInfo(symbol, info => {
                if (generation == _headerGeneration && !_disposed)
                    ShowInfo(info);
            });

            // The previous close, to fall back on when a quote arrives without one, and the day's open.
            _source.RequestBars(new BarsRequest {
                Symbol = symbol,
                Minutes = 0,
                Extended = false,
                RowCount = 5,
                Tag = "quote"
            }, result => {
                if (generation != _headerGeneration || _disposed || result.Failed || result.Bars.Count == 0)
                    return;
                // The session's close and open are worked off the chart's newest bar, or the reply's own
                // newest when the chart has none yet.
                double headBarT = _bars.Count > 0 ? _bars[_bars.Count - 1].TimeT : result.Bars[result.Bars.Count - 1].TimeT;
                _fallbackPreviousClose = QuoteText.PreviousClose(result.Bars, headBarT, _calendar.Zone);
                _fallbackOpen = QuoteText.TodayOpen(result.Bars, headBarT, _calendar.Zone);
                // The open change is painted again once the day's open arrives after a quote. With
                // no quote yet, the last bar stands in for one.
                if (_haveQuote && _shownLast > 0)
                    ShowOpenChange(_shownLast);
                if (!_haveQuote)
                    ShowFromBars();
            });
        }

        private void ShowLogo(string symbol) {
            // The tile drives the shared logo cell the host hands up (ChartV2Environment.LogoLookup).
            if (_logo != null)
                _logo.PropertyChanged -= OnLogoChanged;
            _logo = ChartV2Environment.LogoLookup.Invoke(symbol);
            if (_logo != null)
                _logo.PropertyChanged += OnLogoChanged;
            ApplyLogo();
        }

        /// <summary>
        /// Arrives on whatever thread the picture load finished on, so the redraw is posted to the
        /// WPF thread.
        /// </summary>
        private void OnLogoChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e) {
            if (_disposed)
                return;
            // Posted rather than invoked, so the picture-load thread never waits on the UI thread.
            Dispatcher.BeginInvoke((Action)ApplyLogo);
        }

        private void ApplyLogo() {
            if (_logo != null && _logo.HasImage) {
                LogoImage.Source = _logo.Image;
                LogoInitial.Text = "";
                // The logo chip's own background, from the theme.
                LogoTile.SetResourceReference(Border.BackgroundProperty, "LogoChipBrush");
            } else {
                LogoImage.Source = null;
                LogoInitial.Text = _logo != null ? _logo.Initial : "";
                if (_logo != null)
                    LogoTile.Background = _logo.FallbackBrush;
            }
            LogoTile.ToolTip = _headerSymbol;
        }

        private void ShowInfo(ChartSymbolInfo info) {
            // The company is the primary name (V1's LoadRealSymbolInfo): a payload with no company name
            // leaves the name as it was.
            if (!string.IsNullOrEmpty(info.CompanyName))
                NameText.Text = info.CompanyName;
            SymbolBox.ToolTip = QuoteText.SymbolTip(NameText.Text);
            // The name's hover tip: the exchange, then the country.
            string contract = string.Join("  ·  ", new[] { info.Exchange, info.Country }
                .Where(s => !string.IsNullOrEmpty(s)));
            NameText.ToolTip = contract.Length == 0 ? null : contract;

            // The strip: the country, then the exchange. A payload with neither keeps the last text
            // instead of blanking the row.
            var parts = new[] { info.Country, info.Exchange }
                .Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (parts.Length > 0)
                ExchangeText.Text = string.Join("  ·  ", parts);
            if (!string.IsNullOrEmpty(info.Country))
                ShowFlag(info.Country);
            ApplyResponsiveLayout();      // the line can matter on width once the strip has text
        }

        private void ShowFlag(string country) {
            BitmapImage image = null;
            if (!string.IsNullOrWhiteSpace(country)) {
                // The country name becomes a file name: "United States" turns into
                // United-States.png in the flags folder.
                string slug = country.Trim().Replace(' ', '-');
                // Flags are cached per slug, failures too, as null, so a missing or unreadable
                // file is tried only once.
                if (!_flags.TryGetValue(slug, out image)) {
                    string path = System.IO.Path.Combine(ChartV2Environment.FlagsFolder, slug + ".png");
                    try {
                        if (File.Exists(path)) {
                            image = new BitmapImage();
                            image.BeginInit();
                            // OnLoad reads the file in full at EndInit, and Freeze makes the image
                            // usable from any thread.
                            image.CacheOption = BitmapCacheOption.OnLoad;
                            image.UriSource = new Uri(path);
                            image.EndInit();
                            image.Freeze();
                        }
                    } catch (Exception) { image = null; }
                    _flags[slug] = image;
                }
            }
            FlagImage.Source = image;
            FlagImage.ToolTip = image != null ? country : null;  // the flag's own name
            FlagImage.Visibility = FlagGap.Visibility = image != null ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- quote -------------------------------------------------------------------

        private void OnQuote(ChartQuote quote) {
            // Throttled: throw away changes that came quicker than anyone could look at them
            // (V1's QuoteChangeReceived). The latest one is kept, so a flush shows where it ended.
            _pendingQuote = quote;
            _hasPendingQuote = true;
            // The first tick in a quiet spell paints at once and starts the cooling window. Ticks
            // inside the window only overwrite the pending quote, which the timer flushes, so at
            // most one paint lands every 250 ms.
            if (!_quoteCooling) {
                FlushQuote();
                _quoteCooling = true;
                _quoteTimer.Start();
            }
        }

        /// <summary>
        /// Exposed for a harness that must not wait a quarter of a second to watch a quote land.
        /// </summary>
        public void FlushQuote() {
            if (!_hasPendingQuote || _disposed)
                return;
            // The pending flag is cleared before painting, so a flush with nothing new does
            // nothing.
            _hasPendingQuote = false;
            ShowQuote(_pendingQuote);
        }

        private void ShowQuote(ChartQuote quote) {
            // A quote with no positive Last is ignored, and leaves the header and _haveQuote as
            // they were.
            if (quote.Last <= 0)
                return;
            _haveQuote = true;
            if (quote.TimeT > 0)
                _lastQuoteTimeT = quote.TimeT;
            // V1's LastPriceForThisQuote: use the close the quote came with, and fall back on the bars'.
            double previousClose = quote.PreviousClose > 0 ? quote.PreviousClose : _fallbackPreviousClose;
            // The quote's own close is kept only when it is positive; a zero from the feed never
            // overwrites it.
            if (quote.PreviousClose > 0)
                _quotePreviousClose = quote.PreviousClose;
            // With its own previous close, the quote's ready-made change and percent are shown.
            // Otherwise the change is worked from the bars' close: Last 105 on a close of 100
            // gives a change of 5 and 5%.
            if (quote.PreviousClose > 0)
                ShowPriceAndChange(quote.Last, quote.Change, quote.PercentChange);
            else if (previousClose > 0) {
                double change = quote.Last - previousClose;
                ShowPriceAndChange(quote.Last, change, change / previousClose * 100);
            } else
                ShowPriceAndChange(quote.Last, double.NaN, double.NaN);
            UpdateLive();
        }

        /// <summary>
        /// The last loaded bar stands in for the quote while there is none (off-hours, or a symbol with
        /// little trading), which is what keeps the header from reading dashes next to a drawn chart.
        /// </summary>
        private void ShowFromBars() {
            if (_bars.Count == 0)
                return;
            // The newest bar's close stands in for Last; the change is measured against the bars'
            // previous close when there is one.
            double last = _bars[_bars.Count - 1].Close;
            if (_fallbackPreviousClose > 0) {
                double change = last - _fallbackPreviousClose;
                ShowPriceAndChange(last, change, change / _fallbackPreviousClose * 100);
            } else
                ShowPriceAndChange(last, double.NaN, double.NaN);
            UpdateLive();
        }

        private void ShowPriceAndChange(double last, double change, double percent) {
            // The flash fires only between two real prices that differ, so the first price after a
            // symbol change, with _shownLast at 0, never flashes.
            if (_shownLast > 0 && last > 0 && last != _shownLast) {
                LastFlash.Flash(last > _shownLast);
            }
            _shownLast = last;
            // The alert card is fed the same Last price the header shows.
            if (_alertCard != null) _alertCard.SetLast(last);
            LastText.Text = QuoteText.Price(last);

            if (double.IsNaN(change)) {
                ClearChange();
                ReserveAndFit();             // the swings the cells press on
                return;
            }

            // Prices under 1 are formatted the sub-dollar way. The sign drives the gain, loss or
            // muted hue, so a change of zero reads muted.
            ChangeDollars.Text = QuoteText.Change(change, percent, last < 1, out string magnitude, out int sign);
            ChangePercent.Text = "(" + magnitude + ")";
            string hueKey = sign > 0 ? "GainBrush" : sign < 0 ? "LossBrush" : "TextMutedBrush";
            ChangeDollars.SetResourceReference(TextBlock.ForegroundProperty, hueKey);
            ChangePercent.SetResourceReference(TextBlock.ForegroundProperty, hueKey);
            ShowOpenChange(last);
            ReserveAndFit();
        }

        private void ClearChange() {
            ChangeDollars.Text = ChangePercent.Text = "";
            OpenDollars.Text = OpenPercent.Text = "";
        }

        /// <summary>
        /// Hands the header the session's open price, and repaints the open change when there is a
        /// last price to measure against it.
        /// </summary>
        public void SetOpenPrice(double open) {
            _fallbackOpen = open;
            if (_shownLast > 0) {
                ShowOpenChange(_shownLast);
                ReserveAndFit();
            }
        }

        /// <summary>
        /// The day's open and what the last price is against it. Paints by the gain/loss pair, V1's format.
        /// </summary>
        private void ShowOpenChange(double last) {
            // With no open, or no last price, the open cell shows a dash once there is something
            // on screen to measure, and stays blank on a pane with no data at all.
            if (_fallbackOpen <= 0 || last <= 0) {
                bool foundation = _bars.Count > 0 || last > 0;   // the line is owed, just not paintable yet (V1's "--")
                OpenDollars.Text = foundation ? "—" : "";
                OpenPercent.Text = "";
                OpenDollars.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                return;
            }
            double change = last - _fallbackOpen;
            string magnitude;
            int sign;
            // The open change in percent: a Last of 102 on an open of 100 gives a change of 2 and
            // 2%.
            string text = QuoteText.Change(change, change / _fallbackOpen * 100, last < 1, out magnitude, out sign);
            OpenDollars.Text = text;
            OpenPercent.Text = "(" + magnitude + ")";
            string hueKey = sign > 0 ? "GainBrush" : sign < 0 ? "LossBrush" : "TextMutedBrush";
            OpenDollars.SetResourceReference(TextBlock.ForegroundProperty, hueKey);
            OpenPercent.SetResourceReference(TextBlock.ForegroundProperty, hueKey);
        }

        // ---- width: the cell that grows pins what it is measured against ------------
        // Every cell reserves its widest rendered shape, never a zero-filled digit string: a proportional
        // font has digits of unequal width, so the same number can outgrow its own padding and jitter the
        // row end.
        private void ReserveAndFit() {
            // The layout pass runs only when a reserved width actually moved, so a tick that keeps
            // every cell's widest shape costs no relayout.
            if (ReserveCells())
                ApplyResponsiveLayout();
        }

        private bool ReserveCells() {
            // Each Reserve call runs on its own, non-short-circuiting, so every cell gets its
            // MinWidth pinned; the result is true if any one of them changed width.
            return Reserve(LastText, "") | ReserveLastBlock() | Reserve(ChangeDollars, "") | Reserve(ChangePercent, "") | Reserve(OpenDollars, "") | Reserve(OpenPercent, "");
        }

        /// <summary>
        /// Pins the Last block (the price plus its flash padding) to the widest face of the Last floor,
        /// the same reserve rule as the value cells. The flash's padding and left margin are added, since
        /// they are not measured inside the text.
        /// </summary>
        private bool ReserveLastBlock() {
            Thickness flashPad = LastFlash.Padding;
            Thickness flashMargin = LastFlash.Margin;
            double chrome = flashPad.Left + flashPad.Right + flashMargin.Left;
            // The stamp carries the flash chrome and a fixed tail, so the block is measured again
            // only when the font or the flash padding changes, never on a price change.
            string stamp = LastText.FontFamily?.ToString() + "|" + LastText.FontSize + "|" + LastText.FontWeight + "|" + chrome + "|000.00";
            if (_lastBlockReservedFor == stamp)
                return false;
            _lastBlockReservedFor = stamp;
            // The Last floor's widest face, plus the flash padding and left margin the text
            // measure does not include, rounded up to a whole pixel.
            double wanted = Math.Ceiling(TextWidth(LastText, ShapeOf(LastText, LastFloor)) + chrome);
            bool changed = Math.Abs(LastBlock.MinWidth - wanted) > 0.01;
            LastBlock.MinWidth = wanted;
            return changed;
        }

        private bool Reserve(TextBlock cell, string floor) {
            string widest = ShapeOf(cell, cell.Text);
            // The stamp keys on the font and the widest shape, not on the text itself. Two prices
            // with the same digit count map to the same shape, so the second one skips the
            // measuring.
            string stamp = cell.FontFamily + "|" + cell.FontSize + "|" + cell.FontWeight + "|" + widest + "|" + floor;
            if (_reservedFor.TryGetValue(cell, out string done) && done == stamp)
                return false;
            _reservedFor[cell] = stamp;
            // The reserve is the wider of the current text's widest shape and the floor's.
            // MinWidth only follows that shape, so a price going from 9.99 to 10.00 grows the cell
            // once, and later ticks of the same length never move the row end.
            double wanted = Math.Ceiling(Math.Max(TextWidth(cell, widest), TextWidth(cell, ShapeOf(cell, floor))));
            bool changed = Math.Abs(cell.MinWidth - wanted) > 0.01;
            cell.MinWidth = wanted;
            return changed;
        }

        /// <summary>
        /// The widest face this text can wear once it changes: its own digits made the widest
        /// digit of the same font, the minus made the plus. The widest digit is found once per
        /// (family, size, weight).
        /// </summary>
        private string ShapeOf(TextBlock cell, string text) {
            // An empty text has no shape, and its measured width comes out as the padding alone.
            if (string.IsNullOrEmpty(text))
                return "";
            string stamp = cell.FontFamily?.ToString() + "|" + cell.FontSize + "|" + cell.FontWeight;
            char digit;
            // The widest digit is measured once per family, size and weight, then cached. Ties
            // keep the lower digit because the comparison is strict.
            if (!_widestDigit.TryGetValue(stamp, out digit)) {
                double widest = -1;
                digit = '0';
                for (char d = '0'; d <= '9'; d++) {
                    double w = TextWidth(cell, d.ToString());
                    if (w > widest) {
                        widest = w;
                        digit = d;
                    }
                }
                _widestDigit[stamp] = digit;
            }
            var chars = text.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
                chars[i] = char.IsDigit(chars[i]) ? digit : chars[i] == '-' ? '+' : chars[i];
            return new string(chars);
        }

        private static double TextWidth(TextBlock cell, string text) {
            // Measuring borrows the live cell: text, MinWidth and margin are swapped out and then
            // put back, so a measure never leaves the cell holding the probe text or a zero floor.
            string previous = cell.Text;
            double min = cell.MinWidth;
            Thickness margin = cell.Margin;
            // MinWidth and margin are cleared first, otherwise DesiredSize would report the old
            // reserve and not the probe text's own width.
            cell.MinWidth = 0;
            cell.Margin = new Thickness(0);
            cell.Text = text;
            cell.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = cell.DesiredSize.Width;
            cell.Text = previous;
            cell.Margin = margin;
            cell.MinWidth = min;
            return width;
        }

        // ---- relative volume, V1's own colors --------------------------------------

        private void ColorRelVol() {
            // The box is painted only at 3× and up; anything lower, or no value at all, goes back
            // to a clear box and the theme's text color.
            if (_relVol is double rv && rv >= RelVolBlueFrom) {
                // Against the chrome the box sits on.
                var bg = TryFindResource("ChromeBrush") as SolidColorBrush;
                // The blue scale is blended against the chrome the box sits on, with black when
                // the theme brush is missing or is not a solid color.
                var surround = bg == null ? System.Drawing.Color.Black
                    : System.Drawing.Color.FromArgb(bg.Color.R, bg.Color.G, bg.Color.B);
                var fill = ColoringRules.Build(ColumnColoring.Blue(ColoringRules.DefaultBlueThresholds), surround, ThemePalette.IsLight).GetColor(rv);
                System.Drawing.Color text = ColoringRules.TextFor(fill);
                RelVolBox.Background = ChartTheme.Frozen(Color.FromRgb(fill.R, fill.G, fill.B));
                RelVolText.Foreground = ChartTheme.Frozen(Color.FromRgb(text.R, text.G, text.B));
            } else {
                RelVolBox.Background = Brushes.Transparent;
                RelVolText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            }
        }

        // ---- stats: relative volume and today's volume -------------------------------

        private void ShowStats(ChartStats stats) {
            // A negative relative volume is treated as no value and shows a dash, the same as a
            // missing one.
            double? relative = stats.RelativeVolume is double r && r >= 0 ? r : (double?)null;
            RelVolText.Text = relative == null ? "—" : relative.Value.ToString("0.00", CultureInfo.InvariantCulture) + "\u00d7";
            _relVol = relative;
            ColorRelVol();
            _canvas.RelativeVolume = relative;
            if (_pip != null)
                _pip.Canvas.RelativeVolume = relative;

            // The same smart form the stock panel's own volume column uses.
            VolumeText.Text = stats.TotalVolume is double v && v >= 0 ? StockPanelNumbers.Smart(v, 0) : "—";
            VolumeBlock.ToolTip = stats.TotalVolume is double vv && vv >= 0
                ? "Volume today: " + vv.ToString("N0", CultureInfo.CurrentCulture) + " shares" : "Volume today";
            RelVolBlock.ToolTip = (relative != null ? "Relative volume: today's volume against what is usual by this time of day. Blue from " + 3d.ToString("0.#", CultureInfo.InvariantCulture) + "×." : "Relative volume: today's volume against what is usual by this time of day.")
                + (stats.TotalVolume is double vv2 ? "\nVolume today: " + QuoteText.Volume(vv2) : "");
        }

        // ---- the live light ----------------------------------------------------------

        /// <summary>
        /// The light: Live, Quiet, Delayed, or Closed, judged on the environment's clock.
        /// </summary>
        public void UpdateLive() {
            if (_disposed)
                return;
            DateTime utcNow = ChartV2Environment.UtcNow();
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utcNow, MarketClock.Zone);
            bool marketOpen = MarketClock.IsTradingDay(local.Date)
                && local.TimeOfDay.TotalMinutes >= MarketClock.SessionStartMinute
                && local.TimeOfDay.TotalMinutes < MarketClock.SessionEndMinute;

            double lastT = _lastQuoteTimeT > 0 ? _lastQuoteTimeT
                : _bars.Count > 0 ? _bars[_bars.Count - 1].TimeT : 0;
            // With no quote time and no bars the age is taken as endless, so an open market reads
            // Quiet and never Live.
            double ageMinutes = lastT > 0 ? (ChartBar.ToTimeT(utcNow) - lastT) / 60.0 : double.MaxValue;

            string word;
            string hueKey;
            Color? hue = null;
            // The order sets the priority: Closed wins over Delayed, and Delayed over Live or
            // Quiet, so a delayed feed never reads Live however fresh its ticks are.
            if (!marketOpen) {
                word = "Closed";
                hueKey = "TextDimBrush";
            } else if (_source.IsDelayed) {
                word = "Delayed";
                hueKey = null;
                hue = Color.FromRgb(224, 160, 48);       // amber, the delayed-data amber
            } else if (ageMinutes <= LiveQuoteMaxAgeMinutes) {
                word = "Live";
                hueKey = "ConnectedBrush";
            } else {
                word = "Quiet";
                hueKey = "TextDimBrush";
            }
            LiveText.Text = word;
            if (hueKey != null)
                LiveDot.SetResourceReference(Shape.FillProperty, hueKey);
            else
                LiveDot.Fill = ChartTheme.Frozen(hue.Value);
            // The newest quote's own time, in the pane's display zone.
            if (lastT > 0) {
                DateTime asOf = TimeZoneInfo.ConvertTimeFromUtc(ChartBar.ToUtc(lastT), SlotAxis.DisplayZone);
                DateTime now = TimeZoneInfo.ConvertTimeFromUtc(utcNow, SlotAxis.DisplayZone);
                // A time from today shows only the clock; an older one adds the weekday, so a
                // Friday quote seen on Monday reads "Fri".
                AsOfText.Text = "As of " + asOf.ToString(asOf.Date == now.Date ? "h:mm tt" : "ddd h:mm tt", CultureInfo.InvariantCulture);
            } else
                AsOfText.Text = "";
            StatusBlock.ToolTip = word == "Live"
                ? "The price is real time. Times are your computer's local time."
                : word == "Delayed"
                    ? "This login gets delayed data. Times are your computer's local time."
                    : word == "Quiet"
                        ? "The market is open, but this symbol has not traded lately. Times are your computer's local time."
                        : "The market is closed. Times are your computer's local time.";
        }

        // ---- teardown ----------------------------------------------------------------

        private void DisposeHeader() {
            // Subscriptions go first, so no callback can land once the timers are stopped and the
            // logo hook is gone.
            _quotes?.Dispose();
            _quotes = null;
            _stats?.Dispose();
            _stats = null;
            _quoteTimer?.Stop();
            _statusTimer?.Stop();
            if (_logo != null)
                _logo.PropertyChanged -= OnLogoChanged;
            _logo = null;
        }

        // === The surfed-from chip ===
        // A pane can carry the name of the window its symbol was dropped from. One caption per pane:
        // set when a drop targets the pane, cleared when the symbol changes for any other reason.

        /// <summary>The text the chip carries now ("" while no caption is shown).</summary>
        public string SurfedFrom => _surfedFrom;

        /// <summary>Whether the chip is on screen this moment.</summary>
        public bool SurfChipShown => SurfChip.Visibility == Visibility.Visible;

        /// <summary>Shows the chip saying the pane is surfed from the window with this caption.</summary>
        public void ShowSurfedFrom(string sourceWindow) {
            string source = (sourceWindow ?? "").Trim();
            if (source.Length == 0) {
                ClearSurfedFrom();
                return;
            }
            // The same caption again is a no-op and sets off no relayout.
            if (source == _surfedFrom)
                return;
            _surfedFrom = source;
            SurfChipText.Text = "from " + source;
            SurfChip.ToolTip = "Idea Surfing: from " + source;
            ApplyResponsiveLayout();
        }

        /// <summary>Clears the chip and hides it.</summary>
        public void ClearSurfedFrom() {
            // Clearing an empty chip is a no-op, so symbol changes that were never surfed cost no
            // relayout.
            if (_surfedFrom.Length == 0)
                return;
            _surfedFrom = "";
            SurfChipText.Text = "";
            SurfChip.ToolTip = null;
            SurfChip.Visibility = Visibility.Collapsed;
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Steps the chip's caption down through the fallback widths while the header does not fit the
        /// room. When no width fits, the chip is hidden, and the result says whether the header fits
        /// without it.
        /// </summary>
        private bool FitSurfChip(double room) {
            if (SurfChipText.Visibility == Visibility.Visible) {
                // Each fallback width is tried in order, with the whole header measured at
                // infinite width so its natural width is compared with the room; the first one
                // that fits wins.
                foreach (double maxWidth in SurfChipFallbackWidths) {
                    SurfChipText.MaxWidth = WholePx(maxWidth);
                    InvalidateTree(HeaderGrid);
                    HeaderGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    if (HeaderGrid.DesiredSize.Width <= room)
                        return true;
                }
            }
            // No caption width fits, so the chip goes away altogether, and the result says whether
            // the header fits without it.
            SurfChip.Visibility = Visibility.Collapsed;
            InvalidateTree(HeaderGrid);
            HeaderGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return HeaderGrid.DesiredSize.Width <= room;
        }

        /// <summary>
        /// The shape the chip takes for the header's current mode: the pill on the full header, the dot
        /// on the mini or compact one.
        /// </summary>
        private SurfChipLook SurfChipLookNow => MiniHeader || _compact ? SurfChipLook.Dot : SurfChipLook.Pill;
    }
}
