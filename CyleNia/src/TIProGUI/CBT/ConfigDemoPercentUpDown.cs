/*
 * Shows eight boxes that express the container's min and max as offsets from a "bottom" value (0)
 * and a "top" value (100), and keeps both sides in step. A change to the container's min or max
 * rewrites the four matching boxes. An edit in one of the boxes is converted back and written to
 * the container's min or max box, which then refreshes the other boxes. The fields
 * _externalChangeInProgress and _startingFrom stop this round trip from looping or overwriting the
 * box being typed in.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.XML;
using System.Xml;

namespace CyleNia.TIProGUI.CBT
{
    public partial class ConfigDemoPercentUpDown : UserControl, IChild
    {
        #region IChild Members
        private readonly IContainer _container;
        private readonly bool _limitRange;
        /// <summary>
        /// For each child of the CONFIG_DEMO_PERCENT_UP_DOWN node, every FILTER element registers,
        /// under its CODE, a factory that builds this control. The factory is passed the whole
        /// saved copy, not the FILTER element.
        /// </summary>
        public static void SaveAll()
        {
            foreach (XmlNode savedCopy in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "CONFIG_DEMO_PERCENT_UP_DOWN")))
                foreach (XmlNode node in savedCopy)
                    if (XmlHelper.SafeName(node, "") == "FILTER")
                        ConfigDemoUserControl.Add
                            (
                                XmlHelper.Property(node, "CODE", ""),
                                delegate(IContainer container)
                                {
                                    return new ConfigDemoPercentUpDown
                                        (
                                            container,
                                            savedCopy
                                        );
                                }
                            );
        }

        public ConfigDemoPercentUpDown
            (
                IContainer container,
                XmlNode config
            )
        {
            _container = container;
            // Our boxes must exist before the container handlers are attached, because those
            // handlers write to them.
            InitializeComponent();
            container.MinTextBox.TextChanged += MinTextBox_TextChanged;
            container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
            // Missing BOTTOM or TOP text shows as "***" in the labels.
            string bottom = XmlHelper.PropertyForCulture(config, "BOTTOM", "***");
            string top = XmlHelper.PropertyForCulture(config, "TOP", "***");
            _limitRange = XmlHelper.Property(config, "LIMIT_RANGE", false);
            minUpFromBottomLabel.Text = "Min above " + bottom;
            maxUpFromBottomLabel.Text = "Max above " + bottom;
            minDownFromBottomLabel.Text = "Min below " + bottom;
            maxDownFromBottomLabel.Text = "Max below " + bottom;
            minUpFromTopLabel.Text = "Min above " + top;
            maxUpFromTopLabel.Text = "Max above " + top;
            minDownFromTopLabel.Text = "Min below " + top;
            maxDownFromTopLabel.Text = "Max below " + top;
        }
        
        /// <summary>
        /// Example: a min of 30 gives 30 above bottom, -30 below bottom, -70 above top and 70 below
        /// top. A null min stays null through the arithmetic, so the boxes are cleared.
        /// </summary>
        private void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            // Set so the TextChanged handlers of our own boxes ignore these writes instead of
            // pushing them back to the container.
            _externalChangeInProgress = true;
            double? d1d = _container.MinValue;
            SafeSet(minUpFromBottomTextBox, d1d);
            SafeSet(maxDownFromBottomTextBox, -d1d);
            SafeSet(minUpFromTopTextBox, d1d - 100);
            SafeSet(maxDownFromTopTextBox, 100 - d1d);
            _externalChangeInProgress = false;
            // Runs after the flag is cleared. It reads the container values directly, so it does
            // not depend on our boxes.
            CheckForError();
        }

        private void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            _externalChangeInProgress = true;
            double? d1d = _container.MaxValue;
            SafeSet(maxUpFromBottomTextBox, d1d);
            SafeSet(minDownFromBottomTextBox, -d1d);
            SafeSet(maxUpFromTopTextBox, d1d - 100);
            SafeSet(minDownFromTopTextBox, 100 - d1d);
            _externalChangeInProgress = false;
            CheckForError();
        }

        private void SetColor(TextBox textBox, bool ok)
        {
            textBox.BackColor = ok ? SystemColors.Window : ConfigDemoUserControl.ERROR_BACKGROUND;
        }
        
        /// <summary>
        /// Only active when LIMIT_RANGE is set. An empty value counts as valid, and 0 and 100 are
        /// both allowed. Each box is colored by whichever container value it mirrors.
        /// </summary>
        private void CheckForError()
        {
            if (!_limitRange)
                return;
            double? min = _container.MinValue;
            double? max = _container.MaxValue;
            bool lowOk =
                (!min.HasValue)
                ||
                (
                    min.Value <= 100
                    &&
                    min.Value >= 0
                );
            bool highOk =
                (!max.HasValue)
                ||
                (
                    max.Value <= 100
                    &&
                    max.Value >= 0
                );
            SetColor(minUpFromBottomTextBox, lowOk);
            SetColor(maxDownFromBottomTextBox, lowOk);
            SetColor(maxUpFromBottomTextBox, highOk);
            SetColor(minDownFromBottomTextBox, highOk);
            SetColor(minUpFromTopTextBox, lowOk);
            SetColor(maxDownFromTopTextBox, lowOk);
            SetColor(maxUpFromTopTextBox, highOk);
            SetColor(minDownFromTopTextBox, highOk);
            warningLabel.Visible = !(lowOk && highOk);
        }

        private string Displayable(double? value)
        {
            if (!value.HasValue)
                return "";
            return value.ToString();
        }
        
        /// <summary>
        /// Skips the box the user is typing in, so partial input such as "5." is not replaced by
        /// the reformatted number.
        /// </summary>
        private void SafeSet(TextBox destination, double? value)
        {
            if (_startingFrom == destination)
                return;
            destination.Text = Displayable(value);
        }

        /// <summary>
        /// Writing the container box fires its handler, which comes back through SafeSet(TextBox,
        /// ...). Recording the sender first lets that call skip it.
        /// </summary>
        private void SafeSet(object sender, bool max, double? value)
        {
            if (_externalChangeInProgress)
                return;
            _startingFrom = sender;
            (max ? _container.MaxTextBox : _container.MinTextBox).Text = Displayable(value);
            _startingFrom = null;
        }

        /// <summary>
        /// Empty or unparseable text yields null, which clears the container's value.
        /// </summary>
        private static double? GetValue(TextBox t)
        {
            double temp;
            if (double.TryParse(t.Text, out temp))
                return temp;
            return null;
        }

        private void minUpFromBottomTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, false, GetValue(minUpFromBottomTextBox));
        }

        private void maxUpFromBottomTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, true, GetValue(maxUpFromBottomTextBox));
        }

        /// <summary>
        /// A "min below" edit sets the maximum. For example, typing 20 here writes -20 to the max
        /// box.
        /// </summary>
        private void minDownFromBottomTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, true, -GetValue(minDownFromBottomTextBox));
        }

        private void maxDownFromBottomTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, false, -GetValue(maxDownFromBottomTextBox));
        }

        /// <summary>
        /// Example: -70 above top gives a min of 30.
        /// </summary>
        private void minUpFromTopTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, false, 100 + GetValue(minUpFromTopTextBox));
        }

        private void maxUpFromTopTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, true, 100 + GetValue(maxUpFromTopTextBox));
        }

        /// <summary>
        /// Example: 60 below top gives a max of 40.
        /// </summary>
        private void minDownFromTopTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, true, 100 - GetValue(minDownFromTopTextBox));
        }

        private void maxDownFromTopTextBox_TextChanged(object sender, EventArgs e)
        {
            SafeSet(sender, false, 100 - GetValue(maxDownFromTopTextBox));
        }

        /// <summary>
        /// Mirrors the range about 50: a min of 30 and a max of 80 become 20 and 70. Both strings
        /// are computed before either box is written, because writing the min box fires handlers
        /// before the max is read.
        /// </summary>
        private void flipButton_Click(object sender, EventArgs e)
        {
            string newMin = Displayable(100 - _container.MaxValue);
            string newMax = Displayable(100 - _container.MinValue);
            _container.MinTextBox.Text = newMin;
            _container.MaxTextBox.Text = newMax;
        }

        string IChild.Name
        {
            get { return "Up vs. Down"; }
        }

        Control IChild.Body
        {
            get { return this; }
        }

        bool IChild.CanShowExample
        {
            get { return true; }
        }

        void IChild.OnShow()
        {
        }
        #endregion

        /// <summary>
        /// The box whose edit is being forwarded to the container. It is null at other times.
        /// </summary>
        private object _startingFrom;
        /// <summary>
        /// True while container changes are being copied into our boxes.
        /// </summary>
        private bool _externalChangeInProgress;
    }
}
