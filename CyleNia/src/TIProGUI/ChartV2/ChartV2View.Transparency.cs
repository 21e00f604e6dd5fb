/*
 * Fits the chart view's header, toolbar, tool rail and bottom band to the control's current size
 * and to the compact setting. ApplyResponsiveLayout first decides mini mode, then FitHeader and
 * FitToolbar each try numbered shrink steps: apply a step, invalidate and measure the panel at
 * unlimited width, and stop at the first step whose natural width fits. Entering mini mode moves
 * the menu button and some toolbar controls into MiniTools, and _toolbarIndex records their
 * toolbar positions so they can be put back. The Compact and CompactRows setters change shared
 * flags, reapply resources and fonts, relayout, then raise StateChanged.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2 {
	public partial class ChartV2View {
		/// <summary>
		/// Relays out the whole view. SetMini runs first because PlaceCompactTools, FitHeader and
		/// the toolbar branch all read MiniHeader.
		/// </summary>
		public void ApplyResponsiveLayout() {
			// Does nothing after disposal or before the control has a real size, since every fit
			// below compares against ActualWidth and ActualHeight.
			if (_disposed || ActualWidth < 1 || ActualHeight < 1)
				return;
			bool compactVertical = ActualHeight < TallHeader;
			// && binds tighter than ||, so mini mode applies when the view is compact without the
			// extra rows, or when it is too short or too narrow. For example, compact with
			// CompactRows on stays out of mini mode unless a size limit trips.
			SetMini(_compact && !_compactRows || ActualHeight < MiniHeight || ActualWidth < MiniWidth);
			PlaceCompactTools();
			FitHeader(compactVertical);
			// In mini mode the toolbar band is collapsed, so it is not fitted. The read button
			// then depends only on the offer, and the menu's read row is hidden.
			if (!MiniHeader) {
				FitToolbar();
			} else {
				ReadChartButton.Visibility = ReadChartOffered ? Visibility.Visible : Visibility.Collapsed;
				MoreReadRow.Visibility = Visibility.Collapsed;
			}
			// IndicatorsButton's visibility was just set by the toolbar step FitToolbar settled
			// on. The extra tools button is hidden only when the full toolbar still shows that
			// button.
			bool toolsAll = !MiniHeader && IndicatorsButton.Visibility == Visibility.Visible;
			MoreToolButtons.Visibility = toolsAll ? Visibility.Collapsed : Visibility.Visible;
			ChartV2ToolRail.Visibility = _showDrawingTools && ActualWidth >= RailMinWidth
				? Visibility.Visible : Visibility.Collapsed;
			ApplyBottomBand();
			PlaceStockPanel();
		}

		private void ApplyBottomBand() {
			// A null alert state counts as no ticker. The band also needs at least
			// BottomBandMinHeight of room.
			bool showBand = _alertState != null && _alertState.TickerVisible;
			BottomBand.Visibility = showBand && ActualHeight >= BottomBandMinHeight
				? Visibility.Visible : Visibility.Collapsed;
			// Reapplies the status text that is already shown, after the band's visibility has
			// changed.
			SetStatus(StatusText.Text);
		}

		/// <summary>
		/// Marks every UIElement in the subtree for remeasure, so the next Measure call recomputes
		/// DesiredSize from the sizes just changed instead of returning a cached result.
		/// </summary>
		private static void InvalidateTree(DependencyObject root) {
			if (root is UIElement element)
				element.InvalidateMeasure();
			for (int count = VisualTreeHelper.GetChildrenCount(root), i = 0; i < count; i++)
				InvalidateTree(VisualTreeHelper.GetChild(root, i));
		}

		// ---- Mini header -------------------------------------------
		private void SetMini(bool mini) {
			// Returning early means the moves below run only on a real switch, so button positions
			// are never recorded twice.
			if (mini == MiniHeader)
				return;
			MiniHeader = mini;
			ToolbarBand.Visibility = mini ? Visibility.Collapsed : Visibility.Visible;
			MiniTools.Visibility = mini ? Visibility.Visible : Visibility.Collapsed;
			// Move the whole menu button between the docks, preserving its click handling.
			if (_moreButton != null) {
				StackPanel from = mini ? ToolbarEnd : MiniTools;
				Panel to = mini ? MiniTools : ToolbarEnd;
				from.Children.Remove(_moreButton);
				// The Contains check keeps the button from being added a second time if it is
				// already in the target dock.
				if (!to.Children.Contains(_moreButton))
					to.Children.Add(_moreButton);
			}
			if (mini) {
				RsBox.Visibility = Visibility.Visible;
				// Both on-bar flags are set before SyncTradeRsBox reads them.
				_tradeRsOnBar = _autoTradeOnBar = true;
				SyncTradeRsBox();
				// Slots 1 to 3 are clamped to MiniTools' count, so each button lands after
				// whatever is already there.
				KeepInMini(RsBox, 1);
				KeepInMini(AutoTradeButton, 2);
				KeepInMini(ReadChartButton, 3);
			} else {
				// Controls are restored in the reverse of their removal order, so each saved index
				// meets the row in the same state it was recorded in. RsBox's index was taken with
				// the full row, and ReadChartButton's index was taken after the other two had
				// already been removed.
				KeepInMini(ReadChartButton, -1);
				KeepInMini(AutoTradeButton, -1);
				KeepInMini(RsBox, -1);
			}
		}

		/// <summary>
		/// A miniIndex of zero or more moves the button from ToolbarRow into MiniTools at that
		/// slot. A negative miniIndex moves it back.
		/// </summary>
		private void KeepInMini(UIElement button, int miniIndex) {
			if (button == null)
				return;
			if (miniIndex >= 0) {
				// Only a button that is currently on the toolbar is moved, so its saved index is
				// always a real toolbar position.
				if (!ToolbarRow.Children.Contains(button))
					return;
				_toolbarIndex[button] = ToolbarRow.Children.IndexOf(button);
				ToolbarRow.Children.Remove(button);
				MiniTools.Children.Insert(Math.Min(miniIndex, MiniTools.Children.Count), button);
				return;
			}
			if (!MiniTools.Children.Contains(button))
				return;
			MiniTools.Children.Remove(button);
			int toolbarIndex;
			// Without a saved index the button goes to the end. A saved index is clamped so that a
			// shorter row cannot throw.
			ToolbarRow.Children.Insert(_toolbarIndex.TryGetValue(button, out toolbarIndex)
				? Math.Min(toolbarIndex, ToolbarRow.Children.Count) : ToolbarRow.Children.Count, button);
		}

		/// <summary>
		/// Step 0 is the fullest layout. Each later step gives up more. If no step fits, the loop
		/// ends at steps + 1 with the last step still applied, and HeaderStep is clamped back to
		/// steps.
		/// </summary>
		private void FitHeader(bool compactVertical) {
			int steps = _compact ? CompactSteps : MiniHeader ? MiniSteps : HeaderSteps;
			int step = 0;
			for (; step <= steps; step++) {
				if (_compact)
					ApplyCompactStep(step);
				else if (MiniHeader)
					ApplyMiniStep(step);
				else
					ApplyHeaderStep(step, compactVertical);
				ApplySurfChip(step);
				InvalidateTree(HeaderGrid);
				HeaderGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				// The band padding is read after the step runs, because ApplyHeaderStep and
				// ApplyMiniStep set it.
				double available = ActualWidth - ChartV2HeaderBand.Padding.Left - ChartV2HeaderBand.Padding.Right;
				// At step 0, a visible surf chip that FitSurfChip can make fit ends the search
				// without dropping any header content.
				if (HeaderGrid.DesiredSize.Width <= available
					|| step == 0 && SurfChip.Visibility == Visibility.Visible && FitSurfChip(available))
					break;
				// Outside mini mode, step 0 first retries without the volume block before moving
				// on to step 1. Step 1 hides that block anyway.
				if (step == 0 && !MiniHeader && VolumeBlock.Visibility == Visibility.Visible) {
					VolumeBlock.Visibility = Visibility.Collapsed;
					InvalidateTree(HeaderGrid);
					HeaderGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
					if (HeaderGrid.DesiredSize.Width <= available)
						break;
				}
			}
			HeaderStep = Math.Min(step, steps);
		}

		/// <summary>
		/// Mini steps: step 1 hides the change figure, step 2 hides the status, and step 3 narrows
		/// the symbol box from 96 to 72.
		/// </summary>
		private void ApplyMiniStep(int step) {
			Visibility show = Visibility.Visible;
			Visibility hide = Visibility.Collapsed;
			UndoCompactHeader();
			HideStackedName();
			Divider2.Visibility = Divider1.Visibility = NameBlock.Visibility = LogoGap.Visibility
				= LogoTile.Visibility = VolumeBlock.Visibility = RelVolBlock.Visibility = hide;
			TextBlock labelLast = LastLabel, labelChange = ChangeLabel, labelRel = RelVolLabel;
			ChangeDollars.Visibility = VolumeLabel.Visibility = LiveText.Visibility = AsOfText.Visibility
				= labelRel.Visibility = labelChange.Visibility = labelLast.Visibility = hide;
			OpenChangeBlock.Visibility = hide;
			ChangeBlock.Visibility = step >= 1 ? hide : show;
			StatusBlock.Visibility = step >= 2 ? hide : show;
			SymbolBox.FontSize = Px(14);
			SymbolBlock.Width = WholePx(step >= 3 ? 72 : 96);
			SymbolBlock.Height = WholePx(28);
			LastText.FontSize = Px(16);
			ChangePercent.FontSize = Px(12);
			ChangePercent.Margin = new Thickness(0);
			ChangeRow.Margin = new Thickness(0);
			// NaN restores automatic height, undoing the fixed cell heights that ApplyHeaderStep
			// sets.
			LastFlash.Height = ChangeRow.Height = OpenChangeRow.Height = RelVolBox.Height = VolumeBox.Height = double.NaN;
			LastLabel.Height = ChangeLabel.Height = OpenChangeLabel.Height = RelVolLabel.Height = VolumeLabel.Height = double.NaN;
			LastBlock.Margin = new Thickness(WholePx(12), 0, 0, 0);
			ChangeBlock.Margin = new Thickness(WholePx(10), 0, 0, 0);
			StatusBlock.Margin = new Thickness(WholePx(8), 0, 0, 0);
			ChartV2HeaderBand.Padding = new Thickness(8, 4, 8, 4);
			ChartV2HeaderBand.MinHeight = 0;
			LastText.Margin = new Thickness(0);
			ReserveCells();
		}

		/// <summary>
		/// Header steps: step 1 drops status, volume and open change; step 2 drops relative volume;
		/// step 3 drops the name; step 4 condenses; step 5 shrinks fonts and drops the logo; step 6
		/// drops the change block.
		/// </summary>
		private void ApplyHeaderStep(int step, bool compactVertical) {
			// A short control uses the condensed sizes from step 0 on.
			bool comfortableName = step >= 4 || compactVertical;
			Visibility show = Visibility.Visible;
			Visibility hide = Visibility.Collapsed;
			UndoCompactHeader();
			AsOfText.Visibility = LiveText.Visibility = show;
			ChangeDollars.Visibility = show;
			StatusBlock.Margin = new Thickness(WholePx(20), 0, 0, 0);
			SymbolBox.SetResourceReference(Control.FontSizeProperty, "Cv.Font18");
			StatusBlock.Visibility = step < 1 ? show : hide;
			RelVolBlock.Visibility = Divider2.Visibility = step < 2 ? show : hide;
			VolumeBlock.Visibility = step < 1 ? show : hide;
			NameBlock.Visibility = step < 3 ? show : hide;
			TextBlock labelLast = LastLabel, labelChange = ChangeLabel, labelOpen = OpenChangeLabel;
			RelVolLabel.Visibility = VolumeLabel.Visibility = labelOpen.Visibility = labelChange.Visibility
				= labelLast.Visibility = comfortableName ? hide : show;
			OpenChangeBlock.Visibility = step < 1 ? show : hide;
			// The last price is 26 normally, 22 when condensed, and 18 from step 5.
			LastText.FontSize = Px(comfortableName ? step >= 5 ? 18 : 22 : 26);
			ChangeDollars.FontSize = ChangePercent.FontSize = Px(comfortableName ? step >= 5 ? 13 : 15 : 16);
			// The normal row carries a small row gap. Condensed/vertical rows already do the work with a smaller font.
			double gap = comfortableName ? 0 : 2.5;
			OpenDollars.Margin = ChangeDollars.Margin = new Thickness(0, 0, 0, gap);
			// The gap is 30% of the change font, rounded, so a font of 16 gives 4.8, which rounds
			// to 5.
			ChangePercent.Margin = new Thickness(Math.Round(ChangeDollars.FontSize * 0.3), 0, 0, gap);
			ChangeRow.Margin = new Thickness(0);
			OpenDollars.FontSize = OpenPercent.FontSize = ChangeDollars.FontSize;
			OpenPercent.Margin = ChangePercent.Margin;
			OpenChangeRow.Margin = ChangeRow.Margin;
			OpenChangeBlock.Margin = new Thickness(comfortableName ? 10 : 14, 0, 0, 0);
			// A 26 font gives Math.Round(22.1) = 22, the height shared by all value cells.
			double cellHeight = Math.Round(LastText.FontSize * 0.85);
			LastFlash.Height = ChangeRow.Height = OpenChangeRow.Height = RelVolBox.Height = VolumeBox.Height = cellHeight;
			LastLabel.Height = ChangeLabel.Height = OpenChangeLabel.Height = RelVolLabel.Height = VolumeLabel.Height = comfortableName
				? double.NaN : WholePx(19);
			LastText.Margin = new Thickness(0, 0, 0, comfortableName ? 0 : 1);
			RelVolText.FontSize = VolumeText.FontSize = Px(comfortableName ? 15 : 18);
			LogoTile.Visibility = LogoGap.Visibility = step >= 5 ? hide : show;
			LogoTile.Width = LogoTile.Height = WholePx(34);
			NameText.MaxWidth = WholePx(300);
			// Step 6 also takes the change figure before the last price.
			ChangeBlock.Visibility = Divider1.Visibility = step >= 6 ? hide : show;
			Divider1.Margin = new Thickness(comfortableName ? 12 : 22, 0, comfortableName ? 12 : 22, 0);
			Divider1.Height = Divider2.Height = WholePx(comfortableName ? 28 : 38);
			ChangeBlock.Margin = new Thickness(comfortableName ? 14 : 28, 0, 0, 0);
			LastBlock.Margin = new Thickness(step >= 6 ? 12 : 0, 0, 0, 0);
			ChartV2HeaderBand.Padding = comfortableName ? new Thickness(12, 3, 12, 3) : new Thickness(16, 3, 16, 3);
			ChartV2HeaderBand.MinHeight = comfortableName ? 0 : WholePx(HeaderBandMinHeight);
			SymbolBlock.Width = WholePx(step >= 6 ? 100 : 118);
			SymbolBlock.Height = WholePx(compactVertical ? 32 : 36);
			ReserveCells();
			// Runs last, because it measures LastBlock and ChangeGroup after this step has sized
			// them.
			PlaceStackedName(step, comfortableName, cellHeight);
		}

		/// <summary>
		/// Puts the company name in a small line above the value cells, and only for condensed
		/// steps 3 to 5 with a non-empty name. Step 3 hides the normal name block.
		/// </summary>
		private void PlaceStackedName(int step, bool compact, double valueRow) {
			HideStackedName();
			string name = NameText.Text;
			if (!compact || step < 3 || step >= 6 || string.IsNullOrEmpty(name))
				return;
			double fontSize = Px(10);
			// The free row is the symbol block's height minus the value row. For example, 36 minus
			// 19 leaves 17.
			double rowHeight = Math.Floor(SymbolBlock.Height - valueRow);
			// Gives up when that row is shorter than 1.2 times the font size, rounded up.
			if (rowHeight < Math.Ceiling(fontSize * 1.2))
				return;
			Size infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
			InvalidateTree(LastBlock);
			InvalidateTree(ChangeGroup);
			LastBlock.Measure(infinite);
			ChangeGroup.Measure(infinite);
			StackPanel first = LastBlock, second = ChangeGroup;
			NameOver.Text = name;
			NameOver.ToolTip = name;
			NameOver.FontSize = fontSize;
			NameOver.Height = NameOver.LineHeight = rowHeight;
			// The name is kept no wider than the two value blocks together.
			NameOver.MaxWidth = Math.Max(0, first.DesiredSize.Width + second.DesiredSize.Width);
			NameOver.Visibility = Visibility.Visible;
			// Bottom alignment leaves the free row above the blocks for the name.
			second.VerticalAlignment = first.VerticalAlignment = VerticalAlignment.Bottom;
		}

		/// <summary>
		/// Each step calls this first, so a name placed by an earlier step never lingers.
		/// </summary>
		private void HideStackedName() {
			NameOver.Visibility = Visibility.Collapsed;
			StackPanel first = LastBlock, second = ChangeGroup;
			second.VerticalAlignment = first.VerticalAlignment = VerticalAlignment.Center;
		}

		/// <summary>
		/// Uses the same fitting pattern as FitHeader. If no step fits, the last step stays applied
		/// and ToolbarStep is clamped.
		/// </summary>
		private void FitToolbar() {
			int step = 0;
			for (; step <= ToolbarSteps; step++) {
				ApplyToolbarStep(step);
				InvalidateTree(ToolbarRow);
				ToolbarRow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				ToolbarEnd.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
				// The trailing group's width and left margin are only subtracted when it holds any
				// children.
				double available = ActualWidth
					- ToolbarBand.Padding.Left - ToolbarBand.Padding.Right
					- (ToolbarEnd.Children.Count > 0 ? ToolbarEnd.DesiredSize.Width + ToolbarEnd.Margin.Left : 0);
				if (ToolbarRow.DesiredSize.Width <= available)
					break;
			}
			ToolbarStep = Math.Min(step, ToolbarSteps);
		}

		/// <summary>
		/// OnBar decides, for each step, which items stay on the bar.
		/// </summary>
		private void ApplyToolbarStep(int step) {
			bool wheel = OnBar(step, ToolbarItem.Wheel), trade = OnBar(step, ToolbarItem.TradeRs);
			bool rs = OnBar(step, ToolbarItem.Rs), trend = OnBar(step, ToolbarItem.Trend);
			bool vwap = OnBar(step, ToolbarItem.Vwap), poc = OnBar(step, ToolbarItem.Poc);
			bool ai = OnBar(step, ToolbarItem.Ai), alerts = OnBar(step, ToolbarItem.Alerts);
			bool draw = OnBar(step, ToolbarItem.Draw), pip = OnBar(step, ToolbarItem.Pip);
			bool sessions = OnBar(step, ToolbarItem.Sessions), tabs = OnBar(step, ToolbarItem.Tabs);
			bool indicators = OnBar(step, ToolbarItem.Indicators), candles = OnBar(step, ToolbarItem.Candles);
			Visibility shown = Visibility.Visible, hidden = Visibility.Collapsed;
			PocBox.Visibility = poc ? shown : hidden;
			VwapBox.Visibility = vwap ? shown : hidden;
			TrendBox.Visibility = trend ? shown : hidden;
			RsBox.Visibility = rs ? shown : hidden;
			_tradeRsOnBar = trade;
			_autoTradeOnBar = wheel;
			SyncTradeRsBox();
			AiOnlyBox.Visibility = ai ? shown : hidden;
			_aiOnBar = ai;
			ApplyAiStepVisibility();
			PipBox.Visibility = pip ? shown : hidden;
			DrawBox.Visibility = draw ? shown : hidden;
			AlertsBox.Visibility = alerts ? shown : hidden;
			PreBox.Visibility = PostBox.Visibility = SessionToggle.Visibility = sessions ? shown : hidden;
			TimeframeBar.Visibility = tabs ? shown : hidden;
			TfDropButton.Visibility = tabs ? hidden : shown;
			IndicatorsButton.Visibility = indicators ? shown : hidden;
			CandleButton.Visibility = candles ? shown : hidden;
			// The 3D toggle is only shown when the candle button is.
			bool threeD = candles && OnBar(step, ToolbarItem.ThreeD);
			Chart3DBox.Visibility = threeD ? shown : hidden;
			bool readButton = OnBar(step, ToolbarItem.Read);
			bool readOffered = ReadChartOffered;
			// When the chart read is offered, it appears either as a bar button or as a menu row,
			// never both.
			ReadChartButton.Visibility = readOffered && readButton ? shown : hidden;
			MoreReadRow.Visibility = readOffered && !readButton ? shown : hidden;
			// The dropped group's split goes with it, or a doubled divider stands proud where nothing sits beside it.
			ToolbarDivider1.Visibility = candles || indicators ? shown : hidden;
			ToolbarDivider2.Visibility = sessions ? shown : hidden;
			ToolbarDivider3.Visibility = threeD || pip || draw || alerts || ai ? shown : hidden;
			ToolbarDivider4.Visibility = poc || vwap || trend || rs || trade ? shown : hidden;
		}

		// ---- Compact header ------------------------------------------
		public bool Compact {
			get { return _compact; }
			// Setting the same value again does nothing.
			set {
				if (_compact == value)
					return;
				_compact = value;
				ApplyCompact();
				// The menu checkbox must not contradict the current state.
				if (MoreCompactBox != null && MoreCompactBox.IsChecked != value)
					MoreCompactBox.IsChecked = value;
				// Raised only after the layout and the checkbox reflect the new value.
				StateChanged?.Invoke();
			}
		}

		public bool CompactRows {
			get { return _compactRows; }
			// The glyph is updated before the relayout, because CompactRows feeds the mini-mode
			// decision.
			set {
				if (_compactRows == value)
					return;
				_compactRows = value;
				ShowCompactRowsButton();
				ApplyResponsiveLayout();
				StateChanged?.Invoke();
			}
		}

		/// <summary>
		/// Writes the fields directly instead of through the setters, so no StateChanged fires
		/// while initialising.
		/// </summary>
		private void InitCompact(bool compact, bool rows) {
			_compact = compact;
			_compactRows = rows;
			MoreCompactBox.IsChecked = compact;
			// The checkbox goes through the Compact setter. The setter's IsChecked comparison then
			// finds nothing to change.
			MoreCompactBox.Click += delegate { Compact = MoreCompactBox.IsChecked == true; };
			_compactRowsGlyph = new System.Windows.Shapes.Path {
				Width = 12, Height = 8, Stretch = System.Windows.Media.Stretch.Uniform,
				StrokeThickness = 1.6, VerticalAlignment = VerticalAlignment.Center,
				StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
				StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
				StrokeLineJoin = System.Windows.Media.PenLineJoin.Round
			};
			_compactRowsGlyph.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "TextMutedBrush");
			_compactRowsButton = new Button {
				Content = _compactRowsGlyph, Style = (Style) FindResource("Cv.TextButton"),
				VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0)
			};
			AutomationProperties.SetAutomationId(_compactRowsButton, "CompactRowsButton");
			_compactRowsButton.Click += delegate { CompactRows = !_compactRows; };
			// Placed right after MiniTfButton. If that button is missing, IndexOf gives -1 and the
			// button goes to slot 0.
			MiniTools.Children.Insert(MiniTools.Children.IndexOf(MiniTfButton) + 1, _compactRowsButton);
			ShowCompactRowsButton();
			ApplyCompact();
		}

		private void ShowCompactRowsButton() {
			if (_compactRowsButton == null)
				return;
			// One chevron path when the extra rows are shown and the mirrored path when they are
			// hidden, matching the tooltip below.
			_compactRowsGlyph.Data = System.Windows.Media.Geometry.Parse(_compactRows ? "M1,7 L6,2 L11,7" : "M1,2 L6,7 L11,2");
			_compactRowsButton.ToolTip = _compactRows
				? "Hide the toolbar and the stock panel: the chart has their room"
				: "Show the toolbar and the stock panel under this row";
		}

		private void PlaceCompactTools() {
			if (_compactRowsButton == null)
				return;
			_compactRowsButton.Visibility = _compact ? Visibility.Visible : Visibility.Collapsed;
			// MiniTools hosts the compact rows button, so it also stays visible in compact mode
			// outside mini mode.
			MiniTools.Visibility = _compact || MiniHeader ? Visibility.Visible : Visibility.Collapsed;
			MiniTfButton.Visibility = MiniHeader ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Each of these properties builds a new array on every read.
		/// </summary>
		private TextBlock[] HeaderFigures { get { return new TextBlock[] { ChangeDollars, ChangePercent, OpenDollars, OpenPercent, RelVolText, VolumeText }; } }
		private TextBlock[] HeaderLabels { get { return new TextBlock[] { LastLabel, ChangeLabel, OpenChangeLabel, RelVolLabel, VolumeLabel }; } }
		private StackPanel[] HeaderBlocks { get { return new StackPanel[] { LastBlock, ChangeBlock, OpenChangeBlock, RelVolBlock, VolumeBlock }; } }
		private Border[] ToolbarDividers { get { return new Border[] { ToolbarDivider1, ToolbarDivider2, ToolbarDivider3, ToolbarDivider4 }; } }

		/// <summary>
		/// Swaps theme resources, fonts and paddings for compact or normal mode, then relays out
		/// because every measured width has changed.
		/// </summary>
		private void ApplyCompact() {
			CyleNia.TIProGUI.ModernTheme.ModernCompact.Apply(Resources, _compact);
			SetResourceReference(FontFamilyProperty, _compact ? "WordFontFamily" : "AppFontFamily");
			// In compact mode the figures take the number font. ClearValue returns them to the
			// inherited font.
			foreach (TextBlock t in HeaderFigures)
				if (_compact)
					t.SetResourceReference(TextBlock.FontFamilyProperty, "NumberFontFamily");
				else
					t.ClearValue(TextBlock.FontFamilyProperty);
			if (_compact)
				LastText.SetResourceReference(TextBlock.FontFamilyProperty, "AppFontFamily");
			else
				LastText.ClearValue(TextBlock.FontFamilyProperty);
			// Clearing lets the symbol box inherit the view's font family set just above.
			SymbolBox.ClearValue(Control.FontFamilyProperty);
			// Stored in the view's resources, where Cv.ToolPadding is looked up.
			Resources["Cv.ToolPadding"] = _compact ? new Thickness(6, 2, 6, 2) : new Thickness(9, 4, 9, 4);
			ApplyFontSizes();
			ToolbarBand.Padding = _compact ? new Thickness(8, 1, 8, 1) : new Thickness(12, 3, 12, 3);
			foreach (Border divider in ToolbarDividers) {
				divider.Height = _compact ? WholePx(14) : 22;
				divider.Margin = _compact ? new Thickness(WholePx(6), 0, WholePx(6), 0) : new Thickness(10, 0, 10, 0);
			}
			foreach (CheckBox label in new CheckBox[] { PreBox, PostBox })
				if (_compact)
					label.Width = WholePx(28);
				else
					label.ClearValue(FrameworkElement.WidthProperty);
			if (_moreButton != null)
				_moreButton.Padding = _compact ? new Thickness(7, 0, 7, 0) : new Thickness(9, 2, 9, 2);
			if (_stockPanel != null)
				_stockPanel.Compact = _compact;
			// The canvas and picture-in-picture view redraw with the swapped resources before the
			// relayout.
			_canvas.RefreshTheme();
			if (_pip != null)
				_pip.RefreshTheme();
			ApplyResponsiveLayout();
		}

		/// <summary>
		/// Inline mode turns each header block horizontal, so the label sits left of its value in a
		/// smaller font and the exchange text's container is hidden. Stacked mode restores the
		/// label font resource and a negative top margin.
		/// </summary>
		private void SetInlineLabels(bool inline) {
			foreach (StackPanel block in HeaderBlocks)
				block.Orientation = inline ? Orientation.Horizontal : Orientation.Vertical;
			foreach (TextBlock label in HeaderLabels) {
				if (inline) {
					label.FontSize = Px(9);
					label.Margin = new Thickness(0, 0, WholePx(5), 0);
					label.VerticalAlignment = VerticalAlignment.Center;
				} else {
					label.SetResourceReference(TextBlock.FontSizeProperty, "Cv.Font10");
					label.Margin = new Thickness(0, -3.5, 0, 0);
					label.ClearValue(FrameworkElement.VerticalAlignmentProperty);
				}
			}
			((FrameworkElement) ExchangeText.Parent).Visibility = inline ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
