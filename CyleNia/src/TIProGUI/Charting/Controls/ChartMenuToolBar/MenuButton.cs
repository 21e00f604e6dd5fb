/*
 * An 18-pixel flat, borderless toolbar button that holds a light and a dark image and shows one of
 * them according to SetTheme. SetTheme takes either a flag or a background colour, which it tests
 * with IsDark at a 0.5 threshold. Tooltip text and click handlers are supplied through assign-only
 * properties.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar
{
    [DesignerCategory("")] // Prevents designer from displaying it in the toolbox
    public class MenuButton : Button
    {
        public Image LightImage { get; set; }
        public Image DarkImage { get; set; }

	    /// <summary>
	    /// Each assignment adds the handler to Click, so repeated assignments stack; reading always
	    /// returns null.
	    /// </summary>
	    public EventHandler ClickSubscriber
	    {
		    get
		    {
			    return null;
		    }
		    set
		    {
			    Click += value;
		    }
	    }

	    public ToolTip _toolTip { get; set; }
	    public string ToolTipText
	    {
		    get
		    {
			    return null;
		    }
		    set
		    {
			    if ( _toolTip == null )
			    {
				    _toolTip = new ToolTip();
			    }
			    _toolTip.SetToolTip(this, value);
		    }
	    }

	    public MenuButton() : base()
        {
            Height = 18;
            Width = 18;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
            ImageAlign = ContentAlignment.MiddleCenter;
            Padding = new Padding(0, 0, 1, 1);
            // Text is not selectable
            SetStyle(ControlStyles.Selectable, false);
            // Transparent hover and pressed colours keep the flat button from drawing a highlight
            // behind its image.
            FlatAppearance.MouseOverBackColor = Color.Transparent;
            FlatAppearance.MouseDownBackColor = Color.Transparent;
        }

        public bool IsDarkTheme { get; set; }
        public virtual void SetTheme(Color backColor)
        {
            IsDarkTheme = backColor.IsDark(0.5f);
            Image = IsDarkTheme ? DarkImage : LightImage;
        }

        public virtual void SetTheme(bool isDarkTheme)
        {
            IsDarkTheme = isDarkTheme;
            Image = IsDarkTheme ? DarkImage : LightImage;
        }
    }
}
