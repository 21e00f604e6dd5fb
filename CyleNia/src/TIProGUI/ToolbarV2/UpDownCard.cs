/*
 * Builds a WPF card with one radio pill per up/down color scheme, plus two swatch buttons and a
 * "Use mine" pill for the user's own pair, all in one radio group. User choices go out through
 * ModernThemeService.SetUpDown. The service's Changed event comes back through OnChanged to Sync,
 * which repaints every chip and swatch and sets which pill is checked. The _syncing flag marks
 * those check changes made by code, so the Checked handlers do not write them back to the service.
 * The constructor registers the card's resources and subscribes, Unloaded undoes both, and Loaded
 * redoes them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// <summary>
    /// The Options card's colors row: one radio pill per up/down scheme,
    /// each showing that scheme's two colors, and below them the user's own
    /// pair as two swatches that can be pressed to choose a color.
    ///
    /// The card reads <see cref="ModernThemeService.UpDown"/> and writes the
    /// choice back through ModernThemeService.SetUpDown.
    ///
    /// The swatch buttons carry an AutomationProperties.Name so a screen
    /// reader gets a full sentence.
    /// </summary>
    public sealed class UpDownCard : UserControl
    {
        /// <summary>
        /// Raised when the color dialog for the user's own pair closes.
        /// </summary>
        public event Action OwnColorDialogClosed;

        /// <summary>
        /// Pills are kept in the order of UpDownScheme.All. Sync casts each pill's Tag to
        /// UpDownScheme and its Content to StackPanel, so every entry must be built that way.
        /// </summary>
        private readonly List<RadioButton> _pills = new List<RadioButton>();
        private readonly Button _ownUp;
        private readonly Button _ownDown;
        private readonly RadioButton _useMine;
        /// <summary>
        /// True while Sync sets IsChecked. Both Checked handlers return early then, so showing the
        /// service's state never sends a SetUpDown back.
        /// </summary>
        private bool _syncing;

        public UpDownCard()
        {
            Resources.MergedDictionaries.Add(new ModernControlStyles());
            FontFamily = new FontFamily("Segoe UI");
            FontSize = 12;
            SetResourceReference(ForegroundProperty, "TextBrush");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            Style pillStyle = (Style)FindResource("Mc.Pill");
            Style buttonStyle = (Style)FindResource("Mc.Button");

            StackPanel panel = new StackPanel { MinWidth = 250 };
            panel.Children.Add(Text("UP AND DOWN COLORS", "Mc.SectionLabel"));
            TextBlock sub = Text("Bullish and bearish, in every window that follows the toolbar's colors.", null, "TextMutedBrush");
            sub.TextWrapping = TextWrapping.Wrap;
            sub.Margin = new Thickness(0, 6, 0, 8);
            panel.Children.Add(sub);

            foreach (UpDownScheme scheme in UpDownScheme.All)
            {
                UpDownScheme chosen = scheme;
                StackPanel face = new StackPanel { Orientation = Orientation.Horizontal };
                // Sync tells the chips apart only by their Tag: index 0 gets the up color and any
                // other index gets the down color, so the order of these two calls decides only
                // where each color sits.
                face.Children.Add(Chip(0));                      // up
                face.Children.Add(Chip(1));                      // down
                face.Children.Add(new TextBlock { Text = scheme.Label, VerticalAlignment = VerticalAlignment.Center });
                RadioButton pill = new RadioButton
                {
                    Content = face,
                    GroupName = "ToolbarUpDown",
                    Style = pillStyle,
                    Tag = scheme,
                    Margin = new Thickness(0, 0, 0, 4),
                    HorizontalContentAlignment = HorizontalAlignment.Left
                };
                // Returns when Sync is running, or when the chosen scheme is already current, so
                // re-checking the active pill sends no change.
                pill.Checked += (_, e) =>
                {
                    if (_syncing) return;
                    if (ModernThemeService.UpDown.SchemeId == chosen.Id) return;
                    ModernThemeService.SetUpDown(ModernThemeService.UpDown.WithScheme(chosen.Id));
                };
                _pills.Add(pill);
                panel.Children.Add(pill);
            }

            TextBlock own = Text("Your own", null, "TextMutedBrush");
            own.Margin = new Thickness(0, 8, 0, 6);
            panel.Children.Add(own);

            StackPanel swatches = new StackPanel { Orientation = Orientation.Horizontal };
            swatches.Children.Add(new TextBlock { Text = "Up", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
            _ownUp = new Button { Style = buttonStyle, Width = 40, Height = 24, Padding = new Thickness(0), ToolTip = "Choose your own up color" };
            _ownUp.Click += (_, e) => PickOwn(true);
            AutomationProperties.SetName(_ownUp, "Your own up color");
            swatches.Children.Add(_ownUp);
            swatches.Children.Add(new TextBlock { Text = "Down", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 8, 0) });
            _ownDown = new Button { Style = buttonStyle, Width = 40, Height = 24, Padding = new Thickness(0), ToolTip = "Choose your own down color" };
            _ownDown.Click += (_, e) => PickOwn(false);
            AutomationProperties.SetName(_ownDown, "Your own down color");
            swatches.Children.Add(_ownDown);

            // Sharing the scheme pills' group name means that checking this pill unchecks
            // whichever scheme pill was on. Sync checks it exactly when the choice is custom.
            _useMine = new RadioButton
            {
                Content = "Use mine",
                GroupName = "ToolbarUpDown",
                Style = pillStyle,
                Margin = new Thickness(14, 0, 0, 0),
                ToolTip = "Use your own pair"
            };
            _useMine.Checked += (_, e) =>
            {
                // Only a switch away from a scheme sends WithScheme("custom"). When the choice is
                // already custom, this returns without writing.
                if (_syncing || ModernThemeService.UpDown.IsCustom) return;
                ModernThemeService.SetUpDown(ModernThemeService.UpDown.WithScheme("custom"));
            };
            swatches.Children.Add(_useMine);
            panel.Children.Add(swatches);

            TextBlock note = Text("A window with its padlock closed keeps its own colors.", null, "TextMutedBrush");
            note.TextWrapping = TextWrapping.Wrap;
            note.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(note);

            Border edge = new Border
            {
                Margin = new Thickness(0, 0, 10, 12),
                Padding = new Thickness(14, 12, 14, 12),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.38, BlurRadius = 14, ShadowDepth = 3, Direction = 270 },
                Child = panel
            };
            edge.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            edge.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            Content = edge;

            // Registering and syncing before subscribing means the card shows the current colors
            // as soon as it is built, even before any Changed event.
            ModernThemeService.Register(Resources);
            Sync();
            ModernThemeService.Changed += OnChanged;
            Unloaded += (_, e) => { ModernThemeService.Changed -= OnChanged; ModernThemeService.Unregister(Resources); };
            Loaded += (_, e) =>
            {
                // Loaded again after an unload: register and listen once more,
                // without doubling up, and show the current colors.
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                // The first Loaded also arrives after the constructor has already registered and
                // subscribed. Removing before adding is what keeps a single registration and a
                // single handler in that case too.
                ModernThemeService.Changed -= OnChanged;
                ModernThemeService.Changed += OnChanged;
                Sync();
            };
        }

        /// <summary>
        /// Style and brush are set as resource references, so they follow later changes to the
        /// merged or registered dictionaries. A null key leaves that property untouched.
        /// </summary>
        private static TextBlock Text(string text, string styleKey = null, string brushKey = null)
        {
            TextBlock block = new TextBlock { Text = text };
            if (styleKey != null) block.SetResourceReference(StyleProperty, styleKey);
            if (brushKey != null) block.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
            return block;
        }

        /// <summary>
        /// The up chip (index 0) gets a 3 px gap to the down chip, and the down chip gets 8 px
        /// before the scheme label. The index is kept in Tag for Sync.
        /// </summary>
        private static Border Chip(int index)
        {
            return new Border
            {
                Width = 18,
                Height = 12,
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(0, 0, index == 0 ? 3 : 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = index
            };
        }

        private void OnChanged(object sender, EventArgs e)
        {
            // Changed may be raised off the UI thread.
            if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke(new Action(Sync)); return; }
            // Reached on the UI thread. BeginInvoke only queues Sync, so the thread that raised
            // Changed does not wait for the repaint.
            Sync();
        }

        /// <summary>
        /// Redraws every face and sets which pill is checked.
        /// </summary>
        public void Sync()
        {
            // The previous value is restored instead of being cleared, so if Sync is entered again
            // during itself, the outer call's guard stays on until it finishes.
            bool was = _syncing;
            _syncing = true;
            try
            {
                UpDownChoice choice = ModernThemeService.UpDown;
                ModernPalette palette = ModernThemeService.Current;

                foreach (RadioButton pill in _pills)
                {
                    // A pill's chip colors come from its scheme together with the current palette,
                    // so the faces are repainted on every sync, not just when the choice changes.
                    UpDownPair shown = UpDownChoice.Shown((UpDownScheme)pill.Tag, palette);
                    foreach (Border chip in ((StackPanel)pill.Content).Children.OfType<Border>())
                        chip.Background = new SolidColorBrush((int)chip.Tag == 0 ? shown.Up : shown.Down);
                    // With a custom choice every scheme pill comes out unchecked, and the line
                    // after it checks "Use mine". Otherwise only the pill whose Id matches
                    // SchemeId is checked.
                    pill.IsChecked = !choice.IsCustom && ((UpDownScheme)pill.Tag).Id == choice.SchemeId;
                }

                _useMine.IsChecked = choice.IsCustom;
                // The swatches always show the stored custom pair, even while a scheme is the
                // active choice.
                _ownUp.Background = new SolidColorBrush(choice.Custom.Up);
                _ownDown.Background = new SolidColorBrush(choice.Custom.Down);
            }
            finally { _syncing = was; }
        }

        /// <summary>
        /// Opens a Windows Forms color dialog on the current custom color of one side.
        /// OwnColorDialogClosed is raised in the finally block, so it fires on OK, on cancel and
        /// when an exception is thrown.
        /// </summary>
        private void PickOwn(bool up)
        {
            UpDownPair current = ModernThemeService.UpDown.Custom;
            System.Windows.Media.Color was = up ? current.Up : current.Down;
            try
            {
                // Only R, G and B are passed, so the dialog starts from an opaque color. For
                // example, a stored custom up of alpha 128 and RGB 200,40,40 opens as opaque
                // 200,40,40.
                using (System.Windows.Forms.ColorDialog dialog = new System.Windows.Forms.ColorDialog
                {
                    FullOpen = true,
                    Color = System.Drawing.Color.FromArgb(was.R, was.G, was.B)
                })
                {
                    // Cancelling leaves the stored colors unchanged. The return still runs the
                    // finally block.
                    if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                    // FromRgb builds an opaque color, so any alpha the stored custom color had is
                    // not carried over to the picked one.
                    System.Windows.Media.Color picked = System.Windows.Media.Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
                    // Only the edited side is passed; the other argument is null.
                    ModernThemeService.SetUpDown(up
                        ? ModernThemeService.UpDown.WithCustom(picked, null)
                        : ModernThemeService.UpDown.WithCustom(null, picked));
                }
            }
            finally { OwnColorDialogClosed?.Invoke(); }
        }
    }
}
