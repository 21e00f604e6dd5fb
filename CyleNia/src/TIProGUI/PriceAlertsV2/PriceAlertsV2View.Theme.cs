using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The window's theme: one segmented control, every palette, and a scope switch that can wear a theme of its
    /// own. The choice lands in the window's resources, where every brush the window resolved recolours itself.
    /// </summary>
    public partial class PriceAlertsV2View
    {
        /// <summary>The colours the window is showing now: its own when it has one, else the shared one.</summary>
        public ModernPalette ThemePalette => ModernThemeService.PaletteFor(Resources);

        /// <summary>True when this window carries a theme of its own.</summary>
        public bool HasOwnTheme => ModernThemeService.HasOwn(Resources);

        /// <summary>The window's own palette name, if it has one.</summary>
        public string OwnThemeName => ModernThemeService.OwnPalette(Resources)?.Name;

        /// <summary>The window's own accent name (null when it has none).</summary>
        public string OwnAccentName { get { var c = ModernThemeService.OwnAccent(Resources); return c.HasValue ? ModernAccent.Of(c.Value)?.Name : null; } }

        /// <summary>
        /// Builds one pill per palette in ThemesInOrder; SyncTheme relies on _themeButtons keeping
        /// that same order and count.
        /// </summary>
        private void BuildThemeControls(Style pill)
        {
            foreach (var palette in ThemesInOrder)
            {
                // A per-iteration copy, so each button's handler applies its own palette.
                var chosen = palette;
                var swatch = new Border
                {
                    Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Margin = new Thickness(0, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center, Background = palette["SurfaceBrush"],
                    BorderBrush = palette["LineHoverBrush"], BorderThickness = new Thickness(1)
                };
                var content = new StackPanel { Orientation = Orientation.Horizontal };
                content.Children.Add(swatch);
                content.Children.Add(new TextBlock { Text = palette.Name, VerticalAlignment = VerticalAlignment.Center });
                var button = new RadioButton { Style = pill, Content = content, GroupName = "PriceAlertsTheme", Focusable = false, Margin = new Thickness(0, 0, 4, 0) };
                AutomationProperties.SetName(button, palette.Name);
                AutomationProperties.SetAutomationId(button, "Theme" + palette.Name.Replace(" ", ""));
                // Ignored while SyncTheme sets the checks, so showing the current theme never
                // counts as a choice.
                button.Checked += (s, e) => { if (_syncing) return; ChooseTheme(chosen); SyncTheme(); };
                _themeButtons.Add(button);
                ThemeBar.Children.Add(button);
            }

            _scopeAll = new RadioButton { Style = pill, Content = "All windows", GroupName = "PriceAlertsThemeScope", Focusable = false, Margin = new Thickness(0, 0, 4, 0), ToolTip = "The theme is shared: every modern window follows it" };
            _scopeOwn = new RadioButton { Style = pill, Content = "This window only", GroupName = "PriceAlertsThemeScope", Focusable = false, ToolTip = "This window keeps a theme of its own, saved with it" };
            // The scope pills obey the same _syncing guard as the theme pills.
            _scopeAll.Checked += (s, e) => { if (!_syncing) { SetThemeScope(false); SyncTheme(); } };
            _scopeOwn.Checked += (s, e) => { if (!_syncing) { SetThemeScope(true); SyncTheme(); } };
            ThemeScopeBar.Children.Add(_scopeAll);
            ThemeScopeBar.Children.Add(_scopeOwn);
            _cardLockToggle = new ColorLockButton { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            ThemeScopeBar.Children.Add(_cardLockToggle);
        }

        /// <summary>Shows the colours that are in force. Programmatic work, so it cannot stand in for a choice.</summary>
        private void SyncTheme()
        {
            // Saves and restores the flag instead of clearing it, so a nested call inside another
            // sync leaves the outer guard on.
            var was = _syncing; _syncing = true;
            var palette = ThemePalette; // read once
            // Buttons pair with ThemesInOrder by index and are matched by reference, so a palette
            // that is not in that list leaves every button unchecked.
            for (var i = 0; i < _themeButtons.Count; i++) _themeButtons[i].IsChecked = ReferenceEquals(ThemesInOrder[i], palette);
            (HasOwnTheme || _scopeOwnChoice ? _scopeOwn : _scopeAll).IsChecked = true;
            ThemeHint.Text = HasOwnTheme ? "Worn by this window alone, and kept with it. The other windows keep the shared theme."
                : _scopeOwnChoice ? "A theme picked here is this window's alone, and kept with it. The other windows keep the shared theme."
                : "Shared by every modern window: Alert, Top List, chart and this one.";
            _syncing = was;
        }

        /// <summary>
        /// Applies a theme. Alone it changes the shared theme every other window wears; with this window's own
        /// scope on, it changes only this window.
        /// </summary>
        public void ChooseTheme(ModernPalette palette)
        {
            if (palette == null) return; // keep what is showing
            // With the own scope, the window's accent is kept; when switching from shared, the
            // accent now resolved is copied, so the colours only change by palette.
            if (_scopeOwnChoice || HasOwnTheme)
            {
                // Picking the palette already worn does nothing, so no redraw or display-changed
                // event fires.
                if (HasOwnTheme && ReferenceEquals(palette, ThemePalette)) return;
                var accent1 = HasOwnTheme ? ModernThemeService.OwnAccent(Resources) : ModernThemeService.AccentFor(Resources);
                ModernThemeService.SetOwn(Resources, palette, accent1);
                ThemeApplied();
                return;
            }
            if (ReferenceEquals(palette, ThemePalette)) return;
            ModernThemeService.Set(palette); // the accent stays with the shared theme
            ThemeApplied();
        }

        /// <summary>
        /// Stores the wish first, so choosing "this window only" is kept even when nothing changes
        /// yet; an own theme begins as a copy of what is showing.
        /// </summary>
        public void SetThemeScope(bool own)
        {
            _scopeOwnChoice = own;
            if (own == HasOwnTheme) return;
            if (own) ModernThemeService.SetOwn(Resources, ThemePalette, ModernThemeService.AccentFor(Resources));
            else ModernThemeService.ClearOwn(Resources);
            ThemeApplied();
        }

        /// <summary>
        /// Names match ignoring case and surrounding spaces, and palette names may also drop their
        /// inner spaces ("Deep Blue" matches "deepblue"). An unknown name goes through as null.
        /// </summary>
        public void SetOwnTheme(string paletteName, string accentName)
        {
            var palette = string.IsNullOrWhiteSpace(paletteName) ? null
                : ModernPalette.All.FirstOrDefault(p => string.Equals(p.Name, paletteName.Trim(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.Name.Replace(" ", ""), paletteName.Trim(), StringComparison.OrdinalIgnoreCase));
            var accent = string.IsNullOrWhiteSpace(accentName) ? null
                : ModernAccent.All.FirstOrDefault(a => string.Equals(a.Name, accentName.Trim(), StringComparison.OrdinalIgnoreCase));
            ModernThemeService.SetOwn(Resources, palette, accent?.Color);
            // Only recolours; unlike ThemeApplied it raises no display-changed event.
            RefreshColors();
        }

        private void ThemeApplied() { RefreshColors(); RaiseDisplayChanged(); }

        public bool ColorsLocked => ColorLock.IsLocked(Resources);

        /// <summary>Flips the colour lock from code, exactly like the toolbar toggle.</summary>
        public void ToggleColorLock() { SetThemeScope(!ColorsLocked); SyncTheme(); }

        /// <summary>Wires the Color panel's own toggle and keeps the Actions-rail lock in step with it.</summary>
        private void AttachColorLock()
        {
            // Detaching first lets this run again without wiring a second set of handlers.
            DetachColorLock();
            _cardLock = ColorLock.Attach(_cardLockToggle, Resources,
                own => { SetThemeScope(own); SyncTheme(); });
            UpdateRailLock();
            // Any change of lock state, from either toggle or from code, redraws the rail button
            // and the theme pills.
            _railLock = ColorLock.Watch(Resources, () => { UpdateRailLock(); SyncTheme(); });
        }

        private void DetachColorLock()
        {
            _cardLock?.Dispose();
            _railLock?.Dispose();
            // Cleared so a later detach does not dispose them twice.
            _cardLock = _railLock = null;
        }

        private void UpdateRailLock()
        {
            var own = ColorsLocked;
            btnRailColorLock.Content = ColorLock.Label(own);
            AlertV2.AwRail.SetGlyph(btnRailColorLock, ColorLock.Glyph(own));
            AlertV2.AwRail.SetDescription(btnRailColorLock, ColorLock.Description(own));
        }
    }
}
