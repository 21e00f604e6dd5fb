namespace CyleNia.TIProGUI.LimitAlerts
{
    /// <summary>
    /// An entry of a WinForms combo box: the text it shows and the value it stands for.
    /// </summary>
    public class ComboBoxItem
    {
        public ComboBoxItem(string text, object tag)
        {
            Text = text;
            Tag = tag;
        }

        public string Text { get; private set; }

        public object Tag { get; private set; }

        /// <summary>The combo box draws an item by its ToString, so this is the text.</summary>
        public override string ToString()
        {
            return Text ?? "";
        }
    }
}
