/*
 * Puts a row of link-styled buttons on a wrapping panel, and each one shows the end-of-day card
 * through EndOfDay.Instance.Preview. The main link passes null. The two development-mode links
 * pass true for Premium and false for Standard.
 */
using System.Windows;
using System.Windows.Controls;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.EndOfDayV2
{
    /// <summary>
    /// Links that show the end-of-day card on demand. The Premium and Standard previews appear only in
    /// development mode.
    /// </summary>
    public sealed class EodPreviewLinks : WrapPanel
    {
        public EodPreviewLinks()
        {
            Add("Show me now", null,
                "The card for the last session, now");

            if (GuiEnvironment.DevelopmentMode)
            {
                Add("Preview Premium", true,
                    "Development mode: the Premium card (no use cases recorded)");
                Add("Preview Standard", false,
                    "Development mode: the Standard card, with the upgrade (no use cases recorded)");
            }
        }

        void Add(string text, bool? premium, string tip)
        {
            var button = new Button
            {
                Content = text, ToolTip = tip, Margin = new Thickness(0, 0, 14, 0),
            };
            button.SetResourceReference(FrameworkElement.StyleProperty, "Op.Link");
            // Nothing happens on a click if EndOfDay.Instance is null.
            button.Click += (s, e) => EndOfDay.Instance?.Preview(premium);
            Children.Add(button);
        }
    }
}
