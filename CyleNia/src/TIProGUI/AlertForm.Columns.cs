/*
 * Connects the alert grid's columns to the live alert stream and to history requests, and builds
 * the column header menus. SetConfiguration starts an initial-history request and a streaming
 * request. The stream's config event installs columns, or, when the symbol column uses the
 * symbolplus format and lacks price fields, records the missing fields and restarts
 * SetConfiguration once so the server sends them. Every incoming batch of rows first passes
 * through each registered row data extension. RefreshColumns rebuilds all grid columns from
 * Columns, and both the symbol plus layout menu and the custom color dialog end by re-running it
 * or restyling rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.OddsMaker;
using CyleNia.XML;

namespace CyleNia.TIProGUI {
    public partial class AlertForm : Form, ISaveLayout, ICultureListener, IFont, IGrid, IRowSelect, IDemoMode, ICanConfigure, IChildable, IContextMenuStrip, ISnapToGrid, ISupportLimitedMode, IAccountStatusChanged, IClearData, IHoldOddsMakerConfig, ICanRefreshNow, IHaveGrids, ISymbolLinkingChannel, IHandlesStrategies {

      public void SetConfiguration(string config) {
        // Old rows go before the new requests start, so no row from the previous configuration
        // stays in the grid.
        ClearOldData();

        // _config keeps the config exactly as passed in, without the extra symbolplus fields. A
        // restart through SetConfiguration(_config) therefore adds the current
        // _additionalSymbolPlusColumns again, rather than stacking them onto a config that already
        // has them.
        _config = config;

        config = AddAdditionalFieldsToConfig(config, _additionalSymbolPlusColumns);

        // With both times null the initial history ends at today's server date and returns at most
        // one row. In demo mode it is skipped.
        SetConfigInitialHistory(config, null, null);

        // Handlers are attached before Start, so the first config and data events can't be missed.
        _streamingAlerts = _connectionMaster.StreamingAlertsManager.GetAlerts(config, true);
        _streamingAlerts.StreamingAlertsData += _streamingAlerts_StreamingAlertsData;
        _streamingAlerts.StreamingAlertsConfig += _streamingAlerts_StreamingAlertsConfig;
        _streamingAlerts.Start();

        UpdateGuiFromState();
      }

      void _streamingAlerts_StreamingAlertsConfig(StreamingAlerts source) {
        // Invoke blocks the stream's thread until the handler has run on the UI thread, so column
        // changes are finished before more events from that thread are handled.
        if (InvokeRequired) { Invoke(new System.Windows.Forms.MethodInvoker(() => _streamingAlerts_StreamingAlertsConfig(source))); return; }
        //StreamingAlertsConfig uses a ColumnInfo list to display all columns...
        //need to check for this symbolplus column to create any extra fields
        if (GlobalDataSettings.GetDataGridColumnSetting(FORM_TYPE, "D_Symbol").Format == "symbolplus" && !_addedSymbolPlusColumns) { //still have D_Symbol at this point
          // _addedSymbolPlusColumns is set whether or not any field was missing, so this check
          // runs at most once. The restart below cannot loop forever.
          CreateAdditionalSymbolPlusColumns(source);
          _addedSymbolPlusColumns = true;
          // If any field is missing, the whole subscription is rebuilt with those fields added.
          // The columns from this event are then skipped, and the next config event from the new
          // stream installs them.
          if (_additionalSymbolPlusColumns.Count > 0) {
            SetConfiguration(_config);
            return;
          }
        }

        InstallNewColumns(source.Columns);
        UpdateGuiFromState();
        // Cached row references are cleared because they may point at rows laid out for the old
        // column set.
        _currentRowData = null;
        _mostRecentRowData = null;
        _mostRecentRowIndex = -1;
        onConfigChanged?.Invoke(_config, this);
        // Sorting is restored only after the new columns are in place, since the saved sort column
        // must exist in the grid.
        RestoreSortByIfNecessary();
        FixCellHeaders();
      }

      private void CreateAdditionalSymbolPlusColumns(StreamingAlerts source) {
        // Each of the three fields is added only if the stream does not already send it under its
        // wire name. For example, if the stream has c_Price but neither c_FCP nor c_FCD, the list
        // ends up as FCP and FCD.
        _additionalSymbolPlusColumns.Clear();
        if (source.Columns.FirstOrDefault(x => x.WireName == "c_Price") == null) {
          ColumnInfo columnInfo = new ColumnInfo() { InternalCode = "Price" };
          _additionalSymbolPlusColumns.Add(columnInfo);
        }
        if (source.Columns.FirstOrDefault(x => x.WireName == "c_FCP") == null) {
          ColumnInfo columnInfo = new ColumnInfo() { InternalCode = "FCP" };
          _additionalSymbolPlusColumns.Add(columnInfo);
        }
        if (source.Columns.FirstOrDefault(x => x.WireName == "c_FCD") == null) {
          ColumnInfo columnInfo = new ColumnInfo() { InternalCode = "FCD" };
          _additionalSymbolPlusColumns.Add(columnInfo);
        }
      }

      private void InstallNewColumns(IList<ColumnInfo> newColumns) {
        foreach (ColumnInfo columnInfo in _additionalSymbolPlusColumns) {
          // Extra fields requested only for the symbolplus cell are dropped by InternalCode, so
          // they never show as columns of their own.
          newColumns = newColumns.Where(x => x.InternalCode != columnInfo.InternalCode).ToList();
        }

        if ((GuiEnvironment.RowDataExtensions != null) && (GuiEnvironment.RowDataExtensions.Count > 0)) {
          foreach (IRowDataExtension s in GuiEnvironment.RowDataExtensions) {
            // Each extension receives the list the previous one returned and may replace it. Their
            // registration order therefore decides the final columns.
            newColumns = s.HandleColumnInfo(this, newColumns);
          }
        }

        // The grid is rebuilt only when the list really differs. A repeated config with the same
        // columns keeps widths, sort and rows as they are.
        if (!ColumnInfo.Equal(newColumns, Columns)) {
          Columns = newColumns;
          RefreshColumns();
        }
      }

      void _streamingAlerts_StreamingAlertsData(List<RowData> data, StreamingAlerts source) {
        if (InvokeRequired) { Invoke(new System.Windows.Forms.MethodInvoker(() => _streamingAlerts_StreamingAlertsData(data, source))); return; }
        // Events from a StreamingAlerts object that has since been replaced are ignored. After a
        // reconfigure, late rows from the old request cannot reach the grid.
        if (source == _streamingAlerts) {
          if ((GuiEnvironment.RowDataExtensions != null) && (GuiEnvironment.RowDataExtensions.Count > 0)) {
            foreach (IRowDataExtension s in GuiEnvironment.RowDataExtensions) {
              s.HandleRowData(this, source.WindowName, Columns, data);
            }
          }
          NewStreamingAlerts(data);
        }
      }

      public void SetConfigHistory(string Config, DateTime? StartTime, DateTime? EndTime) {
        // History mode turns off no-repeat filtering and its menu item, so every historical row is
        // added.
        _inNoRepeatMode = false;
        dontRepeatForToolStripMenuItem.Enabled = false;
        dontRepeatForToolStripMenuItem.Checked = false;
        ClearOldData();
        _config = Config;

        // With MaxCount null no row limit is sent, and StartTime and EndTime are passed through
        // unchanged.
        var req = new HistoryRequest {
          Config = Config,
          StartTime = StartTime,
          EndTime = EndTime,
          MaxCount = null
        };
        _history = _connectionMaster.HistoryManager.GetHistory(req);
        _history.HistoryData += _history_HistoryData;
        _history.HistoryStatus += _history_HistoryStatus;
        _history.Start();
      }

      public void SetConfigInitialHistory(String Config, DateTime? StartTime, DateTime? EndTime) {
        if (_connectionMaster.LoginManager.IsDemo)
          return;


        // MaxCount 1 asks for a single row. EndTime falls back to the date part of
        // ServerFormats.Now, which is midnight of the current server day.
        var req = new HistoryRequest {
          Config = Config,
          StartTime = StartTime,
          EndTime = EndTime ?? ServerFormats.Now.Date,
          MaxCount = 1
        };
        _initialHistory = _connectionMaster.HistoryManager.GetHistory(req);
        _initialHistory.HistoryData += _initialHistory_HistoryData;
        _initialHistory.HistoryStatus += _initialHistory_HistoryStatus;
        _initialHistory.Start();
      }

      // 
      // Initial history is when we're looking for the newest alert so we can grab the first couple of hours of alerts
      // 
      private void _initialHistory_HistoryData(List<RowData> data, History source) {
        if (InvokeRequired) { Invoke(new System.Windows.Forms.MethodInvoker(() => _initialHistory_HistoryData(data, source))); return; }
        if (source == _initialHistory) {
          // Demo mode can begin after the request was sent, so this handler checks again and only
          // stops the request.
          if (_connectionMaster.LoginManager.IsDemo) {
            _initialHistory.Stop();
            return;
          }
          // FirstDisplayedScrollingColumnIndex is -1 while the grid shows no columns. Rows
          // arriving then would have nowhere to go. The request is unhooked, dropped and sent
          // again, so the rows come back after the columns exist.
          if ((dataGridView1.FirstDisplayedScrollingColumnIndex == -1) && (data.Count() > 0)) {
            if (_initialHistory != null) {
              _initialHistory.Stop();
              _initialHistory.HistoryData -= _initialHistory_HistoryData;
              _initialHistory.HistoryStatus -= _initialHistory_HistoryStatus;
              _initialHistory = null;
            }
            SetConfigInitialHistory(_config, null, null);
            return;
          }

          if ((GuiEnvironment.RowDataExtensions != null) && (GuiEnvironment.RowDataExtensions.Count > 0)) {
            foreach (IRowDataExtension s in GuiEnvironment.RowDataExtensions) {
              s.HandleRowData(this, source.WindowName, Columns, data);
            }
          }

          // Rows go through ShowStreamingAlerts with true instead of the fake-streaming queue.
          // _initialHistoryLoaded is invoked even when the batch was empty.
          if (data.Count() > 0)
            ShowStreamingAlerts(data, true);

          _initialHistoryLoaded();
        }
      }

      private void _initialHistory_HistoryStatus(History sender) {
        // BeginInvoke queues the status handling on the UI thread without blocking the sender.
        if (InvokeRequired) { BeginInvoke(new System.Windows.Forms.MethodInvoker(() => _initialHistory_HistoryStatus(sender))); return; }
        if (sender == _initialHistory) {
          // Both MoreAvailable and Done end the request. One batch of the one-row request is all
          // that is used.
          if ((_initialHistory.HistoryDisposition == HistoryDisposition.MoreAvailable) ||
            (_initialHistory.HistoryDisposition == HistoryDisposition.Done))
            _initialHistory.Stop();
        }
      }

      // 
      // Regular History
      // 
      private void _history_HistoryStatus(History sender) {
        // Like the initial-history status, this is queued with BeginInvoke rather than run
        // synchronously.
        if (InvokeRequired) { BeginInvoke(new System.Windows.Forms.MethodInvoker(() => _history_HistoryStatus(sender))); return; }
        if (sender == _history) {
          // Columns carried by the history response go through InstallNewColumns. Row data
          // extensions can still adjust them, and the grid is rebuilt only if they differ.
          if (_history.Columns != null)
            InstallNewColumns(_history.Columns);
          UpdateGuiFromState();

          // Once a batch has completed, the saved grouping, sort column and direction from
          // _groupSortBy become the current selection before DoSorting runs.
          if (_sortingEnabled && _history.HistoryDisposition != HistoryDisposition.NotSent) {
            if ((_history.HistoryDisposition == HistoryDisposition.MoreAvailable) ||
              (_history.HistoryDisposition == HistoryDisposition.Done)) {
              _selectedGroupType = _groupSortBy.SavedKeepingSymbolEnum;
              _selectedSortColumnInfo = _groupSortBy.SavedSortColumnInfo;
              _selectedSortType = _groupSortBy.SavedSortDirectionEnum;
              DoSorting();
            }
          }
        }
      }

      private void _history_HistoryData(List<RowData> alerts, History sender) {
        if (InvokeRequired) { Invoke(new System.Windows.Forms.MethodInvoker(() => _history_HistoryData(alerts, sender))); return; }
        if (sender == _history) {
          // Unlike the initial history, a batch that arrives while the grid shows no columns is
          // dropped and not requested again.
          if (dataGridView1.FirstDisplayedScrollingColumnIndex == -1)
            return;

          // Layout is held off while a whole batch is added to the bound list, then resumed once
          // at the end.
          dataGridView1.SuspendLayout();

          if ((GuiEnvironment.RowDataExtensions != null) && (GuiEnvironment.RowDataExtensions.Count > 0)) {
            foreach (IRowDataExtension s in GuiEnvironment.RowDataExtensions) {
              s.HandleRowData(this, sender.WindowName, Columns, alerts);
            }
          }

          foreach (RowData alert in alerts) {
            // With no-repeat mode off every alert is kept. With it on, processNewlyArrivedData
            // decides each alert, so history rows are filtered the same way as live ones.
            if (_inNoRepeatMode == false ||
              processNewlyArrivedData(alert)) {
              _boundList.Add(alert);
            }
          }
          if (Type.GetType("Mono.Runtime") != null)
            StyleAllRows(); // Mono's grid raises no RowsAdded for rows the bound list adds
          dataGridView1.ResumeLayout();
        }
      }

      private void SmallBordersToolStripMenuItem_Click(object sender, EventArgs e) {
        setBorders();
      }

      private void setBorders() {
        // A checked menu item gives the window the thinner tool-window frame. Unchecked returns it
        // to a normal sizable frame.
        if (smallBordersToolStripMenuItem.Checked)
          FormBorderStyle = FormBorderStyle.SizableToolWindow;
        else
          FormBorderStyle = FormBorderStyle.Sizable;
      }

      private CyleNia.ZenbeLio.ColumnInfo GetColumn(string internalCode) {
        CyleNia.ZenbeLio.ColumnInfo returnVal = null;
        // This is a linear scan with no early exit, so if two columns share an InternalCode the
        // last one wins. The result is null when Columns is null, empty, or has no match.
        if (Columns != null && Columns.Count() > 0) {
          foreach (CyleNia.ZenbeLio.ColumnInfo ci in Columns) {
            if (ci.InternalCode == internalCode) {
              returnVal = ci;
            }
          }
        }
        return returnVal;
      }

      private void resizeColumns_Click(object sender, EventArgs e) {
        GuiEnvironment.RecordUseCase("Alert.RightClick.Resize", _sendManager);
        dataGridView1.AutoResizeColumns();
      }

      void contextMenu_Opened(object sender, EventArgs e) {
        GuiEnvironment.RecordUseCase("Alert.ColumnHeader.RightClick", _sendManager);
        (sender as ContextMenuStrip).Font = Font;
      }



      void configurationMenuItem_OnClick(string internalCode) {
        GuiEnvironment.RecordUseCase("Alert.ColumnHeader.RightClick.Configure", _sendManager);
        // The column's internal code is passed through so the config window can open on that
        // filter.
        showConfigWindow("", internalCode, "config", null, null);
      }

      void helpLinkMenuItem_OnClick(string internalCode) {
        GuiEnvironment.RecordUseCase("Alert.ColumnHeader.RightClick.Help", _sendManager);
        GuiEnvironment.gotoHelpForFilter(internalCode);
      }

      private void ContextMenuStrip_Opening(object sender, CancelEventArgs e) {
        ContextMenuStrip cms = sender as ContextMenuStrip;
        if (cms != null) {
          // Limited-mode rules are applied to the menu on every opening, not once at build time.
          // Only numeric column menus get this handler.
          GuiEnvironment.EnforceLimitedMode(cms);
        }
      }


      void colorColumnMenuItem_Click(object sender, EventArgs e) {
        CyleNia.TIProGUI.TIContentMenuItem menuItem = sender as CyleNia.TIProGUI.TIContentMenuItem;
        if (menuItem != null) {
          ColumnInfo column = menuItem.ColumnInfo;

          GradientColorChooser grc = new GradientColorChooser();
          // A fresh GradientInfo is the default. A gradient already saved for this column replaces
          // it, so the chooser opens on the current colors.
          GradientInfo gradInfo = new GradientInfo();

          if (_columnColors.ContainsKey(column.InternalCode)) {
            gradInfo = _columnColors[column.InternalCode];
          }
          grc.GradientInfo = gradInfo;

          TopListColorChooser tlc = new TopListColorChooser(_connectionMaster, false);
          tlc.LimitToColumn(column);
          tlc.GradientColorChooser = grc;
          tlc.ShowDialog();
          // Only OK commits. _columnColors and the column's own GradientInfo are both updated, and
          // every row is restyled so existing cells take the new colors.
          if (tlc.DialogResult == DialogResult.OK) {
            if (_columnColors.ContainsKey(column.InternalCode)) {
              _columnColors[column.InternalCode] = grc.GradientInfo;
            } else {
              _columnColors.Add(column.InternalCode, grc.GradientInfo);
            }

            column.GradientInfo = grc.GradientInfo;
            StyleAllRows();
          }
          // The dialog is disposed right after use because it was shown modally and is not kept.
          tlc.Dispose();
        }
      }

      private void RefreshColumns() {
        if (Columns != null) {
          // The current column state is captured from the grid before its columns are cleared.
          // SaveTo later writes it back onto the rebuilt columns, and GetColumnStateWidth reads
          // the symbol column's saved width from it.
          _columnListState.LoadFrom(dataGridView1);

          dataGridView1.RowTemplate.DefaultCellStyle.Padding = new Padding(0);
          // Row height depends on the symbol plus layout, so it is set again on every rebuild.
          DataGridViewHelper.SetRowHeight(dataGridView1, _symbolPlusLayout);

          dataGridView1.EnableHeadersVisualStyles = false;
          dataGridView1.Columns.Clear();
          // _totalColumns is refilled from Columns on every rebuild, so it always matches the
          // latest column list.
          _totalColumns.Clear();
          foreach (ColumnInfo ci in Columns) {
            _totalColumns.Add(ci);
          }
          foreach(ColumnInfo ci in Columns) {
            DataGridViewCell customCell = null;
            // Columns that need special drawing get their own cell type. Quality and type match
            // either by format or by internal code, and the description cell wraps its text.
            ci.UseEmptyColor = false;

            if (ci.Format == "alert quality" || ci.InternalCode == "D_Quality") {
              customCell = new AlertQualityCell(ci, _connectionMaster);
            }
            else if (ci.Format == "i" || ci.InternalCode == "D_Type") {
              customCell = new AlertTypeCell();
            }
            else if (ci.InternalCode == "D_Desc") {
              customCell = new DescriptionCell(ci, _connectionMaster, new DescriptionFormatter());
              customCell.Style.WrapMode = DataGridViewTriState.True;
            }

            if(_textHeaders) {
              // Before a header is forced to text, its original TextHeader value is stored once
              // per ColumnInfo. Turning text headers off restores that value, and a second rebuild
              // with text headers on does not overwrite it with true.
              if(!_originallyIcon.ContainsKey(ci)) {
                _originallyIcon.Add(ci, ci.TextHeader);
              }
              ci.TextHeader = true;
            } else if (_originallyIcon.ContainsKey(ci)) {
              ci.TextHeader = _originallyIcon[ci];
            }

            DataGridViewColumn column = DataCell.GetColumn(ci, _connectionMaster, this, customCell, false, null, null, _symbolPlusLayout);

            if(_textHeaders) {
              column.HeaderCell.Style.WrapMode = DataGridViewTriState.True;
            }

            // Header menus are built only for numeric and symbolplus columns. Other columns get no
            // right-click menu.
            if (ci.IsNumeric() || ci.Format == "symbolplus") {
              column.HeaderCell.ContextMenuStrip = BuildColumnContextMenu(ci);

              if(ci.IsNumeric()) {
                column.HeaderCell.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
              }
            }
            dataGridView1.Columns.Add(column);
          } // end loop followup columns

          //Alt_Description
          if (XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "SHOW_ALT_DESCRIPTION").Count > 0) {
            DataGridViewColumn column = DataCell.GetColumn(new ColumnInfo(GetAltDescriptionNodeDefinition(), FORM_TYPE), _connectionMaster, this, null, false, null, null, DataCell.SymbolPlusLayoutType.Off);
            dataGridView1.Columns.Add(column);
          }
          _columnListState.SaveTo(dataGridView1, FORM_TYPE);
          // Colors, cell styles, row styles and headers are applied only after every column
          // exists, since they go through the grid's column set.
          ApplyColumnColors();
          UpdateCellStyles();
          StyleAllRows();
          FixCellHeaders();

          //symbolplus
          var symbolColumn = dataGridView1.Columns.Cast<Column>().FirstOrDefault(gridColumn => gridColumn.ColumnInfo.Format == "symbolplus");
          if (symbolColumn != null) {
            // A throwaway column is built for the current layout only to read its MinimumWidth.
            // That width changes with the layout.
            var defaultColumn = DataCell.GetColumn(symbolColumn.ColumnInfo, _connectionMaster, this, null, false, null, null, _symbolPlusLayout);
            dataGridView1.Columns[symbolColumn.Index].MinimumWidth = defaultColumn.MinimumWidth;
            if (!_restoringLayout) {
              // Outside a layout restore, the symbol column shrinks to its minimum width after
              // every rebuild, including layout switches.
              dataGridView1.Columns[symbolColumn.Index].Width = defaultColumn.MinimumWidth;
            } else {
              int newWidth = _columnListState.GetColumnStateWidth(symbolColumn.ColumnInfo.InternalCode);
              if (newWidth != -1) {
                dataGridView1.Columns[symbolColumn.Index].Width = newWidth;
              }
              // A saved width of -1 means none was found, so the current width stays. The flag is
              // cleared, so only the first rebuild after a restore uses saved widths.
              _restoringLayout = false;
            }
          }
        }
      }

      private XmlNode GetAltDescriptionNodeDefinition() {
        // The node is built in memory to define the extra column: code and description both
        // ALT_DESCRIPTION, with a text header.
        XmlNode n = (new XmlDocument() { InnerXml = "<ALT_DESCRIPTION/>" }).FirstChild;
        XmlHelper.SetProperty<String>(n, "CODE", "ALT_DESCRIPTION");
        XmlHelper.SetProperty<String>(n, "DESCRIPTION", "ALT_DESCRIPTION");
        XmlHelper.SetProperty<int>(n, "TEXT_HEADER", 1);
        return n;
      }

      private void SymbolPlusMenuItem_DropDownOpening(object sender, EventArgs e) {
        ToolStripMenuItem symbolPlusMenuItem = sender as ToolStripMenuItem;
        if (symbolPlusMenuItem != null) {
          // The submenu is rebuilt each time it opens, so its check marks follow the current
          // _symbolPlusLayout.
          symbolPlusMenuItem.DropDownItems.Clear();

          ToolStripMenuItem normalLayoutMenuItem = new ToolStripMenuItem("Normal");
          normalLayoutMenuItem.Click += (a, b) => {
            // Every layout item works as a toggle: clicking the checked item switches symbol plus
            // Off, and clicking an unchecked one selects that layout. Checked reflects the state
            // when the submenu was last opened.
            if (normalLayoutMenuItem.Checked) {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
            } else {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Normal);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Normal;
            }

            // Columns are rebuilt so the symbol column's width and row height match the new
            // layout.
            RefreshColumns();
          };

          ToolStripMenuItem logoLayoutMenuItem = new ToolStripMenuItem("Logo Only");
          logoLayoutMenuItem.Click += (a, b) => {
            if (logoLayoutMenuItem.Checked) {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
            } else {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.LogoOnly);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.LogoOnly;
            }

            RefreshColumns();
          };

          ToolStripMenuItem noLogoLayoutMenuItem = new ToolStripMenuItem("No Logo");
          noLogoLayoutMenuItem.Click += (a, b) => {
            if (noLogoLayoutMenuItem.Checked) {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
            } else {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.NoLogo);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.NoLogo;
            }

            RefreshColumns();
          };

          ToolStripMenuItem logoSymbolLayoutMenuItem = new ToolStripMenuItem("Symbol/Logo");
          logoSymbolLayoutMenuItem.Click += (a, b) => {
            if (logoSymbolLayoutMenuItem.Checked) {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.Off);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.Off;
            } else {
              DataGridViewHelper.SetSymbolPlusLayout(dataGridView1, DataCell.SymbolPlusLayoutType.SymbolLogo);
              _symbolPlusLayout = DataCell.SymbolPlusLayoutType.SymbolLogo;
            }

            RefreshColumns();
          };

          // When the layout is Off, no item is checked.
          if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.Normal) {
            normalLayoutMenuItem.Checked = true;
          }
          else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.LogoOnly) {
            logoLayoutMenuItem.Checked = true;
          }
          else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.NoLogo) {
            noLogoLayoutMenuItem.Checked = true;
          }
          else if (_symbolPlusLayout == DataCell.SymbolPlusLayoutType.SymbolLogo) {
            logoSymbolLayoutMenuItem.Checked = true;
          }

          symbolPlusMenuItem.DropDownItems.Add(normalLayoutMenuItem);
          symbolPlusMenuItem.DropDownItems.Add(logoLayoutMenuItem);
          symbolPlusMenuItem.DropDownItems.Add(noLogoLayoutMenuItem);
          symbolPlusMenuItem.DropDownItems.Add(logoSymbolLayoutMenuItem);
        }
      }

      private ContextMenuStrip BuildColumnContextMenu(ColumnInfo columnInfo) {
        var columnMenu = new ContextMenuStrip();

        if (columnInfo.Format == "symbolplus") {
          ToolStripMenuItem symbolPlusMenuItem = new ToolStripMenuItem("Symbol Plus");
          symbolPlusMenuItem.Font = GuiEnvironment.FontSettings;
          // The top item is checked whenever any symbol plus layout is active.
          symbolPlusMenuItem.Checked = _symbolPlusLayout != DataCell.SymbolPlusLayoutType.Off;
          symbolPlusMenuItem.DropDownOpening += SymbolPlusMenuItem_DropDownOpening;
          symbolPlusMenuItem.Click += (a, b) => {
            // Clicking the checked top item clicks the checked layout item, whose toggle turns the
            // layout Off. When unchecked, it clicks Normal, which then turns Normal on. The
            // submenu items exist only after the drop-down has opened once; before that, both
            // lookups find nothing.
            if (symbolPlusMenuItem.Checked) {
              var checkedMenuItem = symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Checked);
              if(checkedMenuItem != null) {
                checkedMenuItem.PerformClick();
              }
            } else {
              var normalMenuItem = symbolPlusMenuItem.DropDownItems.Cast<ToolStripMenuItem>().ToList().FirstOrDefault(item => item.Text == "Normal");
              if(normalMenuItem != null) {
                normalMenuItem.PerformClick();
              }
            }
          };

          columnMenu.Items.Add(symbolPlusMenuItem);
        } else {
          // Menus for non-symbolplus columns, which are numeric here, get three items: help,
          // configure and custom colors. The first two take their label prefix from the culture
          // phrases and fall back to "***" when no phrase is found.
          columnMenu.Opened += contextMenu_Opened;

          CyleNia.TIProGUI.TIContentMenuItem helpHeader = new CyleNia.TIProGUI.TIContentMenuItem(
            columnInfo.InternalCode,
            XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES"), "CONTEXT_MENUITEM_GOTO_HELP"), "TEXT", "***") + columnInfo.Description,
            columnInfo);
          helpHeader.OnClick += helpLinkMenuItem_OnClick;
          columnMenu.Items.Add(helpHeader);

          CyleNia.TIProGUI.TIContentMenuItem configurationHeader = new CyleNia.TIProGUI.TIContentMenuItem(
            columnInfo.InternalCode,
            XmlHelper.PropertyForCulture(XmlHelper.Node(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, FORM_TYPE), "PHRASES"), "CONTEXT_MENUITEM_CONFIGURE"), "TEXT", "***") + columnInfo.Description,
            columnInfo);
          configurationHeader.OnClick += configurationMenuItem_OnClick;
          columnMenu.Items.Add(configurationHeader);

          CyleNia.TIProGUI.TIContentMenuItem customColorHeader = new CyleNia.TIProGUI.TIContentMenuItem(
            columnInfo.InternalCode,
            "Custom Colors for " + columnInfo.Description,
            columnInfo);
          // The color item uses Click with the sender rather than the OnClick code callback,
          // because its handler needs the item's whole ColumnInfo.
          customColorHeader.Click += colorColumnMenuItem_Click;
          customColorHeader.Image = TopListColorChooser.WindowIconCache.MenuImage;
          columnMenu.Items.Add(customColorHeader);

        }

        return columnMenu;
      }

      /// <summary>
      /// This returns the live Columns list itself, not a copy.
      /// </summary>
      public IList<ColumnInfo> GetColumns { get { return Columns; } }

      /// <summary>
      /// When FakeStreaming is on the GUI will display its results slowly rather than all at once.
      /// This simulates the streaming requests.  Data often arrives in groups, so we're trying to
      /// ensure that the items at the top of the list will finish peeling off before the next batch
      /// arrives.
      /// 
      /// Initially, the intent was to guarantee that we couldn't display any data faster than the server
      /// would provide it.  So we wouldn't need to build up a big queue of items to display, and then
      /// run the risk that a pair of alerts would arrive in an order that didn't make sense
      /// given these artificial delays.  This restriction proved to be useless, given some additional
      /// artificial delays in the server-explore project.
      /// </summary>
      public bool FakeStreaming { get; private set; }
      /// <summary>
      /// This reads and sets the interval of the timer that, by its name, paces alert display.
      /// </summary>
      public int StreamingAlertIntervalMS {
        get {
          return streamingAlertsTimer.Interval;
        }
        set {
          streamingAlertsTimer.Interval = value;
        }
      }

      void NewStreamingAlerts(List<RowData> data) {
        if (FakeStreaming) {
          // New rows are appended behind any still waiting, so order is kept. The count check only
          // fails when both the batch and the queue are empty, which avoids a division by zero.
          QueuedStreamingAlerts.AddRange(data);
          if (QueuedStreamingAlerts.Count > 0) {
            int period;
            // The spread period depends on the size of this batch, while the divisor is the whole
            // queue. For example, 20 new rows on 5 queued gives a period of 1000 and 25 rows, so
            // QueuePeriod is 40 ms and the finish time is 900 ms from now.
            if (data.Count < 35)
              period = 1000;
            else
              period = 2000;
            // This is integer division, so with more than period rows queued QueuePeriod becomes
            // 0.
            QueuePeriod = period / QueuedStreamingAlerts.Count;
            QueueFinishTime = DateTime.Now.AddMilliseconds(period - 100);
          }
        } else {
          // When fake streaming is off, rows left over from an earlier fake-streaming phase are
          // shown first, so they don't appear after newer ones.
          if (QueuedStreamingAlerts.Count > 0) {
            ShowStreamingAlerts(QueuedStreamingAlerts, false);
            QueuedStreamingAlerts.Clear();
          }
          ShowStreamingAlerts(data, false);
        }
      }
    }
}
