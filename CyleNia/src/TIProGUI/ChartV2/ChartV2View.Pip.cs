using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.ChartV2
{
    public partial class ChartV2View
    {
        // ---------------- PIP pane ----------------

        /// <summary>Load the saved PIP state and show the PIP if it was open. Called from the constructor.</summary>
        private void InitPip(string saved)
        {
            // The PIP is made before the swap button exists; UpdateSwapButton returns early while
            // _swapButton is null, so the button is brought in line at the end of this method.
            _pipState = PipState.Load(saved);
            if (_pipState.Visible) MakePip();

            // The swap control lives in this window's own chart-tools panel.
            _swapButton = new Button
            {
                Content = "⇄",
                Style = (Style)FindResource("Mc.Button"),
                Padding = new Thickness(8, 2, 8, 3),
                Focusable = false,
                Margin = new Thickness(0, 0, 6, 0)
            };
            _swapButton.SetResourceReference(Control.FontSizeProperty, "Cv.Font15");
            AutomationProperties.SetAutomationId(_swapButton, "SwapButton");
            AutomationProperties.SetName(_swapButton, "Swap the big chart and the PIP");
            // The handler runs later, so it sees whatever _pip is at that time, including one made
            // after this point by the checkbox.
            _swapButton.Click += (s, e) => SwapPip();
            ChartTools.Children.Add(_swapButton);

            // The overlay floats over the plot, so it is re-placed whenever that area changes size.
            ChartHost.SizeChanged += (s, e) => PlacePip();

            PipBox.IsChecked = _pipState.Visible;
            // Click fires only on user action, so setting IsChecked in code elsewhere does not
            // loop back into SetPipVisible.
            PipBox.Click += (s, e) => SetPipVisible(PipBox.IsChecked == true);
            PlacePip();
            UpdateSwapButton();
        }

        /// <summary>Create the picture in the picture: its own renderer, bars and view, starting where the
        /// big chart is - on the same symbol, with the same lines and colors.</summary>
        private void MakePip()
        {
            // carry is false while the constructor is still building the window: with no canvas in
            // the host or no tools panel, the PIP is only created here and gets its symbol,
            // markers and levels later.
            bool carry = _canvas != null && ChartHost.Children.Contains(_canvas) && _chartTools != null;

            // The PIP shares the data source and the saved state object, so its changes to
            // _pipState show up in PipJson without copying.
            _pip = new PipChart(_source, _pipState, _candleStyle, this);
            _pip.SetSessions(_pre, _post);
            _pip.Canvas.ShowChangeLabel = _showChangeLabel;
            _pip.Canvas.ShowCrosshair = _showCrosshair;
            _pip.StateChanged += OnPipStateChanged;
            _pip.SwapRequested += SwapPip;
            _pip.CustomCleared += () =>
            {
                _swap = null;
                // Clearing the PIP's own custom chart ends the swap on this side too, so Swapped
                // and the button tooltip stay true to the PIP.
                _pip.SetSwapped(false);
                UpdateSwapButton();
            };
            _pip.FitChanged += () =>
            {
                // The picture can end up too small to use: the swap undoes.
                if (_pip.TooSmall) EndSwap(true);
                UpdateSwapButton();
            };
            _pip.MenuRequested += (args, on) =>
            {
                // The reset action resets the PIP's view, not the big chart's, because the menu
                // was opened over the PIP.
                BuildContextMenu(args, on, _pip.LastPrice(args.Price), () => _pip.ResetView()).IsOpen = true;
            };
            _pip.MarkerMoved += (marker, price) =>
                PriceAlertService.Move(PriceAlertService.Find(marker.Id), price, _pip.LastPrice(price));
            // These are read on demand, so the PIP is always placed against the canvas's current
            // plot area and time axis height.
            _pip.PlaceArea = () => _canvas.PlotArea;
            _pip.Overhang = () => _canvas.TimeAxisPx;

            // Right above the chart canvas.
            ChartHost.Children.Insert(ChartHost.Children.IndexOf(_canvas) + 1, _pip);

            // Without carry the rest would touch a canvas that is not in the host yet.
            if (!carry) return;

            _pip.SetSymbol(_symbol);
            _pip.SetMarkers(PriceAlertService.MarkersFor(_symbol));
            PushLevelsToPip();
            _pip.Canvas.RelativeVolume = _canvas.RelativeVolume;
            UpdateEarnings();
            // Theme brushes are looked up only once the view is loaded; before that the Loaded
            // path sets the theme.
            if (IsLoaded) _pip.RefreshTheme();
            PlacePip();
        }

        /// <summary>Show or hide the picture in the picture (the pip checkbox).</summary>
        public void SetPipVisible(bool visible)
        {
            if (_disposed) return;
            // The PIP is created lazily on the first show; hiding never destroys it, it only
            // changes _pipState.Visible.
            if (_pip == null && visible) MakePip();
            _pipState.Visible = visible;
            PipBox.IsChecked = visible;
            // A hidden PIP cannot stay swapped, so the big chart gets its own timeframe and
            // position back.
            if (!visible) EndSwap(true);
            if (_pip != null) _pip.ShowState();
            PlacePip();
            UpdateSwapButton();
            StateChanged?.Invoke();
        }

        /// <summary>The chart window's tools panel, made the first time it is needed.</summary>
        private StackPanel ChartTools
        {
            get
            {
                // Built on first use so both InitPip and later callers add to the same panel,
                // which is added to ChartHost only once.
                if (_chartTools == null)
                {
                    _chartTools = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 8, 78, 0)
                    };
                    AutomationProperties.SetAutomationId(_chartTools, "ChartTools");
                    ChartHost.Children.Add(_chartTools);
                }
                return _chartTools;
            }
        }

        /// <summary>The button strip in the upper right of the chart.</summary>
        public Panel ChartToolsPanel { get { return ChartTools; } }

        /// <summary>The button that swaps the big chart and the PIP.</summary>
        public Button SwapButton { get { return _swapButton; } }

        private void UpdateSwapButton()
        {
            if (_swapButton == null) return;
            // The button shows only while the PIP exists and is on screen; otherwise there is
            // nothing to swap with.
            _swapButton.Visibility = _pip != null && _pip.Showing ? Visibility.Visible : Visibility.Collapsed;
            _swapButton.ToolTip = _swap == null
                ? "Swap: show the PIP's chart big and the big chart in the PIP (or double-click the PIP)"
                : "Swapped: press again, or double-click the PIP, to put them back";
            _swapButton.SetResourceReference(Control.ForegroundProperty, _swap == null ? "TextBrush" : "AccentBrush");
        }

        private void PlacePip()
        {
            // Takes the host's whole size; the PIP uses PlaceArea and Overhang to keep clear of
            // the axis.
            if (_pip != null) _pip.Reposition(new Size(ChartHost.ActualWidth, ChartHost.ActualHeight));
        }

        private void OnPipStateChanged()
        {
            PipBox.IsChecked = _pipState.Visible;
            // Closing the PIP from its own controls undoes a swap just as the checkbox does.
            if (!_pipState.Visible) EndSwap(true);
            UpdateSwapButton();
            StateChanged?.Invoke();
        }

        /// <summary>The picture's remembered state, as JSON.</summary>
        public string PipJson { get { return _pipState.Save(); } }

        /// <summary>The picture in the picture itself, once there is one.</summary>
        public PipChart Pip { get { return _pip; } }

        /// <summary>True while the big chart and the picture are exchanged (<see cref="SwapMemory"/>).</summary>
        public bool Swapped { get { return _swap != null; } }

        /// <summary>The timeframe the big window's own chart is on: the one remembered while swapped.</summary>
        public int LayoutMinutes { get { return _swap != null ? _swap.MainMinutes : _regularMinutes; } }

        /// <summary>The live frame the big window is showing, 0 when swapped or not on a live frame.</summary>
        public int LayoutLiveFrame { get { return _swap == null && LiveFrames.IsLive(_minutes) ? _minutes : 0; } }

        /// <summary>Exchange the big chart and the PIP, or put them back when already swapped.</summary>
        public void SwapPip()
        {
            if (_pip == null || _disposed || !_pip.Showing) return;
            // Only entering a swap is blocked on a live frame; ending one is always allowed, so a
            // swap never gets stuck.
            if (_swap == null && LiveFrames.IsLive(_minutes))
            {
                Say("The swap needs minute bars or longer: the PIP cannot show " + ChartTimeframes.LongName(_minutes) + " bars.");
                return;
            }
            // _swapping marks the exchange as under way for the time the reloads triggered inside
            // it run; the finally clears it even if Swap throws.
            _swapping = true;
            try
            {
                if (_swap == null) Swap(); else EndSwap(true);
            }
            finally { _swapping = false; }
            UpdateSwapButton();
            StateChanged?.Invoke();
        }

        /// <summary>The picture takes the window's timeframe and scroll position (moved as a time) and its
        /// view width; the window takes the picture's timeframe and position.</summary>
        private void Swap()
        {
            ChartViewport v = _canvas.View;
            // The left edge is rounded to the nearest whole slot and stored as a time, because the
            // two charts may have different timeframes and slot numbers do not carry over.
            long mainFirst = (long)Math.Round(_axis.TimeOf(Math.Floor(v.FirstVisibleSlot + 0.5)));
            // Visible width plus margin, kept to 60..1500 slots: for example a view of 40.3 slots
            // with a margin of 10 gives 51, raised to 60.
            int mainSlots = (int)Math.Max(60, Math.Min(1500, Math.Ceiling(v.LastVisibleSlot - v.FirstVisibleSlot) + PadLeaveMargin));

            // The PIP's timeframe and left edge are read before it is switched to the big chart's,
            // since ShowTimeframe replaces them.
            int pipMinutes = _pip.CurrentMinutes;
            long pipFirst = _pip.FirstShownTimeT;

            // Only the big chart's own state is remembered; the PIP gets its own back through
            // ClearCustom.
            _swap = new SwapMemory
            {
                MainMinutes = _minutes,
                MainFirstTimeT = mainFirst,
                MainFollowing = _canvas.FollowingLive
            };
            _pip.ShowTimeframe(_minutes, _pre, _post, mainFirst, mainSlots);
            _pip.SetSwapped(true);
            ShowOnMain(pipMinutes, pipFirst);
        }

        /// <summary>Undo the exchange: the picture goes back to its own chart, and the big window gets its own
        /// timeframe back when <paramref name="restoreMain"/> is true.</summary>
        private void EndSwap(bool restoreMain)
        {
            // _swap is cleared before anything else so the CustomCleared and FitChanged handlers
            // that ClearCustom may raise find no swap and return at once.
            SwapMemory memory = _swap;
            if (memory == null) return;
            _swap = null;

            _pip.ClearCustom();
            _pip.SetSwapped(false);
            UpdateSwapButton();

            // A left-edge time is restored only if the big chart was not following live; otherwise 0
            // is passed and no scroll is pending.
            if (restoreMain) ShowOnMain(memory.MainMinutes, memory.MainFollowing ? 0 : memory.MainFirstTimeT);
        }

        /// <summary>Put the window on a timeframe: its bars reload when the timeframe changes, and the view is
        /// scrolled to the given (left) edge, kept in <see cref="_pendingFitTimeT"/> until the bars are in.</summary>
        private void ShowOnMain(int minutes, long firstTimeT)
        {
            // 0 or less means no target position, so any older pending scroll is dropped.
            _pendingFitTimeT = firstTimeT > 0 ? (long?)firstTimeT : null;
            if (minutes != _minutes)
            {
                _minutes = minutes;
                // Live frames are never stored as _regularMinutes, so LayoutMinutes always names a
                // bar timeframe.
                if (!LiveFrames.IsLive(minutes)) _regularMinutes = minutes;
                // The scroll waits in _pendingFitTimeT until the new bars are in, because slot
                // positions are unknown before the reload.
                Reload();
                return;
            }
            ApplyPendingFit();
        }

        /// <summary>Scroll the window to the remembered place, if there are bars.</summary>
        private void ApplyPendingFit()
        {
            // With no bars the pending time is kept, so the scroll still happens once bars arrive.
            if (!_pendingFitTimeT.HasValue || _bars.Count == 0) return;
            long t = _pendingFitTimeT.Value;
            _pendingFitTimeT = null;
            // _suppress keeps the programmatic scroll from being handled as a user scroll.
            _suppress = true;
            // Floor puts the remembered time at the left edge of its slot.
            _canvas.ShowFrom(Math.Floor(_axis.SlotOf(t)));
            _suppress = false;
        }
    }
}
