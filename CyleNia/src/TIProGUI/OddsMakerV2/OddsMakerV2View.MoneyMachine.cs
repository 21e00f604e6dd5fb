/*
 * Builds the WPF card that offers to send the current strategy run to an automated trading
 * destination, plus an inline editor for that destination's sizing defaults. MoneyMachineCard
 * renders from the _mm fields: the account list, the picked account, the last result, and the
 * editing, saving and as-tested flags. Click handlers change those fields and then call
 * RefreshMoneyMachineCard, so the card is rebuilt from that state rather than patched. Accounts
 * are requested through MoneyMachineAccountsRequested. Saved defaults go out through
 * MoneyMachineDefaultsSaveRequested, and the outcome comes back through MoneyMachineDefaultsSaved.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    public partial class OddsMakerV2View
    {
        // ---- The Money Machine handshake -------------------------------------

        private Border MoneyMachineCard()
        {
            // The request fires only when the current run differs by reference from the last one
            // asked for and a handler is attached. For example, two rebuilds for the same run ask
            // once. Setting _mmAskedFor before posting keeps later rebuilds from queuing more
            // requests.
            if (!ReferenceEquals(_mmAskedFor, _run) && MoneyMachineAccountsRequested != null)
            {
                _mmAskedFor = _run;
                _mmLoading = true;
                // Posted through the dispatcher, so the handler runs after this build returns
                // rather than in the middle of it. The null check is repeated because handlers may
                // detach before the posted call runs.
                Dispatcher.BeginInvoke(new Action(() => { if (MoneyMachineAccountsRequested != null) MoneyMachineAccountsRequested(); }));
            }
            StackPanel panel = new StackPanel();

            // A non-null result means a send was attempted. This branch shows the outcome instead
            // of the offer and returns before the offer is built.
            if (_mmResult != null)
            {
                TextBlock result = new TextBlock
                {
                    Text = (_mmResult.Sent ? "✓ " : "⚠ ") + _mmResult.Message, FontSize = 15,
                    FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
                };
                // A resource reference keeps the color tied to the theme key, so it follows theme
                // changes without a rebuild.
                result.SetResourceReference(TextBlock.ForegroundProperty, _mmResult.Sent ? "GainBrush" : "WorkingBrush");
                AutomationProperties.SetAutomationId(result, "MoneyMachineResult");
                panel.Children.Add(result);
                if (_mmResult.Pending && _mmResult.Cancel != null)
                {
                    // Captures this result in a local so the closure still cancels that send after
                    // _mmResult has been replaced.
                    OmMmLaunchResult waiting = _mmResult;
                    TextBlock cancelSend = MmLink("Cancel this send", "MoneyMachineCancelScheduled", () =>
                    {
                        // Cancels first, then swaps in a not-sent result. On redraw the pending
                        // link disappears, and Try again appears if _mmLastAccount is set.
                        waiting.Cancel.Invoke();
                        _mmResult = new OmMmLaunchResult { Sent = false, Message = "Cancelled: nothing will be sent at the open." };
                        RefreshMoneyMachineCard();
                    });
                    cancelSend.Margin = new Thickness(0, 6, 0, 0);
                    panel.Children.Add(cancelSend);
                }
                if (_mmResult.Sent)
                {
                    // Pending together with Sent means the send is scheduled for the open rather
                    // than already running, so the hint changes.
                    TextBlock watch = Muted(_mmResult.Pending
                        ? "It waits in TI Pro until the open: keep TI Pro running."
                        : "Watch it in Brokerage Plus › Money Machine. Stop it there at any time.", 12);
                    watch.Margin = new Thickness(0, 4, 0, 0);
                    panel.Children.Add(watch);
                    TextBlock another = MmLink("＋ Create another strategy", "MoneyMachineAnother", () =>
                    {
                        // Closes the sheet before starting the pick flow, so that flow does not
                        // open behind it.
                        if (MoneyMachineSheetOpen) HideMoneyMachineSheet();
                        ShowPickAnother();
                    });
                    another.Margin = new Thickness(0, 8, 0, 0);
                    another.FontSize = 13;
                    another.FontWeight = FontWeights.SemiBold;
                    panel.Children.Add(another);
                }
                // The row is added only if it gets a child, so an empty panel with its top margin
                // never takes up space.
                StackPanel retry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
                if (!_mmResult.Sent && _mmLastAccount != null)
                {
                    retry.Children.Add(MmLink("Try again", "MoneyMachineTryAgain", () =>
                    {
                        // Looks the last account up again by name in the current list. The retry
                        // sends only if the account is still there and is SIM; otherwise clearing
                        // the result makes the card redraw as the normal offer.
                        OmMmAccount last = _mmAccounts == null ? null : _mmAccounts.Find(_mmLastAccount);
                        _mmResult = null;
                        if (last == null || !last.IsSim) { RefreshMoneyMachineCard(); return; }
                        Send(last, _mmLastAsTested);
                    }));
                }
                if (retry.Children.Count > 0) panel.Children.Add(retry);
                // Account pills appear under a result only when the list loaded without error and
                // has at least one account. The label depends on whether the send succeeded.
                if (_mmAccounts != null && _mmAccounts.Error == null && _mmAccounts.Accounts.Count > 0)
                    panel.Children.Add(AccountRow(_mmAccounts.Find(_mmPick),
                        _mmResult.Sent ? "SEND IT TO ANOTHER ACCOUNT TOO" : "OR PICK ANOTHER ACCOUNT"));
                return MoneyMachineBorder(panel, _mmResult.Sent ? "GainBrush" : "AccentBrush");
            }

            // Find runs only when both the list and a picked name exist. A null account drops the
            // " in …" suffix below and counts as not live.
            OmMmAccount account = _mmAccounts == null || _mmPick == null ? null : _mmAccounts.Find(_mmPick);
            bool ready = _coach != null && _coach.ReadyToShip;
            string inAccount = account == null ? "" : " in " + account.Shown;
            // For example, a coach that is ready to ship and an account shown as X give "🎉 This
            // strategy is ready. Send it … in X?". With no coach and no account, only the question
            // remains.
            TextBlock title = new TextBlock
            {
                Text = (ready ? "🎉 This strategy is ready. "
                        : _coach != null && _coach.Grade == OmCoachGrade.Good ? "This strategy looks good. " : "")
                    + "Send it to the Money Machine with your defaults" + inAccount + "?",
                FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            AutomationProperties.SetAutomationId(title, "MoneyMachineTitle");
            panel.Children.Add(title);

            OmMarketStatus market = MarketNow();
            OmSetup setup = _run.Setup;
            TextBlock what = Muted(MoneyMachineWhatLine(setup, _run.Name, MarketOpen, SessionMinutes), 12);
            AutomationProperties.SetAutomationId(what, "MoneyMachineWhat");
            what.Margin = new Thickness(0, 4, 0, 10);
            panel.Children.Add(what);

            // No account list yet: the message depends on whether a request was marked as loading,
            // and the card stops here.
            if (_mmAccounts == null)
            {
                panel.Children.Add(Muted(_mmLoading ? "Getting your accounts from Brokerage Plus…" : "Brokerage Plus did not answer.", 12));
                return MoneyMachineBorder(panel, "AccentBrush");
            }
            // An account error replaces the choices and actions, so nothing can be sent until a
            // later list arrives without an error.
            if (_mmAccounts.Error != null)
            {
                TextBlock error = new TextBlock { Text = "⚠ " + _mmAccounts.Error, FontSize = 13, TextWrapping = TextWrapping.Wrap };
                error.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
                panel.Children.Add(error);
                return MoneyMachineBorder(panel, "AccentBrush");
            }
            // Missing defaults force the editor, and the Change link forces it too; either way the
            // choices and send actions are not shown.
            if (_mmAccounts.NoDefaults || _mmEditing)
            {
                UIElement editor = DefaultsEditor();
                ((FrameworkElement)editor).Margin = new Thickness(0, 14, 0, 0);
                panel.Children.Add(editor);
                return MoneyMachineBorder(panel, "AccentBrush");
            }

            WrapPanel defaults = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            defaults.Children.Add(new TextBlock { Text = "YOUR DEFAULTS   ", Style = S("Om.Label"), VerticalAlignment = VerticalAlignment.Center });
            defaults.Children.Add(new TextBlock { Text = _mmAccounts.SizeWords, FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            defaults.Children.Add(MmLink("   Change", "MoneyMachineChangeDefaults", () =>
            {
                // Clearing the draft makes DefaultsEditor seed a fresh one from the current
                // defaults, and clearing the error hides any stale save message.
                _mmEditing = true; _mmDraft = null; _mmSaveError = ""; RefreshMoneyMachineCard();
            }));
            defaults.Children.Add(MmLink("  ·  All settings", "MoneyMachineAllSettings",
                () => { if (MoneyMachineSettingsRequested != null) MoneyMachineSettingsRequested(); }));
            panel.Children.Add(defaults);

            // When a live confirmation is pending for a live account, the confirm view replaces
            // the choices and actions. The loss-colored border marks that real money is involved.
            if (_mmConfirmLive.HasValue && account != null && !account.IsSim)
            {
                panel.Children.Add(LiveConfirm(account, _mmConfirmLive.Value));
                return MoneyMachineBorder(panel, "LossBrush");
            }

            panel.Children.Add(new TextBlock { Text = "TRADE IT WITH", Style = S("Om.Label"), Margin = new Thickness(0, 14, 0, 6) });
            // Computes the exits from the tested setup. Words(null) describes them for the left
            // card, and NotCarried lists the parts that cannot go with the send.
            OmMmExits exits = OmMmExits.From(setup, true, SessionMinutes);
            Grid choices = new Grid();
            choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            choices.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The two cards share a two-column grid with equal star widths. ExitChoice gives each
            // card the inner gap on the side facing the other.
            Border tested = ExitChoice("The exits it was tested with", exits.Words(null), true);
            choices.Children.Add(tested);
            Border mine = ExitChoice("My Money Machine defaults", _mmAccounts.ExitWords, false);
            Grid.SetColumn(mine, 1);
            choices.Children.Add(mine);
            panel.Children.Add(choices);
            // Warnings for uncarried exits appear only when the as-tested exits are selected; the
            // defaults choice makes them irrelevant.
            if (_mmAsTested)
            {
                foreach (string missing in exits.NotCarried)
                {
                    TextBlock warn = Muted("⚠ As tested, the Money Machine does not do " + missing + ".", 11);
                    warn.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
                    warn.Margin = new Thickness(0, 4, 0, 0);
                    panel.Children.Add(warn);
                }
            }

            // Any non-SIM account counts as live. With no account picked, SendSplit gets live as
            // false.
            bool live = account != null && !account.IsSim;
            Grid actions = new Grid { Margin = new Thickness(0, 14, 0, 0) };
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            actions.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            actions.Children.Add(SendSplit(account, live));
            StackPanel with = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            string when = WhenItStarts(market);
            // For example, with the defaults chosen and WhenItStarts returning " at the open", the
            // line reads "With your Money Machine defaults at the open". An empty string adds
            // nothing.
            with.Children.Add(Muted((_mmAsTested ? "With the exits it was tested with" : "With your Money Machine defaults")
                + (when.Length > 0 ? when : ""), 12));
            Grid.SetColumn(with, 1);
            actions.Children.Add(with);
            TextBlock notNow = new TextBlock { Text = "Not now", FontSize = 12, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            notNow.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            AutomationProperties.SetAutomationId(notNow, "MoneyMachineNotNow");
            notNow.MouseLeftButtonUp += new MouseButtonEventHandler((_, e) =>
            {
                // Not now marks the card hidden and closed. If the sheet is open, hiding the sheet
                // is the whole action; otherwise the card is redrawn.
                _mmHidden = true; _mmOpen = false;
                if (MoneyMachineSheetOpen) { HideMoneyMachineSheet(); return; }
                RefreshMoneyMachineCard();
            });
            Grid.SetColumn(notNow, 2);
            actions.Children.Add(notNow);
            panel.Children.Add(actions);

            // Warns that a send to an account that is already running joins that run and shares
            // its position cap.
            if (account != null && account.Running)
            {
                TextBlock join = Muted("A Money Machine already runs on " + account.Shown
                    + ": this joins it and shares its position cap.", 11);
                join.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(join);
            }
            // The SIM wording is used only for a picked SIM account; no account or a live one gets
            // the plain backtest caveat.
            TextBlock caveat = Muted(account != null && account.IsSim
                ? "SIM: simulated orders, no real money. A backtest is a past result, not a promise."
                : "A backtest is a past result, not a promise.", 11);
            caveat.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(caveat);
            return MoneyMachineBorder(panel, "AccentBrush");
        }

        public event Action<OmMmDefaults> MoneyMachineDefaultsSaveRequested;
        public event Action MoneyMachineSettingsRequested;

        // The controller reports whether the defaults were saved.
        public void MoneyMachineDefaultsSaved(string error)
        {
            // Clears the saving flag first, so either outcome re-enables Save. On error the editor
            // stays open with the draft intact and the message shown.
            _mmSaving = false;
            if (!string.IsNullOrEmpty(error)) { _mmSaveError = error; RefreshMoneyMachineCard(); return; }
            // Copies the sent draft into the account list, so the card shows the new defaults
            // without waiting for a reload.
            if (_mmAccounts != null && _mmDraft != null)
            {
                _mmAccounts.NoDefaults = false;
                _mmAccounts.Current = _mmDraft;
                // For example, 1 trade in dollars with size 5000 gives "Up to 1 trade at once,
                // $5,000 each" under an en-US culture. Three trades of 200 shares gives "Up to 3
                // trades at once, 200 shares each".
                _mmAccounts.SizeWords = "Up to " + _mmDraft.MaxAtOnce + (_mmDraft.MaxAtOnce == 1 ? " trade" : " trades")
                    + " at once, " + (_mmDraft.Dollars
                        ? "$" + _mmDraft.Size.ToString("N0", CultureInfo.CurrentCulture)
                        : _mmDraft.Size.ToString("N0", CultureInfo.CurrentCulture) + " shares") + " each";
            }
            _mmEditing = false; _mmDraft = null; _mmSaveError = "";
            ShowToast("Money Machine defaults saved.");
            _mmAskedFor = null; // so that open re-asks for the accounts
            RefreshMoneyMachineCard();
        }

        private UIElement DefaultsEditor()
        {
            // The draft survives redraws, so typed values are not lost on refresh. It is seeded
            // from the current defaults only when both size and max are positive, otherwise from
            // the test's sizing.
            if (_mmDraft == null)
            {
                _mmDraft = _mmAccounts.Current != null && _mmAccounts.Current.Size > 0 && _mmAccounts.Current.MaxAtOnce > 0
                    ? new OmMmDefaults { Dollars = _mmAccounts.Current.Dollars, Size = _mmAccounts.Current.Size, MaxAtOnce = _mmAccounts.Current.MaxAtOnce }
                    : OmMmDefaults.FromTest(_s.Sizing);
            }
            // Every handler below writes into this same object, which is _mmDraft, so edits
            // persist across RefreshMoneyMachineCard rebuilds.
            OmMmDefaults d = _mmDraft;
            StackPanel panel = new StackPanel();

            panel.Children.Add(new TextBlock
            {
                Text = _mmAccounts.NoDefaults ? "ONE STEP FIRST: YOUR MONEY MACHINE DEFAULTS" : "YOUR MONEY MACHINE DEFAULTS",
                Style = S("Om.Label"), Margin = new Thickness(0, 0, 0, 8)
            });

            WrapPanel row = new WrapPanel();
            row.Children.Add(MmWord("Each trade"));
            StackPanel units = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            // Both pills share a group name, so checking one unchecks the other. Their Checked
            // handlers keep d.Dollars in step.
            RadioButton dollars = new RadioButton { Content = "$", Style = S("Mc.PillSmall"), GroupName = "OmMmUnit", IsChecked = d.Dollars, Focusable = false };
            RadioButton shares = new RadioButton { Content = "Shares", Style = S("Mc.PillSmall"), GroupName = "OmMmUnit", IsChecked = !d.Dollars, Focusable = false };
            dollars.Checked += new RoutedEventHandler((_, e) => { d.Dollars = true; });
            shares.Checked += new RoutedEventHandler((_, e) => { d.Dollars = false; });
            units.Children.Add(dollars); units.Children.Add(shares);
            row.Children.Add(units);
            // The box writes each parsed value straight into the draft as the user types; the
            // editor is not redrawn.
            TextBox size = MmNumberBox(d.Size, 90, "MoneyMachineDefaultSize", v => d.Size = v);
            row.Children.Add(size);
            row.Children.Add(MmWord("   at most"));
            row.Children.Add(MmNumberBox(d.MaxAtOnce, 50, "MoneyMachineDefaultMax", v => d.MaxAtOnce = v));
            row.Children.Add(MmWord("trades at once"));
            panel.Children.Add(row);

            TextBlock note = Muted("Your stops, profit takes and entry orders keep the Money Machine's own defaults until you change them.", 11);
            note.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(note);

            // Length is read directly, so the field is expected to hold a string, with empty
            // meaning no error.
            if (_mmSaveError.Length > 0)
            {
                TextBlock err = Muted("⚠ " + _mmSaveError, 12);
                err.SetResourceReference(TextBlock.ForegroundProperty, "WorkingBrush");
                err.Margin = new Thickness(0, 6, 0, 0);
                panel.Children.Add(err);
            }

            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            Button save = new Button
            {
                Content = _mmSaving ? "Saving…" : "Save and continue", Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(16, 6, 16, 6), Focusable = false, IsEnabled = !_mmSaving
            };
            AutomationProperties.SetAutomationId(save, "MoneyMachineSaveDefaults");
            save.Click += new RoutedEventHandler((_, e) =>
            {
                // Validates before anything is sent. A problem is shown in the editor, and saving
                // stays off.
                string problem = d.Problem();
                if (problem != null) { _mmSaveError = problem; RefreshMoneyMachineCard(); return; }
                // With no handler attached, the click does nothing and the button does not go into
                // the saving state.
                if (MoneyMachineDefaultsSaveRequested == null) return;
                // Sets the saving state and redraws before raising the event, so the button shows
                // Saving… and is disabled while the save is in progress. A copy is sent, and the
                // draft is kept so MoneyMachineDefaultsSaved can apply it.
                _mmSaving = true; _mmSaveError = "";
                RefreshMoneyMachineCard();
                MoneyMachineDefaultsSaveRequested(new OmMmDefaults { Dollars = d.Dollars, Size = d.Size, MaxAtOnce = d.MaxAtOnce });
            });
            buttons.Children.Add(save);
            TextBlock all = MmLink("All Money Machine settings…", "MoneyMachineAllSettingsEditor",
                () => { if (MoneyMachineSettingsRequested != null) MoneyMachineSettingsRequested(); });
            all.Margin = new Thickness(16, 0, 0, 0);
            buttons.Children.Add(all);
            // Cancel is offered only when defaults already exist; without them the editor is the
            // only way forward.
            if (!_mmAccounts.NoDefaults)
            {
                TextBlock cancel = MmLink("Cancel", "MoneyMachineCancelDefaults", () =>
                {
                    _mmEditing = false; _mmDraft = null; _mmSaveError = ""; RefreshMoneyMachineCard();
                });
                cancel.Margin = new Thickness(16, 0, 0, 0);
                cancel.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                buttons.Children.Add(cancel);
            }
            panel.Children.Add(buttons);
            // Focus is posted at Input priority so it runs after the new box is in the visual
            // tree, letting the user type a size right away.
            if (_mmAccounts.NoDefaults)
                Dispatcher.BeginInvoke(new Action(() => { size.Focus(); size.SelectAll(); }), DispatcherPriority.Input);

            return panel;
        }

        private TextBlock MmWord(string text)
        {
            return new TextBlock { Text = text, FontSize = 13, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        }

        /// <summary>
        /// Builds a right-aligned integer box whose callback receives the parsed value after each
        /// text change.
        /// </summary>
        private TextBox MmNumberBox(int value, double width, string id, Action<int> changed)
        {
            TextBox box = new TextBox
            {
                Text = value.ToString(CultureInfo.CurrentCulture), Width = width, Style = S("Mc.Input"),
                Padding = new Thickness(8, 4, 8, 4), VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0), HorizontalContentAlignment = HorizontalAlignment.Right
            };
            AutomationProperties.SetAutomationId(box, id);
            box.TextChanged += new TextChangedEventHandler((_, __) =>
            {
                // Strips commas and dollar signs before parsing. For example, "$5,000" becomes
                // 5000; empty or non-numeric text reports 0.
                string text = box.Text.Replace(",", "").Replace("$", "").Trim();
                int v; changed(int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out v) ? v : 0);
            });
            return box;
        }

        private TextBlock MmLink(string text, string id, Action click)
        {
            TextBlock link = new TextBlock { Text = text, FontSize = 12, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center };
            link.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            AutomationProperties.SetAutomationId(link, id);
            // Acts on mouse-up, so the action runs on a press that is released over the link.
            link.MouseLeftButtonUp += new MouseButtonEventHandler((_, e) => { click(); });
            return link;
        }

        /// <summary>
        /// Builds the labeled row with one pill for each loaded account, in list order.
        /// </summary>
        private UIElement AccountRow(OmMmAccount picked, string label)
        {
            StackPanel panel = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            panel.Children.Add(new TextBlock { Text = label, Style = S("Om.Label"), Margin = new Thickness(0, 4, 0, 6) });
            WrapPanel pills = new WrapPanel();
            foreach (OmMmAccount a in _mmAccounts.Accounts) pills.Children.Add(AccountPill(a));
            panel.Children.Add(pills);
            // The join note appears only while no result is shown; the offer view prints its own
            // note for the picked account.
            if (_mmResult == null && picked != null && picked.Running)
            {
                TextBlock join = Muted("A Money Machine already runs on " + picked.Shown
                    + ": this joins it and shares its position cap.", 11);
                join.Margin = new Thickness(0, 2, 0, 0);
                panel.Children.Add(join);
            }
            return panel;
        }

        private FrameworkElement AccountPill(OmMmAccount a)
        {
            // Selection is matched by account name against _mmPick.
            bool selected = a.Name == _mmPick;
            StackPanel inner = new StackPanel { Orientation = Orientation.Horizontal };
            Border dot = new Border
            {
                Width = 12, Height = 12, CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(selected ? 0 : 1.5), Margin = new Thickness(0, 0, 7, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // A selected account gets a filled dot colored by kind, while others get an outlined
            // dot.
            if (selected) dot.SetResourceReference(Border.BackgroundProperty, a.IsSim ? "AccentBrush" : "LossBrush");
            else dot.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            inner.Children.Add(dot);
            inner.Children.Add(new TextBlock { Text = a.Shown, FontSize = 12, FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center });
            TextBlock kind = new TextBlock
            {
                Text = a.IsSim ? "SIM" : "LIVE", FontSize = 9, FontWeight = FontWeights.Bold,
                Margin = new Thickness(6, 1, 0, 0), VerticalAlignment = VerticalAlignment.Center
            };
            kind.SetResourceReference(TextBlock.ForegroundProperty, a.IsSim ? "AccentBrush" : "LossBrush");
            inner.Children.Add(kind);
            if (a.Running)
            {
                TextBlock run = new TextBlock { Text = "  ● running", FontSize = 10, VerticalAlignment = VerticalAlignment.Center };
                run.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
                inner.Children.Add(run);
            }
            Border pill = new Border
            {
                Child = inner, CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand,
                BorderThickness = new Thickness(selected ? 2 : 1), Focusable = false
            };
            // The selected pill's border uses the same SIM or live color as its dot.
            pill.SetResourceReference(Border.BorderBrushProperty, selected ? (a.IsSim ? "AccentBrush" : "LossBrush") : "LineBrush");
            pill.SetResourceReference(Border.BackgroundProperty, selected ? "AccentBrushSoft" : "SurfaceBrush");
            AutomationProperties.SetAutomationId(pill, "MoneyMachineAccount_" + a.Name);
            // Swallow the mouse-down too.
            pill.MouseLeftButtonDown += new MouseButtonEventHandler((_, e) => { e.Handled = true; });
            // Marking the event handled keeps the click from also reaching handlers on containing
            // elements.
            pill.MouseLeftButtonUp += new MouseButtonEventHandler((_, e) => { e.Handled = true; PickAccount(a.Name); });
            return pill;
        }

        // "The exits it was tested with" next to "My Money Machine defaults".
        private Border ExitChoice(string title, string exits, bool asTested)
        {
            // A card is chosen when its as-tested flag matches the current selection, so exactly
            // one of the two cards shows the tick.
            bool chosen = _mmAsTested == asTested;
            Grid head = new Grid();
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            head.Children.Add(new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            Border radio = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(chosen ? 0 : 1.5), VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(8, 0, 0, 0)
            };
            if (chosen)
            {
                radio.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                TextBlock tick = new TextBlock
                {
                    Text = "✓", FontSize = 11, FontWeight = FontWeights.Bold,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                };
                tick.SetResourceReference(TextBlock.ForegroundProperty, "BgBrush");
                radio.Child = tick;
            }
            else radio.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            Grid.SetColumn(radio, 1);
            head.Children.Add(radio);
            StackPanel stack = new StackPanel();
            stack.Children.Add(head);
            TextBlock names = Muted(exits, 11);
            names.Margin = new Thickness(0, 4, 26, 0);
            stack.Children.Add(names);
            // The outer margin puts a 5-unit gap on the inner side of each card, so the pair
            // splits its grid with 10 units between them.
            Border card = HandshakeChoice(stack, chosen, "AccentBrush",
                new Thickness(asTested ? 0 : 5, 0, asTested ? 5 : 0, 0), new Thickness(14, 12, 14, 12));
            card.CornerRadius = new CornerRadius(8);
            AutomationProperties.SetAutomationId(card, asTested ? "MoneyMachineChooseTested" : "MoneyMachineChooseDefaults");
            card.MouseLeftButtonUp += new MouseButtonEventHandler((_, e) =>
            {
                // Clicks are ignored while a send is in progress or when the card is already
                // chosen, which avoids a redraw that changes nothing.
                if (_mmSending || _mmAsTested == asTested) return;
                _mmAsTested = asTested;
                RefreshMoneyMachineCard();
            });
            return card;
        }

        // Live's no-stop warning, stated when the no-stop exit is what would carry.
        public static string LiveNoStopWarning(OmSetup setup, bool asTested, int sessionMinutes)
        {
            // Returns a warning only for the as-tested exits of a present setup whose exits have
            // no stop; every other case returns null. The exits are computed the same way as the
            // card's, with the session length passed in.
            if (!asTested || setup == null) return null;
            OmMmExits exits = OmMmExits.From(setup, true, sessionMinutes);
            if (!exits.NoStop) return null;
            return "⚠ No stop: the test had none, so each position is held with no stop until its tested exit.";
        }
    }
}
