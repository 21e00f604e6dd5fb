/*
 * Switches the price-alert surface between the grid and the Matrix chart, and runs the command
 * rail beside it. The Matrix side keeps the states, closest-count and distance settings in fields,
 * shows them on chips whose word form FitMatrixBar picks from the room there is, and offers menus
 * that change them. It also mirrors the grid's SelectedItems onto the chart, and writes
 * non-default settings to XML and reads them back. The rail side places the rail on one of four
 * edges, sizes its commands from the room and the visible count, and opens and pins it through
 * _railState. Rail buttons send their tag to RailAction, and a drag of the grip is started here.
 * ApplyRailEdge has to run before ApplyRail, because the sizes and margins depend on whether the
 * rail is a row or a column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Xml;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View : UserControl, IDisposable
    {
        //The Matrix is shown only while it is the chosen view and nothing covers the surface.
        private void UpdateMatrixHost()
        {
            bool blocked = EmptyState.Visibility == Visibility.Visible || LockedLayer.Visibility == Visibility.Visible;
            // Collapsed rather than Hidden, so the host gives up its layout space as well as its
            // pixels while the grid or an overlay is in charge.
            MatrixHost.Visibility = MatrixMode && !blocked ? Visibility.Visible : Visibility.Collapsed;
        }

        //The rail's view command carries the icon and the name of the view being shown.
        private void RefreshViewRailItem()
        {
            bool matrix = MatrixMode;
            // FindResource throws when a key is not found, so both icon keys must be reachable
            // from this control.
            AwRail.SetIcon(btnRailView, (Geometry)FindResource(matrix ? "Pa.Icon.Matrix" : "Mc.Icon.Grid"));
            AwRail.SetDescription(btnRailView, matrix ? "Showing the matrix. Or the grid" : "Showing the grid. Or the matrix");
        }

        //-------------------------------------------------------------------------
        // The Grid / Matrix picker
        //-------------------------------------------------------------------------

        public bool ViewPickerOpen { get { return ViewLayer.Visibility == Visibility.Visible; } }
        /// <summary>
        /// The radio buttons are set while _buildingViewChoice is true, so ViewChoice_Checked
        /// ignores the Checked events this raises. Without the flag, opening the picker would close
        /// it again at once and reassign ViewMode. The finally clears the flag even if setting
        /// IsChecked throws.
        /// </summary>
        public void ShowViewPicker()
        {
            _buildingViewChoice = true;
            try
            {
                viewGrid.IsChecked = !MatrixMode;
                viewMatrix.IsChecked = MatrixMode;
            }
            finally { _buildingViewChoice = false; }
            // The layer is shown only after the buttons match the current mode, and ViewPickerOpen
            // reads this same visibility.
            ViewLayer.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Closing only collapses the layer; the mode is left as it is, so closing without a choice
        /// changes nothing.
        /// </summary>
        private void CloseViewPicker()
        {
            ViewLayer.Visibility = Visibility.Collapsed;
        }

        private void ViewClose_Click(object sender, RoutedEventArgs e)
        {
            CloseViewPicker();
        }

        /// <summary>
        /// A press on the scrim around the picker dismisses it with no choice made.
        /// </summary>
        private void ViewScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseViewPicker();
        }

        /// <summary>
        /// Shared by both radio buttons; Checked fires only on the button that becomes checked, so
        /// the one being unchecked is never handled here.
        /// </summary>
        private void ViewChoice_Checked(object sender, RoutedEventArgs e)
        {
            if (_buildingViewChoice) return;

            PriceAlertViewMode mode;
            // The button's Tag must spell a PriceAlertViewMode name: a Tag of "Matrix" parses to
            // PriceAlertViewMode.Matrix. A Tag that names no mode leaves the picker open and the
            // mode unchanged.
            if (!Enum.TryParse((string)((RadioButton)sender).Tag, out mode)) return;
            CloseViewPicker();
            ViewMode = mode;
        }

        /// <summary>
        /// The same two choices as the picker, as rail menu commands. Checked is worked out when
        /// the list is built, so the list has to be built again to reflect a later change of mode.
        /// </summary>
        private IList<AlertRailMenu.Command> ViewChoices()
        {
            return new List<AlertRailMenu.Command>
            {
                ViewChoice(PriceAlertViewMode.Grid, "Grid", "The alerts in rows and columns", "Mc.Icon.Grid"),
                ViewChoice(PriceAlertViewMode.Matrix, "Matrix", "A chart of the alerts closest to firing", "Pa.Icon.Matrix")
            };
        }

        /// <summary>
        /// mode is captured by the Invoke delegate, so each command sets its own mode when run.
        /// Checked compares with the _viewMode field as it stands at build time.
        /// </summary>
        private AlertRailMenu.Command ViewChoice(PriceAlertViewMode mode, string name, string description, string icon)
        {
            return new AlertRailMenu.Command
            {
                Name = name, Description = description,
                Icon = (Geometry)FindResource(icon),
                Checked = mode == _viewMode,
                Invoke = delegate { ViewMode = mode; }
            };
        }

        //-------------------------------------------------------------------------
        // The Matrix settings: states, closest, and the width gate
        //-------------------------------------------------------------------------

        private void SyncMatrixChips()
        {
            // An empty _matrixStates means no filter, which is why the tooltip then speaks of any
            // state. The trailing ▾ marks each chip as opening a menu.
            StatesChip.Content = PriceAlertMatrix.StatesText(_matrixStates, _matrixWords) + " ▾";
            StatesChip.ToolTip = (_matrixStates.Count == 0 ? "Draw alerts in any state" : "Draw " + PriceAlertMatrix.StatesWords(_matrixStates) + " alerts") + ". Click to choose the states.";

            string closest = _matrixClosest.ToString();
            // Long form reads "Closest 20 ▾" and short form "Top 20 ▾" for a count of 20.
            ClosestChip.Content = (_matrixWords ? "Closest " : "Top ") + closest + " ▾";
            ClosestChip.ToolTip = "Draw at most " + closest + " alerts: the ones closest to firing. Click to change.";

            // A limit of zero or less means no distance limit, so WithinText is only asked for
            // positive limits here. A positive limit reads "Within " plus its text in the long
            // form and "±" plus its text in the short form.
            string within = _matrixWithin <= 0 ? null : PriceAlertMatrix.WithinText(_matrixWithin);
            WithinChip.Content = (within == null ? (_matrixWords ? "Any distance" : "Any") : (_matrixWords ? "Within " : "±") + within) + " ▾";
            WithinChip.ToolTip = within == null ? "Draw alerts at any distance from firing. Click to change." : "Leave out alerts further than " + within + " from their level. Click to change.";
        }

        //Changes the words the chips use and nothing else about what is drawn.
        private void SetMatrixWords(bool words)
        {
            // An unchanged form skips the re-sync, so this cannot stand in for SyncMatrixChips
            // after a setting itself changes.
            if (_matrixWords == words) return;

            _matrixWords = words;
            SyncMatrixChips();
        }

        private void FitMatrixBar(double room)
        {
            //The strip is measured twice, with the long words and with the short ones; the first form
            //that fits the room decides the words and the width of the search box.
            ChipBar.Visibility = Visibility.Collapsed;
            MatrixBar.Visibility = Visibility.Visible;
            TotalBox.Visibility = Visibility.Collapsed;

            SetMatrixWords(true);
            double wordyNatural = Natural(MatrixBar, true);
            SetMatrixWords(false);
            double terseNatural = Natural(MatrixBar, true);

            // Five forms, widest first: long words with a 190 search box, long with 150, short
            // with 150, short with 110, and short with no search box. The 10 is the gap before the
            // box. For example, with long 600, short 450 and room 700, the steps are 800, 760,
            // 610, 570 and 450. The first that fits is index 2: short words and a 150 box.
            double[] steps = new[]
            {
                wordyNatural + 10 + 190,
                wordyNatural + 10 + 150,
                terseNatural + 10 + 150,
                terseNatural + 10 + 110,
                terseNatural
            };
            // If nothing fits, not even the bare short strip, the last form is still used; nothing
            // beyond the search box is ever dropped.
            int form = steps.Length - 1;
            for (int i = 0; i < steps.Length; i++)
            {
                if (steps[i] <= room) { form = i; break; }
            }
            MatrixBarForm = form;

            // Only forms 0 and 1 use the long words. The words are set again because the measuring
            // left the short ones in place.
            SetMatrixWords(form <= 1);
            SearchBox.Visibility = form == steps.Length - 1 ? Visibility.Collapsed : Visibility.Visible;
            // The widths follow the steps: form 0 gets 190, forms 1–2 get 150, and form 3 gets
            // 110. Form 4 also gets 110 but is collapsed.
            SearchBox.Width = form == 0 ? 190 : form <= 2 ? 150 : 110;
        }

        public ContextMenu BuildStatesMenu()
        {
            ContextMenu menu = new ContextMenu { Style = (Style)FindResource("Mc.Menu") };
            Style style = (Style)FindResource("Mc.MenuItem");
            // Counts are read from the book's rows each time the menu is built, so a menu left
            // open does not follow later changes to the alerts.
            Dictionary<PriceAlertState, int> counts = PriceAlertFilter.Counts(_book.Rows);

            Dictionary<PriceAlertState, MenuItem> lines = new Dictionary<PriceAlertState, MenuItem>();
            // "All states" stands for the empty list, the unfiltered case, rather than a list
            // naming every state.
            MenuItem all = new MenuItem { Header = "All states", IsCheckable = true, IsChecked = _matrixStates.Count == 0, Style = style, StaysOpenOnClick = true, ToolTip = "Draw alerts in every state" };
            // Re-reads _matrixStates after every click and resets every check mark.
            // StaysOpenOnClick keeps the menu up, and IsCheckable's own toggle can disagree with
            // the resulting list. For example, clicking an already checked "All states" would
            // uncheck it, and refresh checks it again.
            Action refresh = delegate
            {
                foreach (KeyValuePair<PriceAlertState, MenuItem> line in lines) line.Value.IsChecked = _matrixStates.Contains(line.Key);
                all.IsChecked = _matrixStates.Count == 0;
            };

            // A fresh empty list is assigned rather than the current one cleared, so the
            // MatrixStates setter sees a new value.
            all.Click += delegate { MatrixStates = new List<PriceAlertState>(); refresh(); };
            menu.Items.Add(all);
            menu.Items.Add(new Separator { Style = TryFindResource("Mc.MenuSeparator") as Style });

            // Every state is there to be chosen, including one with nothing in it.
            foreach (PriceAlertState state in PriceAlertMatrix.AllStates)
            {
                PriceAlertState chosen = state;
                MenuItem line = new MenuItem
                {
                    Header = state + " (" + counts[state] + ")",
                    IsCheckable = true, IsChecked = _matrixStates.Contains(state), Style = style, StaysOpenOnClick = true,
                    ToolTip = state == PriceAlertState.Working ? "Alerts waiting for their price: drawn by how far each is from its level" : "Alerts that are " + state.ToString().ToLowerInvariant() + ": drawn on the line, the newest first"
                };
                line.Click += delegate
                {
                    // The current list is copied, toggled and assigned, not changed in place.
                    // Remove returns false for a state not in the list, and then it is added. With
                    // [Working], clicking Triggered gives [Working, Triggered]. Clicking Working
                    // in [Working] gives [], which means all states, so unchecking the last state
                    // turns "All states" back on.
                    List<PriceAlertState> next = new List<PriceAlertState>(_matrixStates);
                    if (!next.Remove(chosen)) next.Add(chosen);
                    MatrixStates = next;
                    refresh();
                };
                lines[state] = line;
                menu.Items.Add(line);
            }
            return menu;
        }

        /// <summary>
        /// One line per entry in ClosestChoices. There is no StaysOpenOnClick, so the menu closes
        /// on a choice. If _matrixClosest is not one of the choices, no line shows a check.
        /// </summary>
        public ContextMenu BuildClosestMenu()
        {
            ContextMenu menu = new ContextMenu { Style = (Style)FindResource("Mc.Menu") };
            Style style = (Style)FindResource("Mc.MenuItem");
            foreach (int n in PriceAlertMatrix.ClosestChoices)
            {
                int chosen = n;
                MenuItem line = new MenuItem { Header = n + " closest", IsCheckable = true, IsChecked = n == _matrixClosest, Style = style, ToolTip = "Draw at most " + n + " alerts: the ones closest to firing" };
                line.Click += delegate { MatrixClosest = chosen; };
                menu.Items.Add(line);
            }
            return menu;
        }

        public ContextMenu BuildWithinMenu()
        {
            ContextMenu menu = new ContextMenu { Style = (Style)FindResource("Mc.Menu") };
            Style style = (Style)FindResource("Mc.MenuItem");
            // A choice of zero or less is the no-limit entry and is shown by its bare text. The
            // check uses exact equality with _matrixWithin, so a loaded limit outside the list
            // checks nothing.
            foreach (double limit in PriceAlertMatrix.WithinChoices)
            {
                double chosen = limit;
                string text = PriceAlertMatrix.WithinText(limit);
                MenuItem line = new MenuItem
                {
                    Header = limit <= 0 ? text : "Within " + text,
                    IsCheckable = true, IsChecked = limit == _matrixWithin, Style = style,
                    ToolTip = limit <= 0 ? "Draw alerts at any distance from firing" : "Leave out alerts further than " + text + " from their level"
                };
                line.Click += delegate { MatrixWithin = chosen; };
                menu.Items.Add(line);
            }
            return menu;
        }

        //The strip's pickers open below their chip and hold the chip depressed for as long as one is open.
        private static void OpenMatrixMenu(ToggleButton chip, ContextMenu menu)
        {
            // Each call adds another Opened/Closed pair to the menu; the Build methods return a
            // new menu every time. IsOpen is set last, so the handlers are in place before Opened
            // is raised.
            menu.PlacementTarget = chip;
            menu.Placement = PlacementMode.Bottom;
            menu.Opened += delegate { chip.IsChecked = true; };
            menu.Closed += delegate { chip.IsChecked = false; };
            menu.IsOpen = true;
        }

        //-------------------------------------------------------------------------
        // The chart's selection
        //-------------------------------------------------------------------------

        // The chart shows the table's selection.
        private void SyncMatrixSelection()
        {
            // Only PriceAlertRow items count, and the chart is given their Ids rather than the
            // rows.
            MatrixChart.SetSelected(AlertGrid.SelectedItems.OfType<PriceAlertRow>().Select(r => r.Id));
        }

        // Click: ctrl-click toggles, shift-click adds, a plain one starts the selection again.
        private void MatrixDotClicked(PriceAlertRow row, ModifierKeys keys)
        {
            // The grid's SelectedItems is changed directly, so the grid stays the one record of
            // the selection. With {A, B} selected, a plain click on C gives {C}, ctrl-click on C
            // gives {A, B, C}, ctrl-click on A gives {B}, and shift-click on C gives {A, B, C}.
            IList selection = AlertGrid.SelectedItems;
            if ((keys & ModifierKeys.Control) != 0 && selection.Contains(row)) selection.Remove(row);
            else
            {
                if ((keys & (ModifierKeys.Control | ModifierKeys.Shift)) == 0) selection.Clear();
                if (!selection.Contains(row)) selection.Add(row);
            }
            // Raised for every click, even one that has just deselected the row.
            SymbolActivated?.Invoke(row, false);
        }

        // A right-click on a selected dot keeps the selection.
        private void MatrixDotRightClicked(PriceAlertRow row)
        {
            // A right-click on a dot outside the selection makes that row the only one selected,
            // so what follows the right-click acts on the dot that was clicked.
            IList selection = AlertGrid.SelectedItems;
            if (selection.Contains(row)) return;
            selection.Clear();
            selection.Add(row);
        }

        //A click on the chart past every dot clears the selection - only a plain click, because
        //ctrl-clicking at nothing throws nothing away.
        private void MatrixBackgroundClicked(ModifierKeys keys)
        {
            // Clear is called only when something is selected; with nothing selected the click
            // does nothing.
            if ((keys & ModifierKeys.Control) == 0 && AlertGrid.SelectedItems.Count > 0) AlertGrid.SelectedItems.Clear();
        }

        /// <summary>
        /// Only values that differ from the defaults are written. LoadMatrix falls back to the same
        /// defaults for missing properties, so a grid view with default settings writes nothing and
        /// still reads back the same.
        /// </summary>
        private void SaveMatrix(XmlNode description)
        {
            if (MatrixMode) XmlHelper.SetProperty(description, "VIEW", "MATRIX");
            if (!PriceAlertMatrix.IsDefaultStates(_matrixStates)) XmlHelper.SetProperty(description, "MATRIX_STATES", PriceAlertMatrix.StatesKey(_matrixStates));
            if (_matrixClosest != PriceAlertMatrix.DefaultClosest) XmlHelper.SetProperty(description, "MATRIX_CLOSEST", _matrixClosest);
            if (_matrixWithin != PriceAlertMatrix.DefaultWithin) XmlHelper.SetProperty(description, "MATRIX_WITHIN", _matrixWithin);
        }

        private void LoadMatrix(XmlNode description)
        {
            // The three settings are assigned before ViewMode, each through its property.
            MatrixStates = PriceAlertMatrix.ParseStates(XmlHelper.Property(description, "MATRIX_STATES", ""));
            MatrixClosest = XmlHelper.Property(description, "MATRIX_CLOSEST", PriceAlertMatrix.DefaultClosest);
            MatrixWithin = XmlHelper.Property(description, "MATRIX_WITHIN", PriceAlertMatrix.DefaultWithin);
            // The comparison ignores case. Any other value, including a missing one, gives the
            // grid.
            ViewMode = string.Equals(XmlHelper.Property(description, "VIEW", ""), "MATRIX", StringComparison.OrdinalIgnoreCase)
                ? PriceAlertViewMode.Matrix : PriceAlertViewMode.Grid;
        }

        //-------------------------------------------------------------------------
        // The rail: grab and drag to any edge, hover to open when collapsed
        //-------------------------------------------------------------------------

        public event Action<string> RailUsed;
        public AlertRailPin RailPin
        {
            get { return _railState.Pin; }
            // The pin is handed to _railState, and the rail is reapplied at once without
            // animation.
            set { _railState.Restore(value); ApplyRail(false); }
        }
        public AlertRailEdge RailEdge
        {
            get { return _railEdge; }
            set
            {
                // Setting the same edge does nothing. Otherwise the edge layout comes first, then
                // size and margins, then ArrangeForSize. That last call also runs when ApplyRail
                // does nothing because it is already running.
                if (value == _railEdge) return;
                _railEdge = value;
                ApplyRailEdge();
                ApplyRail(false);
                ArrangeForSize();
            }
        }
        //True while the rail runs along a horizontal edge and lays its commands out in one row.
        private bool RailIsRow { get { return AlertRailEdges.IsRow(_railEdge); } }
        public IReadOnlyList<Button> RailButtons
        {
            // A new list on each read, so callers get a snapshot of the Button children rather
            // than a live view.
            get { return railItems.Children.OfType<Button>().ToList(); }
        }

        private void InitRail()
        {
            rail.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                // Only the length along the rail changes how commands fit: the width for a row,
                // the height for a column.
                if (RailIsRow ? e.WidthChanged : e.HeightChanged) UpdateRailMetrics();
            };

            // Hiding or showing a command changes how many share the rail.
            foreach (Button button in railItems.Children.OfType<Button>())
                button.IsVisibleChanged += delegate { UpdateRailMetrics(); };
            // The pin is counted in the rail metrics too, and ApplyRailEdge hides and shows it as
            // the edge changes.
            btnPin.IsVisibleChanged += delegate { UpdateRailMetrics(); };

            railScroll.PreviewMouseWheel += delegate(object s, MouseWheelEventArgs e)
            {
                // Only a row turns the wheel into sideways scrolling; in a column the wheel
                // scrolls vertically as usual.
                if (railItems.Arrangement != RailArrangement.Row) return;
                // Delta is positive when the wheel turns away from the user, so subtracting it
                // scrolls toward the start of the row.
                railScroll.ScrollToHorizontalOffset(railScroll.HorizontalOffset - e.Delta);
                e.Handled = true;
            };

            //Once the control is laid out, the rail's size is known.
            Loaded += delegate { UpdateRailMetrics(); };

            // The edge layout is set first because ApplyRail reads the arrangement and the
            // orientation the edge decides.
            ApplyRailEdge();
            ApplyRail(false);
        }

        //The rail's widths, heights and margins follow from how many commands it holds, how much
        //room it has to hold them in, and which way it is laid out.
        private void UpdateRailMetrics()
        {
            RailArrangement arrangement = railItems.Arrangement;
            // The pin button is counted alongside the command buttons whenever it is visible.
            int visible = railItems.Children.OfType<Button>().Count(b => b.Visibility == Visibility.Visible)
                + (btnPin.Visibility == Visibility.Visible ? 1 : 0);

            double cellWidth, iconWidth, itemHeight, padding, subHeight;
            if (arrangement == RailArrangement.Column)
            {
                // A column takes its density from the height there is for the commands.
                cellWidth = AlertRailDensity.Widths[0];
                iconWidth = cellWidth;
                // The grip's size is taken off the rail's height. Math.Max keeps the room at zero
                // before layout, when ActualHeight is still 0.
                itemHeight = AlertRailDensity.Choose(visible, Math.Max(0, rail.ActualHeight - RailGripSize));
                padding = AlertRailDensity.Padding(itemHeight);
                // An infinite max height lets descriptions show in full, and zero hides them.
                subHeight = AlertRailDensity.ShowsDescription(itemHeight) ? double.PositiveInfinity : 0;
            }
            else
            {
                // A row takes its cell width from the width there is for the commands.
                cellWidth = AlertRailDensity.ChooseWidth(visible, Math.Max(0, rail.ActualWidth - RailGripSize));
                iconWidth = cellWidth;
                // A row uses the rail's collapsed thickness as its item height.
                itemHeight = RailCollapsedWidth;
                padding = AlertRailDensity.NamePadding(itemHeight);
                subHeight = 0;
            }

            // The key holds the inputs the resources depend on, so they are replaced only when one
            // of them changes, not on every size event.
            string key = arrangement + "|" + cellWidth + "|" + itemHeight;
            if (key == _railMetricsKey) return;
            _railMetricsKey = key;

            Resources["Pa.RailIconWidth"] = new GridLength(iconWidth);
            Resources["Pa.RailItemHeight"] = itemHeight;
            Resources["Pa.RailItemMargin"] = new Thickness(0, padding, 10, padding);
            Resources["Pa.RailSubMaxHeight"] = subHeight;
            railItems.CellWidth = cellWidth;

            // Scroll along the way the commands are laid out.
            railScroll.VerticalScrollBarVisibility = arrangement == RailArrangement.Column ? ScrollBarVisibility.Hidden : ScrollBarVisibility.Disabled;
            railScroll.HorizontalScrollBarVisibility = arrangement == RailArrangement.Column ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Hidden;
        }

        /// <summary>
        /// The default case also covers Right and any edge not named.
        /// </summary>
        private void ApplyRailEdge()
        {
            bool row = RailIsRow;

            switch (_railEdge)
            {
                case AlertRailEdge.Left:
                    rail.HorizontalAlignment = HorizontalAlignment.Left;
                    rail.VerticalAlignment = VerticalAlignment.Stretch;
                    rail.BorderThickness = new Thickness(0, 0, 1, 0);
                    break;
                case AlertRailEdge.Top:
                    rail.HorizontalAlignment = HorizontalAlignment.Stretch;
                    rail.VerticalAlignment = VerticalAlignment.Top;
                    rail.BorderThickness = new Thickness(0, 0, 0, 1);
                    break;
                case AlertRailEdge.Bottom:
                    rail.HorizontalAlignment = HorizontalAlignment.Stretch;
                    rail.VerticalAlignment = VerticalAlignment.Bottom;
                    rail.BorderThickness = new Thickness(0, 1, 0, 0);
                    break;
                default:
                    rail.HorizontalAlignment = HorizontalAlignment.Right;
                    rail.VerticalAlignment = VerticalAlignment.Stretch;
                    rail.BorderThickness = new Thickness(1, 0, 0, 0);
                    break;
            }

            //Drop any size, animated or set, left over from the previous edge.
            rail.BeginAnimation(WidthProperty, null);
            rail.BeginAnimation(HeightProperty, null);
            rail.ClearValue(WidthProperty);
            rail.ClearValue(HeightProperty);

            //The grip sits at the start of the rail: on the left of a row, on top of a column.
            DockPanel.SetDock(railGrip, row ? Dock.Left : Dock.Top);
            // NaN leaves that dimension to layout, so the grip stretches across the rail.
            railGrip.Width = row ? RailGripSize : double.NaN;
            railGrip.Height = row ? double.NaN : RailGripSize;
            // A column's grip on top gets dots three across and two down; a row's grip on the left
            // gets two across and three down.
            railGripDots.Data = GripDots(!row);
            railGripDots.RenderTransform = new TranslateTransform(row ? 3 : 0, row ? 0 : 3);

            //The pin button is only on the tall rail.
            btnPin.Visibility = row ? Visibility.Collapsed : Visibility.Visible;

            //The tips open away from the edge the rail clings to.
            PlacementMode side;
            switch (_railEdge)
            {
                case AlertRailEdge.Left: side = PlacementMode.Right; break;
                case AlertRailEdge.Top: side = PlacementMode.Bottom; break;
                case AlertRailEdge.Bottom: side = PlacementMode.Top; break;
                default: side = PlacementMode.Left; break;
            }
            foreach (FrameworkElement element in railItems.Children.OfType<Button>().Concat(new FrameworkElement[] { btnPin, railGrip }))
                ToolTipService.SetPlacement(element, side);

            railItems.Arrangement = row ? RailArrangement.Row : RailArrangement.Column;
            // The cached key is cleared so the metrics and scroll bars are written again for the
            // new arrangement.
            _railMetricsKey = null;
            UpdateRailMetrics();
        }

        //The grip's dots: three across and two down for a wide strip, the other way round otherwise.
        private static Geometry GripDots(bool wideStrip)
        {
            GeometryGroup group = new GeometryGroup();
            // Each dot has radius 1.3 on a 5-unit pitch, so three across span 0 to 12.6 and two
            // down span 0 to 7.6.
            int across = wideStrip ? 3 : 2, along = wideStrip ? 2 : 3;
            for (int row = 0; row < along; row++)
            {
                for (int column = 0; column < across; column++)
                {
                    group.Children.Add(new EllipseGeometry(new Point(1.3 + column * 5, 1.3 + row * 5), 1.3, 1.3));
                }
            }
            // Freezing makes the geometry read-only, so the returned group cannot be changed
            // afterwards.
            group.Freeze();
            return group;
        }

        private void RailGrip_MouseEnter(object sender, MouseEventArgs e)
        {
            // A resource reference rather than a fixed brush, so the dots follow the brush if the
            // resource changes.
            railGripDots.SetResourceReference(Shape.FillProperty, "TextMutedBrush");
        }

        private void RailGrip_MouseLeave(object sender, MouseEventArgs e)
        {
            railGripDots.SetResourceReference(Shape.FillProperty, "TextDimBrush");
        }

        //The space kept for the rail, on whichever edge it is on.
        private Thickness RailReserve(double size)
        {
            // The default case covers Right, in line with the rail's default alignment in
            // ApplyRailEdge.
            switch (_railEdge)
            {
                case AlertRailEdge.Left: return new Thickness(size, 0, 0, 0);
                case AlertRailEdge.Top: return new Thickness(0, size, 0, 0);
                case AlertRailEdge.Bottom: return new Thickness(0, 0, 0, size);
                default: return new Thickness(0, 0, size, 0);
            }
        }

        private void SetRailSize(double size, bool animate)
        {
            // A row grows in height and a column in width.
            DependencyProperty property = RailIsRow ? HeightProperty : WidthProperty;
            if (!animate)
            {
                // An active animation would outrank the local value, so it is removed before the
                // size is set.
                rail.BeginAnimation(property, null);
                rail.SetValue(property, size);
            }
            else
            {
                // The animation has only a To value, so it starts from wherever the size is now,
                // even in mid-animation, and holds the end size after its 120 ms.
                rail.BeginAnimation(property, new DoubleAnimation(size, TimeSpan.FromMilliseconds(120)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
            }
        }

        private void Rail_MouseEnter(object sender, MouseEventArgs e)
        {
            AutoHidePointerEntered();
            RailPointerMoved(e);
        }

        private void Rail_MouseMove(object sender, MouseEventArgs e)
        {
            RailPointerMoved(e);
        }

        private void RailPointerMoved(MouseEventArgs e)
        {
            // Hover-opening happens only for a column rail that _railState allows to open, that is
            // not being dragged, and that is not hidden right now.
            if (!_railState.CanOpen || _railDragging || RailIsRow || RailHiddenNow) return;

            // The pin's bounds are given in the rail's coordinates; when the pin is not laid out,
            // 0 and 0 are passed instead.
            Rect pinBounds = Rect.Empty;
            if (btnPin.IsVisible && btnPin.ActualHeight > 0)
                pinBounds = btnPin.TransformToAncestor(rail).TransformBounds(new Rect(0, 0, btnPin.ActualWidth, btnPin.ActualHeight));

            if (_railState.PointerOver(e.GetPosition(rail).Y, pinBounds.IsEmpty ? 0 : pinBounds.Top, pinBounds.IsEmpty ? 0 : pinBounds.Bottom)) ApplyRail(true);
        }

        private void Rail_MouseLeave(object sender, MouseEventArgs e)
        {
            AutoHidePointerLeft();
            if (_railDragging) return; //a drag can wander anywhere; the bar stays put until released
            if (_railState.PointerLeft()) ApplyRail(true);
        }

        //Applying the rail never starts again while it is already being applied.
        private void ApplyRail(bool animate)
        {
            // A call made while ApplyRailCore is running is dropped, not queued. The finally
            // clears the flag even when the core throws.
            if (_applyingRail) return;

            _applyingRail = true;
            try
            {
                ApplyRailCore(animate);
            }
            finally { _applyingRail = false; }
        }

        private void ApplyRailCore(bool animate)
        {
            bool row = RailIsRow;
            // Only a column can widen; a row always keeps the collapsed row size.
            bool wide = _railState.Wide && !row;

            UpdateRailMetrics();
            double collapsed = row ? RailCollapsedRow : RailCollapsedWidth;
            SetRailSize(wide ? RailExpandedWidth : collapsed, animate);

            // In AutoHide display the content is pushed aside by the collapsed size, or by the
            // expanded width when a column is pinned open. A rail opened by hover keeps only the
            // collapsed reserve. Other displays reserve nothing.
            MainLayer.Margin = EffectiveRailDisplay == AlertRailDisplay.AutoHide ? RailReserve(_railState.Pin == AlertRailPin.Open && !row ? RailExpandedWidth : collapsed) : new Thickness(0);

            ApplyRailDisplay(wide ? RailExpandedWidth : collapsed, animate);

            string pinLabel, pinTip, pinIcon;
            // The pin button shows one of four labels, from the pin first and then from whether
            // the rail is wide.
            if (_railState.Pin == AlertRailPin.Open)
            {
                pinLabel = "Let it collapse";
                pinTip = "Let the panel collapse itself again when the pointer leaves";
                pinIcon = "\uE77A";
            }
            else if (_railState.Pin == AlertRailPin.Collapsed)
            {
                pinLabel = "Open on hover";
                pinTip = "Let the panel open when the pointer arrives";
                pinIcon = "\uE77A";
            }
            else if (_railState.Wide)
            {
                pinLabel = "Keep open";
                pinTip = "Stop the panel hiding itself";
                pinIcon = "\uE718";
            }
            else
            {
                pinLabel = "Keep collapsed";
                pinTip = "Stop the panel opening itself";
                pinIcon = "\uE718";
            }
            btnPin.Content = pinLabel;
            AwRail.SetGlyph(btnPin, pinIcon);
            AwRail.SetDescription(btnPin, pinTip);

            //A collapsed rail has no room for labels, so the buttons take them back as tips.
            foreach (Button button in railItems.Children.OfType<Button>().Concat(new Button[] { btnPin }))
                ToolTipService.SetIsEnabled(button, !wide);

            ArrangeForSize();
        }

        private void Rail_Click(object sender, RoutedEventArgs e)
        {
            string tag = (string)((FrameworkElement)sender).Tag;
            // The pin changes the rail's own state, so it is handled here. It does not raise
            // RailUsed or go through RailAction.
            if (tag == "pin")
            {
                _railState.PinClicked();
                ApplyRail(false);
                return;
            }

            RailAction(tag);
        }

        //One command, named by its tag, so the keyboard shortcuts can answer to the same names as the rail's buttons.
        public void RailAction(string tag)
        {
            // RailUsed is raised before the command runs, including for tags handled by the host
            // and for commands that then fail.
            RailUsed?.Invoke(tag);
            try
            {
                switch (tag)
                {
                    case "new": NewAlert(null); break;
                    case "edit": EditSelected(); break;
                    case "rearm": RearmSelected(); break;
                    case "delete": DeleteSelected(); break;
                    case "view": ShowViewPicker(); break;
                    case "columns": OpenColumns(); break;
                    case "symbolplus": ShowSymbolPlusPicker(); break;
                    case "colors": ShowColors(); break;
                    case "colorlock": ToggleColorLock(); break;
                    case "share": ShareSelected(); break;
                    case "surfing": OpenSurfCard(); break;
                    // Tags not listed here are passed to ActionRequested; with no subscriber they
                    // do nothing.
                    default: ActionRequested?.Invoke(tag); break; //the rest are handled by the host
                }
            }
            catch (Exception ex)
            {
                // Any exception from a command, including one from a host handler, becomes a toast
                // message instead of leaving this method.
                ShowToast("Could not do that: " + ex.Message);
            }
        }

        internal bool RailDragging { get { return _railDragging; } }

        private void RailGrip_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Left) return;

            // A press alone does not drag: _railDragging stays false until the pointer has moved
            // far enough.
            _railPress = true;
            _railDragging = false;
            // The press point is taken relative to the whole control, not the grip, since the rail
            // itself may move during a drag.
            _railPressAt = e.GetPosition(this);
            // Capturing the mouse keeps moves and the release coming to the grip even when the
            // pointer leaves it.
            railGrip.CaptureMouse();
            e.Handled = true;
        }

        private void RailGrip_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_railPress || e.LeftButton != MouseButtonState.Pressed) return;

            Point here = e.GetPosition(this);
            if (!_railDragging)
            {
                //A short movement is a click; only start dragging once the press has moved far enough.
                if (Math.Abs(here.X - _railPressAt.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(here.Y - _railPressAt.Y) < SystemParameters.MinimumVerticalDragDistance)
                    return;

                // The move that crosses the distance both begins the drag and moves the rail to
                // this point.
                BeginRailDrag();
            }

            MoveRailDrag(here);
            e.Handled = true;
        }
    }
}
