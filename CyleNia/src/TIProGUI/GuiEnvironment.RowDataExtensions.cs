using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Extra columns and actions the extensions add to the rows of alert and top-list windows.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public static List<IRowDataExtension> RowDataExtensions = new List<IRowDataExtension>();
    }
}
