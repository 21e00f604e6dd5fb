using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The "common symbol lists" box of the config window: one check box per list. Ticking a box
    /// raises SymbolListEnableChanged; "Remove from this list" in a box's menu takes the box away
    /// and raises SymbolListRemoved. In the multi-strategy editor a box can also show that only
    /// some of the strategies use the list.
    /// </summary>
    public class SymbolListChooserPanel : FlowLayoutPanel
    {
        private ConfigurationType _configurationType = ConfigurationType.Alerts;
        private bool _settingState;

        public event SymbolListEnableChangedDelegate SymbolListEnableChanged;
        public event SymbolListRemovedDelegate SymbolListRemoved;

        public SymbolListChooserPanel()
        {
            FlowDirection = FlowDirection.TopDown;
            WrapContents = false;
            AutoScroll = true;
            BorderStyle = BorderStyle.FixedSingle;
        }

        public void setConFigurationType(ConfigurationType configurationType)
        {
            _configurationType = configurationType;
        }

        private SymbolListCheckBox Find(SymbolList symbolList)
        {
            foreach (Control control in Controls)
            {
                SymbolListCheckBox checkBox = control as SymbolListCheckBox;
                if (null != checkBox && Equals(checkBox.SymbolList, symbolList))
                    return checkBox;
            }
            return null;
        }

        /// <summary>
        /// Shows the list (once), unticked.
        /// </summary>
        public void AddSymbolList(SymbolList symbolList)
        {
            AddSymbolList(symbolList, false);
        }

        /// <summary>
        /// Shows the list (once) and sets its tick without raising SymbolListEnableChanged.
        /// </summary>
        public void AddSymbolList(SymbolList symbolList, bool listEnabled)
        {
            SymbolListCheckBox checkBox = Find(symbolList);
            if (null == checkBox)
            {
                checkBox = new SymbolListCheckBox();
                checkBox.SymbolList = symbolList;
                checkBox.AutoSize = true;
                checkBox.Text = symbolList.Description;
                if (-1 != symbolList.InternalCode.IndexOf("SL_0_"))
                    checkBox.Text += " (personal)";
                checkBox.CheckStateChanged += CheckBox_CheckStateChanged;
                checkBox.SymbolListRemoved += CheckBox_SymbolListRemoved;
                Controls.Add(checkBox);
            }
            SetState(checkBox, listEnabled ? CheckState.Checked : CheckState.Unchecked);
        }

        public void ClearSymbolLists()
        {
            _settingState = true;
            try
            {
                foreach (Control control in Controls)
                    if (control is SymbolListCheckBox)
                        ((SymbolListCheckBox)control).Checked = false;
            }
            finally
            {
                _settingState = false;
            }
        }

        /// <summary>
        /// Multi-strategy editing: a list used by all strategies is ticked, by none unticked, by
        /// some shown as undecided.
        /// </summary>
        public void setSymbolListMultiSelectStatus(Dictionary<SymbolList, ConfigWindow.MultiSelectStatus> status)
        {
            foreach (KeyValuePair<SymbolList, ConfigWindow.MultiSelectStatus> pair in status)
            {
                AddSymbolList(pair.Key, pair.Value == ConfigWindow.MultiSelectStatus.All);
                if (pair.Value == ConfigWindow.MultiSelectStatus.Some)
                    SetState(Find(pair.Key), CheckState.Indeterminate);
            }
        }

        private void SetState(SymbolListCheckBox checkBox, CheckState state)
        {
            _settingState = true;
            try
            {
                checkBox.ThreeState = state == CheckState.Indeterminate;
                checkBox.CheckState = state;
            }
            finally
            {
                _settingState = false;
            }
        }

        private void CheckBox_CheckStateChanged(object sender, System.EventArgs e)
        {
            SymbolListCheckBox checkBox = (SymbolListCheckBox)sender;
            if (_settingState || checkBox.CheckState == CheckState.Indeterminate)
                return;
            // Once the user decides, an undecided box becomes a plain one.
            checkBox.ThreeState = false;
            if (null != SymbolListEnableChanged)
                SymbolListEnableChanged(checkBox.SymbolList, checkBox.Checked);
        }

        private void CheckBox_SymbolListRemoved(SymbolListCheckBox checkBox, SymbolList symbolList)
        {
            Controls.Remove(checkBox);
            checkBox.Dispose();
            if (null != SymbolListRemoved && null != symbolList)
                SymbolListRemoved(symbolList);
        }
    }
}
