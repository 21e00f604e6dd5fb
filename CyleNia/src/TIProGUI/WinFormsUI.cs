using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms.DataVisualization.Charting;
using System.Collections.Generic;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// Flags start at 1 &lt;&lt; 1, so bit 0 is unused; All is 31, which covers the four corner
	/// bits and also that unused bit.
	/// </summary>
	public enum RoundedCorners
	{
		/// <summary>
		/// Default
		/// </summary>
		None = 0,
		/// <summary>
		/// Round the top left corner.
		/// </summary>
		TopLeft = 1 << 1,
		/// <summary>
		/// Round the top right corner.
		/// </summary>
		TopRight = 1 << 2,
		/// <summary>
		/// Round the bottom left corner.
		/// </summary>
		BottomLeft = 1 << 3,
		/// <summary>
		/// Round the bottom right corner.
		/// </summary>
		BottomRight = 1 << 4,
		/// <summary>
		/// Round all four corners.
		/// </summary>
		All = 31,
	}

	public enum TIChartType
	{
		Candlestick,
		Line,
		Bar,
		Area,
		HLC,
		OHLC,
	}

	/// <summary>
	/// All is used to mean every form type rather than one window.
	/// </summary>
	public enum TIFormType
	{
		Alerts,
		TopList,
		MultiStrategy,
		CompareCount,
		SingleStock,
		WelcomeScreen,
		All,
	}

	public enum CalendarType 
	{
		Small,
		Large
	}

	public enum GroupType 
	{
		KeepNewest,
		KeepOldest,
		KeepAll,
		/// <summary>The classic alert window's name for KeepNewest.</summary>
		KeepLatest = KeepNewest,
		/// <summary>No grouping chosen yet (the classic alert window's starting value).</summary>
		Ungroup
	}

	public enum SortType
	{
		Descending,
		Ascending,
		/// <summary>Largest first: the classic alert window's name for Descending.</summary>
		Largest = Descending,
		/// <summary>Not sorted yet; the first click sorts ascending.</summary>
		None
	}

	/// <summary>
	/// ServerSort and DeltaValue extend the plain two-way SortType for top lists.
	/// </summary>
	public enum TopListSortType
	{
		Descending,
		Ascending,
		ServerSort,
		DeltaValue
	}

	public enum GPTHelpType
	{
		Normal,
		TopList,
		Alert
	}

	public enum GradientLevelType
	{
		Min,
		Mid,
		Max
	}

	/// <summary>
	/// The reason a layout update was requested while the application closes; it is passed to
	/// IUpdateLayout.UpdateLayout.
	/// </summary>
	public enum ApplicationClosingState
	{
		LayoutSaved,
		LayoutNotSaved,
		Exception,
		ShuttingDown,
		Canceled,
	}

	/// the type of sound to play.
	public enum SoundType 
	{
		Asterisk,
		Beep,
		Exclamation,
		Stop,
		Question,
		Custom,
		TextToSpeech,
	}

	/// <summary>
	/// The type of position sizing
	/// </summary>
	public enum PositionSizingType
	{
		/// <summary>
		/// Shares are used to size the position
		/// </summary>
		Shares,
		/// <summary>
		/// Position size is expressed in dollar amounts
		/// </summary>
		Dollars,
		/// <summary>The Odds Maker's names for Shares: a fixed number of shares.</summary>
		FixedSize = Shares,
		FixedNumberOfShares = Shares,
	}

	/// <summary>
	/// Stop type
	/// </summary>
    public enum TradeStopLossType
    {
        /// <summary>
        /// No stop
        /// </summary>
        None,
        /// <summary>
        /// A stop loss expressed as a percentage
        /// </summary>
        Percent,
        /// <summary>
        /// A stop loss expressed as dollars
        /// </summary>
        Dollars,

		/// <summary>
		/// A stop loss created by a Trade Filter Strategy. These can't be modified in Advanced OEP.
		/// </summary>
		Filter,

		// The Robot's strategies (Brokerage Plus) name their stop and target kinds these ways.
		NoStop = None,
		OffsetPrice = 4,
		Price = 5,
    }

	/// <summary>
	/// trades executed from order entry, or the money machine
	/// </summary>
	public enum TradeOrderSource
	{
		/// <summary>
		/// The explicit numbers are the stored or transmitted identifiers; keep each existing value
		/// and add new sources at the end.
		/// </summary>
		unknown = 0,
		ai_exit = 1,
		execution_panel = 2,
		auto = 3,
		trade_menu = 4,
		button_cancel = 5,
		button_limit_out = 6,
		stop_exit = 7,
		button_flatten = 8,
		button_half = 9,
		button_reverse = 10,
		button_double = 11,
		add_stop = 12,
		add_target = 13,
		add_timestop = 14,
		reduce_risk = 15,
		profit_save = 16, 
		button_custom = 17,
		holly_risk_on = 18,
		holly_risk_off = 19,
		holly_full_risk = 20,
		chart = 21,
		order_entry = 22,
		custom_row_data = 23,
		money_machine = 24,
		chart_advanced_oep = 25,

		// The sources the broker plug-ins and Brokerage Plus pass; the first two are other
		// spellings of unknown and money_machine.
		Unknown = unknown,
		MoneyMachine = money_machine,
		Subscripted = 26,
		ManuallyChanged = 27,
		AutoExitStop = 28,
		AutoExitTarget = 29,
		AutoExitTrailingStop = 30,
		Strategy = 31,
		IdeaMap = 32,
		DoubleBuy = 33,
		EXIT = 34,
		SUB_BUY = 35,
		CLOSE = 36,
		ORB = 37,
		NOSO = 38,
		manual = 39,
		resume = 40,
		ai_stop = 41,
		Autotrade = 42,
		TradeSignalAutoTrade = 43,
		MoneyMachineAutoTrade = 44,
		MoneyMachineReversal = 45,
	}

	/// <summary>
	/// Source of money machine position for chart
	/// </summary>
	public enum MoneyMachineChartPositionSource
	{
		/// <summary>
		/// Money machine position source. Default.
		/// </summary>
		MoneyMachine,
		/// <summary>
		/// Chart position source.
		/// </summary>
		Chart,
		/// <summary>
		/// A position the user entered by hand.
		/// </summary>
		Manual_Position,
	};

	/// <summary>
	/// Stop type for the money machine chart position.
	/// </summary>
	public enum MoneyMachineChartPositionStopType
	{
		/// <summary>
		/// Tradewave stop.
		/// </summary>
		TradeWave,
		/// <summary>
		/// Trailing stop.
		/// </summary>
		Trailing,
		/// <summary>
		/// Forced stop.
		/// </summary>
		Forced,
		/// <summary>
		/// Plain stop.
		/// </summary>
		Stop
	};

    /// <summary>
    /// Type of performance metric for Alert Check window title bars
    /// </summary>
	public enum PerformanceMetric
	{
        /// <summary>
        /// The abbreviation stands for Profit Factor.
        /// </summary>
        PF,                 // Profit Factor
        WinPercent,
        AvgGain,
        TotalGain,
        NumTrades,
        PercentOfTotal
    }

    /// <summary>
    /// Type of annotation to draw on chart.
    /// </summary>
    public enum AnnotationType
    {
        HorizontalLine,
        
        Arrow,

        Trendline,

        Text
    };

    public enum ComparisonSymbolCompareMode
    {
        Percentage,
        Price
    };

    /// <summary>
    /// Numbering starts at 21, so the later members are 22 to 25; these numbers must not shift.
    /// </summary>
    public enum PnPChartTimeFrameRange
    {
        OneHourRange = 20,
        OneMonthRange = 21,
        SixMonthRange,
        YearToDateRange,
        OneYearRange,
        FiveYearRange
    }
	public delegate void SymbolListChosen(CyleNia.ZenbeLio.Configuration.SymbolList symbolList);

	/// <summary>
	/// Lets a caller ask whether a strategy refers to a private symbol list.
	/// </summary>
	public interface IHandlesStrategies
	{
		bool StrategyContainsPrivateList();
	}

	/// <summary>
	/// This hold the information used by the OEP and Money Machine windows to
	/// keep track of what actions there are and what stops are executed for an order
	/// </summary>
	public struct Strategies
	{
		/// <summary>
		/// Single config. If not empty, the configs of the strategy are ignored and this config is used instead.
		/// Both of these need to be strings, because the configs don't have names. The rule is unique, but it's stored as a string.
		/// </summary>
		public string SingleConfig;
		/// <summary>
		/// The columns to display on the OEP window
		/// </summary>
		public string Columns;
		/// <summary>
		/// The foreground color to display stops on the Money Machine window
		/// </summary>
		public int ForeGroundColor;
		/// <summary>
		/// The background color to display stops on the Money Machine window
		/// </summary>
		public int BackGroundColor;
		/// <summary>
		/// True if the strategy is marked as disabled
		/// </summary>
		public bool Disabled;
	}
	/// <summary>
	/// This structure holds the CurrentStrategy or OnTradeWatch rule from the strategy link
	/// </summary>
	public struct StrategyConfig
	{
		/// <summary>
		/// A rule stored as a string, paired with the kind of configuration it is.
		/// </summary>
		public string Config;
		public CyleNia.ZenbeLio.Configuration.ConfigurationType ConfigurationType;
	}
	public interface ICanConfigure
	{
        // Set the configuration of this window
        void SetConfiguration(string config);
		void ShowConfiguration();
		List<StrategyConfig> GetStrategyConfigs();
	}

	public interface IUpdateLayout
	{
		void UpdateLayout(System.Xml.XmlNode layout, ApplicationClosingState appstate);
	}

	public interface ILoadedGlobalSettingsReceiver
	{
		void GlobalSettingsLoaded();
	}

	/// <summary>
	/// Our memory of what was stored in the layout.
	/// </summary>
	public struct ColumnDataPoint
	{
		/// <summary>
		/// Which column in the code.
		/// </summary>
		public int Column;

		/// <summary>
		/// The relative position in the grid.  Used for sorting.
		/// </summary>
		public double Point;

		/// <summary>
		/// Used with intraday alerts.  The date and time of this data point.
		/// </summary>
		public string StartTime;
	}

	/// <summary>
	/// For those forms that actions may work directly on. OEP and Money Machine.
	/// </summary>
	public interface IActionsForOwner
	{
		void Perform(List<string> symbols);
		void CopyFrom(Actions source);
		void Load(System.Xml.XmlNode source);
		void Save(System.Xml.XmlNode destination);
		void ShowDialog();
		bool InUse();
		// Same as SetOwner at AlertsForm and TopList 
		void SetOwner(System.Windows.Forms.Form form);
		// Get the text used by TextToSpeech. Handles replacing column names with their respective values etc.
		string GetTextToSpeak(string template, Dictionary<string, string> substitutionRules);
	}

	public interface IContainTradeOrder
	{
		System.Windows.Forms.DataVisualization.Charting.TextAnnotation GetTextDescription();
		System.Windows.Forms.DataVisualization.Charting.TextAnnotation GetOrderProfitAnnotation();
		CyleNia.MiscSupport.RowData GetRowData();
	}

	public interface IReplaceWithRuntime
	{
		Dictionary<string, object> Replacements { set; }
	}

	public interface ICleanup
	{
		void Cleanup();
	}

	public interface ICultureListener
	{
		void CultureChanged();
	}

	public interface IFont
	{
		void selectTheFont();
	}

	public interface IGrid
	{
		void setGridLines();
	}

	public interface ISnapToGrid
	{
		void SetSnapToGrid(bool enabled);
	}

	public interface IHaveRightEdgeAnnotation
	{
		System.Windows.Forms.DataVisualization.Charting.ImageAnnotation GetRightEdgeAnnotation();	
	}

	public interface IGroupSortByForOwner
	{
		void CopyFrom(GroupSortBy source);
		void Load(System.Xml.XmlNode source);
		void Save(System.Xml.XmlNode destination);
		void LoadColumnData(System.Collections.Generic.List<CyleNia.ZenbeLio.ColumnInfo> columnList);
		GroupType SavedKeepingSymbolEnum { get; set; }
		SortType SavedSortDirectionEnum { get; set; }
		CyleNia.ZenbeLio.ColumnInfo SavedSortColumnInfo { get; set; }
		System.Windows.Forms.DialogResult ShowDialog();
	}

	public interface ISymbolLinkingForOwner 
	{
		void CopyFrom(SymbolLinking source);
		void Load(System.Xml.XmlNode source);
		void Save(System.Xml.XmlNode destination);

		void ShowDialog();

		string SavedSymbolListName { get; set; }
	}

	public interface IChildable
	{
		bool IsChild { get; set; }
		System.Nullable<Rectangle> ActualSize { get; set; }
		System.Xml.XmlNode RestoredLayout { get; set; }
		/// <summary>
		/// Called before saving a layout. This is typically used to update some internal values about the size and/or
		/// location of the form.  Expected to be paired with SaveLayoutCode.
		/// </summary>
		/// <example>
		/// public Action&lt;Form&gt; PreSaveLayoutCode { get; set; } = (owner) ={ FormStateManager.SetState(owner, this); };
		/// </example>
		Action<System.Windows.Forms.Form> PreSaveLayoutCode { get; set; }
		/// <summary>
		/// Called after saving a layout. This is typically used to save internal values about the size and/or
		/// location of the form.  Expected to be paired with PreSaveLayoutCode.
		/// </summary>
		/// <example>
		/// public Action&lt;Form, XmlNode&gt; SaveLayoutCode { get; set; } = (owner, node) =
		/// {
		///     FormStateManager.StoreInLayout(owner, node);
		///     StrategyConfigurationLayout.Save(node, this);
		/// };
		/// </example>
		Action<System.Windows.Forms.Form, System.Xml.XmlNode> SaveLayoutCode { get; set; }
		/// <summary>
		/// Tells the layout code which kind of window is being saved or restored.
		/// </summary>
		TIFormType TIFormType { get; }
		string GetConfigString();
	}

	public interface ISaveLayout
	{
		void SaveLayout(System.Xml.XmlNode parent);
		WindowIconCache WindowIconCache { get; }
		bool Pinned { get; set; }
	}

	public delegate void SaveLayout(System.Xml.XmlNode parent);
	/// <summary>
	/// The dock-panel arguments are only meaningful when dockPanelMode is true.
	/// </summary>
	public delegate void RestoreLayout(System.Xml.XmlNode description, bool ignorePosition, bool cascadePosition, bool dockPanelMode, string mainDockPanelName, string mainDockPanelTitle, string dockPanelID);
	public delegate void LayoutRestoreCompleteHandler(bool replacedWindows);
	public delegate void FormOpenedHandler(System.Windows.Forms.Form form, IntPtr? frameHandle);
	public delegate void AlertFormWindowNameChanged(string windowName, AlertForm alertform);
	public delegate void AlertFormConfigChanged(string config, AlertForm alertform);
	public delegate void AlertFormSymbolClickHandler(CyleNia.MiscSupport.RowData rowdata, AlertForm alertform);
    public delegate void MultiStrategySymbolClickHandler(string symbol, string exchange);
    public delegate void OddsMakerTradesFormSymbolClickHandler(CyleNia.MiscSupport.RowData rowData);
	public delegate void SymbolListsReadyUpdate(SymbolListsCacheManager sender);
	public delegate void TopListSymbolClickHandler(string symbol, string exchange);
	public delegate void CultureChanged();
	public delegate void ConnectionAcknowledgedHandler();
	public delegate void NextValidIdReceivedHandler();
	public delegate void QuoteFeedDataReceivedHandler(string symbol, CyleNia.MiscSupport.RowData data);
	public delegate void ContractDetailsReceivedHandler(string symbol, int contractId);
    public delegate void DayOfWeekMouseEnterDelegate(DayOfWeekLabel dowLabel);
    public delegate void DayOfWeekMouseLeaveDelegate(DayOfWeekLabel dowLabel);
    public delegate void DayOfWeekDoubleClickDelegate(DayOfWeekLabel dowLabel);
	public delegate void ConnectionRefusedHandler(string message);
	public delegate void CloudLinkNotAllowedHandler(string cloudLink);
	public delegate void DisplayGroupReceivedHandler(int displayGroup);
	public delegate void ConfigFromOutsideSelectedHandler(ConfigOutsideMenuItem menuItem);
	public delegate void TIContextMenuItemClicked(string alertCode);
	public delegate void TIContextSortMenuItemClicked(TIContentMenuItem menuItem, string alertCode, CyleNia.ZenbeLio.ColumnInfo columnInfo, TopListSortType sortType);
	public delegate void SymbolListEnableChangedDelegate(CyleNia.ZenbeLio.Configuration.SymbolList symbolList, bool listEnabled);
	public delegate void SymbolListRemovedDelegate(CyleNia.ZenbeLio.Configuration.SymbolList symbolList);
	public delegate void SymbolListCheckBoxRemovedDelegate(SymbolListCheckBox symbolListCheckBox, CyleNia.ZenbeLio.Configuration.SymbolList symbolList);
	public delegate void CustomCommandTriggeredHandler(string command, string options);
	public interface IAccountStatusChanged 
	{
		void onAccountStatusChanged();	
	}
	public delegate void SymbolListFormCloseMinimizedHandler();
    //Manages multiple info handlers per chart.
    public interface ICandleDataHandler
    {
		/// <summary>
		/// The first argument is the candle being updated; the list holds the candles in the chart.
		/// </summary>
		void HandleCandleData(Charts.TIDataPoint candleData, System.Collections.Generic.List<Charts.TIDataPoint> candles);
        void HandleCompletedCandle(Charts.TIDataPoint completedCandle, System.Collections.Generic.List<Charts.TIDataPoint> candles);
        /// <summary>
        /// clickHandler selects the text shown on a click as opposed to a hover.
        /// </summary>
        string GetHandlerDescription(Charts.TIDataPoint candleData, bool clickHandler);
    }
}
