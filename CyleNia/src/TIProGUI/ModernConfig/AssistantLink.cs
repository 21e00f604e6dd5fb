using System;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI.ModernConfig
{
    // One suggested setup, taken apart.
    //
    // A link is nothing more than the address a configuration has always
    // had:  <dir>\ViewPage\View.php?<settings>  Loading that address in
    // place of the page is the whole of what Modern does with it, so
    // anything this helper refuses to recognise simply does not become a
    // button.
    public sealed class AssistantLink
    {
        public ConfigurationType Kind { get; private set; }
        public string Config { get; private set; }

        public static AssistantLink Parse(string href)
        {
            if (string.IsNullOrWhiteSpace(href)) return null;
            // Splitting on every '?' means a second '?' anywhere in the address gives three parts
            // and the link is refused rather than cut short.
            var parts = href.Trim().Split(new[] { '?' });
            if (parts.Length != 2 || parts[1].Length == 0) return null;
            ConfigurationType kind;
            // The checks run in this order and use Contains, so an address naming more than one
            // page is read as the first kind matched.
            if (parts[0].Contains("_TopListResult.html")) kind = ConfigurationType.TopList;
            else if (parts[0].Contains("View.php")) kind = ConfigurationType.AlertWindow;
            else if (parts[0].Contains("MultiStrategy.html")) kind = ConfigurationType.MultiStrategy;
            else return null;
            return new AssistantLink { Kind = kind, Config = parts[1] };
        }

        public static string DescribeWithArticle(ConfigurationType kind)
        {
            var d = Describe(kind);
            // Only a leading lowercase "a" earns "an", so "alert window" gives "an alert window"
            // and "top list" gives "a top list".
            return (d.StartsWith("a", StringComparison.Ordinal) ? "an " : "a ") + d;
        }

        public static string Describe(ConfigurationType kind)
        {
            switch (kind)
            {
                case ConfigurationType.TopList:      return "top list";
                case ConfigurationType.MultiStrategy: return "multistrategy window";
                // Every kind but the two named here, MultiStrategy's neighbours included, reads as
                // an alert window.
                default:                              return "alert window";
            }
        }
    }
}
