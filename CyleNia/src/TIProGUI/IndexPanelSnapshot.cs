using System.Drawing;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One index tile's quote and colours as it shows them, for the toolbar's index chip.
    /// </summary>
    public sealed class IndexPanelSnapshot
    {
        public string Name;
        public string Arrow;
        public string Change;
        public string Last;
        public string Percent;
        public Color Back;
        public Color Fore;
    }
}
