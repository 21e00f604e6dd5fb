/*
 * Builds and runs a borderless modal first-run card that switches among three pages by replacing
 * its Content. The pages are a thank-you page shown first, a tour of numbered pages, and a
 * question page where the reader picks a trading style or skips. The constructor builds the
 * thank-you and question pages once and keeps them in fields, while TourCard rebuilds each tour
 * page and replaces TourNextButton every time. ShowTour and ShowHolly handle each page switch:
 * they clear default buttons, set the sizing mode and animate the new page in, and OnKey reads
 * ShowingThanks and TourIndex to decide what each key does. Answer ends the dialog with Choice
 * set, and Ask, ResumeTour and ShowCentered show the window centred on the owner's screen.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using CyleNia.TIProGUI.AssistantV2;
using CyleNia.TIProGUI.AssistantV2.Holly;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// The card that opens a reader's first visit: a greeting, the question of how they trade, the thank-you page and the tour.
    /// </summary>
    public class FirstRunWelcomeWindow : Window
    {
        /// <summary>
        /// The window width, and also the height ShowCentered assumes for placement before the
        /// window has been laid out.
        /// </summary>
        public const double CardWidth = 400;

        readonly StackPanel _content;
        /// <summary>
        /// Pairs each style with its row, in the order of StarterWorkspace.Choices; ShowSelection
        /// repaints from this list and Up/Down move by its index.
        /// </summary>
        readonly List<KeyValuePair<TradingStyle, Border>> _rows = new List<KeyValuePair<TradingStyle, Border>>();

        public const string Introduction = "I watch every US stock as it trades. Tell me what you want to find, and I'll find it for you.";

        public const string Question = "How do you trade?";

        /// <summary>
        /// Set only by the tour-only constructor. It decides whether leaving the tour closes the
        /// window or returns to the question page, and whether the last button reads "Done".
        /// </summary>
        readonly bool _tourOnly;

        public const double TourPictureHeight = 236;

        /// <summary>
        /// A fixed window height while a tour page shows, so pages with different amounts of text
        /// keep one size; ShowHolly goes back to sizing by content.
        /// </summary>
        public const double TourHeight = 636;

        /// <summary>
        /// Used as the heading font size and also as the tour card's bottom margin.
        /// </summary>
        public const double TitleSize = 24;

        readonly StackPanel _thanks;

        public const string ThanksHeadline = "Thank you for subscribing to CyleNia";

        public const string ThanksLine = "We're grateful for your business, and excited to help you do better in the stock market.";

        public const string ThanksSince = "Helping investors “Do Better” since 2002";

        /// <summary>
        /// Null until Answer runs with a style, and still null when the reader skips.
        /// </summary>
        public TradingStyle? Choice { get; private set; }

        /// <summary>
        /// The highlighted style, starting at the first offered choice. Clicks and arrow keys
        /// change it, but it only counts once Answer copies it into Choice.
        /// </summary>
        public TradingStyle Selected { get; private set; } = StarterWorkspace.Choices[0].Style;

        public Button OpenButton { get; }
        public Button SkipButton { get; }

        /// <summary>The opening line for this reader: Holly's for the plans that show her, the assistant's for the other assistant plans, none otherwise.</summary>
        public static string GreetingFor(string firstName, FirstRunPlanKind plan)
        {
            // The Holly check comes first, so a plan that shows Holly gets her greeting without
            // the assistant check ever running.
            if (FirstRunPlan.ShowsHolly(plan)) return Greeting(firstName);
            if (!FirstRunPlan.HasAssistant(plan)) return null;
            string cleaned = CleanFirstName(firstName);
            return cleaned != null ? $"Hi {cleaned}, I'm your AI Assistant." : "Hi, I'm your AI Assistant.";
        }

        public static string Greeting(string firstName)
        {
            string cleaned = CleanFirstName(firstName);
            return cleaned != null ? $"Hi {cleaned}, I'm Holly." : "Hi, I'm Holly.";
        }

        /// <summary>The thank-you page's headline, with the carried name when there is one.</summary>
        public static string Thanks(string firstName)
        {
            string cleaned = CleanFirstName(firstName);
            return cleaned != null ? $"{cleaned}, thank you for subscribing to CyleNia" : ThanksHeadline;
        }

        /// <summary>
        /// The first name as it may be shown, or null when it is too short, too long or not made of letters, hyphens and
        /// apostrophes. A name written all in upper or all in lower case is given a leading capital.
        /// </summary>
        public static string CleanFirstName(string firstName)
        {
            // A null name becomes empty and surrounding spaces are dropped before the length test,
            // so " Ann " counts as three letters.
            string name = (firstName ?? "").Trim();
            if (name.Length < 2 || name.Length > 20)
                return null;
            foreach (char c in name)
            {
                // Any space, digit or other mark rejects the whole name; "Mary Ann" returns null
                // rather than a shortened name.
                if (!char.IsLetter(c) && c != '-' && c != '\'')
                    return null;
            }
            // A name equal to its upper (or lower) form is written in one case; mixed case such as
            // "McKay" keeps the reader's own capitals.
            bool upper = name.ToUpperInvariant() == name;
            bool lower = name.ToLowerInvariant() == name;
            if (upper | lower)
                name = char.ToUpperInvariant(name[0]).ToString() + name.Substring(1).ToLowerInvariant();
            return name;
        }

        /// <summary>
        /// The highest count of tour pages reached (index plus one); going back never lowers it.
        /// </summary>
        public int TourSeen { get; private set; }

        public bool TourFinished => TourSeen >= FirstRunTour.Pages.Count;

        /// <summary>
        /// -1 whenever no tour page is showing; OnKey and the Loaded handler use this to tell the
        /// tour apart from the other two pages.
        /// </summary>
        public int TourIndex { get; private set; } = -1;

        public Button TourNextButton { get; private set; }
        public Button SkipTourButton { get; private set; }

        public static FirstRunWelcomeWindow TourOnly(int startAt) => new FirstRunWelcomeWindow((string)null, startAt);

        /// <summary>
        /// Chains to the public constructor, which builds the thank-you and question pages for the
        /// current plan, then switches straight to a tour page.
        /// </summary>
        FirstRunWelcomeWindow(string firstName, int tourStart) : this(firstName)
        {
            _tourOnly = true;
            // Clamps the start page into range: with six pages, 9 opens index 5 and -2 opens index
            // 0.
            ShowTour(Math.Max(0, Math.Min(FirstRunTour.Pages.Count - 1, tourStart)));
        }

        public FirstRunWelcomeWindow(string firstName = null) : this(firstName, FirstRunPlan.Current) { }

        public FirstRunPlanKind Plan { get; }

        public FirstRunWelcomeWindow(string firstName, FirstRunPlanKind plan)
        {
            Plan = plan;
            Title = "Welcome to CyleNia";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Height follows the content on the thank-you and question pages; ShowTour switches to
            // a fixed height.
            SizeToContent = SizeToContent.Height;
            Width = CardWidth;
            ShowInTaskbar = false;
            // Resource references rather than fixed brushes, so the colours follow theme changes
            // while the window is open.
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            bool holly = FirstRunPlan.ShowsHolly(plan);
            bool assistant = FirstRunPlan.HasAssistant(plan);

            // The mark is loaded only when Holly isn't shown; if it can't be loaded, the avatar
            // circle has no background.
            ImageSource mark = holly ? null : ExitDialogWindow.LoadMark();
            Brush avatar = holly ? HollyFace() : mark != null ? new ImageBrush(mark) { Stretch = Stretch.UniformToFill } : null;
            var face = new Border
            {
                Width = 56,
                Height = 56,
                CornerRadius = new CornerRadius(28),
                BorderThickness = new Thickness(2),
                Background = avatar,
                VerticalAlignment = VerticalAlignment.Center
            };
            face.SetResourceReference(Border.BorderBrushProperty, "AccentBrush");
            RenderOptions.SetBitmapScalingMode(face, BitmapScalingMode.HighQuality);

            var who = new TextBlock
            {
                Text = holly ? "HOLLY" : "AI ASSISTANT",
                FontSize = 12,
                FontWeight = FontWeights.Bold
            };
            who.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var line = new TextBlock { Text = "Your AI helper at CyleNia", FontSize = 12, Margin = new Thickness(0, 1, 0, 0) };
            line.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            names.Children.Add(who);
            names.Children.Add(line);
            var header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(face);
            header.Children.Add(names);

            // GreetingFor can return null for plans without an assistant, but in that case this
            // text block is never added below.
            var greeting = new TextBlock
            {
                Text = GreetingFor(firstName, plan),
                FontSize = TitleSize, FontWeight = FontWeights.ExtraBold,
                LineHeight = 28.8, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 18, 0, 0)
            };
            greeting.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var introduction = new TextBlock
            {
                Text = Introduction,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            introduction.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            var question = new TextBlock
            {
                Text = Question,
                FontSize = 14, FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 20, 0, 10)
            };
            question.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

            var stack = new StackPanel();
            foreach (StyleChoice choice in StarterWorkspace.Choices)
            {
                Border row = Row(choice);
                stack.Children.Add(row);
                _rows.Add(new KeyValuePair<TradingStyle, Border>(choice.Style, row));
            }

            OpenButton = new Button
            {
                Content = "Set up my screen",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 18, 0, 0),
                FocusVisualStyle = ModernFocus.Ring()
            };
            OpenButton.SetResourceReference(StyleProperty, "Mc.PrimaryButton");
            OpenButton.Click += delegate { Answer(Selected); };

            SkipButton = new Button
            {
                Content = "Skip, I'll set it up myself",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 6, 0, 0),
                FocusVisualStyle = ModernFocus.Ring()
            };
            SkipButton.Style = ModernControls.StyleOf("Mc.QuietButton");
            SkipButton.Click += delegate { Answer(null); };

            _content = new StackPanel { Margin = new Thickness(28, 28, 28, 18) };
            if (assistant)
            {
                _content.Children.Add(header);
                _content.Children.Add(greeting);
                _content.Children.Add(introduction);
            }
            else
            {
                // Without the header lines the question comes first, so its top margin is dropped
                // and the panel's own 28-pixel margin sets the gap.
                question.Margin = new Thickness(0, 0, 0, 10);
            }
            _content.Children.Add(question);
            _content.Children.Add(stack);
            _content.Children.Add(OpenButton);
            _content.Children.Add(SkipButton);

            // Paints the first choice as selected before any page appears.
            ShowSelection();
            // The thank-you page hands back its two buttons so their clicks can be wired here, to
            // the tour and to the question page.
            _thanks = ThanksPage(firstName, plan, out Button carryOn, out Button skipTour);
            ContinueButton = carryOn;
            ContinueButton.Click += delegate { ShowTour(0); };
            SkipTourButton = skipTour;
            SkipTourButton.Click += delegate { ShowHolly(); };

            // Every window starts on the thank-you page; the tour-only constructor moves on to a
            // tour page straight after this.
            Content = _thanks;

            // With no title bar, pressing any free part of the card drags the window; rows mark
            // their own presses handled first. The state check guards DragMove, which throws when
            // the left button isn't down.
            MouseLeftButtonDown += (s, e) => { if (MouseButtonState.Pressed == e.LeftButton) DragMove(); };
            PreviewKeyDown += OnKey;
            Loaded += delegate
            {
                var page = (FrameworkElement)Content;
                // Focus goes to the button of whichever page is showing when the window first
                // appears.
                Button focus = ShowingThanks ? ContinueButton : TourIndex >= 0 ? TourNextButton : OpenButton;
                focus?.Focus();
                Rise(page);
            };
        }

        /// <summary>Shows one tour page.</summary>
        public void ShowTour(int index)
        {
            // An out-of-range index leaves the current page unchanged.
            if (index < 0 || index >= FirstRunTour.Pages.Count)
                return;
            TourIndex = index;
            // Example: viewing pages 0 to 3 and then going back to 1 leaves TourSeen at 4.
            TourSeen = Math.Max(TourSeen, index + 1);
            // Must run before TourCard replaces TourNextButton; clearing afterwards would miss the
            // previous page's Next button.
            ClearDefaults();

            FrameworkElement page = TourCard(index);
            // Switches off content sizing so the fixed tour height below takes effect instead of
            // the content's height.
            SizeToContent = SizeToContent.Manual;
            Height = TourHeight;
            Content = page;
            TourNextButton.IsDefault = true;
            TourNextButton.Focus();
            Rise(page);
        }

        // A tour replayed on its own closes the window; the first-run tour goes back to the question instead.
        public void CloseTour() { if (_tourOnly) Close(); else ShowHolly(); }

        /// <summary>
        /// Clears the default flag on every page's main button, so Enter acts only on the one the
        /// caller sets next. TourNextButton is null until the first tour page is built.
        /// </summary>
        void ClearDefaults()
        {
            ContinueButton.IsDefault = false;
            OpenButton.IsDefault = false;
            if (TourNextButton != null)
                TourNextButton.IsDefault = false;
        }

        FrameworkElement TourCard(int index)
        {
            // FirstRunPlan.Page fits the page's wording to the window's plan.
            TourPage page = FirstRunPlan.Page(FirstRunTour.Pages[index], Plan);
            bool last = index == FirstRunTour.Pages.Count - 1;

            var count = new TextBlock
            {
                Text = FirstRunTour.Progress(index),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            count.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
            // The close button is left out of Tab order, so Tab moves between Back and Next; Esc
            // closes the tour the same way through OnKey.
            var close = new Button
            {
                Content = "\uE8BB",
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 9,
                Width = 28, Height = 28, Padding = new Thickness(0),
                BorderThickness = new Thickness(0),
                ToolTip = "Close the tour (Esc)",
                IsTabStop = false
            };
            close.SetResourceReference(StyleProperty, "Mc.RowButton");
            close.SetResourceReference(ForegroundProperty, "TextDimBrush");
            close.BorderBrush = Brushes.Transparent;
            close.Click += delegate { CloseTour(); };

            // Close is docked right before the count is added, so the count fills the rest of the
            // row.
            var chrome = new DockPanel();
            DockPanel.SetDock(close, Dock.Right);
            chrome.Children.Add(close);
            chrome.Children.Add(count);

            var glyph = new TextBlock
            {
                Text = page.Glyph,
                FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 26,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            // A page without a picture of its own is led by its symbol in a round field.
            var plate = new Border
            {
                Width = 72, Height = 72,
                CornerRadius = new CornerRadius(36),
                Child = glyph, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
            };
            plate.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");

            var label = new TextBlock
            {
                Text = page.Label, FontSize = 11, FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 16, 0, 0)
            };
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");

            var title = new TextBlock
            {
                Text = page.Title,
                FontSize = TitleSize, FontWeight = FontWeights.ExtraBold,
                LineHeight = 28.8, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var text = new TextBlock { Text = page.Text, FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
            text.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var dots = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
            // Example: on index 2 of five pages, dots 0 and 1 are short accent dots, dot 2 is an
            // 18-pixel accent bar, and dots 3 and 4 use the line colour.
            for (int i = 0; i < FirstRunTour.Pages.Count; i++)
            {
                var dot = new Border
                {
                    Width = i == index ? 18 : 7, Height = 7,
                    CornerRadius = new CornerRadius(3.5),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                dot.SetResourceReference(Border.BackgroundProperty, i <= index ? "AccentBrush" : "LineBrush");
                dots.Children.Add(dot);
            }

            var back = new Button { Content = "Back", FontSize = 12, Padding = new Thickness(12, 8, 12, 8), FocusVisualStyle = ModernFocus.Ring() };
            back.Style = ModernControls.StyleOf("Mc.QuietButton");
            // Hidden rather than Collapsed, so the button keeps its space in the action row on the
            // first page.
            back.Visibility = index > 0 ? Visibility.Visible : Visibility.Hidden;
            back.Click += delegate { ShowTour(index - 1); };

            // Each page gets a fresh Next button whose click handler captures that page's index,
            // so every button steps from its own page.
            TourNextButton = new Button
            {
                Content = last ? _tourOnly ? "Done" : "Set up my screen" : "Next",
                FontSize = 13, MinWidth = 120,
                Padding = new Thickness(16, 9, 16, 9),
                FocusVisualStyle = ModernFocus.Ring()
            };
            TourNextButton.SetResourceReference(StyleProperty, "Mc.PrimaryButton");
            TourNextButton.Click += delegate { if (last) CloseTour(); else ShowTour(index + 1); };

            // LastChildFill is off so Back keeps its natural width on the left instead of
            // stretching across the row.
            var actions = new DockPanel { Margin = new Thickness(0, 22, 0, 0), LastChildFill = false };
            DockPanel.SetDock(TourNextButton, Dock.Right);
            actions.Children.Add(TourNextButton);
            actions.Children.Add(back);

            var visual = new Border
            {
                Height = TourPictureHeight,
                Margin = new Thickness(0, 8, 0, 0),
                CornerRadius = new CornerRadius(10)
            };
            // Pages with a known visual get a live preview; the Screener preview is 8 pixels
            // shorter than the frame and sits at its bottom.
            if (TourVisual.Radar == page.Visual)
                visual.Child = new RadarView { Height = TourPictureHeight };
            else if (TourVisual.Screener == page.Visual)
                visual.Child = new ScreenerPreview { Height = 228.0, VerticalAlignment = VerticalAlignment.Bottom };
            else if (TourVisual.Holly == page.Visual)
                visual.Child = new HollyTryoutPreview { Height = TourPictureHeight };
            else if (TourVisual.Odds == page.Visual)
                visual.Child = new OddsPreview { Height = TourPictureHeight };
            else
            {
                visual.Child = plate;
                visual.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
            }

            var footer = new StackPanel();
            footer.Children.Add(dots);
            footer.Children.Add(actions);

            var words = new StackPanel();
            if (!string.IsNullOrEmpty(page.PlanLabel))
            {
                var tagText = new TextBlock { Text = page.PlanLabel, FontSize = 11, FontWeight = FontWeights.SemiBold };
                tagText.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
                // The negative bottom margin pulls the next line up 10 pixels, under the tag.
                var tag = new Border { Child = tagText, Padding = new Thickness(9, 3, 9, 3), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 12, 0, -10) };
                tag.SetResourceReference(Border.BackgroundProperty, "InsetBrush");
                tag.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
                words.Children.Add(tag);
            }
            // An empty label is left out, so no 16-pixel gap appears above the title.
            if (label.Text.Length > 0)
                words.Children.Add(label);
            words.Children.Add(title);
            words.Children.Add(text);

            var copy = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            copy.Children.Add(visual);

            // The badge sits beside the text only on the Holly page, and only for plans that show
            // Holly.
            if (TourVisual.Holly == page.Visual && FirstRunPlan.ShowsHolly(Plan))
            {
                var picture = new DockPanel();
                var avatar = new NightBadge { Width = 80, Height = 80, Margin = new Thickness(12, 18, 0, 0), VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(avatar, Dock.Right);
                picture.Children.Add(avatar);
                picture.Children.Add(words);
                copy.Children.Add(picture);
            }
            else
            {
                copy.Children.Add(words);
            }

            // Chrome is docked to the top and the footer to the bottom first; copy is added last,
            // so it fills the height between them.
            var card = new DockPanel { Margin = new Thickness(28, 18, 18, TitleSize) };
            DockPanel.SetDock(chrome, Dock.Top);
            DockPanel.SetDock(footer, Dock.Bottom);
            footer.Margin = new Thickness(0, 0, 10, 0);
            card.Children.Add(chrome);
            card.Children.Add(footer);
            card.Children.Add(copy);
            return card;
        }

        /// <summary>True while the thank-you page is the visible one.</summary>
        public bool ShowingThanks => Content == _thanks;

        /// <summary>
        /// The "Show me around" button from the thank-you page; its click opens the first tour
        /// page.
        /// </summary>
        public Button ContinueButton { get; }

        /// <summary>
        /// The page after the offer: the thanks, what the plan brings, and the way into the tour with the way past it beside it.
        /// The premium plan is shown its badge in place of the mark.
        /// </summary>
        static StackPanel ThanksPage(string firstName, FirstRunPlanKind plan, out Button carryOn, out Button skipTour)
        {
            // The mark is loaded for every plan but shown only when the plan isn't Premium.
            ImageSource mark = ExitDialogWindow.LoadMark();
            var picture = new Border
            {
                Width = 64, Height = 64,
                CornerRadius = new CornerRadius(15),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = mark != null ? new ImageBrush(mark) { Stretch = Stretch.UniformToFill } : (Brush)null
            };
            RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.HighQuality);

            var thanks = new TextBlock
            {
                Text = FirstRunPlan.Thanks(firstName, plan),
                FontSize = TitleSize, FontWeight = FontWeights.ExtraBold,
                LineHeight = 28.8, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 20, 0, 0)
            };
            thanks.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var changes = new TextBlock
            {
                Text = FirstRunPlan.ThanksLine(plan),
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0)
            };
            changes.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var since = new TextBlock
            {
                Text = ThanksSince,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 8, 0, 0)
            };
            since.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            // Marked as default so Enter on the opening page starts the tour.
            carryOn = new Button
            {
                Content = "Show me around",
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 28, 0, 0),
                IsDefault = true,
                FocusVisualStyle = ModernFocus.Ring()
            };
            carryOn.SetResourceReference(StyleProperty, "Mc.PrimaryButton");
            skipTour = new Button
            {
                Content = "Skip the tour",
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 6, 0, 0),
                FocusVisualStyle = ModernFocus.Ring()
            };
            skipTour.Style = ModernControls.StyleOf("Mc.QuietButton");

            var stack = new StackPanel { Margin = new Thickness(32, 36, 32, 22) };
            if (FirstRunPlanKind.Premium == plan)
                stack.Children.Add(new EliteCompanyBadge { Width = 132, Height = 132, HorizontalAlignment = HorizontalAlignment.Center });
            else
                stack.Children.Add(picture);
            stack.Children.Add(thanks);
            stack.Children.Add(changes);
            stack.Children.Add(since);
            stack.Children.Add(carryOn);
            stack.Children.Add(skipTour);
            return stack;
        }

        /// <summary>The question page, from anywhere in the tour or from the thank-you page.</summary>
        public void ShowHolly()
        {
            // If the question page is already up, focus and animation aren't run again.
            if (Content == _content)
                return;
            ClearDefaults();
            // Resetting TourIndex makes OnKey and the Loaded handler treat the window as off the
            // tour again.
            TourIndex = -1;
            SizeToContent = SizeToContent.Height;
            Content = _content;
            OpenButton.IsDefault = true;
            OpenButton.Focus();
            Rise(_content);
        }

        public static FirstRunWelcomeWindow Ask(System.Windows.Forms.IWin32Window owner, string firstName)
        {
            // Uses FirstRunPlan.Current for the plan, through the one-argument constructor.
            var window = new FirstRunWelcomeWindow(firstName);
            ShowCentered(window, owner);
            return window;
        }

        /// <summary>
        /// Shows <paramref name="window"/> modally, centred over the working area of the screen <paramref name="owner"/> is on.
        /// </summary>
        internal static void ShowCentered(Window window, System.Windows.Forms.IWin32Window owner)
        {
            ModernWindowHost.Prepare(window, owner);
            PutAboveTheCard(window);
            var host = owner as System.Windows.Forms.Control;
            // A control maps to its form, and a form is used as is. With neither, the window opens
            // without the manual centring below.
            System.Windows.Forms.Form form = host?.FindForm() ?? owner as System.Windows.Forms.Form;
            if (form != null && !form.IsDisposed)
            {
                // The screen's working area, which leaves out the taskbar, measured in device
                // pixels.
                System.Drawing.Rectangle work = System.Windows.Forms.Screen.FromControl(form).WorkingArea;
                window.WindowStartupLocation = WindowStartupLocation.Manual;
                // Placement runs again on every size change because the height changes when pages
                // switch, for example to the 636-unit tour height.
                Action place = delegate
                {
                    var source = PresentationSource.FromVisual(window) as HwndSource;
                    // TransformFromDevice turns device pixels into WPF units; at 150% scaling a
                    // 1920-pixel-wide area becomes 1280 units. Before the window has a source, no
                    // scaling is applied.
                    Matrix devices = source == null ? Matrix.Identity : source.CompositionTarget.TransformFromDevice;
                    var bounds = new Rect(devices.Transform(new Point(work.Left, work.Top)),
                                          devices.Transform(new Point(work.Right, work.Bottom)));
                    // Before the first layout ActualHeight is 0, so CardWidth stands in for the
                    // height; SizeChanged centres the window again once the real height is known.
                    double height = window.ActualHeight > 0 ? window.ActualHeight : CardWidth;
                    Point at = FirstRunPlacement.CenterCard(bounds, new Size(window.Width, height));
                    window.Left = at.X;
                    window.Top = at.Y;
                };
                window.SourceInitialized += delegate { place(); };
                window.SizeChanged += delegate { place(); };
            }
            // Blocks until the window closes.
            window.ShowDialog();
        }

        /// <summary>Keeps the window above the get-started card while that card is up.</summary>
        public static void PutAboveTheCard(Window window)
        {
            if (GetStartedCard.IsUp)
                window.Topmost = true;
        }

        public static int ResumeTour(System.Windows.Forms.IWin32Window owner, int seen)
        {
            // FirstRunTour.ResumeAt picks the page to reopen, based on how many pages were seen
            // before.
            var again = TourOnly(FirstRunTour.ResumeAt(seen));
            ShowCentered(again, owner);
            // Example: with seen 3, if the reader gets to page index 4, TourSeen is 5 and 5 is
            // returned; the result is never below the count passed in.
            return Math.Max(seen, again.TourSeen);
        }

        /// <summary>
        /// Draws the face of the hero the reader chose. If no brush comes back or an exception is
        /// thrown, it falls back to the mark, and to null if that is missing too.
        /// </summary>
        static Brush HollyFace()
        {
            try
            {
                // The reader's choice decides which face is drawn.
                HollyHeroKind heroKind = AssistantFaces.Chosen(AssistantFaces.HeroSetting());
                Brush face = HollyHero.FaceBrush(heroKind, HollyHero.FaceSource(heroKind));
                if (face != null)
                    return face;
            }
            catch (Exception error)
            {
                _ = error.ToString();
            }
            ImageSource holly = ExitDialogWindow.LoadMark();
            return holly != null ? (Brush)new ImageBrush(holly) { Stretch = Stretch.UniformToFill } : null;
        }

        public void Select(TradingStyle style)
        {
            // Repaints every row at once so the new choice shows straight away.
            Selected = style;
            ShowSelection();
        }

        void Answer(TradingStyle? style)
        {
            Choice = style;
            // Setting DialogResult closes a modal window, with true for a chosen style and false
            // for a skip. WPF throws InvalidOperationException when the window wasn't opened with
            // ShowDialog.
            try { DialogResult = style.HasValue; }
            catch (InvalidOperationException) { Close(); }   // Not shown modally: close without a result.
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            // Keys mean different things on each page: the thank-you page, a tour page, or the
            // question page.
            if (ShowingThanks)
            {
                if (Key.Escape == e.Key)
                {
                    e.Handled = true;
                    // Esc on the thank-you page skips the tour and opens the question page.
                    ShowHolly();
                }
                return;
            }
            if (TourIndex >= 0)
            {
                if (Key.Escape == e.Key)
                {
                    e.Handled = true;
                    CloseTour();
                }
                else if (Key.Right == e.Key)
                {
                    // Arrows are marked handled even at either end, so they never move focus
                    // between buttons; the first and last pages simply stay put.
                    e.Handled = true;
                    if (TourIndex < FirstRunTour.Pages.Count - 1)
                        ShowTour(TourIndex + 1);
                }
                else if (Key.Left == e.Key)
                {
                    e.Handled = true;
                    if (TourIndex > 0)
                        ShowTour(TourIndex - 1);
                }
                return;
            }

            switch (e.Key)
            {
                case Key.Escape:
                    e.Handled = true;
                    // Esc on the question page is the same as the skip button.
                    Answer(null);
                    break;
                case Key.Up:
                case Key.Down:
                    e.Handled = true;
                    int at = _rows.FindIndex(r => r.Key == Selected);
                    // Example: with three rows and the first selected, Up gives -1, clamped to 0,
                    // and Down gives 1. If Selected isn't in the list, FindIndex returns -1, so
                    // Down lands on row 0.
                    int to = Math.Max(0, Math.Min(_rows.Count - 1, at + (Key.Up == e.Key ? -1 : 1)));
                    Select(_rows[to].Key);
                    break;
            }
        }

        /// <summary>
        /// ShowSelection depends on this layout: the row's child is a DockPanel whose first child
        /// is the ring, and the ring's child is the fill. Reordering these breaks its casts.
        /// </summary>
        Border Row(StyleChoice choice)
        {
            var dot = new Border
            {
                Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2),
                Margin = new Thickness(0, 2, 12, 0), VerticalAlignment = VerticalAlignment.Top,
                Child = new Border { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), Tag = "fill" },
                Tag = "dot"
            };

            var title = new TextBlock { Text = choice.Title, FontSize = 14, FontWeight = FontWeights.SemiBold };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var detail = new TextBlock { Text = choice.Detail, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            detail.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            var text = new StackPanel();
            text.Children.Add(title);
            text.Children.Add(detail);

            var inner = new DockPanel();
            DockPanel.SetDock(dot, Dock.Left);
            inner.Children.Add(dot);
            inner.Children.Add(text);

            var row = new Border
            {
                Child = inner,
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 8),
                Cursor = Cursors.Hand,
                Background = Brushes.Transparent
            };
            // A single click selects on release and marks the event handled.
            row.MouseLeftButtonUp += (s, e) =>
            {
                e.Handled = true;
                Select(choice.Style);
            };
            // Handling the press stops the window's drag handler from starting DragMove on a row.
            row.MouseLeftButtonDown += (s, e) =>
            {
                e.Handled = true;
                if (2 == e.ClickCount)
                {
                    Select(choice.Style);
                    Answer(choice.Style);   // WPF has no double-click of its own for a bordered element.
                }
            };
            // Hover changes repaint the rows, because ShowSelection reads IsMouseOver for the
            // border colour.
            row.MouseEnter += delegate { ShowSelection(); };
            row.MouseLeave += delegate { ShowSelection(); };
            return row;
        }

        void ShowSelection()
        {
            foreach (KeyValuePair<TradingStyle, Border> entry in _rows)
            {
                Border row = entry.Value;
                bool on = entry.Key == Selected;
                // The selected row's accent border wins over the hover colour.
                row.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : row.IsMouseOver ? "LineHoverBrush" : "LineBrush");
                if (on)
                    row.SetResourceReference(Border.BackgroundProperty, "RowSelectedWashBrush");
                else
                    row.Background = Brushes.Transparent;
                var inner = (DockPanel)row.Child;
                var dot = (Border)inner.Children[0];
                dot.SetResourceReference(Border.BorderBrushProperty, on ? "AccentBrush" : "TextDimBrush");
                var fill = (Border)dot.Child;
                if (on)
                    fill.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
                else
                    fill.Background = Brushes.Transparent;
            }
        }

        // ------------------------------------------------------------ Motion

        /// <summary>
        /// The page rises a few pixels as it appears, unless the system has client-area animation turned off.
        /// </summary>
        static void Rise(FrameworkElement page)
        {
            if (!SystemParameters.ClientAreaAnimation)
                return;
            // The page starts 8 pixels low and eases up to 0 over 180 ms; a render transform moves
            // only the drawing, not the layout.
            var shift = new TranslateTransform(0, 8);
            page.RenderTransform = shift;
            var animation = new System.Windows.Media.Animation.DoubleAnimation(0, TimeSpan.FromMilliseconds(180))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            shift.BeginAnimation(TranslateTransform.YProperty, animation);
        }
    }
}
