/*
 * Builds and hosts parts of the OddsMaker results page, and holds the sizing handlers that clamp
 * user input into the shared _s.Sizing settings before calling SizingChanged. AddResultStory
 * assembles the top of the results page from the run's facts, and SummaryCard and PutToWorkCard
 * supply the cards placed there. Theme and font services are re-registered on every Loaded and
 * released on Unloaded. Three nested helpers support the page: a chart drawing store that stores
 * nothing, a font scaler that rescales recorded base sizes by the AppFontScale resource, and a
 * filter picker button whose popup search list reports the chosen filter code through Chosen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// The dockable OddsMaker window. A shell with a page bar and a chart dock that can be split,
    /// owns the recent-file ribbon, the layout presets, the command palette, and the keyboard.
    ///
    /// This file is the host and its plumbing: construction, the shell layout, the recent files, the
    /// page switching, the theme, font scaling, the results-page scaffold, toasts, the command
    /// palette, link channels, and layout presets. The page bodies are in their own files.
    /// </summary>
    public partial class OddsMakerV2View : UserControl, IDisposable
    {
        private static readonly ModernPalette[] ThemesInOrder = ModernPalette.PickerOrder;

        private static readonly int[] TargetChoices = new int[] { 0, 50, 100, 150, 250, 500 };

        /// <summary>
        /// Ranks trade-table column headers from 10 for Symbol down to 1 for Price in. Lookups use
        /// the dictionary's default comparer, so a header has to match a key exactly, including
        /// case and spacing, to get a rank.
        /// </summary>
        private static readonly Dictionary<string, int> TradeColumnRanks = new Dictionary<string, int>
        {
            { "Symbol", 10 },
            { "Result", 9 },
            { "Entered", 8 },
            { "Move %", 7 },
            { "Move / share", 6 },
            { "Closed", 5 },
            { "Shares", 4 },
            { "Why", 3 },
            { "Price out", 2 },
            { "Price in", 1 }
        };

        private void OnLoaded(object s, RoutedEventArgs e)
        {
            // Each service is unregistered before being registered again, because WPF can raise
            // Loaded more than once for the same control, for example after it moves to a new
            // parent. This keeps a repeat load from starting with a registration still in place.
            ModernThemeService.Unregister(Resources);
            ModernThemeService.Register(Resources);
            ModernFontService.Unregister(Resources);
            ModernFontService.Register(Resources);
            // Colors are refreshed only after both services hold this view's resources, so the
            // refresh reads the current theme.
            RefreshColors();
            AttachColorLock();
        }

        private void OnUnloaded(object s, RoutedEventArgs e)
        {
            // Mirrors OnLoaded, so a later Loaded starts again from an unregistered state.
            ModernThemeService.Unregister(Resources);
            ModernFontService.Unregister(Resources);
            DetachColorLock();
        }

        private void ToastTimer_Tick(object s, EventArgs e)
        {
            // The timer is used one-shot: its first tick stops it and hides the toast, so each
            // toast is shown for a single interval.
            _toastTimer.Stop();
            ToastBorder.Visibility = Visibility.Collapsed;
        }

        private double GetStartingEquity()
        {
            return _s.Sizing.StartingEquity;
        }

        private void SetStartingEquity(double v)
        {
            // Clamped to at least 1, so a zero or negative entry is stored as 1 rather than as an
            // empty starting balance.
            _s.Sizing.StartingEquity = Math.Max(1, v);
        }

        private void SizingShares_Checked(object s, RoutedEventArgs e)
        {
            // Skipped while _syncing is set, so checking this radio button from code neither
            // rewrites the setting nor triggers SizingChanged.
            if (!_syncing)
            {
                _s.Sizing.Type = PositionSizingType.Shares;
                SizingChanged();
            }
        }

        private void SizingDollars_Checked(object s, RoutedEventArgs e)
        {
            if (!_syncing)
            {
                _s.Sizing.Type = PositionSizingType.Dollars;
                SizingChanged();
            }
        }

        private double GetSizingValue()
        {
            return _s.Sizing.Value;
        }

        private void SetSizingValue(double v)
        {
            // Rounded, then clamped to 1, then stored as an int. For example, 0.4 rounds to 0 and
            // becomes 1. Math.Round uses banker's rounding by default, so 99.5 and 100.5 both
            // store 100.
            _s.Sizing.Value = (int)Math.Max(1, Math.Round(v));
        }

        private double GetCommission()
        {
            return _s.Sizing.CommissionPerTrade;
        }

        private void SetCommission(double v)
        {
            // Negative commissions are stored as 0. Any value of zero or more is kept as entered.
            _s.Sizing.CommissionPerTrade = Math.Max(0, v);
        }

        private double GetSlippage()
        {
            return _s.Sizing.SlippagePerShare;
        }

        private void SetSlippage(double v)
        {
            // Negative slippage is stored as 0, just as for the commission.
            _s.Sizing.SlippagePerShare = Math.Max(0, v);
        }

        private void UseExitDay_Checked(object s, RoutedEventArgs e)
        {
            // Guarded by _syncing for the same reason as the sizing radio buttons. The Unchecked
            // handler below follows the same pattern.
            if (!_syncing)
            {
                _s.Sizing.UseExitDay = true;
                SizingChanged();
            }
        }

        private void UseExitDay_Unchecked(object s, RoutedEventArgs e)
        {
            if (!_syncing)
            {
                _s.Sizing.UseExitDay = false;
                SizingChanged();
            }
        }

        /// <summary>A hoverable, focusable card a coach offers a next step through.</summary>
        private Border PutToWorkCard(string glyph, string title, string line, bool primary,
            bool enabled, string id, bool dim, Action<FrameworkElement> act)
        {
            StackPanel panel = new StackPanel();
            TextBlock g = new TextBlock
            {
                Text = glyph,
                FontSize = 24,
                Margin = new Thickness(0, 0, 0, 6)
            };
            g.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            panel.Children.Add(g);
            panel.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 18,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap
            });
            TextBlock detail = Muted(line, 14);
            detail.Margin = new Thickness(0, 4, 0, 0);
            panel.Children.Add(detail);

            // Only a card that is both primary and enabled gets the 2px accent border and the soft
            // accent fill. A disabled card is drawn at opacity 0.45 when dim and 0.6 otherwise,
            // and it cannot take keyboard focus.
            Border card = new Border
            {
                Child = panel,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(18, 16, 18, 16),
                Margin = new Thickness(0, 0, 10, 10),
                BorderThickness = new Thickness(primary && enabled ? 2 : 1),
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
                Opacity = enabled ? 1.0 : dim ? 0.45 : 0.6,
                Focusable = enabled
            };
            card.SetResourceReference(Border.BackgroundProperty,
                primary && enabled ? "AccentBrushSoft" : "SurfaceBrush");
            card.SetResourceReference(Border.BorderBrushProperty,
                primary && enabled ? "AccentBrush" : "LineBrush");
            AutomationProperties.SetAutomationId(card, id);
            AutomationProperties.SetName(card, title);

            // A disabled card returns before any handler is attached, so it never calls act. It
            // shows the tested-strategy tooltip only when it is not dim.
            if (!enabled)
            {
                card.ToolTip = dim ? null : "This needs a tested strategy.";
                return card;
            }

            // Hovering turns the border to the accent color. Leaving restores the accent border
            // for a primary card and the plain line brush otherwise, which matches the brushes set
            // above, since only enabled cards reach this point.
            card.MouseEnter += (s, e) => card.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            card.MouseLeave += (s, e) => card.SetResourceReference(Border.BorderBrushProperty,
                primary ? "AccentBrush" : "LineBrush");
            // Clicks and keys both pass the card itself to act.
            card.MouseLeftButtonUp += (s, e) => act(card);
            // Enter (Key.Return) and Space activate the card the same way a click does. Marking
            // the key handled keeps it from being processed again further up the tree.
            card.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    act(card);
                    e.Handled = true;
                }
            };
            return card;
        }

        // ---------- the See This Worked summary ----------

        /// <summary>
        /// The whole-pipeline picture (quality, third module): what was run, simulated, kept, and a
        /// step-by-step trail a retail user can ignore and an anxious one can scrutinize. A card on
        /// the bottom of the See This Worked dock, so it is not in the way of the beginner.
        /// </summary>
        private Border SummaryCard(OmResultFacts f, OmResultStory story)
        {
            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = "See what we just did for you",
                FontSize = 20,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            });
            // Three equal columns, one for each of the three count tiles below.
            UniformGrid tiles = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 8) };
            // Counts are formatted with thousands separators in the user's culture. For example,
            // 12345 shows as "12,345" under en-US.
            tiles.Children.Add(Tile(f.TestsRun.ToString("N0", CultureInfo.CurrentCulture), "Tests run", "SummaryTests"));
            tiles.Children.Add(Tile(f.SimulatedTrades.ToString("N0", CultureInfo.CurrentCulture),
                "Simulated trades tested", "SummaryTrades"));
            tiles.Children.Add(Tile(f.ChangesKept.ToString("N0", CultureInfo.CurrentCulture), "Changes made", "SummaryChanges"));
            panel.Children.Add(tiles);

            TextBlock sentence = new TextBlock
            {
                Text = OmResultStory.ChangesSentence(f.ChangesTried, f.ChangesKept, f.ChangesNothing),
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap
            };
            AutomationProperties.SetAutomationId(sentence, "SummarySentence");
            panel.Children.Add(sentence);
            TextBlock sure = new TextBlock
            {
                Text = story.HowSureLine,
                FontSize = 15,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
                FontWeight = FontWeights.SemiBold
            };
            // The how-sure line turns green only when the story rates the result Solid.
            sure.SetResourceReference(TextBlock.ForegroundProperty,
                story.HowSure == OmHowSure.Solid ? "GainBrush" : "TextBrush");
            AutomationProperties.SetAutomationId(sure, "SummaryHowSure");
            // The how-sure text is always built, but it is added only in the PhD view.
            if (PhD)
            {
                panel.Children.Add(sure);
            }

            if (f.ChangesKept > 0)
            {
                // Beta-owner quality, eleventh module: the AI-improved strategy gets its own visible
                // state before any action, and apply becomes a recommendation rather than something
                // that only exists after the alert window changes.
                WrapPanel state = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                TextBlock improved = new TextBlock
                {
                    Text = "IMPROVED strategy, modified by CyleNia",
                    FontSize = 13,
                    FontWeight = FontWeights.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                improved.SetResourceReference(TextBlock.ForegroundProperty, "GainBrush");
                state.Children.Add(improved);
                // The apply link appears only when no applied banner is showing, applying is
                // allowed, the run has a non-blank alert config, and it has a setup.
                if (!_appliedBanner && CanApplyToAlertWindow
                    && !string.IsNullOrWhiteSpace(_run.AlertConfig) && _run.Setup != null)
                {
                    TextBlock recommend = new TextBlock
                    {
                        Text = "  ·  Apply to the alert window",
                        FontSize = 13,
                        Cursor = Cursors.Hand,
                        VerticalAlignment = VerticalAlignment.Center,
                        ToolTip = "The live alert window restarts on this strategy, and the test runs again on it."
                    };
                    recommend.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                    AutomationProperties.SetAutomationId(recommend, "CoachApplyToAlertWindow");
                    // The config string and a Clone of the setup are taken when the card is built,
                    // so the click works from those values rather than reading _run again.
                    string alert = _run.AlertConfig;
                    OmSetup overridden = _run.Setup.Clone();
                    recommend.MouseLeftButtonUp += (o, e) => ApplyWorkToAlertWindow(alert, overridden, false);
                    state.Children.Add(recommend);
                }

                panel.Children.Add(state);
            }

            // The hold ladder chart needs the PhD view and at least three ladder entries.
            if (PhD && _workDone != null && _workDone.Ladder.Count >= 3)
            {
                panel.Children.Add(HoldLadderChart(_workDone));
            }

            // When no optimizer result exists, null is passed for the steps, and StepLines decides
            // what that yields. An empty result leaves out both the link and the trail.
            List<string> steps = OmResultStory.StepLines(_opt != null ? _opt.Steps : null, PhD);
            if (steps.Count > 0)
            {
                // The trail starts collapsed and is revealed only through the link below.
                StackPanel trail = new StackPanel { Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed };
                foreach (string line in steps)
                {
                    TextBlock t = new TextBlock
                    {
                        Text = line,
                        FontSize = 14,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 3, 0, 0)
                    };
                    // Lines that begin with a check mark are shown in the gain color, and all
                    // others are muted.
                    t.SetResourceReference(TextBlock.ForegroundProperty,
                        line.StartsWith("✓", StringComparison.Ordinal) ? "GainBrush" : "TextMutedBrush");
                    trail.Children.Add(t);
                }

                TextBlock link = new TextBlock
                {
                    Text = "See each step",
                    FontSize = 14,
                    Margin = new Thickness(0, 10, 0, 0),
                    Cursor = Cursors.Hand
                };
                link.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                AutomationProperties.SetAutomationId(link, "SummarySeeEachStep");
                // Each click flips the trail's visibility and swaps the link text to match.
                // Collapsed counts as hidden, so the first click shows the trail.
                link.MouseLeftButtonUp += (o, e) =>
                {
                    bool show = trail.Visibility != Visibility.Visible;
                    trail.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
                    link.Text = show ? "Hide the steps" : "See each step";
                };
                panel.Children.Add(link);
                panel.Children.Add(trail);
            }

            // The panel is wrapped in the shared card style and given an automation id so the
            // whole summary can be located.
            Border card = Card(panel);
            AutomationProperties.SetAutomationId(card, "SummaryCard");
            return card;
        }

        private Border Tile(string value, string label, string id)
        {
            // The value sits above the label, both centered in the tile.
            StackPanel stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock v = new TextBlock
            {
                Text = value,
                FontSize = 30,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // The id is placed on the value text rather than the tile, so automation reads the
            // number itself.
            AutomationProperties.SetAutomationId(v, id);
            stack.Children.Add(v);
            TextBlock l = Muted(label, 14);
            l.TextAlignment = TextAlignment.Center;
            l.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(l);
            // The right margin spaces the tiles apart inside the three-column grid.
            Border tile = new Border
            {
                Child = stack,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 10, 8, 10),
                Margin = new Thickness(0, 0, 8, 0)
            };
            tile.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
            return tile;
        }

        /// <summary>
        /// The story a finished run tells, at the very top of the results page: one sentence a retail
        /// user can act on, with the samples-per-hypothesis count under the advanced view. Empty when
        /// the run found nothing, because "nothing changed" has its own card in the See This Worked dock.
        /// </summary>
        private OmResultStory AddResultStory(StackPanel panel)
        {
            // No facts, or a run with zero trades, returns null and adds nothing to the panel.
            OmResultFacts f = ResultFacts();
            if (f == null || f.Trades == 0)
            {
                return null;
            }

            OmResultStory story = OmResultStory.Tell(f);
            // Children are added in reading order: the detail switch, the banner, the applied
            // actions when an apply banner is showing, and the put-to-work section. The summary
            // card comes last and is added only for tuned runs.
            panel.Children.Add(DetailSwitch());
            panel.Children.Add(ResultBanner(story));
            if (_appliedBanner)
            {
                panel.Children.Add(AppliedActions());
            }

            panel.Children.Add(PutToWorkSection(story));
            if (f.Tuned)
            {
                panel.Children.Add(SummaryCard(f, story));
            }

            return story;
        }

        /// <summary>
        /// What to do with the alert window the optimized strategy now lives in. The optimizer saves
        /// its own window, and the name of that window is the whole link to it: the alert window menu
        /// already saves, restarts, and reports results, so reaching the window is reaching all of it.
        /// </summary>
        private WrapPanel AppliedActions()
        {
            // The buttons are not focusable and do no work themselves. They raise ActionRequested
            // with the keys "openalert" and "cloud", and nothing happens when no one is
            // subscribed.
            WrapPanel panel = new WrapPanel { Margin = new Thickness(0, 0, 0, 10) };
            Button open = new Button
            {
                Content = "Open the optimized alert window",
                Style = S("Mc.PrimaryButton"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
                Focusable = false,
                ToolTip = "The alert window that runs this strategy, brought forward (a new one if it was " +
                    "closed), with the OddsMaker settings it was tested with"
            };
            AutomationProperties.SetAutomationId(open, "OpenOptimizedAlertWindow");
            open.Click += (o, e) => ActionRequested?.Invoke("openalert");
            panel.Children.Add(open);

            Button cloud = new Button
            {
                Content = "Save to cloud",
                Style = S("Mc.Button"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 8, 0),
                Focusable = false,
                ToolTip = "Keep this window, with its results, in the cloud"
            };
            AutomationProperties.SetAutomationId(cloud, "AppliedSaveToCloud");
            cloud.Click += (o, e) => ActionRequested?.Invoke("cloud");
            panel.Children.Add(cloud);

            // The undo button is offered only while CanUndoApply is true. It raises
            // UndoApplyRequested rather than acting directly.
            if (CanUndoApply)
            {
                Button undo = new Button
                {
                    Content = "Put the old strategy back",
                    Style = S("Mc.Button"),
                    Padding = new Thickness(12, 4, 12, 4),
                    Focusable = false,
                    ToolTip = "The alert window goes back to the strategy it ran before these changes"
                };
                AutomationProperties.SetAutomationId(undo, "UndoApplyToAlertWindow");
                undo.Click += (o, e) => UndoApplyRequested?.Invoke();
                panel.Children.Add(undo);
            }

            return panel;
        }

        /// <summary>A drawing store for the OddsMaker charts, which keep no drawings.</summary>
        private sealed class OmNoDrawings : IDrawingPersistence
        {
            /// <summary>
            /// Every load returns a new empty list and a null error, whatever the symbol.
            /// </summary>
            public List<ChartDrawing> Load(string symbol, out string error)
            {
                error = null;
                return new List<ChartDrawing>();
            }

            /// <summary>
            /// Saves are discarded, which is why each load comes back empty.
            /// </summary>
            public void Save(string symbol, IList<ChartDrawing> drawings)
            {
            }
        }

        /// <summary>
        /// Remembers the font sizes set on a tree and multiplies them by the AppFontScale resource.
        /// </summary>
        private sealed class OmFontScaler
        {
            /// <summary>
            /// The root is held weakly, so the scaler does not keep the tree alive. Alive turns
            /// false once the tree has been collected.
            /// </summary>
            private readonly WeakReference<DependencyObject> _root;
            /// <summary>
            /// Base sizes are recorded once, in the constructor. Elements added to the tree later
            /// are not in this list and are not rescaled.
            /// </summary>
            private readonly List<KeyValuePair<WeakReference<DependencyObject>, double>> _bases =
                new List<KeyValuePair<WeakReference<DependencyObject>, double>>();

            public OmFontScaler(DependencyObject root)
            {
                _root = new WeakReference<DependencyObject>(root);
                Walk(root);
            }

            public bool Alive
            {
                get
                {
                    DependencyObject target;
                    return _root.TryGetTarget(out target);
                }
            }

            public bool IsFor(DependencyObject root)
            {
                DependencyObject target;
                return _root.TryGetTarget(out target) && ReferenceEquals(target, root);
            }

            private void Walk(DependencyObject node)
            {
                // Only font sizes set locally or by a style are recorded. Inherited, default, and
                // expression-backed sizes are skipped, so inherited text follows its rescaled
                // parent.
                ValueSource source = DependencyPropertyHelper.GetValueSource(node, TextElement.FontSizeProperty);
                if (!source.IsExpression
                    && (source.BaseValueSource == BaseValueSource.Local
                        || source.BaseValueSource == BaseValueSource.Style
                        || source.BaseValueSource == BaseValueSource.ImplicitStyleReference))
                {
                    object size = node.GetValue(TextElement.FontSizeProperty);
                    if (size is double)
                    {
                        _bases.Add(new KeyValuePair<WeakReference<DependencyObject>, double>(
                            new WeakReference<DependencyObject>(node), (double)size));
                    }
                }

                // The walk follows the logical tree, so parts that exist only inside control
                // templates are not visited.
                foreach (object child in LogicalTreeHelper.GetChildren(node))
                {
                    DependencyObject d = child as DependencyObject;
                    if (d != null)
                    {
                        Walk(d);
                    }
                }
            }

            public void Apply(ResourceDictionary resources)
            {
                object value = resources["AppFontScale"];
                // A missing, non-double, zero, or negative AppFontScale falls back to 1.0.
                double scale = value is double && (double)value > 0 ? (double)value : 1.0;
                foreach (KeyValuePair<WeakReference<DependencyObject>, double> pair in _bases)
                {
                    DependencyObject target;
                    // Sizes are always computed from the recorded base, so repeated calls do not
                    // compound. For example, base 14 at scale 1.25 gives 17.5, and a later call at
                    // 1.0 gives 14 again. Entries whose element has been collected are skipped but
                    // stay in the list.
                    if (pair.Key.TryGetTarget(out target))
                    {
                        target.SetValue(TextElement.FontSizeProperty, pair.Value * scale);
                    }
                }
            }
        }

        /// <summary>A button that opens a searchable list of filters and reports the one picked.</summary>
        private sealed partial class OmFilterPicker : Button
        {
            private readonly OddsMakerV2View _view;
            private readonly TextBox _search;
            private readonly ListBox _list;
            /// <summary>
            /// With StaysOpen false, a click outside the popup closes it.
            /// </summary>
            private readonly Popup _popup = new Popup
            {
                StaysOpen = false,
                AllowsTransparency = true,
                Placement = PlacementMode.Bottom
            };
            private List<OmFilterChoice> _all = new List<OmFilterChoice>();
            private string _code = "";

            public OmFilterPicker(OddsMakerV2View view)
            {
                _view = view;
                Style = (Style)view.FindResource("Mc.Button");
                HorizontalContentAlignment = HorizontalAlignment.Left;
                Padding = new Thickness(10, 6, 10, 6);
                Focusable = false;
                Content = "Choose a filter…";
                _search = new TextBox
                {
                    Style = (Style)view.FindResource("Mc.Input"),
                    Margin = new Thickness(0, 0, 0, 6)
                };
                _list = new ListBox
                {
                    Style = (Style)view.FindResource("Mc.List"),
                    MaxHeight = 260,
                    Width = 320
                };
                StackPanel stack = new StackPanel();
                stack.Children.Add(_search);
                stack.Children.Add(_list);
                Border frame = new Border
                {
                    Padding = new Thickness(10),
                    CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 4, 10, 10),
                    Child = stack
                };
                frame.SetResourceReference(Border.BackgroundProperty, "SurfaceBrush");
                frame.SetResourceReference(Border.BorderBrushProperty, "LineHoverBrush");
                _popup.Child = frame;
                // The popup is added as a logical child here and is also returned by the
                // LogicalChildren override. Together these let resource references inside it, such
                // as SurfaceBrush, resolve through the button's logical ancestors.
                _popup.PlacementTarget = this;
                AddLogicalChild(_popup);

                // Each opening clears the search and refills the full list before focusing the
                // search box, so an earlier filter never carries over.
                Click += (s, e) =>
                {
                    _search.Text = "";
                    Fill("");
                    _popup.IsOpen = true;
                    _search.Focus();
                };
                _search.TextChanged += (s, e) => Fill(_search.Text);
                // A null selection is ignored. A real pick closes the popup, stores the code,
                // shows the description on the button, and then raises Chosen with the code.
                _list.SelectionChanged += (s, e) =>
                {
                    OmFilterChoice choice = _list.SelectedItem as OmFilterChoice;
                    if (choice == null)
                    {
                        return;
                    }

                    _popup.IsOpen = false;
                    _code = choice.Code;
                    Content = choice.Description;
                    Chosen?.Invoke(choice.Code);
                };
            }

            public event Action<string> Chosen;

            /// <summary>
            /// The popup is the only logical child this button reports.
            /// </summary>
            protected override IEnumerator LogicalChildren
            {
                get { return new object[] { _popup }.GetEnumerator(); }
            }

            public void SetFilters(List<OmFilterChoice> all)
            {
                // A null list is stored as empty before ShowCurrent runs.
                _all = all ?? new List<OmFilterChoice>();
                ShowCurrent();
            }
        }
    }
}
