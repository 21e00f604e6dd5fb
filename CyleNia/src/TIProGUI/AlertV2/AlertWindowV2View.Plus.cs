using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The view's Symbol Plus settings and picker, the speed card and the top list's time frame
    /// picker, and the commands the rail's menu adds for the window.
    /// </summary>
    public partial class AlertWindowV2View
    {
        #region Symbol Plus

        /// <summary>The Symbol Plus settings of the grid. Setting them rebuilds the columns and the rail item.</summary>
        public SymbolPlusSettings SymbolPlus
        {
            get { return _plus; }
            set
            {
                // Kept as a copy, so later changes to the caller's object, the picker's draft
                // included, do not reach the grid unseen.
                _plus = (value ?? new SymbolPlusSettings()).Copy();
                ApplyLineSpacing();
                foreach (var row in _rows) EnsurePlus(row);
                if (_columns != null) RebuildColumns();
                ApplyColumnStyles();
                RefreshPlusRailItem();
                PrioritizeLogos();
            }
        }

        /// <summary>Opens the Symbol Plus picker on a copy of the current settings.</summary>
        public void ShowSymbolPlusPicker()
        {
            _plusDraft = _plus.Copy();
            _plusSample = PlusSampleRow();
            BuildPlusChoices();
            // The card fits the view with 16 pixels to spare at top and bottom, but is never below
            // 240 high.
            plusCard.MaxHeight = Math.Max(240, ActualHeight - 32);
            plusOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>One radio button per layout, each with its label and a preview.</summary>
        private void BuildPlusChoices()
        {
            // Keeps the Checked events raised while building from changing the draft.
            bool was = _buildingPlus;
            _buildingPlus = true;
            try
            {
                plusChoices.Children.Clear();
                foreach (SymbolPlusLayout layout in PlusChoicesInOrder)
                {
                    SymbolPlusLayout choice = layout;
                    var content = new Grid { Margin = new Thickness(2, 2, 0, 2), Width = PlusChoiceWidth };
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    content.Children.Add(new TextBlock
                    {
                        Text = SymbolPlusLayouts.Label(layout), VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 12, 0)
                    });
                    var preview = PlusPreview(layout, _plusDraft.Side, _plusDraft.Background, _colors.RowMode, _colors.RowCustom);
                    Grid.SetColumn(preview, 1);
                    content.Children.Add(preview);
                    var item = new RadioButton
                    {
                        Content = content,
                        GroupName = "awplus",
                        IsChecked = layout == _plusDraft.Layout,
                        Margin = new Thickness(0, 0, 0, 8),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    };
                    item.Checked += (s, e) => { if (_buildingPlus) return; _plusDraft.Layout = choice; UpdatePlusControls(); };
                    plusChoices.Children.Add(item);
                }
                UpdatePlusControls();
            }
            finally { _buildingPlus = was; }
        }

        /// <summary>The plate behind a symbol cell: black, or the theme's Symbol Plus plate.</summary>
        private Brush PlateBrush(SymbolPlusBackground background)
        {
            return background == SymbolPlusBackground.Black ? Brushes.Black : Token("SymbolPlusBgBrush");
        }

        /// <summary>The ink on a plate: white on black, the theme's text on the themed plate.</summary>
        private Brush PlateTextBrush(SymbolPlusBackground background)
        {
            return background == SymbolPlusBackground.Black ? Brushes.White : Token("TextBrush");
        }

        /// <summary>A sample row for the previews: the first row with a symbol, or a made-up one.</summary>
        private AlertRowV2 PlusSampleRow()
        {
            var first = _rows.FirstOrDefault(r => !string.IsNullOrEmpty(r.Symbol));
            if (first != null)
            {
                EnsurePlus(first, true);
                return first;
            }
            return new AlertRowV2
            {
                Symbol = "AAPL",
                Direction = AlertColorType.Bullish,
                Plus = SymbolPlusInfo.Build("AAPL", 189.32, 1.24, 0.66, false, CompanyLogoProvider.Shared.Get("AAPL"))
            };
        }

        /// <summary>
        /// Gives a row its Symbol Plus data, read from its fields, when the grid or the cards show
        /// it. A row that already has it keeps it.
        /// </summary>
        private void EnsurePlus(AlertRowV2 row)
        {
            EnsurePlus(row, _plus.IsOn || cardsHost.Visibility == Visibility.Visible);
        }

        private void EnsurePlus(AlertRowV2 row, bool wanted)
        {
            if (!wanted || row == null || row.Plus != null || row.Source == null) return;
            row.Plus = SymbolPlusInfo.FromRow(row.Source, CompanyLogoProvider.Shared.Get(row.Symbol));
        }

        /// <summary>Asks the logo provider to fetch the logos of the first rows first, when the layout shows a logo.</summary>
        private void PrioritizeLogos()
        {
            if (!_plus.IsOn || !SymbolPlusLayouts.HasLogo(_plus.Layout)) return;
            // Only the first 60 rows are put first. Any failure is swallowed: the order of
            // fetching is not worth failing over.
            try { CompanyLogoProvider.Shared.Prioritize(_rows.Take(60).Select(r => r.Symbol).Where(s => !string.IsNullOrEmpty(s))); }
            catch (Exception) { }
        }

        /// <summary>The symbol column, when Symbol Plus draws it.</summary>
        private bool IsSymbolPlus(DataGridColumn column, ColumnInfo info)
        {
            return _plus.IsOn && info.InternalCode == "D_Symbol" && column is DataGridTemplateColumn;
        }

        /// <summary>
        /// The symbol cell's own style when the chosen background has a plate. Null otherwise, so
        /// the grid's own style applies.
        /// </summary>
        private Style SymbolPlusCellStyle(Style baseCellStyle)
        {
            return PriceAlertsV2.PriceAlertsV2View.SymbolCellStyle(_plus, baseCellStyle);
        }

        /// <summary>The Symbol Plus rail item shows whether it is on.</summary>
        private void RefreshPlusRailItem()
        {
            btnRailPlus.SetResourceReference(Control.ForegroundProperty, _plus.IsOn ? "AccentBrush" : "TextMutedBrush");
        }

        #endregion

        #region Speed card

        /// <summary>Opens the card that sets how fast new alerts come into the list.</summary>
        public void ShowSpeedCard()
        {
            if (!_speedConfigured) return;
            var body = new StackPanel { Width = 380 };
            body.Children.Add(new TextBlock { Text = "Speed", Style = (Style)FindResource("Mc.H2") });
            _speedCardWords = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 10) };
            body.Children.Add(_speedCardWords);
            _speedCardStops = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            body.Children.Add(_speedCardStops);
            _speedCardHover = new CheckBox { Content = "Hold while the pointer is over the list", Margin = new Thickness(0, 0, 0, 4) };
            _speedCardHover.Click += (s, e) => ChooseSpeed(_speed.WithHoldOnHover(_speedCardHover.IsChecked == true));
            body.Children.Add(_speedCardHover);
            _speedCardScrolled = new CheckBox { Content = "Hold while the list is scrolled down", Margin = new Thickness(0, 0, 0, 10) };
            _speedCardScrolled.Click += (s, e) => ChooseSpeed(_speed.WithHoldWhenScrolled(_speedCardScrolled.IsChecked == true));
            body.Children.Add(_speedCardScrolled);
            _speedCardWaiting = new TextBlock { Margin = new Thickness(0, 0, 0, 6) };
            body.Children.Add(_speedCardWaiting);
            var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            _speedCardShow = new Button { Content = "Show waiting alerts", Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(0, 0, 8, 0) };
            _speedCardShow.Click += (s, e) => ShowWaitingRequested?.Invoke();
            var close = new Button { Content = "Close", Padding = new Thickness(12, 4, 12, 4) };
            close.Click += (s, e) => CloseSpeedCard();
            actions.Children.Add(_speedCardShow);
            actions.Children.Add(close);
            body.Children.Add(actions);
            _speedHost.Content = LayerCard(body);
            _speedLayer.Visibility = Visibility.Visible;
            RefreshSpeedCard();
        }

        /// <summary>Brings the open speed card up to date with the settings and the waiting count.</summary>
        private void RefreshSpeedCard()
        {
            if (!SpeedCardUp || _speedCardStops == null) return;
            bool was = _buildingSpeedCard;
            _buildingSpeedCard = true;
            try
            {
                _speedCardWords.Text = _speed.IsLive ? "Alerts come in as they arrive." : _speed.Describe();
                _speedCardStops.Children.Clear();
                var stops = AlertSpeedSettings.Stops(_speed.Style);
                int current = _speed.StopIndex();
                for (int i = 0; i < stops.Count; i++)
                {
                    int index = i;
                    var stop = new RadioButton
                    {
                        Content = stops[i].Label, ToolTip = stops[i].Words, GroupName = "awspeed",
                        IsChecked = i == current, Margin = new Thickness(0, 0, 10, 4)
                    };
                    stop.Checked += (s, e) => { if (!_buildingSpeedCard) ChooseSpeed(_speed.AtStop(index)); };
                    _speedCardStops.Children.Add(stop);
                }
                _speedCardHover.IsChecked = _speed.HoldOnHover;
                _speedCardScrolled.IsChecked = _speed.HoldWhenScrolled;
                _speedCardWaiting.Text = _speedWaiting > 0
                    ? _speedWaiting.ToString("N0") + (_speedWaiting == 1 ? " alert is" : " alerts are") + " waiting"
                    : "Nothing is waiting.";
                _speedCardShow.IsEnabled = _speedWaiting > 0;
            }
            finally { _buildingSpeedCard = was; }
        }

        private void ChooseSpeed(AlertSpeedSettings chosen)
        {
            if (_buildingSpeedCard || chosen == null) return;
            _speed = chosen;
            SpeedChosen?.Invoke(chosen);
            RefreshSpeedCard();
        }

        #endregion

        #region Time frame picker

        /// <summary>A top list's time frame was chosen in the picker.</summary>
        public event Action<TopListTimeFrame> TimeFrameChosen;

        private TopListTimeFrame _timeFrameShown;

        /// <summary>
        /// Opens the time frame picker on the given time frame. Without history (demo data) only
        /// the live choices can be made.
        /// </summary>
        public void ShowTimeFramePicker(TopListTimeFrame current, bool historyAllowed)
        {
            _timeFrameShown = current ?? new TopListTimeFrame();
            txtTfError.Visibility = Visibility.Collapsed;
            tfHistorical.IsEnabled = historyAllowed;
            pickTfTime.IsEnabled = historyAllowed;
            txtTfNote.Text = historyAllowed
                ? "A past time shows the list as it stood then."
                : "Past times are not available on delayed (demo) data.";
            pickTfTime.Latest = McDateTimeMath.UserNow();
            pickTfTime.Value = _timeFrameShown.Time ?? McDateTimeMath.UserNow();
            txtTfCount.Text = _timeFrameShown.Count.ToString();
            var pick = _timeFrameShown.Kind == TimeFrameKind.LiveAlways ? tfAlways
                : _timeFrameShown.Kind == TimeFrameKind.Historical && historyAllowed ? tfHistorical
                : tfMarket;
            pick.IsChecked = true;
            timeFrameOverlay.Visibility = Visibility.Visible;
        }

        private void CloseTimeFramePicker()
        {
            timeFrameOverlay.Visibility = Visibility.Collapsed;
        }

        private void TimeFrameApply_Click(object sender, RoutedEventArgs e)
        {
            int count;
            // The number of rows must be a whole number from 1 to 1000; anything else keeps the
            // picker open with an error.
            if (!int.TryParse(txtTfCount.Text.Trim(), out count) || count < 1 || count > 1000)
            {
                ShowTimeFrameError("Enter a number of rows from 1 to 1000.");
                return;
            }
            var chosen = new TopListTimeFrame { Count = count };
            if (tfHistorical.IsChecked == true)
            {
                DateTime time;
                if (!pickTfTime.TryGetValue(out time))
                {
                    ShowTimeFrameError("Enter a time like " + McDateTimeMath.UserNow().ToString("g",
                        System.Globalization.CultureInfo.CurrentCulture) + ", or pick it from the calendar.");
                    return;
                }
                chosen.Kind = TimeFrameKind.Historical;
                chosen.Time = time;
            }
            else
            {
                chosen.Kind = tfAlways.IsChecked == true ? TimeFrameKind.LiveAlways : TimeFrameKind.LiveMarketHours;
            }
            CloseTimeFramePicker();
            TimeFrameChosen?.Invoke(chosen);
        }

        private void TimeFrameCancel_Click(object sender, RoutedEventArgs e) { CloseTimeFramePicker(); }
        private void TimeFrameScrim_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { CloseTimeFramePicker(); }

        private void ShowTimeFrameError(string text)
        {
            txtTfError.Text = text;
            txtTfError.Visibility = Visibility.Visible;
        }

        #endregion

        /// <summary>The window's own commands, put after the rail's items in its menu.</summary>
        private IList<AlertRailMenu.Command> WindowCommands()
        {
            return new List<AlertRailMenu.Command>
            {
                new AlertRailMenu.Command
                {
                    Name = "Panel position…",
                    Description = "Choose the edge the panel sits on and how it shows",
                    Invoke = ShowRailPicker
                }
            };
        }
    }
}
