using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Data;
using System.Windows.Automation;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ChartV2 {
    /// <summary>The alert strip under the chart.
    ///
    /// Lists the alerts for the current symbol. The strip's header shows the symbol, the
    /// alert count and a repeat-window button: a symbol may alert again only after that
    /// many minutes have passed.
    ///
    /// Each row shows a direction bar, an icon, the time, the description and the price.
    /// Hovering a row highlights it, new rows flash, and clicking a row moves the chart to
    /// that alert. The ✕ asks the shell to hide the strip.</summary>
    public sealed class AlertStrip : Border {

        /// <summary>How long a new row stays highlighted, in seconds.</summary>
        public const double FlashSeconds = 3;

        /// <summary>The shared button look.</summary>
        readonly Style _buttonStyle;

        /// <summary>The shared context-menu look, so every menu in the chart
        /// shares one flat border instead of the default menu chrome.</summary>
        readonly Style _menuStyle;

        /// <summary>The shared flat menu items, for the same reason.</summary>
        readonly Style _menuItemStyle;

        /// <summary>The menu separator look.</summary>
        readonly Style _separatorStyle;

        /// <summary>This strip's repeat-alert window in minutes; owned by the shell.</summary>
        int _repeatMinutes;

        /// <summary>The repeat window, shown on its button. Click → preset menu.</summary>
        readonly Button _repeatButton;

        /// <summary>Hide the strip again.</summary>
        readonly Button _closeButton;

        /// <summary>New-row flash animations still running.</summary>
        int _flashing;

        readonly TextBlock _title = new TextBlock();
        readonly TextBlock _symbolText = new TextBlock();
        readonly TextBlock _countText = new TextBlock();
        readonly TextBlock _empty = new TextBlock { Margin = new Thickness(12, 8, 12, 8) };
        readonly StackPanel _rows = new StackPanel();
        readonly ScrollViewer _scroll = new ScrollViewer();

        /// <summary>The rows actually shown, so a row click maps back to its alert.</summary>
        readonly List<ChartAlert> _shown = new List<ChartAlert>();

        public AlertStrip(Style buttonStyle, Style menuStyle, Style menuItemStyle, Style separatorStyle) {
            _buttonStyle = buttonStyle;
            _menuStyle = menuStyle;
            _menuItemStyle = menuItemStyle;
            _separatorStyle = separatorStyle;
            AutomationProperties.SetAutomationId(this, "AlertStrip");
            SetResourceReference(BackgroundProperty, "BgBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(0, 1, 0, 0);
            _title.Text = "ALERTS";
            _title.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            _title.FontWeight = FontWeights.SemiBold;
            _title.VerticalAlignment = VerticalAlignment.Center;
            _title.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _symbolText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            _symbolText.FontWeight = FontWeights.SemiBold;
            _symbolText.Margin = new Thickness(8, 0, 0, 0);
            _symbolText.VerticalAlignment = VerticalAlignment.Center;
            _symbolText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _countText.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            _countText.Margin = new Thickness(10, 0, 0, 0);
            _countText.VerticalAlignment = VerticalAlignment.Center;
            _countText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            _repeatButton = new Button {
                Padding = new Thickness(8, 2, 8, 2), Focusable = false,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "How often the same symbol may alert again before the strip shows it",
            };
            _closeButton = new Button {
                Content = "✕", Padding = new Thickness(7, 2, 7, 2), Focusable = false,
                Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Hide the alert strip",
            };
            // A null style leaves both buttons with the default button look. The same holds for
            // the menu, item and separator styles below.
            if (_buttonStyle != null) { _repeatButton.Style = _buttonStyle; _closeButton.Style = _buttonStyle; }
            _repeatButton.SetResourceReference(Button.FontSizeProperty, "Cv.Font11");
            _closeButton.SetResourceReference(Button.FontSizeProperty, "Cv.Font11");
            AutomationProperties.SetAutomationId(_repeatButton, "AlertStripRepeat");
            AutomationProperties.SetAutomationId(_closeButton, "AlertStripClose");
            // A fresh menu is built on every click, so the check mark reflects the current window.
            _repeatButton.Click += delegate {
                ContextMenu m = BuildRepeatMenu();
                m.PlacementTarget = _repeatButton;
                m.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
                m.IsOpen = true;
            };
            _closeButton.Click += delegate {
                var h = CloseRequested;
                if (h != null) { h(); }
            };
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            bar.Children.Add(_title);
            bar.Children.Add(_symbolText);
            bar.Children.Add(_countText);
            // Both panels share the header grid's single cell, so the buttons stay right-aligned
            // over the left-hand title, symbol and count.
            var trailing = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            trailing.Children.Add(_repeatButton);
            trailing.Children.Add(_closeButton);
            var header = new Grid { Margin = new Thickness(10, 4, 8, 4) };
            header.Children.Add(bar);
            header.Children.Add(trailing);
            // Each row's time and price columns share a size group, so times and prices line up
            // down the list whatever each row's text width. This only works while the row grids
            // sit under this shared-size scope.
            Grid.SetIsSharedSizeScope(_rows, true);
            _empty.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            _empty.TextWrapping = TextWrapping.Wrap;
            _empty.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var body = new StackPanel();
            body.Children.Add(_empty);
            body.Children.Add(_rows);
            _scroll.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            _scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            _scroll.Content = body;
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            Grid.SetRow(header, 0); Grid.SetRow(_scroll, 1);
            grid.Children.Add(header); grid.Children.Add(_scroll);
            Child = grid;
            // The button gets its label before the first layout. At this point it reads "Every
            // alert", since _repeatMinutes is still 0.
            ShowRepeat();
            // The strip starts empty, so the placeholder line and a blank count show before the
            // first Show call.
            Show(new ChartAlert[0], null, "");
        }

        /// <summary>A row was clicked: the shell moves the chart to that alert.</summary>
        public event Action<ChartAlert> AlertClicked;

        /// <summary>The repeat window was changed from the preset menu.</summary>
        public event Action<int> RepeatChanged;

        /// <summary>The ✕ was pressed: the shell hides the strip.</summary>
        public event Action CloseRequested;

        /// <summary>The symbol the rows belong to.</summary>
        public string Symbol {
            get { return _symbolText.Text; }
            set { _symbolText.Text = value ?? ""; }
        }

        /// <summary>The repeat window; owned and persisted by the shell.</summary>
        public int RepeatMinutes {
            get { return _repeatMinutes; }
            // Setting this from the shell only updates the button and never raises RepeatChanged.
            // Only a menu choice does that, so the shell's own writes do not echo back to it.
            set { _repeatMinutes = value; ShowRepeat(); }
        }

        /// <summary>How many rows are shown.</summary>
        public int RowCount { get { return _shown.Count; } }

        /// <summary>The alert behind one shown row.</summary>
        public ChartAlert AlertAt(int index) { return _shown[index]; }

        /// <summary>One shown row's text in order: time, description, price.</summary>
        public string RowText(int index) {
            ChartAlert a = _shown[index];
            // The price is left out when it is zero or less, and Trim drops the trailing spaces
            // this leaves. The result matches what the row itself displays.
            return (a.TimeText + "  " + a.Description + "  " + (a.Price > 0 ? QuoteText.Price(a.Price) : "")).Trim();
        }

        /// <summary>The empty-row text shown right now, or "" while rows show.</summary>
        public string EmptyText { get { return _empty.Visibility == Visibility.Visible ? _empty.Text : ""; } }

        /// <summary>The count text.</summary>
        public string CountText { get { return _countText.Text; } }

        /// <summary>New-row flash animations still running.</summary>
        public int FlashingCount { get { return _flashing; } }

        /// <summary>The repeat-window button.</summary>
        public Button RepeatButton { get { return _repeatButton; } }

        /// <summary>The ✕ close button.</summary>
        public Button CloseButton { get { return _closeButton; } }

        /// <summary>Rebuild the rows from scratch.
        /// Rows whose id is in <paramref name="freshIds"/> get the flash animation.</summary>
        /// <param name="emptyText">Shown when nothing qualifies; ""/null keeps
        /// the plain "no alerts yet" line.</param>
        public void Show(IList<ChartAlert> alerts, ICollection<string> freshIds, string emptyText) {
            _shown.Clear();
            _rows.Children.Clear();
            // A rebuild drops the old rows, so their flashes no longer count. Any of their fades
            // that finish later are absorbed by the clamp in the Completed handler.
            _flashing = 0;
            if (alerts != null) {
                foreach (ChartAlert a in alerts) {
                    _shown.Add(a);
                    // Rows are added in the order given, so _shown indexes match the visual order
                    // used by AlertAt, RowText and ClickRow. A null freshIds means no row flashes.
                    _rows.Children.Add(BuildRow(a, freshIds != null && freshIds.Contains(a.Id)));
                }
            }
            // The count is blank when there are no rows, so the header does not say "0 alerts".
            // Exactly one row reads "1 alert".
            _countText.Text = _shown.Count == 0 ? "" : _shown.Count + (_shown.Count == 1 ? " alert" : " alerts");
            // Symbol is read at the time of this call. If Symbol is changed afterwards, the
            // placeholder still names the old symbol until Show runs again.
            _empty.Text = string.IsNullOrEmpty(emptyText) ? "No alerts for " + (string.IsNullOrEmpty(Symbol) ? "this symbol" : Symbol) + " yet today." : emptyText;
            _empty.Visibility = _shown.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Raise AlertClicked for a shown row, as a click on that row does.</summary>
        public void ClickRow(int index) {
            var h = AlertClicked;
            // Indexes outside the shown rows are ignored instead of throwing, unlike AlertAt and
            // RowText.
            if (h != null && index >= 0 && index < _shown.Count) { h(_shown[index]); }
        }

        FrameworkElement BuildRow(ChartAlert alert, bool fresh) {
            var bar = new Border {
                Width = 3, CornerRadius = new CornerRadius(1.5),
                Margin = new Thickness(0, 2, 8, 2),
            };
            // Alerts that are neither bullish nor bearish get the neutral line colour.
            bar.SetResourceReference(Border.BackgroundProperty,
                alert.Direction == AlertDirection.Bullish ? "GainBrush"
                : alert.Direction == AlertDirection.Bearish ? "LossBrush" : "LineHoverBrush");
            var icon = new Image {
                Width = 18, Height = 18, Stretch = Stretch.Uniform,
                Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            // Only an AlertIconSource gets an image. Any other icon value leaves the image empty
            // while keeping its 18-pixel slot, so rows stay aligned.
            AlertIconSource source = alert.Icon as AlertIconSource;
            if (source != null) {
                // Binding to the source's Image property, rather than copying it, lets the icon
                // appear or change after the row has been built.
                icon.SetBinding(Image.SourceProperty, new Binding("Image") { Source = source });
            }
            var time = new TextBlock {
                Text = alert.TimeText, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            time.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var text = new TextBlock {
                Text = alert.Description, VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var price = new TextBlock {
                Text = alert.Price > 0 ? QuoteText.Price(alert.Price) : "", VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(12, 0, 0, 0), HorizontalAlignment = HorizontalAlignment.Right,
            };
            price.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            time.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            text.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            price.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font12");
            var content = new Grid { Margin = new Thickness(10, 2, 12, 2) };
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AlertTime" });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto, SharedSizeGroup = "AlertPrice" });
            Grid.SetColumn(bar, 0); Grid.SetColumn(icon, 1); Grid.SetColumn(time, 2);
            Grid.SetColumn(text, 3); Grid.SetColumn(price, 4);
            content.Children.Add(bar);
            content.Children.Add(icon);
            content.Children.Add(time);
            content.Children.Add(text);
            content.Children.Add(price);
            var cell = new Grid();
            // The hover layer sits under the content and ignores hit tests, so the mouse events go
            // to the row itself. Otherwise MouseEnter and MouseLeave would flicker as the pointer
            // crossed the layer.
            var hover = new Border {
                IsHitTestVisible = false, CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4, 0, 4, 0), Visibility = Visibility.Collapsed,
            };
            hover.SetResourceReference(Border.BackgroundProperty, "ButtonFillBrush");
            cell.Children.Add(hover);
            cell.Children.Add(content);
            if (fresh) {
                var flash = new Border {
                    IsHitTestVisible = false, CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(4, 0, 4, 0), Opacity = 0.4,
                };
                flash.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                _flashing++;
                // The fade runs from 0.4 to 0 opacity over FlashSeconds, which is 3 seconds by
                // default. The flash border starts at 0.4 so the fade begins at what is already
                // shown, with no jump.
                var fade = new DoubleAnimation(0.4, 0, new Duration(TimeSpan.FromSeconds(FlashSeconds)));
                // The count is clamped at zero because Show resets _flashing to 0 while fades from
                // the old rows may still complete later. Without the clamp it could go negative.
                // After a rebuild the count can still read low, since those stale completions
                // subtract from the new rows' count.
                fade.Completed += delegate {
                    // The flash border is collapsed once the fade ends, so a fully transparent
                    // layer stops taking part in layout and rendering.
                    _flashing = Math.Max(0, _flashing - 1);
                    flash.Visibility = Visibility.Collapsed;
                };
                cell.Children.Add(flash);
                flash.BeginAnimation(UIElement.OpacityProperty, fade);
            }
            // The transparent background makes the whole row area hit-testable. With a null
            // background, clicks and hover between the text pieces would fall through.
            var row = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Child = cell };
            // The tooltip leads with the alert name only when there is one, so an unnamed alert
            // does not get a blank first line.
            row.ToolTip = (string.IsNullOrEmpty(alert.Name) ? "" : alert.Name + "\n") + alert.Description + "\nClick to show this moment on the chart";
            row.MouseEnter += delegate { hover.Visibility = Visibility.Visible; };
            row.MouseLeave += delegate { hover.Visibility = Visibility.Collapsed; };
            row.MouseLeftButtonUp += delegate {
                var h = AlertClicked;
                if (h != null) { h(alert); }
            };
            return row;
        }

        // --- the repeat window, on the strip itself ---

        static string RepeatShort(int minutes) {
            // Zero or negative minutes means no repeat limit. Exactly 60 reads "1 hour apart";
            // every other value, including 120, reads in minutes, for example "45 min apart".
            return minutes <= 0 ? "Every alert" : (minutes == 60 ? "1 hour apart" : minutes + " min apart");
        }

        void ShowRepeat() {
            _repeatButton.Content = RepeatShort(_repeatMinutes) + "  ▾";
        }

        /// <summary>The repeat-window menu, with a check mark on the current choice.</summary>
        public ContextMenu BuildRepeatMenu() {
            var menu = new ContextMenu();
            if (_menuStyle != null) { menu.Style = _menuStyle; }
            foreach (int choice in AlertTicker.RepeatChoices) {
                // The loop variable is copied so each click handler captures its own choice.
                int c = choice;
                // Unchecked items are padded with spaces to roughly the width of the check mark,
                // so the labels line up in one column.
                var item = new MenuItem { Header = (c == _repeatMinutes ? "✓  " : "     ") + AlertTicker.RepeatLabel(c) };
                if (_menuItemStyle != null) { item.Style = _menuItemStyle; }
                item.Click += delegate { Choose(c); };
                menu.Items.Add(item);
                // A separator goes right after the 0 ("every alert") choice, setting it apart from
                // the timed windows. It is only added when a separator style was given.
                if (c == 0 && _separatorStyle != null) { menu.Items.Add(new Separator { Style = _separatorStyle }); }
            }
            return menu;
        }

        void Choose(int minutes) {
            // Picking the current window again does nothing, and in particular raises no
            // RepeatChanged.
            if (minutes == _repeatMinutes) { return; }
            _repeatMinutes = minutes;
            ShowRepeat();
            var h = RepeatChanged;
            if (h != null) { h(minutes); }
        }
    }
}
