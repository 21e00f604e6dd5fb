#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.AlertV2
{
    public partial class AlertWindowV2View
    {
        void TreemapSort_Click(object sender, RoutedEventArgs e)
        {
            if (TreemapSortOpen)
            {
                CloseTreemapSort();
                return;
            }
            // The popup closes itself when the pointer goes down outside it, and that includes its
            // own button. Without this check, the click that follows on the same button would open
            // the list again right after it shut.
            if (_sortGuard.JustShutBy(btnTreemapSort))
                return;

            ShowTreemapSort();
        }

        /// <summary>The size-by or color-by list is open.</summary>
        public bool TreemapSortOpen
        {
            get { return treemapSortPopup.IsOpen; }
        }

        /// <summary>The button the size-by or color-by list is open under.</summary>
        public Button TreemapSortAnchor
        {
            get { return treemapSortPopup.PlacementTarget as Button; }
        }

        void TreemapSortPopup_Closed(object sender, EventArgs e)
        {
            // The placement target is passed because the same popup opens under several buttons.
            // The guard has to know which of them the list closed away from.
            _sortGuard.Closed(treemapSortPopup, treemapSortPopup.PlacementTarget);
        }

        void TreemapOptionsPopup_Closed(object sender, EventArgs e)
        {
            _optionsGuard.Closed(treemapOptionsPopup, btnTreemapOptions);
        }

        /// <summary>The list of columns the boxes can be sized by.</summary>
        public void ShowTreemapSort()
        {
            CloseTreemapOptions();
            // The sort list and the scatter's choices share one popup. Clearing this marks the
            // list as the grid's, so ScatterChoicesOpen reads false and ToggleScatterChoices will
            // not treat a scatter button as the one that opened it.
            _scatterChoiceOpen = null;
            treemapSortChoices.Children.Clear();
            var columns = _columns ?? new List<ColumnInfo>();
            AddSortChoice(null, "Server order  ·  " + ServerSortName() + " (Server Sort)", _sort == null);
            foreach (var column in TreemapSizing.SortChoices(columns))
            {
                var current = _sort != null && _sort.ColumnCode == column.InternalCode;
                AddSortChoice(column, HeaderText(column, columns) + (current ? "  " + (_sort.Descending ? "↓" : "↑") : ""), current);
            }
            PlaceSortList(btnTreemapSort);
        }

        /// <summary>Where a list of choices drops from. The window's buttons and the grid's.</summary>
        private void PlaceSortList(Button under)
        {
            treemapSortPopup.PlacementTarget = under;
            if (treemap.ActualHeight > 0)
                treemapSortScroll.MaxHeight = Math.Max(120, Math.Min(360, treemap.ActualHeight - 10));
            // Opening is called before IsOpen is set, so the guard is told before the popup is
            // open.
            _sortGuard.Opening();
            treemapSortPopup.IsOpen = true;
        }

        void AddSortChoice(ColumnInfo column, string label, bool current)
        {
            var button = new Button { Content = (current ? "✓  " : "     ") + label, Style = (Style)FindResource("Aw.DockRow"), Tag = column };
            // The column is read back from Tag, not from the loop variable, so each button acts on
            // the column it was built with. A null Tag is the server-order row.
            button.Click += (s, e) => ChooseTreemapSort((ColumnInfo)((Button)s).Tag);
            treemapSortChoices.Children.Add(button);
        }

        /// <summary>The column the list is ranked on; null goes back to the server's order.</summary>
        public void ChooseTreemapSort(ColumnInfo column)
        {
            CloseTreemapSort();
            // Picking a rank column drops any explicit size column, so the boxes go back to being
            // sized by the ranking.
            _treemap.SizeColumn = null;
            // Null asks for the server's order. Otherwise Next works out the new sort from the
            // current one and the chosen column, with false passed as its third argument.
            // ChooseSymbolSort passes _watchlist in that place.
            SortSpecChosen?.Invoke(column == null ? null : AlertRowArranger.Next(_sort, column, false));
            RefreshTreemap();
            TreemapChanged?.Invoke();
        }

        void CloseTreemapSort()
        {
            _sortGuard.CloseByCode(treemapSortPopup);
        }

        void TreemapOptions_Click(object sender, RoutedEventArgs e)
        {
            if (TreemapOptionsOpen)
            {
                CloseTreemapOptions();
                return;
            }
            if (_optionsGuard.JustShutBy(btnTreemapOptions))
                return;

            ShowTreemapOptions();
        }

        /// <summary>The options popup is open.</summary>
        public bool TreemapOptionsOpen
        {
            get { return treemapOptionsPopup.IsOpen; }
        }

        public void ShowTreemapOptions()
        {
            CloseTreemapSort();
            // Under the button, and pulled left so the panel does not run off the end of the bar.
            treemapOptionsPopup.HorizontalOffset = Math.Min(0, btnTreemapOptions.ActualWidth - TreemapOptionsWidth);
            _optionsGuard.Opening();
            treemapOptionsPopup.IsOpen = true;
        }

        void CloseTreemapOptions()
        {
            _optionsGuard.CloseByCode(treemapOptionsPopup);
        }

        // ------------------------------------------------------------------------------------
        // The symbol column's sort arrow

        /// <summary>A click on the symbol heading's arrow opens the symbol-order list.</summary>
        void HookSymbolHeading(TextBlock heading)
        {
            // The press is handled only when it lands on the arrow, so the heading's own click
            // behaviour does not start there. Presses anywhere else on the heading pass through.
            heading.PreviewMouseLeftButtonDown += (s, e) => { if (OnSymbolMark(heading, e)) e.Handled = true; };
            heading.PreviewMouseLeftButtonUp += (s, e) =>
            {
                // The release checks the spot again, so the list opens only when the button is let
                // go over the arrow.
                if (!OnSymbolMark(heading, e)) return;
                e.Handled = true;
                ToggleSymbolSort(heading);
            };
        }

        /// <summary>Whether the pointer is on the heading's sort arrow.</summary>
        bool OnSymbolMark(TextBlock heading, MouseEventArgs e)
        {
            var text = heading.Text ?? "";
            // Only a heading that ends in the arrow can be clicked to open the list. A null Text
            // counts as no arrow.
            if (!text.EndsWith("▾", StringComparison.Ordinal))
                return false;
            var point = e.GetPosition(heading);
            // The width of the text without the arrow gives where the arrow starts.
            var width = MeasureText(text.Substring(0, text.Length - "▾".Length), HeaderFace, heading.FontSize);
            return AlertSymbolSort.IsOnMark(point.X, point.Y, heading.ActualHeight, width);
        }

        void ToggleSymbolSort(TextBlock anchor)
        {
            if (symbolSortPopup.IsOpen) { _symbolSortGuard.CloseByCode(symbolSortPopup); return; }
            if (_symbolSortGuard.JustShutBy(anchor))
                return;
            ShowSymbolSort(anchor);
        }

        /// <summary>The symbol-order list is open.</summary>
        public bool SymbolSortOpen
        {
            get { return symbolSortPopup.IsOpen; }
        }

        /// <summary>The names on it, in order.</summary>
        public IList<string> SymbolSortLabels
        {
            get
            {
                return symbolSortChoices.Children.OfType<Button>()
                    .Select(b => b.Content as string).ToList();
            }
        }

        public void ShowSymbolSort(TextBlock anchor = null)
        {
            // With no anchor given, the symbol heading that currently shows an arrow is used. If
            // there is none, nothing opens.
            anchor = anchor ?? _headers.Where(h => h.Info != null && h.Info.InternalCode == "D_Symbol")
                .Select(h => h.Block).FirstOrDefault(b => (b.Text ?? "").EndsWith("▾", StringComparison.Ordinal));
            if (anchor == null) return;

            symbolSortChoices.Children.Clear();
            foreach (var choice in AlertSymbolSort.Choices)
            {
                var current = _sort != null && _sort.ColumnCode == choice.Code;
                var button = new Button
                {
                    Content = (current ? "✓  " : "     ") + choice.Title + (current ? "  " + (_sort.Descending ? "↓" : "↑") : ""),
                    Style = (Style)FindResource("Aw.DockRow"),
                    Tag = choice.Code
                };
                button.Click += (s, e) => ChooseSymbolSort((string)((Button)s).Tag);
                symbolSortChoices.Children.Add(button);
            }
            // The anchor is kept so the Closed handler can tell the guard which heading the list
            // was under.
            _symbolSortAnchor = anchor;
            symbolSortPopup.PlacementTarget = anchor;
            _symbolSortGuard.Opening();
            symbolSortPopup.IsOpen = true;
        }

        public void ChooseSymbolSort(string code)
        {
            _symbolSortGuard.CloseByCode(symbolSortPopup);
            // A column on this list is preferred. AlertSymbolSort can still supply one for a code
            // the list carries no column for. If neither has it, the click does nothing beyond
            // closing the list.
            var column = _columns?.FirstOrDefault(c => c.InternalCode == code) ?? AlertSymbolSort.ColumnFor(code);
            if (column == null) return;
            SortSpecChosen?.Invoke(AlertRowArranger.Next(_sort, column, _watchlist));
        }

        void SymbolSortPopup_Closed(object sender, EventArgs e)
        {
            _symbolSortGuard.Closed(symbolSortPopup, _symbolSortAnchor);
        }

        // ------------------------------------------------------------------------------------
        // The column the sort arrow is drawn on. A symbol-order code that this list carries no
        // column for draws its arrow on the symbol.

        string ArrowColumnCode()
        {
            string code = _sort?.ColumnCode;
            // A number-order code whose column is not on the list has no header to draw on, so its
            // arrow goes to the symbol column.
            if (code != null && AlertSymbolSort.IsNumberCode(code) &&
                !(_columns ?? new List<ColumnInfo>()).Any(c => c.InternalCode == code))
                return "D_Symbol";
            return code;
        }

        // ------------------------------------------------------------------------------------
        // The scatter plot, as the grid's second look at the same list

        /// <summary>The scatter shows in place of the grid.</summary>
        public bool ScatterShown
        {
            // The scatter needs the treemap switch on and in scatter mode, a top list that is not
            // a watch list, and the race not showing.
            get { return _treemap.On && _treemap.Scatter && _topList && !_watchlist && !_raceShown; }
        }

        /// <summary>Whether the scatter is offered at all; only a top list that is not a watch list offers it.</summary>
        public void SetScatterAvailable(bool available)
        {
            _scatterAvailable = available && _topList && !_watchlist;
            RefreshViewRailItem();
        }

        void InitScatter()
        {
            scatter.Laid += Scatter_Laid;
            scatter.HoverChanged += Scatter_HoverChanged;
            scatter.Activated += Scatter_Activated;
        }

        /// <summary>Grid, treemap and scatter are ways of looking at the same list, with one switch between them.</summary>
        public void ShowListView(TopListView view)
        {
            var treemap = view == TopListView.Treemap || view == TopListView.Scatter;
            var scatter = view == TopListView.Scatter;
            // If the requested view is already showing, nothing is reapplied and no change is
            // raised.
            if (_treemap.On == treemap && _treemap.Scatter == scatter) return;

            _treemap.On = treemap;
            _treemap.Scatter = scatter;
            ApplyTreemap();
            TreemapChanged?.Invoke();
        }

        /// <summary>Scatter shows where the grid would, so the grid steps out of it.</summary>
        void ShowScatterInPlaceOfTiles()
        {
            var on = ScatterShown;
            scatter.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            treemap.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            btnTreemap3D.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            btnTreemapOptions.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            btnScatterX.Visibility = btnScatterY.Visibility = btnScatterColor.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // With the scatter hidden, the hover is dropped so an old point is not described.
            if (!on) _scatterHover = null;
        }

        /// <summary>The saved color column if it is still on the list, else the one the list is ranked on.</summary>
        ColumnInfo ScatterColorBy()
        {
            if (!string.IsNullOrEmpty(_treemap.ScatterColor))
            {
                // A saved color column that is no longer a size choice falls back to the column
                // the list is ranked on.
                var saved = TreemapSizing.SizeChoices(_columns).FirstOrDefault(c => c.InternalCode == _treemap.ScatterColor);
                if (saved != null) return saved;
            }
            return _treemapColorBy;
        }

        bool GridShade(Dictionary<string, GradientInfo> gradients, ColumnInfo column, double value, out Color back, out Color fore)
        {
            back = fore = default(Color);
            // Returning false leaves the cell to the scatter's default shading. Range columns are
            // never shaded this way.
            if (column == null || IsRange(column)) return false;

            GradientInfo gradient;
            if (!gradients.TryGetValue(column.InternalCode, out gradient))
            {
                // A missing rule or an empty gradient is stored as null, so each column is built
                // at most once per refresh.
                gradient = null;
                ColumnColoring rule;
                if (_colors.Columns.TryGetValue(column.InternalCode, out rule))
                {
                    gradient = ColoringRules.Build(rule, PlainColor(), ThemePalette.IsLight);
                    if (gradient != null && gradient.Empty()) gradient = null; // nothing set: red and green
                }
                gradients[column.InternalCode] = gradient;
            }
            if (gradient == null) return false;

            var color = gradient.GetColor(value);
            back = ToMedia(color);
            fore = ToMedia(ColoringRules.TextFor(color));
            return true;
        }

        void RefreshScatter()
        {
            // The cache lives for one refresh only, so coloring rules that change between
            // refreshes take effect.
            var gradients = new Dictionary<string, GradientInfo>();
            bool strongestIsHigh = ScatterSizing.BiggestIsHigh(
                _treemapSizeBy?.InternalCode, _sort?.ColumnCode, _sort == null || _sort.Descending,
                _serverSort, _serverStrongestIsHigh);
            var data = ScatterSizing.Build(_rows, _columns, _treemapSizeBy, ScatterColorBy(),
                _serverStrongestIsHigh, strongestIsHigh, _treemap.ScatterX, _treemap.ScatterY,
                (ColumnInfo column, double value, out Color back, out Color fore) => GridShade(gradients, column, value, out back, out fore));

            // The affordances say what a column is called the way the header does.
            data.XName = AxisName(data.XColumn);
            data.YName = AxisName(data.YColumn);
            data.SizeName = TreemapSizeName();
            data.ColorName = AxisName(data.ColorColumn);
            _scatterData = data;
            scatter.SetData(data);
            RefreshScatterButtons();
        }

        /// <summary>A column's name the way the list's header draws it.</summary>
        string AxisName(ColumnInfo column)
        {
            return column != null ? HeaderText(column, _columns ?? new List<ColumnInfo>()) : "";
        }

        /// <summary>
        /// What a choice button reads. `null` is not a column this view carries, which is how a
        /// saved choice survives a refresh that has let it go: the stored choice is kept, and the
        /// button says it is not on this list.
        /// </summary>
        string ChoiceText(string what, ColumnInfo column, string savedCode)
        {
            if (column != null) return what + ": " + AxisName(column);
            // A saved choice that has dropped off the list is still named, so the user can see
            // what was kept.
            return !string.IsNullOrEmpty(savedCode) ? what + ": " + savedCode + " (not on this list)" : what;
        }

        void RefreshScatterButtons()
        {
            var data = _scatterData;
            btnScatterX.Content = ChoiceText("Across", data.XColumn, _treemap.ScatterX);
            btnScatterY.Content = ChoiceText("Up", data.YColumn, _treemap.ScatterY);
            btnScatterColor.Content = data.ColorColumn != null ? "Color: " + AxisName(data.ColorColumn) : "Color: green and red";
            btnScatterX.ToolTip = "The column the symbols are placed by from left to right. Choosing the one that is up swaps the two.";
            btnScatterY.ToolTip = "The column the symbols are placed by from bottom to top. Choosing the one that is across swaps the two.";
            btnScatterColor.ToolTip = "The column the boxes are colored by, as the grid colors its cells. Starts as the column the list is ranked on.";
        }

        /// <summary>The three buttons share one list: which of them opened it decides which axis a pick sets.</summary>
        void ScatterX_Click(object sender, RoutedEventArgs e) { ToggleScatterChoices(btnScatterX, ScatterChoice.Across); }
        void ScatterY_Click(object sender, RoutedEventArgs e) { ToggleScatterChoices(btnScatterY, ScatterChoice.Up); }
        void ScatterColor_Click(object sender, RoutedEventArgs e) { ToggleScatterChoices(btnScatterColor, ScatterChoice.Color); }

        /// <summary>The scatter's choices list is open: the one its own buttons opened, not the grid's.</summary>
        public bool ScatterChoicesOpen
        {
            // TreemapSortOpen alone is not enough, because the grid opens the same popup.
            get { return TreemapSortOpen && _scatterChoiceOpen != null; }
        }

        /// <summary>One popup for every choice in the view, opened and toggled by more than one button.</summary>
        /// <param name="under">Under the button whose choice this is: its own buttons, not the grid's.</param>
        void ToggleScatterChoices(Button under, ScatterChoice which)
        {
            // A second click on the button that opened this same choice shuts the list. A click on
            // a different scatter button goes on and refills the shared list for that button's
            // choice.
            if (TreemapSortOpen && _scatterChoiceOpen == which) { CloseTreemapSort(); _scatterChoiceOpen = null; return; }
            // The guard swallows the click that arrives just after the popup shut itself because
            // the pointer went down on this button. Without it, that click would open the list
            // again.
            if (_sortGuard.JustShutBy(under))
                return;
            ShowScatterChoices(under, which);
        }

        void ShowScatterChoices(Button under, ScatterChoice which)
        {
            CloseTreemapOptions();
            treemapSortChoices.Children.Clear();
            var data = _scatterData;
            if (which == ScatterChoice.Color)
            {
                var start = _treemapColorBy != null ? AxisName(_treemapColorBy) : "green and red";
                // A null code means no saved color. It is checked when ScatterColor is empty.
                AddScatterChoice("Starts as  ·  " + start + " (the column the list is ranked on)", null, which, string.IsNullOrEmpty(_treemap.ScatterColor));
            }
            foreach (var column in TreemapSizing.SizeChoices(_columns ?? new List<ColumnInfo>()))
            {
                // The tick for Color shows only for a saved choice. While ScatterColor is empty,
                // the "Starts as" row carries the tick.
                var current = which == ScatterChoice.Color ? (string.IsNullOrEmpty(_treemap.ScatterColor) ? null : data.ColorColumn)
                    : which == ScatterChoice.Up ? data.YColumn : data.XColumn;
                var note = which == ScatterChoice.Color && !HasGridColor(column) ? "  (no color set: green and red)" : "";
                AddScatterChoice(AxisName(column) + note, column.InternalCode, which,
                    current != null && current.InternalCode == column.InternalCode);
            }
            _scatterChoiceOpen = which;
            PlaceSortList(under);
        }

        bool HasGridColor(ColumnInfo column)
        {
            return !IsRange(column) && _colors.Columns.ContainsKey(column.InternalCode);
        }

        void AddScatterChoice(string label, string code, ScatterChoice which, bool current)
        {
            var button = new Button { Content = (current ? "✓  " : "     ") + label, Style = (Style)FindResource("Aw.DockRow"), Tag = code };
            button.Click += (s, e) =>
            {
                var chosen = (string)((Button)s).Tag;
                if (which == ScatterChoice.Color) ChooseScatterColor(chosen);
                else ChooseScatterAxis(which == ScatterChoice.Across, chosen);
            };
            treemapSortChoices.Children.Add(button);
        }

        /// <summary>Which column a click on one of the two axis buttons is about. Color is not an axis.</summary>
        public void ChooseScatterAxis(bool across, string code)
        {
            CloseTreemapSort();
            _scatterChoiceOpen = null;
            // An empty code leaves both axes as they are.
            if (string.IsNullOrEmpty(code))
                return;

            // Swapped, so the two never name the same column.
            string x, y;
            ScatterSizing.PickAxis(across, code, _scatterData.XColumn?.InternalCode, _scatterData.YColumn?.InternalCode, _treemap.ScatterX, _treemap.ScatterY, out x, out y);
            _treemap.ScatterX = x;
            _treemap.ScatterY = y;
            RefreshTreemap();
            TreemapChanged?.Invoke();
        }

        /// <summary>Empty is the default: the column the list is ranked on.</summary>
        public void ChooseScatterColor(string code)
        {
            CloseTreemapSort();
            _scatterChoiceOpen = null;
            _treemap.ScatterColor = string.IsNullOrEmpty(code) ? null : code;
            RefreshTreemap();
            TreemapChanged?.Invoke();
        }

        void ShowScatterNote()
        {
            var data = _scatterData;
            // When the plot has a Problem, the counts are not shown.
            var note = data.Problem != null ? "No plot" : ScatterSizing.Note(_scatterShownCount, _scatterNotShown, _scatterNoPosition, _rows.Count);
            var what = data.Problem != null || data.XColumn == null ? ""
                : "  ·  across " + AxisName(data.XColumn) + ", up " + AxisName(data.YColumn);
            txtTreemapNote.Text = note;
            txtTreemapNote.ToolTip = note + what + (data.ColorColumn == null ? "" : "  ·  boxes colored by " + AxisName(data.ColorColumn))
                + "  ·  boxes sized by " + TreemapSizeName();
        }

        void Scatter_Laid(int shown, int notShown, int noPosition)
        {
            _scatterShownCount = shown;
            _scatterNotShown = notShown;
            _scatterNoPosition = noPosition;
            ShowScatterNote();
        }

        void Scatter_HoverChanged(ScatterPoint point)
        {
            _scatterHover = point;
            ShowScatterHover();
        }

        void Scatter_Activated(ScatterPoint point, bool doubleClick)
        {
            // Points without a row are ignored.
            if (point?.Entry?.Row != null)
                RowActivated?.Invoke(point.Entry.Row, doubleClick);
        }

        /// <summary>The row's value at a column, read the way the list's cells are read.</summary>
        string CellWords(AlertRowV2 row, ColumnInfo column)
        {
            if (row == null || column == null || _columns == null) return "";
            var index = _columns.IndexOf(column);
            // A column that is missing, or past the end of the row's cells, reads as no value.
            string cell = index >= 0 && row.Cells != null && index < row.Cells.Length ? row.Cells[index] : null;
            string units;
            // Reading Units can throw. A failure is read as no units.
            try { units = column.Units ?? ""; }
            catch (Exception) { units = ""; }
            return TreemapSizing.Label(cell, units);
        }

        void ShowScatterHover()
        {
            if (_scatterHover == null)
            {
                treemapHoverPill.Visibility = Visibility.Collapsed;
                return;
            }
            var data = _scatterData;
            var row = _scatterHover.Entry.Row;
            txtTreemapHover.Text = ScatterSizing.Details(_scatterHover, TreemapSizeName(),
                data.ColorColumn == null ? null : AxisName(data.ColorColumn), AxisName(data.XColumn),
                AxisName(data.YColumn), CellWords(row, data.XColumn), CellWords(row, data.YColumn), null);
            // The same pill that names a tile, at the top or the bottom as the pointer's height decides.
            double y = scatter.IsMouseOver ? Mouse.GetPosition(scatter).Y : double.NaN;
            treemapHoverPill.VerticalAlignment = TreemapSizing.HoverAtTop(y, scatter.ActualHeight)
                ? VerticalAlignment.Top : VerticalAlignment.Bottom;
            treemapHoverPill.Visibility = Visibility.Visible;
        }

        /// <summary>The rows of every shown point, biggest label first.</summary>
        IReadOnlyList<AlertRowV2> ScatterRowsBySize()
        {
            var result = scatter.Result;
            if (result == null) return new List<AlertRowV2>();
            return result.Labels.Select((label, place) => new { label, place })
                .OrderByDescending(l => l.label.Width * l.label.Height).ThenBy(l => l.label.Index)
                .Select(l => scatter.PointAt(l.place)?.Entry.Row).Where(r => r != null).ToList();
        }

        // ------------------------------------------------------------------------------------
        // The score bar

        public event Action ScoreBarChanged;

        public ScoreCylinderSettings ScoreBar
        {
            // Copies are handed out and taken in, so outside code cannot change the live settings
            // without ApplyScoreBar running.
            get { return _score.Copy(); }
            set
            {
                _score = (value ?? new ScoreCylinderSettings()).Copy();
                ApplyScoreBar();
            }
        }

        public void EnableScoreBar()
        {
            _scoreEnabled = true;
            ShowListRailItem(btnRailScore, Visibility.Visible);
            ApplyScoreBar();
        }

        public bool ScoreBarShown
        {
            get { return scoreBar != null && scoreBar.Visibility == Visibility.Visible; }
        }

        public ScoreCylinderEdge ScoreBarEdge
        {
            get { return scoreBar.Parent == scoreTopHost ? ScoreCylinderEdge.Top : ScoreCylinderEdge.Bottom; }
        }

        /// <summary>The column the score bar scores, while it shows.</summary>
        public ColumnInfo ScoredColumn
        {
            get { return ScoreBarShown ? _scoreColumn : null; }
        }

        /// <summary>The score bar shows over the grid only.</summary>
        bool ScoreBarAvailable
        {
            get { return _scoreEnabled && !_treemap.On && !_raceShown && !CardsShowing; }
        }

        public void ToggleScoreBar()
        {
            _score.Shown = !_score.Shown;
            ApplyScoreBar();
            // The toast explains a toggle that turned the setting on while the bar cannot show.
            if (_score.Shown && !ScoreBarAvailable && _scoreEnabled)
                ShowToast("The score bar shows over the grid");
            ScoreBarChanged?.Invoke();
        }

        void ApplyScoreBar()
        {
            if (scoreBar == null) return;
            var on = _score.Shown && ScoreBarAvailable;
            // The bar is moved to its edge even while hidden, so it is already in place when it
            // shows.
            MoveScoreBar(_score.Edge);
            scoreBar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            // A hidden bar also closes its pick list, so the list is not left open over nothing.
            if (!on) CloseScorePick();
            UpdateScoreRail();
            RefreshScoreBar();
        }
    }
}
