using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.TIProGUI.TradeTicket;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The panels' contents: the nine folds of More Controls, the order
    /// ticket, the theme and accent, the font sizes and the trade marks.
    /// </summary>
    public partial class ChartV2View
    {
        private void InitMoreFolds(string saved)
        {
            var chosen = new Dictionary<string, bool>();
            // The saved text is a comma list such as "display=0, alerts=1", which closes DISPLAY
            // and opens ALERTS. A null text counts as empty. When a key appears twice, the last
            // one wins.
            foreach (var part in (saved ?? "").Split(','))
            {
                var item = part.Trim();
                var equals = item.IndexOf('=');
                // An item with no '=' or an empty key is skipped.
                if (equals <= 0) continue;
                // Only values of 1 or 0 count. Something like "alerts=yes" is ignored, and that
                // fold keeps its default.
                if (item.EndsWith("=1") || item.EndsWith("=0"))
                    chosen[item.Substring(0, equals)] = item.EndsWith("=1");
            }
            // Only DISPLAY opens by default. Each summary is worked out when its fold is shown
            // closed, so it reads the state at that moment and not the state at start-up.
            AddMoreFold("display", "DISPLAY", FoldDisplay, BodyDisplay, true,
                () => CountOn(_compact, _pipState.Visible, _showDrawingTools,
                    _showChangeLabel, _showCrosshair, _showZoomPad, _symbolLookupOn,
                    _showEarnings) + " of 8 on", chosen);
            AddMoreFold("style", "CHART STYLE AND COLORS", ChartStyleToggle,
                ChartStyleBody, false, () => ChartKinds.Label(_candleStyle.Kind),
                chosen);
            AddMoreFold("alerts", "ALERTS", FoldAlerts, BodyAlerts, false,
                () => _alertState.Mode.ToString(), chosen);
            AddMoreFold("sessions", "SESSIONS", FoldSessions, BodySessions, false,
                () => SessionNames[SessionChoice], chosen);
            AddMoreFold("studies", "STUDIES", FoldStudies, BodyStudies, false,
                StudiesSummary, chosen);
            AddMoreFold("trades", "TRADES", FoldTrades, BodyTrades, false,
                TradesSummary, chosen);
            AddMoreFold("linking", "SYMBOL LINKING", FoldLinking, BodyLinking,
                false, () => _linkSummary, chosen);
            AddMoreFold("stock", "STOCK PANEL", FoldStock, BodyStock, false,
                () => _stockState.Visible ? "Shown" : "Hidden", chosen);
            AddMoreFold("theme", "THEME AND ACCENT", FoldTheme, BodyTheme, false,
                () => ThemePalette.Name + (HasOwnTheme ? " (this window)" : ""),
                chosen);
            // Paints every fold once, after all of them are added, so the chevrons and summaries
            // match the open state that was restored.
            SyncMoreFolds();
        }

        /// <summary>
        /// Builds a fold's header row: the title, a summary shown only while closed, and a chevron.
        /// Rows are added in call order, and SyncMoreFolds paints them in that order.
        /// </summary>
        private void AddMoreFold(string key, string title, Button header,
            FrameworkElement body, bool defaultOpen, Func<string> summary,
            Dictionary<string, bool> chosen)
        {
            var fold = new MoreFold
            {
                Key = key,
                Header = header,
                Body = body,
                DefaultOpen = defaultOpen,
                Open = defaultOpen,
                Summary = summary
            };
            bool open;
            // Only a state that differs from the default is kept. A saved value equal to the
            // default is dropped, so the saved list holds only real changes.
            if (chosen.TryGetValue(key, out open) && open != defaultOpen)
            {
                fold.Open = open;
                _moreFoldsKept[key] = open;
            }
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            var label = new TextBlock
            {
                Text = title,
                Style = (Style)FindResource("Mc.SectionLabel"),
                Margin = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The three texts take their size from the Cv.Font11 token, not from their styles, so
            // they follow the font scale.
            label.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            fold.Name = label;
            fold.SummaryText = new TextBlock
            {
                Style = (Style)FindResource("Mc.Muted"),
                Margin = new Thickness(10, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            fold.SummaryText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            fold.Chevron = new TextBlock
            {
                Style = (Style)FindResource("Mc.Muted"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 2, 0)
            };
            fold.Chevron.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            Grid.SetColumn(label, 0);
            Grid.SetColumn(fold.SummaryText, 1);
            Grid.SetColumn(fold.Chevron, 2);
            row.Children.Add(label);
            row.Children.Add(fold.SummaryText);
            row.Children.Add(fold.Chevron);
            header.Content = row;
            AutomationProperties.SetName(header, title);
            // The handler reads fold.Open at click time, so every click flips whatever the fold
            // currently shows.
            header.Click += delegate { SetMoreFold(key, !fold.Open, true); };
            _moreFolds.Add(fold);
        }

        /// <summary>
        /// remember is true for user clicks. It keeps the choice and tells the host. Without it,
        /// the fold only changes on screen. An unknown key does nothing.
        /// </summary>
        private void SetMoreFold(string key, bool open, bool remember)
        {
            var fold = _moreFolds.Find(f => f.Key == key);
            if (fold == null) return;
            fold.Open = open;
            if (remember)
            {
                // Going back to the default removes the key, so the kept set never holds a fold in
                // its default state.
                if (open == fold.DefaultOpen) _moreFoldsKept.Remove(key);
                else _moreFoldsKept[key] = open;
            }
            SyncMoreFolds();
            // Called after the repaint, so the host saves a state that is already shown.
            if (remember && StateChanged != null) StateChanged();
        }

        private void SyncMoreFolds()
        {
            foreach (var fold in _moreFolds)
            {
                fold.Body.Visibility = fold.Open ? Visibility.Visible
                    : Visibility.Collapsed;
                fold.Name.SetResourceReference(TextBlock.ForegroundProperty,
                    fold.Open ? "TextBrush" : "TextMutedBrush");
                fold.Chevron.Text = fold.Open ? "▾" : "▸";
                // An open fold shows no summary. A null summary, or a null result, counts as
                // empty, and an empty summary collapses its text so it takes no room.
                var summary = fold.Open || fold.Summary == null ? ""
                    : fold.Summary() ?? "";
                fold.SummaryText.Text = summary;
                fold.SummaryText.Visibility = summary.Length == 0
                    ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// For example, three true flags out of eight give 3, shown as "3 of 8 on".
        /// </summary>
        private static int CountOn(params bool[] flags)
        {
            var total = 0;
            foreach (var flag in flags) if (flag) total++;
            return total;
        }

        /// <summary>
        /// The names of what is drawn, for the fold's closed row.
        /// </summary>
        private string StudiesSummary()
        {
            var parts = new List<string>();
            if (_studies.Poc) parts.Add("POC");
            if (_studies.Vwap) parts.Add("VWAP");
            if (_studies.Trend) parts.Add("Trend");
            // The RS line set picks the wording: Inner gives "RS 2", Both gives "RS, RS 2", and
            // anything else gives "RS".
            if (_studies.Rs) parts.Add(_studies.RsLines == RsLineSet.Inner ? "RS 2"
                : _studies.RsLines == RsLineSet.Both ? "RS, RS 2" : "RS");
            // For example, POC and VWAP on give "POC, VWAP". Nothing on gives "None".
            return parts.Count == 0 ? "None" : string.Join(", ", parts.ToArray());
        }

        private string TradesSummary()
        {
            var parts = new List<string>();
            if (_tradeState.Fills) parts.Add("Fills");
            if (_tradeState.Positions) parts.Add("Position");
            if (_tradeState.Ai) parts.Add("AI");
            // "AI only" is listed on its own, separate from the AI flag.
            if (_aiOnly) parts.Add("AI only");
            return parts.Count == 0 ? "None" : string.Join(", ", parts.ToArray());
        }

        private void InitTicket()
        {
            _ticketDrawer = new TradeTicketDrawer(TradeOrderSource.chart, null);
            // The drawer gets a new Auto column at the right edge and spans every row, so it sits
            // beside the whole chart body and takes only its own width.
            BodyGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
            Grid.SetColumn(_ticketDrawer, BodyGrid.ColumnDefinitions.Count - 1);
            Grid.SetRow(_ticketDrawer, 0);
            Grid.SetRowSpan(_ticketDrawer, BodyGrid.RowDefinitions.Count);
            BodyGrid.Children.Add(_ticketDrawer);
            _tradeBox = new CheckBox
            {
                Style = (Style)FindResource("Cv.ToggleTab"),
                Content = "Trade",
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
                Focusable = false,
                ToolTip = "Open the order ticket for this symbol"
            };
            AutomationProperties.SetAutomationId(_tradeBox, "TradeBox");
            // Inserted at index 0, so the Trade box comes first in the toolbar's end group.
            ToolbarEnd.Children.Insert(0, _tradeBox);
            _ticketDrawer.Bind(_tradeBox);
            _ticketDrawer.SetSymbol(_symbol);
            // The drawer follows later symbol changes, after it is given the symbol current at
            // start-up.
            SymbolChanged += delegate(string symbol)
            {
                _ticketDrawer.SetSymbol(symbol);
            };
        }

        /// <summary>The Trade box, for the host and for tests.</summary>
        public CheckBox TradeButton
        {
            get { return _tradeBox; }
        }

        /// <summary>The drawer itself, for the host and for tests.</summary>
        public TradeTicketDrawer TicketDrawer
        {
            get { return _ticketDrawer; }
        }

        private void DisposeTicket()
        {
            if (_ticketDrawer != null) _ticketDrawer.Dispose();
        }

        /// <summary>
        /// True when this card's colours stay with the card: 'All windows'
        /// does not change them, and it does not follow another window.
        /// </summary>
        public bool ColorsLocked
        {
            get { return ColorLock.IsLocked(Resources); }
        }

        private void AttachColorLock()
        {
            // Detaches first, so a second call never leaves two locks attached to the same
            // resources.
            DetachColorLock();
            if (_lockToggle != null)
                _colorLock = ColorLock.AttachCard(_lockToggle, Resources,
                    SetThemeScope, SyncMore);
        }

        private void DetachColorLock()
        {
            if (_colorLock != null) _colorLock.Dispose();
            _colorLock = null;
        }

        /// <summary>The theme this window is showing, own or shared.</summary>
        public ModernPalette ThemePalette
        {
            get { return ModernThemeService.PaletteFor(Resources); }
        }

        /// <summary>True when this window wears a theme of its own.</summary>
        public bool HasOwnTheme
        {
            get { return ModernThemeService.HasOwn(Resources); }
        }

        /// <summary>
        /// The theme name saved with this card, for the colors file, or null
        /// when it wears the shared theme.
        /// </summary>
        public string OwnThemeName
        {
            get
            {
                var palette = ModernThemeService.OwnPalette(Resources);
                return palette == null ? null : palette.Name;
            }
        }

        /// <summary>
        /// The accent the card's own theme wears when it has one of its own.
        /// </summary>
        public string OwnAccentName
        {
            get
            {
                var accent = ModernThemeService.OwnAccent(Resources);
                var parsed = accent == null ? null : ModernAccent.Of(accent.Value);
                return parsed == null ? null : parsed.Name;
            }
        }

        private void InitTheme()
        {
            var style = (Style)FindResource("Mc.PillSmall");
            foreach (var item in ThemesInOrder)
            {
                // Each pill's handler captures its own palette.
                var palette = item;
                var swatch = new Border
                {
                    Width = 11,
                    Height = 11,
                    CornerRadius = new CornerRadius(3),
                    Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Background = palette["SurfaceBrush"],
                    BorderBrush = palette["LineHoverBrush"],
                    BorderThickness = new Thickness(1)
                };
                var face = new StackPanel { Orientation = Orientation.Horizontal };
                face.Children.Add(swatch);
                face.Children.Add(new TextBlock
                {
                    Text = palette.Name,
                    VerticalAlignment = VerticalAlignment.Center
                });
                var pill = new RadioButton
                {
                    Style = style,
                    Content = face,
                    GroupName = "ChartV2Theme",
                    Focusable = false,
                    Tag = palette.Name,
                    Margin = new Thickness(0, 0, 4, 0)
                };
                FollowFont(pill, 11);
                AutomationProperties.SetName(pill, palette.Name);
                AutomationProperties.SetAutomationId(pill, "Theme" + palette.Name.Replace(" ", ""));
                pill.Checked += delegate
                {
                    // _syncingMore is set while the code itself sets IsChecked, so repainting the
                    // pills does not apply a theme again.
                    if (_syncingMore) return;
                    ChooseTheme(palette);
                    SyncMore();
                };
                _themeButtons.Add(pill);
                ThemeBar.Children.Add(pill);
            }
            _scopeAll = new RadioButton
            {
                Style = style,
                Content = "All windows",
                GroupName = "ChartV2ThemeScope",
                Focusable = false,
                Margin = new Thickness(0, 0, 4, 0),
                ToolTip = "The theme is shared: the Alert, Top List and chart windows follow it"
            };
            _scopeOwn = new RadioButton
            {
                Style = style,
                Content = "This window only",
                GroupName = "ChartV2ThemeScope",
                Focusable = false,
                ToolTip = "This window keeps a theme of its own, saved with it"
            };
            FollowFont(_scopeAll, 11);
            FollowFont(_scopeOwn, 11);
            _scopeAll.Checked += delegate
            {
                if (!_syncingMore)
                {
                    SetThemeScope(false);
                    SyncMore();
                }
            };
            _scopeOwn.Checked += delegate
            {
                if (!_syncingMore)
                {
                    SetThemeScope(true);
                    SyncMore();
                }
            };
            // Checks "This window only" at start without running SetThemeScope. Running it would
            // give the window its own theme before anything was chosen.
            _syncingMore = true;
            _scopeOwn.IsChecked = true;
            _syncingMore = false;
            ThemeScopeBar.Children.Add(_scopeAll);
            ThemeScopeBar.Children.Add(_scopeOwn);
            _lockToggle = new ColorLockButton
            {
                Margin = new Thickness(4, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            ThemeScopeBar.Children.Add(_lockToggle);
            foreach (var item in ModernAccent.All)
            {
                var accent = item;
                var dot = new RadioButton
                {
                    Style = (Style)FindResource("Cv.AccentDot"),
                    GroupName = "ChartV2Accent",
                    Tag = accent.Name,
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush(accent.Color),
                    ToolTip = accent.Name + " accent"
                };
                AutomationProperties.SetName(dot, accent.Name + " accent");
                AutomationProperties.SetAutomationId(dot, "Accent" + accent.Name);
                dot.Checked += delegate
                {
                    if (_syncingMore) return;
                    ChooseAccent(accent);
                    SyncMore();
                };
                _accentButtons.Add(dot);
                AccentBar.Children.Add(dot);
            }
        }

        /// <summary>The accent this window is showing.</summary>
        public string AccentName
        {
            get
            {
                var current = ModernThemeService.AccentFor(Resources);
                // The accent is found by colour. A colour that matches no listed accent gives
                // null.
                var found = ModernAccent.All.FirstOrDefault(a => a.Color == current);
                return found == null ? null : found.Name;
            }
        }

        /// <summary>
        /// Applies a new accent: to this window alone when it has one of its
        /// own, otherwise to the shared theme every modern window follows.
        /// </summary>
        public void ChooseAccent(ModernAccent accent)
        {
            if (accent == null) return;
            // The own scope applies when it is chosen even before the window has a theme of its
            // own. In that case SetOwn creates one with the palette currently shown.
            if (_scopeOwnChoice || HasOwnTheme)
                ModernThemeService.SetOwn(Resources, ThemePalette, accent.Color);
            else
                ModernThemeService.Set(ModernThemeService.Current, accent.Color);
            ThemeApplied();
        }

        /// <summary>
        /// Refreshes the THEME pills, swatches, accents and their wording.
        /// </summary>
        private void SyncTheme()
        {
            var palette = ThemePalette;
            // Relies on _themeButtons being in the same order as ThemesInOrder, and _accentButtons
            // in the same order as ModernAccent.All, as InitTheme builds them.
            for (var i = 0; i < _themeButtons.Count; i++)
                _themeButtons[i].IsChecked = ThemesInOrder[i] == palette;
            var accent = ModernThemeService.AccentFor(Resources);
            for (var i = 0; i < _accentButtons.Count; i++)
                _accentButtons[i].IsChecked = ModernAccent.All[i].Color == accent;
            // The scope shows "This window only" when the window has its own theme or when the
            // user chose that scope, whichever holds.
            var own = HasOwnTheme || _scopeOwnChoice;
            (own ? _scopeOwn : _scopeAll).IsChecked = true;
            ThemeHint.Text = own
                ? (HasOwnTheme
                    ? "Worn by this window alone, and kept with it. The other windows keep the shared theme."
                    : "A theme chosen here is worn by this window alone and kept with it. The other windows keep the shared theme; \"All windows\" changes theirs too.")
                : "Shared by every modern window: Alert, Top List and chart.";
        }

        /// <summary>
        /// Applies a theme: to this window alone when it has one of its own
        /// (or the scope is 'This window only'), otherwise to the shared theme
        /// every modern window follows.
        /// </summary>
        public void ChooseTheme(ModernPalette palette)
        {
            if (palette == null) return;
            if (_scopeOwnChoice || HasOwnTheme)
                ChooseOwnTheme(palette);
            else
                ChooseSharedTheme(palette);
        }

        /// <summary>Gives this window a theme of its own.</summary>
        public void ChooseOwnTheme(ModernPalette palette)
        {
            // Choosing the own palette the window already wears does nothing, so no repaint and no
            // state change.
            if (palette == null || (HasOwnTheme && palette == ThemePalette)) return;
            // An existing own accent is kept. Otherwise the accent currently shown carries over,
            // so changing the theme does not change the accent.
            ModernThemeService.SetOwn(Resources, palette,
                HasOwnTheme ? ModernThemeService.OwnAccent(Resources)
                : ModernThemeService.AccentFor(Resources));
            ThemeApplied();
        }

        /// <summary>Applies a theme every modern window follows.</summary>
        public void ChooseSharedTheme(ModernPalette palette)
        {
            if (palette == null) return;
            // A null accent is passed here, so the shared accent is left as the service keeps it.
            ModernThemeService.Set(palette, null);
            ThemeApplied();
        }

        /// <summary>
        /// Keeps the next theme as a shared one, or makes it this window's
        /// own. Turning the scope back to shared wears the shared theme again.
        /// </summary>
        public void SetThemeScope(bool own)
        {
            // The choice is stored before the early return, so a later ChooseTheme or ChooseAccent
            // still follows it when nothing else changes now.
            _scopeOwnChoice = own;
            if (own == HasOwnTheme) return;
            if (own)
                ModernThemeService.SetOwn(Resources, ThemePalette,
                    ModernThemeService.AccentFor(Resources));
            else
                ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>
        /// Wears the theme named with this card, by its palette name and its
        /// accent, from the colors file.
        /// </summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            // A name matches case-insensitively, with or without its spaces, so a name saved with
            // its spaces taken out still finds its palette. Blank or unknown names give null.
            var palette = string.IsNullOrWhiteSpace(paletteName) ? null
                : ModernPalette.All.FirstOrDefault(p =>
                    string.Equals(p.Name, paletteName.Trim(),
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(),
                        StringComparison.OrdinalIgnoreCase));
            var accent = string.IsNullOrWhiteSpace(accentName) ? null
                : ModernAccent.All.FirstOrDefault(a =>
                    string.Equals(a.Name, accentName.Trim(),
                        StringComparison.OrdinalIgnoreCase));
            ModernThemeService.SetOwn(Resources, palette,
                accent == null ? (System.Windows.Media.Color?)null : accent.Color);
            // This only repaints. It does not raise StateChanged, since the value comes from the
            // colors file the host already has.
            RefreshChartColors();
        }

        /// <summary>
        /// After the theme changes: the chart and its marquee repaint in the
        /// new colours, and the host records the theme.
        /// </summary>
        private void ThemeApplied()
        {
            RefreshChartColors();
            if (StateChanged != null) StateChanged();
        }

        private void RefreshChartColors()
        {
            // After dispose the canvas is not repainted.
            if (_disposed) return;
            _canvas.RefreshTheme();
            if (_pip != null) _pip.RefreshTheme();
            ColorRelVol();
            if (_stockPanel != null) _stockPanel.InvalidateVisual();
            UpdateLive();
            if (_marquee != null) _marquee.InvalidateVisual();
        }

        /// <summary>The Settings Display font-size slider, 1.0 when unset.</summary>
        public double FontScale
        {
            get
            {
                object raw = Resources["AppFontScale"];
                // A scale outside the open range 0.4 to 6, or one that is not a double, falls back
                // to 1.0.
                return raw is double && (double)raw > 0.4 && (double)raw < 6
                    ? (double)raw : 1.0;
            }
        }

        /// <summary>
        /// A usual size scaled, rounded to the quarter pixel so what is drawn
        /// stays crisp.
        /// </summary>
        public double Px(double usual)
        {
            // For example, 11 at a scale of 1.1 gives 12.1, times 4 is 48.4, which rounds to 48,
            // so the result is 12.0. Math.Round rounds exact halves to even.
            return Math.Round(usual * FontScale * 4) / 4;
        }

        /// <summary>A size that has to be a whole pixel, for a window size.</summary>
        public double WholePx(double usual)
        {
            // For example, 250 at a scale of 1.1 gives 275.
            return Math.Round(usual * FontScale);
        }

        private void ApplyFontSizes()
        {
            foreach (var usual in FontPixelSizes)
                TokenSlot.Set(Resources, "Cv.Font" + usual, Px(usual));
            IndicatorCard.Width = WholePx(430);
            MoreCard.Width = WholePx(320);
            CandleCard.Width = WholePx(250);
            StockCard.Width = WholePx(400);
            TimeframeCard.Width = WholePx(250);
            CyleNia.TIProGUI.ModernTheme.TokenSlot.Set(Resources, "Cv.ToolFont",
                Px(_compact ? 11.0 : 13.0));
        }

        /// <summary>
        /// Binds a control's font size to a 'Cv.Font' token, so the control
        /// follows the token rather than its style.
        /// </summary>
        private static void FollowFont(Control control, int usual)
        {
            control.SetResourceReference(Control.FontSizeProperty,
                "Cv.Font" + usual);
        }

        private void InitFont()
        {
            // Registers before sizing, and subscribes last, so the first change event comes after
            // the tokens exist.
            ModernFontService.Register(Resources);
            ApplyFontSizes();
            ModernFontService.Changed += OnFontChanged;
        }

        private void DisposeFont()
        {
            // Unsubscribes so the static event no longer holds this view.
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        private void OnFontChanged(object sender, EventArgs e)
        {
            // On the UI thread: the Changed event is raised from whatever
            // window made the change.
            Dispatcher.BeginInvoke(new Action(FontChanged));
        }

        /// <summary>
        /// The font size of the application changed.
        /// </summary>
        public void FontChanged()
        {
            // Posted calls can run after the view is disposed, so they stop here.
            if (_disposed) return;
            ApplyFontSizes();
            _canvas.RefreshTheme();
            if (_pip != null) _pip.RefreshTheme();
            UpdateAxisMargins();
            PlacePip();
            if (_marquee != null) _marquee.FontChanged();
            if (_stockPanel != null)
            {
                // It measures its own height and its own glyphs, so it has to
                // find out too.
                _stockPanel.InvalidateMeasure();
                _stockPanel.InvalidateVisual();
            }
            // Runs last, because the layout depends on the card widths and margins set above.
            ApplyResponsiveLayout();
        }

        /// <summary>The current flags, as text, for the host to write down.</summary>
        public string TradeFlagsJson
        {
            get { return _tradeState.Save(); }
        }

        /// <summary>
        /// Whether marks from this symbol's own fills are on.
        /// </summary>
        public bool ShowFills
        {
            get { return _tradeState.Fills; }
        }

        /// <summary>Whether machine trades are on.</summary>
        public bool ShowAiTrades
        {
            get { return _tradeState.Ai; }
        }

        private void InitTrades(string saved)
        {
            // The canvas copies two flags at load. Later changes must go through SetAiSignalOnly
            // and SetChipsOffCandles to keep the two in step.
            _tradeState = TradeFlagState.Load(saved);
            _canvas.ChipsOffCandles = _tradeState.ChipsOffCandles;
            _canvas.AiSignalOnly = !_tradeState.AiVerbose;
        }

        /// <summary>
        /// Whether machine trades draw as signals rather than a chip and stem
        /// per entry.
        /// </summary>
        /// <returns>True when signals only; false for the chip and stem.</returns>
        public bool AiSignalOnly
        {
            // The stored flag is the inverse, AiVerbose.
            get { return !_tradeState.AiVerbose; }
        }

        /// <summary>
        /// Draws machine trades as signals rather than a chip and stem per
        /// entry, or goes back to the chip and stem. Unlike
        /// <see cref="SetTradeFlags"/> this only repaints.
        /// </summary>
        /// <param name="signalOnly">True for signals only, false for the chip and stem.</param>
        public void SetAiSignalOnly(bool signalOnly)
        {
            // Nothing happens when the value is unchanged, so StateChanged is raised only on a
            // real change.
            if (signalOnly == !_tradeState.AiVerbose) return;
            _tradeState.AiVerbose = !signalOnly;
            _canvas.AiSignalOnly = signalOnly;
            if (StateChanged != null) StateChanged();
        }

        /// <summary>
        /// Whether the fill and book chips are drawn off the candles.
        /// </summary>
        public bool ChipsOffCandles
        {
            get { return _tradeState.ChipsOffCandles; }
        }

        /// <summary>
        /// Moves the fill and book chips off the candles, or back. Repaints
        /// only; the host records it.
        /// </summary>
        /// <param name="on">True to draw the chips off the candles.</param>
        public void SetChipsOffCandles(bool on)
        {
            if (on == _tradeState.ChipsOffCandles) return;
            _tradeState.ChipsOffCandles = on;
            _canvas.ChipsOffCandles = on;
            if (StateChanged != null) StateChanged();
        }

        /// <summary>
        /// Switches the trade marks: this symbol's fills and machine trades.
        /// </summary>
        public void SetTradeFlags(bool fills, bool ai)
        {
            // Turning AI trades off first turns off AI-only. This runs even when the flags are
            // otherwise unchanged, before the early return.
            if (!ai && _aiOnly) SetAiTradesOnly(false);
            var fillsChanged = fills != _tradeState.Fills;
            var aiChanged = ai != _tradeState.Ai;
            if (!fillsChanged && !aiChanged) return;
            _tradeState.Fills = fills;
            _tradeState.Ai = ai;
            // Only a feed whose flag changed is restarted, so the other keeps its data.
            if (fillsChanged) FollowFills();
            if (aiChanged) FollowAi();
            RebuildFlags();
            ApplyLinkedTrade();
            SyncAiBox();
            if (StateChanged != null) StateChanged();
        }

        /// <summary>
        /// A new symbol: its own fills and trades belong to it. The same
        /// symbol again keeps its feeds and only redraws.
        /// </summary>
        private void FollowTrades()
        {
            if (_disposed) return;
            if (_tradesSymbol != _symbol)
            {
                _tradesSymbol = _symbol;
                // A new symbol with AI-only on asks for a fresh fit once its trades arrive.
                _aiOnlyFitPending = _aiOnly;
                FollowFills();
                FollowAi();
            }
            RebuildFlags();
        }

        private void FollowFills()
        {
            // The old feed is disposed and the list emptied before anything else, so marks of a
            // former symbol or a switched-off flag never draw. With the flag off, the feed stays
            // null.
            if (_fillFeed != null) _fillFeed.Dispose();
            _fillFeed = null;
            _fills = new List<ChartFill>();
            if (_tradeState.Fills && !_disposed)
                _fillFeed = _source.SubscribeFills(_symbol, fills =>
                {
                    // Each update replaces the whole list with a copy of what the feed sent.
                    _fills = fills.ToList();
                    RebuildFlags();
                });
        }

        private void FollowAi()
        {
            // The same rule as fills: the old feed is dropped and the list cleared before a new
            // feed starts.
            if (_aiFeed != null) _aiFeed.Dispose();
            _aiFeed = null;
            _aiTrades = new List<AiTrade>();
            if (_tradeState.Ai && !_disposed)
                _aiFeed = _source.SubscribeAiTrades(_symbol, trades =>
                {
                    _aiTrades = trades.ToList();
                    RebuildFlags();
                    // After the flags are rebuilt, the AI step and the AI-only fit run on each
                    // update, in that order.
                    FollowAiStep();
                    FitAiOnly();
                });
        }
    }
}
