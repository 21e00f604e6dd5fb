/*
 * Holds one step of the help tooltip: the texts it shows and the screen position of the modal
 * while that step is current.
 */
namespace CyleNia.TIProGUI.Charting.Controls.CustomHelpTooltip {
    public class CustomHelpTooltipMessageModel {
        public string Title { get; set; } = string.Empty;

        public string Description { get; set; } = string.Empty;

        public string ButtonText { get; set; } = string.Empty;

        /// <summary>
        /// Top and Left are copied straight onto the form's Top and Left properties.
        /// </summary>
        public int Top { get; set; }
        
        public int Left { get; set; }
    }
}
