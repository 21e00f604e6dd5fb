/*
 * Builds the chip popup editors for the setup card, the row of pills, the trade-count estimate
 * line and the Overview tab. Most editors read the current setup from _s.Setup and hand Choice or
 * NumberBox a delegate that edits a setup and returns it; NumberBox and the pill handlers pass
 * ApplyVisualEdit a clone of _s.Setup. Trade size does not go through that path: SetTradeSize
 * writes _s.Sizing directly and then calls SizingChanged. BuildPillRows rebuilds _pillRows on
 * every call and keeps _multiDayAtOpen across redraws. BuildOverviewTab stacks banners and cards,
 * then draws either a three-column wide grid or a fitted layout, and records which layout it drew.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using CyleNia.ZenbeLio;
using CyleNia.MiscSupport;
using CyleNia.TIProSpeechManager;
using LumenWorks.Framework.IO.Csv;
using NAudio.Wave;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        #region small builders

        /// <summary>
        /// A muted 11-point note with a 4-pixel gap above it, placed under an editor's controls.
        /// </summary>
        TextBlock EditorNote(string text) { var t = Muted(text, 11); t.Margin = new Thickness(0, 4, 0, 0); return t; }

        /// <summary>
        /// Builds a row of label, text box, suffix and Set button. Pressing Set and pressing Return
        /// in the box run the same apply step. The box starts with the value formatted as "0.##" in
        /// the current culture, so 12.345 shows as 12.35 and 15 shows as 15.
        /// </summary>
        StackPanel NumberBox(string label, double value, string suffix, Func<OmSetup, double, OmSetup> change)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center,
                                             Margin = new Thickness(0, 0, 8, 0), FontSize = 12 });
            var box = new TextBox { Style = S("Mc.SmallInput"), Width = 70, FontSize = 12,
                                    Text = value.ToString("0.##", CultureInfo.CurrentCulture) };
            row.Children.Add(box);
            row.Children.Add(new TextBlock { Text = suffix, VerticalAlignment = VerticalAlignment.Center,
                                             Margin = new Thickness(6, 0, 8, 0), FontSize = 12 });
            var set = new Button { Content = "Set", Style = S("Mc.Button"), Padding = new Thickness(10, 3, 10, 3), Focusable = false };
            Action apply = () =>
            {
                // Text that does not parse does nothing: the popup stays open with the text still
                // in the box, so it can be corrected.
                if (!TryNumber(box.Text, out double v)) return;
                _chipPopup.IsOpen = false;
                // The change delegate gets a clone of the current setup, so it can edit its
                // argument freely; _s.Setup itself changes only through ApplyVisualEdit.
                ApplyVisualEdit(change(_s.Setup.Clone(), v));
            };
            set.Click += (s, e) => apply();
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) apply(); };
            row.Children.Add(set);
            return row;
        }

        #endregion

        #region the trade size

        /// <summary>
        /// Builds the shares or dollars pills plus the size box. The two pills share a group name,
        /// so checking one unchecks the other. Changing the pill alone applies nothing; the choice
        /// is read only when Set or Return is pressed.
        /// </summary>
        UIElement SizeEditor()
        {
            var col = new StackPanel { Children = { EditorTitle("Each trade is") } };
            var pillStyle = S("Mc.PillSmall");
            var shares = new RadioButton { Style = pillStyle, Content = "shares", GroupName = "OmSetupSizing",
                                           Focusable = false, Margin = new Thickness(0, 0, 4, 0),
                                           IsChecked = _s.Sizing.Type == PositionSizingType.Shares };
            var dollars = new RadioButton { Style = pillStyle, Content = "dollars", GroupName = "OmSetupSizing",
                                            Focusable = false, Margin = new Thickness(0, 0, 6, 0),
                                            IsChecked = _s.Sizing.Type == PositionSizingType.Dollars };
            System.Windows.Automation.AutomationProperties.SetAutomationId(shares, "SizeEditorShares");
            System.Windows.Automation.AutomationProperties.SetAutomationId(dollars, "SizeEditorDollars");
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(shares);
            row.Children.Add(dollars);
            var box = new TextBox { Style = S("Mc.SmallInput"), Width = 90, FontSize = 12,
                                    Text = _s.Sizing.Value.ToString("N0", CultureInfo.CurrentCulture),
                                    Margin = new Thickness(6, 0, 8, 0) };
            System.Windows.Automation.AutomationProperties.SetAutomationId(box, "SizeEditorValue");
            row.Children.Add(box);
            var set = new Button { Content = "Set", Style = S("Mc.Button"), Padding = new Thickness(10, 3, 10, 3), Focusable = false };
            System.Windows.Automation.AutomationProperties.SetAutomationId(set, "SizeEditorSet");
            Action apply = () =>
            {
                if (!TryNumber(box.Text, out double v)) return;
                _chipPopup.IsOpen = false;
                // Anything other than a checked dollars pill, including neither pill being
                // checked, applies shares.
                SetTradeSize(dollars.IsChecked == true ? PositionSizingType.Dollars : PositionSizingType.Shares, v);
            };
            set.Click += (s, e) => apply();
            box.KeyDown += (s, e) => { if (e.Key == Key.Return) apply(); };
            row.Children.Add(set);
            col.Children.Add(row);
            col.Children.Add(EditorNote("Shares: every trade is this many shares. Dollars: every trade is this many dollars' worth, rounded up to a whole share. The money in the result, its headline and its chart are all worked out at this size. The results page has it too."));
            return col;
        }

        /// <summary>Sets how each trade is sized: shares is one number, dollars is notional.</summary>
        /// <param name="type">Shares or dollars.</param>
        /// <param name="value">How many shares, or how many dollars' worth, at least one.</param>
        public void SetTradeSize(PositionSizingType type, double value)
        {
            // While automatic work is running, the size is left untouched and only a toast is
            // shown.
            if (AutoWorking) { ShowToast("The work is still going. Stop it first, or wait for it to finish."); return; }
            _s.Sizing.Type = type;
            // The value is rounded, then floored at 1 and cast to int. Math.Round rounds halves to
            // even, so 2.5 gives 2, 3.5 gives 4, and 0.4 or any negative value gives 1.
            _s.Sizing.Value = (int)Math.Max(1, Math.Round(value));
            // SizingChanged runs only after both the type and the value are written, so it sees
            // the pair already updated together.
            SizingChanged();
        }

        #endregion

        #region the rest of the card's editors

        /// <summary>
        /// Two choices; the lit one follows _s.Setup.Long.
        /// </summary>
        UIElement DirectionEditor()
        {
            var col = new StackPanel { Children = { EditorTitle("Side") } };
            var choices = new WrapPanel();
            choices.Children.Add(Choice("Buying (long)", _s.Setup.Long, s => { s.Long = true; return s; }));
            choices.Children.Add(Choice("Shorting", !_s.Setup.Long, s => { s.Long = false; return s; }));
            col.Children.Add(choices);
            return col;
        }

        UIElement StrategyEditor()
        {
            // The title falls back to a fixed placeholder when _name is null, empty or whitespace.
            var col = new StackPanel { Children = {
                EditorTitle(string.IsNullOrWhiteSpace(_name) ? "No strategy chosen" : _name),
                EditorNote("The entry is always this strategy's alert and filters. Change it in the strategy's configuration.") } };
            var btn = new Button { Content = "Change strategy…", Style = S("Mc.Button"), Padding = new Thickness(12, 5, 12, 5),
                                   Margin = new Thickness(0, 10, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, Focusable = false };
            // The popup closes before the event is raised; with no subscriber, closing the popup
            // is all that happens.
            btn.Click += (s, e) => { _chipPopup.IsOpen = false; ChangeStrategyRequested?.Invoke(); };
            col.Children.Add(btn);
            return col;
        }

        /// <summary>
        /// Builds the start or end half of the entry window on a 30-minute grid, plus 5-minute
        /// nudges. Both halves are minutes from the open: the end is SessionMinutes minus
        /// EntryEndMinutes. For example, with SessionMinutes 390 and EntryEndMinutes 30, windowEnd
        /// is 360.
        /// </summary>
        UIElement TimeEditor(bool start)
        {
            OmSetup s = _s.Setup;
            int windowStart = s.EntryStartMinutes, windowEnd = SessionMinutes - s.EntryEndMinutes;
            var col = new StackPanel();
            col.Children.Add(EditorTitle(start ? "Entries start at" : "Entries end at"));
            var grid = new WrapPanel();
            // The start grid runs from 0 to SessionMinutes−30 and the end grid from 30 to
            // SessionMinutes. With 390 each has 13 slots: 0…360 and 30…390.
            for (int minute = start ? 0 : 30; minute <= (start ? SessionMinutes - 30 : SessionMinutes); minute += 30)
            {
                int m = minute;
                // A slot lights only on an exact match, so a window at an off-grid minute such as
                // 35 lights no slot.
                bool on = start ? m == windowStart : m == windowEnd;
                // Picking a start pushes the end to at least 5 minutes after it: start 360 with
                // end 300 becomes 360–365. Picking an end pulls the start down to at least 5
                // minutes before it.
                grid.Children.Add(Choice(OmSetupEdits.ClockAmPm(MarketOpen, m), on, x =>
                    start ? OmSetupEdits.WithWindow(x, m, Math.Max(m + 5, windowEnd), SessionMinutes)
                          : OmSetupEdits.WithWindow(x, Math.Min(windowStart, m - 5), m, SessionMinutes)));
            }
            col.Children.Add(grid);
            var nudge = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            // The nudges work from windowStart and windowEnd as captured when the editor was
            // built, not as they are at click time.
            nudge.Children.Add(Choice("− 5 min", false, x =>
                start ? OmSetupEdits.WithWindow(x, windowStart - 5, windowEnd, SessionMinutes)
                      : OmSetupEdits.WithWindow(x, windowStart, windowEnd - 5, SessionMinutes)));
            // A +5 on the start is capped at 5 minutes before the end, so start 355 with end 360
            // stays at 355.
            nudge.Children.Add(Choice("+ 5 min", false, x =>
                start ? OmSetupEdits.WithWindow(x, Math.Min(windowStart + 5, windowEnd - 5), windowEnd, SessionMinutes)
                      : OmSetupEdits.WithWindow(x, windowStart, windowEnd + 5, SessionMinutes)));
            col.Children.Add(nudge);
            if (!start)
                col.Children.Add(EditorNote("The end time stops new entries. It doesn't close open trades."));
            return col;
        }

        /// <summary>
        /// Builds every exit choice: fixed minute holds, a typed minute count, time-of-day exits,
        /// and swing exits a number of days ahead.
        /// </summary>
        UIElement ExitEditor()
        {
            OmSetup s = _s.Setup;
            OmHold? hold = OmSetupEdits.HoldOf(s);
            var col = new StackPanel();
            col.Children.Add(EditorTitle("Exit"));
            var fixedRow = new WrapPanel();
            foreach (int minutes in new[] { 15, 30, 60, 120, 180 })
            {
                int m = minutes;
                // A minute choice lights only when the exit kind is minutes-after-entry and the
                // stored minutes equal that choice.
                fixedRow.Children.Add(Choice(minutes + " min",
                    s.ExitKind == OmExitKind.MinutesAfterEntry && s.MinutesAfterEntry == minutes,
                    x => OmSetupEdits.WithHoldMinutes(x, m, SessionMinutes)));
            }
            col.Children.Add(fixedRow);
            col.Children.Add(NumberBox("Minutes after entry", s.MinutesAfterEntry, "min",
                (x, v) => OmSetupEdits.WithHoldMinutes(x, v, SessionMinutes)));
            var atRow = new WrapPanel();
            atRow.Children.Add(Choice("At the close", hold == OmHold.UntilClose, x => OmSetupEdits.With(x, OmHold.UntilClose, false, SessionMinutes)));
            // Labels the clock time TypicalPassRuns minutes before the close and sets that exit
            // directly: kind TimeOfDay with MinutesBeforeClose equal to TypicalPassRuns.
            atRow.Children.Add(Choice("At " + OmSetupEdits.ClockAmPm(MarketOpen, SessionMinutes - TypicalPassRuns),
                s.ExitKind == OmExitKind.TimeOfDay && s.MinutesBeforeClose == TypicalPassRuns,
                x => { x.ExitKind = OmExitKind.TimeOfDay; x.MinutesBeforeClose = TypicalPassRuns; return x; }));
            atRow.Children.Add(Choice("Next open", hold == OmHold.NextOpen, x => OmSetupEdits.With(x, OmHold.NextOpen, true, SessionMinutes)));
            col.Children.Add(atRow);
            col.Children.Add(EditorTitle("Swing"));
            var swing = new WrapPanel();
            foreach (int daysToClose in new[] { 1, 2, 3, 5, 10 })
            {
                // "Close in N days" stores DaysAhead N−1, so "Close in 1 day" is DaysAhead 0.
                // Choices beyond MaxTestDays are dropped: with MaxTestDays 3, the 5-day and 10-day
                // choices (DaysAhead 4 and 9) are left out.
                int daysAhead = daysToClose - 1;
                if (daysAhead > MaxTestDays) continue;
                swing.Children.Add(Choice("Close in " + daysToClose + (daysToClose == 1 ? " day" : " days"),
                    s.ExitKind == OmExitKind.FutureClose && s.DaysAhead == daysAhead,
                    x => { x.ExitKind = OmExitKind.FutureClose; x.DaysAhead = daysAhead; return x; }));
            }
            foreach (int daysToOpen in new[] { 2, 3, 5 })
            {
                // Same mapping for opens: "Open in 2 days" stores DaysAhead 1.
                int daysAhead = daysToOpen - 1;
                if (daysAhead > MaxTestDays) continue;
                swing.Children.Add(Choice("Open in " + daysToOpen + " days",
                    s.ExitKind == OmExitKind.FutureOpen && s.DaysAhead == daysAhead,
                    x => { x.ExitKind = OmExitKind.FutureOpen; x.DaysAhead = daysAhead; return x; }));
            }
            col.Children.Add(swing);
            col.Children.Add(EditorNote("Minute exits round to the next 5-minute mark and never go past today's close."));
            return col;
        }

        /// <summary>
        /// One builder serves both the stop and the target, chosen by the flag. "None" lights when
        /// the level is unused, and AUTO lights when the level is used in Filter mode. The CUSTOM
        /// box shows the stored value whatever the mode.
        /// </summary>
        UIElement LevelEditor(bool stop)
        {
            OmSetup s = _s.Setup;
            bool used = stop ? s.UseStop : s.UseTarget;
            OmLevelMode mode = stop ? s.StopMode : s.TargetMode;
            var col = new StackPanel();
            col.Children.Add(EditorTitle(stop ? "Stop loss" : "Profit target"));
            var kind = new WrapPanel();
            kind.Children.Add(Choice("None", !used, x => OmSetupEdits.WithoutLevel(x, stop)));
            kind.Children.Add(Choice("AUTO · " + (stop ? "Smart Stop" : "Smart Target"), used && mode == OmLevelMode.Filter,
                                     x => OmSetupEdits.WithAutoLevel(x, stop)));
            col.Children.Add(kind);
            col.Children.Add(EditorNote("AUTO uses each stock's Smart Stop distance, so it fits how much that stock moves."));
            double value = stop ? s.StopValue : s.TargetValue;
            // The suffix comes from the setup's single Percent field, which the stop and the
            // target share.
            col.Children.Add(NumberBox("CUSTOM", value, s.Percent ? "%" : "$ a share",
                (x, v) => OmSetupEdits.WithLevel(x, stop, v)));
            var units = new WrapPanel();
            // Because Percent is one field, switching units here switches the units of both the
            // stop and the target.
            units.Children.Add(Choice("in %", s.Percent, x => { x.Percent = true; return x; }));
            units.Children.Add(Choice("in $", !s.Percent, x => { x.Percent = false; return x; }));
            col.Children.Add(units);
            if (stop)
            {
                var wiggle = new CheckBox { Content = "Add Wiggle (15-min volatility × relative volume, uncapped)",
                                            IsChecked = s.Wiggle, Margin = new Thickness(0, 6, 0, 0), Focusable = false };
                wiggle.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                // The wiggle box applies at once from a clone of the setup and, unlike the number
                // boxes, leaves the popup open.
                wiggle.Click += (sender, e) => { OmSetup x = _s.Setup.Clone(); x.Wiggle = wiggle.IsChecked == true; ApplyVisualEdit(x); };
                col.Children.Add(wiggle);
                col.Children.Add(EditorNote("Fills are estimates, and tight stops can lose more than the stop."));
            }
            return col;
        }

        /// <summary>The test-days choices for the editor, capped at what the data has.</summary>
        public static List<int> DaysChoices(int maxTestDays)
        {
            // Keeps the presets below the cap and then adds the cap itself. The strict less-than
            // keeps the cap from appearing twice. Examples: 25 gives 5, 10, 20, 25; 30 gives 5,
            // 10, 20, 30; 3 gives only 3; 0 or less gives only 1.
            int most = Math.Max(1, maxTestDays);
            var choices = new[] { 5, 10, 20, 30 }.Where(d => d < most).ToList();
            choices.Add(most);
            return choices;
        }

        UIElement DaysEditor()
        {
            var col = new StackPanel();
            col.Children.Add(EditorTitle("Test days"));
            var row = new WrapPanel();
            foreach (int minDays in DaysChoices(MaxTestDays))
            {
                int days = minDays;
                // The "(most)" tag compares against MaxTestDays itself, not the floored cap.
                row.Children.Add(Choice(minDays + " days" + (minDays == MaxTestDays ? " (most)" : ""),
                                        _s.Setup.TestDays == minDays,
                                        s => { s.TestDays = days; return s; }));
            }
            col.Children.Add(row);
            // Typed days are rounded half-to-even to an int; the suffix shows the range as 1 to
            // MaxTestDays.
            col.Children.Add(NumberBox("Days", _s.Setup.TestDays, "of 1–" + MaxTestDays,
                                       (s, v) => { s.TestDays = (int)Math.Round(v); return s; }));
            return col;
        }

        /// <summary>
        /// Rebuilds the single pill row from scratch: side, when, hold, and the open or close
        /// group. Each pill gets its own group name, so WPF grouping does not keep one pill per set
        /// checked; the lit pill comes from the setup passed in.
        /// </summary>
        void BuildPillRows(OmSetup s)
        {
            _pillRows.Children.Clear();

            var sideRow = new WrapPanel();
            PillLabel(sideRow, "SIDE");
            // The Long and Short handlers clone _s.Setup at click time rather than using the
            // parameter s.
            Pill(sideRow, "Long", s.Long, "PillLong", () => { var x = _s.Setup.Clone(); x.Long = true; ApplyVisualEdit(x); });
            Pill(sideRow, "Short", !s.Long, "PillShort", () => { var x = _s.Setup.Clone(); x.Long = false; ApplyVisualEdit(x); });
            var both = Pill(sideRow, "Both", false, "PillBoth", null);
            both.IsEnabled = false; // the engine has no both-sides run yet
            System.Windows.Controls.ToolTipService.SetShowOnDisabled(both, true);
            both.ToolTip = "Coming next: runs both sides and shows them side by side.";

            PillLabel(sideRow, "WHEN");
            // When the window matches no preset, WhenOf gives null and no when pill is lit.
            OmWhen? when = OmSetupEdits.WhenOf(s, SessionMinutes);
            var whenNames = new[] { "Open", "Morning", "Midday", "Power hour", "All day" };
            // Names are looked up by the enum's integer value, so the five names must follow
            // OmWhen's order.
            foreach (OmWhen w in Enum.GetValues(typeof(OmWhen)))
            {
                OmWhen wv = w;
                OmSetupEdits.WindowOf(w, SessionMinutes, out int fromMinute, out int toMinute);
                RadioButton b = Pill(sideRow, whenNames[(int)w], when == w, "PillWhen" + w,
                                     () => ApplyVisualEdit(OmSetupEdits.With(_s.Setup, wv, SessionMinutes)));
                // The tooltip shows the preset's window as clock times, from WindowOf.
                b.ToolTip = OmSetupEdits.ClockAmPm(MarketOpen, fromMinute) + " – " + OmSetupEdits.ClockAmPm(MarketOpen, toMinute);
            }

            PillLabel(sideRow, "HOLD");
            OmHold? hold = OmSetupEdits.HoldOf(s);
            // Decided before the row is drawn, from the stored setup.
            bool multiDay = OmSetupEdits.IsMultiDay(s);
            // The open-or-close choice is updated only while the setup is multi-day. It becomes
            // true for a FutureOpen exit with DaysAhead above 0, and false for FutureClose. Any
            // other case, such as FutureOpen with DaysAhead 0, keeps the remembered value. While
            // the setup is not multi-day, the value is kept for the next day hold.
            if (multiDay)
                _multiDayAtOpen =
                    (s.ExitKind == OmExitKind.FutureOpen && s.DaysAhead > 0) ||
                    (s.ExitKind != OmExitKind.FutureClose && _multiDayAtOpen);
            // Ten names indexed by OmHold's integer value, so they must follow the enum's order.
            var holdNames = new[] { "15m", "30m", "60m", "120m", "180m", "Until close", "Next open", "1d", "2d", "5d" };
            foreach (OmHold h in Enum.GetValues(typeof(OmHold)))
            {
                OmHold hv = h;
                bool dayHold = hv == OmHold.D1 || hv == OmHold.D2 || hv == OmHold.D5;
                // Day pills (1d, 2d, 5d) light only when the open-or-close mode also agrees with
                // _multiDayAtOpen; every other hold lights on a plain match.
                bool dayOn = hold == h && (!dayHold || (s.ExitKind == OmExitKind.FutureOpen) == _multiDayAtOpen);
                var b = Pill(sideRow, holdNames[(int)h], dayOn, "PillHold" + h,
                             () => ApplyVisualEdit(OmSetupEdits.With(_s.Setup, hv, _multiDayAtOpen, SessionMinutes)));
                // Relies on enum order: every hold up to UntilClose counts as intraday and is
                // dimmed while a multi-day hold is set.
                if (multiDay && h <= OmHold.UntilClose) { b.Opacity = 0.45; b.ToolTip = "Intraday hold · tap to switch back to minutes"; }
            }
            // How a multi-day hold is marked at that day, same open or close.
            // A little group drawn with a visible border, so which pills these two control
            // reads at a glance instead of sitting as loose text after the hold pills.
            var atBox = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                                     Margin = new Thickness(6, 0, 0, 6), Padding = new Thickness(2) };
            atBox.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            var atRow = new StackPanel { Orientation = Orientation.Horizontal };
            // The Open and Close pills get different group names ("OmPill_Attrue" and
            // "OmPill_Atfalse"), so which one is checked comes from _multiDayAtOpen alone.
            foreach (bool open in new[] { true, false })
            {
                bool o = open;
                var at = new RadioButton { Content = open ? "Open" : "Close", Style = S("Mc.PillSmall"), Focusable = false,
                                           Margin = new Thickness(0, 0, 0, 0), GroupName = "OmPill_At" + open,
                                           IsChecked = _multiDayAtOpen == open };
                at.ToolTip = "Multi-day holds close at the " + (open ? "open" : "close") + " of that day";
                at.Click += (sender, e) =>
                {
                    // The choice is stored first. A setup that already has a day exit switches
                    // kind and applies; otherwise only a redraw runs, and the choice waits for the
                    // next day-hold pick.
                    _multiDayAtOpen = o;
                    OmSetup x = _s.Setup.Clone();
                    if (x.ExitKind == OmExitKind.FutureOpen || x.ExitKind == OmExitKind.FutureClose)
                    { x.ExitKind = o ? OmExitKind.FutureOpen : OmExitKind.FutureClose; ApplyVisualEdit(x); }
                    else RefreshVisual();
                };
                atRow.Children.Add(at);
            }
            atBox.Child = atRow;
            sideRow.Children.Add(atBox);

            _pillRows.Children.Add(sideRow);
        }

        void PillLabel(WrapPanel row, string text)
        {
            // The left gap is 14 pixels except for a label that starts the row.
            var t = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.SemiBold,
                                    VerticalAlignment = VerticalAlignment.Center,
                                    Margin = new Thickness(row.Children.Count == 0 ? 0 : 14, 0, 6, 6) };
            t.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            row.Children.Add(t);
        }

        /// <summary>A pill: hover and a highlight come from Mc.PillSmall, which binds the
        /// theme's selected background and foreground, so light and dark both read.</summary>
        RadioButton Pill(WrapPanel row, string text, bool on, string id, Action click)
        {
            // The group name is built from the pill's id, so each pill forms its own group; the id
            // also becomes the automation id.
            var b = new RadioButton { Content = text, Style = S("Mc.PillSmall"), Focusable = false,
                                      Margin = new Thickness(0, 0, 4, 6), GroupName = "OmPill_" + id,
                                      IsChecked = on };
            System.Windows.Automation.AutomationProperties.SetAutomationId(b, id);
            // A null click, as for the disabled Both pill, leaves the pill without a handler.
            if (click != null) b.Click += (s, e) => click();
            row.Children.Add(b);
            return b;
        }

        void RefreshEstimate(OmSetup s)
        {
            // For example, dollars sizing of 5000 with starting equity 100000 reads "$5,000 per
            // trade · start equity $100,000" in a US culture.
            string money = (_s.Sizing.Type == PositionSizingType.Dollars
                                ? "$" + _s.Sizing.Value.ToString("N0", CultureInfo.CurrentCulture)
                                : _s.Sizing.Value.ToString("N0", CultureInfo.CurrentCulture) + " shares")
                         + " per trade · start equity $" + _s.Sizing.StartingEquity.ToString("N0", CultureInfo.CurrentCulture);
            bool bound = false;
            // An estimate is made only from a run that exists, was not loaded from a file and has
            // loaded trades. It compares that run's trades and setup with the setup being edited.
            int? n = (_run != null && !_run.FromFile && _run.Loaded != null)
                ? OmSetupEdits.EstimateTrades(_run.Loaded.Trades, _run.Setup, RunDaysOf(_run), s, MarketOpen, SessionMinutes, out bound)
                : (int?)null;
            // With no estimate the line asks for a test. When EstimateTrades reports a bound, the
            // count is shown as "at least ≈".
            _estimateText.Text = n == null
                ? money + "   · Run a test to see how many trades it takes."
                : (bound ? "at least ≈ " : "≈ ") + n.Value.ToString("N0", CultureInfo.CurrentCulture)
                  + " trades across " + s.TestDays + " days · " + money + "   (from your last run)";
        }

        public int StreakBadgeAt { get; set; }

        #endregion

        #region Overview tab

        /// <summary>
        /// Stacks the result story, banners and cards, then the layout-specific body. The story
        /// comes first because several cards below depend on whether it exists.
        /// </summary>
        UIElement BuildOverviewTab()
        {
            var col = new StackPanel();
            var equity = _equity;
            var sm = equity.Summary;
            double pf = _coach != null ? _coach.Pf : sm.ProfitFactor;

            // one sentence plus the colored table and picture-frame numbers, above the
            // explanation below it. Null = this layout keeps the old bar-to-table order.
            OmResultStory story = AddResultStory(col);

            // The side banner needs SideBannerShows, plus either no story or PhD mode.
            if (SideBannerShows && (story == null || PhD)) col.Children.Add(SideBanner());
            if (story == null)
            {
            if (_appliedBanner) col.Children.Add(AppliedBanner());

            // The work-done card shows only when its BestTag is the very same object as the
            // current run.
            if (_workDone != null && ReferenceEquals(_workDone.BestTag, _run)) col.Children.Add(WorkDoneCard(_workDone));
            if (_coach != null) col.Children.Add(CoachBar());
            }

            // The simulated-run offer comes only for a finished test that can go to the Sim tab.
            // While a money machine setup is on screen, its Money Machine card shows instead.
            bool offerOk = CanStartSim && !CanSendMoneyMachine && !_run.FromFile && _run.Setup != null
                        && !string.IsNullOrWhiteSpace(_run.AlertConfig);
            // The card slot opens when there is no story or any money machine or sim state is
            // active. The money machine card takes precedence; the sim offer also needs a coach
            // graded Good, or a sim offer or result already present, and must not have been
            // hidden.
            if (story == null || _mmOpen || _mmResult != null || _simOfferOpen || _simResult != null)
            {
                if (MoneyMachineCardShows) col.Children.Add(MoneyMachineCard());
                else if (offerOk && _coach != null && (_coach.Grade == OmCoachGrade.Good || _simResult != null || _simOfferOpen))
                    if (!_simOfferHidden) col.Children.Add(SimOfferCard());
            }

            var layout = OverviewLayout;
            // Stored so it can later be seen which layout this tab was drawn for.
            _overviewDrawnFor = layout;
            // Narrower layouts give the calendar the width, and the stats under it. The
            // wide layout keeps its three columns.
            if (layout != OmLayout.Wide)
            {
                AddFittedOverview(col, equity, pf, layout);
                return col;
            }
            var grid = new Grid();
            // Fixed 270-pixel calendar on the left, the chart stretching in the middle, fixed
            // 290-pixel stats on the right.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(270) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(290) });

            // Streaks are computed once from the equity series and passed to the calendar column.
            var streaks = OmStreaks.Of(equity.Series);
            var left = CalendarColumn(equity, streaks);
            grid.Children.Add(left);

            var mid = ChartColumn(equity);
            Grid.SetColumn(mid, 1);
            grid.Children.Add(mid);

            var right = StatColumn(equity, pf);
            Grid.SetColumn(right, 2);
            grid.Children.Add(right);

            col.Children.Add(grid);

            // What to try next: only in PhD mode and once the search has been run.
            // Fixes come first, warnings after them.
            if (PhD && _coach != null && _coach.Fixes.Count > 0)
            {
                col.Children.Add(new TextBlock { Text = "WHAT TO TRY NEXT", Style = S("Om.Label"), Margin = new Thickness(0, 16, 0, 8) });
                var wrap = new UniformGrid { Columns = 3 };
                // Fixes that are not warnings come first, then warnings, each group keeping its
                // own order, laid out three to a row.
                foreach (var fix in _coach.Fixes.Where(f => !f.IsWarning).Concat(_coach.Fixes.Where(f => f.IsWarning)))
                {
                    var card = FixCard(fix); card.Margin = new Thickness(0, 0, 10, 10);
                    wrap.Children.Add(card);
                }
                col.Children.Add(wrap);
            }
            return col;
        }

        #endregion
    }
}
