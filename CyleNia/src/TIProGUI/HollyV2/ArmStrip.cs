/*
 * Builds and drives the arming bar for one list: a size box, a two-way Shares/Dollars segment,
 * account and side dropdowns, a status line, a Start/Stop button, and a gear popup holding the
 * Money Machine limits. Each user edit is parsed, written into the shared ArmStripModel, announced
 * through Edited, and then mirrored back by Refresh. Refresh is the one place that pushes model
 * state into the controls and recolors the bar for the armed or unarmed state. Start only raises
 * StartRequested so the host can arm. Stop disarms through the model and the sink directly, then
 * raises Disarmed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Effects;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The per-list bar where arming lives: arm size, Shares|Dollars,
    /// Account, side (Follow / Long / Short), the Money Machine limits behind its
    /// gear, the armed status, and the Start/Stop button.</summary>
    public sealed class ArmStrip : UserControl
    {
        /// <summary>
        /// _model is the state every edit writes to and Refresh reads from. _sink supplies the
        /// account list and is passed into the model's status and disarm calls.
        /// </summary>
        private readonly ArmStripModel _model;
        private readonly IArmSink _sink;

        // The segment uses RadioButtons, exclusive because both group by THIS strip.
        private readonly RadioButton _shares;
        private readonly RadioButton _dollars;
        /// <summary>
        /// True only while Refresh sets the unit radios, so their Checked handlers skip EditUnits
        /// and a programmatic update is not treated as a user edit.
        /// </summary>
        private bool _syncing;

        public ArmStrip(ArmStripModel model, IArmSink sink)
        {
            _model = model;
            _sink = sink;
            _shares = new RadioButton { Content = "Shares", GroupName = "ArmUnits" + GetHashCode() };
            _dollars = new RadioButton { Content = "Dollars", GroupName = "ArmUnits" + GetHashCode() };
            Build();
            // Refresh runs after Build, so the size text, unit radios, dropdowns, status and Start
            // button reflect the model from the first paint.
            Refresh();
        }

        public ArmStripModel Model => _model;
        public IArmSink Sink => _sink;

        public event Action StartRequested;
        public event Action Disarmed;
        public event Action Edited;

        // Accessors so a host can place these controls itself.
        public System.Windows.Controls.Button StartButton => _start;
        public System.Windows.Controls.Button GearButton => _gear;
        public System.Windows.Controls.TextBlock StatusControl => _status;
        public System.Windows.Controls.TextBox SizeBox => _size;
        public DropdownButton AccountButton => _account;
        public DropdownButton SideButton => _side;
        public Popup GearPopup => _gearPopup;
        public System.Collections.Generic.IReadOnlyList<System.Windows.Controls.TextBox> GearFields =>
            new System.Windows.Controls.TextBox[] { _maxPositions, _stopPercent, _takeProfit };
        public System.Windows.Controls.CheckBox SendBpBox => _sendBp;

        public Func<int> SignalsInScope { get; set; } = () => 0;

        // ---- layout ----------------------------------------------------------
        private readonly Border _frame = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 5, 12, 5)
        };
        private readonly TextBox _size = new TextBox { Width = 74, VerticalAlignment = VerticalAlignment.Center };
        private readonly DropdownButton _account = new DropdownButton { Caption = "Account" };
        private readonly DropdownButton _side = new DropdownButton { Caption = "Side" };
        private readonly TextBlock _status = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis
        };
        private readonly Button _start = new Button();
        private readonly Button _gear = new Button();
        private readonly Popup _gearPopup = new Popup
        {
            StaysOpen = false,
            AllowsTransparency = true,
            Placement = PlacementMode.Top,
            PopupAnimation = PopupAnimation.None
        };
        private readonly TextBox _maxPositions = new TextBox();
        private readonly TextBox _stopPercent = new TextBox();
        private readonly TextBox _takeProfit = new TextBox();
        private readonly CheckBox _sendBp = new CheckBox { Content = "Send fills to Brokerage Plus Money Machine" };
        private readonly TextBlock _gearTitle = new TextBlock();

        private void Build()
        {
            // The two style dictionaries are merged before anything else because the FindResource
            // calls below look up styles such as Mc.SmallInput and Hy.Seg, and FindResource throws
            // when a key cannot be found.
            Resources.MergedDictionaries.Add(new ModernControlStyles());
            Resources.MergedDictionaries.Add(new HollyStyles());
            // These frame brushes are the unarmed look; Refresh sets them again for the current
            // armed state.
            _frame.SetResourceReference(Border.BackgroundProperty, "ChromeBrush");
            _frame.SetResourceReference(Border.BorderBrushProperty, "LineBrush");

            var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            var chip = new Border
            {
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(6, 1, 6, 1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            chip.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
            var chipText = new TextBlock { Text = "MM", FontWeight = FontWeights.ExtraBold };
            chipText.SetResourceReference(TextBlock.ForegroundProperty, "AccentFgBrush");
            HollyTheme.Size(chipText, TextBlock.FontSizeProperty, "Small");
            chip.Child = chipText;
            left.Children.Add(chip);
            left.Children.Add(Label("Arm"));
            _size.Style = (Style)FindResource("Mc.SmallInput");
            _size.Width = 74;
            _size.Padding = new Thickness(6, 2, 6, 2);
            _size.Margin = new Thickness(0, 0, 6, 0);
            SelectAllBehavior.SetOnEdit(_size, true);
            // The size box commits when it loses focus or on Enter. Enter also clears keyboard
            // focus, because Refresh leaves the box's text alone while the box holds focus.
            _size.LostFocus += (s, e) => EditSize();
            _size.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return) { EditSize(); Keyboard.ClearFocus(); }
            };
            left.Children.Add(_size);

            var unitsSeg = (Style)FindResource("Hy.Seg");
            var units = new Border
            {
                CornerRadius = new CornerRadius(7), BorderThickness = new Thickness(1),
                Padding = new Thickness(2), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center
            };
            units.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            units.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            var unitsRow = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var radio in new[] { _shares, _dollars })
            {
                if (unitsSeg != null) radio.Style = unitsSeg;
                // Only Checked is handled. When the user picks the other radio, the newly checked
                // one fires and EditUnits reads which of the two is checked.
                radio.Checked += (s, e) => { if (!_syncing) EditUnits(); };
                unitsRow.Children.Add(radio);
            }
            units.Child = unitsRow;
            left.Children.Add(units);

            _account.SetChoices(_sink.Accounts);
            // The starting account is the model's account when the sink lists it, otherwise the
            // sink's first account; with an empty account list, the model's value is used as is.
            _account.Chosen = _sink.Accounts.Count > 0
                ? (Contains(_sink.Accounts, _model.Account) ? _model.Account : _sink.Accounts[0])
                : _model.Account;
            // A pick writes the account to the model, then raises Edited and calls Refresh, the
            // same edit-then-sync order every control in the strip follows.
            _account.ChoiceMade += choice => { _model.Account = choice; Edited?.Invoke(); Refresh(); };
            left.Children.Add(_account);

            _side.SetChoices(new[] { ArmStripModel.SideText(ArmSide.Follow), ArmStripModel.SideText(ArmSide.Long), ArmStripModel.SideText(ArmSide.Short) });
            _side.ChoiceMade += choice =>
            {
                // The picked text is matched against the literals Long and Short; any other text,
                // including the Follow entry, maps to ArmSide.Follow.
                _model.Side = choice == "Long" ? ArmSide.Long : choice == "Short" ? ArmSide.Short : ArmSide.Follow;
                Edited?.Invoke(); Refresh();
            };
            left.Children.Add(_side);

            // Right: the Start button and the gear.
            var right = new StackPanel
            {
                Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
            };
            _start.Padding = new Thickness(12, 3, 12, 3);
            _start.Cursor = Cursors.Hand;
            // Not focusable, so clicking Start does not pull focus away from another input.
            _start.Focusable = false;
            HollyTheme.Size(_status, TextBlock.FontSizeProperty, "Small");
            _start.MinWidth = 78;
            _start.FontWeight = FontWeights.Bold;
            HollyTheme.Size(_start, FontSizeProperty, "Small");
            _start.Click += (s, e) => OnStartOrStop();
            right.Children.Add(_start);
            _gear.Style = (Style)FindResource("Hy.IconButton");
            _gear.SetResourceReference(TagProperty, "Hy.Icon.Gear");
            _gear.Margin = new Thickness(6, 0, 0, 0);
            _gear.ToolTip = "Money Machine limits for this list";
            _gear.Click += (s, e) => OpenGear();
            right.Children.Add(_gear);
            _status.Margin = new Thickness(4, 0, 12, 0);

            // Order matters here. Right and left are docked first, and _status is added last, so
            // it fills the space between them because LastChildFill is true; its ellipsis trimming
            // then shortens long status text.
            var dock = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(right, Dock.Right);
            DockPanel.SetDock(left, Dock.Left);
            dock.Children.Add(right);
            dock.Children.Add(left);
            dock.Children.Add(_status);
            _frame.Child = dock;
            Content = _frame;

            // The limits popup is assembled once here; OpenGear only refills its fields.
            BuildGear();
        }

        private static bool Contains(IReadOnlyList<string> list, string value)
        {
            // Plain string equality, so a null value matches a null entry.
            for (int i = 0; i < list.Count; i++) if (list[i] == value) return true;
            return false;
        }

        /// <summary>
        /// Makes the small muted caption that sits before an input, such as the Arm text before the
        /// size box.
        /// </summary>
        private TextBlock Label(string text)
        {
            var block = new TextBlock
            {
                Text = text, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
            };
            block.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            HollyTheme.Size(block, TextBlock.FontSizeProperty, "Micro");
            return block;
        }

        // ---- the Money Machine limits popup ------------------------------

        private void BuildGear()
        {
            // Two columns: names take the remaining width, and inputs sit in an auto column at a
            // fixed width of 80.
            var panel = new Grid { Margin = new Thickness(14) };
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _gearTitle.FontWeight = FontWeights.ExtraBold;
            HollyTheme.Size(_gearTitle, TextBlock.FontSizeProperty, "Title");
            _gearTitle.Margin = new Thickness(0, 0, 0, 10);
            _gearTitle.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            // Each tuple pairs a visible label with its text box. The loop places pair i on grid
            // row i + 1, below the title in row 0.
            var fields = new[]
            {
                ("Max positions", _maxPositions), ("Stop %", _stopPercent), ("Take profit % (optional)", _takeProfit)
            };
            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetColumnSpan(_gearTitle, 2);
            panel.Children.Add(_gearTitle);
            for (int i = 0; i < fields.Length; i++)
            {
                panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock
                {
                    Text = fields[i].Item1, VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 18, 7)
                };
                name.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                HollyTheme.Size(name, TextBlock.FontSizeProperty, "Small");
                Grid.SetRow(name, i + 1);
                panel.Children.Add(name);
                fields[i].Item2.Style = (Style)FindResource("Mc.SmallInput");
                fields[i].Item2.Width = 80;
                fields[i].Item2.Padding = new Thickness(6, 2, 6, 2);
                fields[i].Item2.Margin = new Thickness(0, 0, 0, 7);
                SelectAllBehavior.SetOnEdit(fields[i].Item2, true);
                Grid.SetRow(fields[i].Item2, i + 1);
                Grid.SetColumn(fields[i].Item2, 1);
                panel.Children.Add(fields[i].Item2);
            }

            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            _sendBp.Style = (Style)FindResource("Mc.Check");
            _sendBp.Margin = new Thickness(0, 4, 0, 10);
            // Rows 4 and 5 follow from one title row plus the three field rows, so adding a field
            // means moving these indices too.
            Grid.SetRow(_sendBp, 4);
            Grid.SetColumnSpan(_sendBp, 2);
            panel.Children.Add(_sendBp);

            panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var done = new Button
            {
                Content = "Done", Style = (Style)FindResource("Mc.PrimaryButton"),
                HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(18, 5, 18, 5),
                Cursor = Cursors.Hand
            };
            // Done only closes the popup; the Closed handler below is what applies the values.
            done.Click += (s, e) => _gearPopup.IsOpen = false;
            Grid.SetRow(done, 5);
            Grid.SetColumnSpan(done, 2);
            panel.Children.Add(done);

            var frame = new Border
            {
                CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1),
                Margin = new Thickness(6), MinWidth = 300, Child = panel,
                Effect = new DropShadowEffect { BlurRadius = 18, ShadowDepth = 4, Opacity = 0.5 }
            };
            frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            frame.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
            _gearPopup.Child = frame;
            _gearPopup.PlacementTarget = _gear;
            // Closed fires for Done and for a click outside, because StaysOpen is false, so either
            // way the typed limits go through ApplyGear.
            _gearPopup.Closed += (s, e) => ApplyGear();
        }

        private void OpenGear()
        {
            // Each opening reloads the fields from the model, so text that failed to parse last
            // time is replaced by the stored value.
            _gearTitle.Text = "Money Machine · " + _model.Title;
            _maxPositions.Text = _model.Limits.MaxPositions.ToString(CultureInfo.InvariantCulture);
            // The 0.## format keeps at most two decimals and drops trailing zeros: 2.5 shows as
            // 2.5, 3.333 as 3.33, and 4.0 as 4.
            _stopPercent.Text = _model.Limits.StopPercent.ToString("0.##", CultureInfo.InvariantCulture);
            // A null take profit shows as an empty box, and ApplyGear reads an empty box back as
            // null.
            _takeProfit.Text = _model.Limits.TakeProfitPercent.HasValue
                ? _model.Limits.TakeProfitPercent.Value.ToString("0.##", CultureInfo.InvariantCulture)
                : "";
            _sendBp.IsChecked = _model.Limits.SendToBrokeragePlus;
            _gearPopup.IsOpen = true;
        }

        /// <summary>
        /// Writes the gear fields into the model's limits object in place. It runs when the popup
        /// closes, and it is public, so a host can also call it directly.
        /// </summary>
        public void ApplyGear()
        {
            var limits = _model.Limits;
            // Max positions and stop percent keep their previous values when the text does not
            // parse with the invariant culture. For example, a stop of 2,5 fails because Float
            // style does not allow commas.
            if (int.TryParse((_maxPositions.Text ?? "").Trim(), NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int maxPositions))
                limits.MaxPositions = maxPositions;
            if (double.TryParse((_stopPercent.Text ?? "").Trim(), NumberStyles.Float,
                CultureInfo.InvariantCulture, out double stop))
                limits.StopPercent = stop;
            string takeProfit = (_takeProfit.Text ?? "").Trim();
            // Take profit behaves differently: blank or unparseable text clears it to null rather
            // than keeping the old value.
            limits.TakeProfitPercent = takeProfit.Length > 0
                && double.TryParse(takeProfit, NumberStyles.Float, CultureInfo.InvariantCulture, out double tp)
                ? (double?)tp : null;
            limits.SendToBrokeragePlus = _sendBp.IsChecked == true;
            // Clamp runs after every field is assigned and before Edited, so listeners see the
            // limits as the model leaves them.
            limits.Clamp();
            Edited?.Invoke();
            Refresh();
        }

        // ---- behavior ----------------------------------------------------

        private void EditSize()
        {
            // Thousands commas and a dollar sign are stripped, so $1,500 parses as 1500.
            string text = (_size.Text ?? "").Replace(",", "").Replace("$", "").Trim();
            // A zero, negative or unparseable size leaves the model unchanged, yet Edited still
            // fires and Refresh still runs.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double size) && size > 0)
                _model.Size = size;
            Edited?.Invoke();
            Refresh();
        }

        private void EditUnits()
        {
            // Anything other than Shares being checked maps to Dollars, so the model always gets
            // one of the two units.
            _model.Units = _shares.IsChecked == true ? ArmUnits.Shares : ArmUnits.Dollars;
            Edited?.Invoke();
            Refresh();
        }

        /// <summary>Start asks the host to arm this list; an armed list's button
        /// reads "Stop" and disarms it.</summary>
        private void OnStartOrStop()
        {
            // An armed list disarms right here through the model and sink. The strip refreshes
            // before Disarmed fires, so listeners see the updated bar.
            if (_model.Armed)
            {
                _model.Disarm(_sink);
                Refresh();
                Disarmed?.Invoke();
                return;
            }
            // Arming is left to whoever handles StartRequested; this branch changes no state and
            // does not refresh.
            StartRequested?.Invoke();
        }

        /// <summary>
        /// The single model-to-view sync. Every edit handler ends here, and a host can call it
        /// after changing the model itself.
        /// </summary>
        public void Refresh()
        {
            _syncing = true;
            // N0 with the invariant culture shows 1500 as 1,500 and rounds 1500.6 to 1,501.
            if (!_size.IsKeyboardFocused) _size.Text = _model.Size.ToString("N0", CultureInfo.InvariantCulture);
            // Both IsChecked writes happen while _syncing is set, so the Checked event they raise
            // does not loop back into EditUnits and Edited.
            _shares.IsChecked = _model.Units == ArmUnits.Shares;
            _dollars.IsChecked = _model.Units == ArmUnits.Dollars;
            _account.Chosen = _model.Account;
            _side.Chosen = ArmStripModel.SideText(_model.Side);
            _syncing = false;

            // Everything below depends only on the armed flag: gain brushes for the status and
            // frame when armed, loss brushes for the Stop button, and accent and muted brushes
            // otherwise.
            bool armed = _model.Armed;
            _status.Text = _model.StatusText(_sink);
            _status.SetResourceReference(TextBlock.ForegroundProperty, armed ? "GainBrush" : "TextMutedBrush");
            _status.FontWeight = armed ? FontWeights.SemiBold : FontWeights.Normal;
            _start.Content = armed ? "■ Stop" : "▶ Start";
            // A new template is built on every refresh, since its border brushes differ between
            // the armed and unarmed states.
            _start.Template = ButtonTemplate(armed);
            _start.SetResourceReference(Control.ForegroundProperty, armed ? "LossBrush" : "AccentFgBrush");
            _start.ToolTip = armed ? "Disarm: this list stops following Holly's signals"
                                   : "Arm this list for Holly's signals; you confirm first";
            _frame.SetResourceReference(Border.BackgroundProperty, armed ? "GainSoftBrush" : "ChromeBrush");
            _frame.SetResourceReference(Border.BorderBrushProperty, armed ? "GainBrush" : "LineBrush");
        }

        /// <summary>
        /// Draws the Start/Stop button as a rounded border whose padding is template-bound to the
        /// button's Padding, using loss brushes when armed and accent brushes otherwise; it has no
        /// hover or pressed triggers.
        /// </summary>
        private static ControlTemplate ButtonTemplate(bool armed)
        {
            var root = new FrameworkElementFactory(typeof(Border), "bd");
            root.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            root.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            root.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
            root.SetResourceReference(Border.BackgroundProperty, armed ? "LossSoftBrush" : "AccentBrush");
            root.SetResourceReference(Border.BorderBrushProperty, armed ? "LossBrush" : "AccentBrush");
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            root.AppendChild(content);
            return new ControlTemplate(typeof(Button)) { VisualTree = root };
        }
    }
}
