using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using CyleNia.ServerConnection;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// Hosts one filter's min and max boxes above a tab control of preview views. Each view is an
    /// IChild on its own tab page, and the views read the values through the IContainer members.
    /// </summary>
    public class ConfigDemoUserControl : UserControl, IContainer
    {
        //Stores dynamic creators
        private static Dictionary<string, List<Creator>> _creators = new Dictionary<string, List<Creator>>();

        /// <summary>
        /// Must run before any view uses IContainer, since every IContainer member reads _args.
        /// Tabs are added in this order: in-words, histogram, then registered creators in the order
        /// they were registered.
        /// </summary>
        public void Initialize(Initializer args)
        {
            //Store args for later use
            _args = args;

            //Check if inwords available (its words are drawn with WPF, which Mono lacks).
            if (ConfigDemoInWords.WordsAvailable(args.Filter.InternalCode) && Type.GetType("Mono.Runtime") == null)
            {
                AddChildWindow(new ConfigDemoInWords(this));
            }

            //Check if histogram available
            TabPage histogramPage = null;
            if (ConfigDemoHistogram.Available(args.Filter.InternalCode))
            {
                histogramPage = AddChildWindow(new ConfigDemoHistogram(this,
                    args.ConfigurationWindowManager, args.CurrentStrategy));
            }
            //Tell text boxes how long to wait while typing to report change
            minTextBox.Delay = 250;
            maxTextBox.Delay = 250;

            // Reads _args, so it cannot move above the assignment at the top.
            UpdateImages();

            //Check what dynamicly created views are available
            if (_creators.ContainsKey(_args.Filter.InternalCode))
            {
                // This list is empty until FinishInitNow has run, so a control initialized earlier
                // shows only the in-words and histogram tabs.
                foreach (Creator creator in _creators[_args.Filter.InternalCode])
                {
                    AddChildWindow(creator(this));
                }
            }
            //Make it show an example
            if (_showsExample == null && histogramPage != null)
            {
                _showsExample = histogramPage;
            }
            // No matter which view was selected by default, it is time to send the notification
            NotifyNewTabPage();
        }

        #region Constructor
        public ConfigDemoUserControl()
        {
            InitializeComponent();
        }
        #endregion

        #region Fields

        #region Args
        //Holds arg info from calling form
        private Initializer _args;
        string IContainer.InternalCode
        {
            get { return _args.Filter.InternalCode; }
        }
        IConnectionMaster IContainer.ConnectionMaster
        {
            get { return _args.ConnectionMaster; }
        }
        string IContainer.Description
        {
            get { return _args.Filter.LongDescription; }
        }
        #endregion

        #region Children
        //Stores children in a dictionary so we can access them through their host tabpage's control
        private Dictionary<TabPage, IChild> _children = new Dictionary<TabPage, IChild>();

        //This remembers the page that should be
        //visible when the dialog first comes up.  If no
        //child page requests to be shown, the histogram
        //page is used when it exists.
        private TabPage _showsExample;
        #endregion

        #region Textboxes

        #region MinText
        public string MinText
        {
            // Trimmed so that leading and trailing spaces neither break parsing nor colour the
            // box.
            get { return minTextBox.Text.Trim(); }
            set { minTextBox.Text = value; }
        }
        double? IContainer.MinValue
        {
            // Null both for empty text and for text that is not a number, so views cannot tell the
            // two apart.
            get { return TryParse(MinText); }
        }
        TextBox IContainer.MinTextBox
        {
            get { return minTextBox; }
        }
        #endregion

        #region MaxText
        public string MaxText
        {
            get { return maxTextBox.Text.Trim(); }
            set { maxTextBox.Text = value; }
        }
        double? IContainer.MaxValue
        {
            get { return TryParse(MaxText); }
        }
        TextBox IContainer.MaxTextBox
        {
            get { return maxTextBox; }
        }
        #endregion

        public static readonly Color ERROR_BACKGROUND = Color.LightPink;

        #endregion

        #region Textbox Styling
        private void minTextBox_TextChanged(object sender, EventArgs e)
        {
            setTextBoxColor(minTextBox);
        }

        private void maxTextBox_TextChanged(object sender, EventArgs e)
        {
            setTextBoxColor(maxTextBox);
        }

        private void setTextBoxColor(TextBox textBox)
        {
            string value = textBox.Text.Trim();
            // Empty text is accepted as no limit. Only non-empty text that fails to parse is
            // marked.
            if (value == "" || TryParse(value) != null)
            {
                textBox.BackColor = SystemColors.Window;
            }
            else
            {
                textBox.BackColor = ERROR_BACKGROUND;
            }
        }

        #endregion

        #endregion

        #region Functions

        #region General
        /// <summary>
        /// Creators are registered only by FinishInitNow, so until Init completes this answers only
        /// for the in-words and histogram views.
        /// </summary>
        public static bool Available(string code)
        {
            return
                ConfigDemoInWords.WordsAvailable(code) ||
                ConfigDemoHistogram.Available(code) ||
                _creators.ContainsKey(code);
        } // Available

        /// <summary>
        /// Parse a string for a double.
        /// </summary>
        /// <param name="asText">A string that may contain a number.</param>
        /// <returns>The double value represented by asText, if the text is a valid double, or null to indicate a problem.</returns>
        private static double? TryParse(string asText)
        {
            double result;
            // Uses the current culture, so decimal and group separators follow the user's regional
            // settings.
            if (double.TryParse(asText, out result))
            {
                return result;
            }
            else
            {
                return null;
            }
        }
        #endregion

        #region Tab Sheets

        private void viewsTabControl_SelectedIndexChanged(object sender, EventArgs e)
        {
            isChartSelectedTabPage(viewsTabControl.SelectedTab);
            NotifyNewTabPage();
        }

        /// <summary>
        /// Inform the current sheet that it is now visible.
        /// </summary>
        private void NotifyNewTabPage()
        {
            TabPage tabPage = viewsTabControl.SelectedTab;
            // SelectedTab is null when there are no pages. Only pages made by AddChildWindow have
            // an entry here.
            if ((tabPage != null) && _children.ContainsKey(tabPage))
                _children[tabPage].OnShow();
        }

        #endregion

        #region Child Window

        /// <summary>
        /// Add a new tab page for this IChild.
        /// </summary>
        /// <param name="child">child.Body will be used as the primary control.  child.Name is used as the tab label.</param>
        private TabPage AddChildWindow(IChild child)
        {
            // The tab label is child.Name, and isChartSelectedTabPage matches on that label.
            TabPage tabPage = new TabPage(child.Name);
            viewsTabControl.TabPages.Add(tabPage);

            Control control = child.Body;
            tabPage.Controls.Add(control);
            control.Top = 0;
            control.Left = 0;
            // Sized after the page is in the tab control so that ClientSize is the real page size.
            // The four-side anchor then keeps the body filling the page on resize.
            control.Size = tabPage.ClientSize;
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            control.Visible = true;

            //Check if can show example
            if (child.CanShowExample)
            {
                // The last added child that can show an example wins.
                _showsExample = tabPage;
            }
            _children[tabPage] = child;

            return tabPage;
        }
        #endregion

        #region Pictures
        private void UpdateImages()
        {
            // Fetched only while empty, so repeat calls keep the first images. The key is "Min" or
            // "Max" plus the code, e.g. "MinEarningD".
            if (minPictureBox.Image == null)
                minPictureBox.Image = _args.ConnectionMaster.ImageCacheManager.GetFilter("Min" + _args.Filter.InternalCode, false);
            if (maxPictureBox.Image == null)
                maxPictureBox.Image = _args.ConnectionMaster.ImageCacheManager.GetFilter("Max" + _args.Filter.InternalCode, false);
        }
        #endregion

        #region Capture/restore usage
        /// <summary>
        /// Record a use case when the chart tab page is selected.
        /// </summary>
        /// <param name="tabPage">The tab page that was selected.</param>
        private void isChartSelectedTabPage(TabPage tabPage)
        {
            // Recorded only for a tab labelled exactly "Chart", under WindowPrefix +
            // ".ConfigDemo.Chart." + the internal code.
            if (tabPage.Text == "Chart")
                GuiEnvironment.RecordUseCase(_args.WindowPrefix + ".ConfigDemo.Chart." + _args.Filter.InternalCode, _args.ConnectionMaster.SendManager);
        }
        #endregion

        #region Settings
        /// <summary>
        /// Select the tab page that was chosen to show an example.
        /// </summary>
        void IContainer.ShowExample()
        {
            if (_showsExample != null)
            {
                // When this changes the tab, SelectedIndexChanged fires and the newly shown child
                // gets OnShow.
                viewsTabControl.SelectedTab = _showsExample;
            }
        }
        #endregion

        #endregion

        #region Init Static
        public static XmlNode ConfigDemoXml
        {
            get { return _configDemoXml; }
        }

        /// <summary>
        /// A code may have several creators, and each becomes its own tab in the order added.
        /// Nothing prevents the same creator being added twice.
        /// </summary>
        public static void Add(string internalCode, Creator creator)
        {
            if (!_creators.ContainsKey(internalCode))
                _creators[internalCode] = new List<Creator>(1);
            _creators[internalCode].Add(creator);
        }

        private static volatile XmlNode _configDemoXml;
        private static Control _initSyncControl;

        /// <summary>
        /// Only the first call does anything; later calls return once the state has left Initial.
        /// </summary>
        public static void Init(ISendManager sendManager)
        {
            if (CurrentInitState != InitState.Initial)
                return;
            _initSyncControl = new Control();
            // Reading Handle creates the window on the calling thread. InitResponse later tests
            // InvokeRequired against that thread.
            IntPtr dummyHandle = _initSyncControl.Handle; // Note that _initSyncControl is never Disposed.  This is bad practice.  We do it explicitly here to say that we know what we're doing.  Don't do this in a loop!
            // Set before the request, because the local branch moves on to XmlReceived and Done
            // inside RequestXmlForInit.
            CurrentInitState = InitState.XmlRequested;
            RequestXmlForInit(sendManager);
        }

        /// <summary>
        /// Request the XML describing the ConfigDemo messages.
        /// </summary>
        private static void RequestXmlForInit(ISendManager sendManager)
        {
            XmlNode configFilterXml = XmlHelper.Select(
              XmlHelper.Node(
                XmlHelper.Node(
                  GuiEnvironment.XmlConfig,
                  "CONFIG_DEMO"),
                "FILE_INFO"));
            string configFilterLocation = XmlHelper.Property(configFilterXml, "LOCATION", "");
            string configFilterFile = XmlHelper.Property(configFilterXml, "NAME", "");

            // Any other location, including the empty default, sends nothing and leaves the state
            // at XmlRequested.
            switch (configFilterLocation)
            {
                case "local":
                    // A failed load or registration is swallowed. The state has already left
                    // Initial, so Init will not try again.
                    try
                    {
                        XmlDocument configFilterDoc = new XmlDocument();
                        // With no resolver, external DTDs and entities referenced by the file are
                        // not fetched.
                        configFilterDoc.XmlResolver = null;
                        configFilterDoc.Load(configFilterFile);
                        _configDemoXml = XmlHelper.Node(configFilterDoc, 0);
                        CurrentInitState = InitState.XmlReceived;
                        // The local file loads synchronously, so creators are registered before
                        // Init returns.
                        FinishInitNow();
                    }
                    catch (Exception)
                    {
                    }
                    break;
                case "server":
                    // The reply arrives later through InitResponse. Until then, no creators are
                    // registered.
                    sendManager.SendMessage(TalkWithServer.CreateMessage("command", "download", "location", "/Misc/", "file", configFilterFile), (body, clientId) => InitResponse(XmlHelper.Get(body), clientId), false, sendManager);
                    break;
            }
        }

        /// <summary>
        /// Registers the dynamic creators once the XML is available.  It's called by RequestXmlForInit() above and by InitResponse() below.
        /// </summary>
        private static void FinishInitNow()
        {
            // Marked Done before registering, so Init ignores further calls even while this method
            // is still running.
            CurrentInitState = InitState.Done;
            ConfigDemoInWords.InitInWordsRulesCache();
            // Keys must match args.Filter.InternalCode exactly; the dictionary compares
            // case-sensitively.
            Add("RPD", delegate(IContainer container) { return new PositionInYesterdaysRange(container); });
            Add("RD", delegate(IContainer container) { return new PositionInTodaysRange(container); });
            Add("GUP", delegate(IContainer container) { return new PerCentGap(container); });
            Add("GUR", delegate(IContainer container) { return new BarGap(container); });
            Add("GUD", delegate(IContainer container) { return new DollarGap(container); });
            Add("Beta", delegate(IContainer container) { return new Beta(container); });
            Add("ConDays", delegate(IContainer container) { return new ConfigDemoConsolidationDays(container); });
            Add("EarningD", delegate(IContainer container) { return new ConfigDemoEarningsDate(container); });

            Add("FCP", delegate(IContainer container) { return new ConfigDemoUpFromTheClosePercent(container); });
            Add("FCD", delegate(IContainer container) { return new ConfigDemoUpFromTheCloseDollar(container); });
            Add("FCR", delegate(IContainer container) { return new ConfigDemoUpFromTheCloseBars(container); });
            Add("FOD", delegate(IContainer container) { return new ConfigDemoUpFromTheOpenDollar(container); });
            Add("FOP", delegate(IContainer container) { return new ConfigDemoUpFromTheOpenPercent(container); });
            Add("FOR", delegate(IContainer container) { return new ConfigDemoUpFromTheOpenBars(container); });
            Add("FOW", delegate(IContainer container) { return new ConfigDemoUpFromTheOpenATR(container); });

            foreach (KeyValuePair<string, Creator> pair in ConfigDemoGrowth.GetAll())
                Add(pair.Key, pair.Value);
            ConfigDemoDailyRanges.SaveAll();
            PositionInIntradayRange.SaveAll();
            ConfigDemoPercentAboveSMA.SaveAll();
            ConfigDemoBarsAboveSMA.SaveAll();
            ConfigDemoUpVsDown.SaveAll();
            ConfigDemoPercentUpDown.SaveAll();
            foreach (KeyValuePair<string, Creator> pair in Example.GetAll())
                Add(pair.Key, pair.Value);
        }

        /// <summary>
        /// Called when the server replies with the XML requested by RequestXmlForInit().
        /// </summary>
        /// <param name="reply">The message content, without a header.</param>
        private static void InitResponse(XmlNode reply, object data)
        {
            if (_initSyncControl.InvokeRequired)
            {
                _initSyncControl.BeginInvoke((MethodInvoker)delegate { InitResponse(reply, data); });
                return;
            }
            _configDemoXml = XmlHelper.Node(reply, 0);
            CurrentInitState = InitState.XmlReceived;
            FinishInitNow();
        }
        #endregion

        #region Designer Generated Code

        private System.ComponentModel.IContainer components;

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
            this.label2 = new System.Windows.Forms.Label();
            this.maxTextBox = new CyleNia.TIProGUI.DelayTextBox();
            this.maxPictureBox = new System.Windows.Forms.PictureBox();
            this.label1 = new System.Windows.Forms.Label();
            this.minTextBox = new CyleNia.TIProGUI.DelayTextBox();
            this.minPictureBox = new System.Windows.Forms.PictureBox();
            this.viewsTabControl = new System.Windows.Forms.TabControl();
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // label2
            // 
            this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(508, 4);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(27, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "Max";
            // 
            // maxTextBox
            // 
            this.maxTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxTextBox.Delay = 1000;
            this.maxTextBox.Location = new System.Drawing.Point(587, 1);
            this.maxTextBox.Name = "maxTextBox";
            this.maxTextBox.Size = new System.Drawing.Size(100, 20);
            this.maxTextBox.TabIndex = 13;
            this.maxTextBox.TextChanged += new System.EventHandler(this.maxTextBox_TextChanged);
            // 
            // maxPictureBox
            // 
            this.maxPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.maxPictureBox.Location = new System.Drawing.Point(541, 1);
            this.maxPictureBox.Name = "maxPictureBox";
            this.maxPictureBox.Size = new System.Drawing.Size(40, 20);
            this.maxPictureBox.TabIndex = 12;
            this.maxPictureBox.TabStop = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(4, 4);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(24, 13);
            this.label1.TabIndex = 11;
            this.label1.Text = "Min";
            // 
            // minTextBox
            // 
            this.minTextBox.Delay = 1000;
            this.minTextBox.Location = new System.Drawing.Point(80, 1);
            this.minTextBox.Name = "minTextBox";
            this.minTextBox.Size = new System.Drawing.Size(100, 20);
            this.minTextBox.TabIndex = 10;
            this.minTextBox.TextChanged += new System.EventHandler(this.minTextBox_TextChanged);
            // 
            // minPictureBox
            // 
            this.minPictureBox.Location = new System.Drawing.Point(34, 1);
            this.minPictureBox.Name = "minPictureBox";
            this.minPictureBox.Size = new System.Drawing.Size(40, 20);
            this.minPictureBox.TabIndex = 9;
            this.minPictureBox.TabStop = false;
            // 
            // viewsTabControl
            // 
            this.viewsTabControl.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.viewsTabControl.Location = new System.Drawing.Point(0, 29);
            this.viewsTabControl.Name = "viewsTabControl";
            this.viewsTabControl.SelectedIndex = 0;
            this.viewsTabControl.Size = new System.Drawing.Size(690, 283);
            this.viewsTabControl.TabIndex = 15;
            this.viewsTabControl.SelectedIndexChanged += new System.EventHandler(this.viewsTabControl_SelectedIndexChanged);
            // 
            // ConfigDemoUserControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.viewsTabControl);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.maxTextBox);
            this.Controls.Add(this.maxPictureBox);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.minTextBox);
            this.Controls.Add(this.minPictureBox);
            this.Name = "ConfigDemoUserControl";
            this.Size = new System.Drawing.Size(690, 312);
            ((System.ComponentModel.ISupportInitialize)(this.maxPictureBox)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.minPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private System.Windows.Forms.Label label2;
        private DelayTextBox maxTextBox;
        private System.Windows.Forms.PictureBox maxPictureBox;
        private System.Windows.Forms.Label label1;
        private DelayTextBox minTextBox;
        private System.Windows.Forms.PictureBox minPictureBox;
        private System.Windows.Forms.TabControl viewsTabControl;

        #region Static initialization states
        private enum InitState
        {
            /// <summary>
            /// We've created a GUI object but we haven't asked for the XML yet.
            /// </summary>
            Initial,

            /// <summary>
            /// We've asked for the XML saying what windows to show.
            /// </summary>
            XmlRequested,

            /// <summary>
            /// We've got the XML saying what windows to show.
            /// </summary>
            XmlReceived,

            /// <summary>
            /// The XML has been processed and the creators have been registered.
            /// </summary>
            Done
        } // InitState

        /// <summary>
        /// Declare where we are in the initialize cycle.
        /// </summary>
        /// <remarks>
        /// We declare this as volatile because we can modify it from multiple threads and we want to read the current value from many threads.
        /// </remarks>
        private static volatile InitState CurrentInitState = InitState.Initial;
        #endregion

        #endregion

    }
}
