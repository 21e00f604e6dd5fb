using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        private void InitZoomPad()
        {
            // 0.8928571428571428 is the reciprocal of 1.12; the zoom-out step is a fixed value and
            // is not derived from ZoomStep.
            _zoomInButton = PadButton("M12,5.5 V18.5 M5.5,12 H18.5", "Zoom in", "ZoomInButton", () => _canvas.ZoomBy(ZoomStep));
            _zoomOutButton = PadButton("M5.5,12 H18.5", "Zoom out", "ZoomOutButton", () => _canvas.ZoomBy(0.8928571428571428));
            _panBackButton = PadButton("M14.5,6 L8.5,12 L14.5,18", "Scroll back in time", "PanBackButton", () => _canvas.PanBy(PanStep));
            // A negative pan moves forward in time; the tooltip says it stops at the latest bar.
            _panForwardButton = PadButton("M9.5,6 L15.5,12 L9.5,18", "Scroll forward in time (it stops at the latest bar)", "PanForwardButton", () => _canvas.PanBy(-0.1));

            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(_zoomInButton);
            row.Children.Add(_zoomOutButton);
            row.Children.Add(_panBackButton);
            row.Children.Add(_panForwardButton);
            // The pad starts invisible and lets clicks through; ShowPad turns both on together.
            _zoomPad = new Border
            {
                Child = row, CornerRadius = new CornerRadius(11), BorderThickness = new Thickness(1), Padding = new Thickness(3),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 68, 36),
                Opacity = 0, IsHitTestVisible = false,
                Effect = new DropShadowEffect { BlurRadius = PadBottomGap, ShadowDepth = 3, Opacity = 0.4 }
            };
            _zoomPad.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            _zoomPad.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            AutomationProperties.SetAutomationId(_zoomPad, "ZoomPad");
            ChartHost.Children.Add(_zoomPad);

            _padHideTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(PadHideMilliseconds) };
            _padHideTimer.Tick += (_, __) =>
            {
                _padHideTimer.Stop();
                if (!PadHeld()) ShowPad(false);
            };

            // The gesture is watched on the chart host, so moving toward the pad is what shows it.
            ChartHost.PreviewMouseMove += (_, e) => PadPointerMoved(e.GetPosition(ChartHost));
            // Leaving the chart starts the hide countdown rather than hiding at once, unless the
            // pad is being held.
            ChartHost.MouseLeave += (_, __) => { if (_padShown && !PadHeld()) RestartPadTimer(); };
        }

        private void UpdateAxisMargins()
        {
            if (_zoomPad != null)
                _zoomPad.Margin = new Thickness(0, 0, _canvas.PriceAxisPx, _canvas.TimeAxisPx + PadBottomGap);
            if (_chartTools != null)
                _chartTools.Margin = new Thickness(0, 8, _canvas.PriceAxisPx + 10, 0);
            if (_statusOverlay != null)
                _statusOverlay.Margin = new Thickness(8, 0, 0, _canvas.TimeAxisPx + 6);
        }

        private RepeatButton PadButton(string icon, string tip, string id, Action act)
        {
            RepeatButton button = new RepeatButton
            {
                Style = (Style)FindResource("Cv.PadButton"), Tag = Geometry.Parse(icon), ToolTip = tip,
                Delay = 320, Interval = 55
            };
            AutomationProperties.SetAutomationId(button, id);
            AutomationProperties.SetName(button, tip);
            button.Click += (_, __) => act();
            return button;
        }

        /// <summary>The four buttons, for the run that checks each one acts.</summary>
        public RepeatButton[] ZoomPadButtons { get { return new RepeatButton[] { _zoomInButton, _zoomOutButton, _panBackButton, _panForwardButton }; } }

        /// <summary>True while the pad is up - the run checks the pointer going over it draws it.</summary>
        public bool ZoomPadShown { get { return _padShown; } }

        private bool PadHeld()
        {
            // The pad counts as held while the pointer is over it or any button is down, so it is
            // not hidden in the middle of a repeat.
            return _zoomPad.IsMouseOver || _zoomInButton.IsPressed || _zoomOutButton.IsPressed || _panBackButton.IsPressed || _panForwardButton.IsPressed;
        }

        public void PadPointerMoved(Point p)
        {
            if (_disposed || _zoomPad == null) return;
            // With the pad switched off, every move hides it.
            if (!_showZoomPad) { ShowPad(false); return; }
            double w = ChartHost.ActualWidth, h = ChartHost.ActualHeight;
            // A chart below 200 by 160 px has no room for the pad.
            if (w < 200 || h < 160) { ShowPad(false); return; }

            // The row's size: before it has been measured nothing has come back yet, and the hot
            // band has to exist before the pad does - it is the thing that makes the pad appear.
            double padWidth = _zoomPad.ActualWidth > 0 ? _zoomPad.ActualWidth : 170;
            // PadLeaveMargin stands in for the height until the pad has been measured.
            double padHeight = _zoomPad.ActualHeight > 0 ? _zoomPad.ActualHeight : PadLeaveMargin;

            // Where the pad sits, for hit-testing.
            double cx = (w - _canvas.PriceAxisPx) / 2;
            // cx is the middle of the plot area, leaving out the price axis; cy is the pad's top
            // edge.
            double cy = h - _canvas.TimeAxisPx - PadBottomGap - padHeight;

            // The hot band around the pad, widened once it is up so that it stays up while you move
            // onto its buttons. The bottom edge is the chart's own.
            double left = cx - padWidth / 2 - PadApproachX - (_padShown ? PadLeaveMargin : 0);
            double right = cx + padWidth / 2 + PadApproachX + (_padShown ? PadLeaveMargin : 0);
            double top = cy - PadApproachTop - (_padShown ? PadLeaveMargin : 0);
            // Everything down to the bottom of the host counts as near, time axis included.
            bool near = p.X >= left && p.X <= right && p.Y >= top && p.Y <= h;
            // Not while a button-drag is going on.
            bool drag = Mouse.LeftButton == MouseButtonState.Pressed && !PadHeld();
            // Not while the pointer is over the open indicator panel.
            bool panelOpen = _pip != null && _pip.Visibility == Visibility.Visible && _pip.IsMouseOver;

            if (near && !drag && !panelOpen) { _padHideTimer.Stop(); ShowPad(true); }
            else if (_padShown && !PadHeld()) RestartPadTimer();
        }

        private void RestartPadTimer()
        {
            // Stop first and then Start resets the countdown.
            _padHideTimer.Stop();
            _padHideTimer.Start();
        }

        private void ShowPad(bool show)
        {
            // The return on an unchanged state stops the fade from restarting on every mouse move.
            if (_padShown == show) return;
            _padShown = show;
            _zoomPad.IsHitTestVisible = show;
            // The fade-in takes 120 ms and the fade-out 220 ms; hit-testing changes at once, so
            // the fading pad takes no clicks.
            _zoomPad.BeginAnimation(OpacityProperty, new DoubleAnimation(show ? 1 : 0, new Duration(TimeSpan.FromMilliseconds(show ? 120 : 220))));
            if (!show) _padHideTimer.Stop();
        }

        private void DisposeZoomPad()
        {
            if (_padHideTimer != null) _padHideTimer.Stop();
        }
    }
}
