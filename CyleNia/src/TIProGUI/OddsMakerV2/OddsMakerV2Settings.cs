/*
 * Holds the OddsMaker 2.0 settings and round-trips them through attributes on an XML description
 * node. Save writes every field, with the setup going through the classic configuration memento.
 * Load reads them back. Missing numeric attributes keep the current value, missing flags take
 * fixed defaults, and unreadable enum names fall back to Classic or Today. Because Sizing is
 * seeded from GuiEnvironment when the object is built, a description without sizing attributes
 * loads with those global values.
 */
using System;
using System.Xml;
using CyleNia.TIProGUI.OddsMakerClassic;
using CyleNia.XML;

namespace CyleNia.TIProGUI.OddsMakerV2
{
    /// <summary>
    /// Settings for the OddsMaker 2.0 preview: the launch mode, the
    /// basket/position-sizing fields the classic dialog also carries, and the
    /// mode-specific fields (targets for Target mode, thresholds for Quant).
    /// </summary>
    public sealed class OddsMakerV2Settings
    {
        /// <summary>
        /// Each call builds a fresh instance, so the sizing fields reflect the GuiEnvironment
        /// values at the moment of the call.
        /// </summary>
        public static OddsMakerV2Settings Defaults()
        {
            return new OddsMakerV2Settings();
        }

        public OmMode Mode = OmMode.Classic;
        public OmSetup Setup = new OmSetup();
        /// <summary>
        /// Seeded from the global sizing values at construction. Load overwrites only the sizing
        /// attributes actually present on the node.
        /// </summary>
        public OmSizing Sizing = new OmSizing
        {
            Type = GuiEnvironment.PositionSizing,
            Value = GuiEnvironment.ShareSize,
            CommissionPerTrade = GuiEnvironment.Commission,
            SlippagePerShare = GuiEnvironment.Slippage,
            StartingEquity = GuiEnvironment.StartingEquity
        };
        public OmQuantThresholds Thresholds = new OmQuantThresholds();
        public bool QuantLongest = true;
        public bool QuantWideOpen = true;
        public int TargetTrades;
        public OmLayoutMode LayoutMode = OmLayoutMode.Today;
        public bool PhD = false;

        // -- persistence -------------------------------------------------------
        public void Save(XmlNode description, int maxTestDays)
        {
            description.SetProperty("OM_MODE", Mode.ToString());
            // The setup goes through the classic memento's own Save, so its attributes sit
            // alongside the flat properties written below.
            Setup.ToMemento().Save(description);
            // Sizing numbers are written as decimals and read back as doubles through Number.
            description.SetProperty("COMMISSION", (decimal)Sizing.CommissionPerTrade);
            description.SetProperty("STARTING_EQUITY", (decimal)Sizing.StartingEquity);
            description.SetProperty("SHARE_SIZE", (decimal)Sizing.Value);
            description.SetProperty("SLIPPAGE", (decimal)Sizing.SlippagePerShare);
            description.SetProperty("POSITION_SIZING", Sizing.Type);
            description.SetProperty("USE_EXIT_DAY", Sizing.UseExitDay);
            description.SetProperty("Q_LONGEST", QuantLongest);
            description.SetProperty("Q_WIDE_OPEN", QuantWideOpen);
            description.SetProperty("TARGET_TRADES", TargetTrades);
            description.SetProperty("LAYOUT_MODE", LayoutMode.ToString());
            description.SetProperty("OM_PHD", PhD);
            description.SetProperty("Q_PLACEHOLDER", Thresholds.IsPlaceholder);
            description.SetProperty("Q_WINSOR_DOLLARS", Thresholds.WinsorCapPerShare);
            description.SetProperty("Q_WINSOR_PERCENT", Thresholds.WinsorCapPercent);
            description.SetProperty("Q_TOP_TRADE_WARN", Thresholds.TopTradeShareWarn);
            description.SetProperty("Q_TOP_TRADE_FAIL", Thresholds.TopTradeShareFail);
            description.SetProperty("Q_TOP_DAY_WARN", Thresholds.TopDayShareWarn);
            description.SetProperty("Q_TOP_DAY_FAIL", Thresholds.TopDayShareFail);
            description.SetProperty("Q_TOP_SYMDAY_WARN", Thresholds.TopSymbolDayShareWarn);
            description.SetProperty("Q_TOP_SYMDAY_FAIL", Thresholds.TopSymbolDayShareFail);
            description.SetProperty("Q_OUTLIER_MULTIPLE", Thresholds.OutlierDayMultiple);
            description.SetProperty("Q_MIN_TRADES", Thresholds.MinTrades);
            description.SetProperty("Q_COLLAPSE_WARN", Thresholds.CollapseWarnRatio);
            description.SetProperty("Q_COLLAPSE_FAIL", Thresholds.CollapseFailRatio);
        }

