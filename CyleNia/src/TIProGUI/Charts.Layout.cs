/*
 * Creates chart windows and writes their layout to XML for this part of the Charts form. The
 * static openers count open, non-snapshot Charts forms against the static maxCharts limit and
 * build each window from GuiEnvironment.FindConnectionMaster(""). When SetDefaultChartSettings has
 * stored a WINDOW node in the static _defaultChartSettings, the openers pass it to Restore. Any
 * linking or symbol choices they make afterwards are applied on top of it. VerifyOpenCharts
 * reloads maxCharts from the XML config and decides which windows show pnlMarket. SaveLayout
 * writes the window's state as properties and child nodes under the node that
 * LayoutManager.SaveBase returns, and it renumbers the indicators as it writes them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Forms.Integration;
using System.Xml;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;
using CyleNia.TIProGUI.Charting.JavaScriptBridge;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Mapper;
using CyleNia.TIProSpeechManager;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
	public partial class Charts :
		Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
	{
		/// <summary>
		/// Opens a chart window with the dock panel arguments passed through to Restore. The symbol
		/// is set here only when no default settings have been stored.
		/// </summary>
		public static void OpenNewCharts(Form parentform, bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "", string dockPanelID = "")
        {
            // Disposed windows and snapshot windows are left out of the count, so neither kind
            // counts against the limit. For example, with maxCharts at 5 and five live charts,
            // openCharts is 5, and 5 >= 5 refuses the request.
            int openCharts = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false && x.SnapshotMode == false).Count();

            if (openCharts >= maxCharts)
            {
                MessageBox.Show($"You have exceeded the maximum number of charts to have open at once.  You have {openCharts} and the maximum is {maxCharts}.", "Max Number of Charts Exceeded");
                return;
            }

            Charts newCharts = new Charts(GuiEnvironment.FindConnectionMaster(""));

            if (_defaultChartSettings != null)
            {
                newCharts.Restore(_defaultChartSettings, false, false, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
            }
            else
            {
                newCharts.SetTheSymbol("SPY");
            }

            // Position the window on the screen
            GuiEnvironment.SetWindowOpeningPosition(newCharts, parentform);
        }

		/// <summary>
		/// Opens a new Charts window with common chart settings and a specific stock symbol.
		/// </summary>
		/// <param name="symbol">The stock symbol to chart.</param>
		/// <param name="parentForm">The parent form (if it exists)</param>
		public static void OpenNewCharts(string symbol, Form parentForm)
        {
            // Uses the same limit check as the dock panel overload, but its message box has no
            // caption.
            int openCharts = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false && x.SnapshotMode == false).Count();

            if (openCharts >= maxCharts)
            {
                MessageBox.Show($"You have exceeded the maximum number of charts to have open at once.  You have {openCharts} and the maximum is {maxCharts}.");
                return;
            }

            Charts newCharts = new Charts(GuiEnvironment.FindConnectionMaster(""));

            if (_defaultChartSettings != null)
            {
                newCharts.Restore(_defaultChartSettings, false);
            }

            GuiEnvironment.SetWindowOpeningPosition(newCharts, parentForm);
            // These lines run after Restore, so this window opens unlinked whatever the default
            // settings applied. UpdateContextMenuState then brings the menu in line with the new
            // linking state.
            newCharts._linkingEnabled = false;
            newCharts.UpdateContextMenuState();

            // A null or empty symbol falls back to "SPY". Any other symbol is upper-cased before
            // it is set, so "spy" becomes "SPY".
            if (symbol == null || symbol == "")
            {
                newCharts.SetTheSymbol("SPY");
            }
            else
            {
                newCharts.SetTheSymbol(symbol.ToUpper());
            }
        }

		/// <summary>
		/// Builds the window with Advanced OEP settings enabled, then positions it, applies the
		/// defaults, links it to the default channel and sets the symbol, in that order. Unlike
		/// OpenNewCharts, this method does not count the open windows.
		/// </summary>
		public static void OpenAdvancedOEPCharts(string symbol, Form parentForm)
		{
		   AdvancedOEPChartSettings advancedOEPSettings = new AdvancedOEPChartSettings()
		   {
			  Enable = true
		   };

		   Charts newCharts = new Charts(GuiEnvironment.FindConnectionMaster(""), null, advancedOEPSettings);

		   // Center the window over the parent form when available
		   if (parentForm != null && !parentForm.IsDisposed)
			{
				// Manual start position is needed, or WinForms would ignore the assigned Location.
				// Integer centering example: a parent at Left 100 with Width 1000 and a chart
				// Width of 600 gives X = 100 + (1000 - 600) / 2 = 300.
				newCharts.StartPosition = FormStartPosition.Manual;
				newCharts.Location = new Point(parentForm.Left + (parentForm.Width - newCharts.Width) / 2,
					parentForm.Top + (parentForm.Height - newCharts.Height) / 2);
			}
			else
			{
				GuiEnvironment.SetWindowOpeningPosition(newCharts, parentForm);
			}

			if (_defaultChartSettings != null)
			{
				newCharts.Restore(_defaultChartSettings, false);
			}

		   // Set after Restore so these values override whatever the default settings applied. The
		   // channel is always SymbolLinkChannels.DefaultLinkChannel.
		   newCharts._linkingEnabled = true;
		   newCharts._linkChannel = SymbolLinkChannels.DefaultLinkChannel;
		   newCharts.UpdateContextMenuState();

		   // Uses the same null-or-empty fallback and upper-casing as OpenNewCharts(string, Form).
		   if (symbol == null || symbol == "")
			{
				newCharts.SetTheSymbol("SPY");
			}
			else
			{
				newCharts.SetTheSymbol(symbol.ToUpper());
			}
		}

		/// <summary>
		/// Reads the maximum number of chart windows from the configuration and toggles the
		/// trading panel of the open charts when that maximum is reached.
		/// </summary>
		public static void VerifyOpenCharts()
        {
            // The limit comes from the VALUE attribute of CHARTS/MAX_CHART_WINDOWS in
            // GuiEnvironment.XmlConfig, with GuiEnvironment.MaxLimitCharts supplied as the
            // fallback value. Every opener reads maxCharts, so this refresh affects later limit
            // checks.
            maxCharts = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "CHARTS"), "MAX_CHART_WINDOWS"), "VALUE", GuiEnvironment.MaxLimitCharts);

            var openCharts = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false && x.SnapshotMode == false).ToList();

            // If more than the max allowed, disable parent form trading panel
            if (openCharts.Count() >= maxCharts)
            {
                int count = 0;
                foreach (Charts CurrentChart in openCharts)
                {
                    if (count >= maxCharts)
                    {
                        CurrentChart.pnlMarket.Visible = true;
                        CurrentChart.pnlMarket.BringToFront();
                    }
                    else
                    {
                        CurrentChart.pnlMarket.Visible = false;
                        CurrentChart.pnlMarket.SendToBack();
                    }
                    ++count;
                }
            }
        }

        private void OpenChartMenuItemClicked(TIToolStripMenuItem menuItem, Form form)
        {
            // This list does not filter out snapshot windows, so snapshot charts also receive the
            // row. The row is sent to every open chart. A new chart is created only when no chart
            // is open, and nothing happens when the menu item has no RowData.
            List<Charts> openCharts = Application.OpenForms.OfType<Charts>().Where(x => x.IsDisposed == false).ToList();

            if (openCharts.Count > 0)
            {
                foreach (Charts openChart in openCharts)
                {
                    RowData myRowData = menuItem.RowData;

                    if (myRowData != null)
                    {
                        openChart.DoOpenChart(myRowData);
                    }
                }
            }
            else
            {
                RowData myRowData = menuItem.RowData;

                if (myRowData != null)
                {
                    // The new chart gets its symbol from the row before DoOpenChart runs, and it
                    // is positioned relative to the form passed in.
                    Charts newChart = new Charts(GuiEnvironment.FindConnectionMaster(""));
                    GuiEnvironment.SetWindowOpeningPosition(newChart, form);
                    newChart.SetSymbol(myRowData);

                    newChart.DoOpenChart(myRowData);
                }
            }
        }

		/// <summary>
		/// Returns a populated XmlNode for base chart settings. (with no enums)
		/// </summary>
		/// <returns><see cref="XmlNode"/> with populated options.</returns>
		public static XmlNode GetPrimitiveSettingsXml()
		{
			// Builds a fixed set of default settings. Colors are stored as ARGB integers and the
			// chart type as its integer value, so the serialized XML holds only primitive values.
			// Symbol and ShortWindowName are left empty, and the timeframe is "Daily".
			string formType = FORM_TYPE;

			PrimitiveChartSettingsModel primitiveChartSettingsModel = new PrimitiveChartSettingsModel()
			{
				ShortWindowName = string.Empty,
				Symbol = string.Empty,
				LineWidth = 1,
				FormType = formType,
				TimeFrame = "Daily",
				ChartType = (int)TIChartType.Candlestick,
				SelectedChartBackgroundColor = ColorTranslator.FromHtml("#ff0a8cff").ToArgb(),
				SelectedChartGradientColor = ColorTranslator.FromHtml("#ffd7ffff").ToArgb(),
				ShowPreMarget = false,
				ShowPostMarget = false,
				Pinned = false,
				IsDarkTheme = false,
				SymbolLinking = true,
				CrossHairEnabled = false,
				CrossHairSync = false,
				PixelsPerBar = 3,
				SmallBorders = true,
				IsBackgroundGradient = true,
				ShowWatermark = false,
				WatermarkOpacity = 0,
				ShowBarDescription = false,
				ShowAITrades = true,
				ShowIndicators = false,
				ShowExecutions = false,
				ShowSmartRiskLevels = false,
				SmartRiskLevelsIsLong = false
			};

			return XmlHelper.SerializeToXmlNode(primitiveChartSettingsModel);
		}

		/// <summary>
		/// Stores the WINDOW node of the given description as the default settings for new charts.
		/// </summary>
		/// <param name="description"></param>
		public static void SetDefaultChartSettings(XmlNode description)
        {
            // Only the WINDOW child is kept. The OpenNewCharts overloads and OpenAdvancedOEPCharts
            // pass this node to Restore and skip Restore while it is null.
            _defaultChartSettings = XmlHelper.Node(description, "WINDOW");
        }

        public static void RegisterIsTheGuiAliveAction(Action<string> guiCallback)
        {
            // Only one callback slot exists, so each registration replaces the previous one.
            _isTheGuiAliveAction = guiCallback;
        }

		#region Public Properties
		public bool Pinned
        {
            get { return _pinned; }
            set { _pinned = value; }
        }

        public bool IsDarkTheme
        {
            get { return _isDarkTheme; }
            set
            {
                // The field is updated even when defaultChartColorSettings is null. The color
                // settings receive the new theme only when that object exists.
                _isDarkTheme = value;
                if (defaultChartColorSettings != null)
                {
                    defaultChartColorSettings.SetDarkTheme(_isDarkTheme);
                }
            }
        }

        public bool CrossHairsEnabled
        {
            get { return _crossHairsEnabled; }
            set { _crossHairsEnabled = value; }
        }

        /// <summary>
        /// Read-only inverse of CrossHairsEnabled, so it changes only through that property.
        /// </summary>
        public bool CrossHairsDisabled
        {
            get { return !CrossHairsEnabled; }
        }

        public bool CrossHairSyncEnabled
        {
            get { return _crossHairSyncEnabled; }
            set { _crossHairSyncEnabled = value; }
        }

        private string _layoutDescriptionFileName
        {
            get;
            set;
        }
       #endregion

       public void SaveLayout(XmlNode parent)
		{
			// Save text annotation cache for other chart windows
			SaveTextAnnotationCache();

			// Every property below is written onto this node, which SaveBase creates under parent
			// for FORM_TYPE.
			XmlNode windowNode = LayoutManager.SaveBase(parent, this, Charts.FORM_TYPE);
			XmlHelper.SetProperty(windowNode, "SYMBOL", _symbol);
			XmlHelper.SetProperty(windowNode, "TIMEFRAME", ChartTimeframe);
			XmlHelper.SetProperty(windowNode, "SHORTWINDOWNAME", _shortWindowName);
			XmlHelper.SetProperty(windowNode, "SHOW_PREMARKET", _showPreMarket);
			XmlHelper.SetProperty(windowNode, "SHOW_POSTMARKET", _showPostMarket);
			XmlHelper.SetProperty(windowNode, "PINNED", _pinned);
			XmlHelper.SetProperty(windowNode, "ISDARKTHEME", _isDarkTheme);
			XmlHelper.SetProperty(windowNode, "SHOWORDERS", _showOrders);
			XmlHelper.SetProperty(windowNode, "SHOWORDERSMODE", _showOrdersMode);
			XmlHelper.SetProperty(windowNode, "ADVANCED_OEP_POPOUT_MODE", AdvancedOEPPopoutMode);
			XmlHelper.SetProperty(windowNode, "USE_BROWSER_INTERFACE", _useBrowserInterface);
			XmlHelper.SetProperty(windowNode, "BROWSER_Y_AXIS_HEIGHT_STATE", _browserYAxisHeightState);
			XmlHelper.SetProperty(windowNode, "BROWSER_ZOOM_LEVEL", _browserClientZoomLevel);

			// Save browser pnp state (for chart pnp) to the XML
			XmlHelper.SetProperty(windowNode, "BROWSER_PNP_POSITION", PNPStateModel.Position);
			XmlHelper.SetProperty(windowNode, "BROWSER_PNP_EXPANDED", PNPStateModel.Expanded);
			XmlHelper.SetProperty(windowNode, "BROWSER_PNP_TIMEFRAME", PNPStateModel.Timeframe);
			XmlHelper.SetProperty(windowNode, "BROWSER_PNP_RANGE", PNPStateModel.Range);

			XmlHelper.SetProperty(windowNode, "SelectedHighchartIndicators", SelectedHighchartIndicators);
			XmlHelper.SetProperty(windowNode, "SingleStockBaseColor", SingleStockBaseColor);
			XmlHelper.SetProperty(windowNode, "SingleStockWindowState", SingleStockWindowState);
			XmlHelper.SetProperty(windowNode, "CompanyProfileState", CompanyProfileState);
			XmlHelper.SetProperty(windowNode, "SelectedChartBackgroundColor", SelectedChartBackgroundColor);
			XmlHelper.SetProperty(windowNode, "SelectedChartGradientColor", SelectedChartGradientColor);
			XmlHelper.SetProperty(windowNode, "SelectedPriceTextColor", SelectedPriceTextColor);
			XmlHelper.SetProperty(windowNode, "SelectedDateTextColor", SelectedDateTextColor);
			XmlHelper.SetProperty(windowNode, "SelectedStatusLineTextColor", SelectedStatusLineTextColor);
			XmlHelper.SetProperty(windowNode, "SelectedUpCandleColor", SelectedUpCandleColor);
			XmlHelper.SetProperty(windowNode, "SelectedDownCandleColor", SelectedDownCandleColor);
			XmlHelper.SetProperty(windowNode, "SelectedOutlineWickColor", SelectedOutlineWickColor);
			XmlHelper.SetProperty(windowNode, "SelectedDisplayPriorDayCloseColor", SelectedDisplayPriorDayCloseColor);
			XmlHelper.SetProperty(windowNode, "ColorPickerIsGradientChecked", ColorPickerIsGradientChecked);
			XmlHelper.SetProperty(windowNode, "ColorPickerIsGradientAreaColorChecked", ColorPickerIsGradientAreaColorChecked);
			XmlHelper.SetProperty(windowNode, "ColorPickerIsDisplayPriorDayCloseChecked", ColorPickerIsDisplayPriorDayCloseChecked);
			XmlHelper.SetProperty(windowNode, "IsWatermarkDarkTheme", IsWatermarkDarkTheme);
			XmlHelper.SetProperty(windowNode, "WatermarkOpacity", (double?)WatermarkOpacity);
			XmlHelper.SetProperty(windowNode, "IsLogarithmicMode", IsLogarithmicMode);
			XmlHelper.SetProperty(windowNode, "ChartType", (int)ChartType);

			// Line width and line color of the current chart type cached for later use after restore
			XmlHelper.SetProperty(windowNode, "ChartTypeLineWidth." + ChartType, GetCurrentChartTypeLineWidth());
			XmlHelper.SetProperty(windowNode, "ChartTypeLineColor." + ChartType, GetCurrentChartTypeLineColor());
			XmlHelper.SetProperty(windowNode, "ChartTypeColorMode." + ChartType, IsCurrentChartTypeColorOnOneColorMode());

			// Store comparison symbols info such as mode, price mode chart style, and line width
			XmlHelper.SetProperty(windowNode, "ComparisonSymbolState.Mode", (int)ComparisonSymbolState.Mode);
			XmlHelper.SetProperty(windowNode, "ComparisonSymbolState.PriceModeChartStyle", (int)ComparisonSymbolState.PriceModeChartStyle);
			XmlHelper.SetProperty(windowNode, "ComparisonSymbolState.PriceModeLineWidth", ComparisonSymbolState.PriceModeLineWidth);

			XmlHelper.SetProperty(windowNode, "ChartComparisonSymbolsLineWidth", this.ComparisonSymbolLineWidth);
			XmlHelper.SetProperty(windowNode, "ChartComparisonSymbolsAnchorPointStartTime", _comparisonAnchorStartTime);
			XmlHelper.SetProperty(windowNode, "ChartComparisonSymbolsAnchorPointTotalBarBack", _comparisonAnchorTotalBarBack);
			XmlHelper.SetProperty(windowNode, "ChartComparisonSymbolsAnchorPointUseBarBack", _comparisonAnchorUseBarBack);

			// Comparison symbols are flattened into indexed keys. The second entry, for example,
			// writes "ChartComparisonSymbols.1.Symbol". HasAlreadySelectedCheckbox is written as
			// false whenever Symbol.HasValue() is false, whatever the model holds.
			for (int i = 0; i < ComparisonSymbols.Count; i++)
			{
				ComparisonSymbolModel model = ComparisonSymbols[i];
				XmlHelper.SetProperty(windowNode, $"ChartComparisonSymbols.{i}.Symbol", model.Symbol);
				XmlHelper.SetProperty(windowNode, $"ChartComparisonSymbols.{i}.IsEnabled", model.IsEnabled);
				XmlHelper.SetProperty(windowNode, $"ChartComparisonSymbols.{i}.HasAlreadySelectedCheckbox", model.Symbol.HasValue() ? model.HasAlreadySelectedCheckbox : false);
				XmlHelper.SetProperty(windowNode, $"ChartComparisonSymbols.{i}.SelectedColor", model.SelectedColor);
			}

			XmlHelper.SetProperty(windowNode, "SYMBOL_LINKING", _linkingEnabled);
			XmlHelper.SetProperty(windowNode, "CROSS_HAIR_SYNC", _crossHairSyncEnabled);
			XmlHelper.SetProperty(windowNode, "GRID_LINE_ENABLED", _gridLineEnabled);
			XmlHelper.SetProperty(windowNode, "CROSS_HAIR_ENABLED", _crossHairsEnabled);
			XmlHelper.SetProperty(windowNode, "PIXELS_PER_BAR", _pixelsPerBarMinimum);
			XmlHelper.SetProperty(windowNode, "SMALL_BORDERS", _useSmallBorders);
			XmlHelper.SetProperty(windowNode, "SHOW_BAR_DESCRIPTION", _showBarDescription);
			XmlHelper.SetProperty(windowNode, "SHOW_WATERMARK", _showWatermark);
			XmlHelper.SetProperty(windowNode, "SHOW_AI_TRADES", _showAiTrades);
			XmlHelper.SetProperty(windowNode, "SHOW_INDICATORS", _showIndicatorsInMainChartArea);
			XmlHelper.SetProperty(windowNode, "SHOW_EXECUTIONS", _showExecutions);
			XmlHelper.SetProperty(windowNode, "SHOW_SMART_RISK_LEVELS", _showSmartRiskLevels);
			XmlHelper.SetProperty(windowNode, "SMART_RISK_LEVELS_IS_LONG", _isSmartRiskLevelsLong);
			XmlHelper.SetProperty(windowNode, "AdvancedOEPOpen", AdvancedOEPOpen);
			XmlHelper.SetProperty(windowNode, "BasicOEPOpen", BasicOEPOpen);
			#region EMA Cloud Settings
			// The property stays an empty string when the EMA cloud is not displayed or when
			// serialization throws. The empty catch swallows the exception so the rest of the
			// layout is still saved.
			string emaCloudNewSettings = string.Empty;
			try
			{
				if (EmaCloudIndicator.ShouldDisplay)
					emaCloudNewSettings = JsonConvert.SerializeObject(EmaCloudIndicator.Settings);
			}
			catch { }

			// Else will not be null but still blank, so it will load correctly
			XmlHelper.SetProperty(windowNode, "EMA_CLOUD_SETTINGS", emaCloudNewSettings);
			#endregion

			#region BrowserChartSettings
			// The browser chart settings are stored as a single JSON string property rather than
			// as separate XML properties.
			var browserChartSettings = _browserChartSettings.ToJson();
			XmlHelper.SetProperty(windowNode, "BROWSER_CHART_SETTINGS", browserChartSettings);
			#endregion

			// Persist the per-window Advanced OEP webview state.
			XmlHelper.SetProperty(windowNode, "ADVANCED_OEP_STATE", _perWindowAdvancedOEPStateJson ?? string.Empty);
			// The managed browser indicators are converted to JSON by the mapper and saved as one
			// property.
			string browserChartManageIndicators =
				BrowserChartManageIndicatorMapper.ConvertBrowserManageIndicatorsToJson(BrowserManageIndicatorViewModels);

			XmlHelper.SetProperty(windowNode, "BrowserManagerIndicators", browserChartManageIndicators);

			// Writes one CHART_AREA node per chart area, with its Y position, height and name.
			// ToList iterates over a copy of the collection.
			var chartAreasNode = XmlHelper.NewNode(windowNode, "CHART_AREAS");
			foreach (var chartArea in chart1.ChartAreas.ToList())
			{
				var chartAreaNode = XmlHelper.NewNode(chartAreasNode, "CHART_AREA");
				XmlHelper.SetProperty(chartAreaNode, "Y", chartArea.Position.Y);
				XmlHelper.SetProperty(chartAreaNode, "HEIGHT", chartArea.Position.Height);
				XmlHelper.SetProperty(chartAreaNode, "NAME", chartArea.Name);
			}

			var indicatorsNode = XmlHelper.NewNode(windowNode, "INDICATORS");

			// One counter numbers parents and children together, depth-first, so ids are unique
			// across the whole INDICATORS node. These ids are reassigned on every save, and the
			// indicator objects keep them. For example, if the first indicator has two children
			// and a second indicator follows, the first gets 1, its children get 2 and 3 with
			// ParentId 1, and the second gets 4.
			int count = 0;
			foreach (var item in CurrentChartIndicators.ToList())
			{
				var indicatorNode = XmlHelper.NewNode(indicatorsNode, "INDICATOR");
				count++;
				item.Id = count;
				// The parent's Id is assigned before its SaveLayout call, so the saved id matches
				// the ParentId given to its children.
				item.SaveLayout(indicatorNode);

				foreach (var subItem in item.ChildIndicators)
				{
					subItem.ParentId = item.Id;
					count++;
					subItem.Id = count;

					// Child indicators are written as sibling INDICATOR nodes directly after their
					// parent, not nested inside it. Only ParentId ties a child to its parent.
					var indicatorSubNode = XmlHelper.NewNode(indicatorsNode, "INDICATOR");
					subItem.SaveLayout(indicatorSubNode);
				}
			}
		}
	}
}
