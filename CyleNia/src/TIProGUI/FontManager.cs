using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Puts the user's font (GuiEnvironment.FontSettings) on a form and all its controls. The form
    /// was designed with a font of defaultFontSize points; a control whose designer font was bigger
    /// or smaller keeps that ratio to the user's size, and keeps its own style (bold, italic).
    /// The designer sizes are remembered on the first call, so calling selectTheFont again after
    /// the user changed the font does not grow the controls step by step.
    /// </summary>
    public class FontManager
    {
        private readonly Control _form;
        private readonly float _defaultFontSize;
        private readonly Dictionary<Control, Font> _designerFonts = new Dictionary<Control, Font>();

        public FontManager(Control form, float defaultFontSize)
        {
            _form = form;
            _defaultFontSize = defaultFontSize;
        }

        public void selectTheFont()
        {
            Font font = GuiEnvironment.FontSettings;
            if (null == _form || null == font)
                return;
            Apply(_form, font);
        }

        private void Apply(Control control, Font font)
        {
            Font designerFont;
            if (!_designerFonts.TryGetValue(control, out designerFont))
            {
                designerFont = control.Font;
                _designerFonts[control] = designerFont;
            }
            float size = font.SizeInPoints;
            if (_defaultFontSize > 0 && null != designerFont)
                size = designerFont.SizeInPoints * font.SizeInPoints / _defaultFontSize;
            FontStyle style = null == designerFont ? font.Style : designerFont.Style;
            control.Font = new Font(font.FontFamily, size, style, GraphicsUnit.Point);
            foreach (Control child in control.Controls)
                Apply(child, font);
        }
    }
}
