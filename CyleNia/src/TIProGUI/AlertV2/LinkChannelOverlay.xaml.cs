using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernCard;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>
    /// The channel list, inside a dock window. One row a channel, the channel's own color, a check
    /// against the one in use, and the underlined footnote at the bottom that goes to the full
    /// settings - which is also the only way a dock window has to get at the rest.
    /// </summary>
    public partial class LinkChannelOverlay : UserControl, IComponentConnector {
        /// <summary>
        /// A channel was chosen. The caller does what the fly-out's radio does.
        /// </summary>
        public event Action<LinkChannelChoice> Chosen;

        /// <summary>The footnote - the only road out of here for a window with nowhere to put the chrome.</summary>
        public event Action ManageRequested;

        public LinkChannelOverlay() {
            InitializeComponent();
            // Hands the card over with its title and the way to close it.
            OverlayCard.Attach("Link", this, card, TitleNow, Close, false, null);
        }

        // The owning window's title, read each time; if it can't be reached the title is just "Link".
        private string TitleNow() {
            string option = null;
            // Reaching the owner can throw while the control is not hosted; that is treated like
            // having no title.
            try { option = CardOwner.Of(this)?.Window?.Text; } catch (Exception) { }
            return string.IsNullOrWhiteSpace(option) ? "Link" : "Link - " + option;
        }

        public IReadOnlyList<Button> Rows { get { return choices.Children.OfType<Button>().ToList(); } }

        public void Show(string status, IReadOnlyList<LinkChannelChoice> items) {
            txtStatus.Text = status ?? "";
            choices.Children.Clear();
            Button current = null;
            foreach (LinkChannelChoice item in items) {
                // Copied per pass so each row's click handler sends its own choice.
                LinkChannelChoice chosen = item;
                Button row = new Button {
                    Content = RowContent(item),
                    Style = (Style)FindResource("Link.Row"),
                    Tag = item.Channel,
                };
                AutomationProperties.SetName(row, item.Channel + (item.IsCurrent ? ", the channel this window is on" : ""));
                // Closes before raising Chosen, so a handler that opens the overlay again isn't
                // hidden straight afterwards.
                row.Click += delegate { Close(); if (Chosen != null) Chosen(chosen); };
                choices.Children.Add(row);
                if (item.IsCurrent) current = row;
            }
            Visibility = Visibility.Visible;
            Button first = current ?? choices.Children.OfType<Button>().FirstOrDefault();
            // Deferred until after layout, since a collapsed control can't take focus; the
            // visibility check skips it if the overlay was closed in between.
            if (first != null) Dispatcher.BeginInvoke(new Action(delegate { if (IsVisible) Keyboard.Focus(first); }), DispatcherPriority.Input);
        }

        public void Close() { Visibility = Visibility.Collapsed; }

        private static FrameworkElement RowContent(LinkChannelChoice item) {
            Grid grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Ellipse swatch = new Ellipse {
                Width = 14, Height = 14, Margin = new Thickness(0, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Fill = new SolidColorBrush(Color.FromRgb(item.Color.R, item.Color.G, item.Color.B)),
                StrokeThickness = 1,
            };
            swatch.SetResourceReference(Shape.StrokeProperty, "LineHoverBrush");
            grid.Children.Add(swatch);

            StackPanel text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = item.Channel, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            TextBlock detail = new TextBlock { Text = item.Detail, FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            text.Children.Add(detail);
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            if (item.IsCurrent) {
                // An open, stroked check mark rather than a filled box.
                Path mark = new Path {
                    Data = Geometry.Parse("M 0,6 L 4.5,10.5 L 13,1.5"),
                    StrokeThickness = 2,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                    Margin = new Thickness(10, 0, 2, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                mark.SetResourceReference(Shape.StrokeProperty, "AccentBrush");
                Grid.SetColumn(mark, 2);
                grid.Children.Add(mark);
            }
            return grid;
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }
        private void Scrim_MouseDown(object sender, MouseButtonEventArgs e) { Close(); }

        private void All_Click(object sender, RoutedEventArgs e) {
            Close();
            if (ManageRequested != null) ManageRequested();
        }

        private void Overlay_KeyDown(object sender, KeyEventArgs e) {
            // Arrow keys move between rows from whatever has focus, and do nothing when no element
            // in the overlay has it.
            if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
            if (e.Key == Key.Down) { e.Handled = true; MoveFocus(new TraversalRequest(FocusNavigationDirection.Next)); }
            if (e.Key == Key.Up)   { e.Handled = true; MoveFocus(new TraversalRequest(FocusNavigationDirection.Previous)); }
        }

        private void MoveFocus(TraversalRequest request) {
            UIElement element = Keyboard.FocusedElement as UIElement;
            if (element != null) element.MoveFocus(request);
        }
    }
}
