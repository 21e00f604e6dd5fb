using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The Send menu's card: the windows a strategy can be put into.
    ///
    /// <para>
    /// One line each for where they are and how many strategies they hold. The
    /// button is disabled where the window already holds the strategy.
    /// </para>
    /// </summary>
    public partial class MsSendCard : UserControl
    {
        /// <summary>The user has chosen a window.</summary>
        public event Action<MsSendTarget> Chosen;
        /// <summary>The user wants a new window carrying the strategy.</summary>
        public event Action NewWindowRequested;
        /// <summary>The card has nothing left to say.</summary>
        public event Action Closed;

        public MsSendCard()
        {
            InitializeComponent();
        }

        public void Show(string strategyName, IList<MsSendTarget> windows)
        {
            note.Text = "Where should " + (string.IsNullOrWhiteSpace(strategyName) ? "this strategy" : strategyName)
                + " go? Its OddsMaker settings go with it, and this window is left as it is.";
            targets.ItemsSource = windows;
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            MsSendTarget target = (sender as FrameworkElement)?.DataContext as MsSendTarget;
            // Checked again here because the disabled button is only bound to CanAdd.
            if (target == null || !target.CanAdd) return;
            // Closed follows every choice, so handlers of Chosen may not rely on the card still
            // being open.
            Chosen?.Invoke(target);
            Closed?.Invoke();
        }

        private void New_Click(object sender, RoutedEventArgs e)
        {
            NewWindowRequested?.Invoke();
            Closed?.Invoke();
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }
    }
}
