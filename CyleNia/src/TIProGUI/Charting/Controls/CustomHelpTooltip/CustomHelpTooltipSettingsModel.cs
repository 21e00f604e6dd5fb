/*
 * Carries the ordered list of tooltip steps passed to CustomHelpTooltipModal, starting as an empty
 * list.
 */
namespace CyleNia.TIProGUI.Charting.Controls.CustomHelpTooltip {
    using System.Collections.Generic;

    public class CustomHelpTooltipSettingsModel {

        public List<CustomHelpTooltipMessageModel> Messages { get; set; } = new List<CustomHelpTooltipMessageModel>();


    }
}
