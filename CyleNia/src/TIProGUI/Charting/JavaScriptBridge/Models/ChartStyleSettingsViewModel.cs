/*
 * Holds the style, layout and feature settings passed to the chart's script side as one flat
 * object of plain properties with no logic. Colors use System.Drawing.Color, flags are bools, and
 * several settings are plain strings, some named as JSON. Strings given an initializer start empty
 * and those without one start null, which matters when reading or serializing an instance that has
 * not been fully filled.
 */
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Enums;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper;

namespace CyleNia.TIProGUI.Charting.JavaScriptBridge.Models
{
	public class ChartStyleSettingsViewModel
	{
		/// <summary>
		/// Until it is set, ChartType holds the zero value of TIChartType.
		/// </summary>
		public TIChartType ChartType { get; set; }
		public int ChartTypeLineWidth { get; set; }
		public Color SelectedLineColor { get; set; }
		public Color SelectedUpCandleColor { get; set; }
		public Color SelectedDownCandleColor { get; set; }
		public Color SelectedOutlineWickColor { get; set; }
		public Color SelectedDateTextColor { get; set; }
		public Color SelectedPriceTextColor { get; set; }
		public Color SelectedStatusLineTextColor { get; set; }
		public Color WatermarkColor { get; set; }
		public Color SelectedChartGradientColor { get; set; }
		public Color SelectedChartBackgroundColor { get; set; }
		public Color SelectedDisplayPriorDayCloseColor { get; set; }
		/// <summary>
		/// These four formatting strings start empty rather than null, so callers can compare or
		/// concatenate them without a null check.
		/// </summary>
		public string MonthDayPattern { get; set; } = string.Empty;
		public string DateSeparator { get; set; } = string.Empty;
		public string ThousandSeparator { get; set; } = string.Empty;
		public string DecimalSeparator { get; set; } = string.Empty;
		public Color PreMarketColor { get; set; }
		public Color PostMarketColor { get; set; }
		public Color EarningRectangleColor { get; set; }
		/// <summary>
		/// Nullable, so an opacity that was never set stays distinct from an opacity of zero.
		/// WatermarkColor itself has no such marker.
		/// </summary>
		public int? WatermarkOpacity { get; set; }
		public bool IsDisplayPriorDayCloseChecked { get; set; }
		public bool IsGradientChecked { get; set; }
		public bool IsGradientAreaColorChecked { get; set; }
		public bool IsOneColor { get; set; }
		public bool IsDarkTheme { get; set; }
		public bool CrossHairsEnabled { get; set; }
		public bool GridLinesEnabled { get; set; }
		public bool ShowPreMarket { get; set; }
		public bool IsPreMarketDisabled { get; set; }
		public bool ShowPostMarket { get; set; }
		public bool IsPostMarketDisabled { get; set; }
		public bool ShowSmartRiskLevel { get; set; }
		public bool ShowWatermark { get; set; }
		public bool IsComparisonSymbolPercentageMode { get; set; }
		public string TimeZoneId { get; set; } = string.Empty;
		/// <summary>
		/// Carried as a raw string that nothing in this class parses or checks, so malformed text
		/// passes through unchanged.
		/// </summary>
		public string YAxisStateJson { get; set; } = string.Empty;
		public bool CurvedLineDisabled { get; set; }
		public bool GetPrePostLastPriceDisabled { get; set; }
		public string ChartSettingsJson { get; set; } = string.Empty;
		public bool StartDrawingToolsExpanded { get; set; }
		public bool HighChartIndicatorsEnabled { get; set; }
		/// <summary>
		/// Unlike ChartSettingsJson above, this string has no initializer and is null until
		/// assigned. The same holds for EmojiFontSizes, PnPPosition, the SingleStock strings,
		/// CompanyProfileState and the four ChangeFromClose color strings.
		/// </summary>
		public string HighchartIndicators { get; set; }
		public int ZoomLevel { get; set; }
		public bool EmojiDrawingToolsEnabled { get; set; }
		public int EmojiDefaultSize { get; set; }
		public string EmojiFontSizes { get; set; }
		public string PnPPosition { get; set; }
		public bool PnPExpanded { get; set; }
		public bool PnPInitialed { get; set; }
		public bool PnPEnabled { get; set; }
		public bool PnPPriceAlertEnabled { get; set; }
		/// <summary>
		/// A double rather than a DateTime, so the start time is passed across as a number.
		/// </summary>
		public double StartTimeT { get; set; }
		public bool SupportsFutureScrolling { get; set; }
		public bool RightEdgePaddingEnabled { get; set; }
		/// <summary>
		/// Plain ints with no range checks, so zero or negative bar counts are stored as given.
		/// </summary>
		public int RightEdgePaddingBarCount { get; set; }
		public int RightEdgePaddingMinDisplayBarCount { get; set; }
		/// <summary>
		/// A double while the other padding counts are ints, so it accepts fractional values.
		/// </summary>
		public double ExtraFutureBarCount { get; set; }
		public bool RightEdgePaddingSaveEnabled { get; set; }
		public string SingleStockBaseColor { get; set; }
		public string SingleStockWindowState { get; set; }
		public string CompanyProfileState { get; set; }
		public bool SingleStockSupported { get; set; }
		public bool SingleStockEnabled { get; set; }
		public bool SingleStockNoBackground { get; set; }
		public int SingleStockAutoCollapseHeight { get; set; }
		public int SingleStockBGPercent { get; set; }
		public string SingleStockSeparatorDarkColor { get; set; }
		public string SingleStockSeparatorLightColor { get; set; }
		public int SmallChartChangeHeight { get; set; }
		public int SmallChartChangeWidth { get; set; }
		public string ChangeFromCloseUpColorLight { get; set; }
		public string ChangeFromCloseDownColorLight { get; set; }
		public string ChangeFromCloseUpColorDark { get; set; }
		public string ChangeFromCloseDownColorDark { get; set; }
		public bool DefaultEnableTradeOrderEntry { get; set; }
		/// <summary>
		/// NewTradeUITop, NewTradeUILeft and NewTradeUIQuantity are nullable, so an unset position
		/// or quantity stays distinct from zero.
		/// </summary>
		public double? NewTradeUITop { get; set; }
		public double? NewTradeUILeft { get; set; }
		public bool NewTradeUIOpen { get; set; }
		public string NewTradeUIType { get; set; }
		public string NewTradeUITIF { get; set; }
		public double? NewTradeUIQuantity { get; set; }
		public bool EMACloudEnabled { get; set; }
		public bool EMACloudDisplayBuySellFlags { get; set; }
		public bool EmaCloudDisplayOnlyLastTwoTrades { get; set; }
		public int EMACloudSectionCount { get; set; }
		/// <summary>
		/// This nested object and PrimitiveChartSettings below have no initializer. Both are null
		/// until assigned, so readers must check them before use.
		/// </summary>
		public ChartStylePIPSettingsViewModel ChartStylePIPSettings { get; set; }
		public bool PrimitiveMode { get; set; }
		public PrimitiveChartSettings PrimitiveChartSettings { get; set; }
		public bool ChartSettingsPopupEnabled { get; set; }
		public bool ZoomAndScrollEnabled { get; set; }
		public bool DisplayChartSettingZoomAndScroll { get; set; }
		/// <summary>
		/// Starts empty, as do the other AdvancedOEP text properties and the message strings that
		/// have string.Empty initializers.
		/// </summary>
		public string AdvancedOEPStateJson { get; set; } = string.Empty;
		public int ZoomAndScrollAbsoluteHeight { get; set; }
		public bool YAxisPanningEnabled { get; set; }
		public bool AdvancedOEPSupported { get; set; }
		public bool AdvancedOEPTIFSupported { get; set; }
		public bool AdvancedOEPPopoutMode { get; set; }
		public bool AdvancedOEPOpen { get; set; }
		public bool AdvancedOEPEnabled { get; set; }
		public int AdvancedOEPTOSCount { get; set; }
		public string AdvancedOEPBasicTradeButtonText { get; set; } = string.Empty;
		public bool AdvancedOEPUseCurrentTNSPrice { get; set; }
		public bool ChartLastUseCurrentTNSPrice { get; set; }
		public bool ChangeFromCloseUseTradeQuote { get; set; }
		public bool AdvancedOEPTOSDevModeEnabled { get; set; }
		/// <summary>
		/// A double threshold whose range nothing in this class constrains.
		/// </summary>
		public double AdvancedOEPTOSFourDecimalLessThan { get; set; }
		public string OEPConnectBrokerMessage { get; set; } = string.Empty;
		public string AdvancedOEPAdvancedTradeButtonText { get; set; } = string.Empty;
		public bool TradeOrderEntrySupported { get; set; }
		public bool TradeOrderEntryEnabled { get; set; }
		public bool PlusMenuEnabled { get; set; }
		public bool BuySellSyncTradeSizeEnabled { get; set; }
		public bool AlertsOnChartSupported { get; set; }
		public bool AlertsTestModeEnabled { get; set; }
		public bool TotalVolumeDisplayTopRight { get; set; }
		public bool WebBasedIndicatorManagerSupported { get; set; }
		public bool CompanyProfileSupported { get; set; }
		public bool ChartSettingsWorkflowSupported { get; set; }
		public bool ConstantResistanceSupported { get; set; }
		public bool IsMoneyMachineRunning { get; set; }
		public bool MoneyMachineTradeWaveStopLossCanMoveLower { get; set; }
		public bool MoneyMachineTrailingStopStopLossCanMoveLower { get; set; }
		public string MoneyMachineRemoveMessage { get; set; } = string.Empty;
		/// <summary>
		/// The ConstantResistance numbers are stored without validation, so percentages, opacities
		/// and pixel thresholds keep whatever value they are given.
		/// </summary>
		public double ConstantResistanceViewPaddingPercent { get; set; }
		public int ConstantResistanceStartingOpacity { get; set; }
		public int ConstantHoverOpacity { get; set; }
		public int ConstantResistancePanThreshold { get; set; }
		public int ConstantResistanceDistancePixelsThreshold { get; set; }
		public bool ConstantResistanceChartCompressEnabled { get; set; }
		public bool ConstantResistanceEnabled { get; set; }
		public bool BrokerStatusSupported { get; set; }
		public bool LimitBracketOrdersSupported { get; set; }
		/// <summary>
		/// These default percentages are unvalidated doubles. This class does not fix whether 5 or
		/// 0.05 means five percent.
		/// </summary>
		public double OrderProfitTargetPercentDefault { get; set; }
		public double OrderStopLossPercentDefault { get; set; }
	}
}
