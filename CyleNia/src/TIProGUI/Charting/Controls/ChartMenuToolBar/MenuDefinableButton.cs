using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    /// <summary>
    /// A toolbar button that shows whether what it starts is set up: DefinedImage when it is
    /// (with DefinedMouseDownImage while pressed), UndefinedImage, grey, when it is not. It can
    /// be clicked either way; SetDefinition switches the look.
    /// </summary>
    public class MenuDefinableButton : MenuButton
    {
        public Image DefinedImage { get; set; }
        public Image UndefinedImage { get; set; }
        public Image DefinedMouseDownImage { get; set; }

        public bool IsDefined { get; private set; }

        public void SetDefinition(bool isDefined)
        {
            IsDefined = isDefined;
            Image = isDefined ? DefinedImage : UndefinedImage;
        }

        /// <summary>The definition decides the image, not the theme.</summary>
        public override void SetTheme(Color backColor)
        {
            IsDarkTheme = backColor.IsDark(0.5f);
            Image = IsDefined ? DefinedImage : UndefinedImage;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (IsDefined && DefinedMouseDownImage != null)
                Image = DefinedMouseDownImage;
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            Image = IsDefined ? DefinedImage : UndefinedImage;
        }
    }
}
