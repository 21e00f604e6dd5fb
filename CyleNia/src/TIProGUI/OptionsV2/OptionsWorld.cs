/*
 * Moves the options dialog's settings between three places: an OptionsValues object, the running
 * program (GuiEnvironment's font, hashtags and the fields named in ProgramFields, plus
 * ServerFormats.CurrentTimeZone), and the OPTIONS node of the user's config document in
 * GuiEnvironment.XmlConfig. Read loads the saved node and then lays the program's values over it.
 * Apply does the same two steps in the other order, so the saved values win, and then hands them
 * to the program. Write hands the values to the program first and saves them after. Reflection
 * drives every copy: As converts number types, and Parse keeps the current value when an attribute
 * is missing or cannot be read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;
using TimeZoneConverter;

namespace CyleNia.TIProGUI.OptionsV2
{
    /// <summary>
    /// The options dialog's world: the settings the program reads (GuiEnvironment's fields and
    /// the time zone of ServerFormats), kept in the OPTIONS node of the user's Custom4.xml, the
    /// first file of the configuration. Settings no window reads yet are only kept there.
    /// </summary>
    public class OptionsWorld : IOptionsWorld
    {
        private const string OPTIONS = "OPTIONS";
        private const string ACTIVE_BUTTONS = "ACTIVE_BUTTONS";
        private const string CUSTOM_BUTTONS = "CUSTOM_BUTTONS";
        private const string DEFAULT_BUTTONS = "DEFAULT_BUTTONS";
        private const string BUTTON = "BUTTON";

        /// <summary>
        /// Each of these fields becomes an attribute of a BUTTON node and is read back by the same
        /// name, so a public field added to QuickButtonSetup is saved and loaded with no other
        /// change.
        /// </summary>
        private static readonly FieldInfo[] ButtonFields = typeof(QuickButtonSetup).GetFields(BindingFlags.Public | BindingFlags.Instance);

        public OptionsValues Read()
        {
            OptionsValues values = new OptionsValues();
            // Load runs first so FromProgram can overwrite it. Every setting the program holds
            // comes from the program, and only the file-only settings and the button lists come
            // from the node.
            Load(values, SavedOptions());
            FromProgram(values);
            return values;
        }

        public void Write(OptionsValues values)
        {
            // If ToProgram throws, for example on a time zone id TZConvert does not know, Keep
            // never runs and nothing is saved.
            ToProgram(values);
            Keep(values);
        }

        /// <summary>At the start: the saved options become the program's; a setting that cannot be used is logged.</summary>
        public static void Apply()
        {
            XmlNode saved = SavedOptions();
            // With no saved node the program keeps its own defaults.
            if (null == saved)
                return;
            OptionsValues values = new OptionsValues();
            // Starting from the program's values means a setting the node lacks keeps its current
            // value, because Load leaves it as it is.
            FromProgram(values);
            Load(values, saved);
            // ToProgram sets the font, then the time zone, then the hashtags, then the fields in
            // table order. A failure part way leaves the earlier settings applied and the later
            // ones not.
            try
            {
                ToProgram(values);
            }
            catch (Exception e)
            {
                GuiEnvironment.LogMessage("Options: the saved options could not all be used: " + e.Message);
            }
        }

        public IList<QuickButtonSetup> DefaultButtons()
        {
            return Buttons(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, OPTIONS), DEFAULT_BUTTONS).FirstOrDefault());
        }

        public QuickButtonSetup EditButton(string mode, QuickButtonSetup button)
        {
            return QuickButtonEditorV2.QuickButtonEditorWindow.Edit(mode, button);
        }

        /// <summary>The hashtag the social networking phrases give a post.</summary>
        public IList<string> DefaultHashtags
        {
            get
            {
                string hashtag = XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "SOCIAL_NETWORKING"), "PHRASES"), "TWITTER_HASH"), "TEXT", "");
                // The text is split on spaces with empty pieces dropped, so "#a  #b" gives two
                // hashtags and empty text gives none.
                return hashtag.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            }
        }

        public void ConfigureX()
        {
            using (ConfigureSocial form = new ConfigureSocial())
                form.ShowDialog();
        }

        public void OpenUpgradePage()
        {
            // With no pricing link set, nothing opens.
            if (!string.IsNullOrEmpty(GuiEnvironment.PricingLink))
                Process.Start(GuiEnvironment.PricingLink);
        }

        public void Log(string message)
        {
            GuiEnvironment.LogMessage(message);
        }

        /// <summary>
        /// The settings the windows read from a GuiEnvironment field (or property) of their own:
        /// the setting's name, then the field's. Numbers are converted between the two types.
        /// </summary>
        private static readonly string[,] ProgramFields =
        {
            { "ShowGridLines", "ShowGridLines" }, { "HighlightRows", "HighlightGridRow" }, { "SnapWindows", "SnapToGrid" },
            { "SendSymbolOnSingleClick", "IntegrationSupportSingleClick" }, { "UseUpDownKeys", "IntegrationSupportUpDownKeys" },
            { "LiveQuotesInLists", "LiveQuotesInLists" }, { "OpenRelativeToMainWindow", "openRelativeToMainWindow" },
            { "OpenInDockWindow", "openInDockWindow" }, { "AutosizeColumns", "autosizeColumns" }, { "IgnoreMinColumnSizes", "ignoreMinColumnSizes" },
            { "WarnOnPrivateList", "WarnOnPrivateList" }, { "OpenClassicWindowsAsV2", "OpenClassicWindowsAsV2" },
            { "ShowLayoutConversionSummary", "ShowLayoutConversionSummary" }, { "BeakerOpensOddsMakerClassic", "BeakerOpensOddsMakerClassic" },
            { "MilitaryTime", "ShowMilitaryTime" },
            { "AiSizing", "AiPositionSizingType" }, { "AiDollars", "AiDollarsPerTrade" }, { "AiShares", "AiSharesPerTrade" },
            { "AiRisk", "AiRiskDollars" }, { "HollyDollars", "HollyDefaultDollars" }, { "ChartFollowsAiSignal", "ChartFollowsAiSignalTimeframe" },
            { "MmSize", "MMPositionSize" }, { "MmMode", "MMPositionSizingMode" },
            { "DefaultQuantity", "OEPDefaultOrderQuantity" }, { "QuantityUnits", "OEPDefaultOrderQuantityUnits" },
            { "StopLoss", "OEPStopLoss" }, { "StopLossValue", "OEPDefaultStopLossValue" }, { "StopLossType", "OEPDefaultStopLossType" },
            { "ProfitTarget", "OEPProfitTarget" }, { "ProfitTargetValue", "OEPDefaultProfitTargetValue" }, { "ProfitTargetType", "OEPDefaultProfitTargetType" },
            { "MaxDollars", "OEPOrderMaximumDollars" }, { "MaxShares", "OEPOrderMaximumShares" }
        };

        /// <summary>The settings as the windows read them.</summary>
        private static void FromProgram(OptionsValues values)
        {
            Font font = GuiEnvironment.FontSettings;
            values.FontName = font.Name;
            // The size is rounded for display, so 8.25 points shows as 8; ToProgram checks for
            // this same rounding.
            values.FontSize = (int)Math.Round(font.SizeInPoints);
            values.FontBold = font.Bold;
            // An empty id stands for the machine's local zone, and ToProgram maps "" back to
            // TimeZoneInfo.Local.
            values.TimeZoneId = ServerFormats.CurrentTimeZone.Equals(TimeZoneInfo.Local) ? "" : ServerFormats.CurrentTimeZone.Id;
            values.HashtagsText = string.Join(Environment.NewLine, GuiEnvironment.TwitterHashtags);
            for (int i = 0; i < ProgramFields.GetLength(0); i++)
            {
                PropertyInfo setting = typeof(OptionsValues).GetProperty(ProgramFields[i, 0]);
                FieldInfo field = typeof(GuiEnvironment).GetField(ProgramFields[i, 1]);
                // A name that is not a static field of GuiEnvironment is read as a static property
                // of the same name.
                object value = null != field ? field.GetValue(null) : typeof(GuiEnvironment).GetProperty(ProgramFields[i, 1]).GetValue(null, null);
                setting.SetValue(values, As(value, setting.PropertyType), null);
            }
        }

        private static void ToProgram(OptionsValues values)
        {
            Font font = GuiEnvironment.FontSettings;
            // A size shown rounded (8.25 as 8) that was not changed keeps its fraction.
            float size = values.FontSize == (int)Math.Round(font.SizeInPoints) ? font.SizeInPoints : values.FontSize;
            // A new Font is made only when the name, size or style differ, so a dialog closed
            // without changes keeps the existing FontSettings object.
            if (values.FontName != font.Name || size != font.SizeInPoints || values.FontBold != font.Bold)
                GuiEnvironment.FontSettings = new Font(values.FontName, size, values.FontBold ? FontStyle.Bold : FontStyle.Regular);
            // Any id other than "" goes through TZConvert, which accepts either Windows or IANA
            // zone names.
            ServerFormats.CurrentTimeZone = values.TimeZoneId == "" ? TimeZoneInfo.Local : TZConvert.GetTimeZoneInfo(values.TimeZoneId);
            GuiEnvironment.TwitterHashtags = values.Hashtags();
            for (int i = 0; i < ProgramFields.GetLength(0); i++)
            {
                object value = typeof(OptionsValues).GetProperty(ProgramFields[i, 0]).GetValue(values, null);
                FieldInfo field = typeof(GuiEnvironment).GetField(ProgramFields[i, 1]);
                if (null != field)
                    field.SetValue(null, As(value, field.FieldType));
                else
                {
                    PropertyInfo property = typeof(GuiEnvironment).GetProperty(ProgramFields[i, 1]);
                    property.SetValue(null, As(value, property.PropertyType), null);
                }
            }
        }

        private static object As(object value, Type type)
        {
            // A value already of the target type passes through unchanged. Otherwise it is
            // converted with the invariant culture, so a double 100.0 bound for an int field
            // becomes 100.
            return value.GetType() == type ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        #region The OPTIONS node of Custom4.xml
        private static string UserConfigFile
        {
            get { return Path.Combine(GuiEnvironment.DataDirectory, GuiEnvironment.CUSTOM_CONFIG_FILE); }
        }

        /// <summary>The OPTIONS node of the user's Custom4.xml, or null.</summary>
        private static XmlNode SavedOptions()
        {
            XmlNode root = UserConfigRoot(false);
            return null == root ? null : XmlHelper.Node(root, OPTIONS);
        }

        /// <summary>
        /// The user's Custom4.xml as the configuration holds it; made (and put first) when asked
        /// for one and there is none.
        /// </summary>
        private static XmlNode UserConfigRoot(bool make)
        {
            // Documents are matched by their absolute file URI, so the form of the data
            // directory's path does not matter.
            string address = new Uri(UserConfigFile).AbsoluteUri;
            XmlNode root = GuiEnvironment.XmlConfig.FirstOrDefault(node => node.OwnerDocument.BaseURI == address);
            if (null != root || !make)
                return root;
            XmlDocument document = new XmlDocument();
            // An existing file is loaded whole, so its nodes other than OPTIONS survive the save.
            if (File.Exists(UserConfigFile))
                document.Load(UserConfigFile);
            else
                document.AppendChild(document.CreateElement("CONFIG"));
            // It goes in at index 0 so the user's file is first in the configuration.
            GuiEnvironment.XmlConfig.Insert(0, document.DocumentElement);
            return document.DocumentElement;
        }

        /// <summary>Every setting as an attribute, the button lists as BUTTON nodes; the file is saved.</summary>
        private static void Keep(OptionsValues values)
        {
            XmlNode root = UserConfigRoot(true);
            // The existing OPTIONS node is reused, so attributes it holds for names no longer in
            // SettingNames stay as they were.
            XmlNode options = XmlHelper.Node(root, OPTIONS) ?? XmlHelper.NewNode(root, OPTIONS);
            foreach (string name in OptionsValues.SettingNames)
            {
                object value = typeof(OptionsValues).GetProperty(name).GetValue(values, null);
                // The button lists cannot be one attribute; KeepButtons writes them as child
                // nodes.
                if (!(value is List<QuickButtonSetup>))
                    XmlHelper.SetProperty(options, name, value);
            }
            KeepButtons(options, ACTIVE_BUTTONS, values.ActiveButtons);
            KeepButtons(options, CUSTOM_BUTTONS, values.CustomButtons);
            // The whole document is written back, not just the OPTIONS node.
            root.OwnerDocument.Save(UserConfigFile);
        }

        private static void KeepButtons(XmlNode options, string name, List<QuickButtonSetup> buttons)
        {
            // The old list is dropped and rebuilt, so deleted buttons do not linger and the saved
            // order matches the list's order.
            XmlNode old = XmlHelper.Node(options, name);
            if (null != old)
                options.RemoveChild(old);
            XmlNode list = XmlHelper.NewNode(options, name);
            foreach (QuickButtonSetup button in buttons)
            {
                XmlNode node = XmlHelper.NewNode(list, BUTTON);
                foreach (FieldInfo field in ButtonFields)
                    XmlHelper.SetProperty(node, field.Name, field.GetValue(button));
            }
        }

        /// <summary>The settings the node names; the others stay as they are.</summary>
        private static void Load(OptionsValues values, XmlNode options)
        {
            if (null == options)
                return;
            foreach (string name in OptionsValues.SettingNames)
            {
                PropertyInfo property = typeof(OptionsValues).GetProperty(name);
                if (property.PropertyType == typeof(List<QuickButtonSetup>))
                    property.SetValue(values, Buttons(XmlHelper.Node(options, name == "ActiveButtons" ? ACTIVE_BUTTONS : CUSTOM_BUTTONS)), null);
                else
                    property.SetValue(values, Parse(options, name, property.PropertyType, property.GetValue(values, null)), null);
            }
        }

        private static List<QuickButtonSetup> Buttons(XmlNode list)
        {
            List<QuickButtonSetup> buttons = new List<QuickButtonSetup>();
            foreach (XmlNode node in XmlHelper.Enum(list))
            {
                // A field with no attribute on the node keeps the default from QuickButtonSetup's
                // constructor.
                QuickButtonSetup button = new QuickButtonSetup();
                foreach (FieldInfo field in ButtonFields)
                    field.SetValue(button, Parse(node, field.Name, field.FieldType, field.GetValue(button)));
                buttons.Add(button);
            }
            return buttons;
        }

        /// <summary>The attribute read as the type; the current value when it is missing or unreadable.</summary>
        private static object Parse(XmlNode node, string name, Type type, object current)
        {
            string text = XmlHelper.Property(node, name);
            // A string setting takes the attribute's text as it is, even when empty; only a
            // missing attribute keeps the current value.
            if (null == text || type == typeof(string))
                return text ?? current;
            // Bools and colours use XmlHelper's own readers, with the current value as their
            // default.
            if (type == typeof(bool))
                return XmlHelper.Property(node, name, (bool)current);
            if (type == typeof(Color))
                return XmlHelper.Property(node, name, (Color)current);
            try
            {
                // Enums are read by name ignoring case. Other types use the invariant culture, so
                // "1.5" reads the same whatever the user's locale.
                return type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Unreadable text, such as "abc" for an int, keeps the value the setting already
                // had.
                return current;
            }
        }
        #endregion
    }
}