        public void Load(XmlNode description, int maxTestDays)
        {
            // A missing or unparsable OM_MODE falls back to Classic rather than throwing.
            Mode = Enum.TryParse<OmMode>(XmlHelper.Property(description, "OM_MODE", "Classic"),
                out OmMode mode) ? mode : OmMode.Classic;
            // The setup is replaced only when an ODDSMAKER child exists and has at least one
            // attribute. Otherwise Setup keeps its current value. The memento itself is loaded
            // from the parent description, not from that child.
            XmlNode oddsMakerNode = description.Node("ODDSMAKER");
            if (oddsMakerNode != null && oddsMakerNode.Attributes != null && oddsMakerNode.Attributes.Count > 0)
            {
                var memento = new OddsMakerConfiguration.OddsMakerConfigMemento();
                memento.Load(description);
                Setup = OmSetup.FromMemento(memento, maxTestDays, OmSetup.RegularSessionMinutes);
            }
            Sizing.CommissionPerTrade = Number(description, "COMMISSION", Sizing.CommissionPerTrade);
            Sizing.StartingEquity = Number(description, "STARTING_EQUITY", Sizing.StartingEquity);
            // Share size is floored at 1 and truncated toward zero: a stored 0 loads as 1, and
            // 250.7 loads as 250.
            Sizing.Value = (int)Math.Max(1.0, Number(description, "SHARE_SIZE", Sizing.Value));
            Sizing.SlippagePerShare = Number(description, "SLIPPAGE", Sizing.SlippagePerShare);
            // Without a POSITION_SIZING attribute, the sizing type stays as seeded from
            // GuiEnvironment.
            if (description.Attributes["POSITION_SIZING"] != null)
            {
                Sizing.Type = description.PropertyEnum("POSITION_SIZING", PositionSizingType.Shares);
            }
            // Unlike the numeric fields, missing booleans take a fixed default here, not the
            // current value.
            Sizing.UseExitDay = XmlHelper.Property(description, "USE_EXIT_DAY", true);
            QuantLongest = XmlHelper.Property(description, "Q_LONGEST", true);
            QuantWideOpen = XmlHelper.Property(description, "Q_WIDE_OPEN", true);
            // A negative stored target is clamped to 0.
            TargetTrades = Math.Max(0, XmlHelper.Property(description, "TARGET_TRADES", 0));
            LayoutMode = System.Enum.TryParse<OmLayoutMode>(
                XmlHelper.Property(description, "LAYOUT_MODE", "Today"), out OmLayoutMode layout)
                ? layout : OmLayoutMode.Today;
            PhD = XmlHelper.Property(description, "OM_PHD", false);
            // A run saved without thresholds opens on the placeholder values
            // the class ships with.
            var defaults = new OmQuantThresholds();
            // The thresholds object is replaced whole on every load. Q_PLACEHOLDER defaults to
            // true when absent, and MinTrades is truncated by the int cast.
            Thresholds = new OmQuantThresholds
            {
                IsPlaceholder = XmlHelper.Property(description, "Q_PLACEHOLDER", true),
                WinsorCapPerShare = Number(description, "Q_WINSOR_DOLLARS", defaults.WinsorCapPerShare),
                WinsorCapPercent = Number(description, "Q_WINSOR_PERCENT", defaults.WinsorCapPercent),
                TopTradeShareWarn = Number(description, "Q_TOP_TRADE_WARN", defaults.TopTradeShareWarn),
                TopTradeShareFail = Number(description, "Q_TOP_TRADE_FAIL", defaults.TopTradeShareFail),
                TopDayShareWarn = Number(description, "Q_TOP_DAY_WARN", defaults.TopDayShareWarn),
                TopDayShareFail = Number(description, "Q_TOP_DAY_FAIL", defaults.TopDayShareFail),
                TopSymbolDayShareWarn = Number(description, "Q_TOP_SYMDAY_WARN", defaults.TopSymbolDayShareWarn),
                TopSymbolDayShareFail = Number(description, "Q_TOP_SYMDAY_FAIL", defaults.TopSymbolDayShareFail),
                OutlierDayMultiple = Number(description, "Q_OUTLIER_MULTIPLE", defaults.OutlierDayMultiple),
                MinTrades = (int)Number(description, "Q_MIN_TRADES", defaults.MinTrades),
                CollapseWarnRatio = Number(description, "Q_COLLAPSE_WARN", defaults.CollapseWarnRatio),
                CollapseFailRatio = Number(description, "Q_COLLAPSE_FAIL", defaults.CollapseFailRatio)
            };
        }

        /// <summary>
        /// Returns the fallback when the attribute is missing, without calling Property. For
        /// example, a node with no SLIPPAGE attribute leaves SlippagePerShare at its current value.
        /// </summary>
        private static double Number(XmlNode node, string name, double fallback)
        {
            return node.Attributes[name] != null ? node.Property(name, fallback) : fallback;
        }
    }
}
