using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>A short checklist that comes up beside the main window.</summary>
    public class GetStartedCard : Window
    {
        /// <summary>
        /// The width is fixed; SizeToContent lets only the height follow the rows.
        /// </summary>
        public const double CardWidth = 300;
        /// <summary>
        /// How long a finished card stays on screen before it fades out.
        /// </summary>
        static readonly TimeSpan DoneStay = TimeSpan.FromSeconds(3);

        readonly FirstRunRecord _record;
        readonly string _dataDirectory;
        readonly IDictionary<GetStartedStep, Action> _actions;
        readonly TextBlock _heading;
        readonly Dictionary<GetStartedStep, Border> _checks = new Dictionary<GetStartedStep, Border>();
        /// <summary>
        /// Set only by Leave, and set once. It tells a close from hiding or finishing apart from
        /// any other close, so Dismissed fires only for the first kind.
        /// </summary>
        bool _leaving;

        /// <summary>The wording of the heading at a moment; alone so it can be tested, that resource keys resolve only while a window draws.</summary>
        public static string Heading(int done, int of) => done < of ? $"Get started · {done} of {of}" : "You're all set";

        /// <summary>The card on screen right now, if any; at most one, because a second sits on top of the first.</summary>
        public static GetStartedCard Current { get; private set; }

        /// <summary>Whether there is one to go to.</summary>
        public static bool IsUp => Current is { IsVisible: true };

        /// <summary>The steps with the wording of each.</summary>
        public static readonly IReadOnlyList<KeyValuePair<GetStartedStep, string>> Steps = new[]
        {
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.TakeTour,      "Finish the tour of CyleNia"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.ChartAStock,   "Click a stock in your list to see its chart"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.AskAssistant,  "Ask Holly to find stocks for you, in your own words"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.FirstSimTrade, "Make your first trade with pretend money"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.WatchHolly,    "See what Holly AI is trading today"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.IdeaSurfing,   "Try Idea Surfing: it browses stocks for you"),
            new KeyValuePair<GetStartedStep, string>(GetStartedStep.Channels,      "Pick a channel to open a ready-made set of windows"),
        };

        /// <summary>Fires when the card closes after it was hidden or finished.</summary>
        public event EventHandler Dismissed;

        /// <summary>Shows the card in the corner of the owner's screen <i>or</i> in its middle.</summary>
        public static GetStartedCard ShowFor(System.Windows.Forms.Form owner, FirstRunRecord record, string dataDirectory,
            IDictionary<GetStartedStep, Action> actions, bool inACorner = false)
        {
            try
            {
                // There is no card for a missing record, or for one that says the steps are hidden
                // or all done.
                if (record is null || !record.ShowsGetStarted) return null;
                Current?.Close();             // one at a time: a second sits exactly on top of the first
                var card = new GetStartedCard(record, dataDirectory, actions);
                ModernWindowHost.Prepare(card, owner);
                if (inACorner) card.PlaceInCorner(owner); else card.PlaceInMiddle(owner);
                card.Show();
                // Current is set only after Show succeeds, so a card that failed to show is never
                // the current one.
                Current = card;
                // Clears Current only if this card is still the current one. A newer card that
                // replaced this one stays current when this one closes.
                card.Closed += (s, e) => { if (ReferenceEquals(Current, card)) Current = null; };
                return card;
            }
            catch (Exception ex) { ex.ToString(); return null; }
        }

        public GetStartedCard(FirstRunRecord record, string dataDirectory, IDictionary<GetStartedStep, Action> actions)
        {
            // A null record or action map becomes an empty one, so no later code needs to check
            // for null.
            _record = record ?? new FirstRunRecord();
            _dataDirectory = dataDirectory;
            _actions = actions ?? new Dictionary<GetStartedStep, Action>();

            Title = "Get started";
            WindowStyle = WindowStyle.None;          // no caption: a caption reads as a second program
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;                   // it is not a program of its own
            ShowActivated = false;                   // a card never steals the focus of what was being used
            Topmost = true;                          // it sits over the window it points at
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            _heading = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            _heading.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var notNow = new Button
            {
                Content = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                Width = 26, Height = 26,
                Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                ToolTip = "Hide these steps",
                IsTabStop = false,
            };
            notNow.SetResourceReference(FrameworkElement.StyleProperty, "Mc.RowButton");
            notNow.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
            notNow.BorderBrush = Brushes.Transparent;   // the row button's template outlines the corner otherwise
            // Hiding is saved before the fade starts, so the card stays hidden next session even
            // if the program ends mid-fade.
            notNow.Click += (s, e) => { _record.Hidden = true; _record.Save(_dataDirectory); Leave(); };

            var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(notNow, Dock.Right);
            head.Children.Add(notNow);
            head.Children.Add(_heading);

            var list = new StackPanel { Margin = new Thickness(14, 8, 8, 10) };
            list.Children.Add(head);
            // Each row adds its tick to _checks, so progress can only be drawn after this loop.
            foreach (var step in FirstRunPlan.Steps(FirstRunPlan.Current))
                list.Children.Add(StepRow(step.Key, step.Value));
            Content = list;

            // Draws the ticks already recorded in earlier sessions.
            ShowProgress();
            // A close that Leave did not start raises no Dismissed, such as ShowFor replacing the
            // card or the owner closing.
            Closed += (s, e) => { if (_leaving) Dismissed?.Invoke(this, EventArgs.Empty); };
        }

        /// <summary>Records that <paramref name="step"/> is behind us, where ever a closing action runs.</summary>
        public void MarkDone(GetStartedStep step)
        {
            // Add returns false for a step already there, so a repeat neither saves again nor
            // starts a second timer.
            if (!_record.Done.Add(step)) return;     // done once already
            _record.Save(_dataDirectory);            // the record has to outlive the session
            ShowProgress();
            // ShowsGetStarted turns false once the last step is done.
            if (!_record.ShowsGetStarted)
            {
                // The last one keeps sitting where the user left it for a moment.
                var timer = new DispatcherTimer { Interval = DoneStay };
                // Stopping first makes the tick run once. Leave ignores any repeat anyway.
                timer.Tick += (s, e) => { timer.Stop(); Leave(); };
                timer.Start();
            }
        }

        /// <summary>One clickable row for a step.</summary>
        Border StepRow(GetStartedStep step, string text)
        {
            var mark = new TextBlock
            {
                Text = "\uE73E",
                FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 9,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            mark.SetResourceReference(TextBlock.ForegroundProperty, "AccentFgBrush");

            var check = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = mark,
            };
            // If a step appears twice in the plan, only its last row's tick is updated.
            _checks[step] = check;

            var label = new TextBlock { Text = text, FontSize = 12, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
            label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var grid = new DockPanel();
            DockPanel.SetDock(check, Dock.Left);
            grid.Children.Add(check);
            grid.Children.Add(label);

            var row = new Border { Child = grid, CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 7, 6, 7), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            row.MouseEnter += (s, e) => row.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");
            row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
            row.MouseLeftButtonUp += (s, e) =>
            {
                // A step with no action, or a null one, still takes the click. An action that
                // throws does not stop the step from being marked below.
                if (_actions.TryGetValue(step, out var action) && action != null)
                {
                    try { action(); } catch (Exception ex) { ex.ToString(); }
                }
                // Only the pretend trade counts as done on a click. Other steps are marked through
                // MarkDone once the step itself has been finished.
                if (step == GetStartedStep.FirstSimTrade) MarkDone(step);
            };
            return row;
        }

        void ShowProgress()
        {
            var done = 0;
            foreach (var pair in _checks)
            {
                var step = pair.Key;
                var check = pair.Value;
                var ticked = _record.Done.Contains(step);
                if (ticked) done++;
                check.SetResourceReference(Border.BorderBrushProperty, ticked ? "AccentBrush" : "TextDimBrush");
                if (ticked) check.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                else check.Background = Brushes.Transparent;
                // Hidden, not Collapsed, so an empty circle keeps the same layout as a ticked one.
                check.Child.Visibility = ticked ? Visibility.Visible : Visibility.Hidden;
            }
            // The total is the plan's count, not the number of ticks. For example, 3 ticked rows
            // of a 7-step plan read "Get started · 3 of 7".
            _heading.Text = Heading(done, FirstRunPlan.Steps(FirstRunPlan.Current).Count);
        }

        /// <summary>Fades it out and closes; straight away where the system turns animation off.</summary>
        void Leave()
        {
            // A second hide, or a finish during the fade, does nothing more.
            if (_leaving) return;
            _leaving = true;
            // When the system turns client-area animation off, the card closes at once with no
            // fade.
            if (!SystemParameters.ClientAreaAnimation) { Close(); return; }
            // Fades from the current opacity down to 0. The window closes only when the fade
            // completes.
            var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(CardWidth)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
            fade.Completed += (s, e) => Close();
            BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// Sits the card in the middle of the working area of the screen that
        /// <paramref name="owner"/> is on.
        /// </summary>
        void PlaceInMiddle(System.Windows.Forms.Form owner)
        {
            if (owner is null || owner.IsDisposed) return;
            var work = System.Windows.Forms.Screen.FromControl(owner).WorkingArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Func<Point> middle = () =>
            {
                // WorkingArea is in device pixels, but Left and Top are in device-independent
                // units. Until the window has a source, the point is used unscaled. At 150%
                // scaling, a middle of 960 px becomes 640.
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                return (src == null ? Matrix.Identity : src.CompositionTarget.TransformFromDevice).Transform(
                    new Point(work.Left + work.Width / 2.0, work.Top + work.Height / 2.0));
            };
            SourceInitialized += (s, e) =>
            {
                var at = middle();
                Left = at.X - Width / 2;
                // Only the width is known at this point, since the height comes from the content.
                Top = at.Y - 75;   // a little above the middle until the height is known
            };
            SizeChanged += (s, e) =>
            {
                // Re-centres whenever SizeToContent changes the height, for example as rows wrap.
                Top = middle().Y - ActualHeight / 2;
            };
        }

        /// <summary>Sits the card in the bottom right corner of the working area of the screen that <paramref name="owner"/> is on.</summary>
        void PlaceInCorner(System.Windows.Forms.Form owner)
        {
            if (owner is null || owner.IsDisposed) return;
            var work = System.Windows.Forms.Screen.FromControl(owner).WorkingArea;
            WindowStartupLocation = WindowStartupLocation.Manual;
            Func<Point> corner = () =>
            {
                var src = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                // Keeps a 16 px margin from the right and bottom edges of the working area.
                return (src == null ? Matrix.Identity : src.CompositionTarget.TransformFromDevice).Transform(
                    new Point(work.Right - 16, work.Bottom - 16));
            };
            SourceInitialized += (s, e) =>
            {
                var at = corner();
                // Right edge on the corner point. The first Top is provisional until SizeChanged
                // gives the real height.
                Left = at.X - Width;
                Top = at.Y - CardWidth;
            };
            SizeChanged += (s, e) =>
            {
                // Bottom edge on the corner point, moved again each time the height changes.
                Top = corner().Y - ActualHeight;
            };
        }
    }
}
