using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.ModernConfig;

public partial class ModernConfigView
{
    #region ========== PREVIEW ICONS ==========

    /// <summary>Whether any icon source is there: the window's own images, or else the
    /// connection's image cache.</summary>
    private void FindIcons()
    {
        if (_iconImages != null)
        {
            _hasIcons = true;
            return;
        }
        try
        {
            _hasIcons = _connectionMaster?.ImageCacheManager != null;
        }
        catch (Exception)
        {
            _hasIcons = false;
        }
    }

    /// <summary>One provider for the window's life, built on first use (GUI thread). Null when
    /// the connection is gone; the caller resolves every icon to a null source in that case.</summary>
    private AlertIconProvider Icons()
    {
        // A cached provider, an earlier failure, or no icon source all return without building.
        if (_icons != null || _iconsGone || !_hasIcons) return _icons;
        try
        {
            _icons = _iconImages is not null
                ? new AlertIconProvider(_iconImages, Dispatcher, AlertSvgIcons.Shared)
                : new AlertIconProvider(_connectionMaster.ImageCacheManager, Dispatcher, AlertSvgIcons.Shared);
        }
        catch (Exception)
        {
            // After a failure, Icons returns null on every later call, so each row's icon resolves
            // to nothing instead of retrying.
            _iconsGone = true; // the connection died; never retried per row
        }
        return _icons;
    }

    /// <summary>
    /// The icon is fetched lazily through the returned delegate. A missing code, or no icon source,
    /// yields null and no delegate at all.
    /// </summary>
    private Func<AlertIconSource> AlertIconFor(string alertCode) =>
        _hasIcons && !string.IsNullOrEmpty(alertCode) ? () => Icons()?.Get(alertCode) : null;
    private Func<AlertIconSource> FilterIconFor(string filterIconCode) =>
        _hasIcons && !string.IsNullOrEmpty(filterIconCode) ? () => Icons()?.GetFilter(filterIconCode) : null;

    /// <summary>Disposes the icon provider for good: no further icons are requested.</summary>
    private void ReleaseIcons()
    {
        // _iconsGone is set before disposing so that a delegate invoked later cannot build a fresh
        // provider through Icons.
        _iconsGone = true;
        _icons?.Dispose();
        _icons = null;
    }
    #endregion

    #region ========== COLUMN DRAG SMOOTHING + EARLY GRAB ==========

    /// <summary>Press-and-move on any part of a column (its header chip or any of its cells) picks
    /// the whole column up: its parts slide along with the mouse while the other columns glide out
    /// of the way. Wired once, on the grid itself, so no per-cell wiring is needed. A release
    /// without a move is a click that focuses the column.</summary>
    private void WireColumnDrag(Grid grid)
    {
        if (_columnDragWired) return;
        // Without a background, empty grid space is not hit-testable and presses there would not
        // reach the grid.
        grid.Background = Brushes.Transparent; // a hit surface even where no part sits
        grid.PreviewMouseLeftButtonDown += ColumnsGrid_MouseDown;
        grid.PreviewMouseMove += ColumnsGrid_MouseMove;
        grid.PreviewMouseLeftButtonUp += ColumnsGrid_MouseUp;
        grid.LostMouseCapture += (_, _) => { if (_drag != null) EndColumnDrag(false); };
        // While a drag is live, bring-into-view requests are refused so the scroller doesn't
        // shift the grid under the mouse.
        grid.RequestBringIntoView += (_, e) => { if (_drag != null) e.Handled = true; };
        _columnDragWired = true;
    }

    /// <summary>The column a grid-space x falls in, by walking the actual widths of the grid's
    /// column definitions; -1 past the last one.</summary>
    private int ColumnAt(double x)
    {
        double left = 0;
        // Widths are summed left to right. Example: widths {100,80} put x=150 in column 1 and
        // x=180 past the end (-1).
        for (var i = 0; i < columnsPreviewGrid.ColumnDefinitions.Count; i++)
        {
            left += columnsPreviewGrid.ColumnDefinitions[i].ActualWidth;
            if (x < left) return i;
        }
        return -1;
    }

