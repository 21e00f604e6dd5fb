using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CyleNia.TIProGUI.TradeTicket
{
    // A rail with a thin tab, holding a chevron over a vertical label, and beside it a panel with
    // the time and sales prints. Clicking the tab shows or hides the panel. The host keeps the
    // open/closed setting (IsOpen/OpenChanged).
    public sealed class TimeAndSalesDrawer : Grid
    {
        // The always-visible tab's width, in unit space.
        public const double TabWidth = 22;

        // The time and sales panel's width, in unit space.
        public const double PanelWidth = 220;

        private readonly Border _tab;
        private readonly TextBlock _chevron;
        private readonly HeightFollower _holder;

        public TimeAndSalesDrawer(TradeTicketModel model, bool open)
        {
            // The view is made here, so the model is hooked even while the panel is collapsed.
            Panel = new TimeAndSalesView(model);

            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _chevron = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 6),
            };
            _chevron.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var label = new TextBlock
            {
                Text = "TIME & SALES",
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                // Rotated +90 degrees: the text reads top to bottom, facing right.
                LayoutTransform = new RotateTransform(90),
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var stack = new StackPanel();
            stack.Children.Add(_chevron);
            stack.Children.Add(label);
            _tab = new Border
            {
                Width = TabWidth,
                BorderThickness = new Thickness(1, 0, 1, 0),
                Child = stack,
                Cursor = Cursors.Hand,
            };
            _tab.SetResourceReference(BackgroundProperty, "ButtonFillBrush");
            _tab.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            _tab.MouseLeftButtonUp += (s, e) => { Toggle(); e.Handled = true; };
            Children.Add(_tab);

            // HeightFollower keeps the long prints list from stretching the row; it scrolls inside
            // the height the row already has.
            _holder = new HeightFollower { Child = Panel, Width = PanelWidth };
            Grid.SetColumn(_holder, 1);
            Children.Add(_holder);

            // The start state is set directly, so OpenChanged isn't raised for it.
            IsOpen = open;
            ShowOpen();
        }

        public TimeAndSalesView Panel { get; }
        public Border Tab => _tab;
        public bool IsOpen { get; private set; }
        // Raised only when the setting changes, through SetOpen or Toggle.
        public event Action<bool> OpenChanged;

        // The rail's width: the tab, plus the panel while open.
        public double ExtraWidth => TabWidth + (IsOpen ? PanelWidth : 0);

        public void Toggle() => SetOpen(!IsOpen);

        public void SetOpen(bool open)
        {
            // A request that doesn't change the state does nothing and raises nothing.
            if (open == IsOpen)
                return;
            IsOpen = open;
            ShowOpen();
            OpenChanged?.Invoke(open);
        }

        private void ShowOpen()
        {
            _holder.Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
            _chevron.Text = IsOpen ? "‹" : "›";
            _tab.ToolTip = IsOpen ? "Hide time and sales" : "Show time and sales";
        }
    }
}
