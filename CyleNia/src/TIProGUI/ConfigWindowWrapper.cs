/*
 * Collects the options for a configuration dialog, shows the dialog through a replaceable factory,
 * and carries the user's choices back to the caller. A caller gets a wrapper from DefaultFactory
 * (by default a TraditionalConfigWindowWrapper), sets the public properties, then calls ShowIt,
 * which blocks on a modal ConfigWindow built from those properties. When ShowIt returns, Strategy,
 * StrategyChanges and SingleStockWindowValue hold the results. For the BUTTON configuration type,
 * VisibleCustomColumns holds the result instead. Canceled and CanceledAIColumnConfig report
 * whether OK was pressed.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Subclasses supply ShowIt, and the base only stores inputs and outputs, so the properties
    /// must be set before ShowIt and read after it.
    /// </summary>
    public abstract class ConfigWindowWrapper
    {
        /// <summary>
        /// Signature of DefaultFactory, so the concrete wrapper can be swapped without changing
        /// callers.
        /// </summary>
        public delegate ConfigWindowWrapper Factory(ConfigurationType configurationType, IConnectionMaster connectionMaster);

        /// <summary>
        /// Copies only the listed inputs. SetMinFilter, SetMaxFilter, IsDefaultStrategy,
        /// MultiStrategies, the custom column lists, SingleStockWindowValue, RaceConfigMode and
        /// every result stay at their defaults in the new wrapper. The extra columns are added to
        /// this wrapper's own list, so the two wrappers share column objects but not the list.
        /// </summary>
        protected ConfigWindowWrapper(ConfigWindowWrapper other)
        {
            this.HideColumns = other.HideColumns;
            this.OnlyShowColumns = other.OnlyShowColumns;
            this._extraColumns.AddRange(other._extraColumns);
            this.AllowOkayImmediately = other.AllowOkayImmediately;
            this.SortBy = other.SortBy;
            this.InitialFilter = other.InitialFilter;
            this.ConfigurationType = other.ConfigurationType;
            this.ConnectionMaster = other.ConnectionMaster;
            this.InitialConfig = other.InitialConfig;
            this.NotAWindow = other.NotAWindow;
            this.UseCaseName = other.UseCaseName;
            this.IsSingleStock = other.IsSingleStock;
            this.UsingOddsMaker = other.UsingOddsMaker;
            this.ColumnCount = other.ColumnCount;
        }

        protected ConfigWindowWrapper(ConfigurationType configurationType, IConnectionMaster connectionMaster)
        {
            ConfigurationType = configurationType;
            ConnectionMaster = connectionMaster;
        }

        /// <summary>
        /// Public and writable, so whatever is assigned here decides which wrapper type every
        /// caller of DefaultFactory gets.
        /// </summary>
        public static Factory DefaultFactory = TraditionalConfigWindowWrapper.Factory;
        public PrepairedStrategy Strategy { get; protected set; }

        /// <summary>
        /// Also true before ShowIt has run, and unchanged by a BUTTON dialog, since that path never
        /// sets Strategy.
        /// </summary>
        public bool Canceled
        {
            get
            {
                return Strategy == null;
            }
        }

        /// <summary>
        /// Result for the BUTTON configuration type: null after a cancel there, but otherwise
        /// whatever the caller last set if ShowIt ran for another type.
        /// </summary>
        public bool CanceledAIColumnConfig
        {
            get
            {
                return VisibleCustomColumns == null;
            }
        }
        public bool HideColumns { get; set; }

        public bool OnlyShowColumns { get; set; }

        /// <summary>
        /// Readonly, so the list instance never changes; callers add to it through ExtraColumns.
        /// </summary>
        private readonly List<IDisplayColumn> _extraColumns = new List<IDisplayColumn>();

        public List<IDisplayColumn> ExtraColumns
        {
            get { return _extraColumns; }
        }

        public bool AllowOkayImmediately { get; set; }

        public string SortBy { get; set; }

        public string InitialFilter { get; set; }
        public double? SetMinFilter { get; set; }
        public double? SetMaxFilter { get; set; }

        public ConfigurationType ConfigurationType { get; private set; }

        public IConnectionMaster ConnectionMaster { get; private set; }

        public string InitialConfig { get; set; }

        public bool NotAWindow { get; set; }
        public bool IsSingleStock { get; set; }
        public bool IsDefaultStrategy { get; set; }
        public bool UsingOddsMaker { get; set; }

        public string UseCaseName { get; set; }


        public List<MultiStrategy.DataWatcher> MultiStrategies { get; set; }
        public Dictionary<string, string> StrategyChanges { get; set; }

        /// <summary>-1 if we use the default configuration window, in which 
        /// case we don't have to remember anything.  Or the start value to 
        /// remember for the next time we open the single stocks configuration 
        /// window.</summary>
        public int SingleStockWindowValue { get; set; }

        public List<ColumnInfo> AllCustomColumns { get; set; }

        public List<ColumnInfo> VisibleCustomColumns { get; set; }

        /// <summary>
        /// Settable only inside this assembly, and passed straight to ConfigWindow by ShowIt.
        /// </summary>
        public int ColumnCount { get; internal set; }

        public bool RaceConfigMode { get; set; }

        public abstract void ShowIt();
    }

    public class TraditionalConfigWindowWrapper : ConfigWindowWrapper
    {
        public TraditionalConfigWindowWrapper(ConfigurationType configurationType, IConnectionMaster connectionMaster)
            : base(configurationType, connectionMaster)
        {
        }

        public TraditionalConfigWindowWrapper(ConfigWindowWrapper other)
            : base(other)
        {
        }

        /// <summary>
        /// Matches the Factory delegate and is the value DefaultFactory starts with.
        /// </summary>
        public new static ConfigWindowWrapper Factory(ConfigurationType configurationType, IConnectionMaster connectionMaster)
        {
            return new TraditionalConfigWindowWrapper(configurationType, connectionMaster);
        }

        public override void ShowIt()
        {
            // The using block disposes the window once results are copied out. ExtraColumns goes
            // in as a read-only view, so the window cannot add or remove entries in it.
            using (ConfigWindow window = new ConfigWindow(ConfigurationType, ConnectionMaster, InitialConfig, OnlyShowColumns, AllowOkayImmediately, HideColumns, ExtraColumns.AsReadOnly(), UseCaseName, NotAWindow, MultiStrategies, IsSingleStock, UsingOddsMaker, SetMinFilter, SetMaxFilter, AllCustomColumns, VisibleCustomColumns, ColumnCount))
            {
                // Sort and filter are applied after construction and before the dialog is shown; a
                // null value leaves the window's own default.
                if (SortBy != null) window.serverSortFromOutside(SortBy);
                if (InitialFilter != null) window.configFromOutside(InitialFilter, SetMinFilter, SetMaxFilter);
                // The BUTTON type only edits visible custom columns and leaves Strategy untouched;
                // every other type picks a strategy.
                if (ConfigurationType == ConfigurationType.BUTTON)
                {
                    window.ShowDialog();
                    if (window.DialogResult == DialogResult.OK)
                    {
                        VisibleCustomColumns = window.GetVisibleCustomColumns();
                    }
                    else
                    {
                        VisibleCustomColumns = null;
                    }
                }
                else
                {
                    // Hands the window the start value kept from the previous OK; it is read back
                    // below only when OK is pressed again.
                    window.setListStart(SingleStockWindowValue);
                    window.showWaitPanel();
                    window.ShowDialog();
                    // On cancel only Strategy is cleared, while StrategyChanges and
                    // SingleStockWindowValue keep their previous values.
                    if (window.DialogResult == DialogResult.OK)
                    {
                        Strategy = window.Strategy;
                        StrategyChanges = window.StrategyChanges;
                        SingleStockWindowValue = window.getListStart();
                    }
                    else
                    {
                        Strategy = null;
                    }
                }
            }
        }
    }
}
