/*
 * Keeps the ordered list of strategy watchers for a multi-strategy window and the column layout
 * they share. User actions such as add, copy, delete, configure, collaborate, recolor and column
 * picking open dialogs. Their results are written into the watchers, and the owner is asked to
 * redraw, clear or reset. Configure and collaborate append a fresh unconfigured watcher when none
 * is left, so a blank entry stays available. GetCollaborationString packs every valid watcher into
 * one comma-joined string, and SetConfiguration parses that format back through
 * generateMultiStrategy to rebuild the whole list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;
using System.Drawing;
using System.Xml;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    public class MultiStrategyConfiguration
    {
        /// <summary>
        /// Receives redraw, clear-data and grid-reset calls, and is handed to every watcher created
        /// here.
        /// </summary>
        private MultiStrategy _owner;
        /// <summary>
        /// Query-string fragment of "&amp;showN=" entries that is appended to the column dialog's
        /// starting config. It is replaced by the dialog's result or by the first parsed entry in
        /// SetConfiguration.
        /// </summary>
        public string Columns { get; set; }
        private List<MultiStrategy.DataWatcher> myStrategies = new List<MultiStrategy.DataWatcher>();
        /// <summary>
        /// Localized phrase nodes used for dialog titles and for the name that marks the blank
        /// new-strategy entry.
        /// </summary>
        List<XmlNode> _phrases;
        public ColorDialog colorBox = new ColorDialog();
        /// <summary>
        /// Holds the last label returned by the color form; only its two colors are read.
        /// </summary>
        private Label _label = new Label();
        private readonly IConnectionMaster _connectionMaster;

        public MultiStrategyConfiguration(MultiStrategy owner, IConnectionMaster connectionMaster)
        {
            _owner = owner;
            _connectionMaster = connectionMaster;
            Columns = "&show0=Price&show1=TV&show2=RV&show3=RD&show4=";
            _phrases = XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_CONFIG"), "PHRASES");
        }

        public List<MultiStrategy.DataWatcher> Strategies
        {
            get { return myStrategies; }
        }

        /// <summary>
        /// Stops every watcher before emptying the list; SetConfiguration calls this before
        /// rebuilding from parsed entries.
        /// </summary>
        public void RemoveAllStrategies()
        {
            foreach (MultiStrategy.DataWatcher strategy in myStrategies)
            {
                strategy.Stop();
            }
            myStrategies.Clear();
        }

        public void setStrategyColors(MultiStrategy.DataWatcher dataWatcher)
        {
            // Colors are applied and the table redrawn only when the form closes with OK; the form
            // is disposed either way.
            StratgyColors colorForm = new StratgyColors(dataWatcher);
            colorForm.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "SET_STRATEGY_COLORS"), "TEXT", "***");
            colorForm.ShowDialog();
            if (colorForm.DialogResult == DialogResult.OK)
            {
                _label = colorForm.returnColors();
                dataWatcher.Style.ForeColor = _label.ForeColor;
                dataWatcher.Style.BackColor = _label.BackColor;
                _owner.RedrawTable();
            }
            colorForm.Dispose();
        }

        /// <summary>
        /// Assigning Config to itself re-runs the Config setter on each watcher; setColumns calls
        /// this after the column dialog whether or not it was canceled.
        /// </summary>
        public void updateColumns()
        {
            foreach (MultiStrategy.DataWatcher strategy in myStrategies)
            {
                strategy.Config = strategy.Config;
            }
        }

        public void setColumns(ColumnListState state)
        {
            // The dialog starts from a fixed prefix followed by the current Columns, so it opens
            // showing the present column choices.
            string initial = "O=8000000000000000000000000_41D_0&WN=My+Alerts" + Columns;
            var cw = ConfigWindowWrapper.DefaultFactory(ConfigurationType.ALERT, _connectionMaster);
            cw.InitialConfig = initial;
            cw.OnlyShowColumns = true;
            // Display-only fields listed under MULTI_STRATEGY_WINDOW/COLUMNS are offered alongside
            // the dialog's own columns.
            foreach (XmlNode xmlNode in XmlHelper.Enum(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_WINDOW"), "COLUMNS")))
            {
                cw.ExtraColumns.Add(new DisplayOnlyField(xmlNode));
            }
            cw.UseCaseName = "MultiStratColumns";
            cw.ShowIt();
            // On cancel, Columns and state are left unchanged; on accept, the new column config is
            // stored and state is marked newer.
            if (!cw.Canceled)
            {
                Columns = cw.Strategy.GetColumnConfig();
                state.isNewer = true;
            }
            updateColumns();
        }

        public void add()
        {
            myStrategies.Add(new MultiStrategy.DataWatcher(_owner));
        }

        /// <summary>
        /// Builds the blank trailing entry: settings are loaded from a null node, the owner's
        /// no-repeat mode is copied as both current and previous setting, and the delay table is
        /// emptied before the entry is appended.
        /// </summary>
        public void addNewOdds()
        {
            XmlNode xmlNode = null;

            var newStrategy = new MultiStrategy.DataWatcher(_owner);
            newStrategy._userOddsSettings.Load(xmlNode);
            newStrategy.InNoRepeatMode = _owner.InNoRepeatMode;
            newStrategy.PreviousNoRepeatModeSetting = _owner.InNoRepeatMode;
            newStrategy.StrategyDelayTable.Clear();
            myStrategies.Add(newStrategy);
        }

        public void delete(MultiStrategy.DataWatcher dataWatcher, int index)
        {
            // Only an entry whose name differs from the localized new-strategy phrase is stopped
            // and removed, so the blank entry stays; index must be the watcher's position in the
            // list.
            if (dataWatcher.Name != XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "NEW_STRATEGY"), "TEXT", "***"))
            {
                dataWatcher.Stop();
                myStrategies.RemoveAt(index);
                _owner.onClearData();
            }
            // Runs whether or not anything was removed, resetting the owner's grid once a single
            // entry remains.
            if (myStrategies.Count == 1) { _owner.resetGrid(); };
        }

        public void copy(MultiStrategy.DataWatcher dataWatcher)
        {
            // The source config is read first and assigned only after the copy is in the list.
            string previousConfig = dataWatcher.Config;
            MultiStrategy.DataWatcher item = new MultiStrategy.DataWatcher(_owner);
            item.Style.ForeColor = dataWatcher.Style.ForeColor;
            item.Style.BackColor = dataWatcher.Style.BackColor;
            myStrategies.Add(item);
            item.Config = previousConfig;
            item._odds = dataWatcher._odds;
            item._userOddsSettings = dataWatcher._userOddsSettings;

            // Keep an empty new strategy row last.
            int lastItemIndex = myStrategies.Count - 1;
            int nextToLastItemIndex = lastItemIndex - 1;
            // Swaps the copy ahead of a blank entry. Example: [A, blank] becomes [A, blank, copy];
            // index 1 fails ConfigValid, so the result is [A, copy, blank]. A copy added to an
            // empty list gives nextToLast of -1 and no swap.
            if (nextToLastItemIndex >= 0 && !myStrategies[nextToLastItemIndex].ConfigValid())
            {
                myStrategies[lastItemIndex] = myStrategies[nextToLastItemIndex];
                myStrategies[nextToLastItemIndex] = item;
            }

            _owner.onClearData();
        }

        public void configureStrategy(MultiStrategy.DataWatcher dataWatcher)
        {
            // The dialog hides columns, so only the strategy config changes here.
            string initial = dataWatcher.Config;
            var cw = ConfigWindowWrapper.DefaultFactory(ConfigurationType.ALERT, _connectionMaster);
            cw.InitialConfig = initial;
            cw.HideColumns = true;
            cw.UseCaseName = "MultiStrat";
            cw.NotAWindow = true;
            cw.ShowIt();
            if (!cw.Canceled)
            {
                dataWatcher.Config = cw.Strategy.MakeConfigString();
                // When this is the only watcher, the owner refreshes its columns; a blank entry is
                // appended if the edit used up the last one.
                if (myStrategies.Count == 1) { _owner.RefreshColumns(); }
                if (!NewStrategyPresent(myStrategies))
                {
                    addNewOdds();
                }

                _owner.onClearData();
            }
        }

        public void collaborate(MultiStrategy.DataWatcher dataWatcher, Boolean showWarning=false)
        {
            CollaborateForm collab = new CollaborateForm();
            // The dialog is prefilled with the ALERT_WINDOW prefix followed by this watcher's
            // config.
            collab.ConfigString = XmlHelper.PropertyForCulture(
                    XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "ALERT_WINDOW"), "CONFIG_PREFIX"), "BASE", "***") +
                    dataWatcher.Config;
            collab.Text = XmlHelper.PropertyForCulture(XmlHelper.Node(_phrases, "COLLABORATE"), "TEXT", "***");
            collab.ShowWarning = showWarning;
            collab.ShowDialog();
            // A non-empty accepted string replaces the config wholesale, without the color or
            // columns handling that SetConfiguration does.
            if ((collab.DialogResult == DialogResult.OK) && (collab.ConfigString != ""))
            {
                dataWatcher.Config = collab.ConfigString;
                if (!NewStrategyPresent(myStrategies))
                {
                    addNewOdds();
                }
            }
            collab.Dispose();
        }

        private const string FOREGROUND_PREFIX = "&Foreground=";
        private const string BACKGROUND_PREFIX = "&Background=";

        /// <summary>
        /// Builds entries such as "cfgA&amp;Foreground=-16777216&amp;Background=-1&amp;disabled=1"
        /// (black text on white, disabled) joined by commas. Watchers failing ConfigValid are
        /// skipped, the trailing comma is trimmed, and no valid watchers gives "".
        /// </summary>
        public string GetCollaborationString()
        {
            string multiStrategyConfig = "";
            foreach (MultiStrategy.DataWatcher strategy in this.Strategies)
            {
                if (strategy.ConfigValid())
                {
                    string foreGround = strategy.Style.ForeColor.ToArgb().ToString();
                    string backGround = strategy.Style.BackColor.ToArgb().ToString();
                    multiStrategyConfig += strategy.Config + FOREGROUND_PREFIX + foreGround + BACKGROUND_PREFIX + backGround;
                    if (strategy.Disabled)
                    {
                        multiStrategyConfig += "&disabled=1";
                    }
                    multiStrategyConfig += ",";
                }
            }
            multiStrategyConfig = multiStrategyConfig.TrimEnd(',');
            return multiStrategyConfig;

        }


        public Boolean collaborateAll(Boolean showWarning= false)
        {
            CollaborateForm collab = new CollaborateForm();
            // The dialog shows the MULTI_STRATEGY_CONFIG prefix followed by the packed string of
            // all valid watchers.
            string multiStrategyConfig = GetCollaborationString();
            collab.ConfigString = XmlHelper.PropertyForCulture(
                    XmlHelper.Node(XmlHelper.Node(GuiEnvironment.XmlConfig, "MULTI_STRATEGY_CONFIG"), "CONFIG_ALL_PREFIX"), "BASE", "***") +
                    multiStrategyConfig;
            collab.ShowWarning = showWarning;
            collab.ShowDialog();

            // Returns true only for OK with a non-empty string, in which case the whole list has
            // already been replaced.
            var isOkay = collab.DialogResult == DialogResult.OK && !string.IsNullOrEmpty(collab.ConfigString);
            if (isOkay)
            {
                SetConfiguration(collab.ConfigString);
            }
            collab.Dispose();
            return isOkay;
        }

        /// <summary>
        /// These separators mirror what GetCollaborationString writes; COLUMNS_NUMBERSSPLIT_ON is
        /// used only to count column entries.
        /// </summary>
        private static readonly char[] MULTI_SPLIT_ON = { ',' };
        private static readonly string[]  COLUMNS_SPLIT_ON = { "&show0" };
        private static readonly string[]  COLUMNS_NUMBERSSPLIT_ON = { "&show" };
        private static readonly string[] FOREGROUND_SPLIT = { "&Foreground=" };
        private static readonly string[] BACKGROUND_SPLIT = { "&Background=" };
        private static readonly string[] DISABLE_SPLIT = { "&disabled=" };
        private const string DEFAULT_CONFIG = "O=8000000000000000000000000_41D_0&WN=My+Alerts&show0=Price&show1=TV&show2=RV&show3=RD&show4=";

        public void SetConfiguration(string config)
        {
            // An empty parse result leaves the columns and watchers untouched.
            List<Strategies> multiStrategyList = generateMultiStrategy(config);
            if (multiStrategyList.Count > 0)
            {
                // Shared columns come from the first entry only; every entry is rebuilt as a new
                // watcher, and a blank entry is appended last.
                Columns = multiStrategyList[0].Columns;
                RemoveAllStrategies();
                foreach (Strategies strategies in multiStrategyList)
                {
                    MultiStrategy.DataWatcher item = new MultiStrategy.DataWatcher(_owner);
                    item.Config = strategies.SingleConfig;
                    item.Style.ForeColor = Color.FromArgb(strategies.ForeGroundColor);
                    item.Style.BackColor = Color.FromArgb(strategies.BackGroundColor);
                    item.Disabled = strategies.Disabled;
                    item._userOddsSettings.Load(null);
                    myStrategies.Add(item);
                }
                addNewOdds();
            }
        }

        /// <summary>
        /// Traces
        /// "X&amp;show0=Price&amp;show1=TV&amp;Foreground=-16777216&amp;Background=-1&amp;disabled=1".
        /// The disabled split gives two parts, so the entry is disabled. The foreground split gives
        /// "X&amp;show0=Price&amp;show1=TV" and "-16777216&amp;Background=-1". The "&amp;show0"
        /// split gives "X" and "=Price&amp;show1=TV".
        /// </summary>
        private static List<Strategies> generateMultiStrategy(string encoded)
        {
            List<Strategies> multiStrategyList = new List<Strategies>();
            try
            {
                string[] rawScans = encoded.Split(MULTI_SPLIT_ON);
                foreach (string scan in rawScans)
                {
                    Strategies item = new Strategies();
                    string[] columnSplit = null;
                    string[] colorSplit = null;
                    string[] columnNumbersSplit = null;
                    string[] splitDisabled = scan.Split(DISABLE_SPLIT, StringSplitOptions.RemoveEmptyEntries);
                    columnSplit = splitDisabled[0].Split(FOREGROUND_SPLIT, StringSplitOptions.RemoveEmptyEntries);
                    columnNumbersSplit = columnSplit[0].Split(COLUMNS_SPLIT_ON, StringSplitOptions.RemoveEmptyEntries);
                    // An entry with no "&show0" keeps its whole text as config and gets the single
                    // empty column "&show0=".
                    if (columnNumbersSplit.Length == 1)
                    {
                        item.SingleConfig = columnNumbersSplit[0];
                        item.Columns = "&show0=";
                    }
                    else
                    {
                        // Counts existing columns to add the next empty slot. In the example,
                        // "=Price&show1=TV" splits into two parts, giving
                        // "&show0=Price&show1=TV&show2=".
                        int numberOfColumns = columnNumbersSplit[1].Split(COLUMNS_NUMBERSSPLIT_ON, StringSplitOptions.RemoveEmptyEntries).Length;
                        item.SingleConfig = columnNumbersSplit[0];
                        item.Columns = "&show0" + columnNumbersSplit[1] + "&show" + numberOfColumns.ToString() + "=";
                    }
                    // Splits the color part on "&Background="; an entry without "&Foreground="
                    // throws here on columnSplit[1] and falls to the catch.
                    colorSplit = columnSplit[1].Split(BACKGROUND_SPLIT, StringSplitOptions.RemoveEmptyEntries);
                    if (colorSplit.Length == 2)
                    {
                        item.ForeGroundColor = Convert.ToInt32(colorSplit[0]);
                        item.BackGroundColor = Convert.ToInt32(colorSplit[1]);
                    }
                    else if (colorSplit.Length == 1)
                    {
                        item.ForeGroundColor = Convert.ToInt32(colorSplit[0]);
                        item.BackGroundColor = System.Drawing.Color.White.ToArgb();
                    }
                    // "&disabled=" followed by any value yields two parts; with nothing after it,
                    // empty entries are dropped and the entry stays enabled.
                    if (splitDisabled.Length == 2)
                    {
                        item.Disabled = true;
                    }


                    multiStrategyList.Add(item);
                }
            }
            catch
            {
                // When the first entry fails, the empty list is returned and SetConfiguration does
                // nothing. Otherwise entries parsed so far are kept and a default black-on-white
                // entry is added after them.
                if (multiStrategyList.Count == 0)
                    return multiStrategyList;

                Strategies item = new Strategies();
                item.SingleConfig = DEFAULT_CONFIG;
                item.ForeGroundColor = Color.Black.ToArgb();
                item.BackGroundColor = Color.White.ToArgb();
                multiStrategyList.Add(item);

            }

            return multiStrategyList;
        }

        public Boolean isStrategyListEmpty()
        {
            if (myStrategies.Count == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True when any watcher fails ConfigValid; configure and collaborate use this to decide
        /// whether a blank entry must be appended.
        /// </summary>
        public Boolean NewStrategyPresent(List<MultiStrategy.DataWatcher> strategies)
        {
            foreach (MultiStrategy.DataWatcher dataWatcher in strategies)
            {
                if (!dataWatcher.ConfigValid())
                {
                    return true;
                }
            }
            return false;
        }
    }
}
