using System;
using CyleNia.TIProGUI.AI;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The week of a date as the OddsMaker calendar lays it out: weeks run Sunday to Saturday.
    /// </summary>
    public static class CalendarWeekExtensions
    {
        /// <summary>The Sunday that starts the date's week.</summary>
        public static DateTime SundayOfWeek(this DateTime day)
        {
            return AiUtils.SundayOfWeek(day);
        }

        /// <summary>The Saturday that ends the date's week.</summary>
        public static DateTime SaturdayOfWeek(this DateTime day)
        {
            return AiUtils.SaturdayOfWeek(day);
        }
    }

    /// <summary>
    /// What one OddsMaker trade made, for the calendar's day totals.
    /// </summary>
    public static class OddsMakerTradeRecordProfit
    {
        /// <summary>
        /// The move per share in the trade's favour (exit minus entry for a long, entry minus exit
        /// for a short), times the shares traded.
        /// </summary>
        public static double ProfitDollars(this OddsMakerTradeRecord trade)
        {
            return MovePerShare(trade) * trade.Shares;
        }

        /// <summary>
        /// The move in the trade's favour as a percent of the entry price; 0 when there is no
        /// entry price.
        /// </summary>
        public static double ProfitPercent(this OddsMakerTradeRecord trade)
        {
            if (trade.EntryPrice == 0) return 0;
            return MovePerShare(trade) / trade.EntryPrice * 100.0;
        }

        private static double MovePerShare(OddsMakerTradeRecord trade)
        {
            return trade.Long ? trade.ExitPrice - trade.EntryPrice : trade.EntryPrice - trade.ExitPrice;
        }
    }
}

namespace CyleNia.ZenbeLio
{
    using System.Collections.Generic;
    using System.Xml;
    using CyleNia.TIProGUI;
    using CyleNia.XML;

    /// <summary>
    /// Settings the service hands the program with its global settings. This piece holds the
    /// performance monitor's: the profile, whether and how often abnormal readings are sent, and the
    /// warning and critical lines of each measure. They are read from the PERFORMANCE_MONITOR node
    /// of GuiEnvironment.GlobalSettings, e.g.
    /// &lt;PERFORMANCE_MONITOR PROFILE="DEFAULT" SEND_TO_SERVER="true" SEND_SECONDS="300" SEND_THRESHOLD="red|yellow"&gt;
    ///   &lt;SETTING TYPE="CHARTS" WARNING="20" CRITICAL="40" INFO_URL="..." /&gt;
    /// &lt;/PERFORMANCE_MONITOR&gt;
    /// </summary>
    public static partial class GlobalDataSettings
    {
        private static List<XmlNode> PerformanceMonitorNode
        {
            get { return XmlHelper.Node(GuiEnvironment.GlobalSettings, "PERFORMANCE_MONITOR"); }
        }

        /// <summary>"DEFAULT" scales the lines to the computer's cores and memory; any other profile uses them as sent.</summary>
        public static string PerformanceMonitorProfile
        {
            get { return XmlHelper.Property(PerformanceMonitorNode, "PROFILE", "DEFAULT"); }
        }

        public static bool SendPerformanceDataToServer
        {
            get { return XmlHelper.Property(PerformanceMonitorNode, "SEND_TO_SERVER", false); }
        }

        /// <summary>The least time between two reports sent, in seconds; 0 sends none.</summary>
        public static int SendPerformanceDataSeconds
        {
            get { return XmlHelper.Property(PerformanceMonitorNode, "SEND_SECONDS", 0); }
        }

        /// <summary>The levels that are sent, as a '|'-separated list of colours (red, yellow, green).</summary>
        public static string SendPerformanceDataThreshold
        {
            get { return XmlHelper.Property(PerformanceMonitorNode, "SEND_THRESHOLD", ""); }
        }

        /// <summary>The lines for one measure, or null when the service sent none for it.</summary>
        public static PerformanceMonitorSetting GetPerformanceMonitorSetting(string type)
        {
            XmlNode monitor = XmlHelper.Select(PerformanceMonitorNode);
            if (null == monitor || null == type)
                return null;
            foreach (XmlNode node in XmlHelper.Enum(monitor))
            {
                if (node.Name != "SETTING" || XmlHelper.Property(node, "TYPE", "") != type)
                    continue;
                return new PerformanceMonitorSetting
                {
                    Type = type,
                    WarningThreshold = XmlHelper.Property(node, "WARNING", 0),
                    CriticalThreshold = XmlHelper.Property(node, "CRITICAL", 0),
                    GridsWarningThreshold = XmlHelper.Property(node, "GRIDS_WARNING", 0),
                    GridsCriticalThreshold = XmlHelper.Property(node, "GRIDS_CRITICAL", 0),
                    RowsWarningThreshold = XmlHelper.Property(node, "ROWS_WARNING", 0),
                    RowsCriticalThreshold = XmlHelper.Property(node, "ROWS_CRITICAL", 0),
                    InfoURL = XmlHelper.Property(node, "INFO_URL", "")
                };
            }
            return null;
        }
    }
}
