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
