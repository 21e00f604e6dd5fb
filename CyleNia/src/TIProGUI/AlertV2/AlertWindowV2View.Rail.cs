/*
 * Runs the window's side rail: how it is shown (always, sliding off its edge until the pointer
 * brings it back, or replaced by a right-click menu), the menu built from the rail's own buttons,
 * and the colour lock that switches the window between colours of its own and the application's.
 * InitRailDisplay hooks the size, right-click, load and pointer events, and both right-click paths
 * end in OpenRailMenu, which builds a fresh menu each time. The display radio buttons feed
 * ChooseRailDisplay, guarded by _railPickerBuilding so SyncRailDisplayChoice can set them without
 * looping back. The rail's lock button and the colour card's lock are wired together by
 * AttachColorLock.
 */
namespace CyleNia.TIProGUI.AlertV2 {
    using System;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;

    public partial class AlertWindowV2View {

        #region Side nav

        private void InitRailDisplay() {
            // The auto-hider is handed ApplyRail(true) to call back, so its changes re-lay the
            // rail with animation.
            _autoHide = new AlertRailAutoHider(() => ApplyRail(true));
            rail.RenderTransform = _railSlide;
            SizeChanged += (s, e) => { if (e.WidthChanged) UpdateRailNarrow(); };
            // A right-click anywhere in the content opens the rail menu, except over text inputs,
            // which keep their own menu; marking the event handled keeps the ContextMenuOpening
            // path below from opening a second one.
            contentArea.MouseRightButtonUp += (s, e) => {
                if (e.Handled || AlertRailMenu.IsOverTextInput(e.OriginalSource as DependencyObject)) return;
                e.Handled = true;
                OpenRailMenu();
            };
            contentArea.ContextMenuOpening += (s, e) => {
                if (AlertRailMenu.IsOverTextInput(e.OriginalSource as DependencyObject)) return;
                e.Handled = true;
                OpenRailMenu();
            };
            Loaded += (s, e) => UpdateRailSurf();
            // Rechecks the surfing button whenever the pointer reaches the rail while that button
            // is not showing.
            rail.MouseEnter += (s, e) => { if (btnRailSurf.Visibility != Visibility.Visible) UpdateRailSurf(); };
        }

        /// <summary>
        /// Sorts rail tags into the menu's groups 0 to 3; a tag not listed here gives -1.
        /// </summary>
        private static int RailGroupOf(string tag) {
            switch (tag) {
                case "configure": case "timeframe": case "colorlock": case "history":
                case "actions": case "sort": case "view": case "scorebar": case "symbolplus": case "colors":
                    return 0;
                case "oddsmaker": case "stockrace": case "moneymachine": return 1;
                case "duplicate": case "surfing": case "link": case "dock": case "collaborate": case "clear": return 2;
                case "saveas": case "savedefault": case "removedefault": return 3;
                default: return -1;
            }
        }

        public ContextMenu BuildRailMenu() {
            // Refreshes the surfing button first, since the entries are read off the rail's
            // buttons as they stand; the view entry then gets its choices as a submenu.
            UpdateRailSurf();
            var entries = AlertRailMenu.Entries(railItems.Children.OfType<Button>(), RailGroupOf);
            foreach (var e in entries) if (e.Tag == "view") e.Choices = ViewChoices();
            var menu = AlertRailMenu.Build(entries,
                tag => RailAction(tag),
                _railDisplay,
                display => ChooseRailDisplay(display),
                (Style)FindResource("Mc.Menu"),
                (Style)FindResource("Mc.MenuItem"),
                (Style)FindResource("Mc.MenuSeparator"),
                WindowCommands());
            menu.FontFamily = FontFamily;
            menu.FontSize = FontSize;
            return menu;
        }

        private void OpenRailMenu() {
            // Only one rail menu is open at a time; a second right-click while it is open does
            // nothing.
            if (_railMenu != null && _railMenu.IsOpen) return;
            var menu = BuildRailMenu();
            menu.PlacementTarget = contentArea;
            menu.Placement = PlacementMode.MousePoint;
            // Clears the field only if it still holds this menu, so a newer menu is never
            // forgotten by an older one closing.
            menu.Closed += (s, e) => { if (ReferenceEquals(_railMenu, menu)) _railMenu = null; };
            _railMenu = menu;
            menu.IsOpen = true;
        }

        // --- Positioning -------------------------------------------------

        private void ApplyRailDisplay(double thickness, bool animate) {
            // Menu mode collapses the rail; AutoHide slides it off by its edge's offset unless
            // revealed, and a missing hider counts as not revealed. The slide animates only in
            // AutoHide.
            var display = EffectiveRailDisplay;
            rail.Visibility = display == AlertRailDisplay.Menu ? Visibility.Collapsed : Visibility.Visible;
            var hidden = display == AlertRailDisplay.AutoHide && (_autoHide == null || !_autoHide.Revealed);
            AlertRailSlide.Apply(_railSlide,
                hidden ? AlertRailSlide.HiddenOffset(_railEdge, thickness) : new Vector(0, 0),
                animate && display == AlertRailDisplay.AutoHide);
        }

