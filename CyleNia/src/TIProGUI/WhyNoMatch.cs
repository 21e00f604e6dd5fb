/*
 * Opens one or more alert windows built from existing strategies so a user can see, for a symbol,
 * how its values compare to the strategy's filters. Each constructor records the symbol, the mode,
 * a control used for UI marshalling and, for history runs, a time range, then asks
 * ConfigurationWindowManager to load each strategy config from the server. The onLoaded callback
 * builds a derived AlertStrategy, adds every min and max filter as a column, records a colour
 * gradient per filter code in _columnColors, and passes the strategy's config string to
 * StartAlertForm. StartAlertForm creates and shows the AlertForm on the UI thread, optionally
 * running it over the stored history range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Collections.Concurrent;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio;
using System.Drawing;

namespace CyleNia.TIProGUI
{
    public class WhyNoMatch
    {
        private IConnectionMaster _connectionMaster;
        private Control _invokeControl;
        private string _symbol = "";
        /// <summary>
        /// Shared by every onLoaded call of this instance, so with several strategies the gradients
        /// for a filter code accumulate and every opened form is handed the same dictionary.
        /// </summary>
        private Dictionary<string, GradientInfo> _columnColors = new Dictionary<string, GradientInfo>();
        private bool _filterToColumns;
        /// <summary>
        /// Set only by the constructors that take a time range; StartAlertForm additionally
        /// requires both times to differ from DateTime.MinValue.
        /// </summary>
        private bool _runHistory = false;
        private DateTime _startTime = DateTime.MinValue;
        private DateTime _endTime = DateTime.MinValue;

        public WhyNoMatch(AlertForm alertForm, string symbol, bool filterToColumns)
        {
            _symbol = symbol;
            _filterToColumns = filterToColumns;
            _invokeControl = alertForm;
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");

            LoadConfig(alertForm.GetConfigString());
        }

        public WhyNoMatch(AlertForm alertForm, string symbol, bool filterToColumns, DateTime startTime, DateTime endTime)
        {
            _symbol = symbol;
            _filterToColumns = filterToColumns;
            _invokeControl = alertForm;
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            _runHistory = true;
            _startTime = startTime;
            _endTime = endTime;

            LoadConfig(alertForm.GetConfigString());
        }

        private void LoadConfig(string config)
        {
            // Each call starts a server load whose result arrives in onLoaded; with several
            // configs, one alert form is opened per loaded strategy.
            new ConfigurationWindowManager().LoadFromServer(
                _connectionMaster, 
                ConfigurationType.Strategy, 
                new ConfigurationWindowManager.OnLoaded(onLoaded),
                config,
                null, false);
        }

        public WhyNoMatch(MultiStrategy multiStrategy, string symbol, bool filterToColumns)
        {
            _symbol = symbol;
            _filterToColumns = filterToColumns;
            _invokeControl = multiStrategy;
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");

            // Loads every strategy config held by the multi-strategy window, one LoadConfig call
            // each.
            StartAlertForms(multiStrategy);
        }

        public WhyNoMatch(MultiStrategy multiStrategy, List<StrategyConfig> strategiesConfig, string symbol, bool filterToColumns, DateTime startTime, DateTime endTime)
        {
            _symbol = symbol;
            _filterToColumns = filterToColumns;
            _invokeControl = multiStrategy;
            _connectionMaster = GuiEnvironment.FindConnectionMaster("");
            _runHistory = true;
            _startTime = startTime;
            _endTime = endTime;

            // Uses the supplied configs rather than asking the window for its own.
            foreach (StrategyConfig strategyConfig in strategiesConfig)
            {
                LoadConfig(strategyConfig.Config);
            }
        }

        private void StartAlertForms(MultiStrategy multiStrategy)
        {
            List<StrategyConfig> strategyConfigs = multiStrategy.GetStrategyConfigs();
            for (int i = 0; i < strategyConfigs.Count; ++i)
            {
                var config = strategyConfigs[i].Config;
                LoadConfig(config);
            }
        }

        void onLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            AlertStrategy strategyForWhyNoMatch = new AlertStrategy(); // Copy of strategy with all filters but only with HighBeta alert

            AlertStrategy currentStrategy = configurationWindowManager.CurrentSettings as AlertStrategy;

            // A loaded configuration that is not an AlertStrategy opens no form.
            if (currentStrategy == null)
                return;


            // create copy of current strategy for all filters
            foreach (IDisplayColumn column in currentStrategy.Columns)
            {
                strategyForWhyNoMatch.Columns.Add(column);
            }

            // True copies the alerts, min and max filters and exchanges; false keeps only the
            // alert found under code "HB" and restricts the window to _symbol as a single symbol.
            if (_filterToColumns)
            {
                // add filters to columns
                foreach (Alert alert in currentStrategy.Alerts)
                {
                    strategyForWhyNoMatch.Alerts.Add(alert);
                }
                strategyForWhyNoMatch.WindowName = currentStrategy.WindowName + " Filters as Columns";
                strategyForWhyNoMatch.MaxFilters = currentStrategy.MaxFilters;
                strategyForWhyNoMatch.MinFilters = currentStrategy.MinFilters;
                strategyForWhyNoMatch.Exchanges = currentStrategy.Exchanges;
            } else
            {
                // add only high beta
                Alert highBetaAlert = configurationWindowManager.FindAlert("HB");
                strategyForWhyNoMatch.Alerts.Add(highBetaAlert);
                strategyForWhyNoMatch.WindowName = currentStrategy.WindowName + " Only " + _symbol;
                strategyForWhyNoMatch.SingleSymbol = _symbol;
                strategyForWhyNoMatch.SymbolListDisposition = SymbolListDisposition.SingleSymbol;
            }

            foreach (KeyValuePair<Filter, string> keyValue in currentStrategy.MaxFilters)
            {
                var filter = keyValue.Key;

                // The Contains check keeps a filter that is already a column from being added
                // twice.
                if (!strategyForWhyNoMatch.Columns.Contains(filter))
                {
                    strategyForWhyNoMatch.Columns.Add(filter);
                }

                double val;
                ServerFormats.TryParse(keyValue.Value, out val);
                GradientInfo gradientInfo = new GradientInfo();
                if (_columnColors.ContainsKey(filter.InternalCode))
                {
                    gradientInfo = _columnColors[filter.InternalCode];
                }
                // For a max filter with value "50", the threshold 50 is added with colours Green,
                // White, Red under the filter's internal code.
                gradientInfo.Add(val, Color.Green, Color.White, Color.Red);
                _columnColors[filter.InternalCode] = gradientInfo;
            }

            foreach (KeyValuePair<Filter, string> keyValue in currentStrategy.MinFilters)
            {
                var filter = keyValue.Key;
                if (!strategyForWhyNoMatch.Columns.Contains(filter))
                {
                    strategyForWhyNoMatch.Columns.Add(filter);
                }

                double val;
                ServerFormats.TryParse(keyValue.Value, out val);
                GradientInfo gradientInfo = new GradientInfo();
                if (_columnColors.ContainsKey(filter.InternalCode))
                {
                    gradientInfo = _columnColors[filter.InternalCode];
                }
                // Min filters use the reverse order, Red, White, Green.
                gradientInfo.Add(val, Color.Red, Color.White, Color.Green);
                _columnColors[filter.InternalCode] = gradientInfo;
            }

            StartAlertForm(strategyForWhyNoMatch.MakeConfigString());
        }

        private void StartAlertForm(string config)
        {
            // onLoaded is a server-load callback, so creating and showing the form is marshalled
            // through the stored control.
            _invokeControl.BeginInvokeIfRequired(new MethodInvoker(() =>
            {
                AlertForm alertForm = new AlertForm(GuiEnvironment.FindConnectionMaster(""), config);
                // History runs only with a recorded range; a DateTime.MinValue start or end opens
                // a live window instead.
                if (_runHistory && _startTime != DateTime.MinValue && _endTime != DateTime.MinValue)
                {
                    alertForm.ExecuteHistory(alertForm.GetConfigString(), _startTime, _endTime);
                }
                alertForm.TextHeaders = true;
                alertForm.ColumnColors(_columnColors);
                alertForm.Show();
            }));
        }
    }
}
