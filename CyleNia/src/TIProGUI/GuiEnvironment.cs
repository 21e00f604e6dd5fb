using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Logging;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What the whole program shares: the settings, the data folder, the product flags, the
    /// market clock, the connections and the hooks the host and the extensions fill in.
    ///
    /// Each group of settings is a cascade, a list of XML roots read first to last: the first
    /// root that has a node or a property wins (XmlHelper.Node and XmlHelper.Property walk the
    /// list). The user's own files in the data folder come first, then the files that ship with
    /// the program in its Settings folder.
    /// </summary>
    public static partial class GuiEnvironment
    {
        /// <summary>Phrases and per-window configuration. Custom4.xml in the data folder, then Settings\Common.xml.</summary>
        public static List<XmlNode> XmlConfig = new List<XmlNode>();
        /// <summary>Settings the server side decides: feature switches, web addresses. Settings\GlobalSettings.xml.</summary>
        public static List<XmlNode> GlobalSettings = new List<XmlNode>();
        /// <summary>Settings of this installation: the server address, lookups. AppConfig.xml in the data folder, then Settings\AppConfig.xml.</summary>
        public static List<XmlNode> AppConfig = new List<XmlNode>();

        public const string SETTINGS_FOLDER = "Settings";
        public const string COMMON_CONFIG_FILE = "Common.xml";
        public const string CUSTOM_CONFIG_FILE = "Custom4.xml";
        public const string GLOBAL_SETTINGS_FILE = "GlobalSettings.xml";
        public const string APP_CONFIG_FILE = "AppConfig.xml";

        /// <summary>Where the user's layouts and settings live. Created by LoadSettings.</summary>
        public static string DataDirectory;
        /// <summary>The folder of the program and its Settings folder.</summary>
        public static string ProgramDirectory;

        public static bool DevelopmentMode;
        public static string AppNameInternal = "CyleNia";
        public static bool ReceivedGlobalSettings;
        public static bool LanguageChanged;

        /// <summary>
        /// The data folder used when the command line names none: CyleNia under the user's
        /// application data.
        /// </summary>
        public static string DefaultDataDirectory()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CyleNia");
        }

        /// <summary>
        /// Reads the three cascades. A file that is missing or does not parse is skipped, so
        /// the shipped files still answer.
        /// </summary>
        public static void LoadSettings(string programDirectory, string dataDirectory)
        {
            ProgramDirectory = programDirectory;
            DataDirectory = dataDirectory;
            Directory.CreateDirectory(dataDirectory);
            string shipped = Path.Combine(programDirectory, SETTINGS_FOLDER);

            XmlConfig = ReadCascade(Path.Combine(dataDirectory, CUSTOM_CONFIG_FILE), Path.Combine(shipped, COMMON_CONFIG_FILE));
            AppConfig = ReadCascade(Path.Combine(dataDirectory, APP_CONFIG_FILE), Path.Combine(shipped, APP_CONFIG_FILE));
            GlobalSettings = ReadCascade(Path.Combine(shipped, GLOBAL_SETTINGS_FILE));
            ReceivedGlobalSettings = GlobalSettings.Count > 0;
            ApplySettings();
        }

        private static List<XmlNode> ReadCascade(params string[] fileNames)
        {
            List<XmlNode> result = new List<XmlNode>();
            foreach (string fileName in fileNames)
            {
                if (!File.Exists(fileName))
                    continue;
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(fileName);
                    if (null != document.DocumentElement)
                        result.Add(document.DocumentElement);
                }
                catch (Exception e)
                {
                    LogMessage("Settings file " + fileName + " could not be read: " + e.Message);
                }
            }
            return result;
        }

        private static string Setting(List<XmlNode> cascade, string node, string attribute, string defaultValue)
        {
            return XmlHelper.Property(XmlHelper.Node(cascade, node), attribute, defaultValue);
        }

        private static bool SettingBool(List<XmlNode> cascade, string node, bool defaultValue)
        {
            return XmlHelper.Property(XmlHelper.Node(cascade, node), "VALUE", defaultValue);
        }

        /// <summary>
        /// Copies the settings that are kept in fields.
        /// </summary>
        private static void ApplySettings()
        {
            AppNameInternal = Setting(AppConfig, "APP_NAME_INTERNAL", "VALUE", AppNameInternal);
            DevelopmentMode = SettingBool(AppConfig, "DEVELOPMENT_MODE", DevelopmentMode);
            OPTIMA = SettingBool(AppConfig, "OPTIMA", OPTIMA);
            QUADARO = SettingBool(AppConfig, "QUADARO", QUADARO);
            MIBEVIO = SettingBool(AppConfig, "MIBEVIO", MIBEVIO);
            SPC = SettingBool(AppConfig, "SPC", SPC);
            JALRATO = SettingBool(AppConfig, "JALRATO", JALRATO);
            MarketingLink = Setting(GlobalSettings, "MARKETING_LINK", "VALUE", MarketingLink);
            PricingLink = Setting(GlobalSettings, "PRICING_LINK", "VALUE", PricingLink);
            MarketExploreLink = Setting(GlobalSettings, "MARKET_EXPLORE_LINK", "VALUE", MarketExploreLink);
            ChannelDescriptionsLink = Setting(GlobalSettings, "CHANNEL_DESCRIPTIONS_LINK", "VALUE", ChannelDescriptionsLink);
            WarnOnPrivateList = SettingBool(GlobalSettings, "WARN_ON_PRIVATE_LIST", WarnOnPrivateList);
            WarnOnPrivateListMessage = Setting(GlobalSettings, "WARN_ON_PRIVATE_LIST", "MESSAGE", WarnOnPrivateListMessage);
            BeakerOpensOddsMakerClassic = SettingBool(GlobalSettings, "BEAKER_OPENS_ODDSMAKER_CLASSIC", BeakerOpensOddsMakerClassic);
            AllowStrategyMenus = SettingBool(GlobalSettings, "ALLOW_STRATEGY_MENUS", AllowStrategyMenus);
        }

        /// <summary>
        /// A line for the support log.
        /// </summary>
        public static void LogMessage(string message)
        {
            TILogger.Information(message, "GuiEnvironment");
        }

        #region Product flags
        public static bool OPTIMA;
        public static bool QUADARO;
        public static bool MIBEVIO;
        public static bool SPC;
        public static bool JALRATO;
        /// <summary>What the account may use, by feature name, as the login reply's account status says (Program.OnAccountStatusUpdate); an absent name is not allowed. No setting fills it.</summary>
        public static Dictionary<string, bool> Authorizations = new Dictionary<string, bool>();
        /// <summary>The number of OddsMaker trials that marks a subscription (LayoutManager.OddsMakerTrials equal to this). Not a setting, so no file turns a trial into a subscription.</summary>
        public static int SUBSCRIBED_ODDSMAKER_TRIALS = -1;
        public static bool LimitedMode;
        public static bool InHostedEnvironment;
        public static bool BeakerOpensOddsMakerClassic;
        public static bool WarnOnPrivateList = true;
        public static string WarnOnPrivateListMessage = "This layout uses a private symbol list. Others who load it will not see your symbols.";
        public static bool ShowHelp = true;
        public static bool AllowStrategyMenus = true;
        public static bool MuteSounds;
        public static bool ShowLayoutConversionSummary { get; set; } = true;
        public static bool OpenClassicWindowsAsV2;
        public static int UserId;
        public static string MarketingLink = "";
        public static string UserMarketingData = "";
        public static string PricingLink = "";
        public static string MarketExploreLink = "";
        public static string ChannelDescriptionsLink = "";

        public static bool HollyAIAllowed()
        {
            bool allowed;
            return Authorizations.TryGetValue("ai", out allowed) && allowed;
        }

        /// <summary>
        /// What the program tells the server and the brokers it is: "C# " and the version.
        /// </summary>
        public static string GetProgramVersionId()
        {
            Assembly program = Assembly.GetEntryAssembly() ?? typeof(GuiEnvironment).Assembly;
            return "C# " + program.GetName().Version + ": " + AppNameInternal;
        }

        /// <summary>
        /// In limited mode the window's menu is greyed out.
        /// </summary>
        public static void EnforceLimitedMode(ContextMenuStrip menu)
        {
            if (null == menu)
                return;
            foreach (ToolStripItem item in menu.Items)
                item.Enabled = !LimitedMode;
        }

        /// <summary>
        /// Hides the menu items the settings name (HIDE_MENU_ITEMS/ITEM NAME="..."), at any depth.
        /// </summary>
        public static void HideMenuItems(ToolStripItemCollection items)
        {
            HashSet<string> hidden = new HashSet<string>();
            foreach (List<XmlNode> cascade in new[] { AppConfig, GlobalSettings })
                foreach (XmlNode item in XmlHelper.Enum(XmlHelper.Node(cascade, "HIDE_MENU_ITEMS")))
                    hidden.Add(XmlHelper.Property(item, "NAME", ""));
            HideMenuItems(items, hidden);
        }

        private static void HideMenuItems(ToolStripItemCollection items, HashSet<string> hidden)
        {
            foreach (ToolStripItem item in items)
            {
                if (hidden.Contains(item.Name))
                    item.Visible = false;
                ToolStripDropDownItem dropDown = item as ToolStripDropDownItem;
                if (null != dropDown && dropDown.HasDropDownItems)
                    HideMenuItems(dropDown.DropDownItems, hidden);
            }
        }
        #endregion

        #region Time formats
        public static bool ShowMilitaryTime;
        public static string AlertTimeFormat = "";
        public static string AlertTimeShortFormat = "h:mm tt";
        public static string AlertDateTimeFormat = "MM/dd/yyyy h:mm:ss tt";
        public static string AlertTimeTopListFormat = "h:mm:ss tt";
        public static string DateTimePickerFormat = "MM/dd/yyyy hh:mm:ss tt";
        #endregion
    }
}
