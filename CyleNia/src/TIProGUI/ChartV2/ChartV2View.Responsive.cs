using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        /// <summary>
        /// Whether an item is still on the bar at a toolbar step: it is shed once the step reaches
        /// its place in ToolbarDropOrder.
        /// </summary>
        private static bool OnBar(int step, ToolbarItem item) { return step < Array.IndexOf(ToolbarDropOrder, item) + 1; }

        /// <summary>The header's current responsive step.</summary>
        public int HeaderStep { get; private set; }

        /// <summary>The toolbar's current responsive step.</summary>
        public int ToolbarStep { get; private set; }

        /// <summary>The whole header at its narrowest.</summary>
        public bool MiniHeader { get; private set; }

        private void InitResponsive()
        {
            // The timeframe button and the narrow header's button open the same list.
            TfDropButton.Click += (_, __) => ShowTimeframeMenu(TfDropButton);
            MiniTfButton.Click += (_, __) => ShowTimeframeMenu(MiniTfButton);
            // 470 is the width used to line the indicator panel up from the right when it hangs
            // off the "..." button.
            MoreIndicatorsButton.Click += (_, __) => OpenFromMore(IndicatorPopup, IndicatorsButton, WholePx(470), () => IndicatorsButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)));
            MoreReadButton.Click += (_, __) => { MorePopup.IsOpen = false; ReadChartButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };

            // Opened from the bar, the flyouts hang from their own buttons again.
            CandleButton.PreviewMouseLeftButtonDown += (_, __) => HangFrom(CandlePopup, CandleButton);
            IndicatorsButton.PreviewMouseLeftButtonDown += (_, __) => HangFrom(IndicatorPopup, IndicatorsButton);

            // The layout is worked out again on every resize, and once at start-up.
            SizeChanged += (_, e) => ApplyResponsiveLayout();
            UpdateTfDrop();
            ApplyResponsiveLayout();
        }

        private static void HangFrom(Popup popup, UIElement target)
        {
            popup.PlacementTarget = target;
            popup.HorizontalOffset = 0;
        }

        /// <summary>
        /// Opens a panel from the "..." panel, hung off the control that holds the same panel when
        /// that control is on the bar.
        ///
        /// Otherwise - the control is off the bar - the panel hangs down from the "..." button,
        /// right edge to right edge.
        /// </summary>
        private void OpenFromMore(Popup popup, Button real, double popupWidth, Action open)
        {
            MorePopup.IsOpen = false;
            if (real.IsVisible)
            {
                HangFrom(popup, real);
            }
            else
            {
                popup.PlacementTarget = _moreButton;
                // The right edges line up: a 470 px panel under a 40 px button gets an offset of
                // -430. Never positive.
                popup.HorizontalOffset = Math.Min(0, _moreButton.ActualWidth - popupWidth);
            }
            open.Invoke();
        }

        /// <summary>
        /// The drop buttons' face: the current timeframe and an arrow that says the list opens down.
        /// </summary>
        private void UpdateTfDrop()
        {
            if (TfDropButton != null) TfDropButton.Content = ButtonText(_minutes) + "  ▾";
            if (MiniTfButton != null) MiniTfButton.Content = ButtonText(_minutes) + "  ▾";
        }

        /// <summary>
        /// The button's list, dropping down from the button itself.
        ///
        /// Anchored with an explicit placement so that a menu opened by a left click does not open
        /// where the mouse is.
        /// </summary>
        private void ShowTimeframeMenu(Button anchor)
        {
            ContextMenu menu = BuildTimeframeMenu();
            // Placement must be set before IsOpen, or the menu opens where the mouse is.
            menu.PlacementTarget = anchor;
            menu.Placement = PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// One row per timeframe, with what that timeframe is next to its name and a tick before the
        /// current one.
        /// </summary>
        public System.Windows.Controls.ContextMenu BuildTimeframeMenu()
        {
            ContextMenu menu = new ContextMenu { Style = (Style)FindResource("Cv.Menu") };
            foreach (int value in AllTimeframes())
            {
                // Copied into a local so each menu row keeps its own timeframe in the handler.
                int chosen = value;
                menu.Items.Add(Item((chosen == _minutes ? "✓  " : "     ") + ButtonText(chosen) + "    " + ButtonTip(chosen), true,
                    () => SetTimeframe(chosen)));
            }
            return menu;
        }

    }
}
