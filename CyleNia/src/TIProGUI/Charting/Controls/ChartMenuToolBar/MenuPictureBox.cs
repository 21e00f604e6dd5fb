/*
 * An 18-pixel transparent, non-focusable picture box that switches between a light and a dark
 * image when SetTheme tests the given background colour with IsDark at 0.5.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    [DesignerCategory("")] // Prevents designer from displaying it in the toolbox
    public class MenuPictureBox : PictureBox
    {
        public Image LightImage { get; set; }
        public Image DarkImage { get; set; }
	    public ToolTip _toolTip { get; set; }

	    public string ToolTipText
	    {
		    get
		    {
			    return null;
		    }
		    // The ToolTip is created on the first assignment and reused after that; the text is
		    // kept only in the ToolTip, so the getter yields null.
		    set
		    {
			    if (_toolTip == null) {
				    _toolTip = new ToolTip();
			    }
			    _toolTip.SetToolTip(this, value);
		    }
	    }

	    public MenuPictureBox() : base()
	    {
		    Height = 18;
		    Width = 18;
		    BackColor = Color.Transparent;
		    Padding = new Padding(0, 0, 1, 1);
		    // Text is not selectable
		    SetStyle(ControlStyles.Selectable, false);
		}

		public bool IsDarkTheme { get; set; }
		public virtual void SetTheme(Color backColor)
		{
			IsDarkTheme = backColor.IsDark(0.5f);
			Image = IsDarkTheme ? DarkImage : LightImage;
		}
    }
}
