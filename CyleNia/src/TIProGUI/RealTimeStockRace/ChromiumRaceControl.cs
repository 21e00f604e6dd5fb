/*
 * Hosts a Chromium browser that shows the stock race page and drives it by running JavaScript
 * built from the race form's data. The constructor requests the browser, wires its handlers and
 * navigates. The browser-initialized event sets _webBrowserIsInitialized and reloads the race URL.
 * Each finished page load sets _pageLoaded and calls NewChart, which sizes the chart from the
 * saved control size. After that, UpdateBrowserData pushes all lane data in one script per update,
 * and the profit/loss methods add, clear and configure the page's profit/loss manager. Most
 * script-sending methods return early until both flags are set, so calls made before the page is
 * ready are dropped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using static CyleNia.TIProGUI.GuiEnvironment;
using CefSharp.DevTools.Page;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
   public class ChromiumRaceControl : UserControl
   {
      private RealTimeStockRaceForm                                     _realTimeStockRaceForm;
      private ChromiumWebBrowser                                        _webBrowser;
      /// <summary>
      /// Default page address, used only when GlobalDataSettings.RaceURL is null or empty.
      /// </summary>
      private String                                                    _raceURL                          = "https://www.stockrace.example/stockrace/run-race.html";
      /// <summary>
      /// Set only by onIsBrowserInitializedChanged and never cleared here; most script-sending
      /// methods, and Cleanup, require it.
      /// </summary>
      private Boolean                                                   _webBrowserIsInitialized;
      /// <summary>
      /// Set when a page load finishes; UpdateBrowserData and the profit/loss scripts do nothing
      /// until then.
      /// </summary>
      private Boolean                                                   _pageLoaded;
      /// <summary>
      /// True only for the first UpdateBrowserData script, so the page arrays are declared with
      /// "var" once and plain assignments are used afterwards.
      /// </summary>
      private Boolean                                                   _includeJSVar                     = true;
      /// <summary>
      /// Last saved control size, taken while the window was not minimized; NewChart and
      /// FixBrowserSize read it.
      /// </summary>
      private Int32                                                     _controlWidth;
      private Int32                                                     _controlHeight;
      /// <summary>
      /// Raised only inside FixBrowserSize so the Resize handler does not save sizes during the
      /// restore.
      /// </summary>
      private Boolean                                                   _fixingSize;
      private Boolean                                                   _formMinimized;
      private Boolean                                                   _autoProfitLossManagerEnabled;
      /// <summary>
      /// Tracks whether the page holds a profit/loss element, so a second one is not added. A page
      /// reload resets it because the new page starts without one.
      /// </summary>
      private Boolean                                                   _autoProfitLossElementAdded;
      private Boolean                                                   _createShortPositions;
      private AutoProfitLossControl _autoProfitLossControl;
      private System.ComponentModel.IContainer                          components;

      /// <summary>
      /// Enabling adds an element without loading saved elements, and disabling clears elements
      /// without saving them. If the page is not ready, AddProfitLossElement returns without
      /// setting the flag, and UpdateBrowserData adds the element later.
      /// </summary>
      public Boolean AutoProfitLossManagerEnabled
      {
         get => _autoProfitLossManagerEnabled;
         set
         {
            _autoProfitLossManagerEnabled = value;
            if (_autoProfitLossManagerEnabled)
            {
               if (!_autoProfitLossElementAdded)
                  AddProfitLossElement(false);
            }
            else
            {
               if (_autoProfitLossElementAdded)
                  ClearProfitLossElements(false);
            }
         }
      }

      public AutoProfitLossControl ProfitLossControl
      {
         get => _autoProfitLossControl;
         set => _autoProfitLossControl = value;
      }

      public Boolean CreateShortPositions
      {
         get => _createShortPositions;
         set => _createShortPositions = value;
      }

      /// <summary>
      /// InitializeComponent runs first so the Resize handler and default size exist before the
      /// browser is added. The browser is added to Controls only if BrowserManager returned a valid
      /// one, and Navigate does nothing otherwise.
      /// </summary>
      public ChromiumRaceControl(RealTimeStockRaceForm realTimeStockRaceForm)
      {
         _realTimeStockRaceForm = realTimeStockRaceForm;
         InitializeComponent();
         if (!String.IsNullOrEmpty(GlobalDataSettings.RaceURL))
            _raceURL = GlobalDataSettings.RaceURL;
         InitializeChromium();
         if (_webBrowser.IsValidWebBrowser())
            Controls.Add(_webBrowser);
         Navigate(_raceURL);
      }

      /// <summary>
      /// Set by the owner; while true, resizes do not overwrite the saved control size.
      /// </summary>
      public Boolean FormMinimized
      {
         get => _formMinimized;
         set => _formMinimized = value;
      }

      /// <summary>
      /// Blocks the calling thread until the PNG screenshot task finishes. The image is then copied
      /// into a new Bitmap, because a Bitmap built from a stream needs that stream to stay open,
      /// and the stream is disposed when the using block ends.
      /// </summary>
      public Bitmap GetBitmap()
      {
         Bitmap image = null;
         using (var memoryStream = new System.IO.MemoryStream(Task.Run(async () => await _webBrowser?.CaptureScreenshotAsync(CaptureScreenshotFormat.Png)).Result))
         using (var streamImage = new Bitmap(memoryStream))
         {
            image = new Bitmap(streamImage);
         }
         return image;
      }

      /// <summary>
      /// The browser comes from BrowserManager rather than being created here, and it is configured
      /// only if valid. "winformObj" is registered as an async binding with legacy binding enabled,
      /// so page script can reach it without an explicit bind call. Exceptions are logged, and any
      /// steps after the failure are skipped.
      /// </summary>
      private void InitializeChromium()
      {
         try
         {
            _webBrowser = BrowserManager.RequestChromiumWebBrowser(_raceURL);
            if (_webBrowser.IsNotValidWebBrowser())
               return;
            _webBrowser.Dock                                                            = DockStyle.Fill;
            _webBrowser.JavascriptObjectRepository.Settings.LegacyBindingEnabled        = true;
            _webBrowser.JavascriptObjectRepository.Register("winformObj", new JavaScriptInteractionObj(_webBrowser), isAsync: true, options: BindingOptions.DefaultBinder);
            _webBrowser.RequestHandler       =  new BrowserRequestHandler();
            _webBrowser.KeyboardHandler      =  new MyKeyboardHandler();
            _webBrowser.LoadingStateChanged  += OnLoadingStateChanged;
            _webBrowser.MenuHandler          =  new MenuHandler(_realTimeStockRaceForm);
            _webBrowser.IsBrowserInitializedChanged += onIsBrowserInitializedChanged;
         }
         catch (Exception e)
         {
            e.ToString();
            TILogger.Error(e.Message, e);
         }
      }

      public Boolean IsBrowserInitialized
      {
         get => _webBrowser.IsValidWebBrowser() && _webBrowser.IsBrowserInitialized;
      }

      /// <summary>
      /// The size is saved before reloading because the NewChart call made when the load finishes
      /// builds the chart from the saved size.
      /// </summary>
      public void LoadRaceURL()
      {
         SaveControlSize();
         Navigate(_raceURL);
      }

      /// <summary>
      /// Both the form's own state and its dock host are checked, so a minimized window never
      /// stores a shrunken size.
      /// </summary>
      private void SaveControlSize()
      {
         // don't save control size if window minimized
         var dockWindowMinimized = IsDockWindowMinimized();
         if (_realTimeStockRaceForm.WindowState != FormWindowState.Minimized && !dockWindowMinimized)
         {
            _controlWidth  = Width;
            _controlHeight = Height;
         }
      }

      /// <summary>
      /// Returns true only when the form sits in a WindowDocumentDock whose parent is a
      /// MainDockForm that is minimized. Undocked forms always return false.
      /// </summary>
      private Boolean IsDockWindowMinimized()
      {
         var minimized = false;
         if (_realTimeStockRaceForm.ParentForm != null)
         {
            if (_realTimeStockRaceForm.ParentForm is WindowDocumentDock dockWindow)
            {
               if (dockWindow.ParentForm is MainDockForm mainWindow)
                  minimized = mainWindow.WindowState == FormWindowState.Minimized;
            }
         }
         return minimized;
      }

      /// <summary>
      /// Builds one script of parallel arrays, each indexed in the same row order, and ends with a
      /// call to addSymbolData. The method does nothing unless the browser is valid, not disposed
      /// and initialized, the page is loaded, and the main frame exists and is valid.
      /// </summary>
      public void UpdateBrowserData(List<RowData> rows, Boolean basedOnDelta, double? highestBasedOn, Int32 percentComplete, String basedOnUnits, Boolean showComplimentUnits, Boolean biggestLoserWins)
      {
         if (_webBrowser.IsNotValidWebBrowser() ||
             !_webBrowserIsInitialized         ||
             !_pageLoaded                      ||
             _webBrowser.IsDisposed            ||
             _webBrowser.GetMainFrame() == null ||
             !_webBrowser.GetMainFrame().IsValid)
            return;

         if (_autoProfitLossManagerEnabled)
         {
            // A profit/loss element is needed but missing, for example after a reload. Position
            // sizing is sent first so the new element is created with the current sizing.
            if (!_autoProfitLossElementAdded)
            {
               SetPositionSizing(GuiEnvironment.MMPositionSize, GuiEnvironment.MMPositionSizingMode);
               AddProfitLossElement(true);
            }
         }

         // Only the first script uses "var". Later scripts assign to the globals it created.
         var javascript = (_includeJSVar ? "var " : "") + "symbols = [";
         var first      = true;
         foreach (var row in rows)
         {
            if (!first)
               javascript += ",";
            else
               first = false;
            javascript += "\"" + row.GetSymbol() + "\"";
         }
         javascript += "];";

         javascript += (_includeJSVar ? "var " : "") + " raceValues = [";
         first      =  true;
         foreach (var row in rows)
         {
            if (!first)
               javascript += ",";
            else
               first = false;

            // The lane position, 0 to 100, is percentComplete scaled by this row's share of the
            // leading value. Without a leading value, every lane is 0.
            var numberValue = _realTimeStockRaceForm.GetBasedOnValue(row);
            double value;
            if (highestBasedOn != null)
            {
               double winningValue;
               if (basedOnDelta)
               {
                  // In delta mode the row is measured by its change since the race started. A row
                  // with no start value gets a share of 0.
                  var startBasedOnValue = _realTimeStockRaceForm.GetStartBasedOnValue(row.GetSymbol());
                  if (startBasedOnValue != null)
                  {
                     // When the leader's value has the sign that wins, values are inverted so that
                     // the leader still gets 1. Example: the leader has a delta of -4 and losers
                     // do not win, so a row with a delta of -8 gets -4/-8 = 0.5.
                     if ((highestBasedOn < 0 && !biggestLoserWins) || (highestBasedOn > 0 && biggestLoserWins))
                        winningValue = highestBasedOn.Value / (numberValue - startBasedOnValue.Value);
                     else
                        winningValue = (numberValue - startBasedOnValue.Value) / highestBasedOn.Value;
                  }
                  else
                     winningValue = 0.0;
               }
               else
               {
                  // Same inversion as the delta case, applied to raw values. Example: with
                  // highestBasedOn 10 and a row value of 5, the non-inverted branch gives 0.5.
                  if ((highestBasedOn < 0 && !biggestLoserWins) || (highestBasedOn > 0 && biggestLoserWins))
                     winningValue = highestBasedOn.Value / numberValue;
                  else
                     winningValue = numberValue / highestBasedOn.Value;
               }

               // A zero divisor gives NaN or an infinity, and such rows are parked at 0 rather
               // than passed to Convert.
               if (!Double.IsNaN(winningValue) && !Double.IsInfinity(winningValue) && !Double.IsPositiveInfinity(winningValue) && !Double.IsNegativeInfinity(winningValue))
               {
                  try
                  {
                     // The result is rounded to an integer and then clamped to 0..100. Example:
                     // percentComplete 80 with a share of 0.5 gives 40, and a share of 1.5 gives
                     // 120, clamped to 100. A product too large for Int32 throws and falls to the
                     // catch, which sets 0.
                     value = Convert.ToInt32(Convert.ToDouble(percentComplete) * winningValue);
                     if (value > 100.0)
                        value = 100.0;
                     else if (value < 0.0)
                        value = 0.0;
                  }
                  catch (Exception e)
                  {
                     e.ToString();
                     value = 0;
                  }
               }
               else
               {
                  value = 0;
               }
            }
            else
            {
               value = 0;
            }

            // value always holds a whole number here, so it is written without a fractional part.
            javascript += $"{value}";
         }
         javascript += "];";

         // The raw value per row is formatted by ServerFormats.ToJavascriptString for script use.
         javascript += (_includeJSVar ? "var " : "") + " basedOnValues = [];";
         foreach (var row in rows)
         {
            var numberValue = _realTimeStockRaceForm.GetBasedOnValue(row);
            javascript += "basedOnValues.push(" + ServerFormats.ToJavascriptString(numberValue) + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " basedOnComplimentValues = [];";
         foreach (var row in rows)
         {
            var basedOnComplimentValue = _realTimeStockRaceForm.GetBasedOnComplimentValue(row);
            // Rows with no compliment value push 0, so this array stays aligned with symbols.
            javascript += "basedOnComplimentValues.push(" + (basedOnComplimentValue != null ? ServerFormats.ToJavascriptString(basedOnComplimentValue.Value) : "0") + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " startBasedOnValues = [];";
         foreach (var row in rows)
         {
            // Start values are looked up by symbol. A missing start value pushes 0.
            var startBasedOnValue = _realTimeStockRaceForm.GetStartBasedOnValue(row.GetSymbol());
            javascript += "startBasedOnValues.push(" + (startBasedOnValue != null ? ServerFormats.ToJavascriptString(startBasedOnValue.Value) : "0") + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " startBasedOnComplimentValues = [];";
         foreach (var row in rows)
         {
            var startBasedOnComplimentValue = _realTimeStockRaceForm.GetStartBasedOnComplimentValue(row.GetSymbol());
            javascript += "startBasedOnComplimentValues.push(" + (startBasedOnComplimentValue != null ? ServerFormats.ToJavascriptString(startBasedOnComplimentValue.Value) : "0") + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " changeFromCloseDollarsValues = [];";
         foreach (var row in rows)
         {
            // Read from the row under these column keys and formatted the same way as the other
            // numeric arrays.
            var changeFromCloseDollarsValue = row.GetAsDouble("c_FCD");
            javascript += "changeFromCloseDollarsValues.push(" + ServerFormats.ToJavascriptString(changeFromCloseDollarsValue) + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " changeFromClosePercentValues = [];";
         foreach (var row in rows)
         {
            var changeFromClosePercentValue = row.GetAsDouble("c_FCP");
            javascript += "changeFromClosePercentValues.push(" + ServerFormats.ToJavascriptString(changeFromClosePercentValue) + ");";
         }

         javascript += (_includeJSVar ? "var " : "") + " priceValues = [];";
         foreach (var row in rows)
         {
            var priceValue = row.GetPrice();
            javascript += "priceValues.push(" + ServerFormats.ToJavascriptString(priceValue) + ");";
         }

         // 1 when the symbol is in the setup control's SymbolList, otherwise 0, in row order.
         javascript += (_includeJSVar ? "var " : "") + " addedSymbols = [";
         first      =  true;
         foreach (var row in rows)
         {
            if (!first)
               javascript += ",";
            else
               first = false;
            var symbol = row.GetSymbol();
            javascript += $"{(_realTimeStockRaceForm.RaceSymbolSetupControl.SymbolList.Contains(symbol) ? 1 : 0)}";
         }
         javascript += "];";

         javascript += (_includeJSVar ? "var " : "") + " symbolsInPositions = [";
         first      =  true;
         foreach (var row in rows)
         {
            if (!first)
               javascript += ",";
            else
               first = false;
            var data = row.Data;
            // 1 only when the row data has this key and its value's text is exactly "True". A
            // missing key gives 0.
            javascript += $"{(data.ContainsKey("IN_MONEY_MACHINE_POSITION") && data["IN_MONEY_MACHINE_POSITION"].ToString() == "True" ? 1 : 0)}";
         }
         javascript += "];";

         // DateTime.Now is written with the current culture's format inside quotes. Zero stands in
         // when there is no leading value, and the flags are sent as 1 or 0.
         javascript += String.Format("addSymbolData(\"{0}\", symbols, raceValues, basedOnValues, basedOnComplimentValues, startBasedOnValues, startBasedOnComplimentValues, changeFromCloseDollarsValues, changeFromClosePercentValues, priceValues, addedSymbols, {1}, {2}, \"{3}\", {4}, {5}, symbolsInPositions);",
                                     System.DateTime.Now,
                                     highestBasedOn != null ? ServerFormats.ToJavascriptString(highestBasedOn.Value) : "0",
                                     basedOnDelta ? 1 : 0,
                                     basedOnUnits,
                                     showComplimentUnits ? 1 : 0,
                                     biggestLoserWins ? 1 : 0);
         var mainFrame = _webBrowser;
         if (mainFrame != null)
            mainFrame.ExecuteScriptAsync(javascript);
         // Cleared only after the first script is queued. Nothing here sets it back to true, so
         // later pages receive assignments only.
         _includeJSVar = false;
      }

      /// <summary>
      /// Sends the current culture name, for example "en-US", to the page's setLocaleLanguage.
      /// </summary>
      private void SetLocaleLanguage()
      {
         var local      = System.Globalization.CultureInfo.CurrentCulture.ToString();
         var javascript = "setLocaleLanguage(\"" + local + "\");";
         _webBrowser.ExecuteScriptAsync(javascript);
      }

      /// <summary>
      /// Each call gives the element a fresh GUID and places it on the page's first race
      /// profit/loss id. loadElements is sent as 1 or 0. The flag is set only when the script is
      /// actually queued.
      /// </summary>
      private void AddProfitLossElement(Boolean loadElements)
      {
         if (_webBrowser == null ||
             !_webBrowserIsInitialized ||
             !_pageLoaded ||
             _webBrowser.IsDisposed)
            return;
         var javascript = "myAutoProfitLossManager.addProfitLossElement(raceProfitLossIds[0], \"" + Guid.NewGuid() + "\", null, \"Race\", 1, 1, " + (loadElements ? "1" : "0") + ");";
         _webBrowser.ExecuteScriptAsync(javascript);
         _autoProfitLossElementAdded = true;
      }

      /// <summary>
      /// saveElements is sent as 1 or 0. The flag is cleared only when the guard passes, so a call
      /// made before the page loads leaves it as it was.
      /// </summary>
      public void ClearProfitLossElements(Boolean saveElements)
      {
         if (_webBrowser == null ||
             !_webBrowserIsInitialized ||
             !_pageLoaded ||
             _webBrowser.IsDisposed)
            return;
         var javascript = "myAutoProfitLossManager.clearProfitLossElements(" + (saveElements ? "1" : "0") + ");";
         _webBrowser.ExecuteScriptAsync(javascript);
         _autoProfitLossElementAdded = false;
      }

      /// <summary>
      /// Both forwarders do nothing when no AutoProfitLossControl has been assigned.
      /// </summary>
      public void UpdateProfitValue(Decimal profit)
      {
         if (_autoProfitLossControl != null)
            _autoProfitLossControl.UpdateProfitValue(profit);
      }

      public void ShowTradeAlert(String message)
      {
         if (_autoProfitLossControl != null)
            _autoProfitLossControl.ShowTradeAlert(message);
      }

      /// <summary>
      /// Clears symbol positions held by the page's first race profit/loss element, under the same
      /// readiness guard as the other profit/loss scripts.
      /// </summary>
      private void ClearSymbolPositions()
      {
         if (_webBrowser == null ||
             !_webBrowserIsInitialized ||
             !_pageLoaded ||
             _webBrowser.IsDisposed)
            return;
         var javascript = "myAutoProfitLossManager.clearSymbolPositions(raceProfitLossIds[0]);";
         _webBrowser?.ExecuteScriptAsync(javascript);
      }

      /// <summary>
      /// Dollars is the starting value, so any mode other than Shares is sent as
      /// "position-dollars". The size is sent to the page as a quoted string.
      /// </summary>
      private void SetPositionSizing(Int32 positionSize, MMPositionSizing positionSizingMode)
      {
         if (_webBrowser == null ||
             !_webBrowserIsInitialized ||
             !_pageLoaded ||
             _webBrowser.IsDisposed)
            return;
         var javascript = "position-dollars";
         if (positionSizingMode == MMPositionSizing.Dollars)
            javascript = "position-dollars";
         else if (positionSizingMode == MMPositionSizing.Shares)
            javascript = "position-shares";
         var javascript1 = "myAutoProfitLossManager.positionSizingMode = \"" + javascript + "\";";
         javascript1 += "myAutoProfitLossManager.positionSize = \"" + positionSize.ToString() + "\";";
         _webBrowser.ExecuteScriptAsync(javascript1);
      }

      /// <summary>
      /// Results are forwarded to the form only while the auto profit/loss manager is enabled.
      /// </summary>
      public void AddUpdateRaceWinnerProfitLoss(String symbol, Decimal profit, Int32 numberTrades)
      {
         if (_autoProfitLossManagerEnabled)
            _realTimeStockRaceForm.AddUpdateRaceWinnerProfitLoss(symbol, profit, numberTrades);
      }

      /// <summary>
      /// Called after each page load. It sends the locale, then creates the chart sized from the
      /// saved control size minus 3, so the default 796x387 gives 793x384. The link channel falls
      /// back to the default when the parent form does not implement ISymbolLinkingChannel.
      /// </summary>
      public void NewChart()
      {
         SetLocaleLanguage();
         var linkChannel  = SymbolLinkChannels.DefaultLinkChannel;
         var dockWindowID = "";
         if (this.ParentForm is ISymbolLinkingChannel symbolLinkingChannel)
         {
            linkChannel = symbolLinkingChannel.GetLinkChannel();
         }
         // The dock window id and the script are produced through InvokeIfRequired, so ParentForm
         // is read on the control's UI thread even when the load event arrives on another thread.
         MiscHelper.InvokeIfRequired(this, () =>
                                           {
                                              dockWindowID = GetDockWindowID(ParentForm);
                                              if (_webBrowser.IsValidWebBrowser())
                                              {
                                                 var javascript = string.Format("newChart({0}, {1}, \"{2}\", \"{3}\", 1, {4}, \"{5}\");",
                                                                                _controlWidth  - 3,
                                                                                _controlHeight - 3,
                                                                                linkChannel,
                                                                                dockWindowID,
                                                                                _realTimeStockRaceForm.RaceLanes,
                                                                                _realTimeStockRaceForm.GetBasedOnDescription());
                                                 _webBrowser.ExecuteScriptAsync(javascript);
                                              }
                                           });
      }

      /// <summary>
      /// Uses the current Width and Height rather than the saved size, with the same 3-pixel margin
      /// as NewChart.
      /// </summary>
      public void SetChartSize()
      {
         if (_webBrowser.IsValidWebBrowser())
         {
            var javascript = String.Format("setSize({0}, {1});",
                                           Width  - 3,
                                           Height - 3);
            _webBrowser.ExecuteScriptAsync(javascript);
         }
      }

      /// <summary>
      /// Sent only once the page is loaded, because the page's setLinkChannel exists only after
      /// that.
      /// </summary>
      public void SetLinkChannel(String newLinkChannel)
      {
         if (_webBrowser.IsValidWebBrowser() &&
             _webBrowser != null             &&
             !_webBrowser.IsDisposed         &&
             _webBrowserIsInitialized        && _pageLoaded)
         {
            var javascript = "setLinkChannel(\"" + newLinkChannel + "\");";
            _webBrowser.ExecuteScriptAsync(javascript);
         }
      }

      public void ShowDevTools()
      {
         if (_webBrowser.IsValidWebBrowser())
            _webBrowser.ShowDevTools();
      }

      public Boolean IsValidWebBrowser()
      {
         return _webBrowser.IsValidWebBrowser();
      }

      private void Navigate(String url)
      {
         if (_webBrowser.IsValidWebBrowser())
            _webBrowser.Load(url);
      }

      /// <summary>
      /// Runs on every finished load, including reloads. It resets the profit/loss flag because the
      /// new page has no element, and rebuilds the chart. Exceptions are logged, not rethrown.
      /// </summary>
      private void OnLoadingStateChanged(Object sender, LoadingStateChangedEventArgs args)
      {
         try
         {
            if (!args.IsLoading)
            {
               if (_webBrowser.IsValidWebBrowser() && GuiEnvironment.ShowDevTools)
                  _webBrowser.ShowDevTools();
               _pageLoaded = true;
               _autoProfitLossElementAdded = false;
               NewChart();
            }
         }
         catch (Exception e)
         {
            TILogger.Error(e.Message, e);
         }
      }

      /// <summary>
      /// Loads the race URL again once the browser is ready and only then marks it initialized, so
      /// the load started in the constructor is followed by this one.
      /// </summary>
      private void onIsBrowserInitializedChanged(Object sender, EventArgs e)
      {
         if (_webBrowser.IsValidWebBrowser())
         {
            _realTimeStockRaceForm.EnableShowChromeDevToolsMenuItem();
            _webBrowser.Load(_raceURL);
            _webBrowserIsInitialized = true;
         }
      }

      /// <summary>
      /// Does nothing unless the browser is valid and was initialized. Otherwise it hides the
      /// control, stops loading, unhooks both events so no callbacks reach this control, and
      /// removes the browser before handing it to BrowserManager for disposal instead of disposing
      /// it here.
      /// </summary>
      public void Cleanup()
      {
         if (_webBrowser.IsValidWebBrowser() && _webBrowserIsInitialized)
         {
            try
            {
               Hide();
               _webBrowser.Stop();
               SuspendLayout();
               _webBrowser.LoadingStateChanged          -= OnLoadingStateChanged;
               _webBrowser.IsBrowserInitializedChanged  -= onIsBrowserInitializedChanged;
               if (Controls.Contains(_webBrowser))
                  Controls.Remove(_webBrowser);
               ResumeLayout(false);
               BrowserManager.RequestBrowserDisposal(_webBrowser);
            }
            catch (Exception e)
            {
               e.ToString();
               TILogger.Error(e.Message, e);
            }
         }
      }

      /// <summary>
      /// Restores the saved size. The flag keeps the Resize handler from saving while Width and
      /// Height are set one after the other.
      /// </summary>
      public void FixBrowserSize()
      {
         _fixingSize = true;
         Width       = _controlWidth;
         Height      = _controlHeight;
         _fixingSize = false;
      }

      /// <summary>
      /// Saves every user-driven resize unless a restore is running or the form has been marked
      /// minimized.
      /// </summary>
      private void ChromiumRaceControl_Resize(Object sender, EventArgs e)
      {
         if (!_fixingSize && !_formMinimized)
            SaveControlSize();
      }

      protected override void Dispose(Boolean disposing)
      {
         if (disposing && components != null)
            components.Dispose();
         base.Dispose(disposing);
      }

      /// <summary>
      /// Sets the default 796x387 size and hooks the Resize handler that keeps the saved size
      /// current.
      /// </summary>
      private void InitializeComponent()
      {
         SuspendLayout();
         AutoScaleDimensions = new SizeF(6F, 13F);
         AutoScaleMode       = System.Windows.Forms.AutoScaleMode.Font;
         Name                = "ChromiumRaceControl";
         Size                = new Size(796, 387);
         Resize              += ChromiumRaceControl_Resize;
         ResumeLayout(false);
      }

      /// <summary>
      /// Replaces Chromium's context menu with the race form's own menu.
      /// </summary>
      internal class MenuHandler : IContextMenuHandler
      {
         private RealTimeStockRaceForm _realTimeStockRaceForm;

         public MenuHandler(RealTimeStockRaceForm realTimeStockRaceForm) { _realTimeStockRaceForm = realTimeStockRaceForm; }

         /// <summary>
         /// Returning false leaves the menu to CEF. Because OnBeforeContextMenu has already emptied
         /// the model, no Chromium menu is shown.
         /// </summary>
         bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
         {
            return false;
         }

         void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
         {
            // The model is emptied before the form's menu is shown, so the two menus never appear
            // together.
            model.Clear();
            _realTimeStockRaceForm.ShowContextMenu();
         }

         bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser     chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId,
                                                       CefEventFlags eventFlags) { return false; }

         void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame) { }
      }
   }
}
