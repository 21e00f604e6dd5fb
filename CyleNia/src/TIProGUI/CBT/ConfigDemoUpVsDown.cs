using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.XML;
using CyleNia.MiscSupport;
namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// To be paired with a ConfigDemoRange.
    /// The filters on Up%, Down%, Change Down$, Change Up$, Net Change $, and Net Change % use these.
    /// </summary>
	[ToolboxItem(false)]
    public class ConfigDemoUpVsDown : UserControl, IChild
    {
        /// <summary>
        /// Create new Creator's for all of the standard Up vs. Down filters.
        /// Since this is static configuration data this only needs to be called once.
        /// </summary>
        public static void SaveAll()
        {
            foreach (XmlNode upVsDown in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_UP_VS_DOWN")))
            {
                // The delegate captures saveUp, so each creator builds its control from its own
                // record. Several FILTER entries in one record share that record.
                var saveUp = upVsDown;
                foreach (XmlNode filter in upVsDown)
                {
                    // Child nodes that are not FILTER elements are ignored.
                    if (XmlHelper.SafeName(filter, "") != "FILTER")
                        continue;
                    // One creator is registered per FILTER, keyed by its CODE.
                    ConfigDemoUserControl.Add(
                        XmlHelper.Property(filter, "CODE", ""),
                        delegate(IContainer container)
                        {
                            return new ConfigDemoUpVsDown(container, saveUp);
                        });
                }
            }
        }

        /// <summary>
        /// The object that manages the group of child controls.
        /// </summary>
        private readonly IContainer _container;

        /// <summary>
        /// Standard constructor.
        /// </summary>
        /// <param name="container">
        /// The object that manages a group of child controls.
        /// In this case this control will share the same tab with a ConfigDemoRange.
        /// </param>
        /// <param name="config">
        /// The CONFIG_DEMO_UP_VS_DOWN record.  This may have various mutually exclusive properties that cause us to act slightly differently.
        /// </param>
        public ConfigDemoUpVsDown(IContainer container, XmlNode config)
        {
            _container = container;
            // The text boxes must exist before the container's events can copy into them.
            InitializeComponent();
            // keep our copies in sync with the container's min / max text boxes.
            container.MinTextBox.TextChanged += MinTextBox_TextChanged;
            container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
            // how to handle Up vs Down
            string prefix = XmlHelper.PropertyForCulture(config, "UP", "***");
            minUpLabel.Text = "Min " + prefix;
            maxUpLabel.Text = "Max " + prefix;
            prefix = XmlHelper.PropertyForCulture(config, "DOWN", "***");
            minDownLabel.Text = "Min " + prefix;
            maxDownLabel.Text = "Max " + prefix;
            // a few properties for how the filter works
            _percentFlip = XmlHelper.Property(config, "RULE", "-") == "%";
            // The flip button stays enabled unless DISABLE_FLIP is set.
            flipButton.Enabled = !XmlHelper.Property(config, "DISABLE_FLIP", false);
            // PERCENT_LIMIT defaults to off, in which case CheckLimits does nothing.
            _percentLimit = XmlHelper.Property(config, "PERCENT_LIMIT", false);
        }
        /// <summary>
        /// Controls how the negation button works.
        /// For most filters "negate" means just change the sign.
        /// For the symmetric percent filters "negate" means 100-x.
        /// </summary>
		private readonly bool _percentFlip;
		private readonly bool _percentLimit;
		#region IChild implementation
		/// <summary>
        /// Needed for the IChild interface.
        /// </summary>
        string IChild.Name
        {
            get
            {
                return "Up vs. Down";
            }
        }
        /// <summary>
        /// Needed for the IChild interface.
        /// </summary>
        Control IChild.Body
        {
            get
            {
                return this;
            }
        }
        /// <summary>
        /// Needed for the IChild interface.
        /// </summary>
        bool IChild.CanShowExample
        {
            get
            {
                return true;
            }
        }
		/// <summary>
        /// Needed for the IChild interface.
        /// </summary>
        void IChild.OnShow()
        {
            // nothing important happens.
        }
        #endregion IChild implementation

        #region Event Handlers
        /// <summary>
        /// When the container's min text box changes make sure our personal copy of this field is in sync.
        /// </summary>
        /// <param name="sender">From the event.  The one that changed.</param>
        /// <param name="e">From the event.</param>
        private void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            // The sender is marked busy so that SafeStore never writes back into the box that
            // raised the event. This breaks the loop in which a min box updates its mirror and the
            // mirror then rewrites the min box.
            StartEditing(sender);
            SafeStore(minUpTextBox, Copy(_container.MinTextBox.Text));
            DoneEditing(sender);
        }

        /// <summary>
        /// When the container's max text box changes make sure our personal copy of this field is in sync.
        /// </summary>
        /// <param name="sender">From the event.  The one that changed.</param>
        /// <param name="e">From the event.</param>
        private void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            StartEditing(sender);
            SafeStore(maxUpTextBox, Copy(_container.MaxTextBox.Text));
            DoneEditing(sender);
        }

        /// <summary>
        /// When the Up min value changes update the linked Down max value.
        /// </summary>
        /// <param name="sender">From the event.</param>
        /// <param name="e">From the event.</param>
        private void minUpTextBox_TextChanged(object sender, EventArgs e)
        {
            // Typing here fires the container's handler and the maxDown handler in turn. Both skip
            // minUpTextBox because it stays busy until DoneEditing.
            StartEditing(sender);
            SafeStore(_container.MinTextBox, Copy(minUpTextBox.Text));
            SafeStore(maxDownTextBox, Negate(minUpTextBox.Text));
            DoneEditing(sender);
            // Down edits do not call CheckLimits directly. They write an Up box, and that box's
            // handler calls it.
            CheckLimits();
        }

        /// <summary>
        /// When the Up max value changes update the linked Down min value.
        /// </summary>
        /// <param name="sender">From the event.</param>
        /// <param name="e">From the event.</param>
        private void maxUpTextBox_TextChanged(object sender, EventArgs e)
        {
            StartEditing(sender);
            SafeStore(_container.MaxTextBox, Copy(maxUpTextBox.Text));
            SafeStore(minDownTextBox, Negate(maxUpTextBox.Text));
            DoneEditing(sender);
            CheckLimits();
        }

        void SetColor(TextBox textBox, bool ok)
        {
            textBox.BackColor = ok
                ? SystemColors.Window
                : ConfigDemoUserControl.ERROR_BACKGROUND;
        }

        /// <summary>
        /// This is mainly useful for percents since we want the values to stay in the range 0 to 100.
        /// The background color indicates a problem.
        /// </summary>
        private void CheckLimits()
        {
            // Without PERCENT_LIMIT the colours and the warning are never changed.
            if (!_percentLimit)
                return;
            bool OutOfRange(double? v)
            {
                // A missing value is not an error, so blank boxes are never highlighted.
                return v.HasValue
                    && (v.Value > 100 || v.Value < 0);
            }
            // The range check uses the container's values, not this control's text.
            var errorMin = OutOfRange(_container.MinValue);
            var errorMax = OutOfRange(_container.MaxValue);
            // Each Up box and the Down box derived from it share one colour. maxDown comes from
            // minUp, and minDown comes from maxUp.
            SetColor(minUpTextBox, !errorMin);
            SetColor(maxDownTextBox, !errorMin);
            SetColor(maxUpTextBox, !errorMax);
            SetColor(minDownTextBox, !errorMax);
            warningLabel.Visible = errorMin || errorMax;
        }

        /// <summary>
        /// When the Down min changes update the linked Up max value.
        /// </summary>
        /// <param name="sender">From the event.</param>
        /// <param name="e">From the event.</param>
        private void minDownTextBox_TextChanged(object sender, EventArgs e)
        {
            StartEditing(sender);
            SafeStore(maxUpTextBox, Negate(minDownTextBox.Text));
            DoneEditing(sender);
        }

        /// <summary>
        /// When the Down max value changes update the linked Up min value.
        /// </summary>
        /// <param name="sender">From the event.</param>
        /// <param name="e">From the event.</param>
        private void maxDownTextBox_TextChanged(object sender, EventArgs e)
        {
            StartEditing(sender);
            SafeStore(minUpTextBox, Negate(maxDownTextBox.Text));
            DoneEditing(sender);
        }
        #endregion Event Handlers

        #region Logic Workers
        /// <summary>
        /// In many cases both sides of this control get updated at the same time.
        /// Some of the event handlers are called even when they don't need to be.
        /// We track these and ignore them.
        /// </summary>
        private readonly HashSet<Object> _busy = new HashSet<Object>();
        /// <summary>
        /// Let SafeStore know that this item shouldn't be written to.
        /// </summary>
        /// <param name="item">The control we are not going to interact with.</param>
        private void StartEditing(Object item)
        {
            _busy.Add(item);
        }
        /// <summary>
        /// Let SafeStore know that changes to this item are finished.
        /// </summary>
        /// <param name="item">The control we can interact with again.</param>
        private void DoneEditing(Object item)
        {
            _busy.Remove(item);
        }
        /// <summary>
        /// Set the text in this control to the given value only if this control is not currently being edited.
        /// </summary>
        /// <param name="destination">Store here.</param>
        /// <param name="value">The value to store in.  Must be valid now.</param>
        private void SafeStore(TextBox destination, String value)
        {
            // This check is what ends the chain of TextChanged events. Each control is written at
            // most once per user edit.
            if (!_busy.Contains(destination))
                destination.Text = value;
        }

        #endregion Logic Workers

        #region Number Workers
        /// <summary>
        /// Accept what the user gave us as a valid value but make sure it's ready to give back to the user later.
        /// </summary>
        /// <param name="original">The user's original value.  Could be a number or it could be rubbish.</param>
        /// <returns>What we can send back later.  Should be a number.  If not, should be empty.</returns>
        private static string Copy(string original)
        {
            // The text is parsed and formatted with the current culture, so the round trip stays
            // consistent. For example, "1e2" is stored as "100" and "abc" is stored as empty.
            if (Double.TryParse(original, out double value))
                return value.ToString();
            return "";
        }

        /// <summary>
        /// Translate a field to is negative ready to give back to the user later.
        /// Valid fields remain as valid fields.  Invalid fields return as blank.
        /// </summary>
        /// <param name="original">The user's original value.  Expected to be a valid field such as a valid number.</param>
        /// <returns>What we can send back later.  Should be a number.  If not, should be empty.</returns>
        private string Negate(string original)
        {
            if (Double.TryParse(original, out double value))
                return (_percentFlip ? (100 - value) : -value).ToString();
            return "";
        }
        #endregion Number Workers

        private void flipButton_Click(object sender, EventArgs e)
        {
            // Both Down values are read before either Up box is written, because writing
            // minUpTextBox rewrites maxDownTextBox at once. For example, Up 10..20 and Down
            // -20..-10 become Up -20..-10 and Down 10..20. With the percent rule, Up 10..30 and
            // Down 70..90 become Up 70..90 and Down 10..30.
            var upMin = minDownTextBox.Text;
            var upMax = maxDownTextBox.Text;
            minUpTextBox.Text = Copy(upMin);
            maxUpTextBox.Text = Copy(upMax);
        }

        #region Component Designer generated code
        private System.ComponentModel.IContainer components;
        private TextBox minUpTextBox;
        private TextBox maxUpTextBox;
        private TextBox minDownTextBox;
        private TextBox maxDownTextBox;
        private Label minUpLabel;
        private Label maxUpLabel;
        private Label minDownLabel;
        private Label maxDownLabel;
        private Button flipButton;
        private Label warningLabel;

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

        private void InitializeComponent()
        {
            this.minUpTextBox = new TextBox();
            this.maxUpTextBox = new TextBox();
            this.minDownTextBox = new TextBox();
            this.maxDownTextBox = new TextBox();
            this.minUpLabel = new Label();
            this.maxUpLabel = new Label();
            this.minDownLabel = new Label();
            this.maxDownLabel = new Label();
            this.flipButton = new Button();
            this.warningLabel = new Label();
            this.SuspendLayout();
            // 
            // minUpTextBox
            // 
            this.minUpTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.minUpTextBox.Location = new Point(183, 3);
            this.minUpTextBox.Name = "minUpTextBox";
            this.minUpTextBox.Size = new Size(100, 20);
            this.minUpTextBox.TabIndex = 0;
            this.minUpTextBox.TextChanged += new EventHandler(this.minUpTextBox_TextChanged);
            // 
            // maxUpTextBox
            // 
            this.maxUpTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.maxUpTextBox.Location = new Point(183, 29);
            this.maxUpTextBox.Name = "maxUpTextBox";
            this.maxUpTextBox.Size = new Size(100, 20);
            this.maxUpTextBox.TabIndex = 1;
            this.maxUpTextBox.TextChanged += new EventHandler(this.maxUpTextBox_TextChanged);
            // 
            // minDownTextBox
            // 
            this.minDownTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.minDownTextBox.Location = new Point(183, 55);
            this.minDownTextBox.Name = "minDownTextBox";
            this.minDownTextBox.Size = new Size(100, 20);
            this.minDownTextBox.TabIndex = 2;
            this.minDownTextBox.TextChanged += new EventHandler(this.minDownTextBox_TextChanged);
            // 
            // maxDownTextBox
            // 
            this.maxDownTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.maxDownTextBox.Location = new Point(183, 81);
            this.maxDownTextBox.Name = "maxDownTextBox";
            this.maxDownTextBox.Size = new Size(100, 20);
            this.maxDownTextBox.TabIndex = 3;
            this.maxDownTextBox.TextChanged += new EventHandler(this.maxDownTextBox_TextChanged);
            // 
            // minUpLabel
            // 
            this.minUpLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.minUpLabel.AutoEllipsis = true;
            this.minUpLabel.Location = new Point(3, 6);
            this.minUpLabel.Name = "minUpLabel";
            this.minUpLabel.Size = new Size(174, 13);
            this.minUpLabel.TabIndex = 4;
            this.minUpLabel.Text = "label1";
            this.minUpLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // maxUpLabel
            // 
            this.maxUpLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.maxUpLabel.AutoEllipsis = true;
            this.maxUpLabel.Location = new Point(3, 32);
            this.maxUpLabel.Name = "maxUpLabel";
            this.maxUpLabel.Size = new Size(174, 13);
            this.maxUpLabel.TabIndex = 5;
            this.maxUpLabel.Text = "label2";
            this.maxUpLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // minDownLabel
            // 
            this.minDownLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.minDownLabel.AutoEllipsis = true;
            this.minDownLabel.Location = new Point(3, 58);
            this.minDownLabel.Name = "minDownLabel";
            this.minDownLabel.Size = new Size(174, 13);
            this.minDownLabel.TabIndex = 6;
            this.minDownLabel.Text = "label3";
            this.minDownLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // maxDownLabel
            // 
            this.maxDownLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.maxDownLabel.AutoEllipsis = true;
            this.maxDownLabel.Location = new Point(3, 84);
            this.maxDownLabel.Name = "maxDownLabel";
            this.maxDownLabel.Size = new Size(174, 13);
            this.maxDownLabel.TabIndex = 7;
            this.maxDownLabel.Text = "label4";
            this.maxDownLabel.TextAlign = ContentAlignment.TopRight;
            // 
            // flipButton
            // 
            this.flipButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.flipButton.Location = new Point(208, 107);
            this.flipButton.Name = "flipButton";
            this.flipButton.Size = new Size(75, 23);
            this.flipButton.TabIndex = 8;
            this.flipButton.Text = "Flip";
            this.flipButton.UseVisualStyleBackColor = true;
            this.flipButton.Click += new EventHandler(this.flipButton_Click);
            // 
            // warningLabel
            // 
            this.warningLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.warningLabel.AutoEllipsis = true;
            this.warningLabel.ForeColor = Color.Red;
            this.warningLabel.Location = new Point(6, 112);
            this.warningLabel.Name = "warningLabel";
            this.warningLabel.Size = new Size(196, 13);
            this.warningLabel.TabIndex = 9;
            this.warningLabel.Text = "Values should be between 0 and 100 for this filter.";
            this.warningLabel.TextAlign = ContentAlignment.TopRight;
            this.warningLabel.Visible = false;
            // 
            // ConfigDemoUpVsDown
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.warningLabel);
            this.Controls.Add(this.flipButton);
            this.Controls.Add(this.maxDownLabel);
            this.Controls.Add(this.minDownLabel);
            this.Controls.Add(this.maxUpLabel);
            this.Controls.Add(this.minUpLabel);
            this.Controls.Add(this.maxDownTextBox);
            this.Controls.Add(this.minDownTextBox);
            this.Controls.Add(this.maxUpTextBox);
            this.Controls.Add(this.minUpTextBox);
            this.Name = "ConfigDemoUpVsDown";
            this.Size = new Size(286, 133);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion Component Designer generated code
    }
}
