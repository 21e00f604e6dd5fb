using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.SingleStockV2
{
    /// <summary>
    /// V2 header band.
    ///
    /// HostHeight - the tab's height, supplied by the host.
    ///
    /// The header measures its own width rather than being told it, and steps down
    /// through progressively more compact layouts until its content fits.
    /// </summary>
    public partial class SingleStockHeader : UserControl
    {
        public static readonly DependencyProperty HostHeightProperty = DependencyProperty.Register(
            nameof(HostHeight), typeof(double), typeof(SingleStockHeader),
            new PropertyMetadata(0.0, (d, e) => ((SingleStockHeader)d).QueueFit()));

        public double HostHeight { get => (double)GetValue(HostHeightProperty); set => SetValue(HostHeightProperty, value); }

        /// <summary>
        /// 0 wide
        /// 1 stop and status go
        /// 2 relative volume goes
        /// 3 volume and stats go
        /// 4 exchange goes
        /// 5 logo goes
        /// 6 company row and flag go, price shrinks
        /// 8 move amount goes, compact symbol field and price
        /// </summary>
        public int HeaderStep { get; private set; }

        // Moving back to a wider step requires this much extra room, so the layout does
        // not jitter at a boundary.
        public const int Steps = 6;
        public const int LastStep = 8;    public const double ShortHeight = 300, MinimalHeight = 220, ReturnMargin = 16;
        const double MinCompanyName = 110;

        bool _fitQueued;
        System.ComponentModel.INotifyPropertyChanged _source;

        public SingleStockHeader()
        {
            InitializeComponent();

            // Same abbreviation as the alert window header.
            hdrRelVolLabel.Text = AlertWindowV2View.HeaderRules.Shorten("Relative volume");

            // A size change is already part of a layout pass, so Fit runs directly instead of
            // being queued.
            SizeChanged += (s, e) => Fit();
            IsVisibleChanged += (s, e) => { if (IsVisible) QueueFit(); };
            DataContextChanged += (s, e) => Listen(e.NewValue as System.ComponentModel.INotifyPropertyChanged);
            Loaded += (s, e) => { RegisterSymbolEntry(); Listen(DataContext as System.ComponentModel.INotifyPropertyChanged); Fit(); };
            Unloaded += (s, e) => Listen(null);

            DataContextChanged += (s, e) => HearTicks(e.NewValue as SingleStockV2View);

            lblPrice.SizeChanged += (s, e) => AlignBaselines();
            hdrMoveAmount.SizeChanged += (s, e) => AlignBaselines();
        }

        SingleStockV2View _ticks;

        void HearTicks(SingleStockV2View view)
        {
            // The reference check keeps repeated DataContext changes from subscribing twice.
            if (ReferenceEquals(view, _ticks)) return;

            if (_ticks != null) _ticks.LastTicked -= OnLastTicked;
            _ticks = view;
            if (_ticks != null) _ticks.LastTicked += OnLastTicked;
        }

        void OnLastTicked(bool up)
        {
            // Ticks arriving while hidden do not start a flash.
            if (IsVisible) hdrLastFlash.Flash(up);
        }

        // Hands the symbol combo to the enclosing SingleStockV2View.
        void RegisterSymbolEntry()
        {
            // The walk falls back to the logical parent where the visual parent is null, so it
            // still reaches the view across non-visual boundaries.
            for (var scan = (DependencyObject)this; scan != null;
                 scan = VisualTreeHelper.GetParent(scan) ?? LogicalTreeHelper.GetParent(scan))
            {
                if (scan is SingleStockV2View view) { view.RegisterSymbolCombo(cboSymbol); return; }
            }
        }

        void Listen(System.ComponentModel.INotifyPropertyChanged source)
        {
            // Unsubscribing from the old source before switching prevents a leaked or duplicate
            // handler. Unloaded passes null to detach.
            if (ReferenceEquals(source, _source)) return;
            if (_source != null) _source.PropertyChanged -= OnSourceChanged;
            _source = source;
            if (_source != null) _source.PropertyChanged += OnSourceChanged;
        }

        void OnSourceChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only properties that can change content widths trigger a refit. All others return
            // early.
            switch (e.PropertyName)
            {
                case nameof(SingleStockV2View.CompanyShort):
                case nameof(SingleStockV2View.ExchangeLine):
                case nameof(SingleStockV2View.Price):
                case nameof(SingleStockV2View.QRvol):
                case nameof(SingleStockV2View.QStop):
                case nameof(SingleStockV2View.Move):
                case nameof(SingleStockV2View.MoveAmount):
                case nameof(SingleStockV2View.SurfedFrom):
                case nameof(SingleStockV2View.MovePercent):
                case nameof(SingleStockV2View.FlagTooltip):
                case nameof(SingleStockV2View.QVolume):
                case nameof(SingleStockV2View.Density):
                case nameof(SingleStockV2View.MarketSessionShort):
                case nameof(SingleStockV2View.IsTabbed):
                case nameof(SingleStockV2View.IsDocked):
                    break;
                default:
                    return;
            }
            QueueFit();
        }

        void QueueFit()
        {
            if (_fitQueued) return;
            _fitQueued = true;
            // Background priority runs after layout and input, and the flag merges a burst of
            // property changes into a single Fit.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => { _fitQueued = false; Fit(); }));
        }

        public void Fit()
        {
            // A hidden or unsized control has no usable ActualWidth. IsVisibleChanged and
            // SizeChanged call Fit again once it has one.
            if (!IsVisible || ActualWidth < 1) return;

            double h = HostHeight > 0 ? HostHeight : double.PositiveInfinity;
            // The host height picks the widest step allowed: below 220 the search starts at 6,
            // below 300 at 3, otherwise at 0. A HostHeight of 0 means unset and counts as
            // unlimited.
            int want = h < MinimalHeight ? 6 : h < ShortHeight ? 3 : 0;

            while (want <= LastStep && !TryStep(want, want < HeaderStep ? ReturnMargin : 0)) want++;
            // When even LastStep fails, the loop exits with want = LastStep + 1, so the most
            // compact layout is re-applied and kept even if it still overflows.
            if (want > LastStep) { want = LastStep; ApplyStep(want); }

            HeaderStep = want;
            AlignBaselines();
        }

        bool TryStep(int step, double margin)
        {
            ApplyStep(step);
            // Cached measures would otherwise return sizes from the previous step's visibility, so
            // the whole subtree is invalidated first.
            InvalidateTree(grid);
            // Measuring unconstrained gives natural widths rather than widths clipped by the
            // current arrangement.
            grid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));

            // The margin is only non-zero when trying a wider step than the current one. For
            // example, at width 400 with padding 16+16 and a ReturnMargin of 16, avail is 352.
            double avail = ActualWidth - band.Padding.Left - band.Padding.Right - margin;
            double fixedW = (hdrLogo.Visibility == Visibility.Visible ? hdrLogo.DesiredSize.Width : 0)
                          + cboSymbol.DesiredSize.Width + hdrPriceBlock.DesiredSize.Width
                          + (hdrStats.Visibility == Visibility.Visible ? hdrStats.DesiredSize.Width : 0);
            if (fixedW > avail) return false;

            // The company name is the part allowed to compress.
            if (hdrCompany.Visibility == Visibility.Visible)
            {
                // Room for the company name is avail minus the left column (logo, or the flag when
                // the logo is hidden), the stats, the symbol lead and the exchange plus its 12
                // margin. For example, 352 - 32 - 180 - 10 - 62 = 68, which is below 110, so this
                // step fails.
                double company = avail
                               - (hdrLogo.Visibility == Visibility.Visible ? hdrLogo.DesiredSize.Width
                                  : hdrFlagHost.Visibility == Visibility.Visible ? hdrFlagHost.DesiredSize.Width : 0)
                               - (hdrStats.Visibility == Visibility.Visible ? hdrStats.DesiredSize.Width : 0)
                               - cboSymbol.Margin.Left
                               - (hdrExchange.Visibility == Visibility.Visible ? hdrExchange.DesiredSize.Width + 12 : 0);

                // The surf chip shares the company row; it is dropped when both do not fit.
                if (hdrSurf.Visibility == Visibility.Visible)
                {
                    double surf = hdrSurf.DesiredSize.Width + hdrSurf.Margin.Left;
                    // The chip is kept only if the name still gets at least MinCompanyName (110)
                    // afterwards.
                    if (company - surf >= MinCompanyName) company -= surf;
                    else hdrSurf.Visibility = Visibility.Collapsed;  // no room to keep both
                }
                // A name squeezed below 110 fails the step, so the next, more compact step is
                // tried.
                if (company < MinCompanyName) return false;
            }
            return true;
        }

        void ApplyStep(int step)
        {
            // Each step hides what the previous ones did, so the order below decides what
            // goes first.
            var shown = Visibility.Visible;
            var gone = Visibility.Collapsed;

            // From step 6 on, the company row and flag are gone and fonts come from the compact
            // resources.
            bool tiny = step >= 6;

            hdrStop.Visibility = hdrStatus.Visibility = step < 1 ? shown : gone;
            hdrRelVol.Visibility = step < 2 ? shown : gone;
            hdrVolume.Visibility = hdrStats.Visibility = step < 3 ? shown : gone;
            hdrExchange.Visibility = step < 4 ? shown : gone;
            // The surf chip appears only at step 0, and only when SurfedFrom has text.
            hdrSurf.Visibility = step < 1 && !string.IsNullOrEmpty((DataContext as SingleStockV2View)?.SurfedFrom) ? shown : gone;
            hdrLogo.Visibility = step < 5 ? shown : gone;

            // Minimal: the company row goes, and the flag with it.
            hdrCompany.Visibility = tiny ? gone : shown;
            hdrMoveAmount.Visibility = step < LastStep ? shown : gone;
            // With the move amount hidden, the percent sits flush against the price.
            hdrMovePercent.Margin = new Thickness(step < LastStep ? 8 : 0, 0, 0, 0);
            hdrFlagHost.Visibility = tiny ? gone : shown;

            // Without the logo the symbol field and company row start flush.
            double symLead = step < 5 ? 10 : 0;
            // The lead is 10 while the logo shows and 0 from step 5 onward.
            cboSymbol.Margin = new Thickness(symLead, 0, 0, 0);
            hdrCompany.Margin = new Thickness(symLead, 3, 0, 0);

            // Compact steps shrink the price, the move and the band padding.
            bool small = step >= LastStep;
            // The symbol field narrows from 96 to 80 only at LastStep.
            cboSymbol.Width = small ? 80 : 96;
            if (tiny)
            {
                // A resource reference follows theme changes, unlike a fixed value.
                lblPrice.SetResourceReference(TextBlock.FontSizeProperty, small ? "Ti.Size15" : "Ti.Size18");
                hdrMoveAmount.SetResourceReference(TextBlock.FontSizeProperty, "Ti.Size11");
                hdrMovePercent.SetResourceReference(TextBlock.FontSizeProperty, "Ti.Size11");
                band.Padding = new Thickness(small ? 8 : 12, 6, small ? 8 : 12, 6);
            }
            else
            {
                // Clearing the local values returns the style sizes (23 and 16) and the XAML
                // padding (16,10).
                lblPrice.ClearValue(TextBlock.FontSizeProperty);
                hdrMoveAmount.ClearValue(TextBlock.FontSizeProperty);
                hdrMovePercent.ClearValue(TextBlock.FontSizeProperty);
                band.ClearValue(Border.PaddingProperty);
            }
        }

        // Lifts the move stack so its baseline lines up with the price's baseline.
        void AlignBaselines()
        {
            if (lblPrice.ActualHeight <= 0 || hdrMoveAmount.ActualHeight <= 0) return;

            // BaselineOffset is measured from the top, so height minus offset is the part below
            // the baseline.
            double below = lblPrice.ActualHeight - lblPrice.BaselineOffset;
            double moveBelow = hdrMoveAmount.ActualHeight - hdrMoveAmount.BaselineOffset;
            // The lift equals the difference in descent below the baseline. For example, price
            // descent 6 and move descent 4 give a lift of 2. The lift is never negative.
            double lift = Math.Max(0, Math.Round(below - moveBelow));

            var m = hdrMoveStack.Margin;
            // Small differences are ignored, so a sub-pixel change does not trigger another layout
            // pass.
            if (Math.Abs(m.Bottom - lift) > 0.5)
                hdrMoveStack.Margin = new Thickness(m.Left, 0, m.Right, lift);
        }

        // Invalidates the whole subtree so every node is measured against its siblings'
        // new visibility.
        static void InvalidateTree(DependencyObject root)
        {
            // Only UIElements carry measure state, but the walk still descends through every
            // visual child.
            if (root is UIElement ui) ui.InvalidateMeasure();
            for (int count = VisualTreeHelper.GetChildrenCount(root), i = 0; i < count; i++)
                InvalidateTree(VisualTreeHelper.GetChild(root, i));
        }
    }
}
