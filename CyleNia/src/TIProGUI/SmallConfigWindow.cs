/*
 * Runs a wizard dialog that builds a strategy from settings loaded from a server through a
 * ConfigurationWindowManager. The constructor starts the load. The callback moves back to the
 * form's thread, removes the Loading tab, fills the four filter boxes from the manager's current
 * settings and builds the strategy tree. Choosing a leaf in the tree sets Strategy to that node's
 * prepared strategy. UpdateResult then writes the typed name and filter text into it before the
 * dialog closes with OK, or with Retry for the advanced window. Static fields carry the window's
 * last position and size from one instance to the next.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.MiscSupport;
using System.Drawing;


namespace CyleNia.TIProGUI
{
    public class SmallConfigWindow : System.Windows.Forms.Form
    {
        /// <summary>
        /// The dialog's result for the caller. It is set by choosing a tree leaf, created empty by
        /// UpdateResult if no leaf was chosen, and set to null by Cancel.
        /// </summary>
        public PrepairedStrategy Strategy { get; private set; }
        private CyleNia.ZenbeLio.Configuration.ConfigurationWindowManager _configurationWindowManager;
        /// <summary>
        /// Set by the wrapper before the dialog is shown. When the active strategy is the default,
        /// it relabels that tree node "Default Settings" and changes its description text.
        /// </summary>
        public bool isDefaultStrategy = false;
        /// <summary>
        /// Counter that gives each added tree node a distinct Name ("0", "1", ...). It is only
        /// incremented, so those names stay unique keys in _dict.
        /// </summary>
        private int _nodeNameTally = 0;
        /// <summary>
        /// Name of the leaf that currently has the active-arrow image; loadSetRecursive leaves that
        /// node alone when it restores the other icons.
        /// </summary>
        private string _nodeName;
        private bool _raceConfigMode;
        private const float DEFAULT_FONT_SIZE = 8.25f;
        /// <summary>
        /// Static, so a window opened later can reappear where the last one was hidden; the default
        /// is 50,50.
        /// </summary>
        static private int _configLocation_X = 50;
        static private int _configLocation_Y = 50;
        /// <summary>
        /// -1 until a window of this type has been hidden once.
        /// </summary>
        static private int _configWindowHeight= -1;
        static private int _configWindowWidth= -1;
        private FontManager _fontManager;

        /// <summary>
        /// Store each name and corresponding TextBox for Custom Filters.
        /// </summary>
        private Dictionary<string, TextBox> _customFilters = new Dictionary<string, TextBox>();
        /// <summary>
        /// Maps each tree node's tally name to the image index it was given when built, so its icon
        /// can be restored after another leaf takes the active arrow.
        /// </summary>
        private Dictionary<string, int> _dict = new Dictionary<String, int>();

        /// <summary>
        /// Stays false until OnLoaded runs; tabControl1_Selecting uses it to keep the user on the
        /// Loading tab until then and off it afterwards.
        /// </summary>
        bool loaded = false;

        private IContainer components;
        private TabControl tabControl1;
        private TabPage selectBaseTabPage;
        private Button nextButton;
        private TabPage customizeTabPage;
        private TabPage nameTabPage;
        private TabPage loadingTabPage;
        private Label label1;
        private Button cancelButton;
        private Label label4;
        private Label label3;
        private Label label2;
        private TextBox minAverageVolumeTextBox;
        private TextBox maxPriceTextBox;
        private TextBox minPriceTextBox;
        private Button advancedButton;
        private TextBox strategyNameTextBox;
        private Label label5;
        private ImageList strategyImageList;
        private SplitContainer splitContainer1;
        private TreeView baseTreeView;
        private Label strategyDescriptionLabel;
        private Label label6;
        private TextBox minVolumeTodayTextBox;

        public SmallConfigWindow(ConfigWindowWrapper settings)
        {
            InitializeComponent();
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;

            // Creating the handle now lets the load callback be posted to this form's thread even
            // if the load finishes before ShowDialog is called.
            if (!IsHandleCreated)
            {
                CreateHandle();
            }
            _fontManager = new FontManager(this, DEFAULT_FONT_SIZE);
            _fontManager.selectTheFont();

            _configurationWindowManager = new ConfigurationWindowManager();
            // The load is asynchronous and the Loading tab stays selected until OnLoaded fires;
            // that is why UpdateButtons, just below, starts with Next and Advanced disabled.
            _configurationWindowManager.LoadFromServer(settings.ConnectionMaster, settings.ConfigurationType, OnLoaded, settings.InitialConfig, null, false);
            UpdateButtons();

            // The keys are filter codes resolved by FindFilter. The same map drives both reading
            // the values in OnLoaded and writing them in UpdateResult.
            _customFilters["MinPrice"]       = minPriceTextBox;
            _customFilters["MaxPrice"]       = maxPriceTextBox;
            _customFilters["MinVol"]  = minAverageVolumeTextBox;
            _customFilters["MinTV"]   = minVolumeTodayTextBox;

            Icon = GuiEnvironment.Icon;
        }

        /// <summary>
        /// If true, this code is opened from the race boards app in shared
        /// mode.  In this case the Select Base tab is skipped and we go directly
        /// to the customize tab.  We also change the title to something more
        /// appropriate.
        /// </summary>
        public bool RaceConfigMode
        {
            get
            {
                return _raceConfigMode;
            }
            set
            {
                _raceConfigMode = value;
                // Only true changes the title; setting it back to false leaves the race title in
                // place.
                if (_raceConfigMode)
                    Text = "Configure Your Race";
            }
        }

        /// <summary>
        /// Get the value for a filter in the current strategy.
        /// </summary>
        /// <param name="code">
        /// The code of the filter we want.
        /// </param>
        /// <returns>
        /// If the code is found, then the value is returned.  If no value is found
        /// the an empty string is returned.
        /// </returns>
        private string GetFilterValue(string code)
        {
                // Reads from the manager's current settings, while SetFilterValue writes into
                // Strategy, so the boxes start from the active configuration.
                var strategy = _configurationWindowManager.CurrentSettings;
                if (strategy == null)
                    return "";

                Filter filter;
                bool isMaxFilter;

                // FindFilter also reports whether the code is a max or a min filter, which picks
                // the dictionary the value is stored in.
                _configurationWindowManager.FindFilter(code, out filter, out isMaxFilter);

                if (null == filter)
                    return "";

                Dictionary<Filter, String> dict;
                if (isMaxFilter)
                    dict = strategy.MaxFilters;
                else
                    dict = strategy.MinFilters;
                           
                // A missing key leaves value null, and the next line turns that into "".
                dict.TryGetValue(filter, out string value);

                return value ?? "";

        }

        /// <summary>
        /// Get a field and store the parsed value into the current strategy.
        /// </summary>
        /// <param name="code">
        /// The filter code that we want to change.
        /// </param>
        /// <param name="value">
        /// The new value for the filter.
        /// </param>
        private void SetFilterValue(string code, string value)
        {
            // Strategy must already be non-null; UpdateResult makes sure of this before it calls
            // here.
            _configurationWindowManager.FindFilter(code, out Filter filter, out bool isMaxFilter);

            if (null == filter)
                return;

            Dictionary<Filter, String> dict;
            if (isMaxFilter)
                dict = Strategy.MaxFilters;
            else
                dict = Strategy.MinFilters;
                        
            // An empty box removes the filter entirely instead of storing an empty string, so
            // clearing a field drops that condition.
            if (value == "")
            {
                dict.Remove(filter);
            }
            else
            {
                dict[filter] = value;
            }
        }

        private void OnLoaded(ConfigurationWindowManager configurationWindowManager)
        {
            // The manager may call back on another thread, so the real work is moved to the form's
            // thread.
            MiscHelper.BeginInvokeIfRequired(this, (MethodInvoker)delegate() { OnLoaded(); });
        }

        private void OnLoaded()
        {
            // Must be set before SelectedTab changes, or tabControl1_Selecting would cancel the
            // move away from the Loading tab.
            loaded = true;
            if (RaceConfigMode)
            {
                tabControl1.SelectedTab = this.customizeTabPage;
                // With Select Base removed, Next goes straight from Customize to Name.
                tabControl1.TabPages.Remove(this.selectBaseTabPage);
            }
            else
            {
                tabControl1.SelectedTab = this.selectBaseTabPage;
            }
            // Removed only after another tab is selected. In normal mode the tabs are then Select
            // Base (0), Customize (1) and Name (2).
            tabControl1.TabPages.Remove(this.loadingTabPage);

            foreach (var kvp in _customFilters)
            {
                kvp.Value.Text = GetFilterValue(kvp.Key);
            }
            // Building the tree can select a leaf, which fires AfterSelect and fills Strategy and
            // the name box; the tree is then collapsed for display.
            AddStrategyNodes();
            baseTreeView.CollapseAll();
        }

        private void tabControl1_Selecting(object sender, TabControlCancelEventArgs e)
        {
            if (loaded)
            {
                if (e.TabPage == loadingTabPage)
                    e.Cancel = true;
            }
            else
            {
                if (e.TabPage != loadingTabPage)
                    e.Cancel = true;
            }
        }

        private void nextButton_Click(object sender, EventArgs e)
        {
            // On the last tab the button reads "Done". Setting DialogResult on a modal form closes
            // it, so the fields are committed first.
            if (tabControl1.SelectedTab == nameTabPage)
            {
                UpdateResult();
                this.DialogResult = DialogResult.OK;
            }
            else
            {
                // Relies on tab order. The button only advances on non-final tabs, because on the
                // Name tab it acts as Done.
                tabControl1.SelectedIndex = tabControl1.SelectedIndex + 1;
            }
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateButtons();
            if (tabControl1.SelectedTab == selectBaseTabPage)
                baseTreeView.Focus();
        }

        private void UpdateButtons()
        {
            // Both buttons stay disabled while the Loading tab is showing.
            advancedButton.Enabled = tabControl1.SelectedTab != loadingTabPage;
            nextButton.Enabled = tabControl1.SelectedTab != loadingTabPage;
            if (tabControl1.SelectedTab == nameTabPage)
            {
                nextButton.Text = "Done";
            }
            else
            {
                nextButton.Text = "Next";
            }
        }

        /// <summary>
        /// The button's DialogResult is Cancel, so the form closes after this handler clears the
        /// result and abandons the manager's load.
        /// </summary>
        private void cancelButton_Click(object sender, EventArgs e)
        {
            Strategy = null;
            _configurationWindowManager.Abandon();
        }

        /// <summary>
        /// The button's DialogResult is Retry, so the form closes after this handler; the fields
        /// are committed first so the wrapper can pass them on to the advanced window.
        /// </summary>
        private void advancedButton_Click(object sender, EventArgs e)
        {
            UpdateResult();
        }

        private void UpdateResult()
        {
            // No leaf was chosen, so an empty strategy matching the configuration type is created.
            if (Strategy == null)
            {
                if (_configurationWindowManager.ConfigurationType == ConfigurationType.Alert)
                {
                    Strategy = new AlertStrategy();
                }
                else
                {
                    Strategy = new TopListStrategy();
                }
            }
            Strategy.WindowName = strategyNameTextBox.Text;
            foreach (var kvp in _customFilters)
            {
                SetFilterValue(kvp.Key, kvp.Value.Text);
            }
        }

        private void baseTreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Folders toggle open or closed when selected; leaves become the base strategy.
            StrategyNode node = e.Node.Tag as StrategyNode;
            if (node.IsFolder())
            {
                if (baseTreeView.SelectedNode.IsExpanded)
                {
                    baseTreeView.SelectedNode.Collapse();
                }
                else
                {
                    baseTreeView.SelectedNode.Expand();
                }
            }
            else
            {
                UpdateFromTree();
            }
        }

        /// <summary>
        /// With no argument it uses the tree's selected node; AddStrategyNodes passes a node
        /// directly in race mode, where the tree tab is gone.
        /// </summary>
        private void UpdateFromTree(StrategyNode node = null)
        {
            if (node == null)
                node = (baseTreeView.SelectedNode.Tag as StrategyNode);
            // True when this node's strategy is the same object as the manager's current settings.
            bool isActiveStrat = _configurationWindowManager.CurrentSettings != null && _configurationWindowManager.CurrentSettings == node.PrepairedStrategy;
            if (node == null)
            {
                strategyDescriptionLabel.Text = "";
            }            
            else
            {
                if (node.PrepairedStrategy != null)
                {
                    Strategy = node.PrepairedStrategy;

                    // The description is the default-settings message or the node's description,
                    // with the strategy name appended when this is the active strategy.
                    if (isDefaultStrategy & isActiveStrat)
                        strategyDescriptionLabel.Text = "These are your default settings." + Environment.NewLine + Environment.NewLine + "Strategy Name: " + Environment.NewLine + Strategy.WindowName;
                    else if (isActiveStrat)
                        strategyDescriptionLabel.Text = node.Description + Environment.NewLine + Environment.NewLine + "Strategy Name: " + Environment.NewLine + Strategy.WindowName;
                    else
                        strategyDescriptionLabel.Text = node.Description;
                    Strategy = node.PrepairedStrategy;
                    // Pre-fills the Name tab, so Done keeps the base's name unless the user edits
                    // it.
                    strategyNameTextBox.Text = Strategy.WindowName;
                }
            }
            UpdateTreeSelectionImage();
        }

        /// <summary>
        /// The selected leaf gets image 1, the active arrow, and every other node is put back to
        /// its build-time image from _dict.
        /// </summary>
        private void UpdateTreeSelectionImage()
        {
            TreeNode node = baseTreeView.SelectedNode;
            if (node == null)
                return;
            if (!(baseTreeView.SelectedNode.Tag as StrategyNode).IsFolder())
            {
                node.SelectedImageIndex = 1;
                node.ImageIndex = 1;
                _nodeName = node.Name;
                TreeNodeCollection nodes = this.baseTreeView.Nodes;
                loadSetRecursive(nodes);
            }
        }

        /// <summary>
        /// Walks the whole tree depth-first and restores each node except _nodeName from its _dict
        /// entry.
        /// </summary>
        private void loadSetRecursive(TreeNodeCollection nodes)
        {
            foreach(TreeNode node1 in nodes)
            {
                if(node1.Name != _nodeName)
                {
                foreach(KeyValuePair<String, int> kvp in _dict)
                    {
                        if(kvp.Key == node1.Name)
                        {
                            node1.SelectedImageIndex = node1.ImageIndex = kvp.Value;
                        }
                    }
                }
                loadSetRecursive(node1.Nodes);
            }
        }

        private void AddStrategyNodes()
        {
            baseTreeView.Nodes.Clear();
            strategyDescriptionLabel.Text = "";
            // The root itself gets no tree node; its children become the top-level nodes.
            StrategyNode topNode = _configurationWindowManager.StrategyTree;
            if (topNode != null)
            {
                if (topNode.IsFolder())
                {
                    foreach(StrategyNode node in topNode.Children)
                    {
                        AddStrategyNodes(node, baseTreeView.Nodes);
                        // In race mode the Select Base tab is skipped, so the "Current Settings"
                        // node is applied at once.
                        if (_raceConfigMode && node.Name == "Current Settings")
                        {
                                UpdateFromTree(node);
                        }
                    }
                }
            }
        }

        private void AddStrategyNodes(StrategyNode top, TreeNodeCollection into)
        {
            
            TreeNode thisNode = new TreeNode(top.Name);
            bool isActiveStrat = _configurationWindowManager.CurrentSettings != null && _configurationWindowManager.CurrentSettings == top.PrepairedStrategy;

            // Nodes flagged UserMustModify are hidden, along with their children, unless they hold
            // the active settings. This return comes before the tally is incremented.
            if (top.UserMustModify && !isActiveStrat)
            {
                return;
            }
            if (isActiveStrat && isDefaultStrategy)
            {
                thisNode.Text = "Default Settings";
            }
            // Maps the node's icon code to an image index. For example, the third node added with
            // "*" gets Name "2" and image 2, and _dict records "2" → 2.
            switch (top.Icon)
            {                
                case "+":
                    thisNode.ImageIndex = 4;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;
                case "-":
                    thisNode.ImageIndex = 5;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;
                case "*":
                    thisNode.ImageIndex = 2;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;
                case "folder":
                    thisNode.ImageIndex = 3;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;
                case ":)":
                    thisNode.ImageIndex = 6;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;                
                default:
                    thisNode.ImageIndex = 0;
                    thisNode.Name = _nodeNameTally.ToString();
                    _dict.Add(thisNode.Name, thisNode.ImageIndex);
                    break;
                
            }
            // Matching SelectedImageIndex keeps the icon unchanged on selection until
            // UpdateTreeSelectionImage sets the arrow.
            thisNode.SelectedImageIndex = thisNode.ImageIndex;
            thisNode.Tag = top;
            into.Add(thisNode);
            _nodeNameTally++;
            
            // Children are added after their parent, so the tally numbers nodes in pre-order.
            if (top.IsFolder())
            {
                foreach (StrategyNode childTop in top.Children)
                {
                    AddStrategyNodes(childTop, thisNode.Nodes);
                }
            }
            else if (isActiveStrat || baseTreeView.SelectedNode == null)
            {
                // The first leaf is selected when nothing is selected yet, and the active
                // strategy's leaf takes over selection when it is reached. Setting SelectedNode
                // raises AfterSelect.
                baseTreeView.SelectedNode = thisNode;
            }
        }


        /// <summary>
        /// AfterSelect does not fire when the user clicks a node that is already selected, so this
        /// toggles a selected folder. The Bounds check ignores clicks outside the node's label.
        /// </summary>
        private void baseTreeView_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if(e.Node.Bounds.Contains(e.Location))
            {
            StrategyNode node = e.Node.Tag as StrategyNode;
            TreeNode TreeNode = e.Node;
                if(node.IsFolder() && TreeNode.IsSelected) 
                {
                    if (baseTreeView.SelectedNode.IsExpanded)
                {
                    baseTreeView.SelectedNode.Collapse();
                }
                else
                {
                    baseTreeView.SelectedNode.Expand();
                } 
                }
            }
        }

        /// <summary>
        /// Double-clicking a leaf applies it and moves to the next tab; double-clicks on folders
        /// are ignored.
        /// </summary>
        private void baseTreeView_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if(e.Node.Bounds.Contains(e.Location))
            {
                StrategyNode node;            
                node = (e.Node.Tag as StrategyNode);
                if(node.IsFolder()==true) 
                {
                    return;
                } 
                else
                {
                    UpdateFromTree();
                    tabControl1.SelectedIndex = tabControl1.SelectedIndex + 1;               
                }
            }            
        }

        /// <summary>
        /// Hiding the window records its position and size; showing it restores the position when
        /// GuiEnvironment asks for that.
        /// </summary>
        private void SmallConfigWindow_VisibleChanged(object sender, EventArgs e)
        {
            

            if (!Visible)
            {
                _configLocation_X = this.Location.X;
                _configLocation_Y = this.Location.Y;
                _configWindowHeight = this.Height;
                _configWindowWidth= this.Width;
            }
            else
            {
                if (GuiEnvironment.ConfigWindowRemembersLocation)
                {
                    this.Location = new Point(_configLocation_X, _configLocation_Y);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Tab order is Loading, Select Base, Customize, Name; Loading is first so it is selected
        /// at start. Image list index 0 is the default icon, 1 is the active arrow, and 2 to 6 are
        /// set from node icon codes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SmallConfigWindow));
            this.tabControl1 = new TabControl();
            this.loadingTabPage = new TabPage();
            this.label1 = new Label();
            this.selectBaseTabPage = new TabPage();
            this.splitContainer1 = new SplitContainer();
            this.baseTreeView = new TreeView();
            this.strategyImageList = new ImageList(this.components);
            this.strategyDescriptionLabel = new Label();
            this.customizeTabPage = new TabPage();
            this.label4 = new Label();
            this.label3 = new Label();
            this.label2 = new Label();
            this.minAverageVolumeTextBox = new TextBox();
            this.maxPriceTextBox = new TextBox();
            this.minPriceTextBox = new TextBox();
            this.nameTabPage = new TabPage();
            this.strategyNameTextBox = new TextBox();
            this.label5 = new Label();
            this.cancelButton = new Button();
            this.nextButton = new Button();
            this.advancedButton = new Button();
            this.label6 = new Label();
            this.minVolumeTodayTextBox = new TextBox();
            this.tabControl1.SuspendLayout();
            this.loadingTabPage.SuspendLayout();
            this.selectBaseTabPage.SuspendLayout();
            ((ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.customizeTabPage.SuspendLayout();
            this.nameTabPage.SuspendLayout();
            this.SuspendLayout();
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.tabControl1.Controls.Add(this.loadingTabPage);
            this.tabControl1.Controls.Add(this.selectBaseTabPage);
            this.tabControl1.Controls.Add(this.customizeTabPage);
            this.tabControl1.Controls.Add(this.nameTabPage);
            this.tabControl1.Location = new Point(0, 0);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new Size(410, 280);
            this.tabControl1.TabIndex = 0;
            this.tabControl1.SelectedIndexChanged += new EventHandler(this.tabControl1_SelectedIndexChanged);
            this.tabControl1.Selecting += new TabControlCancelEventHandler(this.tabControl1_Selecting);
            // 
            // loadingTabPage
            // 
            this.loadingTabPage.Controls.Add(this.label1);
            this.loadingTabPage.Location = new Point(4, 22);
            this.loadingTabPage.Name = "loadingTabPage";
            this.loadingTabPage.Padding = new Padding(3);
            this.loadingTabPage.Size = new Size(402, 254);
            this.loadingTabPage.TabIndex = 3;
            this.loadingTabPage.Text = "Loading";
            this.loadingTabPage.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.label1.Font = new Font("Arial", 24F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new Point(8, 3);
            this.label1.Name = "label1";
            this.label1.Size = new Size(386, 217);
            this.label1.TabIndex = 3;
            this.label1.Text = "Please Wait";
            this.label1.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // selectBaseTabPage
            // 
            this.selectBaseTabPage.Controls.Add(this.splitContainer1);
            this.selectBaseTabPage.Location = new Point(4, 22);
            this.selectBaseTabPage.Name = "selectBaseTabPage";
            this.selectBaseTabPage.Padding = new Padding(3);
            this.selectBaseTabPage.Size = new Size(402, 254);
            this.selectBaseTabPage.TabIndex = 0;
            this.selectBaseTabPage.Text = "Select Base";
            this.selectBaseTabPage.UseVisualStyleBackColor = true;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Dock = DockStyle.Fill;
            this.splitContainer1.Location = new Point(3, 3);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Panel1.Controls.Add(this.baseTreeView);
            this.splitContainer1.Panel2.Controls.Add(this.strategyDescriptionLabel);
            this.splitContainer1.Size = new Size(396, 248);
            this.splitContainer1.SplitterDistance = 243;
            this.splitContainer1.TabIndex = 0;
            // 
            // baseTreeView
            // 
            this.baseTreeView.Dock = DockStyle.Fill;
            this.baseTreeView.ImageIndex = 0;
            this.baseTreeView.ImageList = this.strategyImageList;
            this.baseTreeView.Location = new Point(0, 0);
            this.baseTreeView.Name = "baseTreeView";
            this.baseTreeView.SelectedImageIndex = 0;
            this.baseTreeView.Size = new Size(243, 248);
            this.baseTreeView.TabIndex = 0;
            this.baseTreeView.AfterSelect += new TreeViewEventHandler(this.baseTreeView_AfterSelect);
            this.baseTreeView.NodeMouseClick += new TreeNodeMouseClickEventHandler(this.baseTreeView_NodeMouseClick);
            this.baseTreeView.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.baseTreeView_NodeMouseDoubleClick);
            // 
            // strategyImageList
            // 
            this.strategyImageList.ImageStream = ((ImageListStreamer)(resources.GetObject("strategyImageList.ImageStream")));
            this.strategyImageList.TransparentColor = Color.Transparent;
            this.strategyImageList.Images.SetKeyName(0, "BlueInfo.bmp");
            this.strategyImageList.Images.SetKeyName(1, "CurrentlyActiveArrow.bmp");
            this.strategyImageList.Images.SetKeyName(2, "YellowStar.bmp");
            this.strategyImageList.Images.SetKeyName(3, "Folder.bmp");
            this.strategyImageList.Images.SetKeyName(4, "GreenArrowUp.bmp");
            this.strategyImageList.Images.SetKeyName(5, "RedArrowDown.bmp");
            this.strategyImageList.Images.SetKeyName(6, "SmileyFace.bmp");
            // 
            // strategyDescriptionLabel
            // 
            this.strategyDescriptionLabel.Dock = DockStyle.Fill;
            this.strategyDescriptionLabel.Location = new Point(0, 0);
            this.strategyDescriptionLabel.Name = "strategyDescriptionLabel";
            this.strategyDescriptionLabel.Size = new Size(149, 248);
            this.strategyDescriptionLabel.TabIndex = 0;
            this.strategyDescriptionLabel.Text = "...";
            // 
            // customizeTabPage
            // 
            this.customizeTabPage.Controls.Add(this.label6);
            this.customizeTabPage.Controls.Add(this.minVolumeTodayTextBox);
            this.customizeTabPage.Controls.Add(this.label4);
            this.customizeTabPage.Controls.Add(this.label3);
            this.customizeTabPage.Controls.Add(this.label2);
            this.customizeTabPage.Controls.Add(this.minAverageVolumeTextBox);
            this.customizeTabPage.Controls.Add(this.maxPriceTextBox);
            this.customizeTabPage.Controls.Add(this.minPriceTextBox);
            this.customizeTabPage.Location = new Point(4, 22);
            this.customizeTabPage.Name = "customizeTabPage";
            this.customizeTabPage.Padding = new Padding(3);
            this.customizeTabPage.Size = new Size(402, 254);
            this.customizeTabPage.TabIndex = 1;
            this.customizeTabPage.Text = "Customize";
            this.customizeTabPage.UseVisualStyleBackColor = true;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(8, 87);
            this.label4.Name = "label4";
            this.label4.Size = new Size(105, 13);
            this.label4.TabIndex = 5;
            this.label4.Text = "Min Average Volume";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(59, 35);
            this.label3.Name = "label3";
            this.label3.Size = new Size(54, 13);
            this.label3.TabIndex = 4;
            this.label3.Text = "Max Price";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(62, 9);
            this.label2.Name = "label2";
            this.label2.Size = new Size(51, 13);
            this.label2.TabIndex = 3;
            this.label2.Text = "Min Price";
            // 
            // minAverageVolumeTextBox
            // 
            this.minAverageVolumeTextBox.Location = new Point(119, 84);
            this.minAverageVolumeTextBox.Name = "minAverageVolumeTextBox";
            this.minAverageVolumeTextBox.Size = new Size(100, 20);
            this.minAverageVolumeTextBox.TabIndex = 3;
            // 
            // maxPriceTextBox
            // 
            this.maxPriceTextBox.Location = new Point(119, 32);
            this.maxPriceTextBox.Name = "maxPriceTextBox";
            this.maxPriceTextBox.Size = new Size(100, 20);
            this.maxPriceTextBox.TabIndex = 1;
            // 
            // minPriceTextBox
            // 
            this.minPriceTextBox.Location = new Point(119, 6);
            this.minPriceTextBox.Name = "minPriceTextBox";
            this.minPriceTextBox.Size = new Size(100, 20);
            this.minPriceTextBox.TabIndex = 0;
            // 
            // nameTabPage
            // 
            this.nameTabPage.Controls.Add(this.strategyNameTextBox);
            this.nameTabPage.Controls.Add(this.label5);
            this.nameTabPage.Location = new Point(4, 22);
            this.nameTabPage.Name = "nameTabPage";
            this.nameTabPage.Padding = new Padding(3);
            this.nameTabPage.Size = new Size(402, 254);
            this.nameTabPage.TabIndex = 2;
            this.nameTabPage.Text = "Name";
            this.nameTabPage.UseVisualStyleBackColor = true;
            // 
            // strategyNameTextBox
            // 
            this.strategyNameTextBox.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.strategyNameTextBox.Location = new Point(8, 19);
            this.strategyNameTextBox.Name = "strategyNameTextBox";
            this.strategyNameTextBox.Size = new Size(386, 20);
            this.strategyNameTextBox.TabIndex = 1;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new Point(8, 3);
            this.label5.Name = "label5";
            this.label5.Size = new Size(77, 13);
            this.label5.TabIndex = 0;
            this.label5.Text = "Strategy Name";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(4, 286);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new EventHandler(this.cancelButton_Click);
            // 
            // nextButton
            // 
            this.nextButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.nextButton.Location = new Point(331, 286);
            this.nextButton.Name = "nextButton";
            this.nextButton.Size = new Size(75, 23);
            this.nextButton.TabIndex = 3;
            this.nextButton.Text = "Next";
            this.nextButton.UseVisualStyleBackColor = true;
            this.nextButton.Click += new EventHandler(this.nextButton_Click);
            // 
            // advancedButton
            // 
            this.advancedButton.Anchor = AnchorStyles.Bottom;
            this.advancedButton.DialogResult = DialogResult.Retry;
            this.advancedButton.Location = new Point(167, 286);
            this.advancedButton.Name = "advancedButton";
            this.advancedButton.Size = new Size(75, 23);
            this.advancedButton.TabIndex = 2;
            this.advancedButton.Text = "Advanced";
            this.advancedButton.UseVisualStyleBackColor = true;
            this.advancedButton.Click += new EventHandler(this.advancedButton_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new Point(8, 61);
            this.label6.Name = "label6";
            this.label6.Size = new Size(95, 13);
            this.label6.TabIndex = 7;
            this.label6.Text = "Min Volume Today";
            // 
            // minVolumeTodayTextBox
            // 
            this.minVolumeTodayTextBox.Location = new Point(119, 58);
            this.minVolumeTodayTextBox.Name = "minVolumeTodayTextBox";
            this.minVolumeTodayTextBox.Size = new Size(100, 20);
            this.minVolumeTodayTextBox.TabIndex = 2;
            // 
            // SmallConfigWindow
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(410, 321);
            this.Controls.Add(this.advancedButton);
            this.Controls.Add(this.nextButton);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.cancelButton);
            this.Name = "SmallConfigWindow";
            this.Text = "Configure Your Strategy";
            this.VisibleChanged += new EventHandler(this.SmallConfigWindow_VisibleChanged);
            this.tabControl1.ResumeLayout(false);
            this.loadingTabPage.ResumeLayout(false);
            this.selectBaseTabPage.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.customizeTabPage.ResumeLayout(false);
            this.customizeTabPage.PerformLayout();
            this.nameTabPage.ResumeLayout(false);
            this.nameTabPage.PerformLayout();
            this.ResumeLayout(false);
        }

    }
}
