using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using WinForms = System.Windows.Forms;
using CyleNia.TIProGUI.ChartV2.Indicators;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// The embeddable chart. This part holds the indicator picker, the list of active
    /// indicators and the requests for their values.
    /// </summary>
    public partial class ChartV2View : UserControl, IDisposable
    {
        // === Indicators =====================================================

        /// <summary>
        /// Wires the browser to the chart's indicator library.
        ///
        /// Safe to call with no provider: the picker then says the list is unavailable
        /// instead of showing an empty dropdown. The layout is held until a provider
        /// turns up, so saving before then does not forget it.
        /// </summary>
        private void InitIndicators(IIndicatorLibraryProvider provider, string savedJson)
        {
            _libraryProvider = provider;
            // A null layout is held as an empty string, so IndicatorsJson never hands the host
            // null before the list arrives.
            _savedIndicators = savedJson ?? "";

            IndicatorsButton.Click += (_, _) =>
            {
                // Both lists are rebuilt on every open, because indicators can be added or removed
                // through the public methods while the popup is closed.
                FillChoices();
                FillActive();
                IndicatorPopup.IsOpen = true;
                IndicatorSearch.Focus();
            };
            IndicatorSearch.TextChanged += (_, _) => FillChoices();

            if (provider == null)
            {
                IndicatorLibraryStatus.Text = "No indicator list is available here.";
                return;
            }

            IndicatorLibraryStatus.Text = "Loading the indicator list…";
            provider.Get(
                (library) =>
                {
                    // The chart may have been closed while the list was in flight.
                    if (_disposed)
                        return;

                    // The library is assigned before the set is loaded. From here on
                    // IndicatorsJson reports the set rather than the text it was given.
                    _library = library;
                    IndicatorLibraryStatus.Text = library.All.Count
                        + (library.All.Count == 1 ? " indicator" : " indicators") + " from the server"
                        + (library.ServerColumnCount > library.All.Count
                            ? " (of " + library.ServerColumnCount + " columns it described)."
                            : ".");

                    List<string> dropped;
                    // Entries the server's list no longer has are dropped here and named in the
                    // status, rather than kept as indicators that cannot be drawn.
                    _indicators = IndicatorSet.Load(_savedIndicators, library, out dropped);
                    if (dropped.Count > 0)
                        SetStatus("Indicators the server no longer offers were left out: "
                                  + string.Join(", ", dropped));

                    // Loading the saved layout is not a user change, so StateChanged is not
                    // raised. It would otherwise mark the layout as modified on every open.
                    OnIndicatorsChanged(announce: false);
                    FillChoices();
                    FillActive();
                },
                delegate (string reason)
                {
                    if (_disposed)
                        return;
                    IndicatorLibraryStatus.Text = reason;
                    FillChoices();
                });
        }

        /// <summary>
        /// The indicator list as a JSON document, for the host to put in the saved layout.
        /// </summary>
        public string IndicatorsJson
        {
            get
            {
                // Once the list has arrived the set is the truth, including an empty one - a
                // chart whose last indicator is removed should not come back with it.
                if (_library != null)
                    return _indicators.Save();

                // A chart that never gets a list keeps what it was given, rather than losing it.
                return _savedIndicators;
            }
        }

        /// <summary>
        /// Says how many indicators are on, on the button and for a screen reader, since the
        /// list itself is only visible while the popup is open.
        /// </summary>
        private void UpdateIndicatorsButton()
        {
            // TiWave and the volume panel are counted alongside the server's indicators, because
            // they appear as cards in the same list.
            int count = _indicators.Items.Count
                      + (_tiWaveSettings != null ? 1 : 0)
                      + (_vhSettings != null ? 1 : 0);

            IndicatorsCount.Text = count.ToString();
            IndicatorsCount.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
            IndicatorsButton.ToolTip = (count == 0 ? "Indicators" : "Indicators (" + count + ")")
                + ": add them from the server's list and change their settings and colors";
            AutomationProperties.SetName(IndicatorsButton, count == 0 ? "Indicators" : "Indicators (" + count + ")");

            // Taking an indicator off can take the toolbar back under its idle width, so
            // adding and removing follow the layout the same way resizing the control does.
            ApplyResponsiveLayout();
        }

        /// <summary>
        /// Whether the built-in volume bars are drawn at the foot of the price pane.
        ///
        /// A visible VOLUME indicator replaces them - switching both on would draw the same
        /// numbers twice, differently styled.
        /// </summary>
        public bool ShowVolume
        {
            get { return _showVolume; }
            set
            {
                if (_showVolume == value)
                    return;
                _showVolume = value;
                ApplyVolume();
                // The cards are rebuilt only while they can be seen. FillActive runs again when
                // the popup opens.
                if (IndicatorPopup.IsOpen)
                    FillActive();
                StateChanged?.Invoke();
            }
        }

        /// <summary>Whether a VOLUME indicator is on, which is what replaces the built-in bars.</summary>
        public bool HasVolumeIndicator
        {
            get { return _indicators.Items.Any(i => i.Visible && string.Equals(i.Def.ReferenceName, "VOLUME", StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Whether the built-in bars are what is actually being drawn right now.</summary>
        public bool VolumeBarsShown { get { return _showVolume && !HasVolumeIndicator; } }

        private void ApplyVolume()
        {
            // The canvas gets the effective state: the setting is kept as chosen, but a visible
            // VOLUME indicator hides the bars.
            _canvas.ShowVolume = VolumeBarsShown;
        }

        /// <summary>
        /// The indicator set changed: draw whatever values are already held, and ask the
        /// server only for what is missing.
        ///
        /// The one request a change is allowed to make is for a column the chart has no
        /// values for, and that request covers the loaded bars.
        /// </summary>
        private void OnIndicatorsChanged(bool announce = true)
        {
            // Held values are drawn before anything is requested, so a change that needs no new
            // column shows at once.
            _canvas.SetIndicators(_indicators.AllSeries(), _values);
            ApplyVolume();
            UpdateIndicatorsButton();
            RequestMissingIndicatorColumns();
            if (announce)
                StateChanged?.Invoke();
        }

        /// <summary>Drops indicator values nothing draws any more, so removing one cannot leave unbounded growth behind.</summary>
        private void PruneIndicatorValues()
        {
            // Names compare case-insensitively, matching the case-insensitive VOLUME check
            // elsewhere.
            HashSet<string> used = new HashSet<string>(AllIndicatorColumns().Select(c => c.Name),
                                                       StringComparer.OrdinalIgnoreCase);
            // The names are copied first because clearing a column while enumerating the live
            // collection would change it underneath the loop.
            foreach (string name in _values.Columns().ToList())
                if (!used.Contains(name))
                    _values.ClearColumn(name);

            // A refused column that nothing uses any more is forgotten, so adding that indicator
            // again later gets a fresh try.
            _failedColumns.RemoveWhere(c => !used.Contains(c));
        }

        /// <summary>Asks for anything an indicator wants but the chart has no values for.</summary>
        private void RequestMissingIndicatorColumns()
        {
            PruneIndicatorValues();

            // The live timeframes have no indicator values on the server.
            if (LiveFrames.IsLive(_minutes))
            {
                // The warning is shown only when something would want values and bars are loaded.
                // An empty chart says nothing.
                if ((_indicators.Items.Count > 0 || TiWaveOn) && _bars.Count > 0)
                    Say("Indicators are for minute bars and longer: the server has none for "
                        + ChartTimeframes.LongName(_minutes) + " bars.");
                return;
            }

            // With no bars there is no row count to ask for. The next change after bars load makes
            // the request.
            if (_bars.Count == 0)
                return;

            // Columns already held, already asked for, or already refused are left out, so
            // repeated changes cost no extra requests.
            List<IndicatorColumn> missing = AllIndicatorColumns()
                .Where(c => !_values.Has(c.Name) && !_pendingColumns.Contains(c.Name) && !_failedColumns.Contains(c.Name))
                .ToList();
            if (missing.Count == 0)
                return;

            // The names are marked pending before the request goes out, so a further change while
            // it is in flight does not ask for the same columns twice.
            foreach (IndicatorColumn c in missing)
                _pendingColumns.Add(c.Name);
            RequestIndicatorColumns(missing, _bars.Count, null, initial: true);
        }

        private void RequestIndicatorColumns(List<IndicatorColumn> columns, int rows, long? before, bool initial)
        {
            if (columns.Count == 0 || _disposed)
                return;

            // This is a snapshot of the generation when the request was sent. The reply is
            // compared against it to tell whether the chart has since moved on.
            int generation = _generation;
            _source.RequestIndicators(
                new IndicatorRequest
                {
                    Symbol = _symbol,
                    Minutes = _minutes,
                    Extended = _extended,
                    PreMinutes = PreMinutes,
                    PostMinutes = PostMinutes,
                    RowCount = rows,
                    ExtraRows = AllExtraRows(),
                    BeforeTimeT = before,
                    Columns = columns,
                },
                (result) =>
                {
                    // Pending names are cleared before the generation check, so a reply from
                    // before a symbol or timeframe switch still frees them; otherwise those
                    // columns would stay marked as pending and never be asked for again.
                    if (initial)
                    {
                        foreach (IndicatorColumn c in columns)
                            _pendingColumns.Remove(c.Name);
                    }

                    // The same symbol can come back in the new one's name across a switch,
                    // which is why the generation is checked rather than the symbol alone.
                    if (generation != _generation || _disposed)
                        return;

                    // An empty table counts as a failure. Merging it would add nothing, and the
                    // column would otherwise look missing on every change.
                    if (result.Failed || result.Table.Times.Length == 0)
                    {
                        // Not retried, and not re-asked on every refresh either.
                        if (initial)
                        {
                            foreach (IndicatorColumn c in columns)
                                _failedColumns.Add(c.Name);
                            SetStatus("The server did not send " + string.Join(", ", columns.Select(c => c.Name)) + ".");
                        }
                        return;
                    }

                    _values.Merge(result.Table, _axis);
                    _canvas.RefreshIndicators();
                });
        }

        /// <summary>
        /// Asks for the newest bars in every indicator the chart already has values for, so
        /// the forming bar and the one that just closed get their numbers.
        ///
        /// Incremental and small: only the last few bars are requested.
        /// </summary>
        private void RefreshIndicatorValues()
        {
            // && binds tighter than ||, so this reads "no indicators and no TiWave". A chart with
            // only TiWave on still refreshes.
            if (_refreshingIndicators || _indicators.Items.Count == 0 && !TiWaveOn || _bars.Count == 0 || LiveFrames.IsLive(_minutes))
                return;

            List<IndicatorColumn> have = AllIndicatorColumns().Where(c => _values.Has(c.Name)).ToList();
            if (have.Count == 0)
                return;

            // Only one refresh is in flight at a time. The flag is cleared first in the reply,
            // even when that reply is stale or failed; otherwise refreshing would stop for good.
            _refreshingIndicators = true;
            int generation = _generation;
            _source.RequestIndicators(
                new IndicatorRequest
                {
                    Symbol = _symbol,
                    Minutes = _minutes,
                    Extended = _extended,
                    PreMinutes = PreMinutes,
                    PostMinutes = PostMinutes,
                    RowCount = RefreshIndicatorRows,
                    ExtraRows = AllExtraRows(),
                    Columns = have,
                },
                (result) =>
                {
                    _refreshingIndicators = false;
                    if (generation != _generation || _disposed || result.Failed)
                        return;
                    _values.Merge(result.Table, _axis);
                    _canvas.RefreshIndicators();
                });
        }

        /// <summary>
        /// Asks for the bars just before <paramref name="beforeTimeT"/> in every held
        /// indicator column, so older history that scrolls into view has values behind it.
        /// </summary>
        private void RequestOlderIndicatorValues(long beforeTimeT)
        {
            List<IndicatorColumn> have =
                AllIndicatorColumns().Where(c => _values.Has(c.Name)).ToList();
            RequestIndicatorColumns(have, OlderHistoryRows, beforeTimeT, false);
        }

        /// <summary>The available indicators, filtered by whatever has been typed.</summary>
        private void FillChoices()
        {
            IndicatorChoices.Children.Clear();

            // The things that need no server endpoint, ahead of the server's list.
            AddLocalChoices();

            // When none of the server's volume indicators is listed, the volume panel goes
            // first, so typing its name still finds it.
            string typed = (IndicatorSearch.Text ?? "").Trim().ToLowerInvariant();
            // This checks the same first 120 rows the loop shows. If the plain volume indicator is
            // not among them, the panel is placed here instead of beside it.
            if (!(_library != null && _library.Search(IndicatorSearch.Text).Take(120).Any(IsPlainVolume)) && VolumeHorizontalMatches(typed))
                AddVolumeHorizontalChoice();

            if (_library == null)
            {
                IndicatorChoices.Children.Add(new TextBlock
                {
                    Text = IndicatorLibraryStatus.Text,
                    Margin = new Thickness(10),
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    TextWrapping = TextWrapping.Wrap,
                });
                return;
            }

            List<IndicatorDef> matches = _library.Search(IndicatorSearch.Text);

            // A list that only recomputes on a server call is slower than the keystrokes
            // filtering it, so this is a filter over a list that arrived once.
            foreach (IndicatorDef def in matches.Take(120))
            {
                // This copy keeps each button's handler bound to its own definition.
                IndicatorDef captured = def;

                Grid row = new Grid();
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.Children.Add(new TextBlock { Text = def.DisplayName, TextTrimming = TextTrimming.CharacterEllipsis });

                TextBlock category = new TextBlock
                {
                    Text = def.Category,
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                    Margin = new Thickness(10, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                category.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
                Grid.SetColumn(category, 1);
                row.Children.Add(category);

                Button button = new Button
                {
                    Content = row,
                    Style = (Style)FindResource("Mc.RowButton"),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Margin = new Thickness(2, 1, 2, 1),
                    Padding = new Thickness(8, 4, 8, 4),
                    Focusable = false,
                    ToolTip = "Add " + def.DisplayName,
                };
                FollowFont(button, 11);
                button.Click += (_, _) => AddIndicator(captured);
                IndicatorChoices.Children.Add(button);

                // The volume panel shows right after the server's own volume indicator,
                // the closest place a reader goes to find one, and tracks what has been typed.
                if (IsPlainVolume(def) && VolumeHorizontalMatches(typed))
                    AddVolumeHorizontalChoice();
            }

            if (matches.Count == 0)
            {
                IndicatorChoices.Children.Add(new TextBlock
                {
                    Text = "Nothing matches.",
                    Margin = new Thickness(10),
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                });
            }
            else if (matches.Count > 120)
            {
                TextBlock more = new TextBlock
                {
                    Text = (matches.Count - 120) + " more: type to narrow the list.",
                    Margin = new Thickness(10, 4, 10, 4),
                    Foreground = (Brush)FindResource("TextMutedBrush"),
                };
                more.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
                IndicatorChoices.Children.Add(more);
            }
        }

        /// <summary>Adds an indicator, starting from its server-supplied defaults.</summary>
        public void AddIndicator(IndicatorDef def)
        {
            _indicators.Add(def);
            OnIndicatorsChanged();
            FillActive();
        }

        /// <summary>What is on the chart, for the host's own management of the overlays.</summary>
        public IndicatorSet Indicators { get { return _indicators; } }

        /// <summary>The numbers behind them, for anything that sizes by the values on screen.</summary>
        public IndicatorValues IndicatorNumbers { get { return _values; } }

        /// <summary>The parsed list, for anything that needs the same rules the chart applied.</summary>
        public IndicatorLibrary IndicatorLibrary { get { return _library; } }

        /// <summary>Removes one by its instance id.</summary>
        public void RemoveIndicator(string instanceId)
        {
            if (!_indicators.Remove(instanceId))
                return;
            OnIndicatorsChanged();
            FillActive();
        }

        /// <summary>
        /// Sets one parameter, clamped to its declared range.
        /// </summary>
        public void ChangeIndicatorSetting(IndicatorInstance instance, int index, double value)
        {
            // An index outside the instance's values is ignored rather than thrown on.
            if (index < 0 || index >= instance.Values.Length)
                return;

            value = IndicatorText.Clamp(instance.Def.Params[index], value);
            // The comparison is made after clamping, so a value typed outside the range that lands
            // on the current bound triggers no recompute.
            if (value == instance.Values[index])
                return;

            instance.Values[index] = value;
            OnIndicatorsChanged();
        }

        private void FillActive()
        {
            IndicatorActive.Children.Clear();

            // Before the indicators, because it is not one of them - and because it is often
            // the only thing there is.
            IndicatorActive.Children.Add(BuildVolumeCard());

            if (_vhSettings != null)
                IndicatorActive.Children.Add(BuildVolumeHorizontalCard());

            if (_tiWaveSettings != null)
                IndicatorActive.Children.Add(BuildTiWaveCard());

            if (_indicators.Items.Count == 0)
            {
                if (_tiWaveSettings == null && _vhSettings == null)
                {
                    IndicatorActive.Children.Add(new TextBlock
                    {
                        Text = "Nothing else yet. Pick one above.",
                        Foreground = (Brush)FindResource("TextMutedBrush"),
                        Margin = new Thickness(2, 0, 0, 4),
                    });
                }
                return;
            }

            foreach (IndicatorInstance instance in _indicators.Items)
                IndicatorActive.Children.Add(BuildCard(instance));
        }

        private UIElement BuildVolumeCard()
        {
            // While a VOLUME indicator is visible the box shows unchecked and cannot be clicked,
            // but _showVolume keeps its value. Removing that indicator brings the bars back as
            // they were.
            bool handedOver = HasVolumeIndicator;

            StackPanel stack = new StackPanel();

            CheckBox volume = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"),
                Content = "Volume",
                IsChecked = _showVolume && !handedOver,
                IsEnabled = !handedOver,
                FontWeight = FontWeights.SemiBold,
                ToolTip = handedOver
                    ? "A Volume indicator is on the chart and draws the same bars"
                    : "Show or hide the volume bars along the foot of the price",
            };
            AutomationProperties.SetAutomationId(volume, "VolumeBuiltInBox");
            volume.Click += (_, _) => ShowVolume = volume.IsChecked == true;
            stack.Children.Add(volume);

            TextBlock note = new TextBlock
            {
                Text = handedOver
                    ? "Taken over by the Volume indicator below, which draws the same bars in its own pane."
                    : "Built in: the bars along the foot of the price.",
                Foreground = (Brush)FindResource("TextMutedBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(22, 0, 0, 0),
            };
            note.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font11");
            stack.Children.Add(note);

            return new Border
            {
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = stack,
            };
        }

        private UIElement BuildCard(IndicatorInstance instance)
        {
            StackPanel card = new StackPanel();

            DockPanel header = new DockPanel { LastChildFill = true };
            Button remove = new Button
            {
                Content = "✕",
                Style = (Style)FindResource("Mc.RowButton"),
                Padding = new Thickness(8, 1, 8, 1),
                Focusable = false,
                ToolTip = "Remove from the chart",
            };
            FollowFont(remove, 11);
            DockPanel.SetDock(remove, Dock.Right);
            // The id is captured rather than the instance, so removal goes through the set's own
            // lookup.
            string id = instance.InstanceId;
            remove.Click += (_, _) => RemoveIndicator(id);
            header.Children.Add(remove);

            // The checkbox is the name, so turning a series off never needs its own control.
            CheckBox visible = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"),
                Content = instance.Def.DisplayName,
                IsChecked = instance.Visible,
                FontWeight = FontWeights.SemiBold,
                ToolTip = "Show or hide it",
            };
            visible.Click += (_, _) =>
            {
                instance.Visible = visible.IsChecked == true;
                OnIndicatorsChanged();
                FillActive();
            };
            header.Children.Add(visible);

            card.Children.Add(header);

            // Parameters: numeric boxes, range-checked. Committed on Enter or focus loss
            // rather than per keystroke, which is also what stops this recalculating half a
            // calculation on every digit of a partly typed number.
            if (instance.Def.Params.Count > 0)
            {
                WrapPanel paramRow = new WrapPanel { Margin = new Thickness(0, 6, 0, 0) };

                for (int p = 0; p < instance.Def.Params.Count; p++)
                {
                    // The loop variable is copied because every commit closure would otherwise see
                    // its final value.
                    int index = p;
                    IndicatorParam param = instance.Def.Params[p];

                    paramRow.Children.Add(new TextBlock
                    {
                        Text = param.Name,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 0),
                        Foreground = (Brush)FindResource("TextMutedBrush"),
                        ToolTip = param.Description,
                    });

                    TextBox box = new TextBox
                    {
                        Style = (Style)FindResource("Mc.SmallInput"),
                        Width = 58,
                        Text = instance.Values[index].ToString("0.####", CultureInfo.InvariantCulture),
                        Margin = new Thickness(0, 0, 14, 4),
                        ToolTip = param.Name + " from " + param.Min + " to " + param.Max,
                    };

                    Action commit = () =>
                    {
                        double typed;
                        // Text that is not a number reverts to the current value, so a bad entry
                        // never changes the indicator.
                        if (!double.TryParse(box.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out typed))
                            typed = instance.Values[index];

                        typed = IndicatorText.Clamp(param, typed);
                        // The box is rewritten with what is actually applied, e.g. typing 1.234567
                        // shows "1.2346". A value beyond the range shows the bound.
                        box.Text = typed.ToString("0.####", CultureInfo.InvariantCulture);
                        ChangeIndicatorSetting(instance, index, typed);
                    };
                    box.KeyDown += (_, e) =>
                    {
                        // Enter is marked handled once committed, so it goes no further.
                        if (e.Key == Key.Return) { commit(); e.Handled = true; }
                    };
                    // Losing focus after Enter commits a second time, but the unchanged value
                    // stops at ChangeIndicatorSetting's equality check.
                    box.LostKeyboardFocus += (_, _) => commit();

                    paramRow.Children.Add(box);
                }

                card.Children.Add(paramRow);
            }

            // One swatch per series, prefixed by its name only when there is more than one -
            // a single-series indicator's name is already in the checkbox right above it.
            WrapPanel colorRow = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
            List<IndicatorSeries> series = instance.Series();
            for (int i = 0; i < series.Count; i++)
            {
                IndicatorSeries s = series[i];
                IndicatorStyle style = s.Style;

                // A label is added when there are several series, or when one series has two
                // swatches, so the reader can tell which colour belongs where.
                if (series.Count > 1 || style.Mode != IndicatorColorMode.Fixed)
                {
                    colorRow.Children.Add(new TextBlock
                    {
                        Text = s.Def.AbbreviatedName.Length > 0
                            ? IndicatorText.Resolve(s.Def.AbbreviatedName, instance.Def.Params, instance.Values)
                            : s.Def.DisplayName,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 6, 4),
                        Foreground = (Brush)FindResource("TextMutedBrush"),
                    });
                }

                // An up/down or gradient series colors by its own value, so it gets a swatch
                // for each end instead of a single one.
                if (style.Mode == IndicatorColorMode.UpDown)
                {
                    colorRow.Children.Add(Swatch(style.UpColor, "Up color", c => { style.UpColor = c; }));
                    colorRow.Children.Add(Swatch(style.DownColor, "Down color", c => { style.DownColor = c; }));
                }
                else if (style.Mode == IndicatorColorMode.Gradient)
                {
                    colorRow.Children.Add(Swatch(style.BottomColor, "Color at the low end", c => { style.BottomColor = c; }));
                    colorRow.Children.Add(Swatch(style.TopColor, "Color at the high end", c => { style.TopColor = c; }));
                }
                else
                {
                    colorRow.Children.Add(Swatch(style.Color, "Color", c => { style.Color = c; }));
                }
            }
            card.Children.Add(colorRow);

            CheckBox ownPane = new CheckBox
            {
                Style = (Style)FindResource("Mc.Check"),
                Content = "In its own pane below the price",
                IsChecked = instance.OwnPane,
                Margin = new Thickness(0, 2, 0, 0),
            };
            ownPane.SetResourceReference(FontSizeProperty, "Cv.Font11");
            // Only the canvas changes here, so the cards are not rebuilt.
            ownPane.Click += (_, _) => { instance.OwnPane = ownPane.IsChecked == true; OnIndicatorsChanged(); };
            card.Children.Add(ownPane);

            return new Border
            {
                BorderBrush = (Brush)FindResource("LineBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 6),
                Child = card,
            };
        }

        /// <summary>One color swatch for a series, editing <paramref name="set"/>'s property.</summary>
        private Button Swatch(string hex, string tip, Action<string> set)
        {
            Button swatch = new Button
            {
                Style = (Style)FindResource("Cv.Swatch"),
                Background = new SolidColorBrush(CandleStyle.Parse(hex, Colors.Gray)),
                ToolTip = tip,
                Margin = new Thickness(0, 0, 8, 4),
                Width = 30,
            };
            swatch.Click += (_, _) =>
            {
                System.Drawing.Color current;
                try
                {
                    // FromHtml throws on text it cannot read, so the dialog then opens on white.
                    current = System.Drawing.ColorTranslator.FromHtml(hex);
                }
                catch (Exception)
                {
                    current = System.Drawing.Color.White;
                }

                if (!PickColor(IndicatorPopup, ref current))
                    return;

                set(CandleStyle.ToHex(System.Windows.Media.Color.FromRgb(current.R, current.G, current.B)));
                OnIndicatorsChanged();
                FillActive();
            };
            return swatch;
        }

        /// <summary>
        /// Opens the system color picker - standard colors, the custom-colors grid and the
        /// full editor. Returns true when a color was chosen.
        ///
        /// The dialog is owned by the top-level window this chart is in, because an
        /// ownerless WinForms dialog can come up behind the WPF window that asked.
        /// </summary>
        private bool PickColor(System.Windows.Controls.Primitives.Popup popup, ref System.Drawing.Color color)
        {
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            // A chart not yet in a window has no source, and the dialog then opens with no owner.
            IntPtr owner = source == null ? IntPtr.Zero : GetAncestor(source.Handle, 3);

            // Closing the host popup keeps it from staying up behind the dialog.
            bool wasOpen = popup.IsOpen;
            popup.IsOpen = false;
            try
            {
                using (WinForms.ColorDialog dialog = new WinForms.ColorDialog
                {
                    Color = color,
                    FullOpen = true,
                })
                {
                    if (dialog.ShowDialog(owner == IntPtr.Zero ? null : new WindowOwner { Handle = owner }) != WinForms.DialogResult.OK)
                        return false;

                    color = dialog.Color;
                    return true;
                }
            }
            finally
            {
                // This restores the popup on cancel, on a chosen colour, and if the dialog throws.
                popup.IsOpen = wasOpen;
            }
        }

        /// <summary>The label text for a timeframe, in the short form the buttons use.</summary>
        public static string TimeframeText(int minutes) => ButtonText(minutes);
    }
}
