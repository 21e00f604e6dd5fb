/*
 * Shows a chosen reading moment as two chips, a day and an editable time, and keeps both in the
 * private fields _day and _time, which every path writes before calling Refresh to repaint the
 * chips. Clicking a chip runs OpenDay or OpenTime, which rebuild the popup's content from the
 * current state and open it. Cells in the popups call PickDay or PickTime, and the time box
 * commits through TakeTypedTime when it loses focus, on Enter, or just before the clock popup
 * opens. A real change raises Used and then ValueChanged through Changed, while the public Value
 * setter only repaints. The date and clock rules themselves live in McDateTimeMath, so this class
 * only holds state and wires the controls.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// A date and a time, side by side - a day and a clock for the reading box.
    ///
    /// The day is an outlined chip that opens a month grid. The time is an
    /// editable box that echoes itself back as a tidy clock reading once it is
    /// taken, inside a chip that opens a popup of hours, minutes and quick times.
    public class McDateTimePicker : Border
    {
        /// <summary>
        /// The chosen day, held at midnight; every writer stores a .Date value.
        /// </summary>
        private DateTime _day;
        /// <summary>
        /// The chosen clock time, always whole minutes with zero seconds, as Value, TakeTypedTime
        /// and the popup picks build it.
        /// </summary>
        private TimeSpan _time;
        /// <summary>
        /// Moves on its own while the user pages through months, and is reset to the month of _day
        /// each time the day popup opens, so paging never changes the chosen day.
        /// </summary>
        private DateTime _month;          // The first day of the shown month.

        /// <summary>
        /// Read-only display of _day, written only by Refresh.
        /// </summary>
        private readonly TextBlock _dayText;
        /// <summary>
        /// The editable time entry; its text can drift from _time until TakeTypedTime reads it back
        /// or Refresh overwrites it.
        /// </summary>
        private readonly TextBox   _timeBox;
        /// <summary>
        /// The border that carries the unreadable-time flag; it is the same object as _timeChip.
        /// </summary>
        private readonly Border    _timeFrame;
        private readonly Border    _dayChip;
        private readonly Border    _timeChip;
        private readonly Popup     _dayPopup;
        private readonly Popup     _timePopup;

        /// <summary>
        /// TakeTypedTime returns at once while this is set, so the text Refresh writes into the box
        /// is never read back as user input.
        /// </summary>
        private bool _writing;        // True while the class itself refreshes its own text.

        // The instant each popup was last closed. A click outside a popup closes
        // it and goes straight on to reach the trigger, so without a remembered
        // close the very click that dismissed the list would reopen it.
        private DateTime _dayClosedAt;
        /// <summary>
        /// Both stamps start at DateTime's default value, so the 250 ms check always lets the first
        /// open through.
        /// </summary>
        private DateTime _timeClosedAt;

        /// Every minute the clock popup offers - the 5-minute marks.
        private static readonly string[] Minutes =
            { "00", "05", "10", "15", "20", "25", "30", "35", "40", "45", "50", "55" };

        /// <summary>
        /// Builds both chips, wires their popups and events, then seeds the state and calls
        /// Refresh, which is what first fills the day text and replaces the box's placeholder text.
        /// </summary>
        public McDateTimePicker()
        {
            Background      = StyleShared.SurfaceBrush;
            BorderBrush     = StyleShared.LineHoverBrush;
            BorderThickness = new Thickness(1);
            CornerRadius    = new CornerRadius(5);
            Padding         = new Thickness(7, 8, 7, 8);
            // A fixed height keeps the row the same size whichever chip content is showing.
            Height          = 40;

            // ---- the day: an outlined box with a calendar icon ----
            Border dayIconWell = new Border
            {
                Width = 22, Height = 24, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                BorderBrush = StyleShared.BrushOf("Mc.Card.IconBorder"),
                Background = StyleShared.BrushOf("Mc.Card.Background"),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The icon geometry is drawn on a fixed 24 by 24 canvas, so the path keeps its own
            // coordinates instead of being stretched.
            Canvas dayIconCanvas = new Canvas { Width = 24, Height = 24 };
            Path dayIconPath = new Path
            {
                Data = ModernIcons.Get("CalendarDay"),
                Fill = StyleShared.AccentFgBrush,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            dayIconCanvas.Children.Add(dayIconPath);
            dayIconWell.Child = dayIconCanvas;
            _dayText = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0)
            };
            // A resource reference, not a fixed brush, so the text follows the theme when the
            // TextBrush resource is swapped.
            _dayText.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            // Three columns: icon and chevron size to their content, and the star column gives the
            // date text the remaining width.
            Grid dayRow = new Grid();
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            dayRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(dayIconWell, 0);
            Grid.SetColumn(_dayText, 1);
            dayRow.Children.Add(dayIconWell);
            dayRow.Children.Add(_dayText);
            Path dayChev = Chevron();
            Canvas dayChevCanvas = new Canvas { Width = 24, Height = 24 };
            dayChevCanvas.Children.Add(dayChev);
            Grid.SetColumn(dayChevCanvas, 2);
            dayRow.Children.Add(dayChevCanvas);

            // Chip adds the shared outline and hover highlight around the row.
            _dayChip = Chip(dayRow);
            AutomationProperties.SetAutomationId(_dayChip, "DateTimeDayChip");
            AutomationProperties.SetName(_dayChip, "Choose the reading date");
            // With LastChildFill off in the dock panel, the day chip sits at the left edge and the
            // time chip at the right, with free space between them.
            _dayChip.SetValue(DockPanel.DockProperty, Dock.Left);
            // The chip opens on release of the left button; OpenDay itself ignores a release that
            // lands right after the popup closed.
            _dayChip.MouseLeftButtonUp += (s, e) => OpenDay();

            // StaysOpen is false, so any click outside closes the popup, and DayClosed stamps that
            // moment for OpenDay's check.
            _dayPopup = Pop(_dayChip);
            _dayPopup.Closed += DayClosed;

            // ---- the time: a boxed clock face that is the reference entry ----
            Border timeIconWell = new Border
            {
                Width = 22, Height = 24, CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                BorderBrush = StyleShared.BrushOf("Mc.Card.IconBorder"),
                Background = StyleShared.BrushOf("Mc.Card.Background"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Canvas timeIconCanvas = new Canvas { Width = 24, Height = 24 };
            Path timeIconPath = new Path
            {
                Data = ModernIcons.Get("Clock"),
                Fill = StyleShared.AccentFgBrush,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            timeIconCanvas.Children.Add(timeIconPath);
            timeIconWell.Child = timeIconCanvas;

            // The "15:00" text only fills the box until Refresh at the end of the constructor
            // writes the culture-formatted time.
            _timeBox = new TextBox
            {
                Width = 64,
                BorderThickness = new Thickness(0),
                Background = StyleShared.BrushOf("Mc.PopupGlyphFade"),
                Text = "15:00",
                MaxLength = 8,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 6, 0),
                Padding = new Thickness(2)
            };
            _timeBox.SetResourceReference(TextBox.ForegroundProperty, "TextBrush");
            _timeBox.SetResourceReference(TextBox.CaretBrushProperty, "AccentBrush");
            // Focusing the box counts as using the picker, so the owner can close other open
            // chrome.
            _timeBox.GotKeyboardFocus += (s, e) => Used?.Invoke(this, EventArgs.Empty);
            // Leaving the box commits whatever was typed, or flags it if it cannot be read.
            _timeBox.LostKeyboardFocus += (s, e) => TakeTypedTime();
            _timeBox.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter)
                {
                    // Enter commits without moving focus away; selecting all afterwards lets the
                    // next keystrokes replace the tidied text.
                    TakeTypedTime();
                    _timeBox.SelectAll();
                }
            };

            // Wraps the box in a rounded border painted with the box's own background, so the
            // entry shows as a rounded well inside the chip.
            Border timeBoxSurface = new Border
            {
                Background = _timeBox.Background,
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Child = _timeBox
            };
            Grid.SetColumn(timeBoxSurface, 1);

            Path timeChev = Chevron();
            Canvas timeChevCanvas = new Canvas { Width = 24, Height = 24 };
            timeChevCanvas.Children.Add(timeChev);
            Grid.SetColumn(timeChevCanvas, 2);

            Grid timeRow = new Grid();
            timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            timeRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(timeIconWell, 0);
            timeRow.Children.Add(timeIconWell);
            timeRow.Children.Add(timeBoxSurface);
            timeRow.Children.Add(timeChevCanvas);

            _timeChip = Chip(timeRow);
            AutomationProperties.SetAutomationId(_timeChip, "DateTimeTimeChip");
            AutomationProperties.SetName(_timeChip, "Choose the reading time");
            _timeChip.SetValue(DockPanel.DockProperty, Dock.Right);
            _timeChip.MouseLeftButtonUp += (s, e) => OpenTime();
            // The time chip doubles as the frame that TakeTypedTime marks with LossBrush and
            // Refresh resets.
            _timeFrame = _timeChip;

            _timePopup = Pop(_timeChip);
            _timePopup.Closed += TimeClosed;

            DockPanel chips = new DockPanel { LastChildFill = false };
            chips.Children.Add(_dayChip);
            chips.Children.Add(_timeChip);
            Child = chips;

            // ---- seed today at 15:00 ----
            DateTime now = McDateTimeMath.UserNow();
            _day = now.Date;
            _time = new TimeSpan(15, 0, 0);
            _month = McDateTimeMath.FirstOfMonth(_day);
            Refresh();
        }

        /// The newest day the day popup may offer or accept.
        public DateTime Latest { get; set; }

        /// True while the day popup is open, for chrome that reads the state.
        public bool IsDayOpen => _dayPopup.IsOpen;

        /// True while the time popup is open, for chrome that reads the state.
        public bool IsTimeOpen => _timePopup.IsOpen;

        /// Fires whenever the picker is used - a popup being opened, the time box
        /// taking focus, or a change - so the owner can close anything else that
        /// is showing.
        public event EventHandler Used;

        /// Fires once the chosen moment actually changes.
        public event EventHandler ValueChanged;

        /// The chosen day and time, as one moment.
        public DateTime Value
        {
            // Recombines on each read, trimming _time to hours and minutes through
            // McDateTimeMath.Combine.
            get => McDateTimeMath.Combine(_day, _time);
            set
            {
                // Setting Value drops seconds and repaints, but raises neither Used nor
                // ValueChanged, so code setting it does not hear its own change.
                _day = value.Date;
                _time = new TimeSpan(value.Hour, value.Minute, 0);
                // Moves the month too, so a later BuildMonth shows the new day's month.
                _month = McDateTimeMath.FirstOfMonth(_day);
                Refresh();
            }
        }

        /// The moment that would be read right now: the chosen day with the time
        /// box as it stands, whether or not the box has been tidied.
        public bool TryGetValue(out DateTime value)
        {
            // Seeding with Value means a failed parse still hands back the last taken moment
            // alongside false.
            value = Value;
            // Reads the box without touching _time, the text or the frame flag, so calling this
            // changes nothing on screen.
            if (!McDateTimeMath.TryParseTime(_timeBox.Text, CultureInfo.CurrentCulture, out TimeSpan time))
                return false;
            value = McDateTimeMath.Combine(_day, time);
            return true;
        }

        // ------------------------------------------------------------------
        // Construction
        // ------------------------------------------------------------------

        private static Path Chevron()
        {
            // A small downward V stroked, not filled, with round caps and joins.
            Path path = new Path
            {
                Data = Geometry.Parse("M0,0 L4,4 L8,0"),
                StrokeThickness = 1.3,
                Margin = new Thickness(8, 1, 0, 0),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                VerticalAlignment = VerticalAlignment.Center
            };
            path.SetResourceReference(Shape.StrokeProperty, "TextMutedBrush");
            return path;
        }

        /// <summary>
        /// Builds the outlined, clickable frame used for both the day and time chips; hovering
        /// swaps the border to AccentBrush and leaving restores LineHoverBrush.
        /// </summary>
        private static Border Chip(UIElement content)
        {
            Border chip = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 6, 10, 6),
                Cursor = Cursors.Hand,
                Child = content
            };
            chip.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            chip.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            chip.MouseEnter += (s, e) => chip.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            chip.MouseLeave += (s, e) => chip.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            return chip;
        }

        /// <summary>
        /// A popup that hangs under its target, closes on any outside click, and opens with no
        /// animation; the popup's content is set later by BuildMonth or BuildTime.
        /// </summary>
        private static Popup Pop(UIElement target) => new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.None
        };

        /// The card both popups are framed in.
        private static Border Card(UIElement content)
        {
            Border card = new Border
            {
                Margin = new Thickness(0, 4, 0, 0),
                Padding = new Thickness(10),
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Child = content
            };
            card.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            return card;
        }

        /// A centred line of text in the given size and brush.
        private static TextBlock Words(string text, double size, string brush, FontWeight? weight = null)
        {
            TextBlock words = new TextBlock
            {
                Text = text,
                FontSize = size,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            if (weight.HasValue)
                words.FontWeight = weight.Value;
            words.SetResourceReference(TextBlock.ForegroundProperty, brush);
            return words;
        }

        /// One clickable cell of a popup grid.
        private static Border Cell(string text, double width, bool selected, bool dim, bool enabled, bool today, Action click, string id)
        {
            // Selected wins over dim: a selected day from the next month still shows in
            // AccentFgBrush.
            string brush = selected ? "AccentFgBrush" : dim ? "TextDimBrush" : "TextBrush";
            Border cell = new Border
            {
                Width = width,
                Height = 28,
                Margin = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
                Child = Words(text, 12.5, brush, selected ? FontWeights.SemiBold : (FontWeight?)null)
            };
            AutomationProperties.SetAutomationId(cell, id);
            cell.SetResourceReference(Border.BackgroundProperty, selected ? "AccentBrush" : "SurfaceBrush");
            // Today gets a visible outline only when it is not selected; other cells hide their
            // border by matching the surface brush.
            cell.SetResourceReference(Border.BorderBrushProperty, selected ? "AccentBrush" : today ? "LineHoverBrush" : "SurfaceBrush");
            // A disabled cell is faded and returned before any handler is attached, so it never
            // highlights and never reacts to a click.
            if (!enabled)
            {
                cell.Opacity = 0.45;
                return cell;
            }
            // Hover tinting skips the selected cell so its accent fill stays put.
            cell.MouseEnter += (s, e) =>
            {
                if (!selected)
                    cell.SetResourceReference(Border.BackgroundProperty, "ButtonFillBrush");
            };
            cell.MouseLeave += (s, e) =>
            {
                if (!selected)
                    cell.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            };
            cell.MouseLeftButtonUp += (s, e) =>
            {
                // Marks the release handled so handlers further along the route do not act on the
                // same click.
                e.Handled = true;
                click();
            };
            return cell;
        }

        // ------------------------------------------------------------------
        // The day
        // ------------------------------------------------------------------

        private void OpenDay()
        {
            // Used fires even when the open is then refused, so the owner still closes its other
            // chrome.
            Used?.Invoke(this, EventArgs.Empty);

            // The click that just closed the popup by landing here would otherwise
            // reopen it at once.
            if ((DateTime.UtcNow - _dayClosedAt).TotalMilliseconds < 250)
                return;

            // Every open starts on the month of the chosen day, whatever month the last visit was
            // paged to.
            _month = McDateTimeMath.FirstOfMonth(_day);
            // Content is rebuilt on each open so the selection, today mark and Latest limit are
            // current.
            BuildMonth();
            _dayPopup.IsOpen = true;
        }

        /// The month grid: arrows to the previous and next month around the
        /// month's name, the weekday names, and six weeks of days.
        private void BuildMonth()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // The culture's first weekday sets both the order of the name row and where MonthGrid
            // starts its 42 days, so the two rows always line up.
            DayOfWeek firstDay = culture.DateTimeFormat.FirstDayOfWeek;

            StackPanel panel = new StackPanel { Width = 224 };

            // --- The arrows lead to the previous and next month ---
            Grid nav = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
            nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            nav.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });

            // Paging back is never limited; only the forward arrow checks Latest. The previous
            // cell keeps the grid's default column 0.
            Border previous = Cell("‹", 30, false, false, true, false, delegate
            {
                _month = _month.AddMonths(-1);
                BuildMonth();
            }, "DateTimePreviousMonth");

            // Forward is allowed when the next month's first day is on or before Latest's day.
            // With Latest on the 15th of next month, the arrow is on; one page later the month
            // after starts beyond it and the arrow is disabled.
            bool canNext = McDateTimeMath.Allowed(_month.AddMonths(1), Latest);
            Border next = Cell("›", 30, false, false, canNext, false, delegate
            {
                _month = _month.AddMonths(1);
                BuildMonth();
            }, "DateTimeNextMonth");

            TextBlock label = Words(_month.ToString("MMMM yyyy", culture), 13.5, "TextBrush", FontWeights.SemiBold);
            Grid.SetColumn(label, 1);
            Grid.SetColumn(next, 2);
            nav.Children.Add(previous);
            nav.Children.Add(label);
            nav.Children.Add(next);
            panel.Children.Add(nav);

            // --- The weekday names ---
            UniformGrid names = new UniformGrid { Columns = 7 };
            for (int n = 0; n < 7; n++)
                names.Children.Add(Words(culture.DateTimeFormat.GetShortestDayName((DayOfWeek)(((int)firstDay + n) % 7)), 11, "TextMutedBrush"));
            panel.Children.Add(names);

            // --- The days ---
            UniformGrid days = new UniformGrid { Columns = 7 };
            // Read once per build, so every cell compares against the same today.
            DateTime today = McDateTimeMath.UserNow().Date;
            foreach (DateTime day in McDateTimeMath.MonthGrid(_month, firstDay))
            {
                // A fresh local per pass, so each cell's delegate picks its own day rather than a
                // value shared across the loop.
                DateTime picked = day;
                // Days after Latest's date are dimmed and disabled; earlier days stay enabled
                // however far back.
                bool allowed = McDateTimeMath.Allowed(day, Latest);
                days.Children.Add(Cell(
                    day.Day.ToString(culture),
                    30,
                    day.Date == _day.Date,
                    day.Month != _month.Month || !allowed,
                    allowed,
                    day.Date == today,
                    delegate { PickDay(picked); },
                    "DateTimeDay_" + day.ToString("yyyyMMdd", CultureInfo.InvariantCulture)));
            }
            panel.Children.Add(days);

            _dayPopup.Child = Card(panel);
        }

        /// <summary>
        /// Closing before Refresh and Changed lets the owner react to ValueChanged with the popup
        /// already gone; the time of day is kept as it was.
        /// </summary>
        private void PickDay(DateTime day)
        {
            _day    = day.Date;
            _dayPopup.IsOpen = false;
            Refresh();
            // Raised on every pick, even when the same day is picked again.
            Changed();
        }

        // ------------------------------------------------------------------
        // The time
        // ------------------------------------------------------------------

        private void OpenTime()
        {
            // Commits typed text first, so the popup's selected hour, minute and half of day match
            // what the box shows. It runs even when the open is then refused.
            TakeTypedTime();
            Used?.Invoke(this, EventArgs.Empty);

            // The same 250 ms check as OpenDay, against this popup's own close stamp.
            if ((DateTime.UtcNow - _timeClosedAt).TotalMilliseconds < 250)
                return;

            BuildTime();
            _timePopup.IsOpen = true;
        }

        /// <summary>
        /// Rebuilds the clock popup: twelve hour cells, twelve minute cells, an AM/PM pair and
        /// three quick times, each cell highlighted from the current _time.
        /// </summary>
        private void BuildTime()
        {
            StackPanel panel = new StackPanel { Width = 248 };
            panel.Children.Add(Caption("Hour"));

            UniformGrid hours = new UniformGrid { Columns = 6 };
            for (int n = 1; n <= 12; n++)
            {
                int hour = n;
                hours.Children.Add(Cell(
                    n.ToString(CultureInfo.InvariantCulture),
                    38,
                    McDateTimeMath.Hour12(_time) == n,
                    false,
                    true,
                    false,
                    delegate { PickTime(McDateTimeMath.WithHour12(_time, hour), closeAfter: false); },
                    "DateTimeHour_" + n.ToString()));
            }
            panel.Children.Add(hours);

            panel.Children.Add(Caption("Minute"));
            UniformGrid minutes = new UniformGrid { Columns = 6 };
            for (int n = 0; n < Minutes.Length; n++)
            {
                // The minute a cell sets is derived from its index, n * 5, in step with the labels
                // in Minutes.
                int minute = n * 5;
                minutes.Children.Add(Cell(
                    Minutes[n],
                    38,
                    _time.Minutes == minute,
                    false,
                    true,
                    false,
                    delegate { PickTime(McDateTimeMath.WithMinute(_time, minute), closeAfter: false); },
                    "DateTimeMinute_" + Minutes[n]));
            }
            panel.Children.Add(minutes);

            UniformGrid half = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 0) };
            // Switching halves keeps the 12-hour hour: 09:15 with PM picked becomes 9 % 12 + 12 =
            // 21:15.
            half.Children.Add(Cell("AM", 116, !McDateTimeMath.IsPm(_time), false, true, false, delegate { PickTime(McDateTimeMath.WithPm(_time, false), closeAfter: false); }, "DateTimeAm"));
            half.Children.Add(Cell("PM", 116, McDateTimeMath.IsPm(_time), false, true, false, delegate { PickTime(McDateTimeMath.WithPm(_time, true), closeAfter: false); }, "DateTimePm"));
            panel.Children.Add(half);

            panel.Children.Add(Caption("The market"));
            UniformGrid market = new UniformGrid { Columns = 3 };
            // Open and Close convert the fixed Eastern times to the user's zone on the chosen day,
            // so a daylight-saving shift on that day is taken into account; if the conversion
            // throws, the Eastern time is used as it stands.
            market.Children.Add(Cell("Open", 76, false, false, true, false, delegate { PickTime(McDateTimeMath.MarketClockHere(_day, McDateTimeMath.MarketOpenEastern), closeAfter: true); }, "DateTimeOpen"));
            // Noon is a plain 12:00 on the user's own clock, not converted from the market's zone.
            market.Children.Add(Cell("Noon", 76, false, false, true, false, delegate { PickTime(new TimeSpan(12, 0, 0), closeAfter: true); }, "DateTimeNoon"));
            market.Children.Add(Cell("Close", 76, false, false, true, false, delegate { PickTime(McDateTimeMath.MarketClockHere(_day, McDateTimeMath.MarketCloseEastern), closeAfter: true); }, "DateTimeClose"));
            panel.Children.Add(market);

            _timePopup.Child = Card(panel);
        }

        /// <summary>
        /// A left-aligned, muted section heading with extra space above it to separate the groups.
        /// </summary>
        private static TextBlock Caption(string text)
        {
            TextBlock caption = Words(text, 11, "TextMutedBrush");
            caption.HorizontalAlignment = HorizontalAlignment.Left;
            caption.Margin = new Thickness(2, 8, 0, 3);
            return caption;
        }

        /// <summary>
        /// Hour, minute and half-day picks keep the popup open and rebuild it, so the highlight
        /// moves to the new cell; the quick times close it.
        /// </summary>
        private void PickTime(TimeSpan time, bool closeAfter)
        {
            _time = time;
            Refresh();
            if (closeAfter)
                _timePopup.IsOpen = false;
            else
                BuildTime();
            // Raised on every pick, even when the time ends up unchanged.
            Changed();
        }

        /// Echoes the typed time back in the same tidy reading the clock popup
        /// picks - runs when the cursor leaves the box, on Enter, and before the
        /// clock popup opens. Free text that makes no sense is left exactly as it was.
        private void TakeTypedTime()
        {
            // Skipped while Refresh is writing the box, so the class's own text is not taken as
            // input.
            if (_writing)
                return;
            // Accepts any time the current culture's parser reads, seconds dropped, but rejects
            // text that also carries a date.
            if (McDateTimeMath.TryParseTime(_timeBox.Text, CultureInfo.CurrentCulture, out TimeSpan time))
            {
                // Compared before storing, so Enter or losing focus on an untouched box does not
                // raise ValueChanged.
                bool changed = time != _time;
                _time = time;
                // Refresh runs even when nothing changed, rewriting the text in the culture's
                // short-time form and clearing any earlier flag.
                Refresh();
                if (changed)
                    Changed();
            }
            else
            {
                // A time that cannot be read is flagged on the frame, so the
                // fault is easy to spot.
                _timeFrame.SetResourceReference(Border.BorderBrushProperty, "LossBrush");
            }
        }

        // ------------------------------------------------------------------
        // Refresh
        // ------------------------------------------------------------------

        /// Puts the chosen moment back on the chips and wipes the unreadable-time
        /// flag.
        private void Refresh()
        {
            // The flag is dropped in finally, so an exception while writing cannot leave
            // TakeTypedTime switched off for good.
            _writing = true;
            try
            {
                // Both strings come from McDateTimeMath, so the chips always show the same
                // formatting the rest of the picker reads back.
                _dayText.Text = McDateTimeMath.DateText(_day, CultureInfo.CurrentCulture);
                _timeBox.Text = McDateTimeMath.TimeText(_time, CultureInfo.CurrentCulture);
                _timeFrame.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            }
            finally
            {
                _writing = false;
            }
        }

        /// <summary>
        /// Used goes first, so the owner can close other open chrome before it acts on the new
        /// value.
        /// </summary>
        private void Changed()
        {
            Used?.Invoke(this, EventArgs.Empty);
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The stamp is UTC to match the check in OpenDay and OpenTime, so changes to the local
        /// clock do not disturb the 250 ms window.
        /// </summary>
        private void DayClosed(object sender, EventArgs e) => _dayClosedAt = DateTime.UtcNow;
        private void TimeClosed(object sender, EventArgs e)      => _timeClosedAt      = DateTime.UtcNow;
    }
}
