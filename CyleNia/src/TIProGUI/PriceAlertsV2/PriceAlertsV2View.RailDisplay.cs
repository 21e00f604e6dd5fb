/*
 * Manages the alert window's rail of buttons: dragging it to another edge of the view, the picker
 * card that sets its edge and how it appears, its right-click menu, and the Symbol+ picker that
 * restyles the grid's symbol column. A press on the grip becomes a drag, tracked through
 * BeginRailDrag, MoveRailDrag and DropRailDrag. If no drag began, the release counts as a click
 * and opens the picker. The chosen display mode is kept in _railDisplay, while _railNarrow and
 * _railAskedFor decide whether Shown is acting as AutoHide for now; each change to any of these
 * resets the auto-hider, reapplies the rail and resyncs the picker's radio buttons. The Symbol+
 * picker edits a draft copy of the settings, which reaches the grid only when Apply assigns it
 * back through SymbolPlus.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Ends a press on the grip. The drag flag is read before the press flag is cleared, so a
        /// press that never became a drag opens the picker, while a drag is committed to the edge
        /// under the pointer.
        /// </summary>
        private void RailGrip_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no press on the grip before it is ignored.
            if (!_railPress) return;
            bool wasDragging = _railDragging;
            _railPress = false;
            // The drag is dropped with commit before the capture is released, so any lost-capture
            // handling that follows finds no drag left and cannot cancel it.
            if (wasDragging) DropRailDrag(true);
            railGrip.ReleaseMouseCapture();
            e.Handled = true;
            if (!wasDragging) ShowRailPicker();
        }

        /// <summary>
        /// Capture lost any other way cancels: the press is forgotten and a drag in progress is
        /// dropped without moving the rail.
        /// </summary>
        private void RailGrip_LostCapture(object sender, MouseEventArgs e)
        {
            _railPress = false;
            if (_railDragging) DropRailDrag(false);
        }

        /// <summary>
        /// Repeated calls during one drag return early, so the auto-hider gets exactly one Hold to
        /// match the one Release in DropRailDrag.
        /// </summary>
        internal void BeginRailDrag()
        {
            if (_railDragging) return;
            _railDragging = true;
            // There is no target until MoveRailDrag sees the pointer over an edge, so a drop with
            // no move keeps the current edge.
            _railTarget = null;
            _autoHide.Hold();
            if (_railState.PointerLeft()) ApplyRail(false);
            // The size-all cursor is an application-wide override that DropRailDrag clears; both
            // grip handlers leave a drag through it.
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        /// <summary>The target edge follows the cursor.</summary>
        internal void MoveRailDrag(Point at)
        {
            if (!_railDragging) return;
            // EdgeAt maps the point to an edge, or to null, using the view's current size; a null
            // target hides the guide, and a release there leaves the edge unchanged.
            _railTarget = AlertRailEdges.EdgeAt(ActualWidth, ActualHeight, at.X, at.Y);
            if (_railTarget.HasValue) ShowRailGuide(_railTarget.Value);
            else railGuide.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ends a drag, and commit false means cancel. The flags, guide and cursor are all reset
        /// before RailEdge is set, so whatever setting the edge triggers sees no drag in progress.
        /// </summary>
        internal void DropRailDrag(bool commit)
        {
            if (!_railDragging) return;
            _railDragging = false;
            _autoHide.Release();
            var target = _railTarget;
            _railTarget = null;
            railGuide.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            // Example: dragged to the top and released, commit is true and target is Top, so
            // RailEdge becomes Top; released off every edge, target is null and the rail stays
            // put.
            if (commit && target.HasValue) RailEdge = target.Value;
            if (_railState.PointerLeft()) ApplyRail(false);
        }

        /// <summary>Where the panel would land if released now. Null off the edges or not dragging.</summary>
        internal AlertRailEdge? RailDragTarget => _railDragging ? _railTarget : null;

        /// <summary>
        /// Draws the drop guide as a strip along the target edge, as thick as the collapsed rail
        /// there and stretched along the edge, with a 2-pixel line on its inner side.
        /// </summary>
        private void ShowRailGuide(AlertRailEdge edge)
        {
            bool row = AlertRailEdges.IsRow(edge);
            // Top and bottom are rows, so their guide thickness is the collapsed row height; left
            // and right use the collapsed width.
            double thickness = row ? RailCollapsedRow : RailCollapsedWidth;
            railGuide.HorizontalAlignment = edge == AlertRailEdge.Left ? HorizontalAlignment.Left
                : edge == AlertRailEdge.Right ? HorizontalAlignment.Right : HorizontalAlignment.Stretch;
            railGuide.VerticalAlignment = edge == AlertRailEdge.Top ? VerticalAlignment.Top
                : edge == AlertRailEdge.Bottom ? VerticalAlignment.Bottom : VerticalAlignment.Stretch;
            // NaN leaves the length to the Stretch alignment set above.
            railGuide.Width = row ? double.NaN : thickness;
            railGuide.Height = row ? thickness : double.NaN;
            switch (edge)
            {
                case AlertRailEdge.Left:   railGuide.BorderThickness = new Thickness(0, 0, 2, 0); break;
                case AlertRailEdge.Top:    railGuide.BorderThickness = new Thickness(0, 0, 0, 2); break;
                case AlertRailEdge.Bottom: railGuide.BorderThickness = new Thickness(0, 2, 0, 0); break;
                // Right falls to the default case, so its inner line is on its left.
                default:                   railGuide.BorderThickness = new Thickness(2, 0, 0, 0); break;
            }
            railGuide.Visibility = Visibility.Visible;
        }

        /// <summary>Shows the picker card for where the rail sits and how it appears.</summary>
        private void ShowRailPicker()
        {
            // The guard keeps RailEdge_Checked from treating the checks set here as a user's
            // choice.
            _railPickerBuilding = true;
            try
            {
                railEdgeRight.IsChecked = _railEdge == AlertRailEdge.Right;
                railEdgeLeft.IsChecked = _railEdge == AlertRailEdge.Left;
                railEdgeTop.IsChecked = _railEdge == AlertRailEdge.Top;
                railEdgeBottom.IsChecked = _railEdge == AlertRailEdge.Bottom;
            }
            finally { _railPickerBuilding = false; }
            SyncRailDisplayChoice();
            railOverlay.Visibility = Visibility.Visible;
            // _railCardHolds allows one hold per opening: showing the card again while it is open
            // takes no second hold, and CloseRailPicker releases only if a hold was taken.
            if (!_railCardHolds)
            {
                _railCardHolds = true;
                _autoHide.Hold();                               // so the rail stays put while the card is open
            }
        }

        private void CloseRailPicker()
        {
            railOverlay.Visibility = Visibility.Collapsed;
            if (_railCardHolds)
            {
                _railCardHolds = false;
                _autoHide.Release();
            }
        }

        private void RailEdge_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored while the picker sets its own buttons, and before the view is loaded, when
            // checks come from the initial state.
            if (_railPickerBuilding || !IsLoaded) return;
            // The button's Tag names the edge; a tag that is not an edge name leaves RailEdge
            // alone.
            if (Enum.TryParse(((RadioButton)sender).Tag as string, out AlertRailEdge edge)) RailEdge = edge;
        }

        private void RailClose_Click(object sender, RoutedEventArgs e)
        {
            CloseRailPicker();
        }

        private void RailScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseRailPicker();
        }

        /// <summary>How the panel appears.</summary>
        public AlertRailDisplay RailDisplay
        {
            get => _railDisplay;
            set
            {
                // Assigning the current value does nothing, so no reset or reapply happens.
                if (value == _railDisplay) return;
                _railDisplay = value;
                // A choice made through this setter drops any earlier narrow-window request;
                // ChooseRailDisplay sets it again afterwards.
                _railAskedFor = false;
                // Next gets whether Shown is chosen, the previous narrow state and the width; only
                // Shown is ever stepped aside.
                _railNarrow = AlertRailNarrow.Next(_railDisplay == AlertRailDisplay.Shown, _railNarrow, ActualWidth);
                // _autoHide is null until InitRailDisplay runs, so the setter also works before
                // that.
                if (_autoHide != null) _autoHide.Reset();
                ApplyRail(false);
                SyncRailDisplayChoice();
            }
        }

        /// <summary>What the rail is doing right now: in a narrow window, Shown behaves as AutoHide without changing
        /// what is saved.</summary>
        private AlertRailDisplay EffectiveRailDisplay =>
            _railDisplay == AlertRailDisplay.Shown && _railNarrow ? AlertRailDisplay.AutoHide : _railDisplay;

        /// <summary>True while the rail is stepping aside for width and not for anything chosen.</summary>
        public bool RailSteppedAside => _railDisplay == AlertRailDisplay.Shown && _railNarrow;

        /// <summary>Slides the rail aside and back as the window is widened and narrowed.</summary>
        private void UpdateRailNarrow()
        {
            double width = ActualWidth;
            // A narrow-window request lasts until the window is at least 440 wide; after that,
            // narrowness for Shown is reckoned as usual.
            if (_railAskedFor && width >= 440) _railAskedFor = false;
            // While a request stands, Next is told Shown is not in force, so the rail is not
            // stepped aside in this window.
            bool narrow = AlertRailNarrow.Next(_railDisplay == AlertRailDisplay.Shown && !_railAskedFor, _railNarrow, width);
            // Nothing is reset or reapplied unless the narrow state flips, so ordinary resizing
            // does no work here.
            if (narrow == _railNarrow) return;
            _railNarrow = narrow;
            if (_autoHide != null) _autoHide.Reset();
            ApplyRail(false);
            SyncRailDisplayChoice();
        }

        /// <summary>Sets RailDisplay by hand, from the rail's own picker or its menu.</summary>
        private void ChooseRailDisplay(AlertRailDisplay display)
        {
            RailDisplay = display;
            // The setter has just cleared the request, so it is set afterwards from the choice and
            // the current width, and UpdateRailNarrow then reckons narrowness with it.
            _railAskedFor = AlertRailNarrow.IsAskingInANarrowWindow(display, ActualWidth);
            UpdateRailNarrow();
        }

        /// <summary>Whether the rail is on screen right now.</summary>
        public bool RailRevealed => _autoHide != null && _autoHide.Revealed;

        private void InitRailDisplay()
        {
            // The auto-hider's callback reapplies the rail with true; the other calls in this
            // class pass false.
            _autoHide = new AlertRailAutoHider(() => ApplyRail(true));
            rail.RenderTransform = _railSlide;
            // Only width changes matter for narrowness; height-only resizes skip the update.
            SizeChanged += (s, e) => { if (e.WidthChanged) UpdateRailNarrow(); };
            Loaded += (s, e) => UpdateRailSurf();
            // The surf button is refreshed on entering the rail only while it is not visible.
            rail.MouseEnter += (s, e) => { if (btnRailSurf.Visibility != Visibility.Visible) UpdateRailSurf(); };
            // A right-click in the main layer opens the rail menu, unless a control under it
            // already handled the click or it landed on a text input. ContextMenuOpening is
            // handled the same way so the rail menu replaces any default one, and OpenRailMenu
            // ignores the second call while a menu is open.
            MainLayer.MouseRightButtonUp += (s, e) => { if (!e.Handled && !AlertRailMenu.IsOverTextInput(e.OriginalSource as DependencyObject)) { e.Handled = true; OpenRailMenu(); } };
            MainLayer.ContextMenuOpening += (s, e) => { if (!AlertRailMenu.IsOverTextInput(e.OriginalSource as DependencyObject)) { e.Handled = true; OpenRailMenu(); } };
            // A right-click selects the row under it, unless that row is already selected.
            AlertGrid.PreviewMouseRightButtonDown += (s, e) =>
            {
                // Walks up the visual tree from the clicked element to its row; a click outside
                // any row leaves the selection alone.
                DependencyObject o = e.OriginalSource as DependencyObject;
                while (o != null && !(o is DataGridRow)) o = VisualTreeHelper.GetParent(o);
                if (!(o is DataGridRow row) || row.IsSelected) return;
                // Clearing first makes the right-clicked row the only selection. A right-click on
                // an already selected row keeps a selection of several rows.
                AlertGrid.SelectedItems.Clear();
                row.IsSelected = true;
            };
        }

        /// <summary>The group a rail item belongs to in the menu: alerts, the window, this window, the file.
        /// -1 for an item with no group.</summary>
        private static int RailGroupOf(string tag)
        {
            // Example: "rearm" gives 0 and "saveas" gives 3; any tag not listed gives -1.
            switch (tag)
            {
                case "new":
                case "edit":
                case "rearm":
                case "delete":
                    return 0;                                               // alerts
                case "view":
                case "share":
                case "colors":
                case "columns":
                case "actions":
                case "symbolplus":
                case "colorlock":
                    return 1;                                               // the window
                case "link":
                case "dock":
                case "surfing":
                case "duplicate":
                    return 2;                                               // this window
                case "saveas":
                case "savedefault":
                    return 3;                                               // the file
                default:
                    return -1;
            }
        }

        /// <summary>The rail's own menu. Built each time it is opened, so it is what the rail's buttons are now.</summary>
        public ContextMenu BuildRailMenu()
        {
            // The surf button is updated first, so its state is current when the entries are read
            // from the rail's buttons.
            UpdateRailSurf();
            var entries = AlertRailMenu.Entries(railItems.Children.OfType<Button>(), RailGroupOf);
            // Only the view entry gets sub-choices.
            foreach (var e in entries) if (e.Tag == "view") e.Choices = ViewChoices();
            // The current display is passed in for the menu to show, and a display chosen there
            // goes through ChooseRailDisplay, just as one chosen in the picker does.
            var menu = AlertRailMenu.Build(entries, tag => RailAction(tag), _railDisplay, display => ChooseRailDisplay(display),
                (Style)FindResource("Mc.Menu"), (Style)FindResource("Mc.MenuItem"), (Style)FindResource("Mc.MenuSeparator"), null);
            // A context menu opens in its own popup and does not inherit the view's font, so the
            // font is copied.
            menu.FontFamily = FontFamily;
            menu.FontSize = FontSize;
            return menu;
        }

        /// <summary>Opens the rail's menu at the pointer; one menu at a time.</summary>
        private void OpenRailMenu()
        {
            if (_railMenu != null && _railMenu.IsOpen) return;                // a second right-click does not open a second menu
            var m = BuildRailMenu();
            m.PlacementTarget = MainLayer;
            m.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
            // The field is cleared only if it still holds this menu, so a late Closed from an
            // older menu cannot drop a newer one.
            m.Closed += (s, e) => { if (ReferenceEquals(_railMenu, m)) _railMenu = null; };
            _railMenu = m;
            m.IsOpen = true;
        }

        private void ApplyRailDisplay(double thickness, bool animate)
        {
            var shown = EffectiveRailDisplay;
            // Menu mode takes the rail out of the layout entirely.
            rail.Visibility = shown == AlertRailDisplay.Menu ? Visibility.Collapsed : Visibility.Visible;
            // In AutoHide the rail is away unless the auto-hider reports it revealed; with no
            // auto-hider yet, it counts as away.
            bool away = shown == AlertRailDisplay.AutoHide && (_autoHide == null || !_autoHide.Revealed);
            // Otherwise the offset is zero. Animation happens only in AutoHide, and only when the
            // caller asks for it.
            AlertRailSlide.Apply(_railSlide, away ? AlertRailSlide.HiddenOffset(_railEdge, thickness) : new Vector(0, 0),
                animate && shown == AlertRailDisplay.AutoHide);
        }

        /// <summary>
        /// Pointer events reach the auto-hider only in effective AutoHide, which includes Shown
        /// stepped aside in a narrow window.
        /// </summary>
        private void AutoHidePointerEntered() { if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerEntered(); }
        private void AutoHidePointerLeft() { if (EffectiveRailDisplay == AlertRailDisplay.AutoHide) _autoHide.PointerLeft(); }
        private bool RailHiddenNow => EffectiveRailDisplay == AlertRailDisplay.AutoHide && !_autoHide.Revealed;

        private void SyncRailDisplayChoice()
        {
            // The previous guard value is restored rather than cleared, so a call made while a
            // guard is already up leaves it up.
            bool was = _railPickerBuilding;
            _railPickerBuilding = true;
            try
            {
                railShowAlways.IsChecked = _railDisplay == AlertRailDisplay.Shown;
                railShowAutoHide.IsChecked = _railDisplay == AlertRailDisplay.AutoHide;
                railShowMenu.IsChecked = _railDisplay == AlertRailDisplay.Menu;
            }
            finally { _railPickerBuilding = was; }
            // The note follows the saved choice; the narrow-window wording appears only for Shown.
            railShowNote.Text = _railDisplay == AlertRailDisplay.AutoHide
                ? "The panel slides out of the way, and comes back when the pointer rests at the edge it is on."
                : _railDisplay == AlertRailDisplay.Menu
                    ? "No panel: right-click anywhere in the window for everything it had, as in the classic windows."
                    : _railNarrow
                        ? "The panel stays where it is, but this window is narrow, so it steps aside until the window is wider. Right-click the window for the same things in a menu."
                        : "The panel stays where it is. Right-click the window for the same things in a menu.";
        }

        /// <summary>The picker's three display choices, by their tags.</summary>
        private void RailShow_Checked(object sender, RoutedEventArgs e)
        {
            if (_railPickerBuilding || !IsLoaded) return;
            // The Tag names the display; an unknown tag changes nothing.
            if (Enum.TryParse(((RadioButton)sender).Tag as string, out AlertRailDisplay display)) ChooseRailDisplay(display);
        }

        /// <summary>The Symbol+ settings of the grid. Setting them rebuilds the columns and the rail item.</summary>
        public SymbolPlusSettings SymbolPlus
        {
            get => _plus;
            set
            {
                // A null value becomes new default settings before Copy is taken.
                _plus = (value ?? new SymbolPlusSettings()).Copy();
                double height = SymbolPlusLayouts.RowHeight(_plus.Layout);
                // A layout with no positive row height leaves the grid's row height automatic.
                AlertGrid.RowHeight = height > 0 ? height : double.NaN;
                ApplyLineSpacing();
                BuildColumns();
                RefreshPlusRailItem();
            }
        }

        /// <summary>The Symbol+ rail item shows whether it is on and which layout.</summary>
        private void RefreshPlusRailItem()
        {
            // The button's first description is saved once, so it can be put back whenever Symbol+
            // is off.
            if (_plusRailOff == null) _plusRailOff = AwRail.GetDescription(btnRailPlus);
            bool on = _plus.IsOn;
            // A resource reference, so the color follows theme changes.
            btnRailPlus.SetResourceReference(Control.ForegroundProperty, on ? "AccentBrush" : "TextMutedBrush");
            AwRail.SetDescription(btnRailPlus, on ? PlusRailWords(_plus.Layout) : _plusRailOff);
        }

        private static string PlusRailWords(SymbolPlusLayout layout)
        {
            switch (layout)
            {
                case SymbolPlusLayout.Normal: return "On: logo, price and change";
                case SymbolPlusLayout.NoLogo: return "On: symbol, price and change";
                case SymbolPlusLayout.SymbolLogo: return "On: logo and symbol";
                case SymbolPlusLayout.SymbolLogoSmall: return "On: small logo and symbol";
                case SymbolPlusLayout.LogoOnly: return "On: logo only";
                // Layouts not listed get plain "On".
                default: return "On";
            }
        }

        /// <summary>The symbol cell's template: the variant's when Symbol+ is on, the plain one otherwise.</summary>
        private DataTemplate SymbolTemplate()
        {
            return _plus.IsOn ? SymbolPlusTemplates.Get(_plus.Layout, _plus.Side) : (DataTemplate)FindResource("Pa.Cell.Symbol");
        }

        /// <summary>The symbol cell's own style when Symbol+ is on and the chosen background has a plate: black, or the
        /// themed plate brush. Null otherwise, so the grid's own style applies.</summary>
        private Style SymbolCellStyle()
        {
            // Null when Symbol+ is off or the background has no plate, so the grid's own cell
            // style stays.
            if (!_plus.IsOn || !SymbolPlusPlates.HasPlate(_plus.Background)) return null;
            // The new style is based on this view's implicit DataGridCell style, so it keeps that
            // style and adds the plate.
            return SymbolCellStyle(_plus, (Style)FindResource(typeof(DataGridCell)));
        }

        /// <summary>The symbol cell's style for these Symbol+ settings, based on baseCellStyle (the alert window's too).</summary>
        internal static Style SymbolCellStyle(SymbolPlusSettings plus, Style baseCellStyle)
        {
            // The static form checks again, since it can be called without the instance wrapper
            // above.
            if (!plus.IsOn || !SymbolPlusPlates.HasPlate(plus.Background)) return null;
            var style = new Style(typeof(DataGridCell), baseCellStyle);
            if (plus.Background == SymbolPlusBackground.Black)
            {
                style.Setters.Add(new Setter(Control.BackgroundProperty, Brushes.Black));
                style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                // The black plate also sets PlusInk's backdrop to black.
                style.Setters.Add(new Setter(PlusInk.BackdropProperty, Brushes.Black));
            }
            else
            {
                // Other plates use dynamic resources, so the cell recolors with the theme.
                style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("SymbolPlusBgBrush")));
                style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
            }
            return style;
        }

        /// <summary>Asks the logo provider to fetch the logos of the first rows first, when the layout shows a logo.</summary>
        private void PrioritizeLogos()
        {
            if (!_plus.IsOn || !SymbolPlusLayouts.HasLogo(_plus.Layout)) return;
            // Only the first 60 rows in _rows' order are sent. Any exception from the provider is
            // swallowed, so a logo failure cannot stop settings from applying.
            try { CompanyLogoProvider.Shared.Prioritize(_rows.Cast<PriceAlertRow>().Take(60).Select(r => r.Symbol)); }
            catch (Exception) { }
        }

        /// <summary>A sample row for the previews: a copy of the first alert with a symbol, or a made-up one.</summary>
        private PriceAlertRow PlusSampleRow()
        {
            // The first row with a nonempty symbol gives a new row built on its alert and quote,
            // so the previews use their own row object.
            var symbol = _book.Rows.FirstOrDefault(r => !string.IsNullOrEmpty(r.Symbol));
            if (symbol != null) { var s = new PriceAlertRow(symbol.Alert, 0); s.ApplyQuote(symbol.Quote); return s; }
            // With no such row, a fixed made-up alert and quote are used, so the previews always
            // have something to show.
            var sample = new PriceAlertRow(new LimitAlert { Id = "sample", Symbol = "AAPL", Price = 190.0, IsLong = true }, 0);
            sample.ApplyQuote(new PriceQuote { Price = 189.32, ChangeDollars = 1.24, ChangePercent = 0.66, Company = "Apple Inc." });
            return sample;
        }

        /// <summary>Whether the Symbol+ picker is on screen.</summary>
        public bool IsSymbolPlusOpen => plusOverlay.Visibility == Visibility.Visible;

        /// <summary>Opens the Symbol+ picker on a copy of the current settings.</summary>
        public void ShowSymbolPlusPicker()
        {
            // The picker edits only _plusDraft; _plus is untouched until Apply.
            _plusDraft = _plus.Copy();
            _plusSample = PlusSampleRow();
            BuildPlusChoices();
            // The card may be at most 32 less than the view's height, but never under 240: a
            // 600-high view gives 568, and a 200-high view still gives 240.
            plusCard.MaxHeight = Math.Max(240, ActualHeight - 32);
            plusOverlay.Visibility = Visibility.Visible;
        }

        /// <summary>One radio button per layout, each with its label and a preview.</summary>
        private void BuildPlusChoices()
        {
            // The guard keeps the Checked handlers of the new buttons, and of the side and
            // background buttons set in UpdatePlusControls, from writing back to the draft during
            // the build.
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
                    var preview = PlusPreview(layout, _plusDraft.Side, _plusDraft.Background);
                    Grid.SetColumn(preview, 1);
                    content.Children.Add(preview);
                    var item = new RadioButton
                    {
                        Content = content,
                        GroupName = "paplus",
                        Style = (Style)FindResource("Mc.Radio"),
                        IsChecked = layout == _plusDraft.Layout,
                        Margin = new Thickness(0, 0, 0, 8),
                        HorizontalContentAlignment = HorizontalAlignment.Stretch
                    };
                    // A stable name per choice, registered again each time the list is rebuilt.
                    string name = "plus" + layout.ToString();
                    // Registering a name already in the scope throws, so a name left from the last
                    // build is unregistered first.
                    if (FindName(name) != null) UnregisterName(name);
                    RegisterName(name, item);
                    // Picking a layout updates the draft and regrays the side and background
                    // panels without rebuilding the list.
                    item.Checked += (s, e) => { if (_buildingPlus) return; _plusDraft.Layout = choice; UpdatePlusControls(); };
                    plusChoices.Children.Add(item);
                }
                UpdatePlusControls();
            }
            finally { _buildingPlus = false; }
        }

        /// <summary>The framed sample of a choice: the sample row's symbol cell in that layout, on the chosen background.</summary>
        private FrameworkElement PlusPreview(SymbolPlusLayout layout, LogoSide side, SymbolPlusBackground background)
        {
            // Off has no plate whatever the background, and only Black gets the black brush.
            bool plated = layout != SymbolPlusLayout.Off && SymbolPlusPlates.HasPlate(background);
            bool black = plated && background == SymbolPlusBackground.Black;
            FrameworkElement cell;
            if (layout == SymbolPlusLayout.Off)
            {
                // Off previews the plain symbol text.
                cell = new TextBlock { Text = _plusSample.Symbol, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            }
            else
            {
                double height = SymbolPlusLayouts.RowHeight(layout);
                // Other layouts render the sample through the same template the grid uses, 28 high
                // when the layout gives no height, and ignore the mouse so clicks reach the radio
                // button.
                cell = new ContentControl
                {
                    Content = _plusSample, ContentTemplate = SymbolPlusTemplates.Get(layout, side),
                    Height = height > 0 ? height : 28, IsHitTestVisible = false
                };
            }
            var cellFrame = new Border
            {
                Width = PlusPreviewCellWidth, MinHeight = 28, Padding = new Thickness(8, 0, 8, 0), Child = cell
            };
            if (black)
            {
                cellFrame.Background = Brushes.Black;
                PlusInk.SetBackdrop(cellFrame, Brushes.Black);
            }
            else if (plated)
            {
                cellFrame.SetResourceReference(Border.BackgroundProperty, "SymbolPlusBgBrush");
            }
            // The text color is set as inherited on the frame, so the template's text follows it:
            // white on black, the theme's text brush otherwise.
            Block.SetForeground(cellFrame, black ? Brushes.White : (Brush)FindResource("TextBrush"));
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A fixed 32-wide empty column follows the cell.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            grid.Children.Add(cellFrame);
            var card = new Border
            {
                Width = PlusPreviewWidth, Child = grid, ClipToBounds = true,
                CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            return card;
        }

        /// <summary>The side picker is for layouts with a logo, the background picker for any layout that is on;
        /// each is grayed otherwise.</summary>
        private void UpdatePlusControls()
        {
            bool logoed = SymbolPlusLayouts.HasLogo(_plusDraft.Layout);
            plusSidePanel.IsEnabled = logoed;
            plusSidePanel.Opacity = logoed ? 1 : 0.45;
            bool wide = _plusDraft.IsOn;
            plusBackgroundPanel.IsEnabled = wide;
            plusBackgroundPanel.Opacity = wide ? 1 : 0.45;
            // The guard is restored to its previous value, since this runs both inside
            // BuildPlusChoices and from a layout's Checked handler.
            bool was = _buildingPlus;
            _buildingPlus = true;
            (_plusDraft.Side == LogoSide.Left ? plusSideLeft : plusSideRight).IsChecked = true;
            (_plusDraft.Background == SymbolPlusBackground.Row ? plusBgRow
                : _plusDraft.Background == SymbolPlusBackground.Black ? plusBgBlack : plusBgCard).IsChecked = true;
            _buildingPlus = was;
        }

        private void PlusBackground_Checked(object sender, RoutedEventArgs e)
        {
            // Ignored before any picker has opened, while the buttons are being set in code, and
            // before load.
            if (_plusDraft == null || _buildingPlus || !IsLoaded) return;
            string tag = ((RadioButton)sender).Tag as string;
            // Any tag other than Row or Black means Card.
            var chosen = tag == "Row" ? SymbolPlusBackground.Row : tag == "Black" ? SymbolPlusBackground.Black : SymbolPlusBackground.Card;
            if (_plusDraft.Background == chosen) return;
            _plusDraft.Background = chosen;
            BuildPlusChoices();                         // repaints the previews
        }

        private void PlusSide_Checked(object sender, RoutedEventArgs e)
        {
            if (_plusDraft == null || _buildingPlus || !IsLoaded) return;
            // Any tag other than Right means Left.
            var chosen = (((RadioButton)sender).Tag as string) == "Right" ? LogoSide.Right : LogoSide.Left;
            if (_plusDraft.Side == chosen) return;
            _plusDraft.Side = chosen;
            BuildPlusChoices();                         // repaints the previews
        }

        /// <summary>Closes the picker: Cancel, or a click outside the card.</summary>
        private void ClosePlusPicker()
        {
            plusOverlay.Visibility = Visibility.Collapsed;
        }

        private void PlusCancel_Click(object sender, RoutedEventArgs e) { ClosePlusPicker(); }
        private void PlusScrim_MouseDown(object sender, MouseButtonEventArgs e) { ClosePlusPicker(); }

        /// <summary>Applies the picker's choice to the grid and closes the picker.</summary>
        private void PlusApply_Click(object sender, RoutedEventArgs e)
        {
            ClosePlusPicker();
            // The picker closes first and the draft is then handed to the setter; the draft stays
            // set, so ApplySymbolPlusDraft can apply it again later.
            SymbolPlus = _plusDraft;
            PrioritizeLogos();
            RaiseDisplayChanged();
        }

        /// <summary>Applies the picker's current choice, if the picker has been opened.</summary>
        public void ApplySymbolPlusDraft() { if (_plusDraft != null) PlusApply_Click(null, null); }
    }
}
