using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The ids of the user's own server lists the charts write to. The heart on a chart keeps the
    /// symbol in "My Liked", the list the classic chart also keeps with id -1.
    /// </summary>
    public static class userDefinedList
    {
        public const int Liked = -1;
    }

    /// <summary>Small checks and formats the chart pieces call on strings, numbers and charts.</summary>
    public static class ChartsExtensions
    {
        /// <summary>False for a null chart, so it can be called without a null check.</summary>
        public static bool HasSeries(this Chart chart)
        {
            return chart != null && chart.Series != null && chart.Series.Count > 0;
        }
    }

    /// <summary>The GUI-wide chart settings a new chart starts from, read from the CHARTS node of the global settings.</summary>
    public static class GuiSettings
    {
        /// <summary>Whether a new chart draws the prior day's close; on unless the settings say otherwise.</summary>
        public static bool SelectedDisplayPriorDayClose
        {
            get { return CyleNia.XML.XmlHelper.Property(CyleNia.XML.XmlHelper.Node(GuiEnvironment.GlobalSettings, "CHARTS"), "DISPLAY_PRIOR_DAY_CLOSE", true); }
        }
    }
}
