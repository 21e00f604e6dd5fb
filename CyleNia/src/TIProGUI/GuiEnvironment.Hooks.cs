using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Hooks the host and the extensions fill in (Brokerage Plus, the Money Machine, the AI
    /// assistant). A window tests a hook for null before it offers what the hook does, so a
    /// build without the extension simply lacks the feature.
    /// </summary>
    public static partial class GuiEnvironment
    {
        public delegate void BeforeCloudLinkOpenedCode(string code, ref bool allow);

        /// <summary>Asked before a cloud link is opened; may refuse it.</summary>
        public static BeforeCloudLinkOpenedCode BeforeCloudLinkOpened;

        public static Action<ContextMenuStrip, string, string, RowData> RobotStrategyMenuCode;
        public static Action<ContextMenuStrip, bool, bool> RobotStrategyEditMenu;
        public static Action<RowData, double, double> OrderChartMoved;
        public static Action<string, double, double, bool, string, string, double?> ChartTradeInitiated;
        public static Action<string, double?, double?, string> ChartAddBracketToTrade;
        public static Action ChartOpenStrategyTab;
        public static Action ChartOpenRobotInstance;
        public static Action<bool> ChartEditDefaultStrategy;
        public static Action ChartTradeRequirementsUpdated;
        public static Action<double, string, string> OnDefaultTradeSizeUpdated;
        public static Func<string, string, string, string> MoneyMachineChartAction;

        public static Func<Form, bool> HasMoneyMachineStrip;
        public static Action<Form> ToggleMoneyMachineStrip;
        public static Action<Form, XmlNode> SaveMoneyMachineStrip;
        public static Action<Form, XmlNode> RestoreMoneyMachineStrip;
        public static Action ShowMoneyMachineSettings;

        /// <summary>What a chart needs to know of a running Money Machine.</summary>
        public class MoneyMachineState
        {
            public bool AutoTradingRunning { get; set; }
            public int UserAccountId { get; set; }
        }
        public static Func<MoneyMachineState> GetRuningMoneyMachine;

        public static Action ShowBrokeragePlusV2;
        public static Func<bool?> BrokeragePlusV2TicketShowing;
        public static Func<Rectangle> BrokeragePlusV2TicketTab;
        public static Func<bool> BrokeragePlusV2Running;

        /// <summary>Opens the Next-Gen stock race; set by the main window, whose New menu has it.</summary>
        public static Action OpenNextGenStockRace;
        /// <summary>Opens a Next-Gen stock race on these symbols, titled, beside the window.</summary>
        public static Action<List<string>, string, Form> OpenNextGenStockRaceOn;

        public static Action<string> CustomSendToChartCode;
        public static Action<string> CustomSendToSingleStockCode;
        public static Action BeforeConfiguringCode;
        public static Action<bool, double> UpdateSurfingStatus;

        public static Action RecordAiAssistantLaunch;
        public static Func<bool> GetLaunchAiAssistantOnStart;
        public static Action<bool> SetLaunchAiAssistantOnStart;
        public static Func<bool> GetDisplayTiProOnboarding;
        public static Action<bool> SetDisplayTiProOnboarding;
        public static Func<int> GetAiAssistantLaunchCount;

        /// <summary>
        /// Actions run when the user clicks the body of an embedded page, by the handle of the
        /// window that holds the page.
        /// </summary>
        public static List<WebBodyClickAction> TreemapWebBodyMouseClickActions = new List<WebBodyClickAction>();

        public static void CallTreemapWebBodyClickAction(IntPtr handle)
        {
            CallWebBodyClickActions(TreemapWebBodyMouseClickActions, handle);
        }

        public static void CallPositionsWebBodyClickAction(IntPtr handle)
        {
            CallWebBodyClickActions(TreemapWebBodyMouseClickActions, handle);
        }

        public static void CallProfitLossWebBodyClickAction(IntPtr handle)
        {
            CallWebBodyClickActions(TreemapWebBodyMouseClickActions, handle);
        }

        /// <summary>
        /// Runs the actions registered for the window with this handle.
        /// </summary>
        private static void CallWebBodyClickActions(List<WebBodyClickAction> actions, IntPtr handle)
        {
            foreach (WebBodyClickAction action in actions.ToArray())
                if (action.Handle == handle)
                    action.ClickAction?.Invoke();
        }

        /// <summary>Company logos by symbol, shared by every grid.</summary>
        public static ConcurrentDictionary<string, Image> CompanyLogoCache = new ConcurrentDictionary<string, Image>();
        /// <summary>The symbol lists the user picked last, newest first.</summary>
        public static List<int> RecentSymbolLists = new List<int>();
        public static List<string> CommonSymbolListCodes = new List<string>();

        /// <summary>One index as the server's index feed reports it.</summary>
        public class IndicesData
        {
            public string Symbol;
            public string Name;
            public double? Change;
            public double? Last;
            public double? PercentChange;
            public double? MaxChange;
            public double? MaxPercentChange;
            public bool Hidden;
            public int Order;
        }
    }
}
