/*
 * Handles the chart window's toolbar and heart features, plus input, linking, layout and listener
 * callbacks. Heart, historical-arrow and toolbar image annotations are placed in axis coordinates:
 * sizes and spacings go through GetAxisDistance and are added to the X axis and Y2 axis limits. A
 * heart toggle sends a server request with a cancel token and passes the HeartRequest back as
 * client id. The reply is parsed from XML, can update a symbol list, refreshes the UI on the UI
 * thread, and copies the new state to other open Charts windows for the same symbol. Nested
 * controls get recursive MouseLeave subscriptions so leaving the form can be told apart from
 * moving onto a child.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using CyleNia.XML;
using CyleNia.ServerConnection;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.Charting.Controls.ChartMenuToolBar;
using static CyleNia.ZenbeLio.ListManager;
using CyleNia.TIProGUI.Surfer;
using CyleNia.TIProGUI.Charting.JavaScriptBridge.Models;

namespace CyleNia.TIProGUI
{
    public partial class Charts : Form, IAcceptSymbolLinking, ISaveLayout, ISnapToGrid, IDemoMode, ICultureListener, IFont, IAccountStatusChanged, TopListRequest.Listener, IHandlesAIData, IContextMenuStrip, ISymbolLinkingChannel
    {

        /// <summary>
        /// Builds the historical arrow's rectangle near the right end of the X axis. The image
        /// width is converted along the X axis and passed as the rectangle's width argument. The
        /// image height is converted along Y2 and passed as its height argument, even though the
        /// locals are named the other way round.
        /// </summary>
        private ChartRectangle GetHistoricalArrowRectangle()
        {
            // Gap in the same units as the image sizes. GetAxisDistance converts it separately for
            // each axis, so the X gap and the Y gap can differ in axis units.
            var X_HORIZONTAL_SPACING = 5;
            var yAxis = _chartArea.AxisY2;
            var xAxis = _chartArea.AxisX;

            var originalImageWidth = Properties.Resources.history_arrow_dark.Width;
            var height = GetAxisDistance(originalImageWidth, xAxis);
            var originalImageHeight = Properties.Resources.history_arrow_dark.Height;
            var width = GetAxisDistance(originalImageHeight, yAxis);

            var spacingY = GetAxisDistance(X_HORIZONTAL_SPACING, yAxis);
            var spacingX = GetAxisDistance(X_HORIZONTAL_SPACING, xAxis);

            // The right edge sits one gap inside the X maximum. With a maximum of 100, a gap of 1
            // and a converted width of 4, X is 95.
            var xPosition = xAxis.Maximum - spacingX - height;
            // Y is raised above the Y2 minimum by the converted image height plus one gap.
            var yPosition = yAxis.Minimum + width + spacingY;

            return new ChartRectangle(xPosition, yPosition, height, width);
        }

        private void SetHistoricalArrowAnnotationImage()
        {
            // Only the image key changes with the theme. The position is left to the rectangle
            // code.
            _historicalArrowImage.Image = _isDarkTheme ? "HISTORICAL_ARROW_DARK" : "HISTORICAL_ARROW_LIGHT";
        }

        // Builds a summary of the list of points for each series in the chart. Useful for debugging
        private void LogPointsSummary(string from = "")
        {
            // Builds a one-line summary string: the caller tag, then a count and the last X for
            // the price series, then count, last X and first Y for each indicator.
            string DebugSummary = "[Points]";
            if (from != "")
            {
                DebugSummary += " from " + from;
            }

            // Price points
            if (_priceSeries.HasPoints())
            {
                double lastX = _priceSeries.Points.Last().XValue;
                DebugSummary += " Price: " + _priceSeries.Points.Count + " (lastX: " + lastX + ")";
            }

            // Indicator points
            foreach (var indicatorSeries in CurrentChartIndicators.ToList())
            {
                // Indicator series have no point-count check, so Last() runs on each of them as it
                // is.
                double lastX = indicatorSeries.Series.Points.Last().XValue;
                double lastY = indicatorSeries.Series.Points.Last().YValues[0];
                DebugSummary += " " + indicatorSeries.AbbreviatedName + ": " + indicatorSeries.Series.Points.Count + " (lastX: " + lastX + ", y: " + lastY + ")";
            }
        }

        /// <summary>
        /// Click handler for the heart annotation. It marks the heart hovered and deselects it so a
        /// later click registers again. It then asks the server to store the opposite of the
        /// current liked state.
        /// </summary>
        private void HeartSelected()
        {
            // Setting hovered before SetHeartAnnotationImage makes the image update use the hover
            // variant for an unliked heart.
            _heartIsHovered = true;
            _heartAnnotation.IsSelected = false;
            SetHeartAnnotationImage();

            var newHeartStatus = new HeartRequest(_symbol, !_heartIsLiked, true);
            SendHeartStatusRequest(newHeartStatus);
        }

        /// <summary>
        /// Records whether a request was already resent after a null reply. Every send clears it,
        /// and GetHeartResponse sets it after a resend.
        /// </summary>
        private bool _heartRequestResent;

        private void SendHeartStatusRequest(HeartRequest heartRequest)
        {
            // Cleared first, because GetHeartResponse calls this method and only then sets the
            // flag to true.
            _heartRequestResent = false;
            // Drops any request still pending, so an older reply cannot arrive after a newer
            // click.
            CancelPreviousHeartRequest();
            var heartPrototype = GetHeartPrototype(heartRequest);
            var message = new object[]
            {
                "command", "heart_command",
                "subcommand", "heart_status",
                "prototype", heartPrototype
            };

            // The new token is stored so the next send or a cancel can find this message.
            _heartServerRequestCancelToken = new TalkWithServer.CancelToken();
            _heartServerRequest = TalkWithServer.CreateMessage(message);
            // The HeartRequest goes along as client id and comes back as the second argument of
            // GetHeartResponse.
            _connectionMaster.SendManager.SendMessage(_heartServerRequest, GetHeartResponse, false, heartRequest, _heartServerRequestCancelToken);
        }

        /// <summary>
        /// Builds the request prototype text. For symbol ABC with Like true it gives "symbol ABC
        /// like 1", with Like false "symbol ABC like 0", and with Like null just "symbol ABC".
        /// </summary>
        private string GetHeartPrototype(HeartRequest heartRequest)
        {
            var symbolField = "symbol " + heartRequest.Symbol;
            var like = heartRequest.Like != null ? " like " + ((bool)heartRequest.Like ? "1" : "0") : "";
            return symbolField + like;
        }

        /// <summary>
        /// Gets a response from the heart server request
        /// </summary>
        /// <param name="body">Will be null if the query is not recognized</param>
        /// <param name="clientId"></param>
        private void GetHeartResponse(byte[] body, object clientId)
        {
            // The cast gives null when the client id is not a HeartRequest; then neither a resend
            // nor a symbol-list update happens.
            var heartRequest = clientId as HeartRequest;
            if (body == null)
            {
                // A null body means the server did not recognize the query, so the same request is
                // sent again once. A second null body for that request is not resent.
                if (heartRequest != null && !_heartRequestResent)
                {
                    // The resend clears _heartRequestResent inside SendHeartStatusRequest, so the
                    // flag must be set after this call. Set before it, the resend would be allowed
                    // again without limit.
                    SendHeartStatusRequest(heartRequest);
                    _heartRequestResent = true;
                }
                return;
            }
            // Only the first node of the reply is read. A missing TYPE or SYMBOL becomes an empty
            // string, and a missing LIKED becomes false.
            var allResponses = XmlHelper.Get(body);
            var response = XmlHelper.Node(allResponses, 0);
            var responseType = XmlHelper.Property(response, "TYPE", "");
            var symbol = XmlHelper.Property(response, "SYMBOL", "");
            var heartIsLiked = XmlHelper.Property(response, "LIKED", false);
            // Replies for a symbol other than the chart's current one, or of another type, are
            // dropped without touching state.
            if (symbol != _symbol || responseType != "heart_status") return;
            

            // Compared before the field is overwritten. Other windows are only updated when the
            // liked state really changed.
            var isDifferentHeartEvent = _heartIsLiked != heartIsLiked;
            _heartIsLiked = heartIsLiked;
            if (_heartIsLiked)
            {
                // LIKED_DATE is a time_t value. Zero or a missing value leaves any earlier liked
                // date in place.
                var likedDate = XmlHelper.Property(response, "LIKED_DATE", 0);
                if (likedDate > 0) _heartLikedDate = ServerFormats.FromTimeT(likedDate);

                //If this came from a button press, then we update the symbol list accordingly
                if (heartRequest != null && heartRequest.UpdateSymbolList)
                {
                    ModifyHeartSymbolList(symbol, true);
                }
            }
            else
            {
                // An unliked state clears the date, so the tooltip falls back to the "Click to
                // like" text.
                _heartLikedDate = null;

                //If this came from a button press, then we update the symbol list accordingly
                if (heartRequest != null && heartRequest.UpdateSymbolList)
                {
                    ModifyHeartSymbolList(symbol, false);
                }
            }

            // The UI is refreshed for every accepted reply, even when the liked state did not
            // change.
            SetHeartStatus();

            //Update equal open charts with current liked status and date (whichever they are)
            if (isDifferentHeartEvent) UpdateOpenChartLikeStatus();

        }

        /// <summary>
        /// Copies this window's liked state and date to every other undisposed Charts form showing
        /// the same symbol. ToList takes a snapshot, so the loop never enumerates the live
        /// OpenForms collection.
        /// </summary>
        private void UpdateOpenChartLikeStatus()
        {
            foreach (var form in Application.OpenForms.OfType<Form>().Where(x => !x.IsDisposed).ToList())
            {
                var chart = form as Charts;
                if (chart == null || chart == this) continue;
                if (chart.Symbol != _symbol) continue;
                // Uses the overload that only sets fields and refreshes the UI, so no further
                // server requests or cascades start.
                chart.SetHeartStatus(_heartIsLiked, _heartLikedDate);
            }
        }

        /// <summary>
        /// Looks up the heart list by id, sets its name, then adds or removes the symbol. Any
        /// exception is caught and the reply handling goes on.
        /// </summary>
        private void ModifyHeartSymbolList(string symbol, bool adding)
        {
            try
            {
                var list = _connectionMaster.ListManager.Find(_heartSymbolListId);
                list.Name = _heartSymbolListName;
                if (adding) list.AddSymbol(symbol);
                else list.DeleteSymbol(symbol);
            }
            catch (Exception e)
            {
                var ex = e.StackTrace;
            }
        }

        /// <summary>
        /// Pushes the current heart fields to the toolbar button, the annotation image, both
        /// tooltips and the JavaScript bridge. The work is marshalled to the UI thread because
        /// replies may arrive from the send manager's callback.
        /// </summary>
        private void SetHeartStatus()
        {
            //Dispatch if required so as to update the UI on the UI thread
            MiscHelper.BeginInvokeIfRequired(this, delegate()
            {
                _MenuToolBar.HeartMenu.SetSelected(_heartIsLiked);
                SetHeartAnnotationImage();
                var status = "Click to like " + _symbol;
                // The "Liked … on … at …" text needs both a liked state and a date. A liked heart
                // with no date keeps the "Click to like" text.
                if (_heartIsLiked && _heartLikedDate != null)
                {
                    status = "Liked " + _symbol + " on " + ((DateTime) _heartLikedDate).ToString("MMM dd, yyyy") + " at " + ((DateTime)_heartLikedDate).ToString("h:mm:ss tt");
                    _heartAnnotation.ToolTip = status;
                    _MenuToolBar.HeartMenu.ToolTipText = status;
                }
                else
                {
                    _heartAnnotation.ToolTip = status;
                    _MenuToolBar.HeartMenu.ToolTipText = status;
                }

                // The bridge is optional; when it is null only the WinForms parts are updated.
                _chartJSBridgeExcuteScript?.ExecuteHeartStatusData(status, _heartIsLiked);
            });
        }

        /// <summary>
        /// Method for forcing the Heart Status from an external channel
        /// </summary>
        /// <param name="like">Whether or not the symbol is liked</param>
        /// <param name="likedDate">The liked date, if there is one</param>
        public void SetHeartStatus(bool like, DateTime? likedDate)
        {
            _heartLikedDate = likedDate;
            _heartIsLiked = like;
            SetHeartStatus();
        }

        /// <summary>
        /// Cancels the pending heart message, if any, and forgets its token so the same token is
        /// not cancelled twice.
        /// </summary>
        private void CancelPreviousHeartRequest()
        {
            // The method does nothing without a token or a send manager, as on the first request.
            if (_heartServerRequestCancelToken == null || _connectionMaster == null || _connectionMaster.SendManager == null) return;
            _connectionMaster.SendManager.CancelMessage(_heartServerRequestCancelToken);
            _heartServerRequestCancelToken = null;
        }

        /// <summary>
        /// Names, positions and skins the heart, then adds it only if no annotation with that name
        /// exists. Repeated calls reposition it without making duplicates. Exceptions are caught
        /// and discarded.
        /// </summary>
        private void AddHeartAnnotation()
        {
            try
            {
                _heartAnnotation.Name = "HEART_ANNOTATION";
                _heartAnnotation.AllowSelecting = true;
                SetHeartAnnotationImage();
                SetHeartAnnotationLocation();
                if (chart1.Annotations.FindByName(_heartAnnotation.Name) == null)
                    chart1.Annotations.Add(_heartAnnotation);
            }
            catch (Exception e)
            {
                var ex = e.StackTrace;
            }
        }

        /// <summary>
        /// Binds the heart to the X and Y2 axes with IsSizeAlwaysRelative off, so X, Y, Width and
        /// Height below are axis values taken from GetHeartRectangle(true).
        /// </summary>
        private void SetHeartAnnotationLocation()
        {
            var rectangle = GetHeartRectangle(true);
            _heartAnnotation.AxisX = _chartArea.AxisX;
            _heartAnnotation.AxisY = _chartArea.AxisY2;
            _heartAnnotation.IsSizeAlwaysRelative = false;
            _heartAnnotation.X = rectangle.X;
            _heartAnnotation.Y = rectangle.Y;
            _heartAnnotation.Width = rectangle.Width;
            _heartAnnotation.Height = rectangle.Height;
        }

        /// <summary>
        /// Builds a toolbar-image-sized rectangle at the left of the X axis, one gap in from the
        /// minimum. With normal true, Y is the Y2 maximum minus the image height and a gap. With
        /// normal false, Y is one gap above the Y2 minimum.
        /// </summary>
        private ChartRectangle GetHeartRectangle(bool normal)
        {
            var X_HORIZONTAL_SPACING = 5;
            var yAxis = _chartArea.AxisY2;
            var xAxis = _chartArea.AxisX;

            var originalImageWidth = TOOLBAR_IMAGE_WIDTH;
            var width = GetAxisDistance(originalImageWidth, xAxis);
            var originalImageHeight = TOOLBAR_IMAGE_HEIGHT;
            var height = GetAxisDistance(originalImageHeight, yAxis);

            var spacingY = GetAxisDistance(X_HORIZONTAL_SPACING, yAxis);
            var spacingX = GetAxisDistance(X_HORIZONTAL_SPACING, xAxis);

            var xPosition = xAxis.Minimum + spacingX;
            var yPosition = yAxis.Maximum - height - spacingY;
            if (!normal) yPosition = yAxis.Minimum + spacingY;

            return new ChartRectangle(xPosition, yPosition, width, height);
        }

        /// <summary>
        /// Picks the heart image from hover, liked and theme. A liked heart looks the same hovered
        /// or not; hover only changes the unliked image.
        /// </summary>
        private void SetHeartAnnotationImage()
        {
            if (_heartIsHovered)
            {
                if (_heartIsLiked) _heartAnnotation.Image = _isDarkTheme ? "HEART_LIKED_DARK" : "HEART_LIKED_LIGHT";
                else _heartAnnotation.Image = _isDarkTheme ? "HEART_HOVER_DARK" : "HEART_HOVER_LIGHT";
            }
            else
            {
                if (_heartIsLiked) _heartAnnotation.Image = _isDarkTheme ? "HEART_LIKED_DARK" : "HEART_LIKED_LIGHT";
                else _heartAnnotation.Image = _isDarkTheme ? "HEART_UNLIKED_DARK" : "HEART_UNLIKED_LIGHT";
            }
        }

        /// <summary>
        /// Lays the toolbar annotations out in a row to the right of the heart. Each one's
        /// rectangle is computed from the X and width of the one before it, and only missing names
        /// are added to the chart.
        /// </summary>
        private void AddChartToolbar()
        {
            var heartRectangle = GetHeartRectangle(true);
            double nextX = heartRectangle.X;
            double nextWidth = heartRectangle.Width;

            foreach (var annotation in _toolBarAnnotations)
            {
                annotation.Name = annotation.AnnotationName;
                annotation.AllowSelecting = true;
                annotation.Image = _isDarkTheme ? annotation.DarkImage : annotation.LightImage;
                annotation.ImageWrapMode = ChartImageWrapMode.Scaled;

                // The first annotation takes the heart's rectangle as its reference; later ones
                // take the previous annotation's new position.
                var rectangle = GetNextToolbarRectangle(nextX, nextWidth);
                annotation.AxisX = _chartArea.AxisX;
                annotation.AxisY = _chartArea.AxisY2;
                annotation.IsSizeAlwaysRelative = false;
                annotation.X = rectangle.X;
                annotation.Y = rectangle.Y;
                annotation.Width = rectangle.Width;
                annotation.Height = rectangle.Height;

                // Reads the values just assigned, so the next button chains from this one's new
                // location.
                nextX = annotation.X;
                nextWidth = annotation.Width;

                if (chart1.Annotations.FindByName(annotation.Name) == null)
                    chart1.Annotations.Add(annotation);
            }
        }

        /// <summary>
        /// Creates the menu toolbar with one control per feature and wires the buy and short hover
        /// handlers. It then places the controls in the menu panel and sends the current
        /// trade-requirement flags and account names to the JavaScript bridge, if one exists.
        /// </summary>
        private void InitializeChartMenuToolBar()
        {
            _MenuToolBar = new ChartMenuToolBar()
            {
                HeartMenu = GetHeartToolBarMenu(),
                ClockMenu = GetClockToolbarButton(),
                ChartTypeMenu = GetChartTypeMenu(),
                PencilMenu = GetPencilToolBar(),
                ChartMenu = GetChartToolBarMenu(),
                PriceAlertMenu = GetPriceAlertBarMenu(),
                CameraMenu = GetCameraMenuButton(),
                BuyMenu = GetBuyToolBarMenu(),
                ShortMenu = GetShortToolBarMenu(),
                EarningsMenu = GetEarningsMenu(),
                StatusMenu = GetStatusMenu()
            };

            // Handle Mouse Move for the BoxAndCentered Controls
            _MenuToolBar.BuyMenu.MouseMove += BuyMenu_MouseMove;
            _MenuToolBar.ShortMenu.MouseMove += ShortMenu_MouseMove;

            SetMainMenuItemLocationsAndAddToChart(chart1, _MenuToolBar.MenuControlItems);

            _chartJSBridgeExcuteScript?.ExecuteChartRequirementsUpdate(new ChartTradeRequirementsUpdateModel()
            {
                AllLongRequirements = GuiEnvironment.TradeRequirements.AllLongRequirements,
                AllShortRequirements = GuiEnvironment.TradeRequirements.AllShortRequirements,
                LongAccountName = GuiEnvironment.TradeRequirements.LongAccountName,
                ShortAccountName = GuiEnvironment.TradeRequirements.ShortAccountName
            });
        }

        /// <summary>
        /// Short hover clears the buy hover flag, so at most one of the two flags is set from these
        /// handlers.
        /// </summary>
        private void ShortMenu_MouseMove(object sender, MouseEventArgs e)
        {
            _hoveringOnBuy = false;
            _hoveringOnShort = HoveringOnShort(e.X, e.Y);
        }

        private void BuyMenu_MouseMove(object sender, MouseEventArgs e)
        {
            _hoveringOnShort = false;
            _hoveringOnBuy = HoveringOnBuy(e.X, e.Y);            
        }

        /// <summary>
        /// Gives each menu control a location in a single row at y = 1. X starts at 2, and each
        /// later control starts at the previous control's X plus its width plus 2. Widths 30 and 40
        /// give X values of 2, 34 and 76. The list must hold at least one item, since index 0 is
        /// read first.
        /// </summary>
        private void SetMainMenuItemLocationsAndAddToChart(Chart chart, List<Control> menuItems)
        {
            var SPACE_BETWEEN_BUTTONS = 2;
            var Y_VERTICAL_SPACING = 1;

            var yPosition = Y_VERTICAL_SPACING;

            int nextX = SPACE_BETWEEN_BUTTONS;

            var menuItem = menuItems[0];
            menuItem.Location = new Point(nextX, yPosition);
            this.flowLayoutPanelMenuContainer.Controls.Add(menuItem);

            for (var i = 1; i < menuItems.Count; i++)
            {
                var item = menuItems[i];
                var lastItem = menuItems[i - 1];
                nextX += lastItem.Width + SPACE_BETWEEN_BUTTONS;
                item.Location = new Point(nextX, yPosition);
                this.flowLayoutPanelMenuContainer.Controls.Add(item);
            }
        }

        /// <summary>
        /// Reapplies dark or light images to the toolbar annotations and passes the background
        /// colour to the menu toolbar.
        /// </summary>
        private void SetToolbarTheme()
        {
            foreach (var annotation in _toolBarAnnotations)
            {
                annotation.Image = _isDarkTheme ? annotation.DarkImage : annotation.LightImage;
            }

            _MenuToolBar.SetTheme(SelectedChartBackgroundColor);
        }

        /// <summary>
        /// Returns a toolbar-image-sized rectangle one gap to the right of a reference, at the same
        /// top Y as the normal heart. For a reference at X 10 with width 3 and a gap of 0.5, X is
        /// 13.5.
        /// </summary>
        private ChartRectangle GetNextToolbarRectangle(double referenceX, double referenceWidth)
        {
            var X_HORIZONTAL_SPACING = 5;
            var yAxis = _chartArea.AxisY2;
            var xAxis = _chartArea.AxisX;

            var originalImageWidth = TOOLBAR_IMAGE_WIDTH;
            var width = GetAxisDistance(originalImageWidth, xAxis);
            var originalImageHeight = TOOLBAR_IMAGE_HEIGHT;
            var height = GetAxisDistance(originalImageHeight, yAxis);

            var spacingY = GetAxisDistance(X_HORIZONTAL_SPACING, yAxis);
            var spacingX = GetAxisDistance(X_HORIZONTAL_SPACING, xAxis);

            var xPosition = referenceX + referenceWidth + spacingX;
            var yPosition = yAxis.Maximum - height - spacingY;

            return new ChartRectangle(xPosition, yPosition, width, height);
        }
        /// <summary>
        /// Each toolbar handler first clears IsSelected so the button does not stay selected, then
        /// starts the matching drawing or editing action.
        /// </summary>
        private void ToolbarColorSelected()
        {
            _toolBarColorAnnotation.IsSelected = false;
            EditAnnotationColor();
        }

        private void ToolbarHorizontalLineSelected()
        {
            _toolBarHorizontalLineAnnotation.IsSelected = false;
            StartDrawingMode(_toolBarHorizontalLineAnnotation);
        }

        private void ToolbarBuySelected()
        {
            // Buy drawing starts only when all long requirements are met or the user presses OK in
            // the dialog. Otherwise nothing changes.
            if (GuiEnvironment.TradeRequirements.AllLongRequirements || CustomMessageBox.ShowCustomDialog(true) == DialogResult.OK)
            {
                _toolBarBuyAnnotation.IsSelected = false;
                StartDrawingMode(_toolBarBuyAnnotation);
            }
        }

        private void ToolbarShortSelected()
        {
            // Same gate as buy, using the short requirements and the dialog opened with false.
            if (GuiEnvironment.TradeRequirements.AllShortRequirements || CustomMessageBox.ShowCustomDialog(false) == DialogResult.OK)
            {
                _toolBarShortAnnotation.IsSelected = false;
                StartDrawingMode(_toolBarShortAnnotation);
            }
        }

        private void ToolbarAnchorSelected()
        {
            // For the anchor, trend-line and arrow tools, _lineAnnotation is moved to 0,0 after
            // StartDrawingMode.
            _toolBarAnchorAnnotation.IsSelected = false;
            StartDrawingMode(_toolBarAnchorAnnotation);
            _lineAnnotation.X = 0;
            _lineAnnotation.Y = 0;
        }

        private void ToolbarTrendLineSelected()
        {
            _toolBarTrendLineAnnotation.IsSelected = false;
            StartDrawingMode(_toolBarTrendLineAnnotation);
            _lineAnnotation.X = 0;
            _lineAnnotation.Y = 0;
        }

        private void ToolbarTextSelected()
        {
            _toolBarTextAnnotation.IsSelected = false;
            StartDrawingMode(_toolBarTextAnnotation);
        }

        private void ToolbarArrowSelected()
        {
            _toolBarArrowAnnotation.IsSelected = false;
            StartDrawingMode(_toolBarArrowAnnotation);
            _lineAnnotation.X = 0;
            _lineAnnotation.Y = 0;
        }

        /// <summary>
        /// Moves each trade price annotation that exists and is visible to the X axis maximum,
        /// keeping its label at the right edge.
        /// </summary>
        private void ResetTradeAnnotationLocations()
        {
            if (_stopPriceAnnotation != null && _stopPriceAnnotation.Visible)
                _stopPriceAnnotation.X = _chartArea.AxisX.Maximum;
            if (_entryPriceAnnotation != null && _entryPriceAnnotation.Visible)
                _entryPriceAnnotation.X = _chartArea.AxisX.Maximum;
            if (_targetPriceAnnotation != null && _targetPriceAnnotation.Visible)
                _targetPriceAnnotation.X = _chartArea.AxisX.Maximum;
        }

        /// <summary>
        /// Renumbers X values so each point is one more than the point before it, starting from the
        /// first point's truncated X. For X values 5, 6, 9, 10 the result is 5, 6, 7, 8.
        /// </summary>
        private void checkVolumeXPointsInOrder(Series s) 
        { 
            // Debugging
            int previousValue = 0;

            for (int i = 0; i < s.Points.Count; i++)
            {
                if (i == 0)
                {

                    previousValue = (int)s.Points[i].XValue;
                    continue;
                }

                // Values are compared after truncation to int, so 6.4 after 5 counts as in order
                // and is left unchanged.
                if ((int)s.Points[i].XValue != previousValue + 1)
                {
                    s.Points[i].XValue = previousValue + 1;
                    previousValue = previousValue + 1;
                    continue;
                }
                else if ((int)s.Points[i].XValue == previousValue + 1)
                {
                    previousValue = previousValue + 1;
                }
            }
        }

        /// <summary>
        /// Switches the price series to Stock when bars get too narrow and back to the chosen type
        /// when they widen. With 600 pixels across 200 bars, pixelsPerBar is 3, compared against
        /// _pixelsPerBarThreshold.
        /// </summary>
        private void AssignChartType()
        {
            double pixelsPerBar = 0;
            int numBars = 0;
            // Without series pixelsPerBar stays 0, which counts as narrow. With series but zero
            // points, the double division gives infinity or NaN and neither branch changes the
            // narrow case.
            if (chart1.HasSeries())
            {
                numBars = _priceSeries.Points.Count;
                var xPosLeft = _chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Minimum);
                var xPosRight = _chartArea.AxisX.ValueToPixelPosition(_chartArea.AxisX.Maximum);
                var xWidth = xPosRight - xPosLeft;
                pixelsPerBar = xWidth / numBars;
            }

            // If switching at small bars is disabled, narrow bars leave the chart type as it is,
            // because the else branch also needs the threshold to be met.
            if (pixelsPerBar < _pixelsPerBarThreshold && _priceSeries.ChartType != SeriesChartType.Stock && _enableChartTypeSwitchingAtSmallBars)
            {
                _priceSeries.ChartType = SeriesChartType.Stock;
            }
            else if (pixelsPerBar >= _pixelsPerBarThreshold && _priceSeries.ChartType != CurrentSeriesChartType)
            {
                _priceSeries.ChartType = CurrentSeriesChartType;
            }
        }

        /// <summary>
        /// Resets the inner plot to auto and then sets explicit percentage sizes. The bottom is
        /// shortened for X labels and the right side for a fixed axis width. Exceptions are caught
        /// and discarded.
        /// </summary>
        private void SizeInnerPlot()
        {
            try
            {
                _desiredAxisWidth = DESIRED_AXIS_WIDTH;

                //Clear InnerPlotSize Position Settings
                chart1.ChartAreas[0].InnerPlotPosition.Auto = false;
                // Turning Auto off and on discards any earlier manual inner-plot values before new
                // ones are set.
                chart1.ChartAreas[0].InnerPlotPosition.Auto = true;

                //Define InnerPlotPosition Width
                var measureBottomMargin = MeasureChartText("XXX", chart1.ChartAreas[0].AxisX.LabelStyle.Font);
                // The label margin is the height of "XXX" in the X label font plus 2 pixels.
                float marginHeight = measureBottomMargin.Height + 2f;
                float totalPlotPosHeight = chart1.ChartAreas[0].Position.Height;
                float totalAbsoluteHeight = chart1.Height * (totalPlotPosHeight / 100.0f);
                float availableHeight = (totalAbsoluteHeight - marginHeight);
                // Worked example: a 500-pixel chart with an area height of 100 percent and a
                // 16-pixel margin gives 484/500, or 96.8 percent.
                float newAvailableHeight = (availableHeight / totalAbsoluteHeight) * 100.0f;
                var availableWidth = ((float)chart1.Width - (float)_desiredAxisWidth);
                // Worked example: an 800-pixel chart with a 60-pixel axis gives 740/800, or 92.5
                // percent.
                float newAvailableWidth = (availableWidth / (float)chart1.Width) * 100.0f;

                // Ensure that the available sizes are a percentage <= 100
                if (newAvailableHeight < 0)
                    newAvailableHeight = 0;
                else if (newAvailableHeight > 100)
                    newAvailableHeight = 100;

                // Ensure that the available sizes are a percentage <= 100
                if (newAvailableWidth < 0)
                    newAvailableWidth = 0;
                else if (newAvailableWidth > 100)
                    newAvailableWidth = 100;

                foreach (var chartArea in chart1.ChartAreas.ToList())
                {
                    if (chartArea == _chartArea)
                    {
                        chartArea.InnerPlotPosition.Height = newAvailableHeight; // Should have been a percentage
                        chartArea.InnerPlotPosition.Width = newAvailableWidth; // Should have been a percentage
                    }
                    else
                    {
                        // Areas other than the main one use a fixed 99 percent height and share
                        // the main area's width, so all plots line up on the right.
                        chartArea.InnerPlotPosition.Height = 99;
                        chartArea.InnerPlotPosition.Width = newAvailableWidth; // Should have been a percentage
                    }
                }
            }
            catch (Exception e)
            {
                var ex = e.StackTrace;
            }
        }

        /// <summary>
        /// Positions a date label below the X axis using the X value kept in Tag. The box is 1.3
        /// times the measured text width and 1.1 times its height. A Tag that is not a double
        /// leaves the position unchanged.
        /// </summary>
        private void SizeDateAnnotation(RectangleAnnotation annotation)
        {
            var measurement = MeasureChartText(annotation.Text, annotation.Font);
            var xAxis = annotation.AxisX;
            var yAxis = annotation.AxisY;
            double? xValue = annotation.Tag as double?;

            var innerPlotWidthHeightDiff = 1.1;
            var innerPlotWidthWidthDiff = 1.3;

            var height = measurement.Height * innerPlotWidthHeightDiff;
            var oneUnitHeight = GetAxisDistance(height, yAxis);

            var width = measurement.Width * innerPlotWidthWidthDiff;
            var oneUnitWidth = GetAxisDistance(width, annotation.AxisX);

            if (xValue != null)
            {
                try
                {
                    annotation.X = GetTextAnnotationXPosition(measurement.Width, Math.Round((double)xValue, 0), xAxis);
                    // Y is one label height below the Y minimum, which puts the box under the
                    // plot.
                    annotation.Y = yAxis.Minimum - oneUnitHeight;
                    annotation.Height = ValidAnnotationHeightWidth(oneUnitHeight);
                    annotation.Width = ValidAnnotationHeightWidth(oneUnitWidth);
                }
                catch
                {
                    // Implementation not Needed
                }
                
            }
        }

        /// <summary>
        /// Replaces sizes beyond plus or minus 2.9e8 with NaN. For example, 3e8 becomes NaN, while
        /// 1e6 passes through.
        /// </summary>
        private double ValidAnnotationHeightWidth(double value)
        {
            // Too big and annotation disappears
            if (value < -2.9E8 || value > 2.9E8)
            {
                value = double.NaN;
            }

            return value;
        }

        /// <summary>
        /// Sizes a price label from its text at 1.1 times width and height. The width is always
        /// set. Height and Y are set only when Tag holds the Y value as a double.
        /// </summary>
        private void SizePriceAnnotation(RectangleAnnotation annotation)
        {
            var innerPlotWidthWidthDiff = 1.1;
            var measurement = MeasureChartText(annotation.Text, annotation.Font);
            var yAxis = annotation.AxisY;
            double? yValue = annotation.Tag as double?;

            var innerPlotWidthHeightDiff = 1.1;

            var height = measurement.Height * innerPlotWidthHeightDiff;
            var oneUnitHeight = GetAxisDistance(height, yAxis);

            var width = measurement.Width * innerPlotWidthWidthDiff;
            var oneUnitWidth = GetAxisDistance(width, annotation.AxisX);

            annotation.Width = ValidAnnotationHeightWidth(oneUnitWidth);
            if(PrimitiveMode && !_useBrowserInterface)
            {
                // In primitive mode without the browser interface the box is 8 wider and
                // left-aligned. A NaN width stays NaN after the addition.
                annotation.Width += 8;
                annotation.Alignment = ContentAlignment.MiddleLeft;
            }

            if (yValue != null)
            {
                try
                {
                    annotation.Height = ValidAnnotationHeightWidth(oneUnitHeight);
                    annotation.Y = GetTextAnnotationYPosition(measurement.Height, (double)yValue, yAxis);
                }
                catch
                {
                    // Nothing here
                }
            }
        }

        /// <summary>
        /// Any other typed key opens the change-symbol dialog prefilled with that character in
        /// upper case. Keys are ignored with the browser interface, with Ctrl or Ctrl+Shift held,
        /// or for Escape.
        /// </summary>
        private void chart1_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (_useBrowserInterface) return;
            if (ModifierKeys == (Keys.Shift | Keys.Control) || ModifierKeys == (Keys.Control) || e.KeyChar == Convert.ToChar(Keys.Escape))
            {
                return;
            }

            var symbolText = e.KeyChar.ToString().ToUpper();
            DisplayChangeSymbolDialog(symbolText);
        }

        //Displays the change symbol dialog. If linking is enabled, this will update the linking manager
        public void DisplayChangeSymbolDialog(string symbolText)
        {
            ///stop it from bringing up more than one dialog at a time.
            if (_symbolDialogDisplay) return;

            var surfManager = SurfManager.Instance();
            if (_linkingEnabled && _initialDataRequestInProcess && surfManager != null && !surfManager.IsRunning)
            {
                //ignore external requests until we are loaded.
                //If a surf window is open, we will assume they know what they are doing.
                //We will allow this to continue in this scenario.
                return;
            }

            _symbolDialogDisplay = true;
            var dialog = new ChangeSymbol(symbolText, _linkingEnabled);
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                ChangeSymbolAndSendExternalLinking(dialog.Symbol);
            }
            _symbolDialogDisplay = false;
            dialog.Dispose();
        }

        //Given a new symbol, this will change our current symbol and send the new symbol if linking is enabled.
        private void ChangeSymbolAndSendExternalLinking(string symbol)
        {
            if (symbol == null || symbol.Equals(""))
            {
                //No new symbol selected
                return;
            }
            if (_linkingEnabled)
            {
                GuiEnvironment.RecordExternalLinkingUseCase(new RowData()
                {
                    Data =
                    {
                        {"SYMBOL", symbol}
                    }
                }, "Chart", _connectionMaster.SendManager);

                SymbolDetailsCacheManager.Info info = _connectionMaster.SymbolDetailsCacheManager.Request(symbol);
                string exchange = (info != null) ? info.Exchange : "";
                GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", this, null, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(this));
            }
            else
            {
                //Linking is disabled

                //Change the symbol if different than current symbol
                if (!symbol.Equals(Symbol))
                {
                    // AVWAP indicators are deleted before the symbol changes.
                    DeleteAVWAPIndicators();
                    SetTheSymbol(symbol);
                }
            }
        }
        /// <summary>
        /// Explicit ISaveLayout member that returns the class's own WindowIconCache.
        /// </summary>
        WindowIconCache ISaveLayout.WindowIconCache
        {
            get
            {
                return WindowIconCache;
            }
        }

        //Sets whether snap to grid is enabled.
        public void SetSnapToGrid(bool enabled)
        {
            formSnapper1.Enabled = enabled;
            if (GuiEnvironment.RunningWin10 & enabled)
            {
                //static adjustments to account for win 10 borders
                formSnapper1.Win10HeightAdjustment = GuiEnvironment.HEIGHT_INCREASE;
                formSnapper1.Win10WidthAdjustment = GuiEnvironment.WIDTH_INCREASE;
            }
        }

        //Called when the demo mode is changed in the DemoModeManager and makes the market hours data visible/invisible
        public void OnDemoModeChanged()
        {
            // The market panel is brought to front when shown and sent back when hidden, so it
            // does not cover the chart outside demo mode.
            if (InDemoMode)
            {
                pnlMarket.Visible = true;
                pnlMarket.BringToFront();
            }
            else
            {
                pnlMarket.Visible = false;
                pnlMarket.SendToBack();
            }
        }
        public void selectTheFont()
        {
            // The contextMenuStrip1 is an object that exists within the same class (chart.cs).
            // if not specified here, it would inherit the global font settings from Cylenia.cs under GuiEnvironment.FontSettings
            contextMenuStrip1.Font = GuiEnvironment.FontSettings;

        }
        private void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The link data is built from the marketing link, user data and a product tag. The URL
            // opened next is read from the event's link.
            _link.LinkData = GuiEnvironment.MarketingLink + GuiEnvironment.UserMarketingData + "product=chart";//set the link URL URL
            System.Diagnostics.Process.Start(e.Link.LinkData as string);//opens in default browser

        }
        /// <summary>
        /// Demo accounts hide the create-limit-alert menu item; other accounts show it.
        /// </summary>
        public void onAccountStatusChanged()
        {
            //Account Created, can now set alerts
            if (_connectionMaster.LoginManager.IsDemo)
                _toolStripMenuItemCreateLimitAlert.Visible = false;
            else
                _toolStripMenuItemCreateLimitAlert.Visible = true;
        }
        /// <summary>
        /// The below fixes the propblem of a chart window being opened from an existing chart window which was open on a different monitor.
        /// Even though a new chart window is opened on the same monitor and position as the other open chart window, the new window would always
        /// default to position 0,0 on CTI2 (whichever monitor #2 is defined as) each time you opened a new chart window. Causing the new window to appear on 
        /// the other monitor, despite the other chart window being open on CTI1.
        /// </summary>
        private void Charts_VisibleChanged(object sender, EventArgs e)
        {
            // The global flag is cleared before positioning, so only the first visible change
            // after a chart click moves this window.
            if (Visible && GuiEnvironment.CLICKED_CHARTS)
            {
                GuiEnvironment.CLICKED_CHARTS = false;
                GuiEnvironment.SetWindowOpeningPosition(this);
            }
        }

        /// <summary>
        /// Top-list callback that reads the smart stop value from the first row. It is used only
        /// when the token's client info matches the current symbol, which drops replies for an
        /// earlier symbol. Only positive values are stored, and the lines are drawn on the UI
        /// thread.
        /// </summary>
        public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
        {
            if (rows.Count > 0)
            {
                RowData row = rows[0];

                if (token.GetClientInfo() != null && token.GetClientInfo().ToString() == Symbol)
                {
                    // -1 is the default when the column is missing, so the positive check also
                    // skips absent data.
                    var smartStop =  row.GetAsDouble("c_SmartStopD", -1);
                    if(smartStop > 0)
                    {
                        _smartStop = smartStop;
                        MiscHelper.BeginInvokeIfRequired(this, delegate ()
                        {
                            AddSmartStopLines();
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Required by TopListRequest.Listener; metadata and disconnects need no action here.
        /// </summary>
        public void OnMetaData(TopListRequest.Token token)
        {
        }

        public void OnDisconnect(TopListRequest.Token token)
        {
        }

        /// <summary>
        /// Loads the current AI trade for the symbol only when none is cached yet. It then sets and
        /// adds the alert annotations and resizes, on the UI thread. Exceptions raised here are
        /// caught and discarded.
        /// </summary>
        public void AIDataReady()
        {
            try
            {
                if (_tradeData == null)
                {
                    _tradeData = GetCurrentAiTrade(Symbol);
                }
                
                MiscHelper.BeginInvokeIfRequired(this, delegate ()
                {
                    SetAlertAnnotation(_tradeData);
                    AddAlertAnnotations();
                    ResizeChart();
                });
            }
            catch (Exception e)
            {
                var ex = e.StackTrace;
            }           
        }

        /// <summary>
        /// Each control added to the form gets the MouseLeave and child-change handlers, together
        /// with all its nested children.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            SubscribeEvents(e.Control);
            base.OnControlAdded(e);
        }

        protected override void OnControlRemoved(ControlEventArgs e)
        {
            UnsubscribeEvents(e.Control);
            base.OnControlRemoved(e);
        }

        /// <summary>
        /// Recursive, so controls at any depth report MouseLeave. ControlAdded and ControlRemoved
        /// keep the subscriptions in step as children come and go.
        /// </summary>
        private void SubscribeEvents(Control control)
        {
            control.MouseLeave += control_MouseLeave;
            control.ControlAdded += control_ControlAdded;
            control.ControlRemoved += control_ControlRemoved;

            foreach (Control childControl in control.Controls)
            {
                SubscribeEvents(childControl);
            }
        }

        /// <summary>
        /// Mirrors SubscribeEvents down the whole subtree, so removed controls no longer call into
        /// this form.
        /// </summary>
        private void UnsubscribeEvents(Control control)
        {
            control.MouseLeave -= control_MouseLeave;
            control.ControlAdded -= control_ControlAdded;
            control.ControlRemoved -= control_ControlRemoved;

            foreach (Control childControl in control.Controls)
            {
                UnsubscribeEvents(childControl);
            }
        }

        private void control_ControlAdded(object sender, ControlEventArgs e)
        {
            SubscribeEvents(e.Control);
        }

        private void control_ControlRemoved(object sender, ControlEventArgs e)
        {
            UnsubscribeEvents(e.Control);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            CheckMouseLeave();
            base.OnMouseLeave(e);
        }

        private void control_MouseLeave(object sender, EventArgs e)
        {
            CheckMouseLeave();
        }

        /// <summary>
        /// MouseLeave also fires when the cursor moves from the form onto a child. OnMouseLeftForm
        /// is called only when the cursor is really outside the client rectangle.
        /// </summary>
        private void CheckMouseLeave()
        {
            var localMousePosition = PointToClient(Control.MousePosition);
            if (!ClientRectangle.Contains(localMousePosition))
            {
                OnMouseLeftForm();
            }
        }
    }
}