        private void AutoHidePointerEntered() { if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerEntered(); }
        private void AutoHidePointerLeft() { if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerLeft(); }

        private bool RailHiddenNow { get { return EffectiveRailDisplay == AlertRailDisplay.AutoHide && !_autoHide.Revealed; } }

        private void SyncRailDisplayChoice() {
            if (!_overlaysMade) return;
            // Restores the flag's earlier value rather than false, so a sync inside another build
            // keeps that build's guard up.
            var wasBuilding = _railPickerBuilding;
            _railPickerBuilding = true;
            try {
                railShowAlways.IsChecked = _railDisplay == AlertRailDisplay.Shown;
                railShowAutoHide.IsChecked = _railDisplay == AlertRailDisplay.AutoHide;
                railShowMenu.IsChecked = _railDisplay == AlertRailDisplay.Menu;
            } finally {
                _railPickerBuilding = wasBuilding;
            }
            railShowNote.Text = _railDisplay == AlertRailDisplay.AutoHide
                ? "The panel slides out of the way, and comes back when the pointer rests at the edge it is on."
                : _railDisplay == AlertRailDisplay.Menu
                    ? "No panel: right-click anywhere in the window for everything it had, as in the classic windows."
                    : _railNarrow
                        ? "The panel stays where it is, but this window is narrow, so it steps aside until the window is wider. Right-click the window for the same things in a menu."
                        : "The panel stays where it is. Right-click the window for the same things in a menu.";
        }

        private void RailShow_Checked(object sender, RoutedEventArgs e) {
            // Ignores the checks made while syncing or before load; the button's Tag must be an
            // AlertRailDisplay name.
            if (_railPickerBuilding || !IsLoaded) return;
            AlertRailDisplay display;
            if (Enum.TryParse(((RadioButton)sender).Tag as string, out display)) ChooseRailDisplay(display);
        }

        public bool ColorsLocked { get { return ModernTheme.ColorLock.IsLocked(Resources); } }

        public void SetThemeScope(bool own) {
            _scopeOwnChoice = own;
            // Going own copies the colours currently in effect onto the window's resources, so
            // nothing looks different until one is changed; going back clears them to follow the
            // application.
            if (own != HasOwnTheme) {
                if (own) ModernTheme.ModernThemeService.SetOwn(Resources, ThemePalette, ThemeAccent);
                else ModernTheme.ModernThemeService.ClearOwn(Resources);
                OwnThemeApplied();                      // repaint before the menu shows the change
            }
            // With the colour card open, its scope and choice lists are rebuilt under
            // _buildingColors so their change handlers do not fire while being set.
            if (_draft != null) {
                _buildingColors = true;
                try {
                    ShowScopeChoice();
                    BuildThemeChoices();
                    BuildAccentChoices();
                } finally {
                    _buildingColors = false;
                }
                RefreshThemeParts();                    // repaint after, so the controls carry it
            }
        }

        // The lock is a switch with two values, so it is a toggle.
        public void ToggleColorLock() { SetThemeScope(!ColorsLocked); }

        private void RailAction(string tag) {
            // Three tags are handled inside the window; any other is passed out through
            // ActionRequested.
            if (tag == "colorlock") { ToggleColorLock(); return; }
            if (tag == "scorebar") { ToggleScoreBar(); return; }
            if (tag == "surfing") { OpenSurfCard(); return; }
            ActionRequested?.Invoke(tag);
        }

        // The card's lock button is there only once the overlays are made; the rail's
        // button follows the resources.
        private void AttachColorLock() {
            // Drops any earlier hooks first, so calling this again never leaves two watchers on
            // the resources.
            DetachColorLock();
            if (_overlaysMade) AttachCardLock();
            UpdateRailLock();
            // The watcher calls UpdateRailLock whenever the lock state on these resources changes.
            _railLock = ModernTheme.ColorLock.Watch(Resources, UpdateRailLock);
        }

        private void AttachCardLock() {
            // The card's lock is given SetThemeScope, the same path the rail's button takes
            // through ToggleColorLock.
            _cardLock = ModernTheme.ColorLock.Attach(colorLock, Resources, SetThemeScope);
        }

        private void DetachColorLock() {
            // Both are disposed and nulled, so detaching twice does nothing.
            _cardLock?.Dispose(); _railLock?.Dispose();
            _cardLock = _railLock = null;
        }

        private void UpdateRailLock() {
            // Label, glyph and description all follow the one lock value.
            var window = ColorsLocked;
            btnRailColorLock.Content = ModernTheme.ColorLock.Label(window);
            AwRail.SetGlyph(btnRailColorLock, ModernTheme.ColorLock.Glyph(window));
            AwRail.SetDescription(btnRailColorLock, ModernTheme.ColorLock.Description(window));
        }

        #endregion
    }
}
