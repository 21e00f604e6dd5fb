/*
 * Builds the three setup tabs of the view (entry window and test period, exit rule, stop and
 * target), each as a stack of cards. Each builder creates its controls, then wires events that
 * write into _s.Setup (or the quant flags on _s) and call SetupChanged. It also adds delegates to
 * _syncers that copy the current setup back onto the controls. Slider and radio handlers return
 * early while _syncing is set, so a syncer can move a control without its write being taken as a
 * user edit. Times the sliders show as minutes after the open are stored as minutes before the
 * close, and are converted through SessionMinutes in both directions.
 */
namespace CyleNia.TIProGUI.OddsMakerV2
{
  using System;
  using System.Globalization;
  using System.Windows;
  using System.Windows.Automation;
  using System.Windows.Controls;
  using System.Windows.Input;

  public partial class OddsMakerV2View : UserControl, IDisposable
  {
    #region Tab 1: Entry

    /// <summary>
    /// Returns a page with two cards: the entry window and how far back to test. All controls are
    /// created first and the handlers wired afterwards, and one syncer registered last captures
    /// every local it needs.
    /// </summary>
    private UIElement BuildEntryTab()
    {
      // Filled by SliderRow through its out parameters; only the syncer below writes their text.
      TextBlock startValue, endValue, daysValue;
      StackPanel page = new StackPanel();

      StackPanel when = new StackPanel();
      when.Children.Add(Label("WHEN THE STRATEGY MAY ENTER"));
      TextBlock windowText = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 0, 10) };
      when.Children.Add(windowText);
      // The start slider stops one minute short of the session length (with a floor of 1), so the
      // start can never sit on the close.
      Slider start = NewSlider(0, Math.Max(1, SessionMinutes - 1));
      // This slider counts minutes from the open, but the setup keeps the end as minutes before
      // the close; the handler and syncer convert between the two.
      Slider end = NewSlider(0, SessionMinutes);
      when.Children.Add(SliderRow("Start", start, out startValue));
      when.Children.Add(SliderRow("End", end, out endValue));

      // The window drawn against the day: the part that may not open a trade, then the part
      // that may, then the part that never may.
      Grid band = new Grid { Height = 6, Margin = new Thickness(0, 10, 0, 0) };
      Border day = new Border { CornerRadius = new CornerRadius(3) };
      day.SetResourceReference(Border.BackgroundProperty, "LineHoverBrush");
      band.Children.Add(day);
      // Three star-sized columns that the syncer sizes in proportion to the session, so the accent
      // border in the middle column lines up with the entry window on the day bar.
      Grid segments = new Grid();
      ColumnDefinition before = new ColumnDefinition();
      ColumnDefinition inside = new ColumnDefinition();
      ColumnDefinition after = new ColumnDefinition();
      segments.ColumnDefinitions.Add(before);
      segments.ColumnDefinitions.Add(inside);
      segments.ColumnDefinitions.Add(after);
      Border window = new Border { CornerRadius = new CornerRadius(3) };
      window.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
      Grid.SetColumn(window, 1);
      segments.Children.Add(window);
      band.Children.Add(segments);
      when.Children.Add(band);

      Grid stamps = new Grid { Margin = new Thickness(0, 4, 0, 0) };
      // Both stamps share one grid cell: the open stays at the left edge and the close is pushed
      // to the right edge.
      stamps.Children.Add(Muted(MarketOpen.ToString("h:mm tt", CultureInfo.CurrentCulture), 10));
      TextBlock close = Muted(MarketClose.ToString("h:mm tt", CultureInfo.CurrentCulture), 10);
      close.HorizontalAlignment = HorizontalAlignment.Right;
      stamps.Children.Add(close);
      when.Children.Add(stamps);

      TextBlock wideNote = new TextBlock { Style = S("Om.Note"), Margin = new Thickness(0, 8, 0, 0) };
      when.Children.Add(wideNote);
      page.Children.Add(Card(when));

      StackPanel back = new StackPanel();
      back.Children.Add(Label("HOW FAR BACK"));
      // The quant-only switches stay null in the other modes.
      bool quant = _s.Mode == OmMode.Quant;
      CheckBox longest = null, wideOpen = null;

