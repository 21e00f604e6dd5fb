using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// Message panel for an EOC window that cannot show its signals, with
    /// an optional learn-more link.
    /// </summary>
    public partial class EocLockedView : UserControl
    {
        public EocLockedView()
        {
            InitializeComponent();
        }

        /// <summary>Raised when the learn-more link is clicked.</summary>
        public event Action LinkClicked;

        /// <summary>Shows the message and the link; an empty link text hides
        /// the link.</summary>
        public void Show(string text, string learnText)
        {
            message.Text = text ?? "";
            learn.Text = learnText ?? "";
            // Null and empty both hide the link; the text is still stored, but LinkText reports
            // null while it is hidden.
            learn.Visibility = string.IsNullOrEmpty(learnText) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>The message as drawn.</summary>
        public string MessageText => message.Text;

        /// <summary>The link as drawn, or null when the view is showing no
        /// link.</summary>
        public string LinkText => learn.Visibility == Visibility.Visible ? learn.Text : null;

        private void Learn_Click(object sender, MouseButtonEventArgs e)
        {
            LinkClicked?.Invoke();
        }
    }
}
