/*
 * Asks, in a borderless dialog, whether to restore the saved windows or keep the current ones, and
 * returns the answer as a bool. Both buttons and Escape go through Answer, which records PutBack
 * and ends the dialog. Ask builds the window, passes it to FirstRunWelcomeWindow.ShowCentered and
 * then reads PutBack. The put-back button is the default and is focused on load, so pressing Enter
 * right away restores the windows.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// Asked at the end of the Tour, which cleared the screen: put the saved windows back in place
    /// of the current ones, or keep what is there. Escape keeps them.
    /// </summary>
    public class PutBackWindow : Window {
        public const string Headline = "Put your windows back?";
        public const string Line = "Take the Tour cleared your screen to show you around. " +
            "Your windows are saved: have them back now, in place of these, or keep what is here.";
        public const string KeepNote = "If you keep these, your old windows stay in your Backups folder, " +
            "one Load Layout away.";
        public const string PutBackLabel = "Put my windows back";
        public const string KeepLabel = "Keep these";

        /// <summary>
        /// Stays false until Answer runs, so any close that bypasses Answer reads as keeping the
        /// current windows.
        /// </summary>
        public bool PutBack { get; private set; }
        public Button PutBackButton { get; }
        public Button KeepButton { get; }

        public PutBackWindow() {
            Title = Headline;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            SizeToContent = SizeToContent.Height;
            Width = 400;
            ShowInTaskbar = false;
            SetResourceReference(BackgroundProperty, "ChromeBrush");
            SetResourceReference(BorderBrushProperty, "LineBrush");
            BorderThickness = new Thickness(1);
            UseLayoutRounding = true;

            var head = new TextBlock {
                Text = Headline, FontSize = 22, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            };
            head.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            var ask = new TextBlock {
                Text = Line, FontSize = 13, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 18)
            };
            ask.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");

            // IsDefault makes Enter press this button, and it is also the button focused on
            // Loaded.
            PutBackButton = new Button {
                Content = PutBackLabel, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(14, 10, 14, 10), IsDefault = true,
                FocusVisualStyle = ModernFocus.Ring()
            };
            PutBackButton.SetResourceReference(FrameworkElement.StyleProperty, "Mc.PrimaryButton");
            PutBackButton.Click += (s, e) => Answer(true);
            KeepButton = new Button {
                Content = KeepLabel, FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 6, 0, 0),
                FocusVisualStyle = ModernFocus.Ring()
            };
            // The quiet style is assigned once from ModernControls rather than set as a resource
            // reference. It therefore does not follow later resource changes the way the primary
            // button's style does.
            KeepButton.Style = ModernControls.StyleOf("Mc.QuietButton");
            KeepButton.Click += (s, e) => Answer(false);
            var note = new TextBlock {
                Text = KeepNote, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 10, 0, 0)
            };
            note.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");

            var stack = new StackPanel { Margin = new Thickness(28, 26, 28, 20) };
            stack.Children.Add(head);
            stack.Children.Add(ask);
            stack.Children.Add(PutBackButton);
            stack.Children.Add(KeepButton);
            stack.Children.Add(note);
            Content = stack;

            // WindowStyle None leaves no title bar, so the window is dragged by its body. DragMove
            // only runs while the left button is down, because WPF throws otherwise.
            MouseLeftButtonDown += (s, e) => { if (MouseButtonState.Pressed == e.LeftButton) DragMove(); };
            PreviewKeyDown += (s, e) => {
                // Escape counts as Keep these, and marking it handled stops the key from going
                // further.
                if (Key.Escape == e.Key) { e.Handled = true; Answer(false); }
            };
            Loaded += (s, e) => PutBackButton.Focus();
        }

        /// <summary>Shows it modally, centered on its screen; true when they did put them back.</summary>
        public static bool Ask(System.Windows.Forms.IWin32Window owner) {
            var window = new PutBackWindow();
            FirstRunWelcomeWindow.ShowCentered(window, owner);
            // PutBack is read after ShowCentered returns, once Answer or some other close has
            // ended the window.
            return window.PutBack;
        }

        private void Answer(bool putBack) {
            PutBack = putBack;
            // Setting DialogResult throws InvalidOperationException when the window was not shown
            // as a dialog, and the catch closes it instead. PutBack is set before either path
            // runs.
            try { DialogResult = true; } catch (InvalidOperationException) { Close(); }
        }
    }
}
