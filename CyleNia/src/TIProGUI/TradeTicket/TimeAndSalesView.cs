using System;
using System.Globalization;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.TradeTicket
{
    // The time and sales list: the model's prints, newest first, each coloured by its side. It
    // repaints on the UI thread after the model changes. When the symbol is the same, only the
    // prints ahead of the last painted top are added; otherwise it rebuilds from scratch. The
    // number of rows shown is capped.
    public sealed class TimeAndSalesView : UserControl
    {
        // The newest rows kept on screen.
        private const int MaxRows = 200;

        private readonly TradeTicketModel _model;
        private readonly StackPanel _rows = new StackPanel();
        private readonly TextBlock _empty;
        private readonly ScrollViewer _scroll;
        private TicketPrint _paintedTop;
        private string _paintedSymbol;
        private bool _hooked;
        // Nonzero while a repaint is queued on the dispatcher - a burst of changes costs one
        // repaint, not one per change.
        private int _paintQueued;

        public TimeAndSalesView(TradeTicketModel model)
        {
            _model = model ?? throw new ArgumentNullException(nameof(model));
            SetResourceReference(BackgroundProperty, "SurfaceBrush");

            var panel = new DockPanel { LastChildFill = true };
            var head = Text("TIME & SALES", 10, FontWeights.Bold, "TextMutedBrush");
            head.Margin = new Thickness(0, 0, 0, 6);
            DockPanel.SetDock(head, Dock.Top);
            panel.Children.Add(head);

            var columns = RowGrid();
            AddCell(columns, 0, Text("Time", 10, FontWeights.SemiBold, "TextMutedBrush"), false);
            AddCell(columns, 1, Text("Price", 10, FontWeights.SemiBold, "TextMutedBrush"), true);
            AddCell(columns, 2, Text("Size", 10, FontWeights.SemiBold, "TextMutedBrush"), true);
            columns.Margin = new Thickness(0, 0, 0, 4);
            DockPanel.SetDock(columns, Dock.Top);
            panel.Children.Add(columns);

            _empty = Text("No trades yet", 11, FontWeights.Normal, "TextMutedBrush");
            _empty.Margin = new Thickness(0, 4, 0, 0);
            DockPanel.SetDock(_empty, Dock.Top);
            panel.Children.Add(_empty);

            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                Content = _rows,
            };
            panel.Children.Add(_scroll);
            Content = panel;
            Padding = new Thickness(8, 8, 8, 8);

            // Hooked to the model only while loaded.
            Loaded += (s, e) => Hook();
            Unloaded += (s, e) => Unhook();
            Hook();
        }

        // The rows panel and its scroller.
        public Panel Rows => _rows;
        public ScrollViewer Scroller => _scroll;

        private void Hook()
        {
            if (_hooked)
                return;
            _hooked = true;
            _model.Changed += PostPaint;
            PostPaint();
        }

        private void Unhook()
        {
            if (!_hooked)
                return;
            _hooked = false;
            _model.Changed -= PostPaint;
        }

        // A repaint is queued once on the dispatcher; further changes before it runs are folded in.
        private void PostPaint()
        {
            // Only the caller that flips 0 to 1 queues a repaint; the rest return at once.
            if (Interlocked.Exchange(ref _paintQueued, 1) != 0)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Reset before painting, so a change made during Paint queues another repaint.
                Volatile.Write(ref _paintQueued, 0);
                Paint();
            }));
        }

        private void Paint()
        {
            var prints = _model.Prints;
            var symbol = _model.Symbol;
            var add = prints.Count;
            // Incremental only for the same symbol; add ends up as the count of new prints ahead
            // of the old top. With prints [p3, p2, p1] and p1 painted last as top, add is 2.
            if (symbol == _paintedSymbol && _paintedTop != null)
            {
                // Rows shifted down by insertion; the last painted print marks the old front.
                add = -1;
                for (var i = 0; i < prints.Count; i++)
                    if (ReferenceEquals(prints[i], _paintedTop))
                    {
                        add = i;
                        break;
                    }
            }
            // A new symbol, or an old top that is no longer in the list, forces a full rebuild.
            if (symbol != _paintedSymbol || add < 0)
            {
                _rows.Children.Clear();
                add = prints.Count;
            }
            // Inserted oldest-first at index 0, so the newest print ends on top.
            for (var i = add - 1; i >= 0; i--)
                _rows.Children.Insert(0, RowFor(prints[i]));
            // Trims from the bottom, dropping the oldest rows past 200.
            while (_rows.Children.Count > MaxRows)
                _rows.Children.RemoveAt(_rows.Children.Count - 1);
            _paintedSymbol = symbol;
            _paintedTop = prints.Count > 0 ? prints[0] : null;
            // The "No trades yet" line shows only while no rows are painted.
            _empty.Visibility = _rows.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // The theme's brush for a print's side; TextBrush for a print on neither side.
        public static string BrushFor(TicketPrintSide side)
        {
            switch (side)
            {
                // Ask-side prints use the gain colour, bid-side the loss colour.
                case TicketPrintSide.Ask: return "GainBrush";
                case TicketPrintSide.Bid: return "LossBrush";
                default: return "TextBrush";
            }
        }

        private static Grid RowFor(TicketPrint print)
        {
            var brush = BrushFor(print.Side);
            // The decimals come from the print's own price, so each row may show a different
            // precision.
            var decimals = TicketOrderPlanner.Decimals(print.Price);
            var row = RowGrid();
            AddCell(row, 0, Text(print.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture), 11, FontWeights.Normal, brush), false);
            AddCell(row, 1, Text(print.Price.ToString("F" + decimals, CultureInfo.InvariantCulture), 11, FontWeights.SemiBold, brush), true);
            AddCell(row, 2, Text(print.Size.ToString("N0", CultureInfo.InvariantCulture), 11, FontWeights.Normal, brush), true);
            row.Margin = new Thickness(0, 0, 0, 1);
            return row;
        }

        private static Grid RowGrid() => new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = new GridLength(64) },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = new GridLength(56) },
            },
        };

        private static void AddCell(Grid row, int column, TextBlock text, bool right)
        {
            if (right)
                text.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(text, column);
            row.Children.Add(text);
        }

        private static TextBlock Text(string text, double size, FontWeight weight, string brush)
        {
            var block = new TextBlock { Text = text, FontSize = size, FontWeight = weight };
            block.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return block;
        }
    }
}
