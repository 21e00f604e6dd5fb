/*
 * Runs the score bar, which counts how many rows of the list fall above and below a threshold in
 * one chosen column, and also switches the window between the list and a race view. Menus, the
 * popup, right-clicks and grip drags write the column, threshold or edge into _score.
 * RefreshScoreBar then recounts and caches the column, threshold, count and name in fields that
 * the fitting, menu and heading code read afterwards. ScoreBarChanged is raised after each change
 * the person makes. Two flags tell a popup closed by code from one dismissed by the person, since
 * only a dismissal commits the typed threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;
using System.Windows.Media;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2 {
    public partial class AlertWindowV2View : UserControl {
        /// <summary>Scores the bar by another column; null only closes the menu.</summary>
        /// <param name="column">The column to score by.</param>
        public void ChooseScoreColumn(ColumnInfo column) {
            // Closing first means a null pick still dismisses the menu, and CloseScorePick marks
            // the close as coming from code so ScorePickPopup_Closed does not read the threshold
            // box again.
            CloseScorePick();
            if (column == null)
                return;
            _score.Column = column.InternalCode;
            // Clearing the threshold makes ScoreThresholdFor fall back to the new column's default
            // instead of keeping a number meant for the old column.
            _score.Threshold = null;
            RefreshScoreBar();
            ScoreBarChanged?.Invoke();
        }

        /// <summary>Turns the typed words back into a number, and leaves the bar as those words say.</summary>
        /// <param name="text">The typed value.</param>
        public void ChooseScoreThreshold(string text) {
            double value;
            // The texts are compared rather than the doubles, so a typed value that ThresholdText
            // renders the same as the current one counts as no change: there is no refresh and no
            // event. Text that fails to parse also leaves the threshold as it is.
            if (CyleNia.TIProGUI.TopListV2.ScoreCylinder.TryParseThreshold(text, out value)
                && CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(value) != CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold)) {
                _score.Threshold = value;
                RefreshScoreBar();
                ScoreBarChanged?.Invoke();
            }
            // This always runs, so text that cannot be read is replaced by the value in effect,
            // which is _scoreThreshold as RefreshScoreBar last set it.
            boxScoreThreshold.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
        }

        public bool ScorePickOpen {
            get { return scorePickPopup.IsOpen; }
        }
        public PlacementMode ScorePickPlacement {
            get { return scorePickPopup.Placement; }
        }

        /// <summary>
        /// The one scoreBar element moves between two Border hosts. A WPF element can have only one
        /// logical parent, so the old host must drop it before the new host takes it.
        /// </summary>
        private void MoveScoreBar(CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge edge) {
            Border host = edge == CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top ? scoreTopHost : scoreBottomHost;
            if (scoreBar.Parent != host) {
                Border oldHost = scoreBar.Parent as Border;
                if (oldHost != null)
                    oldHost.Child = null;
                host.Child = scoreBar;
            }
            bool top = edge == CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top;
            // The divider line goes on the side that faces the grid: the bottom edge when the bar
            // is on top, the top edge when it is at the bottom.
            scoreBar.BorderThickness = top ? new Thickness(0, 0, 0, 1) : new Thickness(0, 1, 0, 0);
            scorePickCard.VerticalAlignment = top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            // The menu opens toward the grid, below a top bar and above a bottom bar, with a 2 px
            // gap in both cases.
            scorePickPopup.Placement = top ? PlacementMode.Bottom : PlacementMode.Top;
            scorePickPopup.VerticalOffset = top ? 2 : -2;
        }
        private void UpdateScoreRail() {
            // Gives three descriptions: shown at an edge, switched on through _score.Shown while
            // ScoreBarShown is false, or off. The accent color follows _score.Shown alone.
            string description = ScoreBarShown
                ? "Showing at the " + (_score.Edge == CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top ? "top" : "bottom") + ". Click to hide it"
                : _score.Shown ? "On. It shows over the grid. Click to hide it" : "Show how much of the list is above a threshold in one column";
            AwRail.SetDescription(btnRailScore, description);
            btnRailScore.SetResourceReference(Control.ForegroundProperty, _score.Shown ? "AccentBrush" : "TextMutedBrush");
        }

        /// <summary>The number the bar is counted against: the person's own for that column, else the column's default.</summary>
        private double ScoreThresholdFor(ColumnInfo column) {
            double? own = _score.Threshold;
            // A null own threshold means the person never set one for this column.
            return own ?? ScoreDefaultThreshold(column);
        }

        /// <summary>The column's default threshold from the configured filter colors, or 0 when there is none or it cannot be read.</summary>
        private static double ScoreDefaultThreshold(ColumnInfo column) {
            // Any exception, a null column included, gives 0. A broken or missing config entry
            // therefore never stops the bar from counting.
            try {
                XmlNode colors = GuiEnvironment.XmlConfig?.Node("FILTER_DEFAULT_COLORS")?.FirstOrDefault();
                return CyleNia.TIProGUI.TopListV2.ScoreCylinder.DefaultThreshold(CyleNia.TIProGUI.TopListV2.ScoreCylinder.BreaksOf(colors, column.InternalCode));
            } catch (Exception) {
                return 0;
            }
        }

        /// <summary>Counts the bar and shows it, or lets the bar be and shows that it is off.</summary>
        private void RefreshScoreBar() {
            // Guards calls made while the bar element is not set yet.
            if (scoreBar == null)
                return;
            // When the bar is hidden the old counts are left as they are, and only the heading
            // mark is cleared, because LightScoredHeading sees ScoreBarShown as false.
            if (!ScoreBarShown) {
                LightScoredHeading();
                return;
            }
            ColumnInfo column = CyleNia.TIProGUI.TopListV2.ScoreCylinder.Choose(_columns, _score.Column);
            _scoreColumn = column;
            // With nothing to score, a zero count gives empty shares, and _scoreColumn stays null.
            // That also makes ScoreTrack_MouseUp ignore clicks and disables the Threshold menu
            // items.
            if (column == null) {
                _scoreCount = new CyleNia.TIProGUI.TopListV2.ScoreCylinderCount();
                _scoreNameFull = "No column to score";
                txtScoreThreshold.Text = "";
                ShowScoreShares();
                scoreBar.ToolTip = null;
                scoreTrack.ToolTip = null;
                LightScoredHeading();
                return;
            }
            // Order matters here. The threshold has to be known before Count and the texts use it,
            // and _scoreCount and _scoreNameFull have to be set before ShowScoreShares reads them.
            _scoreThreshold = ScoreThresholdFor(column);
            _scoreCount = CyleNia.TIProGUI.TopListV2.ScoreCylinder.Count(_rows, column, _scoreThreshold);
            string name = HeaderTip(column);
            _scoreNameFull = name;
            txtScoreThreshold.Text = "threshold " + CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
            ShowScoreShares();
            scoreBar.ToolTip = CyleNia.TIProGUI.TopListV2.ScoreCylinder.Tip(name, _scoreCount, _scoreThreshold);
            scoreTrack.ToolTip = CyleNia.TIProGUI.TopListV2.ScoreCylinder.TrackTip(name, _scoreCount, _scoreThreshold);
            LightScoredHeading();
        }

        /// <summary>Sets the two shares and the running summary, then makes the parts fit.</summary>
        private void ShowScoreShares() {
            // Star widths split the track in proportion to the counts. For example, Above 30 and
            // Below 10 give the above share three quarters of the track.
            scoreAboveCol.Width = new GridLength(_scoreCount.Above, GridUnitType.Star);
            scoreBelowCol.Width = new GridLength(_scoreCount.Below, GridUnitType.Star);
            txtScoreSummary.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.Summary(_scoreCount);
            // fill.ActualWidth still holds the previous layout at this point.
            // ScoreFill_SizeChanged runs FitScorePercents again once the new star widths have been
            // laid out.
            FitScoreBar();
            FitScorePercents();
        }

        private void ScoreFill_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (e.WidthChanged)
                FitScorePercents();
        }

        /// <summary>A share's percent, shown only when the share can hold its own number.</summary>
        private void FitScorePercents() {
            if (scoreBar == null || !ScoreBarShown)
                return;
            ShowScoreShare(txtScoreAbovePct, scoreAboveFill, CyleNia.TIProGUI.TopListV2.ScoreCylinder.PercentText(_scoreCount, true), "GainBrush");
            ShowScoreShare(txtScoreBelowPct, scoreBelowFill, CyleNia.TIProGUI.TopListV2.ScoreCylinder.PercentText(_scoreCount, false), "LossBrush");
        }

        /// <summary>
        /// Picks white or black text, whichever contrasts more with the fill brush, and white wins
        /// a tie. White is also kept when the brush is missing or is not a SolidColorBrush.
        /// </summary>
        private void ShowScoreShare(TextBlock label, Border fill, string text, string fillBrush) {
            label.Text = text;
            Brush ink = Brushes.White;
            SolidColorBrush color = TryFindResource(fillBrush) as SolidColorBrush;
            if (color != null)
                ink = CyleNia.TIProGUI.SymbolPlus.PlusInk.Contrast(Colors.White, color.Color) >= CyleNia.TIProGUI.SymbolPlus.PlusInk.Contrast(Colors.Black, color.Color) ? Brushes.White : Brushes.Black;
            label.Foreground = ink;
            // The label is made visible before Measure because a collapsed element measures to
            // zero width.
            label.Visibility = Visibility.Visible;
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            int share = fill == scoreAboveFill ? _scoreCount.Above : _scoreCount.Below;
            // A percent needs 8 px more than its own width. For example, a 40 px fill with a 35 px
            // label gives 40 >= 43, which is false, so the label is hidden. Before the first
            // layout, when ActualWidth is 0, the label shows if its share is not empty.
            bool room = fill.ActualWidth > 0 ? fill.ActualWidth >= label.DesiredSize.Width + 8 : share > 0;
            label.Visibility = !string.IsNullOrEmpty(text) && room ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ScoreBar_SizeChanged(object sender, SizeChangedEventArgs e) {
            if (e.WidthChanged)
                FitScoreBar();
        }

        /// <summary>Shows as many of the name, the threshold and the summary as the bar has room for, shortening the name if that helps.</summary>
        private void FitScoreBar() {
            if (scoreBar == null || !ScoreBarShown)
                return;
            Size unbounded = new Size(double.PositiveInfinity, double.PositiveInfinity);
            // All three parts are made visible first so that Measure returns their real widths
            // rather than zero.
            btnScoreColumn.Visibility = Visibility.Visible;
            txtScoreThreshold.Visibility = Visibility.Visible;
            txtScoreSummary.Visibility = Visibility.Visible;
            Typeface nameFace = new Typeface(btnScoreColumn.FontFamily, btnScoreColumn.FontStyle, btnScoreColumn.FontWeight, btnScoreColumn.FontStretch);
            double nameChrome = btnScoreColumn.Padding.Left + btnScoreColumn.Padding.Right + 2;
            // The name's width is computed from its font rather than by measuring the button,
            // because the button's content is only changed further down. The chrome adds the left
            // and right padding plus 2 px.
            Func<string, double> nameWidth = text => MeasureText(text + ScoreNameArrow, nameFace, btnScoreColumn.FontSize) + nameChrome;
            double fullNameWidth = nameWidth(_scoreNameFull);
            txtScoreThreshold.Measure(unbounded);
            txtScoreSummary.Measure(unbounded);
            // The grip and the track margins take up room that no text part can use.
            double fixedWidth = scoreGrip.Width + scoreTrack.Margin.Left + scoreTrack.Margin.Right;
            CyleNia.TIProGUI.TopListV2.ScoreBarParts parts = CyleNia.TIProGUI.TopListV2.ScoreCylinder.FitParts(
                scoreBar.ActualWidth, fixedWidth, fullNameWidth, txtScoreThreshold.DesiredSize.Width, txtScoreSummary.DesiredSize.Width);
            string shownName = _scoreNameFull;
            // If the full name does not fit, a shortened name is tried in the bar's width minus
            // the fixed parts and a further 90 px. If FitName returns one, only the name is shown
            // and the threshold and summary are dropped. For example, a 300 px bar with 40 px
            // fixed leaves 170 px for the name.
            if ((parts & CyleNia.TIProGUI.TopListV2.ScoreBarParts.Name) == 0) {
                string shortName = CyleNia.TIProGUI.TopListV2.ScoreCylinder.FitName(
                    _scoreNameFull, scoreBar.ActualWidth - fixedWidth - 90, nameWidth, HeaderRules.Shorten);
                if (shortName != null) {
                    parts = CyleNia.TIProGUI.TopListV2.ScoreBarParts.Name;
                    shownName = shortName;
                }
            }
            // The content is set even when the name ends up collapsed, so it holds the last name
            // chosen.
            btnScoreColumn.Content = shownName + ScoreNameArrow;
            ScoreBarRoom = parts;
            btnScoreColumn.Visibility = (parts & CyleNia.TIProGUI.TopListV2.ScoreBarParts.Name) != 0 ? Visibility.Visible : Visibility.Collapsed;
            txtScoreThreshold.Visibility = (parts & CyleNia.TIProGUI.TopListV2.ScoreBarParts.Threshold) != 0 ? Visibility.Visible : Visibility.Collapsed;
            txtScoreSummary.Visibility = (parts & CyleNia.TIProGUI.TopListV2.ScoreBarParts.Summary) != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ScoreTrack_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // A left click on the track acts like a click on the column button and toggles the
            // menu. Nothing happens when there is no scored column.
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left || _scoreColumn == null)
                return;
            e.Handled = true;
            ScoreColumn_Click(sender, e);
        }

        /// <summary>Marks the heading of the column the bar scores by, and clears the mark from the others.</summary>
        private void LightScoredHeading() {
            // scored is null when the bar is hidden or has no column, and then every marked
            // heading is cleared.
            string scored = ScoreBarShown && _scoreColumn != null ? _scoreColumn.InternalCode : null;
            foreach (HeaderCell cell in _headers) {
                bool isScored = scored != null && cell.Info != null && cell.Info.InternalCode == scored;
                if (isScored) {
                    cell.Block.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    cell.Block.TextDecorations = TextDecorations.Underline;
                } else if (cell.Scored) {
                    cell.Block.ClearValue(TextBlock.ForegroundProperty);
                    cell.Block.ClearValue(TextBlock.TextDecorationsProperty);
                }
                cell.Scored = isScored;
            }
        }

        private void ScoreGrip_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;
            // The drag starts from the current edge, and capturing the mouse keeps the move and up
            // events on the grip while the pointer leaves it.
            _scoreDragging = true;
            _scoreDragEdge = _score.Edge;
            scoreGrip.CaptureMouse();
            e.Handled = true;
        }
        private void ScoreGrip_MouseMove(object sender, System.Windows.Input.MouseEventArgs e) {
            if (!_scoreDragging)
                return;
            // The current drag edge is passed in along with the pointer height, so EdgeAt has it
            // when choosing the edge.
            _scoreDragEdge = CyleNia.TIProGUI.TopListV2.ScoreCylinder.EdgeAt(
                e.GetPosition(contentArea).Y, contentArea.ActualHeight, _scoreDragEdge);
            ShowScoreDropHint(_scoreDragEdge);
        }
        private void ScoreGrip_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            if (!_scoreDragging)
                return;
            e.Handled = true;
            // Releasing capture ends the drag. ScoreGrip_LostCapture resets the flag and hides the
            // hint, and ChooseScoreEdge ignores a drop on the edge the bar is already on.
            scoreGrip.ReleaseMouseCapture();
            ChooseScoreEdge(_scoreDragEdge);
        }
        private void ScoreGrip_LostCapture(object sender, System.Windows.Input.MouseEventArgs e) {
            _scoreDragging = false;
            if (_scoreDropHint != null)
                _scoreDropHint.Visibility = Visibility.Collapsed;
        }

        /// <summary>The line the drop would put the bar on.</summary>
        private void ShowScoreDropHint(CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge edge) {
            // The hint is built once, on the first drag, and kept. It is not hit-testable so it
            // never takes the mouse from the grip, and its spans and Z index lay it over the
            // content area.
            if (_scoreDropHint == null) {
                _scoreDropHint = new Border { Height = 4, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
                _scoreDropHint.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                Panel.SetZIndex(_scoreDropHint, 7);
                Grid.SetRowSpan(_scoreDropHint, 4);
                Grid.SetColumnSpan(_scoreDropHint, 2);
                contentArea.Children.Add(_scoreDropHint);
            }
            _scoreDropHint.VerticalAlignment = edge == CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            _scoreDropHint.Visibility = Visibility.Visible;
        }
        public VerticalAlignment? ScoreDropHintEdge {
            get {
                // Gives null unless a drag is showing the hint, and otherwise the edge it marks.
                if (_scoreDropHint == null || _scoreDropHint.Visibility != Visibility.Visible)
                    return null;
                return _scoreDropHint.VerticalAlignment;
            }
        }

        /// <summary>Opens and closes the score menu, and does not reopen it right after a click shut it.</summary>
        private void ScoreColumn_Click(object sender, RoutedEventArgs e) {
            // When the person dismisses the popup, ScorePickPopup_Closed records the time. A click
            // that comes within ScorePickReopenGuardMs is taken as the same click that closed it,
            // so it only clears the flag instead of opening the menu again.
            if (ScorePickOpen)
                CloseScorePick();
            else if (_scorePickShutByClick && Environment.TickCount - _scorePickShutByClickAt < ScorePickReopenGuardMs)
                _scorePickShutByClick = false;
            else
                ShowScorePick();
        }

        /// <summary>Opens the score menu with the columns the bar can score by and the current threshold.</summary>
        public void ShowScorePick() {
            // No menu opens while the bar is not shown.
            if (!ScoreBarShown)
                return;
            // The rows are rebuilt on each opening from the current columns, with an empty list
            // when there are none. The chosen row gets a check mark, and the spaces on the other
            // rows line them up with it.
            scorePickChoices.Children.Clear();
            foreach (ColumnInfo column in CyleNia.TIProGUI.TopListV2.TreemapSizing.SizeChoices(_columns ?? new List<ColumnInfo>())) {
                bool chosen = _scoreColumn != null && column.InternalCode == _scoreColumn.InternalCode;
                Button row = new Button {
                    Content = (chosen ? "✓  " : "     ") + HeaderTip(column),
                    Style = (Style)FindResource("Aw.DockRow"),
                    Tag = column
                };
                // Each button carries its column in Tag, and the handler reads the column back
                // from the sender.
                row.Click += (s, e) => ChooseScoreColumn((ColumnInfo)((Button)s).Tag);
                scorePickChoices.Children.Add(row);
            }
            boxScoreThreshold.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
            // Reset so that the next close, if the person dismisses the popup, is seen as theirs.
            _scorePickClosedByCode = false;
            scorePickPopup.IsOpen = true;
        }
        public void CloseScorePick() {
            if (!scorePickPopup.IsOpen)
                return;
            // The flag is set before IsOpen is cleared because Closed fires while the popup is
            // closing.
            _scorePickClosedByCode = true;
            scorePickPopup.IsOpen = false;
        }

        private void ScorePickPopup_Closed(object sender, EventArgs e) {
            // Only a dismissal by the person commits the typed threshold, and a popup that is
            // already open again is left alone.
            if (_scorePickClosedByCode || scorePickPopup.IsOpen)
                return;
            _scorePickShutByClick = true;
            _scorePickShutByClickAt = Environment.TickCount;
            ChooseScoreThreshold(boxScoreThreshold.Text);
        }

        /// <summary>Escape puts the threshold back as it was and closes the menu.</summary>
        private void ScorePickPopup_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // The e.Handled check leaves Escape alone when something has already taken it. The box
            // is reset before the close, so the old threshold shows again the next time the menu
            // opens.
            if (e.Key != System.Windows.Input.Key.Escape || e.Handled)
                return;
            e.Handled = true;
            boxScoreThreshold.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
            CloseScorePick();
        }

        /// <summary>Takes the typed threshold and closes the menu, and Escape closes it and puts the threshold back.</summary>
        private void ScoreThreshold_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e) {
            // Return commits and then closes by code, so the Closed handler does not commit a
            // second time.
            if (e.Key == System.Windows.Input.Key.Return) {
                e.Handled = true;
                ChooseScoreThreshold(boxScoreThreshold.Text);
                CloseScorePick();
            } else if (e.Key == System.Windows.Input.Key.Escape) {
                e.Handled = true;
                boxScoreThreshold.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
                CloseScorePick();
            }
        }
        /// <summary>
        /// Losing focus commits only while the menu is open. After a close by code the text has
        /// already been dealt with.
        /// </summary>
        private void ScoreThreshold_LostFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e) {
            if (ScorePickOpen)
                ChooseScoreThreshold(boxScoreThreshold.Text);
        }
        private void ScoreDefault_Click(object sender, RoutedEventArgs e) {
            UseOwnScoreThreshold();
        }

        /// <summary>
        /// Does nothing when no column is scored. The box is rewritten after RefreshScoreBar
        /// because the refresh is what recomputes _scoreThreshold from the default.
        /// </summary>
        public void UseOwnScoreThreshold() {
            if (_scoreColumn == null)
                return;
            _score.Threshold = null;
            RefreshScoreBar();
            boxScoreThreshold.Text = CyleNia.TIProGUI.TopListV2.ScoreCylinder.ThresholdText(_scoreThreshold);
            ScoreBarChanged?.Invoke();
        }

        /// <summary>Moves the bar to the given edge.</summary>
        public void ChooseScoreEdge(CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge edge) {
            // Choosing the edge the bar is already on is a no-op and raises no event.
            if (_score.Edge == edge)
                return;
            _score.Edge = edge;
            ApplyScoreBar();
            ScoreBarChanged?.Invoke();
        }

        /// <summary>The right-click menu, and only on the bar itself.</summary>
        private void ScoreBar_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e) {
            // The click is marked handled so no other context menu opens for it, and the score
            // menu is closed so the two never show at once.
            if (!ScoreBarShown)
                return;
            e.Handled = true;
            CloseScorePick();
            ContextMenu menu = BuildScoreMenu();
            menu.PlacementTarget = scoreBar;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;
        }

        /// <summary>What the right-click on the bar offers: the column it scores by, its threshold, and which edge it is on.</summary>
        public ContextMenu BuildScoreMenu() {
            // The menu is built fresh on each right click so the checks and enabled states match
            // the current state. FindResource throws if a style is missing.
            ContextMenu menu = new ContextMenu { Style = (Style)FindResource("Mc.Menu") };
            Style item = (Style)FindResource("Mc.MenuItem");
            Style separator = (Style)FindResource("Mc.MenuSeparator");

            MenuItem score = new MenuItem { Header = "Score by", Style = item, ToolTip = "The column whose values are counted above and below the threshold" };
            foreach (ColumnInfo column in CyleNia.TIProGUI.TopListV2.TreemapSizing.SizeChoices(_columns ?? new List<ColumnInfo>())) {
                ColumnInfo chosen = column;
                bool isChosen = _scoreColumn != null && column.InternalCode == _scoreColumn.InternalCode;
                MenuItem pick = new MenuItem { Header = HeaderTip(column), IsCheckable = true, IsChecked = isChosen, Style = item };
                pick.Click += (s, e) => ChooseScoreColumn(chosen);
                score.Items.Add(pick);
            }
            // Score by is greyed out when there are no columns to choose from.
            score.IsEnabled = score.Items.Count > 0;
            menu.Items.Add(score);

            MenuItem threshold = new MenuItem { Header = "Threshold…", Style = item, IsEnabled = _scoreColumn != null, ToolTip = "Type the value the rows are counted above and below" };
            // The menu is opened at once and again at Background priority if it is not open by
            // then, in case something closes it while the context menu is closing.
            threshold.Click += (s, e) => {
                ShowScorePick();
                Dispatcher.BeginInvoke((Action)(() => { if (!ScorePickOpen) ShowScorePick(); }), System.Windows.Threading.DispatcherPriority.Background);
            };
            menu.Items.Add(threshold);

            MenuItem ownThreshold = new MenuItem {
                Header = "Use the column's own threshold",
                Style = item,
                IsEnabled = _scoreColumn != null && _score.Threshold.HasValue
            };
            ownThreshold.Click += (s, e) => UseOwnScoreThreshold();
            menu.Items.Add(ownThreshold);

            menu.Items.Add(new Separator { Style = separator });
            bool top = _score.Edge == CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top;
            MenuItem edge = new MenuItem { Header = top ? "Move to the bottom" : "Move to the top", Style = item };
            edge.Click += (s, e) => ChooseScoreEdge(top ? CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Bottom : CyleNia.TIProGUI.TopListV2.ScoreCylinderEdge.Top);
            menu.Items.Add(edge);

            MenuItem hide = new MenuItem { Header = "Hide the score bar", Style = item };
            // Hides the bar only when it is shown, so a stale menu cannot turn it back on.
            hide.Click += (s, e) => { if (ScoreBarShown) ToggleScoreBar(); };
            menu.Items.Add(hide);
            return menu;
        }


        public void SetRaceAvailable(bool available) {
            // The race counts as available only on a top list that is not a watchlist, while the
            // race rail button is asked to show only when available on a watchlist.
            _raceAvailable = available && _topList && !_watchlist;
            ShowListRailItem(btnRailRace, available && _watchlist ? Visibility.Visible : Visibility.Collapsed);
            RefreshViewRailItem();
        }

        /// <summary>The small buttons that act on a row only, which have nothing to act on in the race.</summary>
        private FrameworkElement[] ListOnlyRailItems {
            // A new array is built on each read. ApplyRaceRail uses it as the set of keys into
            // _listRailWanted.
            get { return new FrameworkElement[] { btnRailHistory, btnRailSort, btnRailTimeFrame, btnRailScore, btnRailPlus, btnRailColorLock,
                btnRailActions, btnRailOdds, btnRailRace, btnRailSurf, btnRailClear }; }
        }
        /// <summary>The race's own: what it plays and what it shows.</summary>
        private FrameworkElement[] RaceOnlyRailItems {
            get { return new FrameworkElement[] { btnRailRaceSettings, btnRailRace3D }; }
        }
        /// <summary>Records what a list button asks for, and shows it unless the race is up.</summary>
        private void ShowListRailItem(FrameworkElement item, Visibility wanted) {
            // The wanted visibility is stored so that ApplyRaceRail can restore it once the race
            // is gone.
            _listRailWanted[item] = wanted;
            item.Visibility = _raceShown ? Visibility.Collapsed : wanted;
        }
        private void ApplyRaceRail() {
            foreach (FrameworkElement item in ListOnlyRailItems) {
                // An item seen for the first time takes its current visibility as the one it
                // wants.
                if (!_listRailWanted.ContainsKey(item))
                    _listRailWanted[item] = item.Visibility;
                item.Visibility = _raceShown ? Visibility.Collapsed : _listRailWanted[item];
            }
            foreach (FrameworkElement item in RaceOnlyRailItems)
                item.Visibility = _raceShown ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>Says what the 3D button does: it labels itself with what turning the mode means.</summary>
        public void ShowRace3D(bool on, string description) {
            // The label names the mode a click switches to, so it reads 2D while 3D is on.
            btnRailRace3D.Content = on ? "2D" : "3D";
            if (!string.IsNullOrEmpty(description))
                AwRail.SetDescription(btnRailRace3D, description);
        }

        public bool RaceShown {
            get { return _raceShown; }
        }

        /// <summary>
        /// Replaces the list with the race control, or puts the list back when given none. The treemap and
        /// the race are different views of the same rows, so showing one turns the other off, and the race
        /// is only shown on a top list.
        /// </summary>
        public void ShowRace(FrameworkElement race) {
            // A null race, or any call when the view is not a top list, brings the list back. The
            // treemap is turned off, and TreemapChanged raised, only when it was on.
            bool shown = race != null && _topList;
            if (shown && _treemap.On) {
                _treemap.On = false;
                TreemapChanged?.Invoke();
            }
            _raceShown = shown;
            raceHost.Child = shown ? (UIElement)race : null;
            raceHost.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            if (shown) {
                // The 3D button takes its icon from the race control's resources when the control
                // defines RaceRailCube, and otherwise keeps its icon.
                Geometry cube = race.TryFindResource("RaceRailCube") as Geometry;
                if (cube != null)
                    AwRail.SetIcon(btnRailRace3D, cube);
            }
            // Both are applied on every call, so the rail and the treemap follow the new state
            // whichever way it went.
            ApplyRaceRail();
            ApplyTreemap();
        }

        /// <summary>Raised when the race's up and down colors are changed back.</summary>
        public event Action<Color?, Color?> RaceColorsChosen;
        public void SetRaceColors(Color? up, Color? down) {
            // Only stores the colors. No event is raised and no choices are rebuilt.
            _raceUp = up;
            _raceDown = down;
        }
        public Color? RaceUpColor { get { return _raceUp; } }
        public Color? RaceDownColor { get { return _raceDown; } }
        private void OpenRaceColors() {
            colorTabRace.Visibility = _raceShown ? Visibility.Visible : Visibility.Collapsed;
            // Snapshots the colors at opening so CancelRaceColors can put them back. When the race
            // is not shown there is no snapshot, and a cancel does nothing.
            _raceColorsAtOpen = _raceShown ? new Color?[] { _raceUp, _raceDown } : null;
            if (_raceShown)
                BuildRaceColorChoices();
        }

        private void CancelRaceColors() {
            Color?[] open = _raceColorsAtOpen;
            _raceColorsAtOpen = null;
            // The colors are put back and RaceColorsChosen raised only when they changed since
            // opening. The snapshot is cleared first, so a second cancel does nothing.
            if (open != null && (open[0] != _raceUp || open[1] != _raceDown)) {
                _raceUp = open[0];
                _raceDown = open[1];
                RaceColorsChosen?.Invoke(_raceUp, _raceDown);
            }
        }

        private void BuildRaceColorChoices() {
            // The flag stays set while both rows are built and is cleared in finally even if a
            // build throws. That way the flag never stays set by mistake.
            _buildingRaceColors = true;
            try {
                BuildRaceColorRow(raceUpChoices, "arace_up", "GainBrush", "Default: the theme's green", _raceUp, true);
                BuildRaceColorRow(raceDownChoices, "arace_down", "LossBrush", "Default: the theme's red", _raceDown, false);
            } finally {
                _buildingRaceColors = false;
            }
        }

    }

}
