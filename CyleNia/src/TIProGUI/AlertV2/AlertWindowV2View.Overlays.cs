/*
 * Builds and runs the window's pop-up surfaces: the Symbol Plus picker and its sample row, the
 * link and dock pickers, the share and actions cards, and the Enter key that applies the open
 * picker. Every named part is reached through Overlay<T>, which calls MakeOverlays first.
 * MakeOverlays applies the deck's template once, registers its parts and then runs OnOverlaysMade
 * to wire events and attach the picker cards. Close and query members check _overlaysMade before
 * touching a part, so they do not build the deck just to find it hidden. The share and actions
 * cards first try to open in their own floating window and fall back to an in-window overlay.
 * Symbol Plus edits go into _plusDraft and reach SymbolPlus only on Apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View
    {
        /// <summary>
        /// Builds one sample row for a Symbol Plus choice, using _plusSample as its data. The row's
        /// background and text brushes come from the sample's Direction. The symbol cell sits on a
        /// plate brush instead when a layout is shown and the background has a plate. The result is
        /// a fixed-width rounded frame holding a grid.
        /// </summary>
        private System.Windows.FrameworkElement PlusPreview(CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout layout,
            CyleNia.TIProGUI.SymbolPlus.LogoSide side, CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground background,
            RowColorMode rowMode, RowColors rowCustom)
        {
            // Row brushes come from the colour mode and custom colours passed in, not from the
            // view's current ones, so each choice can be previewed in any row scheme.
            RowBrushes rb = ResolveRowBrushes(rowMode, rowCustom);
            var dir = _plusSample.Direction;
            // A direction other than Neutral, Bearish or Bullish gets a transparent row and the
            // theme's TextBrush for its text.
            var bg = dir == CyleNia.ZenbeLio.AlertColorType.Neutral ? rb.NeutralBg
                   : dir == CyleNia.ZenbeLio.AlertColorType.Bearish ? rb.BearishBg
                   : dir == CyleNia.ZenbeLio.AlertColorType.Bullish ? rb.BullishBg : (Brush)Brushes.Transparent;
            var fg = dir == CyleNia.ZenbeLio.AlertColorType.Neutral ? rb.NeutralFg
                   : dir == CyleNia.ZenbeLio.AlertColorType.Bearish ? rb.BearishFg
                   : dir == CyleNia.ZenbeLio.AlertColorType.Bullish ? rb.BullishFg : Token("TextBrush");
            // With layout Off the cell holds only plain text, so no plate is drawn even if the
            // background has one.
            bool onPlate = layout != CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.Off &&
                CyleNia.TIProGUI.SymbolPlus.SymbolPlusPlates.HasPlate(background);
            // The row minimum height is read from the "Aw.RowMinHeight" resource and falls back to
            // 24 when the resource is missing or is not a double.
            double contentW = PlusPreviewCellWidth, rowMinHeight = this.Resources["Aw.RowMinHeight"] is double rh ? rh : 24;
            // Off shows the bare symbol as bold text. Any other layout renders the sample through
            // that layout's template for the given logo side. Hit testing is turned off, so clicks
            // pass through the preview.
            FrameworkElement content = layout == CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayout.Off
                ? (FrameworkElement)new TextBlock { Text = _plusSample.Symbol, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center }
                : new ContentControl { Content = _plusSample,
                    ContentTemplate = CyleNia.TIProGUI.SymbolPlus.SymbolPlusTemplates.Get(layout, side),
                    Height = CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayouts.RowHeight(layout) is var h ? (h > 0 ? h : rowMinHeight) : rowMinHeight,
                    IsHitTestVisible = false };
            var cell = new Border { Width = contentW, MinHeight = rowMinHeight, Padding = new Thickness(8, 0, 8, 0), Child = content,
                Background = onPlate ? PlateBrush(background) : Brushes.Transparent };
            // The foreground is set as the inherited text-element property on the cell, so text
            // inside the template takes the plate's text brush or the row's brush without setting
            // each element.
            System.Windows.Documents.TextElement.SetForeground(cell, onPlate ? PlateTextBrush(background) : fg);
            var row = new Grid { Background = bg };
            // The row, and the cell when it is on a plate, are tagged with the brush actually
            // behind them through PlusInk's Backdrop attached property.
            CyleNia.TIProGUI.SymbolPlus.PlusInk.SetBackdrop(row, bg);
            if (onPlate) CyleNia.TIProGUI.SymbolPlus.PlusInk.SetBackdrop(cell, PlateBrush(background));
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A second, empty 32-pixel column follows the auto-sized symbol cell.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            row.Children.Add(cell);
            // ClipToBounds with the 4-pixel corner radius keeps the row's background inside the
            // rounded frame.
            return new Border { Width = PlusPreviewWidth, Child = row, ClipToBounds = true,
                CornerRadius = new CornerRadius(4), Background = Token("SurfaceBrush"), BorderBrush = Token("LineBrush"), BorderThickness = new Thickness(1) };
        }
        /// <summary>
        /// Brings the side and background panels in line with _plusDraft. The side choice is
        /// enabled only when the draft's layout has a logo. The background choice is enabled only
        /// when the draft is on. Disabled panels are dimmed to 0.45 opacity.
        /// </summary>
        private void UpdatePlusControls()
        {
            bool onLogo = CyleNia.TIProGUI.SymbolPlus.SymbolPlusLayouts.HasLogo(_plusDraft.Layout);
            plusSidePanel.IsEnabled = onLogo;
            plusSidePanel.Opacity = onLogo ? 1 : 0.45;
            bool onBack = _plusDraft.IsOn;
            plusBackgroundPanel.IsEnabled = onBack;
            plusBackgroundPanel.Opacity = onBack ? 1 : 0.45;
            // _buildingPlus is raised while radio buttons are checked from code, so the Checked
            // handlers ignore these changes. It is restored to its earlier value rather than
            // cleared, so a caller that was already building keeps its guard.
            bool wasBuilding = _buildingPlus;
            _buildingPlus = true;
            (_plusDraft.Side == CyleNia.TIProGUI.SymbolPlus.LogoSide.Left ? plusSideLeft : plusSideRight).IsChecked = true;
            (_plusDraft.Background == CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground.Row ? plusBgRow
                : _plusDraft.Background == CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground.Black ? plusBgBlack
                : plusBgCard).IsChecked = true;
            _buildingPlus = wasBuilding;
        }
        /// <summary>
        /// Applies a background radio choice to the draft. It does nothing when there is no draft,
        /// while the controls are being set from code, or before the view has loaded.
        /// </summary>
        private void PlusBackground_Checked(object sender, RoutedEventArgs e)
        {
            if (_plusDraft == null || _buildingPlus || !IsLoaded) return;
            string tag = (sender as RadioButton).Tag as string;
            // The tag picks the background: "Row" and "Black" map to their values, and any other
            // tag, including none, means Card.
            var bg = tag == "Row" ? CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground.Row
                  : tag == "Black" ? CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground.Black
                  : CyleNia.TIProGUI.SymbolPlus.SymbolPlusBackground.Card;
            // Re-checking the current choice returns here, so BuildPlusChoices runs only on a real
            // change.
            if (_plusDraft.Background == bg) return;
            _plusDraft.Background = bg;
            BuildPlusChoices();
        }
        private void PlusSide_Checked(object sender, RoutedEventArgs e)
        {
            if (_plusDraft == null || _buildingPlus || !IsLoaded) return;
            // Only the tag "Right" means the right side; any other tag means left.
            var side = ((sender as RadioButton).Tag as string) == "Right" ? CyleNia.TIProGUI.SymbolPlus.LogoSide.Right : CyleNia.TIProGUI.SymbolPlus.LogoSide.Left;
            if (_plusDraft.Side == side) return;
            _plusDraft.Side = side;
            BuildPlusChoices();
        }
        private void ClosePlusPicker()
        {
            plusOverlay.Visibility = Visibility.Collapsed;
        }
        /// <summary>
        /// Cancel and a click on the scrim close the picker without copying the draft, so the edits
        /// are dropped from SymbolPlus.
        /// </summary>
        private void PlusCancel_Click(object sender, RoutedEventArgs e) { ClosePlusPicker(); }
        private void PlusScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { ClosePlusPicker(); }
        /// <summary>
        /// The picker is closed first, then the draft becomes the view's SymbolPlus.
        /// </summary>
        private void PlusApply_Click(object sender, RoutedEventArgs e)
        {
            ClosePlusPicker();
            SymbolPlus = _plusDraft;
        }

        /// <summary>
        /// Raised with the channel picked in the link overlay; the link overlay's own events are
        /// forwarded here and to LinkManageRequested.
        /// </summary>
        public event Action<LinkChannelChoice> LinkChosen;
        public event Action LinkManageRequested;

        /// <summary>
        /// Reading linkOverlay builds the overlays if they are not made yet, so showing always
        /// works.
        /// </summary>
        public void ShowLinkPicker(string status, System.Collections.Generic.IReadOnlyList<LinkChannelChoice> items)
        {
            linkOverlay.Show(status, items);
        }
        public void HideLinkPicker()
        {
            // Checking _overlaysMade first means hiding a picker that was never built does not
            // build the deck.
            if (_overlaysMade) linkOverlay.Close();
        }
        public bool LinkPickerIsUp { get { return _overlaysMade && linkOverlay.Visibility == Visibility.Visible; } }
        private void LinkOverlay_Chosen(LinkChannelChoice choice) { LinkChosen?.Invoke(choice); }
        private void LinkOverlay_ManageRequested() { LinkManageRequested?.Invoke(); }

        public event Action<DockMenuItem> DockChosen;

        /// <summary>
        /// Fills the dock card with one button per item and shows it. A section header is added
        /// whenever an item's group differs from the item before it. Items should therefore come
        /// grouped: an order like Move, Copy, Move produces three headers. A null status shows as
        /// empty text.
        /// </summary>
        public void ShowDockPicker(string status, System.Collections.Generic.IReadOnlyList<DockMenuItem> items)
        {
            txtDockStatus.Text = status ?? "";
            dockChoices.Children.Clear();
            DockGroup? current = null;
            foreach (var item in items)
            {
                if (current != item.Group)
                {
                    dockChoices.Children.Add(new TextBlock { Text = item.Group == DockGroup.Move ? "MOVE THIS WINDOW" : "COPY THIS WINDOW",
                        Style = (Style)FindResource("Mc.SectionLabel"), Margin = new Thickness(0, current == null ? 0 : 14, 0, 6) });
                    current = item.Group;
                }
                // Each button's click handler captures its own item. It closes the picker before
                // raising DockChosen, so a handler that reopens the picker is not undone.
                var chosen = item;
                var row = new Button { Content = item.Label, Style = (Style)FindResource("Aw.DockRow") };
                row.Click += (s, e) => { CloseDockPicker(); DockChosen?.Invoke(chosen); };
                dockChoices.Children.Add(row);
            }
            dockOverlay.Visibility = Visibility.Visible;
        }
        private void CloseDockPicker()
        {
            dockOverlay.Visibility = Visibility.Collapsed;
        }
        private void DockCancel_Click(object sender, RoutedEventArgs e) { CloseDockPicker(); }
        private void DockScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseDockPicker(); }

        // Strategy / Top List collaborate.
        public event Action<string> CollaborateImported;
        public event Action<string> CloudLinkRequested;

        /// <summary>
        /// Connects the share view's events once, after the overlays are built. An import or a
        /// cloud link request closes the share surface before it is passed on to listeners, and the
        /// share view's messages are shown as toasts.
        /// </summary>
        private void WireCollaborate()
        {
            collaborate.Closed += CloseCollaborate;
            collaborate.Imported += config => { CloseCollaborate(); CollaborateImported?.Invoke(config); };
            collaborate.CloudLinkRequested += link =>
            {
                CloseCollaborate();
                CloudLinkRequested?.Invoke(link);
            };
            collaborate.Said += text => ShowToast(text);
        }

        // The strip the host lifts out of the content and docks where the host wants it.
        CyleNia.TIProGUI.ModernCard.FloatingCard ShareCard
        {
            get
            {
                // Created on first use. The palette is passed as a function, so the floating card
                // reads the current ThemePalette each time rather than the one at creation.
                return _shareCard ?? (_shareCard = new CyleNia.TIProGUI.ModernCard.FloatingCard(
                    "ShareStrategy", this, collaborate, () => ThemePalette));
            }
        }
        /// <summary>
        /// Shows a share request and keeps rebuild for RefreshCollaborate. If the card is already
        /// floating, the request is shown only when it differs from the current one, and the window
        /// is raised. Otherwise the card is first offered to a floating window and falls back to
        /// the in-window overlay.
        /// </summary>
        public void ShowCollaborate(CyleNia.TIProGUI.ModernCollaborate.CollaborateRequest request,
            Func<CyleNia.TIProGUI.ModernCollaborate.CollaborateRequest> rebuild = null)
        {
            _shareRebuild = rebuild;
            if (ShareCard.IsFloating)
            {
                // The shown share is rebuilt; if its choices changed under it, it gets
                // the new ones and a fresh look, and is brought forward.
                if (!SameAs(request, _sharing)) { collaborate.Show(request); _sharing = request; }
                ShareCard.Window.BringForward();
                return;
            }
            collaborate.Show(request);
            _sharing = request;
            // Example: a TopListSettings request with window Title "Alerts" gives the title "Share
            // top list - Alerts"; any other type says "strategy", and an empty Title drops the
            // suffix.
            string what = request.Type == CyleNia.ZenbeLio.Configuration.ConfigurationType.TopListSettings
                ? "top list" : "strategy";
            string title = "Share " + what + (string.IsNullOrEmpty(Title) ? "" : " - " + Title);
            if (ShareCard.TryOpen(title, new Size(580, 560), new Size(420, 360), null))
                collaborateOverlay.Visibility = Visibility.Collapsed;
            else
                collaborateOverlay.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// True while the share view is showing either in the overlay or in its floating window.
        /// The overlay is checked only once built, so asking does not build it.
        /// </summary>
        public bool CollaborateOpen
        {
            get
            {
                return (_overlaysMade && collaborateOverlay.Visibility == Visibility.Visible) ||
                    (_shareCard != null && _shareCard.IsFloating);
            }
        }
        public CyleNia.TIProGUI.ModernCard.CardWindow CollaborateWindow
        {
            get { return _shareCard == null ? null : _shareCard.Window; }
        }
        /// <summary>
        /// Rebuilds the shown share from the stored function. It does nothing when nothing is open
        /// or no rebuild was given. A null rebuild result closes the share, and a request equal to
        /// the current one is left alone.
        /// </summary>
        public void RefreshCollaborate()
        {
            if (!CollaborateOpen || _shareRebuild == null) return;
            var request = _shareRebuild();
            if (request == null)
            {
                CloseCollaborate();
                return;
            }
            if (SameAs(request, _sharing)) return;
            // Keep the tab the member is on; the shown share is rebuilt, not restarted.
            request.StartOn = collaborate.CurrentTab;
            collaborate.Show(request);
            _sharing = request;
        }
        /// <summary>
        /// Compares the fields that decide what the share shows. A null on either side counts as
        /// different, so the first request after nothing was shared always gets shown.
        /// </summary>
        static bool SameAs(CyleNia.TIProGUI.ModernCollaborate.CollaborateRequest a,
            CyleNia.TIProGUI.ModernCollaborate.CollaborateRequest b)
        {
            return a != null && b != null && a.Type == b.Type && a.Config == b.Config
                && a.Name == b.Name && a.ForBank == b.ForBank && a.UsesPrivateList == b.UsesPrivateList;
        }
        private void CloseCollaborate()
        {
            collaborateOverlay.Visibility = Visibility.Collapsed;
            if (_shareCard != null) _shareCard.Close();
        }
        private void CollaborateScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseCollaborate(); }
        /// <summary>
        /// Caps the card at the overlay height less 32 but never below 260. An overlay of 500 gives
        /// 468; one of 250 gives 260.
        /// </summary>
        private void CollaborateOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            collaborate.MaxHeight = System.Math.Max(260, collaborateOverlay.ActualHeight - 32);
        }

        // The ActionsCard strip over the host, which puts it where its own surface is.
        CyleNia.TIProGUI.ModernCard.FloatingCard ActionsFloating
        {
            get
            {
                // Made on first use, like ShareCard, and reads the palette at use time.
                return _actionsFloating ?? (_actionsFloating = new CyleNia.TIProGUI.ModernCard.FloatingCard(
                    "Actions", this, actionsCard, () => ThemePalette));
            }
        }

        private void InitActions()
        {
            // Applied forwards to the callback set by the latest ShowActions. CloseActions clears
            // that callback, so an apply after closing goes nowhere.
            actionsCard.Applied += chosen => _actionsApply?.Invoke(chosen);
            actionsCard.Closed += CloseActions;
        }
        public bool ActionsOpen
        {
            get { return (_overlaysMade && actionsOverlay.Visibility == Visibility.Visible) || (_actionsFloating != null && _actionsFloating.IsFloating); }
        }
        public CyleNia.TIProGUI.ModernCard.CardWindow ActionsWindow
        {
            get { return _actionsFloating == null ? null : _actionsFloating.Window; }
        }
        public CyleNia.TIProGUI.ModernActions.ActionsCardView ActionsCard { get { return actionsCard; } }
        /// <summary>
        /// Shows the actions card for a request. Only one can be up: while it floats or the overlay
        /// is visible, a new call does not replace the request or the apply callback.
        /// </summary>
        public void ShowActions(CyleNia.TIProGUI.ModernActions.ActionsCardRequest request, Action<Actions> apply)
        {
            // One at a time: a floating one is brought forward, a shown one stays.
            if (ActionsFloating.IsFloating)
            {
                ActionsFloating.Window.BringForward();
                return;
            }
            if (actionsOverlay.Visibility == Visibility.Visible) return;
            _actionsApply = apply;
            actionsCard.Show(request);
            string title = "Actions" + (string.IsNullOrEmpty(Title) ? "" : " - " + Title);
            // A floating window is tried first with a preferred and a smaller size. If it cannot
            // open, the card is shown in the in-window overlay.
            if (ActionsFloating.TryOpen(title, new Size(480, 560), new Size(380, 340), null))
                actionsOverlay.Visibility = Visibility.Collapsed;
            else
                actionsOverlay.Visibility = Visibility.Visible;
        }
        /// <summary>
        /// Public and callable before the overlays exist; the overlay is touched only once built,
        /// and the floating window only once created.
        /// </summary>
        public void CloseActions()
        {
            if (_overlaysMade) actionsOverlay.Visibility = Visibility.Collapsed;
            _actionsApply = null;
            if (_actionsFloating != null) _actionsFloating.Close();
        }
        private void ActionsScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseActions(); }
        private void ActionsOverlay_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            actionsCard.MaxHeight = System.Math.Max(260, actionsOverlay.ActualHeight - 32);
        }
        public void SetActionsState(string description, bool lit)
        {
            AwRail.SetDescription(btnRailActions, description);
            // A resource reference rather than a fixed brush, so the rail button's colour follows
            // theme changes: accent when lit, muted otherwise.
            btnRailActions.SetResourceReference(Control.ForegroundProperty, lit ? "AccentBrush" : "TextMutedBrush");
        }
        // Attaches the pickers' scrim/close/Escape via the shared OverlayCard.
        private void InitOverlayCards()
        {
            AttachPicker("History", "History", historyOverlay, historyCard, CloseHistoryPicker);
            AttachPicker("TimeFrame", "Time frame", timeFrameOverlay, timeFrameCard, CloseTimeFramePicker);
            AttachPicker("Sort", "Sort and group", sortOverlay, sortCard, CloseSortPicker);
            AttachPicker("SymbolPlus", "Symbol Plus", plusOverlay, plusCard, ClosePlusPicker);
            AttachPicker("Dock", "Dock", dockOverlay, dockCard, CloseDockPicker);
            AttachPicker("IconPanel", "Icon panel", railOverlay, railCard, CloseRailPicker);
        }
        /// <summary>
        /// Registers one picker in _pickerCards under its kind, replacing any earlier entry. The
        /// title function reads Title at call time, so "Sort and group" becomes "Sort and group -
        /// Alerts" when Title is "Alerts". PickerKey is passed as the picker's key handler.
        /// </summary>
        private void AttachPicker(string kind, string what, FrameworkElement overlay, FrameworkElement card,
            Action cancel)
        {
            _pickerCards[kind] = CyleNia.TIProGUI.ModernCard.OverlayCard.Attach(kind, overlay, card,
                () => string.IsNullOrEmpty(Title) ? what : what + " - " + Title, cancel, false, PickerKey);
        }
        private void PickerKey(System.Windows.Input.KeyEventArgs e)
        {
            // The key is marked handled only when Enter actually ran an Apply, so other keys and
            // refused Enters keep travelling.
            if (e.Key == System.Windows.Input.Key.Return && TryEnterApplies(e)) e.Handled = true;
        }
        // Enter on the open overlay presses its own Apply: History Show, Time frame Apply, Sort by Apply, Color by Apply, Symbol Plus Apply.
        private bool TryEnterApplies(System.Windows.Input.KeyEventArgs e)
        {
            // Only a plain Enter counts: any modifier, another key, or an event already handled
            // returns false.
            if (e.Key != System.Windows.Input.Key.Return || e.Handled || System.Windows.Input.Keyboard.Modifiers != 0) return false;
            var apply = EnterApply();
            // Enter goes to the control that has focus instead when KeepsEnter finds that control
            // inside the card.
            if (apply == null || KeepsEnter(e.OriginalSource as DependencyObject)) return false;
            apply();
            return true;
        }
        private Action EnterApply()
        {
            // Nothing applies before the overlays exist, or while the extra, dock or link overlay
            // is up, since those sit above the pickers.
            if (!_overlaysMade || extraOverlay.Visibility == Visibility.Visible || dockOverlay.Visibility == Visibility.Visible ||
                linkOverlay.Visibility == Visibility.Visible) return null;
            // Checked in this order, so if several are visible, History wins, then Symbol Plus,
            // Time frame, Sort and Color.
            if (historyOverlay.Visibility == Visibility.Visible) return () => HistoryShow_Click(null, null);
            if (plusOverlay.Visibility == Visibility.Visible) return () => PlusApply_Click(null, null);
            if (timeFrameOverlay.Visibility == Visibility.Visible) return () => TimeFrameApply_Click(null, null);
            if (sortOverlay.Visibility == Visibility.Visible) return () => SortApply_Click(null, null);
            if (colorOverlay.Visibility == Visibility.Visible) return () => ColorApply_Click(null, null);
            return null;
        }
        // Buttons, pickers, drop-downs, the colour field and calendar fields keep their own Enter.
        private bool KeepsEnter(DependencyObject source)
        {
            bool own = false;
            for (var d = source; d != null; d = d is System.Windows.Media.Visual || d is System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(d) : System.Windows.LogicalTreeHelper.GetParent(d))
            {
                if (d is Button || d is Selector || d is CyleNia.TIProGUI.ModernTheme.McDateTimePicker) own = true;
                if (d == colorCard && source is TextBox) own = true;
                if (d == historyCard || d == plusCard || d == timeFrameCard || d == sortCard || d == colorCard) return own;
            }
            return false;
        }
        // A picker's floating strip, so the refresh keeps its place and the lock fits it.
        public CyleNia.TIProGUI.ModernCard.CardWindow PickerWindow(string kind)
        {
            CyleNia.TIProGUI.ModernCard.OverlayCard card;
            return _pickerCards.TryGetValue(kind, out card) ? card.Window : null;
        }
        public bool PickerFloating(string kind)
        {
            CyleNia.TIProGUI.ModernCard.OverlayCard card;
            return _pickerCards.TryGetValue(kind, out card) && card.IsFloating;
        }

        // The surfaces below are built on first use.
        public bool OverlaysMade { get { return _overlaysMade; } }
        /// <summary>
        /// Every part lookup goes through here and builds the overlays first. The result is null
        /// when the template has no part of that name or the part is not a T.
        /// </summary>
        private T Overlay<T>(string name) where T : class
        {
            MakeOverlays();
            object part;
            _overlayParts.TryGetValue(name, out part);
            return part as T;
        }
        // Builds the surfaces once and registers their named parts with the view.
        private void MakeOverlays()
        {
            // _overlaysMaking stops re-entry: if applying the template reads a part, that nested
            // call returns at once instead of building again. The part it reads may then still be
            // null.
            if (_overlaysMade || _overlaysMaking) return;
            _overlaysMaking = true;
            try
            {
                // The deck is made visible before ApplyTemplate, then each listed name is looked
                // up in its template. Names the template lacks are skipped.
                overlayDeck.Visibility = Visibility.Visible;
                overlayDeck.ApplyTemplate();
                foreach (string name in OverlayNames)
                {
                    object part = overlayDeck.Template.FindName(name, overlayDeck);
                    if (part == null) continue;
                    _overlayParts[name] = part;
                    // Registering the part in the view's name scope lets base FindName on the view
                    // resolve it.
                    RegisterName(name, part);
                }
            }
            finally { _overlaysMaking = false; }
            // _overlaysMade is set before OnOverlaysMade. Wiring code that reads parts then
            // returns early from MakeOverlays instead of building and registering the names a
            // second time.
            _overlaysMade = true;
            OnOverlaysMade();
        }
        // Looking up a part of the surfaces builds them first.
        public new object FindName(string name)
        {
            if (!_overlaysMade && Array.IndexOf(OverlayNames, name) >= 0) MakeOverlays();
            return base.FindName(name);
        }
        private void OnOverlaysMade()
        {
            // Runs once per view after the parts exist. It wires the share and actions cards and
            // attaches the picker cards. The card lock is attached here only if a rail lock
            // already exists.
            WireCollaborate();
            InitActions();
            InitOverlayCards();
            ShowTopListOverlays();
            ShowMultiStrategyOverlays();
            SyncRailDisplayChoice();
            if (_railLock != null) AttachCardLock();
        }

        /// <summary>
        /// Each part property below builds the whole deck on first read. Reading one from a path
        /// that should not build it, such as a close or a visibility check, needs an _overlaysMade
        /// guard like the one in HideLinkPicker.
        /// </summary>
        internal System.Windows.Controls.Grid railOverlay { get { return Overlay<System.Windows.Controls.Grid>("railOverlay"); } }
        internal System.Windows.Controls.Border railCard { get { return Overlay<System.Windows.Controls.Border>("railCard"); } }
        internal System.Windows.Controls.RadioButton railEdgeRight { get { return Overlay<System.Windows.Controls.RadioButton>("railEdgeRight"); } }
        internal System.Windows.Controls.RadioButton railEdgeLeft { get { return Overlay<System.Windows.Controls.RadioButton>("railEdgeLeft"); } }
        internal System.Windows.Controls.RadioButton railEdgeTop { get { return Overlay<System.Windows.Controls.RadioButton>("railEdgeTop"); } }
        internal System.Windows.Controls.RadioButton railEdgeBottom { get { return Overlay<System.Windows.Controls.RadioButton>("railEdgeBottom"); } }
        internal System.Windows.Controls.RadioButton railShowAlways { get { return Overlay<System.Windows.Controls.RadioButton>("railShowAlways"); } }
        internal System.Windows.Controls.RadioButton railShowAutoHide { get { return Overlay<System.Windows.Controls.RadioButton>("railShowAutoHide"); } }
        internal System.Windows.Controls.RadioButton railShowMenu { get { return Overlay<System.Windows.Controls.RadioButton>("railShowMenu"); } }
        internal System.Windows.Controls.TextBlock railShowNote { get { return Overlay<System.Windows.Controls.TextBlock>("railShowNote"); } }
        internal System.Windows.Controls.Grid plusOverlay { get { return Overlay<System.Windows.Controls.Grid>("plusOverlay"); } }
        internal System.Windows.Controls.Border plusCard { get { return Overlay<System.Windows.Controls.Border>("plusCard"); } }
        internal System.Windows.Controls.StackPanel plusChoices { get { return Overlay<System.Windows.Controls.StackPanel>("plusChoices"); } }
        internal System.Windows.Controls.StackPanel plusSidePanel { get { return Overlay<System.Windows.Controls.StackPanel>("plusSidePanel"); } }
        internal System.Windows.Controls.RadioButton plusSideLeft { get { return Overlay<System.Windows.Controls.RadioButton>("plusSideLeft"); } }
        internal System.Windows.Controls.RadioButton plusSideRight { get { return Overlay<System.Windows.Controls.RadioButton>("plusSideRight"); } }
        internal System.Windows.Controls.StackPanel plusBackgroundPanel { get { return Overlay<System.Windows.Controls.StackPanel>("plusBackgroundPanel"); } }
        internal System.Windows.Controls.RadioButton plusBgCard { get { return Overlay<System.Windows.Controls.RadioButton>("plusBgCard"); } }
        internal System.Windows.Controls.RadioButton plusBgRow { get { return Overlay<System.Windows.Controls.RadioButton>("plusBgRow"); } }
        internal System.Windows.Controls.RadioButton plusBgBlack { get { return Overlay<System.Windows.Controls.RadioButton>("plusBgBlack"); } }
        internal System.Windows.Controls.Grid historyOverlay { get { return Overlay<System.Windows.Controls.Grid>("historyOverlay"); } }
        internal System.Windows.Controls.Border historyCard { get { return Overlay<System.Windows.Controls.Border>("historyCard"); } }
        internal System.Windows.Controls.Button btnHistoryShow { get { return Overlay<System.Windows.Controls.Button>("btnHistoryShow"); } }
        internal System.Windows.Controls.TextBlock txtHistoryError { get { return Overlay<System.Windows.Controls.TextBlock>("txtHistoryError"); } }
        internal System.Windows.Controls.TextBlock txtHistoryNote { get { return Overlay<System.Windows.Controls.TextBlock>("txtHistoryNote"); } }
        internal System.Windows.Controls.RadioButton histLive { get { return Overlay<System.Windows.Controls.RadioButton>("histLive"); } }
        internal System.Windows.Controls.RadioButton histToday { get { return Overlay<System.Windows.Controls.RadioButton>("histToday"); } }
        internal System.Windows.Controls.RadioButton histYesterday { get { return Overlay<System.Windows.Controls.RadioButton>("histYesterday"); } }
        internal System.Windows.Controls.RadioButton histDays { get { return Overlay<System.Windows.Controls.RadioButton>("histDays"); } }
        internal System.Windows.Controls.TextBox txtDays { get { return Overlay<System.Windows.Controls.TextBox>("txtDays"); } }
        internal System.Windows.Controls.RadioButton histBetween { get { return Overlay<System.Windows.Controls.RadioButton>("histBetween"); } }
        internal CyleNia.TIProGUI.ModernTheme.McDateTimePicker pickFrom { get { return Overlay<CyleNia.TIProGUI.ModernTheme.McDateTimePicker>("pickFrom"); } }
        internal CyleNia.TIProGUI.ModernTheme.McDateTimePicker pickTo { get { return Overlay<CyleNia.TIProGUI.ModernTheme.McDateTimePicker>("pickTo"); } }
        internal System.Windows.Controls.Grid dockOverlay { get { return Overlay<System.Windows.Controls.Grid>("dockOverlay"); } }
        internal System.Windows.Controls.Border dockCard { get { return Overlay<System.Windows.Controls.Border>("dockCard"); } }
        internal System.Windows.Controls.TextBlock txtDockStatus { get { return Overlay<System.Windows.Controls.TextBlock>("txtDockStatus"); } }
        internal System.Windows.Controls.StackPanel dockChoices { get { return Overlay<System.Windows.Controls.StackPanel>("dockChoices"); } }
        internal System.Windows.Controls.Grid viewOverlay { get { return Overlay<System.Windows.Controls.Grid>("viewOverlay"); } }
        internal System.Windows.Controls.Border viewCard { get { return Overlay<System.Windows.Controls.Border>("viewCard"); } }
        internal System.Windows.Controls.RadioButton viewGrid { get { return Overlay<System.Windows.Controls.RadioButton>("viewGrid"); } }
        internal System.Windows.Controls.RadioButton viewTreemap { get { return Overlay<System.Windows.Controls.RadioButton>("viewTreemap"); } }
        internal System.Windows.Controls.RadioButton viewScatter { get { return Overlay<System.Windows.Controls.RadioButton>("viewScatter"); } }
        internal System.Windows.Controls.RadioButton viewRace { get { return Overlay<System.Windows.Controls.RadioButton>("viewRace"); } }
        internal System.Windows.Controls.RadioButton viewCards { get { return Overlay<System.Windows.Controls.RadioButton>("viewCards"); } }
        internal System.Windows.Controls.RadioButton viewCharts { get { return Overlay<System.Windows.Controls.RadioButton>("viewCharts"); } }
        internal CyleNia.TIProGUI.ModernTheme.ColorLockButton colorLock { get { return Overlay<CyleNia.TIProGUI.ModernTheme.ColorLockButton>("colorLock"); } }
        internal System.Windows.Controls.Grid timeFrameOverlay { get { return Overlay<System.Windows.Controls.Grid>("timeFrameOverlay"); } }
        internal System.Windows.Controls.Border timeFrameCard { get { return Overlay<System.Windows.Controls.Border>("timeFrameCard"); } }
        internal System.Windows.Controls.TextBlock txtTfError { get { return Overlay<System.Windows.Controls.TextBlock>("txtTfError"); } }
        internal System.Windows.Controls.TextBlock txtTfNote { get { return Overlay<System.Windows.Controls.TextBlock>("txtTfNote"); } }
        internal System.Windows.Controls.RadioButton tfMarket { get { return Overlay<System.Windows.Controls.RadioButton>("tfMarket"); } }
        internal System.Windows.Controls.Grid collaborateOverlay { get { return Overlay<System.Windows.Controls.Grid>("collaborateOverlay"); } }
        internal CyleNia.TIProGUI.ModernCollaborate.CollaborateView collaborate { get { return Overlay<CyleNia.TIProGUI.ModernCollaborate.CollaborateView>("collaborate"); } }
        internal System.Windows.Controls.Grid actionsOverlay { get { return Overlay<System.Windows.Controls.Grid>("actionsOverlay"); } }
        internal CyleNia.TIProGUI.ModernActions.ActionsCardView actionsCard { get { return Overlay<CyleNia.TIProGUI.ModernActions.ActionsCardView>("actionsCard"); } }
        internal System.Windows.Controls.Grid extraOverlay { get { return Overlay<System.Windows.Controls.Grid>("extraOverlay"); } }
        internal System.Windows.Controls.ContentPresenter extraOverlayHost { get { return Overlay<System.Windows.Controls.ContentPresenter>("extraOverlayHost"); } }
        internal LinkChannelOverlay linkOverlay { get { return Overlay<LinkChannelOverlay>("linkOverlay"); } }
    }
}
