/*
 * Builds the column preview of the configuration page and its header interactions. Cell turns one
 * preview value into a styled WPF element chosen by CellKind, and HeaderChip builds the header
 * plates with a hover-revealed hide button and keyboard nudging. Moves, hides and shows all edit
 * _work.Columns and report through Notice. Moves go through MoveColumn followed by
 * BuildColumnsPreview, while hides go through Mutate with a rebuild action. Rebuilding recreates
 * every chip, so anything that must outlive a rebuild, like which chip keeps keyboard focus, is
 * parked in a field first. The catalog shelves are regenerated from the search box text each time
 * BuildColumnChips runs.
 */
namespace CyleNia.TIProGUI.ModernConfig
{
    // The preview itself — each cell drawn the way the scanner draws it, with the real
    // formatting strings — and the drag/hide/sort/undo interactions on those headers.
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using CyleNia.ZenbeLio;
    using CyleNia.ZenbeLio.Configuration;
    using CyleNia.TIProGUI.AlertV2;

    public partial class ModernConfigView
    {
        /// <summary>
        /// Builds one preview cell as a Border holding content chosen by kind. The 1px right and
        /// bottom margin leaves thin gaps that read as grid lines. lo and hi are only used by
        /// CellKind.Size, to place the value on a scale. Symbol, Bar and an AlertIcon that finds
        /// its icon return their own child early. Every other kind falls through to the end, where
        /// the shared TextBlock becomes the border's child.
        /// </summary>
        private FrameworkElement Cell(CellKind kind, PreviewCell data, PreviewRow row, double lo, double hi)
        {
            var border = new Border
            {
                Padding = new Thickness(8, 3, 8, 3),
                MinHeight = 30,
                Margin = new Thickness(0, 0, 1, 1)
            };
            // The shared text defaults to right-aligned and trimmed with an ellipsis. Text and
            // AlertIcon re-align it, and a null Text shows as empty.
            var text = new TextBlock
            {
                Text = data.Text ?? "",
                FontSize = OverviewFont,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // A resource reference rather than a fixed brush, so the text follows theme changes.
            // Heat and Size overwrite it with plain white because they paint a colored background.
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            switch (kind)
            {
                case CellKind.Symbol:
                    border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                    // Three columns: badge (auto), name and change (star, so it takes the leftover
                    // width and trims), price (auto).
                    var grid = new Grid();
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    // A colored initial lead-in, spreadsheet-style — the color out of
                    // row.Symbol so a symbol keeps its color while it's on screen.
                    Color badge = BadgeColors[Math.Abs(((row.Symbol ?? "").Aggregate(7, (key, c) => unchecked(key * 31 + c)))) % BadgeColors.Length];
                    const double BadgeSize = 22;
                    var badgeChip = new Border
                    {
                        Width = BadgeSize,
                        Height = BadgeSize,
                        CornerRadius = new CornerRadius(5),
                        Background = new SolidColorBrush(badge),
                        Margin = new Thickness(0, 0, 7, 0),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    // Dark ink on a light badge, white on a dark one.
                    bool darkInk = badge.R * 0.3 + badge.G * 0.59 + badge.B * 0.11 > 150;
                    // The brightness test weights red, green and blue by 0.3, 0.59 and 0.11 on a
                    // 0–255 scale. Pure yellow (255,255,0) scores 76.5+150.45 = 226.95, above 150,
                    // so it gets black ink.
                    badgeChip.Child = new TextBlock
                    {
                        Text = string.IsNullOrEmpty(row.Symbol) ? "?" : row.Symbol.Substring(0, 1),
                        FontWeight = FontWeights.Bold,
                        FontSize = 11,
                        Foreground = darkInk ? Brushes.Black : Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    grid.Children.Add(badgeChip);
                    var named = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    var nameBlock = new TextBlock
                    {
                        Text = row.Symbol,
                        FontWeight = FontWeights.Bold,
                        FontSize = 12,
                        TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    nameBlock.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                    named.Children.Add(nameBlock);
                    // The percent change — green when up, red when down.
                    if (!string.IsNullOrEmpty(row.Change))
                    {
                        named.Children.Add(new TextBlock
                        {
                            Text = row.Change,
                            FontSize = 9.5,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            Foreground = new SolidColorBrush(row.Up ? Color.FromRgb(0x3F, 0xC3, 0x80) : Color.FromRgb(0xF0, 0x5A, 0x5A))
                        });
                    }
                    Grid.SetColumn(named, 1);
                    grid.Children.Add(named);
                    // The price column is only filled when the row has a price; otherwise the auto
                    // column collapses to nothing.
                    if (!string.IsNullOrEmpty(row.Price))
                    {
                        var price = new TextBlock
                        {
                            Text = row.Price,
                            FontSize = OverviewFont,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin = new Thickness(8, 0, 0, 0)
                        };
                        price.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
                        Grid.SetColumn(price, 2);
                        grid.Children.Add(price);
                    }
                    border.Child = grid;
                    return border;
                case CellKind.Heat:
                    // Heat treats the value as a change. Its sign picks green or red, and its size
                    // sets opacity: |change|/8 clamped to 0.35..1. A change of 2 gives 0.25,
                    // raised to 0.35. A change of −4 gives 0.5, so alpha is 127 and red. A null
                    // value counts as 0 and so shows faint green.
                    double change = data.Value ?? 0;
                    double strength = Math.Max(0.35, Math.Min(1.0, Math.Abs(change) / 8.0));
                    Color heat = change >= 0 ? Color.FromRgb(0x2E, 0x9E, 0x5B) : Color.FromRgb(0xB0, 0x34, 0x34);
                    border.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * strength), heat.R, heat.G, heat.B));
                    text.Foreground = Brushes.White;
                    break;
                case CellKind.Size:
                    // Size places the value between lo and hi as t in 0..1, falling back to 0.5
                    // when the range is empty or the value is null. Alpha is then
                    // 255*(0.35+0.65t). With lo 0, hi 100 and value 25, t is 0.25 and alpha is
                    // 255*0.5125, truncated to 130.
                    double t = hi > lo && data.Value != null ? (data.Value.Value - lo) / (hi - lo) : 0.5;
                    border.Background = new SolidColorBrush(Color.FromArgb((byte)(255 * (0.35 + 0.65 * t)), 0x1F, 0x4E, 0x8F));
                    text.Foreground = Brushes.White;
                    break;
                case CellKind.Bar:
                    // Where the value sits, drawn as a position along a track.
                    border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                    var holder = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                    text.Margin = new Thickness(0, 0, 10, 0);
                    holder.Children.Add(text);
                    // Inside the initializers below, "Width = Width" sets the property on the left
                    // from this local constant on the right.
                    const double Width = 34;
                    // The value is read as a percent, clamped to 0..120 percent, then scaled to
                    // 0..1. A value of 60 gives 0.6/1.2 = 0.5. Anything at 120 or above pins to
                    // the far end, and negatives pin to the start.
                    double pct = Math.Max(0, Math.Min(1.2, (data.Value ?? 0) / 100)) / 1.2;
                    var meter = new Canvas { Width = Width, Height = 12, VerticalAlignment = VerticalAlignment.Center };
                    var track = new Rectangle { Width = Width, Height = 2, Fill = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)) };
                    Canvas.SetTop(track, 5);
                    meter.Children.Add(track);
                    var mark = new Rectangle { Width = 2, Height = 10, Fill = new SolidColorBrush(Color.FromRgb(0x3F, 0xC3, 0x80)) };
                    // Width − 2 keeps the 2px mark inside the 34px track even at pct 1. At pct 0.5
                    // the mark sits at x = 16.
                    Canvas.SetLeft(mark, pct * (Width - 2));
                    Canvas.SetTop(mark, 1);
                    meter.Children.Add(mark);
                    holder.Children.Add(meter);
                    border.Child = holder;
                    return border;
                case CellKind.Text:
                    border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                    text.HorizontalAlignment = HorizontalAlignment.Left;
                    break;
                case CellKind.AlertIcon:
                    border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                    AlertIconSource icon = null;
                    // Any failure looking up the icon, or a missing icon service, leaves icon
                    // null. The cell then falls back to showing the code text centered.
                    try { icon = Icons()?.Get(data.Text); } catch (Exception) { }
                    if (icon != null)
                    {
                        border.Child = new AlertIconPlate { Icon = icon, Width = 40, Height = 20, HorizontalAlignment = HorizontalAlignment.Center };
                        return border;
                    }
                    text.HorizontalAlignment = HorizontalAlignment.Center;
                    break;
                default:
                    border.SetResourceReference(Border.BackgroundProperty, "BgBrush");
                    break;
            }