      // Test days run from 1 to MaxTestDays, with the maximum held at 1 or more so the range is
      // never inverted.
      Slider days = NewSlider(1, Math.Max(1, MaxTestDays));
      Grid daysRow = SliderRow("Test days", days, out daysValue);
      if (quant)
      {
        longest = new CheckBox
        {
          Style = S("Mc.Check"),
          Content = "The longest period the server has (" + MaxTestDays + " days)",
          Margin = new Thickness(0, 0, 0, 8),
          Focusable = false,
        };
        // Click, unlike Checked, is not raised when the syncer sets IsChecked in code, so this
        // handler needs no _syncing guard.
        longest.Click += delegate
        {
          _s.QuantLongest = longest.IsChecked == true;
          SetupChanged();
        };
        back.Children.Add(longest);

        wideOpen = new CheckBox
        {
          Style = S("Mc.Check"),
          Content = "The whole session open for entries, so the time-of-day bins are honest",
          Margin = new Thickness(0, 0, 0, 8),
          Focusable = false,
        };
        wideOpen.Click += delegate { _s.QuantWideOpen = wideOpen.IsChecked == true; SetupChanged(); };
        back.Children.Add(wideOpen);
      }
      // Added after the quant checkboxes so the slider sits below them.
      back.Children.Add(daysRow);
      page.Children.Add(Card(back));

      start.ValueChanged += delegate
      {
        // Skips the write while a syncer is setting start.Value, which would otherwise call
        // SetupChanged again from inside a sync.
        if (_syncing) return;
        _s.Setup.EntryStartMinutes = (int)start.Value;
        SetupChanged();
      };
      end.ValueChanged += delegate
      {
        if (_syncing) return;
        // Example with a 390-minute session: the slider at 360 stores EntryEndMinutes = 30,
        // meaning entries stop 30 minutes before the close.
        _s.Setup.EntryEndMinutes = (int)(SessionMinutes - end.Value);
        SetupChanged();
      };
      days.ValueChanged += delegate
      {
        if (_syncing) return;
        _s.Setup.TestDays = (int)days.Value;
        SetupChanged();
      };