    /// <summary>Clicks on an actual button inside the grid must not be taken as a column press,
    /// or the button would never see its click. True when the source sits inside a
    /// <see cref="ButtonBase"/> below the preview grid.</summary>
    private static bool InButton(DependencyObject source)
    {
        for (DependencyObject d = source; d != null;
             d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
        {
            if (d is ButtonBase) return true;
            // The walk stops at the preview grid, so a button that encloses the whole grid does
            // not block column presses.
            if (d is Grid g && g.Name == "columnsPreviewGrid") break; // climbed out of the grid: no button
        }
        return false;
    }

    private void ColumnsGrid_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_loaded || InButton(e.OriginalSource as DependencyObject)) return;
        var grid = columnsPreviewGrid;
        var at = ColumnAt(e.GetPosition(grid).X);
        // The hit column must exist in the model and in the collected parts. Otherwise the press
        // is left to other handlers.
        if (at < 0 || at >= _work.Columns.Count || at >= _columnParts.Count) return;
        _drag = new ColumnDrag { From = at, Target = at, StartX = e.GetPosition(grid).X };
        grid.CaptureMouse();
        e.Handled = true;
    }

    private void ColumnsGrid_MouseMove(object sender, MouseEventArgs e)
    {
        if (_drag == null) return;
        if (e.LeftButton != MouseButtonState.Pressed) { EndColumnDrag(false); return; }
        var grid = columnsPreviewGrid;
        var x = e.GetPosition(grid).X - _drag.StartX;
        if (!_drag.Started)
        {
            // Moves under 3 pixels still count as a click, so a slightly shaky click focuses the
            // column instead of dragging it.
            if (Math.Abs(x) < 3) return; // a click, not a drag yet
            StartColumnDrag();
        }
        var count = _drag.Lefts.Length;
        // The whole column slides as one under the cursor, clamped just inside the grid.
        var min = -_drag.Lefts[_drag.From];
        var max = _drag.Lefts[count - 1] + _drag.Widths[count - 1]
                  - (_drag.Lefts[_drag.From] + _drag.Widths[_drag.From]);
        x = Math.Max(min, Math.Min(max, x));
        foreach (var part in _columnParts[_drag.From]) Shift(part).X = x;
        // Live index under the cursor: past a neighbour's middle, it moves into that slot.
        var center = _drag.Lefts[_drag.From] + x + _drag.Widths[_drag.From] / 2;
        var target = _drag.From;
        // This scans rightward and keeps the farthest column whose midpoint the centre has passed.
        // The leftward scan below does the same the other way. At most one of the two scans can
        // move the target, because the centre lies on only one side of From.
        for (var i = _drag.From + 1; i < count; i++)
            if (center > _drag.Lefts[i] + _drag.Widths[i] / 2) target = i;
        for (var i = _drag.From - 1; i >= 0; i--)
            if (center < _drag.Lefts[i] + _drag.Widths[i] / 2) target = i;
        if (target != _drag.Target)
        {
            _drag.Target = target;
            // Everything else glides to where it would land if the drop happened now.
            for (var col = 0; col < _columnParts.Count; col++)
            {
                if (col == _drag.From) continue;
                // Offsets preview the drop. Dragging right from 1 to 3 shifts columns 2..3 left by
                // the dragged width. Dragging left from 3 to 1 shifts columns 1..2 right by it.
                // Every other column returns to 0. Example: with a dragged width of 80 and From=1,
                // Target=3, columns 2 and 3 get -80.
                var offs = _drag.From < target && col > _drag.From && col <= target ? -_drag.Widths[_drag.From]
                    : target < _drag.From && col >= target && col < _drag.From ? _drag.Widths[_drag.From]
                    : 0;
                foreach (var part in _columnParts[col]) GlideTo(Shift(part), offs);
            }
        }
        e.Handled = true;
    }

    private void ColumnsGrid_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (_drag == null) return;
        var d = _drag;
        if (d.Started) { EndColumnDrag(true); e.Handled = true; return; }
        // Release without a drag: a click on the column. Focus its first part.
        EndColumnDrag(false);
        // The parts may have been rebuilt between press and release, so the index is checked again
        // before focusing.
        if (d.From < _columnParts.Count && _columnParts[d.From].Count > 0)
            FocusWithoutScrolling(_columnParts[d.From][0]);
    }

    /// <summary>Turns the tooltips of every column part off for a drag (closing one already
    /// showing) and back on when it ends.</summary>
    private void SetColumnTips(bool on)
    {
        if (_columnParts == null) return;
        foreach (var parts in _columnParts)
            foreach (var part in parts)
            {
                ToolTipService.SetIsEnabled(part, on);
                if (!on && part.ToolTip is ToolTip tt) tt.IsOpen = false; // and shut one already showing
            }
    }

    /// <summary>Whether the tooltips of all column parts are currently enabled.</summary>
    private bool ColumnTipsOn => _columnParts == null || _columnParts.SelectMany(c => c).All(ToolTipService.GetIsEnabled);

    /// <summary>A press became a drag: freeze the grid's column layout as pixel positions, and
    /// lift the column's parts on top with a shadow.</summary>
    private void StartColumnDrag()
    {
        var grid = columnsPreviewGrid;
        var count = grid.ColumnDefinitions.Count;
        _drag.Lefts = new double[count];
        _drag.Widths = new double[count];
        var left = 0d;
        for (var i = 0; i < count; i++)
        {
            _drag.Lefts[i] = left;
            _drag.Widths[i] = grid.ColumnDefinitions[i].ActualWidth;
            left += _drag.Widths[i];
        }
        _drag.Started = true;
        grid.Cursor = Cursors.SizeWE;
        SetColumnTips(false);
        foreach (var part in _columnParts[_drag.From])
        {
            // Clearing a running glide animation makes the X values assigned during the drag take
            // effect at once. Without this, a column still gliding from an earlier abort would
            // fight the mouse.
            Shift(part).BeginAnimation(TranslateTransform.XProperty, null); // a snap-back mid-flight stays put
            Panel.SetZIndex(part, 20);
            part.Opacity = 0.93;
            part.Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.45, Color = Colors.Black };
        }
    }

    /// <summary>Releases the mouse and either moves the column (rebuild; glides included) or,
    /// when aborted, glides every part back to where it was.</summary>
    private void EndColumnDrag(bool commit)
    {
        var d = _drag;
        // _drag is cleared before the capture is released. ReleaseMouseCapture raises
        // LostMouseCapture, whose handler calls EndColumnDrag again while _drag is non-null, so
        // clearing it first stops that re-entry.
        _drag = null;
        var grid = columnsPreviewGrid;
        if (grid.IsMouseCaptured) grid.ReleaseMouseCapture();
        // A press that never became a drag changed no cursor, tooltips or transforms, so only the
        // capture needed releasing.
        if (d == null || !d.Started) return;
        grid.Cursor = null;
        SetColumnTips(true);
        if (commit && d.Target != d.From && d.From < _work.Columns.Count && d.Target < _work.Columns.Count)
        {
            var code = _work.Columns[d.From].InternalCode;
            _focusColumnAfter = code; // the rebuild moves focus there once the new cells exist
            // The rebuild replaces every part with a new element. Nothing from the drag has to be
            // glided back or un-lifted on this path.
            MoveColumn(d.From, d.Target);
            BuildColumnsPreview();
            Notice($"Moved {ColumnName(code)}. Undo puts it back.", false);
            return;
        }
        for (var col = 0; col < _columnParts.Count; col++)
            foreach (var part in _columnParts[col])
            {
                // Every part glides back to 0, not only the moved ones, so columns shifted by an
                // earlier target also return. The dragged column loses its lift afterwards.
                GlideTo(Shift(part), 0);
                if (col == d.From)
                { Panel.SetZIndex(part, 0); part.Opacity = 1; part.Effect = null; }
            }
    }

    /// <summary>Moves focus to an element while swallowing the bring-into-view request that
    /// focusing raises, so no enclosing scroller jumps.</summary>
    private static void FocusWithoutScrolling(FrameworkElement element)
    {
        void Swallow(object s, RequestBringIntoViewEventArgs e) => e.Handled = true;
        element.RequestBringIntoView += Swallow;
        try { element.Focus(); }
        finally { element.RequestBringIntoView -= Swallow; }
    }

    /// <summary>The reusable glide transform on a column part, created on first use.</summary>
    private static TranslateTransform Shift(FrameworkElement part)
    {
        if (part.RenderTransform is not TranslateTransform t)
            part.RenderTransform = t = new TranslateTransform();
        return t;
    }
    private static void GlideTo(TranslateTransform shift, double x)
    {
        var anim = new DoubleAnimation(x, Glide) { EasingFunction = GlideEase };
        shift.BeginAnimation(TranslateTransform.XProperty, anim); // animation composes over the static value
    }
    #endregion

    private void ColumnsView_Checked(object sender, RoutedEventArgs e)
    {
        _columnsListMode = (sender as FrameworkElement)?.Tag as string == "list";
        // Checked fires while the XAML loads the IsChecked=True radio button, before the named
        // views exist. The mode is still recorded first.
        if (columnsPreviewView == null || columnsListView == null) return; // initial checks, pre-InitializeComponent
        columnsPreviewView.Visibility = _columnsListMode ? Visibility.Collapsed : Visibility.Visible;
        columnsListView.Visibility = _columnsListMode ? Visibility.Visible : Visibility.Collapsed;
    }

    #region ========== COLUMN CANVAS PREVIEW ==========

    /// <summary>The column canvas borrows real rows when the open window has them.</summary>
    private void KeepPreviewRows(List<RowData> rows, IList<ColumnInfo> columns)
    {
        _previewRowData = rows; _previewColumnInfo = columns;
        BuildColumnsPreview();
    }

    /// <summary>Rebuilds the column canvas: a header chip per column over a few live or example
    /// rows, every part of a column collected so the column can be dragged as one.</summary>
    private void BuildColumnsPreview()
    {
        if (columnsPreviewGrid == null || _work == null) return;
        var grid = columnsPreviewGrid;
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        var columns = _work.Columns.ToList();
        var sortCode = (_work as TopListStrategy)?.SortBy?.InternalCode;
        // A window that is not a top list has no sort order, so the header chips treat it as
        // biggest on top.
        var biggestOnTop = (_work as TopListStrategy)?.BiggestOnTop ?? true;
        var live = _previewRowData != null && _previewRowData.Count > 0;
        var rows = live ? LiveRows(columns) : ExampleRows(columns);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // the header chips
        for (var r = 0; r < rows.Count; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _columnParts.Clear();
        for (var i = 0; i < columns.Count; i++)
        {
            var column = columns[i];
            var kind = KindOf(column);
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(kind == CellKind.Symbol ? 1.5 : 1, GridUnitType.Star),
                MinWidth = kind == CellKind.Symbol ? 96 : 48,
                MaxWidth = kind == CellKind.Symbol ? 150 : kind == CellKind.AlertIcon ? 64 : 104,
            });
            var header = HeaderChip(column, i, columns.Count, column.InternalCode == sortCode, biggestOnTop);
            Grid.SetColumn(header, i);
            grid.Children.Add(header);
            header.Cursor = Cursors.SizeWE;
            _columnParts.Add(new List<FrameworkElement> { header });
            // The span of the column's numbers, so each cell can be shaded within it.
            var values = rows
                .Select(r => r.Cells.TryGetValue(column.InternalCode, out var c) ? c.Value : null)
                .Where(v => v.HasValue)
                .Select(v => v.Value)
                .ToList();
            // With no numbers in the column, the range 0..1 keeps later shading free of a
            // zero-width span.
            var low = values.Count == 0 ? 0 : values.Min();
            var high = values.Count == 0 ? 1 : values.Max();
            for (var r = 0; r < rows.Count; r++)
            {
                rows[r].Cells.TryGetValue(column.InternalCode, out var value);
                // A column missing from a row shows a placeholder cell, so every column still has
                // one part per row and drags as a whole.
                var cell = Cell(kind, value ?? new PreviewCell { Text = "…" }, rows[r], low, high);
                Grid.SetRow(cell, r + 1);
                Grid.SetColumn(cell, i);
                grid.Children.Add(cell);
                cell.Cursor = Cursors.SizeWE;
                _columnParts[i].Add(cell);
            }
        }
        WireColumnDrag(grid);
        var lists = _work.SymbolListDisposition == SymbolListDisposition.SymbolLists && _work.SymbolLists.Count > 0
            ? "  ·  " + string.Join(", ", _work.SymbolLists.Select(l => l.ListName))
            : "";
        txtColumnsPreviewTitle.Text = (string.IsNullOrWhiteSpace(_work.WindowName) ? "This window" : _work.WindowName) + lists;
        txtColumnsPreviewStatus.Text = live ? "preview · live rows" : "preview · example rows";
        btnColumnsAsk.Visibility = btnAsk.Visibility;
        // The empty hint shows when the symbol column is the only one left, as well as when there
        // are none.
        txtNoColumns.Visibility = columns.Count(c => c.InternalCode != SymbolCode) == 0 ? Visibility.Visible : Visibility.Collapsed;
        if (_focusColumnAfter != null)
        {
            var code = _focusColumnAfter;
            _focusColumnAfter = null;
            // The focus is posted at Input priority so it runs after the new cells are in the tree
            // and laid out. Focusing them synchronously here would happen before layout.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (var element in grid.Children.OfType<FrameworkElement>())
                {
                    if (element.Tag as string == code)
                    {
                        FocusWithoutScrolling(element);
                        return;
                    }
                }
            }), DispatcherPriority.Input);
        }
    }

    /// <summary>How a column reads: the symbol gets the widest cell, the alert icon a narrow one,
    /// and the rest are told apart by their description.</summary>
    private enum CellKind { Symbol, AlertIcon, Size, Heat, Bar, Text, Plain }

    /// <summary>
    /// Order matters. "position in" wins over the D_ prefix, and any D_ column is Text even if its
    /// description mentions volume or change.
    /// </summary>
    private static CellKind KindOf(IDisplayColumn column)
    {
        if (column.InternalCode == SymbolCode) return CellKind.Symbol;
        if (column.InternalCode == "D_Type") return CellKind.AlertIcon;
        var description = (column.Description ?? "").ToLowerInvariant();
        if (description.Contains("position in")) return CellKind.Bar;
        if (column.InternalCode.StartsWith("D_", StringComparison.Ordinal)) return CellKind.Text;
        if (description.Contains("volume") || description.Contains("shares") || description.Contains("float")
            || description.Contains("market cap") || description.Contains("prints"))
            return CellKind.Size;
        if (description.Contains("change") || description.Contains("gap") || description.StartsWith("up ")
            || description.StartsWith("down ") || description.Contains("gain") || description.Contains("loss"))
            return CellKind.Heat;
        return CellKind.Plain;
    }

    /// <summary>A cell's reading: the formatted text, and the number behind it when there is one.</summary>
    private sealed class PreviewCell
    {
        public string Text = "…";
        public double? Value;
    }

    /// <summary>Up to three preview rows from the borrowed window rows: the symbol, change and
    /// price plus every column's value, formatted by the columns' real <see cref="ColumnInfo"/>
    /// so the preview reads like the window.</summary>
    private List<PreviewRow> LiveRows(List<IDisplayColumn> columns)
    {
        var byCode = _previewColumnInfo?.FirstOrDefault(c => c.InternalCode == "FCD");
        var byPct = _previewColumnInfo?.FirstOrDefault(c => c.InternalCode == "FCP");
        var byPrice = _previewColumnInfo?.FirstOrDefault(c => c.InternalCode == "Price");
        var rows = new List<PreviewRow>();
        foreach (var row in _previewRowData.Take(3))
        {
            var cells = new PreviewRow { Symbol = CommonAlertFields.GetSymbol(row, "") };
            var change = byCode is null ? null : SafeFormat(byCode, row);
            var pct = byPct is null ? null : SafeFormat(byPct, row);
            // With both readings the text is "change (pct)", for example "+1.20 (+0.85%)". With
            // one reading it is that one alone, and with neither it is null.
            cells.Change = change is null || pct is null ? pct ?? change : $"{change} ({pct})";
            // The sign comes from the percent when it is there. Rows whose change cannot be read
            // count as up.
            cells.Up = (NumberOf(pct ?? change) ?? 0) >= 0;
            cells.Price = byPrice is null ? null : SafeFormat(byPrice, row);
            foreach (var col in columns)
            {
                var info = _previewColumnInfo?.FirstOrDefault(c => c.InternalCode == col.InternalCode);
                var text = info is null ? "…" : SafeFormat(info, row);
                cells.Cells[col.InternalCode] = new PreviewCell { Text = text, Value = NumberOf(text) };
            }
            rows.Add(cells);
        }
        return rows;
    }

    /// <summary>The numeric reading of a cell's text: strips commas, $, %, + and ×, reads a
    /// typographic minus, and scales K/M/B suffixes.</summary>
    private static double? NumberOf(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // This turns display text back into a number. Examples: "−1.2K" gives -1200, "$1,234.50"
        // gives 1234.5, and "12%" gives 12. Text that still fails to parse gives null.
        var s = text.Trim().Replace(",", "").Replace("$", "").Replace("%", "")
                    .Replace("+", "").Replace("−", "-").Replace("×", "");
        var scale = 1d;
        // When the stripping leaves nothing, a blank stands in for the suffix and the parse below
        // returns null.
        var last = s.Length > 0 ? char.ToUpperInvariant(s[s.Length - 1]) : ' ';
        if (last == 'K') scale = 1_000; else if (last == 'M') scale = 1_000_000; else if (last == 'B') scale = 1_000_000_000;
        if (scale != 1) s = s.Substring(0, s.Length - 1);
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v * scale : null;
    }

    /// <summary>The invented sample: three well-known symbols, shaped by the column so the preview
    /// shows how it will read. Used only while there is no open window to borrow from.</summary>
    private static List<PreviewRow> ExampleRows(List<IDisplayColumn> columns)
    {
        (string S, string Name, double P, double D, double C, double V, double R)[] seeds =
        {
            ("NVDA", "NVIDIA Corp", 133.22, 3.88, 7.79, 18_200_000, 96),
            ("AAPL", "Apple Inc", 112.01, -6.95, -6.15, 11_800_000, 92),
            ("SMCI", "Super Micro Computer", 254.05, 8.71, 8.22, 54_400_000, 120),
            ("PLTR", "Palantir Technologies", 284.67, 9.94, 7.15, 63_600_000, 66),
            ("RIVN", "Rivian Automotive", 154.93, 4.75, 3.72, 24_700_000, 100),
            ("CRWD", "CrowdStrike Holdings", 40.39, 0.17, 4.2, 80_300_000, 77),
        };
        var rows = new List<PreviewRow>();
        for (var i = 0; i < Math.Min(seeds.Length, 3); i++)
        {
            var q = seeds[i];
            var cells = new PreviewRow { Symbol = q.S, Up = q.D >= 0, Price = q.P.ToString("0.00"),
                Change = $"{(q.D >= 0 ? "+" : "−")}{Math.Abs(q.D):0.00} ({(q.C >= 0 ? "+" : "−")}{Math.Abs(q.C):0.00}%)" };
            for (var j = 0; j < columns.Count; j++)
            {
                var col = columns[j];
                // Columns of the same kind differ by position. j%3 gives factors 1.0, 1.18 and
                // 1.36.
                var m = 1.0 + 0.18 * (j % 3); // each repeat of a kind gets its own take
                PreviewCell value;
                switch (KindOf(col))
                {
                    case CellKind.Heat:
                    {
                        var pct = q.C * m;
                        var money = col is Filter f && (f.Units ?? "").Contains("$");
                        var v = money ? q.D * m : pct;
                        value = new PreviewCell { Value = v, Text = $"{(v >= 0 ? "+" : "−")}{Math.Abs(v):0.00}{(money ? "" : "%")}" };
                        break;
                    }
                    case CellKind.Size:
                    {
                        var v = q.V * m;
                        // Sizes read in millions with one decimal. Example: 18,200,000 at factor
                        // 1.0 gives "18.2M".
                        value = new PreviewCell { Value = v, Text = $"{v / 1e6:0.0}M" };
                        break;
                    }
                    case CellKind.Bar:
                        value = new PreviewCell { Value = q.R, Text = $"{q.R:0}%" };
                        break;
                    case CellKind.Text:
                        value = new PreviewCell { Text = col.InternalCode == "D_Name" ? q.Name : col.InternalCode == "D_Time" ? "Time" : col.InternalCode == "D_Desc" ? "Description" : col.Description };
                        break;
                    case CellKind.AlertIcon:
                        // Only the first three codes appear, because at most three rows are built.
                        value = new PreviewCell { Text = (new[] { "NHP", "NLP", "CA20", "CB20", "GUP", "GDN" })[i % 6] };
                        break;
                    case CellKind.Symbol:
                        value = new PreviewCell { Text = q.S };
                        break;
                    default:
                    {
                        // The masked value is 0..32767, and dividing by 327.67 maps it to 0..100
                        // with two decimals. Price columns use the seed price instead.
                        var v = col.InternalCode == "Price" ? q.P : Math.Round(((q.S.GetHashCode() ^ col.InternalCode.GetHashCode()) & 0x7fff) / 327.67, 2);
                        value = new PreviewCell { Value = v, Text = v.ToString("#,0.00") };
                        break;
                    }
                }
                cells.Cells[col.InternalCode] = value;
            }
            rows.Add(cells);
        }
        return rows;
    }
    #endregion
}
