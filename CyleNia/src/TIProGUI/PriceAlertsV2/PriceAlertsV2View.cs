/*
 * Persists and restores the price-alert page's view settings in an XML node, turns a font-scale
 * resource and a line-spacing choice into size resources, and runs the overlay layers on top of
 * the page: the alert editor, appearance, dock picker and columns chooser. The editor keeps its
 * values in one draft (_draft). Box and button events copy into the draft, and ShowDraft paints
 * the draft back while _editorSyncing is raised, so those writes are not taken as edits. Saving is
 * a handshake: TrySave raises SaveRequested and holds the button off. The page then calls
 * CompleteSave, FailSave or ConfirmMakeRoom. A second flag, _syncing, plays the same part for the
 * settings and rail controls.
 */
using System;
using System.Collections.Generic;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.SymbolPlus;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using CyleNia.XML;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public partial class PriceAlertsV2View
    {
        #region The font everyone asked for

        private void ApplyFont()
        {
            // A missing, non-double or non-positive AppFontScale falls back to 1.0. A scale of
            // 1.25 gives 16.25 for the grid, 13.75 for small text and 17.5 for titles.
            object scale = this.Resources["AppFontScale"];
            double scaleD = (scale is double v && v > 0) ? v : 1.0;
            this.Resources["Pa.GridFontSize"] = 13.0 * scaleD;
            this.Resources["Pa.SmallFontSize"] = 11.0 * scaleD;
            this.Resources["Pa.TitleFontSize"] = 14.0 * scaleD;
            // Row height depends on the same scale, so it is worked out again here.
            ApplyLineSpacing();
        }

        #endregion

        #region Line spacing

        /// <summary>
        /// Normal is the starting value, and it is the one value SaveSettings leaves out of the
        /// XML.
        /// </summary>
        AlertLineSpacing _lineSpacing = AlertLineSpacing.Normal;

        public AlertLineSpacing LineSpacing
        {
            get { return _lineSpacing; }
            // The setter re-applies the row heights and ticks the matching radio button, even when
            // the value is unchanged.
            set
            {
                _lineSpacing = value;
                ApplyLineSpacing();
                SyncLineSpacing();
            }
        }

        private void ApplyLineSpacing()
        {
            object scale = this.Resources["AppFontScale"];
            double scaleD = (scale is double v && v > 0) ? v : 1.0;
            // Row minimum height comes from the spacing choice, the font scale and the symbol-plus
            // layout. The sparkline height is then derived from that row height.
            double height = AlertLineSpacings.MinHeight(_lineSpacing, scaleD, _plus.Layout);
            this.Resources["Pa.RowMinHeight"] = height;
            this.Resources["Pa.SparklineHeight"] = AlertLineSpacings.SparklineHeight(height);
        }

        #endregion

        #region Settings

        public void SaveSettings(System.Xml.XmlNode description)
        {
            _layout.Save(description);
            // COLUMN_MODE is written only for Manual. On load, a missing key therefore reads back
            // as the default mode.
            if (_columnMode == PriceAlertColumnMode.Manual)
                XmlHelper.SetProperty(description, "COLUMN_MODE", "MANUAL");
            _filter.Save(description);
            XmlHelper.SetProperty(description, "SORT_COLUMN", _sortColumn.Key);
            XmlHelper.SetProperty(description, "SORT_DESC", _sortDescending);
            _plus.Save(description);
            // Written only when not Normal. When the key is absent, LoadSettings passes "" to
            // AlertLineSpacings.Parse.
            if (_lineSpacing != AlertLineSpacing.Normal)
                XmlHelper.SetProperty(description, "LINE_SPACING", AlertLineSpacings.Name(_lineSpacing));
            // The rail pin is kept as two flags, because it has three states: open, collapsed, or
            // neither. They are written as bool.ToString text and joined again by
            // AlertRailState.PinFromSaved.
            XmlHelper.SetProperty(description, "RAIL_PINNED", (RailPin == AlertRailPin.Open).ToString());
            XmlHelper.SetProperty(description, "RAIL_PIN_COLLAPSED", (RailPin == AlertRailPin.Collapsed).ToString());
            string edge = AlertRailEdges.ToSaved(RailEdge);
            // A null from ToSaved means nothing is written for that setting.
            if (edge != null) XmlHelper.SetProperty(description, "RAIL_EDGE", edge);
            string display = AlertRailDisplays.ToSaved(RailDisplay);
            if (display != null) XmlHelper.SetProperty(description, "RAIL_DISPLAY", display);
            SaveMatrix(description);
        }

        public void LoadSettings(System.Xml.XmlNode description)
        {
            _layout.Load(description);

            // Matched ignoring case, so "manual" also selects Manual. Any other value, or none,
            // gives the enum's default.
            ColumnMode = string.Equals(
                XmlHelper.Property(description, "COLUMN_MODE", ""), "MANUAL",
                StringComparison.OrdinalIgnoreCase) ? PriceAlertColumnMode.Manual : default(PriceAlertColumnMode);

            _filter.Load(description);

            PriceAlertColumn column = PriceAlertColumns.Find(
                XmlHelper.Property(description, "SORT_COLUMN", ""));
            // An unknown column, or one with no SortKey, leaves the current sort as it is.
            if (column != null && column.SortKey != null)
            {
                _sortColumn = column;
                // When SORT_DESC is missing, the column's own first direction is used.
                _sortDescending = XmlHelper.Property(description, "SORT_DESC", column.FirstDescending);
            }

            // Goes through the property setter, so the row-height resources and radio buttons
            // update as well.
            LineSpacing = AlertLineSpacings.Parse(XmlHelper.Property(description, "LINE_SPACING", ""));
            SymbolPlus = SymbolPlusSettings.Load(description);
            RailPin = AlertRailState.PinFromSaved(
                XmlHelper.Property(description, "RAIL_PINNED", null),
                XmlHelper.Property(description, "RAIL_PIN_COLLAPSED", null));
            RailEdge = AlertRailEdges.FromSaved(XmlHelper.Property(description, "RAIL_EDGE", null));
            RailDisplay = AlertRailDisplays.FromSaved(XmlHelper.Property(description, "RAIL_DISPLAY", null));
            LoadMatrix(description);

            // The search box is filled with _syncing raised, so handlers that check the flag treat
            // it as a load rather than typing. A null filter text shows as empty.
            _syncing = true;
            SearchBox.Text = _filter.Text ?? "";
            _syncing = false;

            // ApplyView runs once, after every setting is in place, rather than once per setting.
            ApplyView();
        }

        private void RaiseDisplayChanged()
        {
            // With no subscribers nothing happens.
            if (DisplayChanged != null) DisplayChanged();
        }

        #endregion

        #region The one button that ever goes grey

        private void LockedButton_Click(object sender, RoutedEventArgs e)
        {
            // With no action set, the click does nothing.
            if (_lockedAction != null) _lockedAction();
        }

        #endregion

        #region The editor

        private void BuildEditor()
        {
            // The timer works as a one-shot debounce. The symbol box restarts it on each
            // keystroke, and the tick stops it first, so one quote request goes out after typing
            // pauses. An empty symbol asks for nothing.
            _quoteTimer.Tick += (s, e) =>
            {
                _quoteTimer.Stop();
                string symbol = _draft == null ? "" : _draft.CleanSymbol;
                if (symbol.Length > 0) QuoteWanted?.Invoke(symbol);
            };

            Style buttonStyle = (Style)FindResource("Mc.Button");
            // One button per preset percent. A preset of 5 reads "+5%", and one of -2.5 reads
            // "−2.5%" with a minus sign. The invariant culture keeps a '.' in the number.
            foreach (double percent in PresetPercents)
            {
                double chosen = percent;
                // Not focusable, so a click leaves keyboard focus in the price box.
                Button button = new Button
                {
                    Style = buttonStyle,
                    Content = (percent > 0 ? "+" : "−") + Math.Abs(percent).ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "%",
                    Padding = new Thickness(9.0, 3.0, 9.0, 3.0),
                    FontSize = 11.0,
                    Margin = new Thickness(0.0, 0.0, 6.0, 4.0),
                    Focusable = false,
                    ToolTip = "A price " + Math.Abs(percent).ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                        + "% " + (percent > 0 ? "above" : "below") + " the price now"
                };
                button.Click += (s, e) => ApplyPreset(chosen);
                _presetButtons.Add(button);
                PresetBar.Children.Add(button);
            }

            // TextChanged, not LostFocus: a box needs doing to all at once, and a
            // save pressed from the button must not be the thing that reads the last
            // keystroke.
            SymbolBox.TextChanged += (s, e) =>
            {
                // Writes made while OpenEditor or ShowDraft fill the boxes are skipped here.
                // Without this they would mark the draft as touched.
                if (_editorSyncing || _draft == null) return;
                ReadBoxes();
                // A new symbol means a new quote and, until it lands, no invented price.
                _draft.Current = null;
                _quoteTimer.Stop();
                _quoteTimer.Start();
                // A price the page already holds for the new symbol can replace the cleared one at
                // once, before the timer fires.
                OfferKnownQuote();
                Touched();
            };
            foreach (TextBox box in new[] { PriceBox, InvalidBox, ExpiryDateBox, ExpiryTimeBox, NotesBox })
                box.TextChanged += (s, e) => { if (!_editorSyncing && _draft != null) { ReadBoxes(); Touched(); } };
            AfterHoursBox.Click += (s, e) => { if (!_editorSyncing && _draft != null) { ReadBoxes(); Touched(); } };

            // These set the explicit choice. While a choice is null the draft works out the
            // direction itself, and DirectionLine explains that.
            RisesButton.Checked += (s, e) => { if (!_editorSyncing && _draft != null) { _draft.FromBelowChoice = true; Touched(); } };
            FallsButton.Checked += (s, e) => { if (!_editorSyncing && _draft != null) { _draft.FromBelowChoice = false; Touched(); } };
            LongButton.Checked += (s, e) => { if (!_editorSyncing && _draft != null) { _draft.LongAfterChoice = true; Touched(); } };
            ShortButton.Checked += (s, e) => { if (!_editorSyncing && _draft != null) { _draft.LongAfterChoice = false; Touched(); } };

            ExpNever.Checked += (s, e) => ChooseExpiry(ExpiryChoice.Never);
            ExpClose.Checked += (s, e) => ChooseExpiry(ExpiryChoice.Close);
            ExpWeek.Checked += (s, e) => ChooseExpiry(ExpiryChoice.Week);
            ExpCustom.Checked += (s, e) => ChooseExpiry(ExpiryChoice.Custom);

            StrategyButton.Click += (s, e) => OpenStrategyList();

            EditorCancel.Click += (s, e) => CloseEditor();
            EditorSave.Click += (s, e) => TrySave();
            EditorLayer.PreviewKeyDown += EditorLayer_PreviewKeyDown;

            // The notify controls are built last. BuildNotify sets them up itself.
            BuildNotify();
        }

        /// <summary>
        /// Open for a new alert. With a symbol it is that row's "new alert here";
        /// without one, the first selected row if there is exactly one.
        /// </summary>
        public void NewAlert(string symbol = null)
        {
            // Nothing opens while the page is locked.
            if (IsLocked) return;
            // Only a null symbol falls back to the selection. An explicit "" opens a blank editor
            // even with one row selected.
            if (symbol == null)
            {
                IList<PriceAlertRow> selected = SelectedRows;
                symbol = selected.Count == 1 ? selected[0].Symbol : "";
            }
            // A new draft takes the page defaults for after-hours and strategy.
            // StartingChoice(null) supplies the notify setting for an alert that has no row yet.
            PriceAlertDraft draft = PriceAlertDraft.ForNew(symbol, DefaultAfterHours, DefaultStrategy);
            draft.Notify = StartingChoice(null);
            OpenEditor(draft);
        }

        /// <summary>Open the box holding this alert's values, ready to be saved back.</summary>
        public void EditAlert(PriceAlertRow row)
        {
            if (IsLocked || row == null) return;
            PriceAlertDraft draft = PriceAlertDraft.FromAlert(row.Alert);
            draft.Notify = StartingChoice(row);
            OpenEditor(draft);
        }

        public PriceAlertDraft EditorDraft { get { return _draft; } }

        /// <summary>
        /// The open state is read from the layer's visibility, so it matches what the user sees.
        /// </summary>
        public bool IsEditorOpen { get { return EditorLayer.Visibility == Visibility.Visible; } }

        private void OpenEditor(PriceAlertDraft draft)
        {
            // Every per-editor flag is reset. This stops a save error or an in-flight save from a
            // previous draft carrying over.
            _draft = draft;
            _touched = false;
            _saveError = null;
            _saving = false;
            // All box writes below happen with the sync flag raised, so the TextChanged and
            // Checked handlers leave the draft alone. The flag is lowered before the quote and
            // display steps.
            _editorSyncing = true;

            EditorTitle.Text = draft.IsEdit ? "Edit price alert" : "New price alert";
            EditorSubtitle.Text = draft.IsEdit
                ? draft.Symbol + " · " + draft.OriginalState.ToString()
                : "Get told the moment a stock's price reaches your level.";

            SymbolBox.Text = draft.Symbol;
            PriceBox.Text = draft.PriceText;
            InvalidBox.Text = draft.InvalidText;
            ExpiryDateBox.Text = draft.ExpiryDateText;
            ExpiryTimeBox.Text = draft.ExpiryTimeText;
            NotesBox.Text = draft.Notes;
            AfterHoursBox.IsChecked = draft.AfterHours;
            ExpNever.IsChecked = draft.Expiry == ExpiryChoice.Never;
            ExpClose.IsChecked = draft.Expiry == ExpiryChoice.Close;
            ExpWeek.IsChecked = draft.Expiry == ExpiryChoice.Week;
            ExpCustom.IsChecked = draft.Expiry == ExpiryChoice.Custom;
            LoadNotify(draft);
            _editorSyncing = false;

            // The cached quote is shown first, then a fresh one is asked for once the layer is
            // visible. OfferQuote ignores answers that arrive while the layer is shut.
            OfferKnownQuote();
            ShowDraft();
            EditorLayer.Visibility = Visibility.Visible;

            if (draft.CleanSymbol.Length > 0) QuoteWanted?.Invoke(draft.CleanSymbol);
            // After the layer has laid out — focus before that lands nowhere.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // With no symbol the caret goes to the symbol box, otherwise to the price box with
                // its text selected for overwriting.
                TextBox focus = draft.CleanSymbol.Length == 0 ? SymbolBox : PriceBox;
                focus.Focus();
                focus.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        public void CloseEditor()
        {
            // Clearing _draft makes late quote answers, timer ticks and box events do nothing
            // until the editor opens again.
            EditorLayer.Visibility = Visibility.Collapsed;
            StrategyPopup.IsOpen = false;
            _quoteTimer.Stop();
            _draft = null;
            _saveError = null;
            _saving = false;
        }

        private void EditorScrim_MouseDown(object sender, MouseButtonEventArgs e) { }

        /// <summary>
        /// Escape shuts the strategy list, or else the editor. Enter saves, unless it
        /// lands in a box that takes new lines and Ctrl is not held.
        /// </summary>
        private void EditorLayer_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While the confirmation layer is showing, it owns the keyboard.
            if (ConfirmLayer.Visibility == Visibility.Visible) return;
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // Escape closes the strategy list first. A second Escape closes the editor.
                if (StrategyPopup.IsOpen) { StrategyPopup.IsOpen = false; return; }
                CloseEditor();
            }
            else if (e.Key == Key.Return)
            {
                // Only Ctrl on its own counts. Ctrl+Shift+Enter does not.
                bool defaultButtonOnly = Keyboard.Modifiers == ModifierKeys.Control;
                // True unless focus sits in a TextBox that accepts returns. Enter in a one-line
                // box, or outside any box, therefore saves.
                bool haveButton = (Keyboard.FocusedElement as TextBox)?.AcceptsReturn != true;
                if (defaultButtonOnly || haveButton)
                {
                    e.Handled = true;
                    // TrySave checks the button's enabled state itself, so Enter cannot save what
                    // the button would not.
                    TrySave();
                }
            }
        }

        #endregion

        #region Reading the boxes back into the draft

        private void ReadBoxes()
        {
            // Copies every box and the after-hours check into the draft at once. Callers must make
            // sure _draft is not null.
            _draft.Symbol = SymbolBox.Text;
            _draft.PriceText = PriceBox.Text;
            _draft.InvalidText = InvalidBox.Text;
            _draft.ExpiryDateText = ExpiryDateBox.Text;
            _draft.ExpiryTimeText = ExpiryTimeBox.Text;
            _draft.Notes = NotesBox.Text;
            _draft.AfterHours = AfterHoursBox.IsChecked == true;
            ReadNotify();
        }

        private void Touched()
        {
            _touched = true;
            // Any edit clears a server save error, because that error described the values as they
            // were before the edit.
            _saveError = null;
            ShowDraft();
        }

        /// <summary>"Custom" with nothing typed fills in the next market close so the box is not empty when it is read.</summary>
        private void ChooseExpiry(ExpiryChoice choice)
        {
            if (_editorSyncing || _draft == null) return;
            _draft.Expiry = choice;
            if (choice == ExpiryChoice.Custom
                && string.IsNullOrWhiteSpace(ExpiryDateBox.Text) && string.IsNullOrWhiteSpace(ExpiryTimeBox.Text))
            {
                // The suggestion comes from the draft's clock and today's market close. It is
                // written in the current culture's short date and short time formats.
                DateTime suggested = PriceAlertDraft.DefaultExpiry(PriceAlertDraft.Clock(),
                    PriceAlertDraft.MarketCloseToday());
                // The sync flag stops the two box writes from each running ReadBoxes and Touched.
                // One ReadBoxes follows instead.
                _editorSyncing = true;
                ExpiryDateBox.Text = suggested.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
                ExpiryTimeBox.Text = suggested.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
                _editorSyncing = false;
                ReadBoxes();
            }
            Touched();
        }

        private void ApplyPreset(double percent)
        {
            // Presets need a current price, because the level is a percent of that price.
            if (_draft == null || !_draft.Current.HasValue) return;
            double value = PriceAlertDraft.Preset(_draft.Current.Value, percent);
            // Up to four decimals with no trailing zeros, so 101.5 shows as "101.5". This write
            // raises TextChanged, which reads the boxes and marks the draft touched.
            PriceBox.Text = value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture);
            PriceBox.CaretIndex = PriceBox.Text.Length;
        }

        #endregion

        #region Quotes

        /// <summary>
        /// The asker's answer. An answer for any symbol but the one in the box, or for a
        /// box that is shut, is somebody else's.
        /// </summary>
        public void OfferQuote(string symbol, PriceQuote quote)
        {
            // Answers that arrive after the editor closed, or for a symbol no longer in the box,
            // are dropped.
            if (_draft == null || EditorLayer.Visibility != Visibility.Visible) return;
            if (!string.Equals(symbol, _draft.CleanSymbol, StringComparison.OrdinalIgnoreCase)) return;
            _editorQuote = quote;
            // A missing or non-positive price is stored as no price, which disables the presets.
            _draft.Current = quote == null || !quote.Price.HasValue || quote.Price.Value <= 0 ? (double?)null : quote.Price;
            ShowDraft();
        }

        /// <summary>An answer this page already has, asked of nobody.</summary>
        private void OfferKnownQuote()
        {
            // The old quote is cleared first, so a previous symbol's company and change are not
            // shown. When the book has nothing, Current is left as it was.
            _editorQuote = null;
            if (_draft == null) return;
            PriceQuote known = _book.QuoteFor(_draft.CleanSymbol);
            if (known != null)
            {
                _editorQuote = known;
                _draft.Current = known.Price == null || known.Price.Value <= 0 ? (double?)null : known.Price;
            }
        }

        private void ShowDraft()
        {
            if (_draft == null) return;
            // The previous flag value is restored in finally. This keeps the flag raised when
            // ShowDraft runs inside another synced write, and restores it even if a step throws.
            bool previous = _editorSyncing;
            _editorSyncing = true;
            try
            {
                // Setting IsChecked raises Checked. The raised flag stops those handlers from
                // turning the inferred direction into an explicit choice.
                RisesButton.IsChecked = _draft.FromBelow;
                FallsButton.IsChecked = !_draft.FromBelow;
                LongButton.IsChecked = _draft.LongAfter;
                ShortButton.IsChecked = !_draft.LongAfter;
                ExpiryCustomRow.Visibility = _draft.Expiry == ExpiryChoice.Custom ? Visibility.Visible : Visibility.Collapsed;

                foreach (Button preset in _presetButtons) preset.IsEnabled = _draft.Current.HasValue;
                StrategyButton.Content = StrategyTitleOf(_draft.Strategy);
                QuoteText.Text = QuoteLine();
                PriceHint.Text = PriceLine();
                DirectionNote.Text = DirectionLine();
                ExpiryNote.Text = ExpiryLine();
                SentenceText.Text = _draft.Sentence.Length > 0 ? _draft.Sentence
                    : "Choose a symbol and a price, and the alert is described here.";
                ShowNotify();

                string warning = _draft.Warning;
                WarningText.Text = warning ?? "";
                WarningText.Visibility = warning == null ? Visibility.Collapsed : Visibility.Visible;

                List<string> problems = _draft.Problems();
                // A server error wins. Otherwise the first problem is shown, but only after the
                // user has edited, so a fresh editor is not shown as invalid.
                string shown = _saveError ?? (_touched && problems.Count > 0 ? problems[0] : null);
                ProblemText.Text = shown ?? "";
                ProblemText.Visibility = shown == null ? Visibility.Collapsed : Visibility.Visible;

                // Save stays off while any problem remains or a save is in flight.
                EditorSave.IsEnabled = problems.Count == 0 && !_saving;
                EditorSave.Content = _draft.IsEdit ? "Save changes" : "Save alert";
                // Only edits of alerts that are not Working get the note, because saving puts them
                // back to work.
                EditorNote.Text = _draft.IsEdit && _draft.OriginalState != PriceAlertState.Working
                    ? "This alert is " + _draft.OriginalState.ToString().ToLowerInvariant() + ". Saving it puts it back to work."
                    : "";
            }
            finally { _editorSyncing = previous; }
        }

        private string QuoteLine()
        {
            if (_draft.CleanSymbol.Length == 0) return "";
            // Shown until both a quote and a usable price exist. An empty symbol shows nothing.
            if (_editorQuote == null || !_draft.Current.HasValue) return "Looking for a price…";
            string line = "";
            if (!string.IsNullOrEmpty(_editorQuote.Company)) line += _editorQuote.Company + "   ";
            line += "$" + PriceAlertText.Price(_draft.Current.Value);
            // The change figures are added only when both the dollar and the percent values are
            // present.
            if (_editorQuote.ChangeDollars.HasValue && _editorQuote.ChangePercent.HasValue)
                line += "   " + PriceAlertText.Signed(_editorQuote.ChangeDollars.Value) + " ("
                    + PriceAlertText.SignedPercent(_editorQuote.ChangePercent.Value) + ")";
            return line;
        }

        private string PriceLine()
        {
            var price = _draft.Price;
            // Blank when there is no positive target price or no current price. This also keeps
            // the division away from a missing current value.
            if (!price.HasValue || price.Value <= 0 || !_draft.Current.HasValue) return "";
            // Distance from the price now as a percent: a target of 110 against 100 gives +10, and
            // 90 gives -10.
            double percent = (price.Value - _draft.Current.Value) / _draft.Current.Value * 100.0;
            return PriceAlertText.SignedPercent(percent) + " from the price now";
        }

        private string DirectionLine()
        {
            // An explicit direction needs no explanation. The note appears only when the draft
            // inferred the direction and has both prices to infer it from.
            if (_draft.FromBelowChoice.HasValue) return "";
            if (!_draft.Price.HasValue || !_draft.Current.HasValue) return "";
            return "Worked out from the price now: the level is " + (_draft.FromBelow ? "above" : "below")
                + " it. Pick the other way if you mean it.";
        }

        private string ExpiryLine()
        {
            var expires = _draft.ExpiresAt;
            // Never has its own message even though it has no expiry time. Other choices stay
            // blank until ExpiresAt resolves.
            if (_draft.Expiry == ExpiryChoice.Never) return "The alert waits until it fires or you delete it.";
            if (!expires.HasValue) return "";
            return "Expires " + PriceAlertText.Moment(expires.Value, PriceAlertDraft.Clock()) + ".";
        }

        /// <summary>The saved name's title, or the name itself for a strategy this computer no longer has.</summary>
        private static string StrategyTitleOf(string name)
        {
            // No strategy shows as "None". A name with no title is shown raw, so a saved choice is
            // still visible.
            if (string.IsNullOrEmpty(name)) return "None";
            string title = PriceAlertStrategies.TitleOf(name);
            if (!string.IsNullOrEmpty(title)) return title;
            return name;
        }

        private void OpenStrategyList()
        {
            if (_draft == null) return;
            // The list is rebuilt on every open, so choices and the highlight reflect the current
            // draft.
            StrategyList.Children.Clear();
            foreach (var choice in PriceAlertStrategies.Choices())
            {
                var chosen = choice;
                Button row = new Button
                {
                    Content = choice.Value,
                    Style = (Style)FindResource("Pa.Row")
                };
                // A null strategy is compared as "", so a choice with an empty key is highlighted
                // when there is no strategy.
                if (choice.Key == (_draft.Strategy ?? ""))
                    row.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
                // Picking a row closes the list before updating the draft, and Touched repaints
                // the strategy button.
                row.Click += (s, e) =>
                {
                    StrategyPopup.IsOpen = false;
                    _draft.Strategy = chosen.Key;
                    Touched();
                };
                StrategyList.Children.Add(row);
            }
            // The popup is at least as wide as the button it drops from.
            StrategyPopup.MinWidth = StrategyButton.ActualWidth;
            StrategyPopup.IsOpen = true;
        }

        #endregion

        #region Saving

        private void TrySave()
        {
            // Enter calls this directly, so the enabled check is repeated here. It blocks invalid
            // drafts and a second save while one is in flight.
            if (_draft == null || !EditorSave.IsEnabled) return;
            // The boxes are read once more so the latest keystroke is in the draft.
            ReadBoxes();
            // An invalid draft marks itself touched, so the first problem appears even if nothing
            // was edited.
            if (!_draft.IsValid) { _touched = true; ShowDraft(); return; }

            PriceAlertSave save = new PriceAlertSave
            {
                Alert = _draft.ToLimitAlert(),
                IsNew = !_draft.IsEdit,
                Draft = _draft
            };
            // With no listener nothing is sent, and the editor simply closes.
            if (SaveRequested == null) { CloseEditor(); return; }
            // Save stays disabled until CompleteSave, FailSave or the confirmation's cancel path
            // clears _saving.
            _saving = true;
            EditorSave.IsEnabled = false;
            SaveRequested(save);
        }

        /// <summary>The reply came back and moved the data. The box closes; the page is where the answer is.</summary>
        public void CompleteSave(PriceAlertSave save)
        {
            CloseEditor();
            // The toast reads "sent" for a new alert and "saved" for an edit. It shows the symbol,
            // the lower-cased direction, the price and any notify note.
            ShowToast((save.IsNew ? "Price alert sent: " : "Price alert saved: ")
                + save.Alert.Symbol + " " + PriceAlertText.Direction(save.Alert.IsLong).ToLowerInvariant()
                + " $" + PriceAlertText.Price(save.Alert.Price)
                + NotifyToastNote(save));
        }

        /// <summary>Ours again, with the server's reason under the boxes and nothing changed on the page.</summary>
        public void FailSave(PriceAlertSave save, string message)
        {
            // The message replaces the first problem under the boxes until the next edit. Clearing
            // _saving lets Save come back if the draft has no problems.
            _saveError = message;
            _saving = false;
            ShowDraft();
        }

        /// <summary>The oldest alert there is to name beside the limit already reached, or "".</summary>
        public void ConfirmMakeRoom(string oldest, Action proceed)
        {
            // The oldest alert's name, when given, goes between commas in the question. Declining
            // clears _saving, and repaints only if the editor is still open.
            ShowConfirm(
                "You are at the limit",
                "You have the most price alerts an account can have (" + MaxAlerts.ToString() + "). Delete the oldest one"
                + (string.IsNullOrEmpty(oldest) ? "" : ", " + oldest + ",")
                + " to make room for this one?",
                "Delete it and continue",
                proceed,
                () => { _saving = false; if (_draft != null) ShowDraft(); },
                true);
        }

        #endregion

        #region The pin and the rest
        #region accessors for RailStrip

        public Button NewButtonControl { get { return NewButton; } }
        public Button ColumnsButtonControl { get { return ColumnsButton; } }

        public string ActionsSummary
        {
            get { return AwRail.GetDescription(btnRailSound); }
            // A null summary is stored as "".
            set { AwRail.SetDescription(btnRailSound, value ?? ""); }
        }

        public bool Pinned
        {
            get { return PinnedBox.IsChecked == true; }
            set
            {
                // Restores the previous flag rather than clearing it, so a set made during another
                // sync leaves that sync's flag raised.
                bool previous = _syncing;
                _syncing = true;
                PinnedBox.IsChecked = value;
                _syncing = previous;
            }
        }

        private void BuildMore()
        {

            Style recent = (Style)FindResource("Mc.PillSmall");
            BuildThemeControls(recent);
            ColorsClose.Click += (s, e) => CloseColors();
            // Each radio's Tag holds the spacing name that Parse reads. The _syncing check stops
            // SyncLineSpacing's own ticks from choosing again.
            foreach (RadioButton spacing in new[] { spacingRoomy, spacingNormal, spacingCompact, spacingTight })
            {
                RadioButton chosen = spacing;
                chosen.Checked += (s, e) =>
                {
                    if (!_syncing) ChooseLineSpacing(AlertLineSpacings.Parse((string)chosen.Tag));
                };
            }
            PinnedBox.Click += (s, e) =>
            {
                // PinnedChanged is raised only by a user click, never while settings are being
                // synced.
                if (!_syncing) PinnedChanged?.Invoke(PinnedBox.IsChecked == true);
            };
        }

        #endregion

        #region Appearance

        public bool IsColorsOpen
        {
            get { return ColorsLayer.Visibility == Visibility.Visible; }
        }

        public void ShowColors()
        {
            // Set before the layer is shown, together with re-syncing the theme and spacing
            // controls, so they match the current state when it opens.
            _scopeOwnChoice = true;
            SyncTheme();
            SyncLineSpacing();
            ColorsLayer.Visibility = Visibility.Visible;
        }

        private void CloseColors()
        {
            ColorsLayer.Visibility = Visibility.Collapsed;
        }

        private void ColorsScrim_MouseDown(object sender, MouseButtonEventArgs e)
        {
            CloseColors();
        }

        private void SyncLineSpacing()
        {
            // Ticks exactly one radio under the flag, so their Checked handlers do not call
            // ChooseLineSpacing.
            bool previous = _syncing;
            _syncing = true;
            spacingRoomy.IsChecked = _lineSpacing == AlertLineSpacing.Roomy;
            spacingNormal.IsChecked = _lineSpacing == AlertLineSpacing.Normal;
            spacingCompact.IsChecked = _lineSpacing == AlertLineSpacing.Compact;
            spacingTight.IsChecked = _lineSpacing == AlertLineSpacing.Tight;
            _syncing = previous;
        }

        private void ChooseLineSpacing(AlertLineSpacing spacing)
        {
            // Picking the spacing already in use does nothing and raises no DisplayChanged.
            if (_lineSpacing == spacing) return;
            LineSpacing = spacing;
            RaiseDisplayChanged();
        }

        #endregion

        #endregion

        #region Send to Mine, and send the other copy

        public event Action<DockMenuItem> DockChosen;

        public void ShowDockPicker(string status, IReadOnlyList<DockMenuItem> items)
        {
            DockStatus.Text = status ?? "";
            DockChoices.Children.Clear();
            // Headings are inserted whenever an item's group differs from the previous item's.
            // Items are expected in group order, since interleaved groups would repeat a heading.
            DockGroup? seenGroup = null;
            foreach (DockMenuItem item in items)
            {
                if (seenGroup != item.Group)
                {
                    DockChoices.Children.Add(new TextBlock
                    {
                        Text = (item.Group == DockGroup.Move ? "MOVE THIS WINDOW" : "COPY THIS WINDOW"),
                        Style = (Style)FindResource("Mc.SectionLabel"),
                        Margin = new Thickness(0, seenGroup == null ? 0 : 12, 0, 6)
                    });
                    seenGroup = item.Group;
                }
                DockMenuItem chosen = item; // the event keeps the item it is about, not the loop's last
                Button row = new Button { Content = item.Label, Style = (Style)FindResource("Pa.Row") };
                row.Click += (s, e) =>
                {
                    // The picker closes before the event is raised, so a handler that opens
                    // another layer is not covered by this one.
                    CloseDockPicker();
                    DockChosen?.Invoke(chosen);
                };
                DockChoices.Children.Add(row);
            }
            DockLayer.Visibility = Visibility.Visible;
        }

        private void CloseDockPicker()
        {
            DockLayer.Visibility = Visibility.Collapsed;
        }

        private void DockCancel_Click(object sender, RoutedEventArgs e) { CloseDockPicker(); }
        private void DockScrim_MouseDown(object sender, MouseButtonEventArgs e) { CloseDockPicker(); }

        #endregion

        #region Columns
        #region Choosing which columns this widget shows, and where

        private void BuildColumnsChooser()
        {
            ColumnsButton.Click += (s, e) => OpenColumns();
            ColumnsDone.Click += (s, e) => CloseColumns();
            ColumnsReset.Click += (s, e) =>
            {
                _choosing.Reset();
                ColumnsChanged();
            };
        }

        public bool IsColumnsOpen
        {
            get { return ColumnsLayer.Visibility == Visibility.Visible; }
        }

        public void OpenColumns()
        {
            // The chooser edits a copy of the layout, and Reset resets only that copy.
            _choosing = _layout.Clone();
            ShowColumnRows();
            // The card fits the page with 32 spare but is never under 240. A height of 600 gives
            // 568, and a height of 200 gives 240.
            ColumnsCard.MaxHeight = Math.Max(240, ActualHeight - 32);
            ColumnsLayer.Visibility = Visibility.Visible;
        }

        private void CloseColumns()
        {
            // Only hides the layer. It does not touch _choosing or _layout.
            ColumnsLayer.Visibility = Visibility.Collapsed;
        }
        #endregion
        #endregion
    }
}
