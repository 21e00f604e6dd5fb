using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// The window's Name button opens this card, which says in words what changing the name
    /// changes and what clearing it gives.
    /// </summary>
    public partial class MsNameCard : UserControl
    {
        /// <summary>Saved: the new name, or null to go back to the default one.</summary>
        public event Action<string> Saved;

        public event Action Closed;

        public MsNameCard()
        {
            InitializeComponent();
        }

        /// <summary><paramref name="current"/> is the name in force now; <paramref name="defaultName"/> is what clearing it gives.</summary>
        public void Show(string current, string defaultName)
        {
            note.Text = "The name shows in the title bar and on a dock tab. Leave it empty to go back to \"" +
                        defaultName + "\".";
            nameBox.Text = current ?? "";
            // At Background priority the focus is set after the card has been laid out and shown;
            // calling it at once could fail while the card is still hidden.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                nameBox.Focus();
                nameBox.SelectAll();
            }), DispatcherPriority.Background);
        }

        private void NameBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                Save_Click(sender, e);
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            string text = (nameBox.Text ?? "").Trim();
            // An empty or blank name becomes null, which the handler takes to mean the default
            // name.
            Saved?.Invoke(text.Length == 0 ? null : text);
            // Closed follows Saved, so the new name is in place before the card goes away.
            Closed?.Invoke();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Closed?.Invoke();
        }
    }
}
