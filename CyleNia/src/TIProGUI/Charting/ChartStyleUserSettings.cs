/*
 * Keeps per-user chart and trade-window preferences through the .NET application settings system,
 * each property reading and writing one named, user-scoped value whose default text comes from its
 * attribute. Callers reach one cached object through GetInstance, which builds it on first use
 * with a key read from the application config, so every caller shares the same set of values.
 * Values changed through the setters stay in memory on that object until the base class's Save is
 * called. Several properties hold plain text that other code fills and reads back.
 */
using System;
using System.Configuration;
using CyleNia.XML;

namespace CyleNia.TIProGUI.Charting
{
    /// <summary>
    /// Derives from ApplicationSettingsBase, whose indexer looks each setting up by the name of a
    /// property carrying a settings attribute, so each string key below has to match its property
    /// name exactly.
    /// </summary>
    public sealed class ChartStyleUserSettings : ApplicationSettingsBase
    {

        /// <summary>
        /// Private cache behind GetInstance; it is set on the first call and reused afterwards.
        /// </summary>
        private static ChartStyleUserSettings Instance { get; set; }

        /// <summary>
        /// The key is passed to the base class as its settings key, which separates this group of
        /// stored values from other instances of the same class; GetInstance passes the
        /// application's internal name.
        /// </summary>
        public ChartStyleUserSettings(String settingsKey)
            : base(settingsKey)
        {
        }

        /// <summary>
        /// The default text FALSE is converted to the Boolean false when the user has no stored
        /// value.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("FALSE")]
        public Boolean ComparisonAlreadyDisplaySymbolLookupHelp
        {
            get
            {
                // Unboxes the stored object, so the value in the store must already be a Boolean.
                return (Boolean)this["ComparisonAlreadyDisplaySymbolLookupHelp"];
            }
            set
            {
                this["ComparisonAlreadyDisplaySymbolLookupHelp"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String UserDefinedThemes
        {
            get
            {
                return (String)this["UserDefinedThemes"];
            }
            set
            {
                this["UserDefinedThemes"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String DrawingToolSettings
        {
            get
            {
                return (String)this["DrawingToolSettings"];
            }
            set
            {
                this["DrawingToolSettings"] = value;
            }
        }

        /// <summary>
        /// Typed as Double, so the default text 0 becomes 0.0 and callers get a floating-point
        /// count.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("0")]
        public Double ExtraFutureBarCount
        {
            get
            {
                return (Double)this["ExtraFutureBarCount"];
            }
            set
            {
                this["ExtraFutureBarCount"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String TradeUIQuoteType
        {
            get
            {
                return (String)this["TradeUIQuoteType"];
            }
            set
            {
                this["TradeUIQuoteType"] = value;
            }
        }

        /// <summary>
        /// The getter casts the stored object to Double?, so a stored null comes back as null
        /// rather than zero.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public Double? TradeUIQuoteQuantity
        {
            get
            {
                return (Double?)this["TradeUIQuoteQuantity"];
            }
            set
            {
                this["TradeUIQuoteQuantity"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String TradeUITIF
        {
            get
            {
                return (String)this["TradeUITIF"];
            }
            set
            {
                this["TradeUITIF"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public Double? TradeUITop
        {
            get
            {
                return (Double?)this["TradeUITop"];
            }
            set
            {
                this["TradeUITop"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public Double? TradeUILeft
        {
            get
            {
                return (Double?)this["TradeUILeft"];
            }
            set
            {
                this["TradeUILeft"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String AVWAPSettings
        {
            get
            {
                return (String)this["AVWAPSettings"];
            }
            set
            {
                this["AVWAPSettings"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public String AdvancedOEPState
        {
            get
            {
                return (String)this["AdvancedOEPState"];
            }
            set
            {
                this["AdvancedOEPState"] = value;
            }
        }

        /// <summary>
        /// Width, expanded width and height are stored as separate nullable integers next to the
        /// AdvancedOEPState text.
        /// </summary>
        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public int? AdvancedOEPWidth
        {
            get
            {
                return (int?)this["AdvancedOEPWidth"];
            }
            set
            {
                this["AdvancedOEPWidth"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public int? AdvancedOEPExpandedWidth
        {
            get
            {
                return (int?)this["AdvancedOEPExpandedWidth"];
            }
            set
            {
                this["AdvancedOEPExpandedWidth"] = value;
            }
        }

        [UserScopedSetting()]
        [DefaultSettingValue("")]
        public int? AdvancedOEPHeight
        {
            get
            {
                return (int?)this["AdvancedOEPHeight"];
            }
            set
            {
                this["AdvancedOEPHeight"] = value;
            }
        }

        /// <summary>
        /// Creates the shared instance on first call, keyed by the INTERNAL property of the
        /// APP_NAME node and falling back to "CyleNia" when that is missing. The check is not
        /// locked, so concurrent first calls could each build an instance.
        /// </summary>
        public static ChartStyleUserSettings GetInstance()
        {
            if (Instance == null)
            {
                String appName = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "APP_NAME"), "INTERNAL", "CyleNia");
                Instance = new ChartStyleUserSettings(appName);
            }

            // Later calls return the same object, so a value set through one caller is seen by all
            // others.
            return Instance;
        }
    }
}
