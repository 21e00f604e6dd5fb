/*
 * A right-aligned drawer that slides from zero width to PanelWidth and back, holding a trade
 * ticket model and view that are built on first open. Open and Close set the flag first, then
 * animate the width, then run Changed, which syncs any bound toggle button and raises OpenChanged.
 * The symbol is stored trimmed and upper-cased. It is forwarded to the model if one exists, or
 * applied when EnsureTicket creates it. Dispose unhooks the toggle, disposes the model and blocks
 * later opens.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.TradeTicket
{
    // The trade ticket as a slide-out drawer, hidden until a toggle button or Toggle/Open opens
    // it. The ticket model and view are built on first open; Escape or the close button shuts it.
    public sealed class TradeTicketDrawer : Border, IDisposable
    {
        // The drawer's open width, in unit space.
        public const double PanelWidth = 300;

        /// <summary>
        /// Called once, when the ticket is first built, so the default reads TradingBackend.Current
        /// at that moment.
        /// </summary>
        private readonly Func<ITradingBackend> _backend;
        private readonly TradeOrderSource? _source;
        /// <summary>
        /// The content keeps its full width while the drawer's own width animates, and ClipToBounds
        /// hides the rest, so the ticket slides into view instead of reflowing.
        /// </summary>
        private readonly Grid _content = new Grid { Width = PanelWidth, HorizontalAlignment = HorizontalAlignment.Left };
        private TradeTicketModel _model;
        private ToggleButton _toggle;
        private bool _open;
        private bool _disposed;
        private string _symbol = "";

        private static readonly Duration SlideTime = new Duration(TimeSpan.FromMilliseconds(160));

        public TradeTicketDrawer(TradeOrderSource? source, Func<ITradingBackend> backend = null)
        {
            _source = source;
            _backend = backend ?? (() => TradingBackend.Current);
            // Starts closed, with zero width and collapsed, to match _open being false.
            Width = 0;
            Visibility = Visibility.Collapsed;
            ClipToBounds = true;
            HorizontalAlignment = HorizontalAlignment.Right;
            BorderThickness = new Thickness(1, 0, 0, 0);
            SetResourceReference(BorderBrushProperty, "LineBrush");
            SetResourceReference(BackgroundProperty, "SurfaceBrush");
            AutomationProperties.SetAutomationId(this, "TradeTicketDrawer");
            Child = _content;
            PreviewKeyDown += (s, e) =>
            {
                // Escape is marked handled only while the drawer is open; otherwise it keeps
                // routing.
                if (e.Key == Key.Escape && _open)
                {
                    Close();
                    e.Handled = true;
                }
            };
        }

        // The drawer opened or closed; the bound toggle button has already been updated.
        public event Action OpenChanged;

        public bool IsOpen => _open;
        public TradeTicketModel Model => _model;
        public string Symbol => _symbol;

        // The symbol the ticket trades; "" clears it. Passed on to the model once it exists.
        public void SetSymbol(string symbol)
        {
            // For example, " msft " becomes "MSFT" and null becomes "". Before the first open
            // there is no model, and EnsureTicket applies the stored value later.
            _symbol = (symbol ?? "").Trim().ToUpperInvariant();
            _model?.SetSymbol(_symbol);
        }

        public void Toggle()
        {
            if (_open)
                Close();
            else
                Open();
        }

        public void Open()
        {
            // After Dispose the model is gone, so reopening is refused.
            if (_open || _disposed)
                return;
            _open = true;
            // Built before the drawer is shown, so the first slide already reveals the ticket.
            EnsureTicket();
            Visibility = Visibility.Visible;
            // The target adds the left border so the full content width fits inside it: 300 + 1 =
            // 301.
            Slide(PanelWidth + BorderThickness.Left, null);
            Changed();
        }

        public void Close()
        {
            if (!_open)
                return;
            _open = false;
            // The collapse happens only if no Open arrived during the slide, so a drawer reopened
            // mid-close stays visible.
            Slide(0, () => { if (!_open) Visibility = Visibility.Collapsed; });
            Changed();
        }

        // The toggle button this drawer follows and drives.
        public void Bind(ToggleButton toggle)
        {
            // Unhooks the previous button so it stops driving this drawer; passing null simply
            // unbinds.
            if (_toggle != null)
                _toggle.Click -= Toggle_Click;
            _toggle = toggle;
            if (_toggle == null)
                return;
            // The button is synced to the current state before its clicks are listened to.
            _toggle.IsChecked = _open;
            _toggle.Click += Toggle_Click;
        }

        private void Toggle_Click(object sender, RoutedEventArgs e)
        {
            // The click has already flipped IsChecked, so the button's new state says which way to
            // go.
            if (_toggle.IsChecked == true)
                Open();
            else
                Close();
        }

        private void Changed()
        {
            // Keeps the button in step when the drawer opens or closes through Escape, the close
            // button or code.
            if (_toggle != null)
                _toggle.IsChecked = _open;
            OpenChanged?.Invoke();
        }

        private void EnsureTicket()
        {
            if (_model != null)
                return;
            _model = new TradeTicketModel(_backend(), null, true);
            _model.SetSource(_source);
            // An empty symbol is not passed on, so the model starts without one.
            if (_symbol.Length > 0)
                _model.SetSymbol(_symbol);
            _content.Children.Add(new TradeTicketView(_model));
            // Added after the view in the same grid cell, so it draws on top at the top-right
            // corner.
            _content.Children.Add(CloseButton());
        }

        // The close button is the panel's own way out, with Escape its keyboard twin.
        private FrameworkElement CloseButton()
        {
            var glyph = new Path
            {
                Data = Geometry.Parse("M0,0 L8,8 M8,0 L0,8"),
                StrokeThickness = 1.6,
                Width = 8,
                Height = 8,
                Stretch = Stretch.Uniform,
            };
            glyph.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            var close = new Border
            {
                Child = glyph,
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(5),
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 2, 0),
                Cursor = Cursors.Hand,
                ToolTip = "Close the ticket (Esc)",
            };
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            close.MouseEnter += (s, e) => close.SetResourceReference(BackgroundProperty, "ButtonFillBrush");
            close.MouseLeave += (s, e) => close.Background = Brushes.Transparent;
            // Marked handled so the click does not route further up.
            close.MouseLeftButtonUp += (s, e) => { Close(); e.Handled = true; };
            AutomationProperties.SetAutomationId(close, "TradeTicketDrawerClose");
            return close;
        }

        // The width animates as a layout value. When the OS turns off control animation or the
        // drawer isn't loaded yet, it jumps straight to the target.
        private void Slide(double to, Action done)
        {
            if (!SystemParameters.ClientAreaAnimation || !IsLoaded)
            {
                // Clears any running animation first; otherwise the animated value would override
                // the local Width.
                BeginAnimation(WidthProperty, null);
                Width = to;
                done?.Invoke();
                return;
            }
            var slide = new DoubleAnimation(to, SlideTime)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            // On completion the animation is removed and the final width set as a local value, so
            // Width holds the target itself before the callback runs.
            slide.Completed += (s, e) =>
            {
                BeginAnimation(WidthProperty, null);
                Width = to;
                done?.Invoke();
            };
            // A new animation replaces one in progress and starts from the current animated width,
            // so reversing mid-slide turns smoothly.
            BeginAnimation(WidthProperty, slide);
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            // Unhooked so the button no longer drives a disposed drawer.
            if (_toggle != null)
                _toggle.Click -= Toggle_Click;
            _model?.Dispose();
            _model = null;
        }
    }
}
