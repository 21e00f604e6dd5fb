/*
 * Tests a strategy config for the user's own symbol lists, rebuilds the showN column part of a
 * config, keeps a per-Actions allowed flag without holding the Actions alive, and shows a dialog
 * for a why-no-match check. The dialog gathers a symbol, an optional time span, and the alert
 * windows or Multi-Strategy strategies to check. It keeps _items in step with the rows of
 * _choices, so a checked row index leads straight to the object behind it. After OK, the caller
 * reads Symbol, RunHistory, the times and the checked items.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// What the alert windows ask of a strategy's config.
    /// </summary>
    public static class HandlesStrategyUtils
    {
        // A user's own symbol list in a config: SL_0_<list id>=on.
        private static readonly Regex OwnList = new Regex("(?<=^|&)SL_0_(-?\\d+)=on(?=&|$)", RegexOptions.Compiled);

        /// <summary>
        /// Whether the config runs on one of the user's own (private) symbol lists, which others
        /// cannot open. With no lists known yet, any own list counts as private.
        /// </summary>
        public static bool StrategyConfigContainsPrivateList(string config, List<SymbolListsCacheManager.SymbolListInfo> symbolLists)
        {
            // A null config is read as empty, so it has no matches and gives false; the first
            // match that passes ends the scan.
            foreach (Match match in OwnList.Matches(config ?? ""))
            {
                // With null lists any own-list match counts, while an empty non-null list makes
                // every match fail.
                if (symbolLists == null)
                    return true;
                // Group 1 holds the digits with an optional minus, so SL_0_-3=on gives -3.
                int id = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
                // Example: SL_0_12=on with a list whose Id is 12 gives true; with lists 5 and 7
                // only, this match fails and the scan goes on.
                if (symbolLists.Any(list => list.Id == id))
                    return true;
            }
            return false;
        }
    }

    public static class AlertsStrategyExtensions
    {
        /// <summary>
        /// The column part of the strategy's config: show0=...&amp;show1=...&amp;showN= in the
        /// strategy's column order, as the config string writes it.
        /// </summary>
        public static string GetColumnConfig(this PrepairedStrategy strategy)
        {
            StringBuilder config = new StringBuilder();
            IList<IDisplayColumn> columns = strategy.Columns ?? new List<IDisplayColumn>();
            // The loop runs one past the last column, so it always ends with an empty entry:
            // columns A and B give show0=A&show1=B&show2=, and null or no Columns give show0=.
            for (int i = 0; i <= columns.Count; i++)
            {
                if (config.Length > 0)
                    config.Append('&');
                config.Append("show").Append(i.ToString(CultureInfo.InvariantCulture)).Append('=');
                // Codes are URL-encoded so an & or = inside one cannot split the pair.
                if (i < columns.Count)
                    config.Append(WebUtility.UrlEncode(columns[i].InternalCode));
            }
            return config.ToString();
        }
    }

    public static class AlertsActionsExtensions
    {
        /// <summary>
        /// Starts true, so a flag created by GetOrCreateValue allows until set otherwise.
        /// </summary>
        private sealed class Flag { public bool Allowed = true; }
        /// <summary>
        /// Weak keys: the table keeps no Actions alive, and each flag goes away with its Actions.
        /// </summary>
        private static readonly ConditionalWeakTable<Actions, Flag> Allowed = new ConditionalWeakTable<Actions, Flag>();

        /// <summary>
        /// Whether this window may act on its alerts at all (an End of Candle window without
        /// permission shows no alerts, so it plays and says nothing).
        /// </summary>
        public static void setAllowed(this Actions actions, bool allowed)
        {
            Allowed.GetOrCreateValue(actions).Allowed = allowed;
        }

        public static bool IsAllowed(this Actions actions)
        {
            Flag flag;
            // An Actions never passed to setAllowed counts as allowed.
            return !Allowed.TryGetValue(actions, out flag) || flag.Allowed;
        }
    }

    /// <summary>
    /// Asks which windows (or which strategies of a Multi-Strategy window) to check for a symbol
    /// that did not show up, and over which time: live, or a span of history. The caller then
    /// starts a WhyNoMatch for each one chosen.
    /// </summary>
    public class MissingSymbolCheckFormChooser : Form
    {
        private readonly TextBox _symbol = new TextBox { Dock = DockStyle.Fill, CharacterCasing = CharacterCasing.Upper };
        private readonly CheckBox _filterToColumns = new CheckBox { Text = "Only the filters shown as columns", AutoSize = true };
        private readonly CheckBox _history = new CheckBox { Text = "Check a time in the past", AutoSize = true };
        private readonly DateTimePicker _start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "g", Enabled = false };
        private readonly DateTimePicker _end = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "g", Enabled = false };
        private readonly CheckedListBox _choices = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        /// <summary>
        /// Parallel to _choices.Items: row i of the list box is _items[i], so every add or insert
        /// must touch both at the same index.
        /// </summary>
        private readonly List<object> _items = new List<object>();
        /// <summary>
        /// Set only by the Multi-Strategy constructor; it makes RunHistory true whatever the box
        /// shows.
        /// </summary>
        private readonly bool _alwaysHistory;

        /// <summary>Checks the given alert window, and offers every other open one.</summary>
        public MissingSymbolCheckFormChooser(AlertForm alertForm)
        {
            Build("Alert windows to check");
            foreach (AlertForm form in Application.OpenForms.OfType<AlertForm>())
            {
                _items.Add(form);
                // Every open AlertForm is offered in OpenForms order; only the given one starts
                // checked.
                _choices.Items.Add(form.ToString(), form == alertForm);
            }
            // A given window not among the open forms is still put first and checked.
            if (!_items.Contains(alertForm))
            {
                _items.Insert(0, alertForm);
                _choices.Items.Insert(0, alertForm.ToString());
                _choices.SetItemChecked(0, true);
            }
        }

        /// <summary>Offers the strategies of the window, all checked; the check covers a span of time.</summary>
        public MissingSymbolCheckFormChooser(MultiStrategy multiStrategy)
        {
            Build("Strategies to check");
            _alwaysHistory = true;
            // Build has already hooked CheckedChanged, so checking the box here enables the From
            // and To pickers; disabling the box next leaves them enabled but stops the user
            // unchecking it.
            _history.Checked = true;
            _history.Enabled = false;
            foreach (MultiStrategy.DataWatcher strategy in multiStrategy.MultiStrategyConfiguration.Strategies)
            {
                _items.Add(strategy);
                // A strategy without a name is listed by its config string.
                _choices.Items.Add(string.IsNullOrEmpty(strategy.Name) ? strategy.Config : strategy.Name, true);
            }
        }

        public string Symbol { get { return _symbol.Text.Trim(); } }
        public bool FilterToColumns { get { return _filterToColumns.Checked; } }
        public bool RunHistory { get { return _alwaysHistory || _history.Checked; } }
        public DateTime StartTime { get { return _start.Value; } }
        public DateTime EndTime { get { return _end.Value; } }

        public IEnumerable<AlertForm> CheckedAlertForms
        {
            // ToList snapshots the checked rows; in the Multi-Strategy dialog no item is an
            // AlertForm, so this is empty.
            get { return _choices.CheckedIndices.Cast<int>().Select(i => _items[i]).OfType<AlertForm>().ToList(); }
        }

        public List<StrategyConfig> GetSelectedStrategies()
        {
            List<StrategyConfig> result = new List<StrategyConfig>();
            foreach (int i in _choices.CheckedIndices)
            {
                MultiStrategy.DataWatcher strategy = _items[i] as MultiStrategy.DataWatcher;
                // Alert-window rows are skipped, so the alert-window dialog yields an empty list.
                if (strategy == null)
                    continue;
                // StrategyConfig is a struct, filled field by field without new.
                StrategyConfig config;
                config.Config = strategy.Config;
                config.ConfigurationType = ConfigurationType.Alerts;
                result.Add(config);
            }
            return result;
        }

        private void Build(string listTitle)
        {
            Text = "Why no match?";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(420, 380);
            Font = GuiEnvironment.FontSettings ?? Font;
            DateTime now = DateTime.Now;
            // 9:30 today, or an hour back if now is before 9:30: at 8:00 the span is 7:00 to 8:00,
            // at 11:00 it is 9:30 to 11:00.
            _start.Value = now.Date.AddHours(9.5) > now ? now.AddHours(-1) : now.Date.AddHours(9.5);
            _end.Value = now;
            // The pickers start disabled and follow the history box from here on.
            _history.CheckedChanged += (s, e) => _start.Enabled = _end.Enabled = _history.Checked;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(10) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.Controls.Add(new Label { Text = "Symbol", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            layout.Controls.Add(_symbol, 1, 0);
            layout.Controls.Add(_filterToColumns, 0, 1);
            layout.SetColumnSpan(_filterToColumns, 2);
            layout.Controls.Add(_history, 0, 2);
            layout.SetColumnSpan(_history, 2);
            layout.Controls.Add(new Label { Text = "From", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 3);
            layout.Controls.Add(_start, 1, 3);
            layout.Controls.Add(new Label { Text = "To", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 4);
            layout.Controls.Add(_end, 1, 4);
            var title = new Label { Text = listTitle, AutoSize = true };
            layout.Controls.Add(title, 0, 5);
            layout.SetColumnSpan(title, 2);
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(_choices, 0, 6);
            layout.SetColumnSpan(_choices, 2);
            for (int i = 0; i < 6; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(6) };
            // With right-to-left flow the first added, Cancel, sits at the far right and OK to its
            // left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            AcceptButton = ok;
            CancelButton = cancel;
            // Adding the Fill layout before the Bottom strip lets WinForms dock the strip first,
            // so the layout fills only what is left.
            Controls.Add(layout);
            Controls.Add(buttons);
            FormClosing += (s, e) =>
            {
                // Only an OK close is checked; Cancel or the close box close at once.
                if (DialogResult != DialogResult.OK)
                    return;
                // The first problem found is shown: no symbol, then no row checked, then, for a
                // history check, a From not earlier than To.
                string problem = Symbol.Length == 0 ? "Enter a symbol."
                    : _choices.CheckedIndices.Count == 0 ? "Check at least one to look at."
                    : RunHistory && StartTime >= EndTime ? "The From time must be earlier than the To time."
                    : null;
                if (problem == null)
                    return;
                MessageBox.Show(this, problem, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Cancelling the close keeps the dialog open for correction.
                e.Cancel = true;
            };
        }
    }
}
