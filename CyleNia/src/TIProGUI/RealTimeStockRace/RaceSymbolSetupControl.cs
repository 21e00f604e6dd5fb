/*
 * Edits the symbol set for a real-time stock race. _symbolList holds the symbol strings and
 * pnlSymbolList holds one RaceSymbolControl row per symbol, each row subscribed to SymbolSelected,
 * which keeps the list free of duplicates. The race form's RaceLanes caps how many symbols can be
 * added, whether one empty row at a time or in bulk from a saved symbol list chosen in a tree
 * shown as a drop-down. Symbols added while the race is running also ask the race form to fetch
 * their row data. The constructor starts loading the StockRace configuration whose symbol lists
 * fill that tree.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RaceSymbolSetupControl : UserControl
    {
        /// <summary>
        /// Called by the Close button so the host can hide this control; if it is null, Close does
        /// nothing.
        /// </summary>
        public System.Action HidePopupAction;
        private List<string> _symbolList = new List<string>();
        private ToolStripDropDown _symbolListPopup;
        private ToolStripControlHost _symbolListHost;
        private ConfigurationWindowManager _configurationWindowManager;
        private IConnectionMaster _connectionMaster;
        /// <summary>
        /// The symbol list tree is hosted inside _symbolListPopup through _symbolListHost; choosing
        /// a list in it raises TvSymbolList_SymbolListChosen.
        /// </summary>
        private SymbolListTreeView _tvSymbolList = new SymbolListTreeView();
        private SymbolListsCacheManager _symbolListsCacheManager;
        private RealTimeStockRaceForm _realTimeStockRaceForm;

        public RaceSymbolSetupControl(IConnectionMaster connectionMaster, RealTimeStockRaceForm realTimeStockRaceForm)
        {
            InitializeComponent();

            _connectionMaster = connectionMaster;
            _realTimeStockRaceForm = realTimeStockRaceForm;
            lblMessage.Text = "";
            // Supplies the symbols of a saved list by its numeric id.
            _symbolListsCacheManager = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster);

            _tvSymbolList.SymbolListChosen += TvSymbolList_SymbolListChosen;

            // AutoSize is off so the drop-down keeps this control's width at construction time and
            // a height of 100; the host is given the same size so the tree fills it.
            _symbolListPopup = new ToolStripDropDown()
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = new Size(Width, 100)
            };

            _symbolListHost = new ToolStripControlHost(_tvSymbolList)
            {
                AutoSize = false,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                Size = _symbolListPopup.Size
            };

            _symbolListPopup.Items.Add(_symbolListHost);

            // Sets _configurationWindowManager, whose SymbolListsInOrder the Load from Symbol List
            // button reads.
            SetInitialConfig("");
        }

        /// <summary>
        /// Replacing the list does not rebuild the rows; AddSymbolControlsFromList brings them back
        /// in line with it.
        /// </summary>
        public List<string> SymbolList { get => _symbolList; set => _symbolList = value; }

        public string Message
        {
            get
            {
                return lblMessage.Text;
            }

            set
            {
                lblMessage.Text = value;
            }
        }

        public void LoadSymbols(HashSet<string> symbols)
        {
            // Nothing is added when the list already fills every lane.
            if (_symbolList.Count < _realTimeStockRaceForm.RaceLanes)
            {
                // Transfer all the symbols
                int i = 0;
                foreach (var symbol in symbols)
                {
                    if (!_symbolList.Contains(symbol))
                    {
                        _symbolList.Add(symbol);
                        AddSymbolControl(symbol);
                        if(_realTimeStockRaceForm.RaceRunning)
                        {
                            _realTimeStockRaceForm.GetExtraSymbolRowData(symbol);
                        }
                        i++;
                    }

                    // Checked after every symbol, skipped ones included. Example: 5 lanes, 3
                    // symbols held, set {A, B, C}: A makes 4, B makes 5, the limit dialog is
                    // shown, C is not added, and the message reads "2 symbols loaded.".
                    if (_symbolList.Count >= _realTimeStockRaceForm.RaceLanes)
                    {
                        new OkForm("Real Time Stock Race", $"There are {_realTimeStockRaceForm.RaceLanes} race lanes configured. So, you can't add any more symbols.") { TopMost = true }.ShowDialog();
                        break;
                    }
                }
                lblMessage.Text = $"{i} symbols loaded.";
            }
            else
            {
                new OkForm("Real Time Stock Race", $"There are {_realTimeStockRaceForm.RaceLanes} race lanes configured. So, you can't add any more symbols.") { TopMost = true }.ShowDialog();
                lblMessage.Text = "No symbols loaded.";
            }
        }

        /// <summary>
        /// Discards every row and recreates one per list entry in list order.
        /// </summary>
        public void AddSymbolControlsFromList()
        {
            RemoveAllSymbolControls();
            foreach (var symbol in _symbolList)
            {
                AddSymbolControl(symbol);
            }
        } 

        public void RemoveSymbolControl(RaceSymbolControl raceSymbolControl)
        {
            // A fresh delegate over the same target and method matches the earlier subscription,
            // so this unsubscribes the row.
            raceSymbolControl.symbolSelected -= new RaceSymbolControl.SymbolSelected(SymbolSelected);
            pnlSymbolList.Controls.Remove(raceSymbolControl);
            if (_symbolList.Contains(raceSymbolControl.Symbol))
            {
                _symbolList.Remove(raceSymbolControl.Symbol);
                lblMessage.Text = raceSymbolControl.Symbol + " Removed.";
            }
            // The row's Symbol is read before disposal; the remaining rows are then restacked to
            // close the gap.
            raceSymbolControl.Dispose();

            FixSymbolControlPositions();
        }

        /// <summary>
        /// Rows are gathered first and removed afterwards, since removing controls while
        /// enumerating pnlSymbolList.Controls would change that collection. _symbolList is left
        /// untouched here, so callers handle it.
        /// </summary>
        private void RemoveAllSymbolControls()
        {
            List<RaceSymbolControl> raceSymbolControlList = new List<RaceSymbolControl>();
            foreach (var control in pnlSymbolList.Controls)
            {
                if (control is RaceSymbolControl raceSymbolControl)
                {
                    raceSymbolControl.symbolSelected -= new RaceSymbolControl.SymbolSelected(SymbolSelected);
                    raceSymbolControlList.Add(raceSymbolControl);
                }
            }

            foreach (var raceSymbolControl in raceSymbolControlList)
            {
                pnlSymbolList.Controls.Remove(raceSymbolControl);
                raceSymbolControl.Dispose();
            }
        }

        private void FixSymbolControlPositions()
        {
            int i = 0;
            foreach (Control control in pnlSymbolList.Controls)
            {
                // Positions are offset by the scroll value because child locations in a scrolled
                // panel are relative to its visible area. Example: row height 24 and scroll 0 put
                // the rows at 0, 24, 48.
                control.Location = new Point(0, (i * control.Height) - pnlSymbolList.VerticalScroll.Value);
                i++;
            }
        }

        private void btnAddSymbol_Click(object sender, EventArgs e)
        {
            // The limit is checked against the number of rows, empty ones included, not against
            // the symbol count.
            if (pnlSymbolList.Controls.Count < _realTimeStockRaceForm.RaceLanes)
            {
                AddSymbolControl("");
            }
            else
            {
                new OkForm("Real Time Stock Race", $"There are {_realTimeStockRaceForm.RaceLanes} race lanes configured. So, you can't add any more symbols.") { TopMost = true }.ShowDialog();
            }
            lblMessage.Text = "";
        }

        private void AddSymbolControl(string symbol)
        {
            // Add symbol control
            RaceSymbolControl raceSymbolControl = new RaceSymbolControl(this);
            raceSymbolControl.symbolSelected +=new RaceSymbolControl.SymbolSelected(SymbolSelected);
            // Placed below the existing rows: with two rows of height 24 and scroll 0, the new row
            // lands at y = 48.
            raceSymbolControl.Location = new System.Drawing.Point(0, (pnlSymbolList.Controls.Count * raceSymbolControl.Height) - pnlSymbolList.VerticalScroll.Value);
            pnlSymbolList.Controls.Add(raceSymbolControl);

            if (!string.IsNullOrEmpty(symbol))
            {
                raceSymbolControl.Symbol = symbol;
            }
        }

        private bool SymbolSelected(string symbol, string lastSymbolValue)
        {
            // The row's previous symbol is removed from the list before the duplicate check, so a
            // row changing from A to B frees A.
            if (!string.IsNullOrEmpty(lastSymbolValue) && symbol != lastSymbolValue)
            {
                _symbolList.Remove(lastSymbolValue);
            }

            if (!_symbolList.Contains(symbol))
            {
                _symbolList.Add(symbol);
                if(_realTimeStockRaceForm.RaceRunning)
                {
                    _realTimeStockRaceForm.GetExtraSymbolRowData(symbol);
                }

                // True tells the row to keep the symbol; false makes it report a duplicate.
                return true;
            }

            return false;
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // close diolog box            
            if (HidePopupAction != null)
            {
                HidePopupAction();
            }
        }

        private void btnLoadFromSymbolList_Click(object sender, EventArgs e)
        {
            _tvSymbolList.ClearSymbolLists();
            // Rebuilds the tree on each click from the loaded symbol lists, keeping only those
            // whose InternalCode starts with "SL_0"; the HashSets drop repeated entries.
            var nonDynamicLists = from x in new HashSet<SymbolList>(_configurationWindowManager.SymbolListsInOrder) where x.InternalCode.StartsWith("SL_0") select x;
            _tvSymbolList.AddSymbolLists(new HashSet<SymbolList>(nonDynamicLists));
            // The drop-down is shown relative to this control, just above its bottom edge.
            _symbolListPopup.Show(this, this.Left, (this.Bottom - 1));            
        }

        private void SetInitialConfig(string config)
        {
            // Any earlier manager is abandoned before a new one replaces it; OnLoaded is passed as
            // the completion callback and does nothing.
            _configurationWindowManager?.Abandon();
            _configurationWindowManager = new ConfigurationWindowManager();

            _configurationWindowManager.LoadFromServer(_connectionMaster, ConfigurationType.StockRace, OnLoaded, config, null, false);
        }

        private void OnLoaded(ConfigurationWindowManager configurationWindowManager)
        {
           
        }

        private void TvSymbolList_SymbolListChosen(SymbolList symbolList)
        {
            // The numeric id is the text after the last underscore; a code ending "_042" gives 42,
            // while an unparsable suffix loads nothing.
            var symbolListNum = symbolList.InternalCode.Substring(symbolList.InternalCode.LastIndexOf("_") + 1);
            int numId = 0;
            if(int.TryParse(symbolListNum, out numId))
            {
                var symbols = _symbolListsCacheManager.GetSymbols(numId);
                LoadSymbols(symbols);
                
            }

            // The drop-down closes whether or not symbols were loaded.
            _symbolListPopup.Hide();
        }

        private void btnClearSymbols_Click(object sender, EventArgs e)
        {
            // Rows and the symbol list are cleared together, since RemoveAllSymbolControls leaves
            // the list alone.
            RemoveAllSymbolControls();
            _symbolList.Clear();
            lblMessage.Text = "Symbols cleared.";
        }
    }
}
