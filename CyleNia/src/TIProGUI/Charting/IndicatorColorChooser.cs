/*
 * Shows a dialog for choosing how an indicator column is coloured: one colour, up/down colours, or
 * a gradient between a top and a bottom colour at two threshold values. The constructor fixes the
 * tab count first, then InitializeComponent builds one tab of controls per indicator into parallel
 * lists indexed by tab. The constructor then copies each indicator's current settings into those
 * controls. Colour buttons edit the selected tab's swatch text box through a ColorDialog, and the
 * radio buttons call SetFormStatus to enable the controls for the chosen mode. Only OK writes the
 * controls back to the indicator and its children.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;


namespace CyleNia.TIProGUI.Charting
{
    public class IndicatorColorChooser : Form, IFont
    {


        /// <summary>
        /// Tab position doubles as list index, since tabs are added in the same order as the list
        /// entries.
        /// </summary>
        private int _currentTabIndex { get { return tabControl.SelectedIndex; } }

        private TiqColumn _indicator;
        public TiqColumn Indicator { get { return _indicator; } }

        /// <summary>
        /// Starts at 1 for the indicator itself. It must be final before InitializeComponent, which
        /// creates exactly this many tabs.
        /// </summary>
        private int _totalTabs = 1;

        /// <summary>
        /// Parallel lists: entry i of each belongs to tab i, where tab 0 is the indicator and tab
        /// i&gt;0 is child i-1.
        /// </summary>
        private List<RadioButton> radioButtonOneColors = new List<RadioButton>();
        private List<RadioButton> radioButtonUpDownColors = new List<RadioButton>();
        private List<TextBox> textBoxOneColors = new List<TextBox>();
        private List<Button> buttonSetOneColors = new List<Button>();
        private List<Button> buttonSetDownColors = new List<Button>();
        private List<TextBox> textBoxDownColors = new List<TextBox>();
        private List<Button> buttonSetUpColors = new List<Button>();
        private List<TextBox> textBoxUpColors = new List<TextBox>();
        private List<RadioButton> radioButtonGradients = new List<RadioButton>();
        private List<Button> buttonSetTopColors = new List<Button>();
        private List<TextBox> textBoxTopColors = new List<TextBox>();
        private List<Button> buttonSetBottomColors = new List<Button>();
        private List<TextBox> textBoxBottomColors = new List<TextBox>();
        private List<TabPage> tabPages = new List<TabPage>();

        public IndicatorColorChooser(TiqColumn indicator, bool isAdd)
        {

            _indicator = indicator;

            // Only a "MACD" indicator gets a tab per child; any other indicator's children get no
            // tab of their own.
            if (_indicator.DisplayName == "MACD")
            {
                _totalTabs += _indicator.ChildIndicators.Count;
            }

            Font = GuiEnvironment.FontSettings;

            // The control lists are empty until this runs, so the loop below depends on this
            // order.
            InitializeComponent();

            StartPosition = FormStartPosition.CenterParent;

            Icon = GuiEnvironment.Icon;

            for (int i = 0; i < _totalTabs; i++)
            {
                TiqColumn indicator1 = _indicator;

                if (i > 0)
                {
                    indicator1 = _indicator.ChildIndicators[i - 1];
                }

                // Any ColorType other than UpDown or Gradient is shown as one colour. Changing
                // these Checked values raises CheckedChanged on the one-colour and up/down radios,
                // which refreshes the enabled state. The gradient radio has no handler.
                if (indicator1.ColorType == IndicatorColorType.UpDown)
                {
                    radioButtonOneColors[i].Checked = false;
                    radioButtonUpDownColors[i].Checked = true;
                    radioButtonGradients[i].Checked = false;
                }
                else if (indicator1.ColorType == IndicatorColorType.Gradient)
                {
                    radioButtonOneColors[i].Checked = false;
                    radioButtonUpDownColors[i].Checked = false;
                    radioButtonGradients[i].Checked = true;

                }
                else
                {
                    radioButtonOneColors[i].Checked = true;
                    radioButtonUpDownColors[i].Checked = false;
                    radioButtonGradients[i].Checked = false;

                }

                // Tests the child's own display name, so only the histogram tab gets
                // positive/negative labels.
                if (i > 0 && _indicator.ChildIndicators[i-1].DisplayName == "MACD_HIST")
                {
                    radioButtonUpDownColors[i].Text = "Use Positive/Negative" + Environment.NewLine + "Colors for Histogram";
                    buttonSetDownColors[i].Text = "Set Negative Color";
                    buttonSetUpColors[i].Text = "Set Positive Color";
                }


                // "N2" gives two decimals with group separators, e.g. 1234.5 becomes "1,234.50" in
                // en-US. double.TryParse in UpdateIndicatorColor accepts that format back.
                textBoxTopColors[i].Text = indicator1.TopGradientValue.ToString("N2");
                textBoxBottomColors[i].Text = indicator1.BottomGradientValue.ToString("N2");

                // An exception here ends colour loading for this tab only; the catch discards it
                // and the loop moves on to the next tab.
                try
                {
                    textBoxUpColors[i].BackColor = indicator1.UpColor;
                    textBoxDownColors[i].BackColor = indicator1.DownColor;
                    textBoxOneColors[i].BackColor = indicator1.Color;
                    textBoxTopColors[i].BackColor = indicator1.TopColor;
                    textBoxBottomColors[i].BackColor = indicator1.BottomColor;

                    // Only the top and bottom boxes carry text, so only they get a ForeColor
                    // derived from their back colour, as ChooseColor does after a pick.
                    textBoxTopColors[i].ForeColor = GradientInfo.AltColor(textBoxTopColors[i].BackColor);
                    textBoxBottomColors[i].ForeColor = GradientInfo.AltColor(textBoxBottomColors[i].BackColor);


                }
                catch (Exception _ex)
                {
                    var stackTrace = _ex.StackTrace;
                }

            }
        }

        private void radioButtonOneColor_CheckedChanged(object sender, EventArgs e)
        {
            SetFormStatus();
        }

        /// <summary>
        /// Recomputes every tab, not only the one that changed. The order is one colour, then
        /// up/down, else gradient, so a tab with no radio checked is treated as gradient. The
        /// swatch text boxes for one and up/down colours stay disabled throughout; only their
        /// buttons toggle.
        /// </summary>
        void SetFormStatus()
        {
            for (int i = 0; i < _totalTabs; i++)
            {
                if (radioButtonOneColors[i].Checked)
                {
                    buttonSetOneColors[i].Enabled = true;

                    buttonSetUpColors[i].Enabled = false;
                    buttonSetDownColors[i].Enabled = false;

                    buttonSetTopColors[i].Enabled = false;
                    buttonSetBottomColors[i].Enabled = false;
                    textBoxTopColors[i].Enabled = false;
                    textBoxBottomColors[i].Enabled = false;
                }
                else if (radioButtonUpDownColors[i].Checked)
                {
                    buttonSetOneColors[i].Enabled = false;

                    buttonSetUpColors[i].Enabled = true;
                    buttonSetDownColors[i].Enabled = true;

                    buttonSetTopColors[i].Enabled = false;
                    buttonSetBottomColors[i].Enabled = false;
                    textBoxTopColors[i].Enabled = false;
                    textBoxBottomColors[i].Enabled = false;
                }
                else
                {
                    buttonSetOneColors[i].Enabled = false;

                    buttonSetUpColors[i].Enabled = false;
                    buttonSetDownColors[i].Enabled = false;

                    buttonSetTopColors[i].Enabled = true;
                    buttonSetBottomColors[i].Enabled = true;
                    textBoxTopColors[i].Enabled = true;
                    textBoxBottomColors[i].Enabled = true;
                }
            }

        }


        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void buttonOk_Click(object sender, EventArgs e)
        {
            // Runs before Close so the caller sees the updated indicator once ShowDialog returns
            // OK.
            UpdateIndicatorsColors();

            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// The parent uses tab 0. For MACD, index is raised before each child, so child k reads tab
        /// k+1. For any other indicator index stays 0, so every child receives the parent's tab
        /// settings.
        /// </summary>
        private void UpdateIndicatorsColors()
        {
            int index = 0;

            UpdateIndicatorColor(_indicator, index);

            if (_indicator.ChildIndicators.Count > 0)
            {

                foreach (var ind in _indicator.ChildIndicators)
                {
                    if (_indicator.DisplayName == "MACD" && index < _totalTabs)
                    {
                        index++;
                    }
                    UpdateIndicatorColor(ind, index);

                }
            }
        }


        /// <summary>
        /// An index with no tab leaves the indicator unchanged.
        /// </summary>
        private void UpdateIndicatorColor(TiqColumn indicator, int index)
        {

            if (radioButtonOneColors.Count <= index)
            {
                return;
            }
            // The mode follows the same precedence as SetFormStatus. All five colours are written
            // whatever the mode, so colours for inactive modes are kept.
            if (radioButtonOneColors[index].Checked)
            {
                indicator.ColorType = IndicatorColorType.One;
            }
            else if (radioButtonUpDownColors[index].Checked)
            {
                indicator.ColorType = IndicatorColorType.UpDown;
            }
            else
            {
                indicator.ColorType = IndicatorColorType.Gradient;
            }

            indicator.UpColor = textBoxUpColors[index].BackColor;
            indicator.DownColor = textBoxDownColors[index].BackColor;
            indicator.Color = textBoxOneColors[index].BackColor;
            indicator.TopColor = textBoxTopColors[index].BackColor;
            indicator.BottomColor = textBoxBottomColors[index].BackColor;

            double gradient;

            // Empty or unparsable text, e.g. "abc", keeps the previous threshold instead of
            // failing.
            if (!string.IsNullOrEmpty(textBoxTopColors[index].Text) && double.TryParse(textBoxTopColors[index].Text, out gradient))
                indicator.TopGradientValue = gradient;


            if (!string.IsNullOrEmpty(textBoxBottomColors[index].Text) && double.TryParse(textBoxBottomColors[index].Text, out gradient))
                indicator.BottomGradientValue = gradient;

        }

        private void radioButtonUpDownColors_CheckedChanged(object sender, EventArgs e)
        {
            SetFormStatus();


        }



        /// <summary>
        /// Changes only the swatch; the indicator itself changes only when OK is pressed.
        /// </summary>
        private void ChooseColor(TextBox textBox)
        {
            var dlg = new ColorDialog();
            dlg.Color = textBox.BackColor;

            if (dlg.ShowDialog() == DialogResult.OK)
            {
                textBox.BackColor = dlg.Color;
                textBox.ForeColor = GradientInfo.AltColor(textBox.BackColor);
            }

        }

        /// <summary>
        /// These handlers find their tab through the selected tab, not the sender, which works
        /// because only the visible tab's buttons can be clicked.
        /// </summary>
        private void buttonSetOneColor_Click(object sender, EventArgs e)
        {
            ChooseColor(textBoxOneColors[_currentTabIndex]);
        }

        private void buttonSetUpColor_Click(object sender, EventArgs e)
        {
            ChooseColor(textBoxUpColors[_currentTabIndex]);
        }

        private void buttonSetDownColor_Click(object sender, EventArgs e)
        {
            ChooseColor(textBoxDownColors[_currentTabIndex]);
        }

        private void buttonSetTopColor_Click(object sender, EventArgs e)
        {
            ChooseColor(textBoxTopColors[_currentTabIndex]);
        }

        /// <summary>
        /// Handles the "Set Bottom Color" button of every tab.
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            ChooseColor(textBoxBottomColors[_currentTabIndex]);
        }


        /// <summary>
        /// Implements IFont by reapplying the shared font setting.
        /// </summary>
        public void selectTheFont()
        {
            Font = GuiEnvironment.FontSettings;
        }
        /// <summary>
        /// Builds _totalTabs identical tab pages at fixed positions and wires all their buttons to
        /// the shared handlers. The colours set here are defaults that the constructor overwrites.
        /// Tab titles are empty for a single tab; otherwise the titles are line, signal, then
        /// histogram for every later tab.
        /// </summary>
        private void InitializeComponent()
        {
            this.tabControl = new System.Windows.Forms.TabControl();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.buttonOk = new System.Windows.Forms.Button();
            this.tabControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl
            // 
            this.tabControl.Location = new System.Drawing.Point(0, 0);
            this.tabControl.Name = "tabControl";
            this.tabControl.SelectedIndex = 0;
            this.tabControl.Size = new System.Drawing.Size(502, 373);
            this.tabControl.TabIndex = 15;

            for (int i = 0; i < _totalTabs; i++)
            {
                RadioButton _radioButtonOneColor = new System.Windows.Forms.RadioButton();
                _radioButtonOneColor.AutoSize = true;
                _radioButtonOneColor.Location = new System.Drawing.Point(29, 36);
                _radioButtonOneColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _radioButtonOneColor.Name = "radioButtonOneColor_" + i.ToString();
                _radioButtonOneColor.Size = new System.Drawing.Size(122, 21);
                _radioButtonOneColor.TabIndex = 0;
                _radioButtonOneColor.TabStop = true;
                _radioButtonOneColor.Text = "Use One Color";
                _radioButtonOneColor.UseVisualStyleBackColor = true;
                _radioButtonOneColor.CheckedChanged += new EventHandler(radioButtonOneColor_CheckedChanged);
                radioButtonOneColors.Add(_radioButtonOneColor);

                RadioButton _radioButtonUpDownColor = new System.Windows.Forms.RadioButton();
                _radioButtonUpDownColor.AutoSize = true;
                _radioButtonUpDownColor.Location = new System.Drawing.Point(29, 126);
                _radioButtonUpDownColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _radioButtonUpDownColor.Name = "radioButtonUpDownColor_" + i.ToString();
                _radioButtonUpDownColor.Size = new System.Drawing.Size(159, 21);
                _radioButtonUpDownColor.TabIndex = 3;
                _radioButtonUpDownColor.TabStop = true;
                _radioButtonUpDownColor.Text = "Use Up/Down Colors";
                _radioButtonUpDownColor.UseVisualStyleBackColor = true;
                _radioButtonUpDownColor.CheckedChanged += new EventHandler(this.radioButtonUpDownColors_CheckedChanged);
                radioButtonUpDownColors.Add(_radioButtonUpDownColor);

                TextBox _textBoxOneColor = new System.Windows.Forms.TextBox();
                _textBoxOneColor.BackColor = System.Drawing.Color.Fuchsia;
                _textBoxOneColor.Enabled = false;
                _textBoxOneColor.Location = new System.Drawing.Point(212, 34);
                _textBoxOneColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _textBoxOneColor.Name = "textBoxOneColor_" + i.ToString();
                _textBoxOneColor.Size = new System.Drawing.Size(89, 22);
                _textBoxOneColor.TabIndex = 1;
                textBoxOneColors.Add(_textBoxOneColor);

                Button _buttonSetOneColor = new System.Windows.Forms.Button();
                _buttonSetOneColor.Location = new System.Drawing.Point(317, 31);
                _buttonSetOneColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _buttonSetOneColor.Name = "buttonSetOneColor_" + i.ToString();
                _buttonSetOneColor.Size = new System.Drawing.Size(140, 28);
                _buttonSetOneColor.TabIndex = 2;
                _buttonSetOneColor.Text = "Set Color";
                _buttonSetOneColor.UseVisualStyleBackColor = true;
                _buttonSetOneColor.Click += new System.EventHandler(this.buttonSetOneColor_Click);
                buttonSetOneColors.Add(_buttonSetOneColor);

                Button _buttonSetDownColor = new System.Windows.Forms.Button();
                _buttonSetDownColor.Location = new System.Drawing.Point(317, 169);
                _buttonSetDownColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _buttonSetDownColor.Name = "buttonSetDownColor_" + i.ToString();
                _buttonSetDownColor.Size = new System.Drawing.Size(140, 28);
                _buttonSetDownColor.TabIndex = 7;
                _buttonSetDownColor.Text = "Set Down Color";
                _buttonSetDownColor.UseVisualStyleBackColor = true;
                _buttonSetDownColor.Click += new System.EventHandler(this.buttonSetDownColor_Click);
                buttonSetDownColors.Add(_buttonSetDownColor);


                TextBox _textBoxDownColor = new System.Windows.Forms.TextBox();
                _textBoxDownColor.BackColor = System.Drawing.Color.Red;
                _textBoxDownColor.Enabled = false;
                _textBoxDownColor.Location = new System.Drawing.Point(212, 172);
                _textBoxDownColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _textBoxDownColor.Name = "textBoxDownColor_" + i.ToString();
                _textBoxDownColor.Size = new System.Drawing.Size(89, 22);
                _textBoxDownColor.TabIndex = 6;
                textBoxDownColors.Add(_textBoxDownColor);

                Button _buttonSetUpColor = new System.Windows.Forms.Button();
                _buttonSetUpColor.Location = new System.Drawing.Point(317, 119);
                _buttonSetUpColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _buttonSetUpColor.Name = "buttonSetUpColor_" + i.ToString();
                _buttonSetUpColor.Size = new System.Drawing.Size(140, 28);
                _buttonSetUpColor.TabIndex = 5;
                _buttonSetUpColor.Text = "Set Up Color";
                _buttonSetUpColor.UseVisualStyleBackColor = true;
                _buttonSetUpColor.Click += new System.EventHandler(this.buttonSetUpColor_Click);
                buttonSetUpColors.Add(_buttonSetUpColor);

                TextBox _textBoxUpColor = new System.Windows.Forms.TextBox();
                _textBoxUpColor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
                _textBoxUpColor.Enabled = false;
                _textBoxUpColor.Location = new System.Drawing.Point(212, 124);
                _textBoxUpColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _textBoxUpColor.Name = "textBoxUpColor_" + i.ToString();
                _textBoxUpColor.Size = new System.Drawing.Size(89, 22);
                _textBoxUpColor.TabIndex = 4;
                textBoxUpColors.Add(_textBoxUpColor);

                RadioButton _radioButtonGradient = new System.Windows.Forms.RadioButton();
                _radioButtonGradient.AutoSize = true;
                _radioButtonGradient.Location = new System.Drawing.Point(29, 234);
                _radioButtonGradient.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _radioButtonGradient.Name = "radioButtonGradient_" + i.ToString();
                _radioButtonGradient.Size = new System.Drawing.Size(113, 21);
                _radioButtonGradient.TabIndex = 8;
                _radioButtonGradient.TabStop = true;
                _radioButtonGradient.Text = "Use Gradient";
                _radioButtonGradient.UseVisualStyleBackColor = true;
                radioButtonGradients.Add(_radioButtonGradient);

                Button _buttonSetTopColor = new System.Windows.Forms.Button();
                _buttonSetTopColor.Location = new System.Drawing.Point(317, 230);
                _buttonSetTopColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _buttonSetTopColor.Name = "buttonSetTopColor_" + i.ToString();
                _buttonSetTopColor.Size = new System.Drawing.Size(140, 28);
                _buttonSetTopColor.TabIndex = 10;
                _buttonSetTopColor.Text = "Set Top Color";
                _buttonSetTopColor.UseVisualStyleBackColor = true;
                _buttonSetTopColor.Click += new System.EventHandler(this.buttonSetTopColor_Click);
                buttonSetTopColors.Add(_buttonSetTopColor);

                TextBox _textBoxTopColor = new System.Windows.Forms.TextBox();
                _textBoxTopColor.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(192)))), ((int)(((byte)(0)))));
                _textBoxTopColor.Location = new System.Drawing.Point(212, 234);
                _textBoxTopColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _textBoxTopColor.Name = "textBoxTopColor_" + i.ToString();
                _textBoxTopColor.Size = new System.Drawing.Size(89, 22);
                _textBoxTopColor.TabIndex = 9;
                _textBoxTopColor.Text = "100";
                textBoxTopColors.Add(_textBoxTopColor);

                Button _buttonSetBottomColor = new System.Windows.Forms.Button();
                _buttonSetBottomColor.Location = new System.Drawing.Point(317, 278);
                _buttonSetBottomColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _buttonSetBottomColor.Name = "buttonSetBottomColor_" + i.ToString();
                _buttonSetBottomColor.Size = new System.Drawing.Size(140, 28);
                _buttonSetBottomColor.TabIndex = 12;
                _buttonSetBottomColor.Text = "Set Bottom Color";
                _buttonSetBottomColor.UseVisualStyleBackColor = true;
                _buttonSetBottomColor.Click += new System.EventHandler(this.button2_Click);
                buttonSetBottomColors.Add(_buttonSetBottomColor);

                TextBox _textBoxBottomColor = new System.Windows.Forms.TextBox();
                _textBoxBottomColor.BackColor = System.Drawing.Color.White;
                _textBoxBottomColor.Location = new System.Drawing.Point(212, 282);
                _textBoxBottomColor.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
                _textBoxBottomColor.Name = "textBoxBottomColor_" + i.ToString();
                _textBoxBottomColor.Size = new System.Drawing.Size(89, 22);
                _textBoxBottomColor.TabIndex = 11;
                _textBoxBottomColor.Text = "0";
                textBoxBottomColors.Add(_textBoxBottomColor);

                TabPage _tabPage = new TabPage();
                _tabPage.Location = new System.Drawing.Point(4, 25);
                _tabPage.Name = "tabPage_" + i.ToString();
                _tabPage.Padding = new System.Windows.Forms.Padding(3);
                _tabPage.Size = new System.Drawing.Size(494, 344);
                _tabPage.TabIndex = 0;
                _tabPage.UseVisualStyleBackColor = true;
                if (_totalTabs == 1)
                {
                    _tabPage.Text = "";
                }
                else if (i == 0)
                    _tabPage.Text = "MACD Line";
                else if (i == 1)
                    _tabPage.Text = "MACD Signal";
                else
                    _tabPage.Text = "MACD Histogram";
                _tabPage.Controls.Add(_buttonSetTopColor);
                _tabPage.Controls.Add(_textBoxTopColor);
                _tabPage.Controls.Add(_buttonSetBottomColor);
                _tabPage.Controls.Add(_textBoxBottomColor);
                _tabPage.Controls.Add(_radioButtonGradient);
                _tabPage.Controls.Add(_buttonSetUpColor);
                _tabPage.Controls.Add(_textBoxUpColor);
                _tabPage.Controls.Add(_buttonSetDownColor);
                _tabPage.Controls.Add(_textBoxDownColor);
                _tabPage.Controls.Add(_buttonSetOneColor);
                _tabPage.Controls.Add(_textBoxOneColor);
                _tabPage.Controls.Add(_radioButtonUpDownColor);
                _tabPage.Controls.Add(_radioButtonOneColor);

                tabPages.Add(_tabPage);

                tabControl.Controls.Add(_tabPage);
            }

            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
            this.buttonCancel.Location = new System.Drawing.Point(411, 379);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(80, 32);
            this.buttonCancel.TabIndex = 14;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOk
            // 
            this.buttonOk.Anchor = ((AnchorStyles)(AnchorStyles.Bottom | AnchorStyles.Right));
            this.buttonOk.Location = new System.Drawing.Point(316, 379);
            this.buttonOk.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.buttonOk.Name = "buttonOk";
            this.buttonOk.Size = new System.Drawing.Size(80, 32);
            this.buttonOk.TabIndex = 13;
            this.buttonOk.Text = "OK";
            this.buttonOk.UseVisualStyleBackColor = true;
            this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
            // 
            // IndicatorColorChooser
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(501, 420);
            this.Controls.Add(this.tabControl);
            this.Controls.Add(this.buttonOk);
            this.Controls.Add(this.buttonCancel);
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "IndicatorColorChooser";
            this.Text = "Indicator Color Chooser";
            this.tabControl.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }







        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOk;
        /// <summary>
        /// No shown code assigns this, so Dispose only forwards to the base class.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Hosts one page per entry in the control lists; its SelectedIndex drives
        /// _currentTabIndex.
        /// </summary>
        private TabControl tabControl;




    }
}