            border.Child = text;
            return border;
        }


        /// <summary>
        /// The Look controls — theme, accent, row height — aren't here yet; this says so and points at a
        /// window's Colors picker.
        /// </summary>
        private void Look_Click(object sender, RoutedEventArgs e)
        {
            Notice("Look (theme, accent, row height) is coming next, with the column colors. For now a window's Colors picker sets them.");
        }

        /// <summary>
        /// Opens (or, with the button pressed again, closes) the column catalog under the preview.
        /// When it opens, the view scrolls down to it — the catalog is at the foot of a long page,
        /// maybe a screen below the button.
        /// </summary>
        private void ShowColumns_Click(object sender, RoutedEventArgs e)
        {
            SetCatalogOpen(columnCatalog.Visibility != Visibility.Visible, scrollTo: true);
        }

        /// <summary>
        /// Shows or collapses the catalog and keeps the button label in step. scrollTo is only
        /// honored when opening.
        /// </summary>
        private void SetCatalogOpen(bool open, bool scrollTo = false)
        {
            columnCatalog.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            txtShowColumns.Text = open ? "Hide columns" : "Show columns";
            if (open && scrollTo)
            {
                // Queued at Background priority so it runs after layout. The just-shown catalog
                // then has a real size and position for BringIntoView to scroll to.
                Dispatcher.BeginInvoke(new Action(() => columnCatalog.BringIntoView()), DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// Formats one column value the way the alert grid would. A single formatter is created on
        /// first use and reused after that. A null result or any exception yields "", so one bad
        /// column can't break the whole preview.
        /// </summary>
        private string SafeFormat(ColumnInfo info, CyleNia.MiscSupport.RowData row)
        {
            try
            {
                if (_previewFormatter == null)
                {
                    _previewFormatter = new AlertCellFormatter(
                        CyleNia.TIProGUI.GuiEnvironment.GetGeneralInfo(_connectionMaster.SendManager));
                }
                return _previewFormatter.Format(info, row) ?? "";
            }
            catch (Exception)
            {
                return "";
            }
        }


        /// <summary>The scanner writes units out in full ("Percent", "$", "Shares"); on a header chip that reads far too long for a 100px column, so shorten them.</summary>
        internal static string HeaderUnits(string units)
        {
            // Null becomes "". Each Swap reads the current u, so the replacements chain in order,
            // and each matches only whole words, ignoring case. "Shares/Day" becomes "sh/Day" and
            // then, because it has a slash, "sh/day". A lone "Day" with no slash is left alone.
            string u = (units ?? "").Trim();
            string Swap(string word, string with) => Regex.Replace(u, @"\b" + word + @"\b", with, RegexOptions.IgnoreCase);
            u = Swap("Shares", "sh");
            u = Swap("Minutes", "min");
            u = Swap("Dollars", "$");
            u = Swap("Percent", "%");
            u = Swap("Seconds", "sec");
            u = Swap("Contracts", "ct");
            if (u.Contains("/"))
            {
                u = Swap("Day", "day");
            }
            return u;
        }

        /// <summary>
        /// Builds one header plate. Tag carries the column code, and the plate is focusable so
        /// arrow keys and Delete can act on it. isRank marks the column the list sorts by and gives
        /// it accent colors; biggest picks the direction of its sort arrow.
        /// </summary>
        private FrameworkElement HeaderChip(IDisplayColumn column, int index, int count, bool isRank, bool biggest)
        {
            var chip = new Border
            {
                Tag = column.InternalCode,
                Focusable = true,
                Margin = new Thickness(2, 0, 2, 6),
                Padding = new Thickness(8, 4, 6, 4),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                FocusVisualStyle = null,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                // Two lines tall out of the box, so one- and two-line names sit on the same plate.
                MinHeight = 40,
                ToolTip = ColumnNames.Tip(column) + "\nGrab to move · ← → to nudge · × or Delete to hide"
            };
            if (isRank)
            {
                chip.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
            }
            else
            {
                chip.Background = ChipPill;
            }
            chip.SetResourceReference(Border.BorderBrushProperty, isRank ? "AccentBrush" : "LineBrush");

            var grid = new Grid();
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            // ColumnNames.Called supplies the display name from the code and description.
            string call = ColumnNames.Called(column.InternalCode, column.Description);
            var name = new TextBlock
            {
                Text = call,
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                LineHeight = 13,
                // Pinning the block to 13 plus a two-line cap puts the units line where one-line
                // headers have it — and a three-line label ellipsises instead of stretching the row.
                LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 39
            };
            name.SetResourceReference(TextBlock.ForegroundProperty, isRank ? "AccentBrush" : "TextBrush");
            stack.Children.Add(name);
            // Units + sort arrow on its own line.
            string units = (column as CyleNia.ZenbeLio.Configuration.Filter)?.Units;
            // Only columns that are Filters carry units. For the rest this line may end up with no
            // children, and it is then left out of the stack.
            var many = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 0) };
            if (!string.IsNullOrWhiteSpace(units))
            {
                // The leading space plus a −3 left margin pulls the parenthesized units back
                // against the previous text.
                var ut = new TextBlock
                {
                    Text = " (" + HeaderUnits(units) + ")",
                    FontSize = 10,
                    Margin = new Thickness(-3, 0, 0, 0),
                    Tag = "units",
                    TextTrimming = TextTrimming.None
                };
                ut.SetResourceReference(TextBlock.ForegroundProperty, isRank ? "AccentBrush" : "TextMutedBrush");
                many.Children.Add(ut);
            }

            if (isRank)
            {
                // The arrow gets a leading space only when units already sit on this line.
                var sortArrow = new TextBlock
                {
                    Text = (many.Children.Count > 0 ? " " : "") + (biggest ? "▼" : "▲"),
                    FontSize = 10,
                    ToolTip = "The servers rank by this column, " + (biggest ? "biggest first" : "smallest first")
                };
                sortArrow.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                many.Children.Add(sortArrow);
            }
            if (many.Children.Count > 0)
            {
                stack.Children.Add(many);
            }

            grid.Children.Add(stack);
            {
            // Starts Hidden rather than Collapsed, so its space is reserved and the header text
            // doesn't reflow when it appears on hover. With Focusable off, clicking it leaves
            // keyboard focus on the chip.
            var hide = new Button
            {
                Content = "×",
                Padding = new Thickness(5, 0, 5, 1),
                FontSize = 12,
                Tag = column.InternalCode,
                ToolTip = "Hide this column",
                Focusable = false,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -2, -4, 0),
                Visibility = Visibility.Hidden
            };
            hide.Style = (Style)FindResource("Mc.RowButton");
            hide.SetResourceReference(Button.BackgroundProperty, isRank ? "AccentBrushSoft" : "ChromeBrush");
            // The code comes from the button's own Tag, so the handler works off the column it was
            // built for.
            hide.Click += (s, e) => HideColumn((string)((FrameworkElement)s).Tag);
            grid.Children.Add(hide);
            // Visibility is recomputed from both mouse and keyboard state. A chip that still has
            // focus keeps its × after the mouse leaves, and the reverse holds too.
            Action showHide = () =>
            {
                hide.Visibility = chip.IsMouseOver || chip.IsKeyboardFocusWithin ? Visibility.Visible : Visibility.Hidden;
            };
            chip.MouseEnter += (s, e) => showHide();
            chip.MouseLeave += (s, e) => showHide();
            chip.GotKeyboardFocus += (s, e) => showHide();
            chip.LostKeyboardFocus += (s, e) => showHide();
            }

            chip.Child = grid;
            // Escape only acts while a drag is in progress. The other keys look up the column's
            // current index on each press, because earlier nudges and rebuilds may have changed
            // the order.
            chip.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape && _drag != null)
                {
                    // Put the column back where it was.
                    EndColumnDrag(commit: false);
                    e.Handled = true;
                    return;
                }
                // FindIndex returns −1 for a column no longer in the list. Left is then blocked by
                // i > 0 and Right by i >= 0, so only Delete can still fire.
                int i = _work.Columns.FindIndex(c => c.InternalCode == column.InternalCode);
                if (e.Key == Key.Left && i > 0)
                {
                    NudgeColumn(i, i - 1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Right && i >= 0 && i < _work.Columns.Count - 1)
                {
                    NudgeColumn(i, i + 1);
                    e.Handled = true;
                }
                else if (e.Key == Key.Delete || e.Key == Key.Back)
                {
                    HideColumn(column.InternalCode);
                    e.Handled = true;
                }
            };
            return chip;
        }

        /// <summary>
        /// Returns a chip to its resting edge: 1px, in the accent brush for the rank column or the
        /// line brush otherwise, matching what HeaderChip sets.
        /// </summary>
        private static void ResetChip(Border chip, bool isRank)
        {
            chip.BorderThickness = new Thickness(1);
            chip.SetResourceReference(Border.BorderBrushProperty, isRank ? "AccentBrush" : "LineBrush");
        }


        /// <summary>
        /// Falls back to the raw code when the catalog doesn't know the column.
        /// </summary>
        private string ColumnName(string code) =>
            _columnByCode.TryGetValue(code, out var c) ? ColumnNames.Called(code, c.Description) : code;

        /// <summary>
        /// Drops one column where another one is; the preview is rebuilt.
        /// </summary>
        private void MoveColumnTo(string moving, string onto, bool before)
        {
            // Either code missing from the current list makes the drop a no-op.
            int from = _work.Columns.FindIndex(c => c.InternalCode == moving);
            int target = _work.Columns.FindIndex(c => c.InternalCode == onto);
            if (from < 0 || target < 0)
            {
                return;
            }
            // With [A,B,C,D], dropping A before C gives from 0 and target 2, so to is 2 and then
            // 1. Removing A and inserting at 1 yields [B,A,C,D]. Dropping D before B gives from 3
            // and to 1, yielding [A,D,B,C].
            int to = before ? target : target + 1;
            if (from < to)
            {
                to--; // the moving column leaves its slot first, so the ones after it shift left
            }
            // Dropping B just before C lands on its own slot (to becomes 1 = from). It returns
            // without a rebuild or notice.
            if (to == from)
            {
                return;
            }
            MoveColumn(from, to);
            BuildColumnsPreview();
            Notice("Moved " + ColumnName(moving) + ". Undo puts it back.");
        }

        /// <summary>
        /// Takes indices the caller has already bounds-checked. The code is read before the move
        /// because the index will point elsewhere afterwards.
        /// </summary>
        private void NudgeColumn(int from, int to)
        {
            string moving = _work.Columns[from].InternalCode;
            MoveColumn(from, to);
            _focusColumnAfter = moving; // BuildColumnsPreview re-creates the chips; re-seat the keyboard on this one
            BuildColumnsPreview();
            Notice("Moved " + ColumnName(moving) + ". Undo puts it back.");
        }

        /// <summary>
        /// Hides a column from the preview. Undoable like any other change.
        /// </summary>
        private void HideColumn(string code)
        {
            // The index is captured once here and used by RemoveAt inside Mutate. The second
            // action passed to Mutate refreshes the columns and the catalog after the removal.
            int at = _work.Columns.FindIndex(c => c.InternalCode == code);
            if (at < 0)
            {
                return;
            }

            Mutate(() => { _work.Columns.RemoveAt(at); }, () => { RebuildColumns(); SyncAdded(); });
            Notice("Hid " + ColumnName(code) + ". Undo brings it back.");
        }

        /// <summary>Puts a column back, unless it's already showing.</summary>
        private void ShowColumn(string code)
        {
            // Guards against adding a column twice; the duplicate only gets a notice.
            if (_work.Columns.Any(c => c.InternalCode == code))
            {
                Notice(ColumnName(code) + " is already showing.");
                return;
            }
            AddColumn(code);
            Notice("Added " + ColumnName(code) + ". Undo takes it away.");
        }


        /// <summary>
        /// The "all columns" catalog on the Columns page: every available column, shelved and
        /// searchable — a chip shows a column, again hides it.
        /// </summary>
        private void BuildColumnChips()
        {
            // Nothing to build until the chip list control and the working strategy exist.
            if (columnChips == null || _work == null)
            {
                return;
            }
            string term = (searchColumns.Text ?? "").Trim();
            // A search counts only when ClassicSearch finds at least one word, so whitespace alone
            // lists everything.
            bool searching = ClassicSearch.Words(term).Count > 0;
            // A column also turns up when one of its keywords matches, not just its title.
            HashSet<object> byKeyword = searching ? KeywordHits(term) : null;
            // Codes of the columns currently showing; each tile uses it to draw itself lit or
            // quiet.
            var shown = new HashSet<string>(_work.Columns.Select(c => c.InternalCode));
            // With no search every code passes. Otherwise the code must be in the catalog and
            // match either by title or through the keyword hits.
            Func<string, bool> hit = code =>
                !searching
                || (_columnByCode.TryGetValue(code, out var dc) && (ClassicSearch.MatchesOrContains(term, ColumnTitle(dc)) || (byKeyword?.Contains(dc) == true)));

            var shelves = new List<ChannelShelf>();
            // The filters in use, first — the shelves below hold the rest, shown or not.
            var showing = new ChannelShelf { Key = "columns:yours", Title = "Your filters" };
            // The sort column leads.
            IEnumerable<string> liveCodes = _work.MinFilters.Keys.Union(_work.MaxFilters.Keys).Select(f => f.InternalCode);
            // The filter codes come from the min and max filter keys combined. Putting the sort
            // column first and taking Distinct below lists it once, at the front, even when it is
            // also a filter.
            if (_work is TopListStrategy tlsSort && tlsSort.SortBy != null)
            {
                liveCodes = new[] { tlsSort.SortBy.InternalCode }.Concat(liveCodes);
            }
            foreach (string code in liveCodes.Distinct())
            {
                // Filter codes the catalog doesn't know are skipped.
                if (_columnByCode.ContainsKey(code) && hit(code))
                {
                    showing.Tiles.Add(ColumnChip(code, shown));
                }
            }
            if (showing.Tiles.Count > 0)
            {
                shelves.Add(showing);
            }
            // Columns without a group land on an "Other" shelf. The All check below keeps a code
            // from appearing twice on the same shelf.
            foreach (var group in _availColumns.GroupBy(r => r.Group ?? "Other"))
            {
                var shelf = new ChannelShelf { Key = "columns:" + group.Key, Title = group.Key };
                foreach (McRow row in group)
                {
                    if (hit(row.Key) && shelf.Tiles.All(t => t.Row.Key != row.Key))
                    {
                        shelf.Tiles.Add(ColumnChip(row.Key, shown));
                    }
                }
                if (shelf.Tiles.Count > 0)
                {
                    shelves.Add(shelf);
                }
            }
            for (int r = 0; r < shelves.Count; r++)
            {
                for (int i = 0; i < shelves[r].Tiles.Count; i++)
                {
                    // Each tile's color comes from its shelf index, its position on the shelf and
                    // its icon.
                    shelves[r].Tiles[i].Background = ChannelBrush(r, i, shelves[r].Tiles[i].Icon);
                }
                // "1 column" singular, otherwise a thousands-separated count with "columns".
                shelves[r].CountText = shelves[r].Tiles.Count.ToString("N0") + (shelves[r].Tiles.Count == 1 ? " column" : " columns");
            }
            columnChips.ItemsSource = shelves;
            // "Your filters" repeats a column or two of a group below; the count shouldn't.
            int found = shelves.Where(g => g.Key != "columns:yours").Sum(g => g.Tiles.Count);
            // When searching, the label counts the matches; otherwise it shows how many columns
            // are showing against the catalog size.
            lblColumnChips.Text = searching
                ? "ALL COLUMNS  ·  " + found.ToString("N0") + " MATCH  ·  ENTER ADDS THE FIRST"
                : "ALL COLUMNS  ·  " + shown.Count + " SHOWN  ·  " + _availColumnCount.ToString("N0") + " IN THE CATALOG  ·  TAP ONE TO SHOW OR HIDE IT";
            // The no-match line appears only for a search that left every shelf empty.
            txtNoColumnMatch.Visibility = searching && shelves.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Builds one catalog tile. Whether the code is in shown decides its colors, its check
        /// badge and the tap hint in its tooltip. The code must be a key of _columnByCode, because
        /// it is read with the indexer.
        /// </summary>
        private ChannelTile ColumnChip(string code, HashSet<string> shown)
        {
            IDisplayColumn info = _columnByCode[code];
            bool on = shown.Contains(code);
            var chip = new ChannelTile
            {
                Row = new McRow { Kind = McKind.ColumnAvailable, Key = code, Title = ColumnTitle(info) },
                Title = ColumnTitle(info),
                Tip = ColumnNames.Tip(info) + (on ? "\nShowing: tap to hide" : "\nTap to show"),
                Badge = on ? "✓" : null,
                CanUse = true,
                ChipBackground = on ? ChipLit : ChipQuiet,
                ChipBorder = on ? ChipLitEdge : ChipEdge
            };
            Dress(chip, ChannelIcons.ForRank(info.Description, true));
            return chip;
        }

        /// <summary>
        /// A tap hides a column that is showing and shows one that isn't, so both paths produce
        /// their own notice and undo entry.
        /// </summary>
        private void ToggleColumnChip(string code)
        {
            if (_work.Columns.Any(c => c.InternalCode == code))
            {
                HideColumn(code);
            }
            else
            {
                ShowColumn(code);
            }
        }

        /// <summary>
        /// Enter in the column search: add the first column the search found. Returns false unless the box
        /// holds a search here — Enter then falls through to the page, which moves on.
        /// </summary>
        private bool AddFirstColumnFound()
        {
            // Acts only once the page has loaded, while the preview view is visible and the search
            // box holds at least one word.
            if (_loaded && columnsPreviewView.Visibility == Visibility.Visible
                && ClassicSearch.Words(searchColumns.Text ?? "").Count > 0)
            {
                var shown = new HashSet<string>(_work.Columns.Select(c => c.InternalCode));
                // Reads the shelves from the last BuildColumnChips run and skips "Your filters".
                // It takes the first tile, in shelf order, whose column isn't already showing.
                string code = (columnChips.ItemsSource as IEnumerable<ChannelShelf> ?? Enumerable.Empty<ChannelShelf>())
                    .Where(g => g.Key != "columns:yours").SelectMany(g => g.Tiles).Select(t => t.Row.Key)
                    .FirstOrDefault(c => !shown.Contains(c));
                if (code == null)
                {
                    Notice("Every column found is already showing.");
                }
                else
                {
                    ShowColumn(code);
                    searchColumns.Text = ""; // clear the search
                }
                // Returns true even when nothing was added, so Enter is treated as handled by the
                // search.
                return true;
            }
            return false;
        }


        /// <summary>
        /// The ☰ menu — the column commands, and the switch between the preview and the list.
        /// </summary>
        private void ColumnsMenu_Click(object sender, RoutedEventArgs e)
        {
            // The menu is rebuilt on every click, so its last entry always matches the current
            // view mode.
            var menu = new ContextMenu
            {
                PlacementTarget = btnColumnsMenu,
                Placement = PlacementMode.Bottom,
                Items =
                {
                    MenuEntry("Add common columns", AddCommonColumns),
                    MenuEntry("Hide unused (keep Symbol, your filters and the rank)", HideUnusedColumns),
                    MenuEntry("Hide all but Symbol", () => KeepOnlyColumns(new[] { SymbolCode }, "Hid every column but Symbol.")),
                    new Separator()
                }
            };
            // Switching views is done by checking the other view toggle, leaving the actual switch
            // to that toggle.
            menu.Items.Add(_columnsListMode
                ? MenuEntry("Back to the preview", () => columnsViewPreview.IsChecked = true)
                : MenuEntry("Edit as a list", () => columnsViewList.IsChecked = true));
            menu.IsOpen = true;
        }

        /// <summary>
        /// Wraps an action as a menu item; the lambda captures act, so each item runs its own
        /// command.
        /// </summary>
        private static MenuItem MenuEntry(string text, Action act)
        {
            var item = new MenuItem { Header = text };
            item.Click += (s, e) => act();
            return item;
        }

        /// <summary>
        /// The empty-state button offers the same common columns as the menu.
        /// </summary>
        private void ColumnsEmptyAdd_Click(object sender, RoutedEventArgs e)
        {
            AddCommonColumns();
        }
    }
}
