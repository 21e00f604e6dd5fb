/*
 * Handles the top list window's UI events. Dialog results for a historical time or a record count
 * are stored in fields, and then a new data request is made. Grid row, paint and resize events
 * keep the selection and layout state up to date. onAccountStatusChanged is the shared point that
 * decides, for active demo accounts, whether the marketing panel shows and which live menu item
 * stays checked. The form also acts as a Surfer source by exposing its bound rows, symbol-based
 * selection and title, and it can swap its grid for a Chromium treemap with an optional auto
 * profit/loss control.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Authentication;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Surfer;

namespace CyleNia.TIProGUI
{
	public partial class TopListForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, TopListRequest.Listener, Surfer.Surfable, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies, ITreemapSource
	{
		/// <summary>
		/// Only an OK result from the historical time dialog changes anything; cancelling leaves
		/// the current mode and time untouched.
		/// </summary>
		void timeFrame_FormClosing(object sender, FormClosingEventArgs e)
		{
			TopListHistoricalTimeFrame timeFrame = (TopListHistoricalTimeFrame)sender;
			bool result = timeFrame.isOK;
			if (result)
			{
				useHistoricalDateToolStripMenuItem.Checked = true;
				liveAlwaysToolStripMenuItem.Checked = false;
				liveDuringMarketHoursToolStripMenuItem.Checked = false;
				DateTime historicalDateTime = timeFrame.getDateTimeValue();
				// These two steps truncate to the whole minute, for example 10:15:42.731 becomes
				// 10:15:42.000 and then 10:15:00.000.
				historicalDateTime = historicalDateTime.AddMilliseconds(-historicalDateTime.Millisecond);
				historicalDateTime = historicalDateTime.AddSeconds(-historicalDateTime.Second);
				// Set before ReRequestData is called, so the request made there can read the new
				// time.
				_lastHistoricalTime = historicalDateTime;
				ReRequestData();
				// On a demo account the flag is raised and onAccountStatusChanged runs; if the
				// account is active, it shows the marketing panel and re-checks a live menu item
				// in place of the ones just cleared.
				if (_connectionMaster.LoginManager.IsDemo)
				{
					if (result)
					{
						_historyErrorOnDemo = true;
						onAccountStatusChanged();
					}
				}
			}
		}

		void historyRecords_FormClosing(object sender, FormClosingEventArgs e)
		{
			TopListHistoryRecords form = (TopListHistoryRecords)sender;
			if (form.isOK)
			{
				_recordCount = form.getMaxRecords();
				ReRequestData();
			}
		}

		/// <summary>
		/// Records the row as the current and most recent data. RowIndex -1 is skipped because it
		/// is not a data row.
		/// </summary>
		void dataGridView1_RowEnter(object sender, DataGridViewCellEventArgs e)
		{
			int rowIndex = e.RowIndex;
			if (rowIndex != -1)
			{
				_mostRecentRowIndex = rowIndex;
				// Indexes _boundList with the grid's row index, so the grid rows must stay in the
				// same order as _boundList.
				_mostRecentRowData = _boundList[rowIndex];
				_currentRowData = _boundList[rowIndex];

				// Linking is sent only when the option is on, the grid has focus and an up/down
				// key is held, so moving through rows with the keyboard updates linked windows.
				if (GuiEnvironment.IntegrationSupportUpDownKeys && dataGridView1.Focused)
				{
					if (UpDownKeys.IsHeld())
					{
						SendToExternalLinking(_mostRecentRowData, false);
					}
				}
			}
		}

		/// <summary>
		/// Returns to the live mode the user last chose by calling the matching menu handler
		/// directly with a null sender.
		/// </summary>
		void lblGoBack_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			hideMarketingPanel();
			if (_selectedLiveAlways)
			{
				liveAlwaysToolStripMenuItem_Click(null, new EventArgs());
				return;
			}
			liveDuringMarketHoursToolStripMenuItem_Click(null, new EventArgs());
		}

		void linkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			string url = e.Link.LinkData as string;
			Process.Start(url);
		}

		/// <summary>
		/// Does nothing unless the account is active. A demo account with a history error or
		/// historical mode checked gets the panel and a restored live menu check. Any other case
		/// hides the panel and clears both live checks while historical mode is checked.
		/// </summary>
		public void onAccountStatusChanged()
		{
			if (_connectionMaster.LoginManager.AccountStatus != AccountStatus.Active) return;
			if ((_connectionMaster.LoginManager.IsDemo && _historyErrorOnDemo) || (_connectionMaster.LoginManager.IsDemo && useHistoricalDateToolStripMenuItem.Checked))
			{
				showMarketingPanel();
				if (_selectedLiveAlways)
				{
					liveAlwaysToolStripMenuItem.Checked = true;
					liveDuringMarketHoursToolStripMenuItem.Checked = false;
				}
				else
				{
					liveAlwaysToolStripMenuItem.Checked = false;
					liveDuringMarketHoursToolStripMenuItem.Checked = true;
				}
			}
			else
			{
				hideMarketingPanel();
				if (useHistoricalDateToolStripMenuItem.Checked)
				{
					liveAlwaysToolStripMenuItem.Checked = false;
					liveDuringMarketHoursToolStripMenuItem.Checked = false;
				}
			}
		}

		private void showMarketingPanel()
		{
			// Brought to the front before showing, so the panel covers the grid and the treemap.
			pnlMarketing.BringToFront();
			pnlMarketing.Visible = true;
			linkLabel.Visible = true;
		}

		private void hideMarketingPanel()
		{
			pnlMarketing.Visible = false;
			pnlMarketing.SendToBack();
		}

		/// <summary>
		/// Defers font selection by 500 ms after the form first appears. RunEvent stops the timer
		/// on its first tick, so it runs once.
		/// </summary>
		void TopListForm_Shown(object sender, EventArgs e)
		{
			timer.Interval = 500;
			timer.Tick += RunEvent;
			timer.Start();
		}

		void RunEvent(object sender, EventArgs e)
		{
			timer.Stop();
			selectTheFont();
		}

		void TopListForm_VisibleChanged(object sender, EventArgs e)
		{
			// The global flag is reset when used, so only the first form made visible after the
			// main menu click is placed at the opening position.
			if (Visible && GuiEnvironment.CLICKED_MAIN_FORM_MENU)
			{
				GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
				GuiEnvironment.SetWindowOpeningPosition(this, null);
			}
		}

		/// <summary>
		/// Implement the Surfer.Surfable interface
		/// </summary>
		/// <returns>The first rows in the table, at most total of them.  If there are fewer available then fewer will be returned.</returns>
		public List<RowData> Surf(int total)
		{
			// Walks the grid in display order and skips rows with no RowData bound. It stops as
			// soon as the count reaches total.
			List<RowData> result = new List<RowData>();
			foreach (DataGridViewRow row in dataGridView1.Rows)
			{
				RowData rowData = row.DataBoundItem as RowData;
				if (null != rowData)
				{
					result.Add(rowData);
				}
				if (result.Count >= total)
				{
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Selects every grid row whose symbol equals that of rowData, using "" when a symbol is
		/// missing, and marks each of its cells as selected too.
		/// </summary>
		public void SelectItem(RowData rowData)
		{
			dataGridView1.ClearSelection();
			String symbol = CommonAlertFields.GetSymbol(rowData, "");
			foreach (DataGridViewRow row in dataGridView1.Rows)
			{
				RowData rowData2 = row.DataBoundItem as RowData;
				if (null != rowData2)
				{                    
					String symbol2 = CommonAlertFields.GetSymbol(rowData2, "");
					if (symbol == symbol2)
					{
						row.Selected = true;
						foreach (DataGridViewCell cell in row.Cells)
						{
							cell.Selected = true;
						}
					}
				}
			}
			int selectedCells = dataGridView1.SelectedCells.Count;
			int selectedRows = dataGridView1.SelectedRows.Count;
		}

		public void PostSurfingLogic()
		{
			//This is just a reasonable place for the code.  The actual content is not supposed to be very important. 
		}

		public void AddDataRefreshedCallback(Action<Surfable> callback)
		{
			// Deduplicates, so a callback added twice is still called once per refresh.
			if (!_dataRefreshCallbacks.Contains(callback)) _dataRefreshCallbacks.Add(callback);
		}

		/// <summary>
		/// Implement the Surfer.Surfable interface
		/// </summary>
		//Not implemented.  We don't expect to ever alter the contents of the table without user interaction.  Most of the callbacks happen because we replaced the content, for example we just finished reading the query asked for by a new user interval or bitmask. 
		public void AddNewEventCallback(Action<Surfable, RowData> callback)
		{
		}

		/// <summary>
		/// Implement the Surfer.Surfable interface
		/// </summary>
		/// <returns>a normal surfable will always return Available</returns>
		public Surfer.SurfStatus SurfStatus()
		{
			return Surfer.SurfStatus.Available;
		}

		/// <summary>
		/// Implement the Surfer.Surfable interface
		/// </summary>
		public Control GetOwner()
		{
			return this;
		}

		/// <summary>
		/// Implement the Surfer.Surfable interface
		/// </summary>
		public string WindowTitle()
		{
			return Text;
		}

		public DataGridView GetDataGridView()
		{
			return dataGridView1;
		}

		void TopListForm_TextChanged(object sender, EventArgs e)
		{
			// When docked, the parent form's title follows this form's title.
			if (_dockPanelMode)
			{
				Form parentWindow = (Form)Parent;
				if (null != parentWindow) parentWindow.Text = Text;
			}
		}

		void realTimeStockRaceToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Opens a stock race on this form's config, sorted by delta value, with the selected
			// sort column's wire name or null if none is selected.
			GuiEnvironment.OpenRealTimeStockRace(true, false, false, _config, TopListSortType.DeltaValue, _selectedSortColumnInfo == null ? null : _selectedSortColumnInfo.WireName, null, this);
		}

		private void dataGridView1_ClientSizeChanged(object sender, EventArgs e)
		{
			// Single-symbol subscriptions are refreshed on resize only while not in historical
			// mode.
			if (!useHistoricalDateToolStripMenuItem.Checked) UpdateSingleSymbolSubscriptions();
		}

		private void dataGridView1_RowPostPaint(object sender, DataGridViewRowPostPaintEventArgs e)
		{
			// Set once any row has been painted; Paint and Resize read it to skip work before the
			// grid has shown data.
			_gridVisible = true;
		}

		private void dataGridView1_Paint(object sender, PaintEventArgs e)
		{
			// In Fill mode, after rows have painted, keepColumnWidth runs on every column inside a
			// suspended layout.
			if (dataGridView1.AutoSizeColumnsMode == DataGridViewAutoSizeColumnsMode.Fill && _gridVisible)
			{
				dataGridView1.SuspendLayout();
				foreach (Column c in dataGridView1.Columns) keepColumnWidth(c);
				dataGridView1.ResumeLayout();
			}
			// A one-time reset of row heights: auto-sizing is turned off, each row gets
			// DEFAULT_ROW_HEIGHT as its minimum, and the flag is cleared so later paints skip it.
			if (_adjustGridRowsHeight)
			{
				dataGridView1.SuspendLayout();
				dataGridView1.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
				foreach (DataGridViewRow row in dataGridView1.Rows)
				{
					row.MinimumHeight = DEFAULT_ROW_HEIGHT;
				}
				_adjustGridRowsHeight = false;
				dataGridView1.ResumeLayout();
			}
		}

		private void dataGridView1_Resize(object sender, EventArgs e)
		{
			// True only when the grid has painted rows and the left mouse button is held, as
			// during a drag-resize.
			_formresizing = _gridVisible && ((Control.MouseButtons & System.Windows.Forms.MouseButtons.Left) != 0);
		}

		public bool StrategyContainsPrivateList()
		{
			// The null-conditional passes null symbol lists when no cache manager exists for this
			// connection.
			List<SymbolListsCacheManager.SymbolListInfo> symbolLists = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster)?.GetSymbolLists();
			return HandlesStrategyUtils.StrategyConfigContainsPrivateList(_config, symbolLists);
		}

		private void showChromeDevToolsToolStripMenuItem_Click(object sender, EventArgs e)
		{
			_chromiumTreemapControl.ShowDevTools();
		}

		private void showTreemapToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Toggles the treemap. The top panel, font and control visibility are all re-applied
			// so they match the new mode.
			_useBrowserInterface = !_useBrowserInterface;
			showTreemapSortMenu.Checked = _useBrowserInterface;
			showTheTopPanel(showStrategiesStripMenuItem.Checked, showTreemapSortMenu.Checked);
			selectTheFont();
			ShowHideBrowserControl();
			contextMenuStrip1.Hide();
		}

		private void ShowHideBrowserControl()
		{
			// Only one of the grid and the treemap is visible at a time; the visible one is moved
			// to the front.
			if (_useBrowserInterface)
			{
				dataGridView1.Visible = false;
				_chromiumTreemapControl.Visible = true;

				_chromiumTreemapControl.BringToFront();
			}
			else
			{
				// hide the browser and show the data grid.
				dataGridView1.Visible = true;
				_chromiumTreemapControl.Visible = false;
				_chromiumTreemapControl.SendToBack();
			}
		}
		private void ShowHideAutoProfitLossControl()
		{
			// Created only when missing and placed in column 2, row 0 of the strategies panel.
			// When hidden it is removed and nulled, so the next show creates a new one.
			if (_showAutoProfitLossControl)
			{
				if (_autoProfitLossControl == null)
				{
					_autoProfitLossControl = new AutoProfitLossControl();
				}
				tableLayoutPanelStrategies.Controls.Add(_autoProfitLossControl, 2, 0);

				_autoProfitLossControl.Anchor = AnchorStyles.Top | AnchorStyles.Right;

				// The Chromium control uses this, if populated, to do Auto Profit/Loss calculations
				_chromiumTreemapControl.ProfitLossControl = _autoProfitLossControl;
				_chromiumTreemapControl.AutoProfitLossManagerEnabled = true;
			}
			else
			{
				tableLayoutPanelStrategies.Controls.Remove(_autoProfitLossControl);
				_autoProfitLossControl = null;
				_chromiumTreemapControl.ProfitLossControl = null;
				_chromiumTreemapControl.AutoProfitLossManagerEnabled = false;
			}
		}

		/// <summary>
		/// When the strategies panel is shown or hidden, the treemap's size is recomputed if the
		/// treemap is in use.
		/// </summary>
		private void tableLayoutPanelStrategies_VisibleChanged(object sender, EventArgs e)
		{
			if (_useBrowserInterface)
			{
				_chromiumTreemapControl.SetChartSize(true);
			}
		}

		private void chart1_VisibleChanged(object sender, EventArgs e)
		{
			// force the treemap to resize itself when we hide/show
			// the price chart at top of the treemap display.
			if (_useBrowserInterface)
			{
				_chromiumTreemapControl.SetChartSize(true);
			}
		}

		private void showAutoProfitLossControlToolStripMenuItem_Click(object sender, EventArgs e)
		{
			// Flips the flag first, because ShowHideAutoProfitLossControl reads it to decide
			// whether to add or remove the control.
			_showAutoProfitLossControl = !_showAutoProfitLossControl;

			ShowHideAutoProfitLossControl();
		}

		protected override void Dispose(bool disposing)
		{
			// Disposes the designer's component container before the base form disposes its
			// controls.
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
	}
}