      // Copies the stored window, test days and quant flags onto the controls. Setting slider
      // values here raises ValueChanged, which the _syncing guards ignore.
      _syncers.Add(delegate
      {
        OmSetup s = _s.Setup;
        start.Value = s.EntryStartMinutes;
        end.Value = SessionMinutes - s.EntryEndMinutes;
        startValue.Text = OmSetup.ClockAfterOpen(MarketOpen, s.EntryStartMinutes);
        endValue.Text = MarketClose.AddMinutes(-s.EntryEndMinutes).ToString("h:mm tt", CultureInfo.CurrentCulture);
        windowText.Text = startValue.Text + "  to  " + endValue.Text;

        // Wide-open only applies in quant mode. It locks both window sliders and shows the note,
        // but the sliders still show the stored window.
        bool wide = quant && _s.QuantWideOpen;
        start.IsEnabled = !wide;
        end.IsEnabled = !wide;
        wideNote.Visibility = wide ? Visibility.Visible : Visibility.Collapsed;
        wideNote.Text = wide ? "Quant mode opens the whole session (" + MarketOpen.ToString("h:mm tt", CultureInfo.CurrentCulture)
                                                                  + " to " + MarketClose.ToString("h:mm tt", CultureInfo.CurrentCulture)
                                                                  + "). Turn that off under Test period to choose a window." : "";

        // The floor of 1 keeps the divisions below from dividing by zero when the session length
        // is zero.
        double session = Math.Max(1, SessionMinutes);
        // Each width is floored at 0.0001 so a star column never gets zero or a negative weight.
        // Example: session 390, start 30, end 60 gives weights of about 0.077, 0.769 and 0.154.
        before.Width = new GridLength(Math.Max(0.0001, s.EntryStartMinutes / session), GridUnitType.Star);
        inside.Width = new GridLength(Math.Max(0.0001, (session - s.EntryStartMinutes - s.EntryEndMinutes) / session), GridUnitType.Star);
        after.Width = new GridLength(Math.Max(0.0001, s.EntryEndMinutes / session), GridUnitType.Star);

        // longest and wideOpen exist only when quant is true, so this guard keeps the syncer off
        // null references.
        if (quant)
        {
          longest.IsChecked = _s.QuantLongest;
          wideOpen.IsChecked = _s.QuantWideOpen;
        }
        days.Value = s.TestDays;
        // With the longest period chosen, the slider is locked and the label shows MaxTestDays
        // instead of the stored TestDays.
        days.IsEnabled = !quant || !_s.QuantLongest;
        daysValue.Text = (quant && _s.QuantLongest ? MaxTestDays
                          : s.TestDays) + " days";
      });
      return page;
    }

    #endregion

    #region Tab 2: Exit

    /// <summary>
    /// Returns one card with four exit choices. Each choice is a radio, a value label and a slider,
    /// built by the row helper.
    /// </summary>
    private UIElement BuildExitTab()
    {
      StackPanel page = new StackPanel();

      StackPanel when = new StackPanel();
      when.Children.Add(Label("CLOSE THE TRADE"));
      // Builds one exit choice and registers its own syncer. All radios share the group
      // "OmExitKind", so checking one clears the others. Only the chosen kind's slider is enabled
      // and its label shown at full opacity.
      Func<OmExitKind, string, Slider, TextBlock, Grid> row = delegate(OmExitKind kind, string caption, Slider slider, TextBlock value)
      {
        RadioButton radio = new RadioButton
        {
          Style = S("Mc.Radio"), Content = caption, GroupName = "OmExitKind", Focusable = false,
          Margin = new Thickness(0, 0, 0, 4),
        };
        // Gives each radio a distinct automation id from its kind, for example "ExitTimeOfDay".
        AutomationProperties.SetAutomationId(radio, "Exit" + kind);
        radio.Checked += delegate { if (_syncing) return; _s.Setup.ExitKind = kind; SetupChanged(); };
        // Row 0 holds the radio on the left and the value on the right. Row 1 holds the slider
        // across both columns.
        Grid g = new Grid { Margin = new Thickness(0, 0, 0, 14) };
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.Children.Add(radio);
        value.HorizontalAlignment = HorizontalAlignment.Right;
        Grid.SetColumn(value, 1);
        g.Children.Add(value);
        Grid.SetRow(slider, 1);
        Grid.SetColumnSpan(slider, 2);
        g.Children.Add(slider);
        _syncers.Add(delegate
        {
          radio.IsChecked = _s.Setup.ExitKind == kind;
          slider.IsEnabled = _s.Setup.ExitKind == kind;
          value.Opacity = _s.Setup.ExitKind == kind ? 1 : 0.5;
        });
        return g;
      };

      // Minutes after entry run from 1, with the maximum held at 2 or more so the range stays
      // wider than a single value.
      Slider after = NewSlider(1, Math.Max(2, SessionMinutes));
      TextBlock afterValue = new TextBlock { FontWeight = FontWeights.SemiBold };
      when.Children.Add(row(OmExitKind.MinutesAfterEntry, "A number of minutes after the entry", after, afterValue));
      after.ValueChanged += delegate { if (_syncing) return; _s.Setup.MinutesAfterEntry = (int)after.Value; SetupChanged(); };
      _syncers.Add(delegate
      {
        after.Value = _s.Setup.MinutesAfterEntry;
        // Uses the singular only for exactly one minute, for example "1 minute" but "45 minutes".
        afterValue.Text = _s.Setup.MinutesAfterEntry + (_s.Setup.MinutesAfterEntry == 1 ? " minute" : " minutes");
      });

      Slider tod = NewSlider(0, SessionMinutes);
      TextBlock todValue = new TextBlock { FontWeight = FontWeights.SemiBold };
      when.Children.Add(row(OmExitKind.TimeOfDay, "A time of day", tod, todValue));
      // Stored as minutes before the close, like the entry end. With a 390-minute session, the
      // slider at 330 stores 60.
      tod.ValueChanged += delegate { if (_syncing) return; _s.Setup.MinutesBeforeClose = (int)(SessionMinutes - tod.Value); SetupChanged(); };
      _syncers.Add(delegate
      {
        tod.Value = SessionMinutes - _s.Setup.MinutesBeforeClose;
        todValue.Text = MarketClose.AddMinutes(-_s.Setup.MinutesBeforeClose).ToString("h:mm tt", CultureInfo.CurrentCulture);
      });

      // Days ahead start at 0, which the label reads as tomorrow.
      Slider ahead = NewSlider(0, Math.Max(1, MaxTestDays));
      TextBlock aheadValue = new TextBlock { FontWeight = FontWeights.SemiBold };
      Grid open = row(OmExitKind.FutureOpen, "The open of a later day", ahead, aheadValue);
      when.Children.Add(open);
      Slider aheadClose = NewSlider(0, Math.Max(1, MaxTestDays));
      TextBlock aheadCloseValue = new TextBlock { FontWeight = FontWeights.SemiBold };
      when.Children.Add(row(OmExitKind.FutureClose, "The close of a later day", aheadClose, aheadCloseValue));
      // Both the later-open and later-close sliders write the same DaysAhead field, and the syncer
      // sets both from it, so moving one moves the other.
      ahead.ValueChanged += delegate { if (_syncing) return; _s.Setup.DaysAhead = (int)ahead.Value; SetupChanged(); };
      aheadClose.ValueChanged += delegate { if (_syncing) return; _s.Setup.DaysAhead = (int)aheadClose.Value; SetupChanged(); };
      // Turns the stored offset into the label text: 0 gives "Tomorrow", 1 gives "The day after
      // tomorrow", and 3 gives "Tomorrow + 3 days".
      Func<int, string> daysText = delegate(int d)
      {
        if (d == 0) return "Tomorrow";
        if (d == 1) return "The day after tomorrow";
        return "Tomorrow + " + d + " days";
      };
      _syncers.Add(delegate
      {
        ahead.Value = _s.Setup.DaysAhead;
        aheadClose.Value = _s.Setup.DaysAhead;
        aheadValue.Text = daysText(_s.Setup.DaysAhead);
        aheadCloseValue.Text = daysText(_s.Setup.DaysAhead);
      });

      page.Children.Add(Card(when));
      return page;
    }

    #endregion

    #region Tab 3: Risk

    /// <summary>
    /// Returns a page with the unit choice card followed by a stop-loss card and a profit-target
    /// card built by LevelEditor.
    /// </summary>
    private UIElement BuildRiskTab()
    {
      StackPanel page = new StackPanel();
      StackPanel frame = new StackPanel();
      frame.Children.Add(Label("STOP AND TARGET ARE IN"));
      StackPanel row = new StackPanel { Orientation = Orientation.Horizontal };
      RadioButton dollars = new RadioButton { Style = S("Mc.Pill"), Content = "Dollars a share", GroupName = "OmUnits", Focusable = false };
      RadioButton percent = new RadioButton { Style = S("Mc.Pill"), Content = "Percent of the price", GroupName = "OmUnits", Focusable = false };
      // The two pills share the group "OmUnits", so only the Checked event of the newly chosen one
      // writes Percent.
      dollars.Checked += delegate { if (_syncing) return; _s.Setup.Percent = false; SetupChanged(); };
      percent.Checked += delegate { if (_syncing) return; _s.Setup.Percent = true; SetupChanged(); };
      row.Children.Add(dollars);
      row.Children.Add(percent);
      frame.Children.Add(row);
      page.Children.Add(Card(frame));
      _syncers.Add(delegate
      {
        dollars.IsChecked = !_s.Setup.Percent;
        percent.IsChecked = _s.Setup.Percent;
      });

      page.Children.Add(Card(LevelEditor(
        "STOP LOSS",
        "Stop the trade when it goes against the entry by", true)));
      page.Children.Add(Card(LevelEditor(
        "PROFIT TARGET",
        "Take the profit when it goes in favor by", false)));
      return page;
    }

    /// <summary>
    /// Builds one card for either the stop (stop true) or the target (stop false); the flag picks
    /// the setup fields, automation ids and radio group names. The separate group names keep the
    /// stop's mode radios from clearing the target's.
    /// </summary>
    private UIElement LevelEditor(string title, string caption, bool stop)
    {
      StackPanel card = new StackPanel { Children = { Label(title) } };
      CheckBox use = new CheckBox
      {
        Style = S("Mc.Check"),
        Content = stop ? "Use a stop loss" : "Use a profit target",
        Margin = new Thickness(0, 0, 0, 10), Focusable = false,
      };
      AutomationProperties.SetAutomationId(use, stop ? "UseStop" : "UseTarget");
      card.Children.Add(use);

      // Indented under the checkbox. The syncer disables and dims the whole body when the level is
      // turned off.
      StackPanel body = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
      card.Children.Add(body);
      body.Children.Add(Muted(caption, 12));

      // The number of dollars or percent.
      Grid fixedRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
      fixedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      fixedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      fixedRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      RadioButton fixedRadio = new RadioButton
      {
        Style = S("Mc.Radio"), Content = "A fixed amount",
        GroupName = stop ? "OmStopMode" : "OmTargetMode", Focusable = false,
        Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
      };
      TextBox number = new TextBox { Style = S("Mc.SmallInput"), Width = 80 };
      AutomationProperties.SetAutomationId(number, stop ? "StopValue" : "TargetValue");
      // The "$" is only a placeholder until the first sync, which sets "%" or "$ a share" from
      // Percent.
      TextBlock unit = Muted("$", 12);
      unit.Margin = new Thickness(8, 0, 0, 0);
      Grid.SetColumn(number, 1);
      Grid.SetColumn(unit, 2);
      fixedRow.Children.Add(fixedRadio);
      fixedRow.Children.Add(number);
      fixedRow.Children.Add(unit);
      body.Children.Add(fixedRow);

      // The filter.
      Grid filterRow = new Grid { Margin = new Thickness(0, 8, 0, 0) };
      filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
      filterRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      RadioButton filterRadio = new RadioButton
      {
        Style = S("Mc.Radio"), Content = "Set by a filter",
        GroupName = stop ? "OmStopMode" : "OmTargetMode", Focusable = false,
        Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center,
      };
      OmFilterPicker picker = new OmFilterPicker(this) { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 220 };
      Grid.SetColumn(picker, 1);
      filterRow.Children.Add(filterRadio);
      filterRow.Children.Add(picker);
      body.Children.Add(filterRow);
      // Registered so the view can reach every filter picker it has built.
      _pickers.Add(picker);

      // The wiggle is a stop-loss thing: a little room under the cut, not the profit target.
      CheckBox wiggle = null;
      if (stop)
      {
        wiggle = new CheckBox
        {
          Style = S("Mc.Check"),
          Content = "Plus the wiggle (a little room under the stop)",
          Margin = new Thickness(0, 12, 0, 0), Focusable = false,
        };
        body.Children.Add(wiggle);
      }

      // Click fires only on user clicks, so this write has no _syncing guard.
      use.Click += delegate
      {
        if (stop) _s.Setup.UseStop = use.IsChecked == true; else _s.Setup.UseTarget = use.IsChecked == true;
        SetupChanged();
      };
      fixedRadio.Checked += delegate
      {
        if (_syncing) return;
        if (stop) _s.Setup.StopMode = OmLevelMode.Constant; else _s.Setup.TargetMode = OmLevelMode.Constant;
        SetupChanged();
      };
      filterRadio.Checked += delegate
      {
        if (_syncing) return;
        if (stop) _s.Setup.StopMode = OmLevelMode.Filter; else _s.Setup.TargetMode = OmLevelMode.Filter;
        SetupChanged();
      };
      if (wiggle != null)
      {
        wiggle.Click += delegate { _s.Setup.Wiggle = wiggle.IsChecked == true; SetupChanged(); };
      }
      // Stores the code the picker reports as the stop or target filter, then refreshes.
      picker.Chosen += delegate(string code)
      {
        if (stop) _s.Setup.StopFilter = code;
        else _s.Setup.TargetFilter = code;
        _s.Setup.UseStop = _s.Setup.UseStop;
        SetupChanged();
      };
      // Writes only a number that parses and is above zero. Text that fails to parse, 0 or a
      // negative value leaves the stored value as it was, but SetupChanged is still called.
      Action commit = delegate
      {
        double d;
        if (TryNumber(number.Text, out d) && d > 0)
        {
          if (stop) _s.Setup.StopValue = d; else _s.Setup.TargetValue = d;
        }
        SetupChanged();
      };
      number.LostFocus += delegate { commit(); };
      // Return commits right away, without waiting for the box to lose focus.
      number.KeyDown += delegate(object o, KeyEventArgs e) { if (e.Key == Key.Return) commit(); };

      _syncers.Add(delegate
      {
        OmSetup s = _s.Setup;
        bool on = stop ? s.UseStop : s.UseTarget;
        OmLevelMode mode = stop ? s.StopMode : s.TargetMode;
        use.IsChecked = on;
        // Turning the level off greys out its mode radios, number, picker and wiggle all at once
        // through the body.
        body.IsEnabled = on;
        body.Opacity = on ? 1 : 0.5;
        fixedRadio.IsChecked = mode == OmLevelMode.Constant;
        filterRadio.IsChecked = mode == OmLevelMode.Filter;
        number.IsEnabled = mode == OmLevelMode.Constant;
        // Shows up to four decimals with no trailing zeros in the current culture, for example 1.5
        // as "1.5" and 2 as "2".
        number.Text = (stop ? s.StopValue : s.TargetValue).ToString("0.####", CultureInfo.CurrentCulture);
        unit.Text = s.Percent ? "%" : "$ a share";
        picker.IsEnabled = mode == OmLevelMode.Filter;
        picker.SetSelected(stop ? s.StopFilter : s.TargetFilter);
        // wiggle is null on the target card. On the stop card it can only be changed while the
        // stop is a fixed amount.
        if (wiggle != null) { wiggle.IsChecked = s.Wiggle; wiggle.IsEnabled = mode == OmLevelMode.Constant; }
      });
      return card;
    }

    #endregion
  }
}
