using System.Collections.Generic;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The colour gradients the user picked last, newest first.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static List<GradientInfo> RecentColors = new List<GradientInfo>();
    }
}
