using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// Keep the account's old file before the tour's. Kept beside it, dated, never overwritten.
    /// </summary>
    public static class FirstRunLayout
    {
        public const string FileName = "FIRST_RUN_LAYOUT_BEFORE.LTI";

        /// <summary>
        /// Where their old layout goes, in the app's data directory.
        /// </summary>
        public static string FileIn(string dataDirectory)
        {
            // A null directory becomes an empty one, so the result is the bare file name, relative
            // to the current directory.
            return Path.Combine(dataDirectory ?? "", FileName);
        }
        /// The helper windows, which are not counted as windows on their screen.
        public static readonly IReadOnlyList<string> HelperWindows = new[] { "MAIN_FORM", "SYMBOL_LIST_WINDOW", "EXTERNAL_LINKING" };

        /// How many windows are actually open on their screen.
        ///
        /// The toolbar, the symbol list, and the linking one behind it are not counted.
        public static int CountWindows(XmlDocument layout)
        {
            XmlNodeList windows = layout?.DocumentElement?.SelectNodes("WINDOW");
            // No document, no root element, or no WINDOW children: zero windows, never an
            // exception.
            if (windows == null) return 0;
            int count = 0;
            foreach (XmlNode window in windows)
            {
                // A window with no FORM_TYPE counts as a real window, because the empty type is
                // not in the helper list.
                string type = window.Attributes?["FORM_TYPE"]?.Value ?? "";
                if (!HelperWindows.Contains(type)) count++;
            }
            return count;
        }

        /// <summary>
        /// Is there anything worth keeping?
        ///
        /// A settings file with no windows in it is still a settings file, and it loads like one. But saying to someone "we saved your old layout" when it saved nothing is the kind of lie that is worse than saying nothing, because they go looking for it.
        /// </summary>
        public static bool HasWindows(XmlDocument layout)
        {
            return CountWindows(layout) > 0;
        }

        /// The name their old file takes its place with. Dated, so a second Replay cannot overwrite it.
        public static string KeptFileName(DateTime now)
        {
            // Invariant culture keeps the digits Western whatever the machine's locale; 2:05:09 pm
            // on 3 March 2025 gives "20250303T140509-before-the-tour.LTI". Two Replays within the
            // same second would share a name.
            return now.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "-before-the-tour.LTI";
        }
    }
}
