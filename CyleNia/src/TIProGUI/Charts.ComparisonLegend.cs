/*
 * Drives the chart's mouse enter, leave and down handling, its right-click context menu, and the
 * comparison-symbol legend shown in flowLayoutPanelComparison. SetupComparisonLegend rebuilds that
 * panel with a primary-symbol legend in percentage mode, one legend per enabled comparison symbol
 * and an anchor control, while the hover and mode-change methods later fill in their prices. The
 * last hovered X value is kept in flowLayoutPanelComparison.Tag as a double, so the hover path and
 * the SetCurrentX methods read the same bar. The anchor point fields (_comparisonAnchorPoint,
 * start time, bar-back count and flag) are shared by the anchor control callbacks, the
 * default-anchor logic and the removal path. Right-axis labels for comparison symbols are kept in
 * _comparisonSymbolCompareTypeAnnotations as well as in chart1.Annotations.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.XML;
using Color = System.Drawing.Color;
using System.Linq;
using CyleNia.TIProGUI.Charting.Controls.ComparisonSymbol;

namespace CyleNia.TIProGUI
{
    public partial class Charts
    {
        /// <summary>
        /// Undoes Chart1_MouseEnter: surfing resumes when linking is on, and the mouse-inside flag
        /// is cleared. DoReferenceLine is then called with -1, -1 instead of a real chart position.
        /// </summary>
        private void Chart1_MouseLeave(object sender, EventArgs e)
        {
            if (_linkingEnabled)
            {
                UnPauseSurfing();
            }
            _mouseInSide = false;
            DoReferenceLine(-1, -1);
        }

        /// <summary>
        /// Counterpart of Chart1_MouseLeave; surfing is paused only while linking is enabled, and
        /// the flag is always set.
        /// </summary>
        private void Chart1_MouseEnter(object sender, EventArgs e)
        {
            // if we are turning on the link flag
            // we should be able to see mouse overs
            if (_linkingEnabled)
            {
                PauseSurfing();
            }
            _mouseInSide = true;
        }

        /// <summary>
        /// The account status event may arrive off the UI thread, so the work is marshalled with
        /// BeginInvokeIfRequired. Annotations are restored only once the chart has been drawn.
        /// </summary>
        private void LoginManager_AccountStatusUpdate(
            CyleNia.ZenbeLio.LoginManager source,
            CyleNia.ZenbeLio.AccountStatusArgs args)
        {
            MiscHelper.BeginInvokeIfRequired(this, new MethodInvoker(() =>
            {
                if (_chartDrawn)
                {
                    RestoreAnnotations();
                }
            }));
        }

        /// <summary>
        /// Saves the price under the last context-menu Y position so ContextMenuStrip_Opening can
        /// put it in the limit-alert item text; nothing is saved while NotPrimitiveMode is set.
        /// </summary>
        private void Chart1_MouseDown(object sender, MouseEventArgs e)
        {
            if (NotPrimitiveMode)
            {
                return;
            }
            _lastPriceClicked = _lastContextMenuLocationY;
        }

        #region Context menu code

        /// <summary>
        /// Builds the context menu each time it opens. An unfinished drawing is cancelled first.
        /// The menu then takes one of three shapes: a reduced buy or short menu when hovering a buy
        /// or short marker, a reduced robot-strategy menu in browser-interface hover mode for
        /// non-demo logins, or the full menu with candle, indicator and send-to items.
        /// </summary>
        private void ContextMenuStrip_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_currentDrawingMode != null)
            {
                CancelDrawingMode();
            }

            // The clicked price is rounded to two decimals and compared with the last price. For
            // example, last 10.00 and clicked 10.456 gives 10.46 and the FROM_BELOW phrase; an
            // equal price falls to FROM_ABOVE because the test is a strict less-than.
            var lastPrice = GetLastPrice();
            var lastPriceClicked = Math.Round(_lastPriceClicked, 2);
            var fromBelowFromAbove = lastPrice < lastPriceClicked ? XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FROM_BELOW"), "TEXT", "***")
                : XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "FROM_ABOVE"), "TEXT", "***");
            _toolStripMenuItemCreateLimitAlert.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "CREATE_LIMIT_ALERT"), "TEXT", "***") + lastPriceClicked.ToString() + fromBelowFromAbove + "...";

            // Buy is checked before short, so if both hover flags were set the buy menu wins; each
            // branch returns before any full-menu item is built.
            if (_hoveringOnBuy)
            {
                ShowBuy();
                return;
            }
            if (_hoveringOnShort)
            {
                ShowShort();
                return;
            }

            // All three conditions must hold, so demo logins and the non-browser interface always
            // get the full menu below.
            if (_useBrowserInterface && PNPStateModel.IsHover && !_connectionMaster.LoginManager.IsDemo)
            {

                ShowContextMenu(false);
                _toolStripMenuItemSendTo.Visible = false;
                if (GuiEnvironment.RobotStrategyEditMenu != null)
                {
                    GuiEnvironment.RobotStrategyEditMenu.Invoke(contextMenuStrip1, true, true);
                }

                // Items whose text starts with "Duplicate" (case-insensitive) are hidden in this
                // reduced menu, and the limit-alert item is shown again after
                // ShowContextMenu(false).
                foreach (var item in contextMenuStrip1.Items.OfType<ToolStripMenuItem>().Where(x => x.Text.StartWithIgnoreCase("Duplicate")).ToList())
                {
                    item.Visible = false;
                }
                _toolStripMenuItemCreateLimitAlert.Visible = true;
                return;
            }
            // Full menu: robot strategy hooks run only when they are registered, then candle items
            // for the last hovered point and the indicator submenu are added.
            ShowContextMenu(true);

            if (GuiEnvironment.RobotStrategyEditMenu != null)
            {
                GuiEnvironment.RobotStrategyEditMenu.Invoke(contextMenuStrip1, true, true);
            }

            if (GuiEnvironment.RobotStrategyMenuCode != null)
            {
                GuiEnvironment.RobotStrategyMenuCode.Invoke(contextMenuStrip1, _symbol, FORM_TYPE, null);
            }

            AddCandleMenuItems(_lastHoveredDataPoint);

            // The indicator-parameter editor is added only in development mode.
            if (GuiEnvironment.DevelopmentMode)
            {
                AddModifyIndicatorParameter();
            }

            BuildIndicatorMenu(_indicatorsToolStripMenuItem);

            // Send-to is offered only when chart data exists; with an empty data list the item is
            // hidden.
            if (_dataList.Count > 0)
            {
                var screenshot = GetScreenshot();

                RowData rowData = new RowData();
                rowData.Data.Add("SYMBOL", _symbol);

                var text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SEND_SYMBOL_TO"), "TEXT", "***");
                // A phrase of exactly "---" hides the send-to item; any other text is shown with
                // {symbol} replaced by the current symbol.
                if (text == "---")
                {
                    _toolStripMenuItemSendTo.Visible = false;
                }
                else
                {
                    _toolStripMenuItemSendTo.Visible = true;
                }
                _toolStripMenuItemSendTo.Text = text.Replace("{symbol}", _symbol);

                // The send-to submenu is built once, on the first opening with no dropdown items.
                // Later openings reuse _sendToContextMenu and only hand it new row data and a new
                // screenshot.
                if (_toolStripMenuItemSendTo.DropDownItems.Count == 0)
                {
                    _toolStripMenuItemSendTo.DropDownItems.Clear();
                    _sendToContextMenu = new makeSendToContextMenu(this, this, _toolStripMenuItemSendTo, rowData, _connectionMaster.SendManager, FORM_TYPE, _connectionMaster, true, screenshot);
                }
                else
                {
                    // With an empty symbol the existing submenu keeps its previous row data and
                    // the handler ends here.
                    if (_symbol == "")
                    {
                        return;
                    }

                    _sendToContextMenu.setRowData(rowData, null, _symbol, "", _connectionMaster, screenshot);
                }
            }
            else
            {
                _toolStripMenuItemSendTo.Visible = false;
            }
        }

        private void ShowBuy()
        {
            ShowBuyOrSell(true);
        }

        private void ShowShort()
        {
            ShowBuyOrSell(false);
        }

        /// <summary>
        /// Shared by ShowBuy and ShowShort: shows the reduced menu, drops candle items left from an
        /// earlier full menu, and invokes the edit menu hook with isBuy and false, where the other
        /// call sites pass true, true.
        /// </summary>
        private void ShowBuyOrSell(bool isBuy)
        {
            ShowContextMenu(false);
            ClearCandleMenuItems();
            GuiEnvironment.RobotStrategyEditMenu?.Invoke(contextMenuStrip1, isBuy, false);
        }
        #endregion

        #region Comparison Symbols
        /// <summary>
        /// Anchor controls tagged "ComparisonAnchor" have their handlers detached before the panel
        /// is emptied, so a removed anchor control no longer calls into this chart.
        /// </summary>
        private void ClearFlowLayoutPanelComparisonControls()
        {
            var comparisonAnchorControl = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolAnchorControl>()
                    .Where(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));

            foreach (var anchorControl in comparisonAnchorControl)
            {
                anchorControl.anchorMenuClicked -= OnComparisonAnchorSelected;
                anchorControl.trashMenuButtonClicked -= OnComparisonAnchorTrashClicked;
            }
            flowLayoutPanelComparison.Controls.Clear();
        }

        /// <summary>
        /// Pushes the chart's selected background color to every anchor control; skipped in
        /// AdvancedOEPPopoutMode.
        /// </summary>
        private void SetComparisonSymbolAnchorControlBackgroundColor()
        {
            if (AdvancedOEPPopoutMode)
            {
                return;
            }

            var comparisonAnchorControl = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolAnchorControl>()
                    .Where(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));

            foreach (var anchorControl in comparisonAnchorControl)
            {
                anchorControl.SetSelectedBackgroundColor(SelectedChartBackgroundColor);
            }
        }

        /// <summary>
        /// The primary legend exists only in percentage mode. Its id of -1 keeps it apart from the
        /// comparison legends, whose ids are 0-based list indexes. Its starting value comes from
        /// _lastPrice, or 0 when no last price is known.
        /// </summary>
        private void AddPrimarySymbolComparisonLegend()
        {
            if (IsComparisonPercentageMode())
            {
                var primarySymbolControl = new ComparisonSymbolLegendControl(-1, Symbol, GetCurrentChartTypeLineColor(), true)
                {
                    AutoSize = true,
                    Location = new Point(2, 1),
                    Margin = Padding.Empty,
                    Tag = "Primary_Comparison_" + Symbol,
                    Visible = true
                };
                flowLayoutPanelComparison.Controls.Add(primarySymbolControl);
                var primarySymbolClosePrice = GetPrimarySymbolLastPriceOrPercentage(_lastPrice ?? 0);
                if (primarySymbolControl != null)
                {
                    primarySymbolControl.SetSymbol(Symbol);
                    primarySymbolControl.SetClosePrice(primarySymbolClosePrice);
                }
            }
        }

        /// <summary>
        /// Rebuilds the legend panel in order: primary legend, one legend per enabled comparison
        /// symbol, then the anchor control. With no enabled comparison symbols the method returns
        /// early, so no anchor control is added.
        /// </summary>
        private void SetupComparisonLegend()
        {
            ClearFlowLayoutPanelComparisonControls();
            AddPrimarySymbolComparisonLegend();
            if (_enableComparisonDataSymbols.Count == 0)
            {
                return;
            }

            for (int i = 0; i < _enableComparisonDataSymbols.Count; i++)
            {
                var symbol = _enableComparisonDataSymbols[i];
                // The loop index becomes the control id, which OnLegendControlSymbolChanged uses
                // to index _enableComparisonDataSymbols. Controls start hidden until
                // SetCurrentXForComparisonLabel gives them a value.
                var comparisonSymbolControl = new ComparisonSymbolLegendControl(i, symbol.Symbol, symbol.SelectedColor)
                {
                    AutoSize = true,
                    Location = new Point(2, 1),
                    Margin = Padding.Empty,
                    Tag = "Comparison_" + symbol.Symbol,
                    Visible = false,
                };


                comparisonSymbolControl.comparisonSymbolSelected += OnLegendControlSymbolChanged;
                flowLayoutPanelComparison.Controls.Add(comparisonSymbolControl);
            }

            // The anchor control is seeded from the stored bar-back flag and count, so a rebuilt
            // panel keeps the previous bar-back anchor.
            var ShowAnchorBarBack = ChartGlobalSettings.Charts.SHOW_ANCHOR_BAR_BACK;
            var anchorControl = new ComparisonSymbolAnchorControl()
            {
                ShowAnchorBarBack = ShowAnchorBarBack,
                BarBackSelected = _comparisonAnchorUseBarBack,
                SelectedBackgroundColor = SelectedChartBackgroundColor,
                Tag = "ComparisonAnchor",
            };
            anchorControl.SetBarBackIfSet(_comparisonAnchorTotalBarBack);
            anchorControl.anchorMenuBarBackNumberKeyup += OnComparisonBarbackKeyup;
            anchorControl.anchorMenuClicked += OnComparisonAnchorSelected;
            anchorControl.trashMenuButtonClicked += OnComparisonAnchorTrashClicked;
            flowLayoutPanelComparison.Controls.Add(anchorControl);
        }

        /// <summary>
        /// A bar count typed in the anchor control switches anchoring to bar-back mode and leaves
        /// selection mode. The anchor is then recomputed, and ratios are rechecked with a reset
        /// counter only when an anchor point was found.
        /// </summary>
        private void OnComparisonBarbackKeyup(int barback)
        {
            _comparisonAnchorUseBarBack = true;
            _comparisonAnchorTotalBarBack = barback;
            CancelComparisonSymbolAnchorSelectionMode();
            RestoreComparisonAnchorPointFromBarBackOrStartTime();
            if (_comparisonAnchorPoint != null)
            {
                _recheckComparisonSymbolCount = 0;
                RecheckAllRatiosAreFromTheSameXValue(_comparisonAnchorPoint);
            }
        }

        /// <summary>
        /// true enters anchor-picking mode with an up-arrow cursor and the drawing-mode flag; false
        /// leaves it through the shared cancel path.
        /// </summary>
        private void OnComparisonAnchorSelected(bool selectMode)
        {
            if (selectMode)
            {
                var cursor = Cursors.UpArrow;
                chart1.Cursor = cursor;
                _comparisonAnchorDrawingMode = true;
                return;
            }
            CancelComparisonSymbolAnchorSelectionMode();
        }

        /// <summary>
        /// Resets all four anchor fields to the no-anchor state, including switching bar-back
        /// anchoring off.
        /// </summary>
        private void ClearComparisonAnchorPointValue()
        {
            _comparisonAnchorPoint = null;
            _comparisonAnchorStartTime = 0;
            _comparisonAnchorTotalBarBack = 0;
            _comparisonAnchorUseBarBack = false;
        }

        private void OnComparisonAnchorTrashClicked()
        {
            RemoveSelectedComparisonAnchorPoint(true);
        }

        /// <summary>
        /// With fromClickEvent and a manually chosen anchor, the manual anchor is dropped and the
        /// default anchor is applied after re-rendering. In every case the anchor fields are
        /// cleared and the series are re-rendered from _defaultComparisonSymbolDataPoint.
        /// </summary>
        private void RemoveSelectedComparisonAnchorPoint(bool fromClickEvent = false)
        {
            var fromAnchorClickMode = false;
            if (fromClickEvent && ComparisonSymbolState.ManualSelectedAnchorPoint != null)
            {
                ComparisonSymbolState.ManualSelectedAnchorPoint = null;
                fromAnchorClickMode = true;
            }

            // SetComparisonAnchorPointForDefault calls back into this method with the default
            // false argument, so that path never reaches the fromAnchorClickMode branch again.
            ClearComparisonAnchorPointValue();
            RenderUpdateComparisonDataAnchorPoint(_defaultComparisonSymbolDataPoint, true);
            SetComparisonAnchorPointDateLabel();
            if (fromAnchorClickMode)
            {
                ComparisonSymbolState.ManualSelectedAnchorPoint = null;
                SetComparisonAnchorPointForDefault(true);
            }
        }

        /// <summary>
        /// Leaves anchor-picking mode: clears the flag, cancels any drawing mode, and switches
        /// every tagged anchor control back to its label display.
        /// </summary>
        private void CancelComparisonSymbolAnchorSelectionMode()
        {
            _comparisonAnchorDrawingMode = false;
            CancelDrawingMode();
            var comparisonAnchorControl = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolAnchorControl>()
                    .Where(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonAnchor"));
            foreach (var anchorControl in comparisonAnchorControl)
            {
                anchorControl.ComparisonAnchorLabelMode();
            }
        }

        /// <summary>
        /// Handles a symbol typed into a comparison legend. The control id selects the enabled
        /// entry, and ids at or past the list's end are ignored. Nothing changes if no enabled
        /// comparison symbol matches that entry or if the new symbol equals the current one,
        /// ignoring case.
        /// </summary>
        private void OnLegendControlSymbolChanged(ComparisonSymbolLegendControl control, string symbol)
        {
            var id = control.Id;
            if (_enableComparisonDataSymbols.Count <= id)
            {
                return;
            }

            var symbolData = _enableComparisonDataSymbols[id];
            var comparisonSymbol = ComparisonSymbols.FirstOrDefault(x => x.IsEnabled && x.Symbol.EqualsIgnoreCase(symbolData.Symbol));
            if (comparisonSymbol == null || comparisonSymbol.Symbol.EqualsIgnoreCase(symbol))
            {
                return;
            }

            // The old value and cached CSV data are dropped and the symbol is renamed in the
            // legend tag, the enabled entry and the comparison symbol, so the later lookups all
            // find it under the new name.
            control.SetClosePrice(string.Empty);
            control.Tag = "Comparison_" + symbol;
            symbolData.CsvData = null;
            symbolData.Symbol = symbol;
            comparisonSymbol.Symbol = symbol;
            HandleInitialOrUpdateComparisonSymbols(false);
        }

        /// <summary>
        /// Uses the X stored in the panel Tag, or 0 if none was stored, to show one comparison
        /// symbol's value. The value is a formatted close price, or a percentage in percentage
        /// mode. The legend becomes visible only when both the point and its control are found.
        /// </summary>
        private void SetCurrentXForComparisonLabel(string symbol)
        {
            var flowPanelXValue = flowLayoutPanelComparison.Tag != null ? (double)flowLayoutPanelComparison.Tag : 0;
            var comparisonSymbolDataPoint = GetChartComparisonDataPoint(symbol, flowPanelXValue);
            var comparisonSymbolControl = GetComparisonLegendForSymbol(symbol);
            if (comparisonSymbolDataPoint != null && comparisonSymbolControl != null)
            {
                var closePrice = comparisonSymbolDataPoint.Close.ToString(GetPriceFormat(comparisonSymbolDataPoint.Close));
                if (IsComparisonPercentageMode())
                {
                    closePrice = CalculateComparisonPointPercentage(comparisonSymbolDataPoint);
                }

                comparisonSymbolControl.SetClosePrice(closePrice);
                comparisonSymbolControl.Visible = true;
            }

            flowLayoutPanelComparison.Refresh();
        }

        /// <summary>
        /// Keeps the primary legend in step with the mode: it is removed outside percentage mode.
        /// In percentage mode it is created when missing and moved to index 0, so it sits before
        /// the comparison legends.
        /// </summary>
        private void SetCurrentXForPrimarySymbolLegend()
        {
            var primarySymbolControl = GetComparisonLegendForPrimarySymbol();
            if (!IsComparisonPercentageMode())
            {
                if (primarySymbolControl != null)
                {
                    flowLayoutPanelComparison.Controls.Remove(primarySymbolControl);
                }
                return;
            }

            var flowPanelXValue = flowLayoutPanelComparison.Tag != null ? (double)flowLayoutPanelComparison.Tag : 0;
            var primarySymbolDataPoint = GetTIDataPoint(flowPanelXValue);
            if (primarySymbolControl == null)
            {
                primarySymbolControl = new ComparisonSymbolLegendControl(-1, Symbol, GetCurrentChartTypeLineColor(), true)
                {
                    AutoSize = true,
                    Location = new Point(2, 1),
                    Margin = Padding.Empty,
                    Tag = "Primary_Comparison_" + Symbol,
                    Visible = true
                };
                flowLayoutPanelComparison.Controls.Add(primarySymbolControl);
                flowLayoutPanelComparison.Controls.SetChildIndex(primarySymbolControl, 0);
                flowLayoutPanelComparison.Refresh();
            }

            // The value shown comes from the primary series point at the stored X; if no point is
            // found the legend keeps its old value.
            if (primarySymbolDataPoint != null && primarySymbolControl != null)
            {
                var primarySymbolClosePrice = GetPrimarySymbolLastPriceOrPercentage(_lastPrice ?? 0, primarySymbolDataPoint);
                primarySymbolControl.SetSymbol(Symbol);
                primarySymbolControl.SetClosePrice(primarySymbolClosePrice);
                primarySymbolControl.Visible = true;
            }

            flowLayoutPanelComparison.Refresh();
        }

        /// <summary>
        /// Returns the legend whose tag is "Comparison_" + symbol, ignoring case, or null when none
        /// matches.
        /// </summary>
        private ComparisonSymbolLegendControl GetComparisonLegendForSymbol(string symbol)
        {
            var comparisonSymbolControls = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolLegendControl>().ToList();
            return comparisonSymbolControls.FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("Comparison_" + symbol));
        }

        /// <summary>
        /// The primary legend is found by its IsPrimarySymbol flag rather than by tag.
        /// </summary>
        private ComparisonSymbolLegendControl GetComparisonLegendForPrimarySymbol()
        {
            var comparisonSymbolControls = flowLayoutPanelComparison.Controls.OfType<ComparisonSymbolLegendControl>().ToList();
            return comparisonSymbolControls.FirstOrDefault(x => x.IsPrimarySymbol);
        }

        /// <summary>
        /// Called while hovering. A given X is stored in the panel Tag; when X is null the stored
        /// value is reused. Then the primary legend (percentage mode only) and every enabled
        /// comparison legend are updated for that X.
        /// </summary>
        private void SetLegendOnChartHover(double? xValue = null, TIDataPoint primaryDataPoint = null)
        {
            var xValueToUse = xValue ?? (double)flowLayoutPanelComparison.Tag;
            flowLayoutPanelComparison.Tag = xValueToUse;

            if (IsComparisonPercentageMode())
            {
                var primarySymbolControl = GetComparisonLegendForPrimarySymbol();
                var primarySymbolClosePrice = GetPrimarySymbolLastPriceOrPercentage(_lastPrice ?? 0, primaryDataPoint);
                if (primarySymbolControl != null)
                {
                    primarySymbolControl.SetSymbol(Symbol);
                    primarySymbolControl.SetClosePrice(primarySymbolClosePrice);
                }
            }

            if (_enableComparisonDataSymbols.Count == 0)
            {
                return;
            }

            foreach (var enableSymbol in _enableComparisonDataSymbols)
            {
                var symbolToUpdate = enableSymbol.Symbol;
                var comparisonSymbolDataPoint = GetChartComparisonDataPoint(symbolToUpdate, xValueToUse);
                var comparisonSymbolControl = GetComparisonLegendForSymbol(symbolToUpdate);
                if (comparisonSymbolDataPoint != null && comparisonSymbolControl != null)
                {
                    var closePrice = comparisonSymbolDataPoint.Close.ToString(GetPriceFormat(comparisonSymbolDataPoint.Close));
                    if (IsComparisonPercentageMode())
                    {
                        closePrice = CalculateComparisonPointPercentage(comparisonSymbolDataPoint);
                    }

                    comparisonSymbolControl.SetClosePrice(closePrice);
                }
            }

            flowLayoutPanelComparison.Refresh();
        }

        /// <summary>
        /// Finds a symbol's right-axis label by its "ComparisonCompareType_" + symbol tag, ignoring
        /// case.
        /// </summary>
        private YAxisLabelAnnotation GetComparisonSymbolCompareTypeAnnotation(string symbol)
        {
            return _comparisonSymbolCompareTypeAnnotations.FirstOrDefault(x => x.Tag != null && x.Tag.ToString().EqualsIgnoreCase("ComparisonCompareType_" + symbol));
        }

        /// <summary>
        /// Places a label on the right axis at the value of the last point in the symbol's
        /// comparison series. Nothing happens for a missing or empty series, or when that fourth Y
        /// value is not positive. An existing label is reused, so it is added to the chart only
        /// once.
        /// </summary>
        private void UpdateComparisonSymbolCompareTypeAnnotation(EnabledComparisonSymbolData symbolData)
        {
            var symbol = symbolData.Symbol;
            var series = GetComparisonSeriesForSymbol(symbol);
            if (series == null || series.Points == null || series.Points.Count == 0)
            {
                return;
            }

            var dataPoint = series.Points.OfType<TIDataPoint>().LastOrDefault();
            var annotation = GetComparisonSymbolCompareTypeAnnotation(symbol);
            if (annotation == null)
            {
                annotation = new YAxisLabelAnnotation();
            }
            // Axes are rescaled before AxisX.Maximum and the AxisY2 limits are read below.
            _chartArea.RecalculateAxesScale();

            var yValue = dataPoint.YValues[3];
            if (yValue > 0)
            {
                annotation.Name = "ComparisonCompareType_" + symbol;
                annotation.Tag = "ComparisonCompareType_" + symbol;
                var text = symbol + " ";
                if (IsComparisonPercentageMode())
                {
                    var percentageValue = CalculateComparisonPointPercentage(dataPoint);
                    text += percentageValue;
                }
                else
                {
                    text += yValue.ToString(GetPriceFormat(yValue));
                }
                annotation.Text = text;
                annotation.Alignment = ContentAlignment.MiddleLeft;
                annotation.X = _chartArea.AxisX.Maximum;
                if (annotation.Font != null)
                {
                    // Symbols of four or more characters get a smaller font: "ABC" uses 7 points,
                    // "ABCD" uses 6.5.
                    var fontSize = (float)7;
                    if (symbol.Length >= 4)
                    {
                        fontSize = (float)6.5;
                    }
                    annotation.Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericSansSerif, fontSize, System.Drawing.FontStyle.Regular);
                }
                var annotationMeasureF = MeasureChartText(annotation.Text, annotation.Font);
                // AxisY2 is widened to include the label's value before its Y position is
                // computed, so a value outside the current range still gets a position on the
                // axis.
                if (_chartArea.AxisY2.Maximum < yValue)
                {
                    _chartArea.AxisY2.Maximum = yValue;
                }

                if (_chartArea.AxisY2.Minimum > yValue)
                {
                    _chartArea.AxisY2.Minimum = yValue;
                }
                annotation.Y = GetTextAnnotationYPosition(annotationMeasureF.Height, yValue, _chartArea.AxisY2);
                annotation.PreferredYValue = annotation.Y;
                annotation.IsSizeAlwaysRelative = false;
                annotation.BackColor = symbolData.SelectedColor;
                annotation.LineWidth = 1;
                annotation.LineColor = LINE_COLOR;
                annotation.ForeColor = Color.White;
                annotation.AxisX = _chartArea.AxisX;
                annotation.AxisY = _chartArea.AxisY2;
                SizePriceAnnotation(annotation);
                annotation.Visible = true;

                // The label is inserted only if no chart annotation has the same tag, and it is
                // tracked in _comparisonSymbolCompareTypeAnnotations at the same time; z-order and
                // right-axis label layout are reapplied in both cases.
                if (!chart1.Annotations.Any(x => x.Tag == annotation.Tag))
                {
                    int insertionIndex = GetInsertionIndex(annotation);
                    _comparisonSymbolCompareTypeAnnotations.Add(annotation);
                    chart1.Annotations.Insert(insertionIndex, annotation);
                }
                SetAnnotationZOrder();
                ArrangeYAxisLabels();
            }
        }

        /// <summary>
        /// Applies a compare mode (price or percentage): sets series styles, then refreshes each
        /// symbol's right-axis label and legend, the primary legend and the last-price annotation.
        /// The anchor is reset to the default only when the mode actually changed.
        /// </summary>
        private void SetComparisonSymbolsCompareTypeAnnotations(ComparisonSymbolCompareMode compareTypeMode)
        {
            ComparisonSymbolState.SetPriceModeChartStyles(ChartType, IsComparisonPercentageMode(),
                GetCurrentChartTypeLineWidth());

            var previousCompareMode = ComparisonSymbolState.Mode != compareTypeMode;
            ComparisonSymbolState.Mode = compareTypeMode;
            foreach (var enableSymbol in _enableComparisonDataSymbols)
            {
                UpdateComparisonSymbolCompareTypeAnnotation(enableSymbol);
                SetCurrentXForComparisonLabel(enableSymbol.Symbol);
            }
            SetCurrentXForPrimarySymbolLegend();
            SetLastPriceAnnotation(true);

            // update the selected anchor point only if previous ComparisonSymbolCompareMode state is different.
            if (previousCompareMode)
            {
                _comparisonAnchorPoint = null;
                SetComparisonAnchorPointForDefault(true);
            }
        }

        /// <summary>
        /// Outside percentage mode any anchor is removed first. The default anchor is the first
        /// point of the price series; nothing is set when the series is empty or a manual anchor
        /// exists, or when the anchor is already at that X.
        /// </summary>
        private void SetComparisonAnchorPointForDefault(bool render = false)
        {
            if (ComparisonSymbolState.Mode != ComparisonSymbolCompareMode.Percentage)
            {
                RemoveSelectedComparisonAnchorPoint();
            }

            var dataPoint = _priceSeries.Points.FirstOrDefault();
            if (dataPoint == null || ComparisonSymbolState.ManualSelectedAnchorPoint != null)
            {
                return;
            }

            if (_comparisonAnchorPoint != null && _comparisonAnchorPoint.XValue == dataPoint.XValue)
            {
                return;
            }

            var defaultPoint = GetDataPoint(dataPoint.XValue);
            // A different anchor is removed before the default is assigned; rendering with a reset
            // recheck counter happens only when render is true.
            if (_comparisonAnchorPoint != null && _comparisonAnchorPoint.XValue != dataPoint.XValue)
            {
                RemoveSelectedComparisonAnchorPoint();
            }
            _comparisonAnchorPoint = defaultPoint;
            if (render)
            {
                _recheckComparisonSymbolCount = 0;
                RenderUpdateComparisonDataAnchorPoint(_comparisonAnchorPoint);
            }
        }

        /// <summary>
        /// Finds the comparison point at the given X rounded to a whole number, using banker's
        /// rounding: 12.6 matches 13 and 12.5 matches 12. With no match the series' last point is
        /// returned, and null only when the series has no points.
        /// </summary>
        private TIDataPoint GetChartComparisonDataPoint(string symbol, double xValue)
        {
            var comparisonSeries = GetComparisonSeriesForSymbol(symbol);
            if (comparisonSeries.HasPoints())
            {
                foreach (TIDataPoint point in comparisonSeries.Points.OfType<TIDataPoint>().ToList())
                {
                    if (point.XValue == Math.Round(xValue, 0))
                    {
                        return point;
                    }
                }

                // no exact match, fall back to the last point of the series
                return (TIDataPoint)comparisonSeries.Points[comparisonSeries.Points.Count - 1];
            }
            return null;
        }
        #endregion
    }
}
