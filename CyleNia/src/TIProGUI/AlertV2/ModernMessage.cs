using System.Windows.Forms;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The message boxes of the v2 windows: a note with one button, and a question with two.
    /// </summary>
    public static class ModernMessage
    {
        public static void Tell(IWin32Window owner, string text, string title)
        {
            MessageBox.Show(owner, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// True when the first answer is chosen. The answers are named by the caller; the box
        /// offers them as its Yes and No buttons.
        /// </summary>
        public static bool Ask(IWin32Window owner, string text, string title, string yes, string no)
        {
            return MessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
