using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// A panel that draws without flicker: the marketing panels with a background picture, the
    /// channel picture panels, the top-list panel of the single stock window.
    /// </summary>
    public class CustomPanel : Panel
    {
        public CustomPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
