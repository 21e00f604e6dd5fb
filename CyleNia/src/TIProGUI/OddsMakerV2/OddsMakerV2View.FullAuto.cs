namespace CyleNia.TIProGUI.OddsMakerV2
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.Linq;
  using System.Windows;
  using System.Windows.Automation;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Input;
  using System.Windows.Threading;
  using CyleNia.ZenbeLio;

  public partial class OddsMakerV2View : UserControl, IDisposable
  {
    /// <summary>
    /// The first work has finished. Either stop here, or — when Fully automatic is on and something
    /// improved — keep working on top of what it found, up to three passes, so nobody has to sit
    /// through the waiting again for a second pass.
    /// </summary>
    private void FinishAutoWork(string interrupted)
    {
      // The field is cleared before anything else so a second call for the same work, or a call
      // with no work, returns here and does nothing.
      OmAutoWork work = _work;
      _work = null;
      if (work == null)
        return;

      // Quick tuning has its own finish and never reaches the full-automatic passes or the summary
      // toast below.
      if (_pickTuning)
      {
        FinishQuickTune(work, interrupted);
        return;
      }

      RecordOptimizePass(work);
      _workDone = work;
      _workInterrupted = interrupted;
      // The best setup is normalized to the test-day and session limits before it becomes the live
      // setup, so a later pass starts from settings the Odds Maker accepts.
      _s.Setup = work.BestSetup.Normalized(MaxTestDays, SessionMinutes);
      OmRunResult best = (OmRunResult)work.BestTag;
      // The strategy is replaced only when the search changed filters and the best run carries a
      // non-blank AlertConfig; otherwise the chosen strategy stays as it was.
      if (work.ChangedFilters && best != null && !string.IsNullOrWhiteSpace(best.AlertConfig))
        SetStrategyFromWork(best.AlertConfig);
      SyncSetupFromModel();
      RefreshSentence();
      RaiseSettingsChanged();
      // The tab is set before and after ShowRunCore, so the result always lands on the overview
      // whatever tab ShowRunCore leaves behind.
      _resultTab = "overview";
      ShowRunCore(best);
      _resultTab = "overview";
      SelectResultTab("overview");

      int kept = 0;
      foreach (OmAutoStep step in work.Steps)
        if (step.Kept)
          ++kept;

      // An interrupted pass never continues; only an uninterrupted pass with Fully automatic still
      // on goes on to the next pass.
      if (_autoAll && interrupted == null)
      {
        ContinueFullAuto(work, kept);
        return;
      }

      _autoAll = false;
      _pick?.EndFull();
      // An interruption message takes the place of the kept-count wording, e.g. 1 kept gives
      // "Done: 1 change kept." and 0 kept gives "nothing tried made it better."
      string words = interrupted ?? (kept > 0
        ? "Done: " + kept + (kept == 1 ? " change kept." : " changes kept.")
        : "Done: nothing tried made it better.");
      ShowToast(words);
    }

    /// <summary>How many tests the current kind of work gets.</summary>
    private int WorkMaxRuns => _pickTuning ? 2 : 30;

    /// <summary>
    /// Puts a finished piece of work's filter search (an AlertConfig string) onto
    /// the open alert window — Save, Restart, and a new run on its trades. The form
    /// exists when the work is finished, which is when this is offered.
    /// </summary>
    private void ApplyWorkToAlertWindow(string config, OmSetup setup, bool byTheWork)
    {
      // The flag is raised only while the handlers run, so they can tell this change came from the
      // work and not from the user; finally lowers it even if a handler throws.
      _workSetsStrategy = true;
      try { ApplyToAlertWindowRequested?.Invoke(config, setup, byTheWork); }
      finally { _workSetsStrategy = false; }
    }

    /// <summary>Offers the work's strategy as the chosen strategy.</summary>
    private void SetStrategyFromWork(string config)
    {
      // Same guard as when applying to the alert window: the flag marks the strategy change as
      // coming from the work and is always lowered afterwards.
      _workSetsStrategy = true;
      try { StrategyChangedByWork?.Invoke(config); }
      finally { _workSetsStrategy = false; }
    }

    /// <summary>"+18% in 5 days", in the words the coach banner uses. Empty when there is no return.</summary>
    private string ReturnWords(OmCoachResult c)
    {
      if (c == null || double.IsNaN(c.ReturnPercent))
        return "";
      // The day count comes from the shown run when there is one, so the banner matches the test
      // on screen; e.g. 17.6 over a 5-day run gives "+18% in 5 days".
      string days = (_run != null ? RunDaysOf(_run) : c.Days).ToString();
      return (c.ReturnPercent >= 0.0 ? "+" : "") +
             c.ReturnPercent.ToString("0", CultureInfo.CurrentCulture) + "% in " +
             days + " days";
    }

    /// <summary>Fully automatic optimization, started from the button: can run the test first, then works and keeps going — up to three passes — until it stops improving, is ready to ship, or is stopped.</summary>
    public void StartFullAuto()
    {
      // A second start while work is running is ignored.
      if (AutoWorking)
        return;

      if (string.IsNullOrWhiteSpace(_config))
      {
        ShowToast("Choose a strategy first.");
        return;
      }

      // The flag is set before FullAutoStarted fires, and every per-pass total is reset, so a new
      // full run never carries counts from an earlier one.
      _autoAll = true;
      FullAutoStarted?.Invoke();
      _autoAnyKept = false;
      _autoPass = 1;
      _autoKeptTotal = 0;
      _autoSummary = "";
      _autoTurnedDown.Clear();
      _shipReached = false;
      // Remembers whether the strategy was ready to ship before starting; if so, reaching ready
      // does not stop further passes.
      _startedReady = _coach != null && _coach.ReadyToShip;
      _passRuns.Clear();
      _autoLadder.Clear();
      _autoFiltersChanged.Clear();

      // A fresh test is needed first when there is no usable run (none, loaded from file, or no
      // trades) or when it was tested with a different setup, day count or strategy than the
      // current ones.
      bool needFirst = _run == null || _run.FromFile || _run.Loaded == null || _run.Loaded.Trades.Count == 0 ||
                       _run.Setup == null || OmAutoWork.Key(_run.Setup) != OmAutoWork.Key(_s.Setup) ||
                       _run.Setup.TestDays != _s.Setup.TestDays || (_run.AlertConfig ?? "") != (_config ?? "");

      ShowToast(EstimateText(needFirst));

      if (needFirst)
      {
        // The run's completion hands over to TakeAutoFirstRun through this flag, which starts the
        // optimizing on its trades.
        _autoAfterRun = true;
        StartTest(_s.Setup.Long, false);
      }
      else
      {
        BeginFullAuto();
      }
    }

    /// <summary>Marks the start of a test run on the Odds Maker, so its length can be measured.</summary>
    private void RunStarted() => _runStartedAt = DateTime.Now;

    /// <summary>Remembers how long the run that just ended took. Runs whose clock was never set, runs under two seconds and runs over an hour are forgotten.</summary>
    private void RunEnded()
    {
      // MinValue means no run was timed, or its time was already taken, so one run is never
      // counted twice.
      if (_runStartedAt == DateTime.MinValue)
        return;
      double seconds = (DateTime.Now - _runStartedAt).TotalSeconds;
      _runStartedAt = DateTime.MinValue;
      // Times under 2 seconds or over an hour are dropped as not a real run; only the last 6 are
      // kept.
      if (seconds < 2 || seconds > 3600)
        return;
      _runSeconds.Add(seconds);
      if (_runSeconds.Count > 6)
        _runSeconds.RemoveAt(0);
    }

    /// <summary>What one run costs here and now: the middle of the last few real runs, or an early estimate the first time.</summary>
    private double SecondsPerRun
    {
      get
      {
        if (_runSeconds.Count == 0)
          return FirstSecondsPerRun;
        // The median resists one slow or fast outlier; with an even count it takes the upper
        // middle, e.g. 4 values give sorted[2].
        List<double> sorted = _runSeconds.OrderBy(s => s).ToList();
        return sorted[sorted.Count / 2];
      }
    }

    /// <summary>"1 minute" or "5 minutes", for the words that sell the work.</summary>
    private static string Minutes(double seconds)
    {
      // Anything under 90 seconds reads as 1 minute; above, it rounds to whole minutes, e.g. 150 s
      // gives "3 minutes".
      if (seconds < 90)
        return "1 minute";
      return Math.Round(seconds / 60.0).ToString("0", CultureInfo.CurrentCulture) + " minutes";
    }

    /// <summary>How long a pass is expected to take, counted in test runs.</summary>
    private string EstimateText(bool firstRunToo)
    {
      // One extra run each for the first test, an encoding run when columns are on, and a
      // verifying run when the result can be applied to the alert window; e.g. all three with 20
      // typical runs at 10 s gives 230 s, "4 minutes".
      bool encode = _run != null && _run.Setup != null && _run.Setup.Columns != OddsMakerColumnConfiguration.Off;
      bool verify = CanApplyToAlertWindow;
      int runs = (firstRunToo ? 1 : 0) + (encode ? 1 : 0) + (verify ? 1 : 0);
      return "This optimization will take approximately " +
             Minutes((runs + TypicalPassRuns) * SecondsPerRun) +
             ", longer only if it keeps finding improvements.";
    }

    /// <summary>How long the remaining work is expected to take, while it is working.</summary>
    private string PlanText()
    {
      // The run in progress counts as one more than RunsLeft, plus one when the result will be
      // verified on the alert window.
      int runs = (_work == null ? 0 : _work.RunsLeft + 1) + (CanApplyToAlertWindow ? 1 : 0);
      return "This optimization will take approximately " + Minutes(runs * SecondsPerRun) +
             " (" + runs + " tests of about " + Math.Round(SecondsPerRun) + " seconds), longer only if it keeps finding improvements.";
    }

    /// <summary>How many seconds of whole runs are still ahead at the running cost.</summary>
    private double WholeSecondsLeft()
    {
      // At least one run is counted while work exists, so the estimate never reaches zero before
      // the work ends.
      return ((_work == null ? 0 : Math.Max(1, _work.RunsLeft + 1)) + (CanApplyToAlertWindow ? 1 : 0)) * SecondsPerRun;
    }

    /// <summary>Full automatic: when the run it asked for (before the optimizing) is done, start the optimizing on its trades.</summary>
    private void TakeAutoFirstRun()
    {
      // Only the run that StartFullAuto asked for is taken; the flag is cleared at once so later
      // runs do not start the optimizing.
      if (!_autoAfterRun)
        return;
      _autoAfterRun = false;
      if (!_autoAll)
        return;
      // A first run with no trades leaves nothing to optimize, so Fully automatic ends here.
      if (_run == null || _run.Loaded == null || _run.Loaded.Trades.Count == 0)
      {
        _autoAll = false;
        return;
      }

      // Started on a later dispatcher turn so the finished run's handling completes first; the
      // check skips it if the view was disposed or Fully automatic was stopped meanwhile.
      Dispatcher.BeginInvoke((Action)(() =>
      {
        if (!_disposed && _autoAll)
          BeginFullAuto();
      }));
    }

    /// <summary>Remembers where the strategy began, then starts filtering it as Fully automatic.</summary>
    private void BeginFullAuto()
    {
      // The starting numbers are what the final summary compares against; without a coach they
      // keep their earlier values.
      if (_coach != null)
      {
        _autoStartNet = _coach.Net;
        _autoStartPf = _coach.Pf;
        _autoStartWord = _coach.Word;
      }
      RecordOptimizeStart();
      StartAutoWork();
    }

    /// <summary>After a pass finished, start another one on top of its result while it keeps improving.</summary>
    private void ContinueFullAuto(OmAutoWork work, int kept)
    {
      _passRuns.Add(work.Runs);
      _autoKeptTotal += kept;
      if (kept > 0)
        _autoAnyKept = true;

      // Another pass only when this one kept something, fewer than 3 passes have run, ship was not
      // reached, and the result is not newly ready to ship.
      if (kept > 0 && _autoPass < 3 && !_shipReached && (_startedReady || !work.BestCoach.ReadyToShip))
      {
        _autoPass += 1;
        ShowToast("Pass " + _autoPass + " of " + 3 + ": looking again on top of the " +
                  _autoKeptTotal + (_autoKeptTotal == 1 ? " change" : " changes") + " kept…");
        // Deferred to a later dispatcher turn so the finished pass unwinds first; skipped if
        // disposed or stopped meanwhile.
        Dispatcher.BeginInvoke((Action)(() =>
        {
          if (!_disposed && _autoAll)
            StartAutoWork();
        }));
      }
      else
      {
        FinishFullAuto(work);
      }
    }

    /// <summary>Fully automatic is done: say what it achieved and apply the whole result to the alert window.</summary>
    private void FinishFullAuto(OmAutoWork last)
    {
      _autoAll = false;
      _autoLeft = "";
      _pick?.EndFull();

      // Falls back to the shown coach when there is no last pass, and to empty, 0 and NaN when
      // there is no coach either.
      string word = last != null ? last.BestCoach.Word : _coach != null ? _coach.Word : "";
      double net = last != null ? last.BestCoach.Net : _coach != null ? _coach.Net : 0;
      double pf = last != null ? last.BestCoach.Pf : _coach != null ? _coach.Pf : double.NaN;
      _autoSummary = "Optimized in " + _autoPass + (_autoPass == 1 ? " pass" : " passes") + ", " +
        _autoKeptTotal + (_autoKeptTotal == 1 ? " change kept" : " changes kept") + ": " +
        _autoStartWord + " → " + word + ", " + Money(_autoStartNet, 0, true) + " → " +
        Money(net, 0, true) + " after costs, PF " + OmCoach.Pf(_autoStartPf) + " → " + OmCoach.Pf(pf) + ".";

      OmRunResult best = last != null ? last.BestTag as OmRunResult : _run;

      // Fully automatic's last step is to save to the alert window: the strategy ends as the
      // optimized one with these settings, and OddsMaker reopens on the test over its trades.
      if (_autoAnyKept && CanApplyToAlertWindow && best != null && !string.IsNullOrWhiteSpace(best.AlertConfig))
      {
        // Applying ends the run here without a toast; AppliedToAlertWindow then reports and reruns
        // the test.
        ApplyWorkToAlertWindow(best.AlertConfig, _s.Setup.Clone(), true);
        return;
      }

      string words;
      if (_shipReached || (last != null && last.BestCoach.ReadyToShip))
        words = "🎉 Ready to ship: " + ReturnWords(last != null ? last.BestCoach : _coach) + ". You can keep optimizing.";
      else if (_autoAnyKept)
        words = _autoSummary;
      else
        words = "Done: nothing tried made it better.";
      ShowToast(words);

      // Only a Good grade switches the view to the overview tab.
      if (_coach != null && _coach.Grade == OmCoachGrade.Good)
        SelectResultTab("overview");
    }

    /// <summary>
    /// The alert window has been told to take the OddsMaker's current settings
    /// and strategy; the OddsMaker runs again with them.
    /// </summary>
    public void AppliedToAlertWindow()
    {
      // Marks the rerun that follows as the one that comes from applying.
      _appliedPending = true;
      ShowToast("Changes applied. Running the OddsMaker again with them…");
      RunRequested?.Invoke(_s.Setup.Clone(), _s.Mode);
    }

    /// <summary>The big statement that changes were made to the open alert window.</summary>
    private Border AppliedBanner()
    {
      StackPanel content = new StackPanel();
      TextBlock title = new TextBlock
      {
        Text = (_coach != null && _coach.ReadyToShip ? "\U0001F389 Ready to ship · " + ReturnWords(_coach) + " · " : "✓ ") + "Changes applied · IMPROVED strategy, modified by CyleNia",
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
      };
      title.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
      AutomationProperties.SetAutomationId(title, "AppliedBanner");
      content.Children.Add(title);

      TextBlock note = Muted("The alert window runs it now. This is its test.", 12);
      // The tooltip is left null when there is no full-automatic summary, so an empty tooltip
      // never shows.
      note.ToolTip = _autoSummary.Length > 0 ? _autoSummary : null;
      content.Children.Add(note);

      WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
      Button open = new Button
      {
        Content = "Open the optimized alert window",
        Style = S("Mc.PrimaryButton"),
        Padding = new Thickness(12, 4, 12, 4),
        Margin = new Thickness(0, 0, 8, 0),
        Focusable = false,
        ToolTip = "The alert window that runs this strategy, brought forward (a new one if it was closed), with the OddsMaker settings it was tested with",
      };
      AutomationProperties.SetAutomationId(open, "OpenOptimizedAlertWindow");
      open.Click += (o, e) => ActionRequested?.Invoke("openalert");
      buttons.Children.Add(open);

      Button cloud = new Button
      {
        Content = "Save to cloud",
        Style = S("Mc.Button"),
        Padding = new Thickness(12, 4, 12, 4),
        Margin = new Thickness(0, 0, 8, 0),
        Focusable = false,
        ToolTip = "Keep this window, with its results, in the cloud",
      };
      AutomationProperties.SetAutomationId(cloud, "AppliedSaveToCloud");
      cloud.Click += (o, e) => ActionRequested?.Invoke("cloud");
      buttons.Children.Add(cloud);

      // The undo button appears only when the host allows undoing the apply.
      if (CanUndoApply)
      {
        Button undo = new Button
        {
          Content = "Put the old strategy back",
          Style = S("Mc.Button"),
          Padding = new Thickness(12, 4, 12, 4),
          Focusable = false,
          ToolTip = "The alert window goes back to the strategy it ran before these changes",
        };
        AutomationProperties.SetAutomationId(undo, "UndoApplyToAlertWindow");
        undo.Click += (o, e) => UndoApplyRequested?.Invoke();
        buttons.Children.Add(undo);
      }

      content.Children.Add(buttons);
      Border result = Card(content);
      result.BorderThickness = new Thickness(2);
      result.SetResourceReference(Border.BorderBrushProperty, "GainBrush");
      return result;
    }

    /// <summary>The finished-work result card: before and after, honestly worded, with the remaining machinery left one click away.</summary>
    private Border WorkDoneCard(OmAutoWork work)
    {
      StackPanel content = new StackPanel();
      Grid top = new Grid();
      top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      top.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

      StackPanel left = new StackPanel();
      TextBlock summary = new TextBlock
      {
        Text = OmEquityCurve.Short(work.StartNet) + "  →  " + OmEquityCurve.Short(work.BestCoach.Net),
        FontSize = 22,
        FontWeight = FontWeights.SemiBold,
        ToolTip = "After costs. Profit factor " + OmCoach.Pf(work.StartPf) + " → " + OmCoach.Pf(work.BestCoach.Pf) + ". " +
                  (_workInterrupted ?? work.EndReason) + " Every change was tested on the same days: a lead to SIM trade, not a promise.",
      };
      summary.SetResourceReference(TextBlock.ForegroundProperty, work.BestCoach.Net > work.StartNet ? "GainBrush" : "TextBrush");
      AutomationProperties.SetAutomationId(summary, "CoachWorkSummary");
      left.Children.Add(summary);

      // Counts only kept steps; "kept of total" includes the ones turned down.
      int kept = work.Steps.Count(s => s.Kept);
      TextBlock detail = Muted(work.StartWord + " → " + work.BestCoach.Word + "  ·  PF " +
                               OmCoach.Pf(work.StartPf) + " → " + OmCoach.Pf(work.BestCoach.Pf) + "  ·  " +
                               kept + " of " + work.Steps.Count + " changes kept", 12);
      detail.Margin = new Thickness(0, 2, 0, 0);
      left.Children.Add(detail);

      left.Children.Add(WorkDoneLine(work));

      // Which window settings the search changed, reported in the window's own labels so
      // the alert window can be set by hand to the same effect.
      if (work.ChangedFilters)
      {
        TextBlock filters = Muted(string.Join(" · ", work.FilterChangeWords), 12);
        filters.Margin = new Thickness(0, 4, 0, 0);
        filters.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        AutomationProperties.SetAutomationId(filters, "CoachWorkFilters");
        left.Children.Add(filters);
      }

      top.Children.Add(left);

      OmRunResult best = work.BestTag as OmRunResult;
      // Apply is offered only when something was kept and the best run has a non-blank strategy to
      // send.
      if (CanApplyToAlertWindow && best != null && !string.IsNullOrWhiteSpace(best.AlertConfig) && kept > 0)
      {
        Button apply = new Button
        {
          Content = "Apply to the alert window",
          Style = S("Mc.PrimaryButton"),
          Padding = new Thickness(18, 8, 18, 8),
          Focusable = false,
          VerticalAlignment = VerticalAlignment.Center,
          ToolTip = "The live alert window restarts on this strategy" +
                    (work.ChangedFilters ? " with the filter changes" : "") +
                    ", and the test runs again on it.",
        };
        AutomationProperties.SetAutomationId(apply, "CoachApplyToAlertWindow");
        // The setup is cloned so the alert window gets its own copy rather than the work's live
        // setup.
        apply.Click += (o, e) => ApplyWorkToAlertWindow(best.AlertConfig, work.BestSetup.Clone(), false);
        Grid.SetColumn(apply, 1);
        top.Children.Add(apply);
      }

      content.Children.Add(top);

      // The climb, shown once there are at least three points on it.
      if (work.Ladder.Count >= 3)
        content.Children.Add(HoldLadderChart(work));

      // The steps, tucked away until someone asks.
      StackPanel steps = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
      foreach (OmAutoStep step in work.Steps)
      {
        TextBlock line = new TextBlock
        {
          FontSize = 12,
          TextWrapping = TextWrapping.Wrap,
          Margin = new Thickness(0, 2, 0, 0),
          Text = (step.Kept ? "✓  " : "✕  ") + step.Title + "   " +
                 OmEquityCurve.Short(step.NetAfter) + " · PF " + OmCoach.Pf(step.PfAfter),
          ToolTip = step.TradesAfter.ToString("N0", CultureInfo.CurrentCulture) + " trades: " + step.Why,
        };
        line.SetResourceReference(TextBlock.ForegroundProperty, step.Kept ? "GainBrush" : "TextMutedBrush");
        steps.Children.Add(line);
      }
      // No toggle is shown for work without steps.
      if (work.Steps.Count > 0)
      {
        TextBlock show = new TextBlock { Text = "Steps (" + work.Steps.Count + ")", FontSize = 12, Margin = new Thickness(0, 8, 0, 0), Cursor = Cursors.Hand };
        show.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        show.MouseLeftButtonUp += (o, e) =>
        {
          steps.Visibility = steps.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        };
        content.Children.Add(show);
        content.Children.Add(steps);
      }

      Border border = Card(content);
      border.BorderThickness = new Thickness(2);
      border.SetResourceReference(Border.BorderBrushProperty, work.BestCoach.Grade == OmCoachGrade.Good ? "GainBrush" : "AccentBrush");
      return border;
    }

    /// <summary>Set by the host when SIM trading can be started from here.</summary>
    public bool CanStartSim { get; set; }

    /// <summary>The user picked a SIM account to start trading on.</summary>
    public event Action<string> SimAccountChosen;

    private void ResetSimOffer()
    {
      _simOfferHidden = false;
      _simOfferOpen = false;
      _simStarting = false;
      _simResult = null;
      _simAccounts = null;
      _simPick = null;
    }

    /// <summary>The host has listed the accounts to trade on; the offer card shows them and waits for a pick.</summary>
    public void ChooseSimAccount(OmSimAccounts accounts)
    {
      // Null or an empty list leaves the offer as it is, so Default is read only when at least one
      // account exists.
      if (accounts == null || accounts.Accounts.Count == 0)
        return;
      _simStarting = false;
      _simAccounts = accounts;
      _simPick = accounts.Default.Name;
      _simOfferHidden = false;
      _simOfferOpen = true;
      // The body is rebuilt only when the offer is on screen; otherwise the new state shows the
      // next time it is built.
      if (_page == OmPage.Results && _resultTab == "overview")
        BuildResultBody();
    }

    /// <summary>The account choice inside the trading offer.</summary>
    private UIElement SimAccountChoices()
    {
      StackPanel panel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
      panel.Children.Add(new TextBlock { Text = "Which SIM account should it trade on?", FontSize = 13, FontWeight = FontWeights.SemiBold });
      foreach (OmSimAccount account in _simAccounts.Accounts)
      {
        // A copy per loop pass, captured by the Checked handler.
        OmSimAccount chosen = account;
        RadioButton button = new RadioButton
        {
          Content = account.Name + (account.IsDefault ? "   (default)" : ""),
          GroupName = "OmSimAccount",
          IsChecked = account.Name == _simPick,
          Margin = new Thickness(0, 6, 0, 0),
          Focusable = false,
        };
        button.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        AutomationProperties.SetAutomationId(button, "CoachSimAccount_" + account.Name);
        // Rebuilding puts the picked name on the start button.
        button.Checked += (s, e) => { _simPick = chosen.Name; BuildResultBody(); };
        panel.Children.Add(button);
      }
      return panel;
    }

    /// <summary>The one-question card: start SIM trading on Brokerage Plus, or not now, or the result of doing it.</summary>
    private Border SimOfferCard()
    {
      StackPanel content = new StackPanel();

      // Once there is a result, the card shows only that result and no more questions.
      if (_simResult != null)
      {
        TextBlock result = new TextBlock
        {
          Text = (_simResult.Started ? "✓ " : "⚠ ") + _simResult.Message,
          FontSize = 14,
          FontWeight = FontWeights.SemiBold,
          TextWrapping = TextWrapping.Wrap,
        };
        result.SetResourceReference(TextBlock.ForegroundProperty, _simResult.Started ? "GainBrush" : "WorkingBrush");
        AutomationProperties.SetAutomationId(result, "CoachSimResult");
        content.Children.Add(result);
        if (_simResult.Started)
        {
          TextBlock where = Muted("It is in Brokerage Plus › Strategies, switched on. Switch it off there at any time.", 12);
          where.Margin = new Thickness(0, 4, 0, 0);
          content.Children.Add(where);
        }
        return OfferBorder(content);
      }

      bool ready = _coach != null && _coach.Grade == OmCoachGrade.Good;
      content.Children.Add(new TextBlock
      {
        Text = (ready ? "Like what you see? Start SIM trading this now in Brokerage Plus?" : "Start SIM trading this in Brokerage Plus?"),
        FontSize = 15,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap,
      });

      // Reads _run and its Setup without a check, so the card is built only while a run is shown.
      OmSimLaunch launch = OmSimLaunch.From(_run.AlertConfig, _run.Name, _run.Setup, _s.Sizing);
      TextBlock what = Muted(_run.Setup.Sentence(_run.Name, MarketOpen, MarketClose).Replace(", over the last " + _run.Setup.TestDays + (_run.Setup.TestDays == 1 ? " day." : " days."), ".") +
                             "  " + launch.SizeWords() + ", on your TI Paper Trading (SIM) account: simulated orders, no real money.", 12);
      what.Margin = new Thickness(0, 4, 0, 0);
      // With an account list the wording changes from the default account to the picked one.
      if (_simAccounts != null)
        what.Text = what.Text.Replace("on your TI Paper Trading (SIM) account", "on the SIM account you pick");
      content.Children.Add(what);

      foreach (string name in OmSimLaunch.NotCarried(_run.Setup))
      {
        TextBlock dropped = Muted("⚠ Brokerage Plus does not use " + name + " yet.", 11);
        dropped.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
        dropped.Margin = new Thickness(0, 3, 0, 0);
        content.Children.Add(dropped);
      }

      TextBlock caveat = Muted("A backtest is a past result, not a promise. SIM trading shows how it does from here on.", 11);
      caveat.Margin = new Thickness(0, 4, 0, 0);
      content.Children.Add(caveat);

      if (_simAccounts != null)
        content.Children.Add(SimAccountChoices());

      StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
      string yesLabel = _simStarting ? "Starting…" : _simAccounts != null ? "Start on " + _simPick : "Yes, start SIM trading";
      Button yes = new Button
      {
        Content = yesLabel,
        Style = S("Mc.Button"),
        Padding = new Thickness(16, 6, 16, 6),
        Focusable = false,
        IsEnabled = !_simStarting,
      };
      yes.SetResourceReference(Control.BackgroundProperty, "AccentBrushSoft");
      AutomationProperties.SetAutomationId(yes, "CoachSimYes");
      yes.Click += (s, e) =>
      {
        // Guards against double clicks that arrive before the rebuilt disabled button replaces
        // this one.
        if (_simStarting)
          return;
        _simStarting = true;
        // Rebuilt before the host is called so the button shows "Starting…" and is disabled even
        // if the host answers at once.
        BuildResultBody();
        if (_simAccounts != null)
          SimAccountChosen?.Invoke(_simPick);
        else
          ActionRequested?.Invoke("startsim");
      };
      buttons.Children.Add(yes);

      Button no = new Button
      {
        Content = "Not now",
        Style = S("Mc.Button"),
        Padding = new Thickness(16, 6, 16, 6),
        Margin = new Thickness(8, 0, 0, 0),
        Focusable = false,
        IsEnabled = !_simStarting,
      };
      AutomationProperties.SetAutomationId(no, "CoachSimNo");
      no.Click += (s, e) =>
      {
        // Dropping the account list makes a later offer use the default wording until the host
        // lists accounts again.
        _simOfferHidden = true;
        _simOfferOpen = false;
        _simAccounts = null;
        BuildResultBody();
      };
      buttons.Children.Add(no);

      content.Children.Add(buttons);
      return OfferBorder(content);
    }

    private Border OfferBorder(UIElement child)
    {
      Border border = Card(child);
      border.BorderThickness = new Thickness(2);
      border.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
      AutomationProperties.SetAutomationId(border, "CoachSimOffer");
      return border;
    }

    /// <summary>The host says the start finished; if the OddsMaker still shows the box, it shows the result on it.</summary>
    public void SimLaunchEnded(OmSimLaunchResult result)
    {
      // A null result is ignored and leaves the card in its starting state.
      if (result == null)
        return;
      // Clears the starting state and the list so the card shows the result, not the choice.
      _simStarting = false;
      _simAccounts = null;
      _simResult = result;
      _simOfferHidden = false;
      _simOfferOpen = true;
      ShowToast(result.Message);
      if (_page == OmPage.Results && _resultTab == "overview")
        BuildResultBody();
    }

    /// <summary>The chip for the chosen number of trades, with a menu to change it.</summary>
    private FrameworkElement TargetChip()
    {
      // Zero when no equity curve exists, shown in the tooltip as 0.
      int totalTrades = _equity != null ? _equity.Summary.Trades : 0;
      TextBlock chip = new TextBlock
      {
        Text = "\U0001F3AF " + (_s.TargetTrades > 0 ? "≈" + _s.TargetTrades + " trades" : "Any trades"),
        FontSize = 12,
        Cursor = Cursors.Hand,
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 14, 0),
        ToolTip = "Real use: keep optimizing until about this many trades are left over the test, each as good or better. " +
                  "A window that alerts " + totalTrades.ToString("N0", CultureInfo.CurrentCulture) +
                  " times samples well, but nobody can take that many or know which to take.",
      };
      chip.SetResourceReference(TextBlock.ForegroundProperty, _s.TargetTrades > 0 ? "AccentBrush" : "TextMutedBrush");
      AutomationProperties.SetAutomationId(chip, "TargetTrades");

      ContextMenu menu = new ContextMenu { Style = S("Mc.Menu"), PlacementTarget = chip };
      foreach (int choice in TargetChoices)
      {
        // A copy per loop pass for the click handler.
        int target = choice;
        MenuItem item = new MenuItem
        {
          Header = choice == 0 ? "Any number of trades" : "About " + choice + " trades",
          Style = S("Mc.MenuItem"),
          IsCheckable = true,
          IsChecked = _s.TargetTrades == choice,
        };
        item.Click += (o, e) =>
        {
          // Zero means no target; the setting is saved and the body rebuilt so the chip shows the
          // new choice.
          _s.TargetTrades = target;
          RaiseSettingsChanged();
          BuildResultBody();
          ShowToast(target == 0 ? "No trade target: the work goes for the most money."
                                : "Target: about " + target + " trades. The work tightens toward it, keeping only better trades.");
        };
        menu.Items.Add(item);
      }
      // Handled stops the click from reaching the parent, which could otherwise react to it or
      // close the menu.
      chip.MouseLeftButtonUp += (o, e) => { menu.IsOpen = true; e.Handled = true; };
      return chip;
    }
  }
}
