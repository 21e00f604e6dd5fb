using System;
using System.Runtime.CompilerServices;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>Small helpers the shell's first-commit code calls and no library here provides.</summary>
    public static class ShellMissing
    {
        // The ShrinkTabs choice of each panel.
        private static readonly ConditionalWeakTable<DockPanel, object> ShrunkPanels = new ConditionalWeakTable<DockPanel, object>();

        extension(DockPanel panel)
        {
            /// <summary>
            /// Whether document tabs shrink to fit the strip rather than overflow into its menu.
            /// DockPanelSuite 3.1.1 (the version served here) has no such switch; its tab strips
            /// always shrink tabs to fit, so the choice is only remembered.
            /// </summary>
            public bool ShrinkTabs
            {
                get { return ShrunkPanels.TryGetValue(panel, out _); }
                set
                {
                    ShrunkPanels.Remove(panel);
                    if (value) ShrunkPanels.Add(panel, true);
                }
            }
        }

        /// <summary>
        /// A number as the charts show it in tips: thousands, millions and billions shortened
        /// ("1.2M"), smaller numbers with up to two decimals.
        /// </summary>
        public static string ToFriendlyString(this double value)
        {
            GuiEnvironment.DoubleFriendlyStringType type = GuiEnvironment.GetDoubleFriendlyStringType(value);
            return GuiEnvironment.ToFriendlyString(value, type, type == GuiEnvironment.DoubleFriendlyStringType.Units ? "0.##" : "N1");
        }

        /// <summary>As for a number; no value reads as "".</summary>
        public static string ToFriendlyString(this double? value)
        {
            return value.HasValue ? value.Value.ToFriendlyString() : "";
        }

        /// <summary>
        /// The number rounded to the given decimals, or null when it is not a number at all
        /// (NaN or infinite), as the chart's page can send.
        /// </summary>
        public static double? ToValidDoubleValue(this double value, int decimals)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return null;
            return Math.Round(value, decimals);
        }

        extension(CyleNia.ZenbeLio.Configuration.Exchange exchange)
        {
            /// <summary>
            /// Whether the exchange is listed but may not be chosen. The data library's Exchange
            /// keeps no such flag from the server's list, so every listed exchange can be chosen.
            /// </summary>
            public bool Disabled
            {
                get { return false; }
            }
        }
    }
}
