/*
 * A dialog that lets the user pick another program's window by hovering over it with Shift held,
 * set two options and a translation rule, and return the choice as an ExternalLink. While Shift is
 * down, a 100 ms timer samples the cursor, records the point and the window handle under it, and
 * shows that window's title. Releasing Shift ends the capture and enables OK and the options once
 * a handle is set. Keys reach the form only while it has focus, so Activated and Deactivate swap
 * the instructions and tint the form pink when focus is lost. Rules come from the SYMBOL_GROUPS
 * entries of the configuration, and choosing one copies its default checkbox states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml;

namespace CyleNia.TIProGUI;

public class ExternalLinkAddForm : Form, IFont
{
    /// <summary>
    /// One combo entry per SYMBOL_GROUPS element. Name is the displayed text and is matched against
    /// a link's stored Rule; Id is compared with "NONE".
    /// </summary>
    private class TranslationRule
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool Cutoff { get; set; }

        public bool AltMethod { get; set; }
    }

    private delegate bool EnumWindowsProc(nint hWnd, nint lParam);

    /// <summary>
    /// Stays false during construction, so the SelectedIndexChanged raised by LoadRules does not
    /// overwrite checkbox values loaded from an existing link.
    /// </summary>
    private bool _formLoaded;

    private List<XmlNode> _appConfig = new List<XmlNode>();

    /// <summary>
    /// Display text of the rule to preselect; an existing link overwrites it.
    /// </summary>
    private string _rule = "None";

    private List<string> _allRules = new List<string>();

    private Timer _mouseTimer;

    /// <summary>
    /// Null until a capture or a loaded link supplies a point.
    /// </summary>
    private Point? _currentPoint;

    private bool _capturingNow;

    private bool _hasFocus;

    /// <summary>
    /// Zero means no window has been chosen; UpdateButtonStatus checks this.
    /// </summary>
    private IntPtr _targetHandle;

    public static readonly WindowIconCache WindowIconCache = new WindowIconCache("LINKING");

    private string _initialInstructions = "While keeping this window active, mouse over the target window\nand hold down the shift key to select the window.";

    private string _capturingInstructions = "Release shift key to assign target window.";

    private string _lostFocusInstructions = "This window has lost focus - click on it to return focus.";

    private IContainer components;

    private Button buttonOk;

    private Button buttonCancel;

    private CheckBox checkBoxAlternateMethod;

    private CheckBox checkBoxBeginningIsCutoff;

    private Label label1;

    private Label labelCurrentLinkedWindow;

    private Label labelInstructions;

    private ComboBox comboBoxRule;

    private Label label2;

    public string WindowName
    {
        get
        {
            return Text;
        }
        set
        {
            Text = value;
        }
    }

    public ExternalLink ExternalLink
    {
        get
        {
            // Builds a new value on each read; a rule must be selected, or reading Name fails.
            return new ExternalLink
            {
                TargetHandle = _targetHandle,
                UseAlternateMethod = checkBoxAlternateMethod.Checked,
                BeginningIsCutoff = checkBoxBeginningIsCutoff.Checked,
                Rule = ((TranslationRule)comboBoxRule.SelectedItem).Name,
                RuleId = ((TranslationRule)comboBoxRule.SelectedItem).Id,
                Point = _currentPoint
            };
        }
    }

    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc enumProc, nint lParam);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);

    [DllImport("user32.dll")]
    private static extern IntPtr WindowFromPoint(Point point);

    public ExternalLinkAddForm(List<XmlNode> appConfig)
    {
        _appConfig = appConfig;
        InitializeComponent();
        selectTheFont();
        SetupForm();
        _formLoaded = true;
    }

    public ExternalLinkAddForm(ExternalLink externalLink, List<XmlNode> appConfig)
    {
        _appConfig = appConfig;
        InitializeComponent();
        selectTheFont();
        LoadFromExternalLink(externalLink);
        // Loading comes before SetupForm, so _rule is set before LoadRules preselects and the
        // handle is set before UpdateButtonStatus runs.
        SetupForm();
        _formLoaded = true;
    }

    private void LoadFromExternalLink(ExternalLink externalLink)
    {
        _targetHandle = externalLink.TargetHandle;
        string windowText = ExternalLinking.GetWindowText(_targetHandle);
        // An empty window title is shown as "Unknown name".
        if (windowText == "")
        {
            windowText = "Unknown name";
        }

        labelCurrentLinkedWindow.Text = windowText;
        checkBoxAlternateMethod.Checked = externalLink.UseAlternateMethod;
        checkBoxBeginningIsCutoff.Checked = externalLink.BeginningIsCutoff;
        _currentPoint = externalLink.Point;
        _rule = externalLink.Rule;
    }

    private void SetupForm()
    {
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form see Shift even when a child control has focus.
        KeyPreview = true;
        KeyDown += ExternalLinkAddForm_KeyDown;
        KeyUp += ExternalLinkAddForm_KeyUp;
        Activated += ExternalLinkAddForm_Activated;
        Deactivate += ExternalLinkAddForm_Deactivate;
        StartMouseTimer();
        UpdateButtonStatus();
        WindowIconCache.SetIcon(this, false);
        labelInstructions.Text = _initialInstructions;
        LoadRules();
    }

    private void ExternalLinkAddForm_Deactivate(object sender, EventArgs e)
    {
        _hasFocus = false;
        UpdateInstructions();
    }

    private void ExternalLinkAddForm_Activated(object sender, EventArgs e)
    {
        _hasFocus = true;
        UpdateInstructions();
    }

    private void LoadRules()
    {
        comboBoxRule.Items.Clear();
        foreach (XmlElement xmlElement in XML.XmlHelper.Enum(XML.XmlHelper.Node(XML.XmlHelper.Node(_appConfig, "SYMBOL_TRANSLATION"), "SYMBOL_GROUPS")))
        {
            // TEXT becomes the displayed Name and NAME the Id; each flag counts as set only when
            // its property equals 1.
            string text = XML.XmlHelper.Property(xmlElement, "TEXT", "");
            string id = XML.XmlHelper.Property(xmlElement, "NAME", "");
            comboBoxRule.Items.Add(new TranslationRule
            {
                Id = id,
                Name = text,
                Cutoff = (XML.XmlHelper.Property(xmlElement, "CUTOFF_CHECKED", 0) == 1),
                AltMethod = (XML.XmlHelper.Property(xmlElement, "ALT_METHOD_CHECKED", 0) == 1)
            });
            comboBoxRule.DisplayMember = "Name";
            _allRules.Add(text);
            // Preselection matches on display text; with several matches the last one wins, and
            // with none nothing is selected.
            if (_rule == text)
            {
                comboBoxRule.SelectedItem = comboBoxRule.Items[comboBoxRule.Items.Count - 1];
            }
        }
    }

    private void StartMouseTimer()
    {
        _mouseTimer = new Timer();
        _mouseTimer.Interval = 100;
        _mouseTimer.Tick += _mouseTimer_Tick;
        _mouseTimer.Enabled = true;
    }

    private void _mouseTimer_Tick(object sender, EventArgs e)
    {
        if (_capturingNow)
        {
            // Cursor.Position is in screen coordinates, the form WindowFromPoint takes.
            _currentPoint = Cursor.Position;
            IntPtr windowFromPoint = WindowFromPoint(_currentPoint.Value);
            string text = ExternalLinking.GetWindowText(windowFromPoint);
            _targetHandle = windowFromPoint;
            if (text == "")
            {
                text = "Unknown name";
            }

            labelCurrentLinkedWindow.Text = text;
        }
    }

    private void UpdateButtonStatus()
    {
        // Only enables the controls once a handle exists; nothing here disables them again.
        if (_targetHandle != IntPtr.Zero)
        {
            buttonOk.Enabled = true;
            checkBoxAlternateMethod.Enabled = true;
            checkBoxBeginningIsCutoff.Enabled = true;
            comboBoxRule.Enabled = true;
        }
    }

    private void UpdateInstructions()
    {
        // Lost focus takes priority over the capturing text.
        if (_hasFocus)
        {
            BackColor = DefaultBackColor;
            if (_capturingNow)
            {
                labelInstructions.Text = _capturingInstructions;
                return;
            }

            labelInstructions.Text = _initialInstructions;
            return;
        }

        labelInstructions.Text = _lostFocusInstructions;
        BackColor = Color.LightPink;
    }

    private void ExternalLinkAddForm_KeyUp(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ShiftKey)
        {
            // Releasing Shift stops sampling, so the last sampled handle and point become the
            // choice.
            _capturingNow = false;
            UpdateInstructions();
            UpdateButtonStatus();
        }
    }

    private void ExternalLinkAddForm_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.ShiftKey)
        {
            _capturingNow = true;
            UpdateInstructions();
            UpdateButtonStatus();
        }
    }

    private void buttonCancel_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.Cancel;
        Close();
    }

    private void buttonOk_Click(object sender, EventArgs e)
    {
        DialogResult = DialogResult.OK;
        Close();
    }

    private void comboBoxRule_SelectedIndexChanged(object sender, EventArgs e)
    {
        if (_formLoaded)
        {
            TranslationRule translationRule = (TranslationRule)comboBoxRule.SelectedItem;
            // A rule whose Id is "NONE" leaves the checkboxes unchanged.
            if (translationRule.Id != "NONE")
            {
                checkBoxAlternateMethod.Checked = translationRule.AltMethod;
                checkBoxBeginningIsCutoff.Checked = translationRule.Cutoff;
            }
        }
    }

    public void selectTheFont()
    {
        Font = GuiEnvironment.FontSettings;
    }

    private void ExternalLinkAddForm_FormClosing(object sender, FormClosingEventArgs e)
    {
        // Unhooks the handlers that SetupForm attached.
        KeyDown -= ExternalLinkAddForm_KeyDown;
        KeyUp -= ExternalLinkAddForm_KeyUp;
        Activated -= ExternalLinkAddForm_Activated;
        Deactivate -= ExternalLinkAddForm_Deactivate;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.buttonOk = new System.Windows.Forms.Button();
        this.buttonCancel = new System.Windows.Forms.Button();
        this.checkBoxAlternateMethod = new System.Windows.Forms.CheckBox();
        this.checkBoxBeginningIsCutoff = new System.Windows.Forms.CheckBox();
        this.label1 = new System.Windows.Forms.Label();
        this.labelCurrentLinkedWindow = new System.Windows.Forms.Label();
        this.labelInstructions = new System.Windows.Forms.Label();
        this.comboBoxRule = new System.Windows.Forms.ComboBox();
        this.label2 = new System.Windows.Forms.Label();
        this.SuspendLayout();
        // 
        // buttonOk
        // 
        this.buttonOk.Enabled = false;
        this.buttonOk.Location = new System.Drawing.Point(12, 132);
        this.buttonOk.Name = "buttonOk";
        this.buttonOk.Size = new System.Drawing.Size(75, 23);
        this.buttonOk.TabIndex = 1;
        this.buttonOk.Text = "OK";
        this.buttonOk.UseVisualStyleBackColor = true;
        this.buttonOk.Click += new System.EventHandler(this.buttonOk_Click);
        // 
        // buttonCancel
        // 
        this.buttonCancel.Location = new System.Drawing.Point(93, 132);
        this.buttonCancel.Name = "buttonCancel";
        this.buttonCancel.Size = new System.Drawing.Size(75, 23);
        this.buttonCancel.TabIndex = 2;
        this.buttonCancel.Text = "Cancel";
        this.buttonCancel.UseVisualStyleBackColor = true;
        this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
        // 
        // checkBoxAlternateMethod
        // 
        this.checkBoxAlternateMethod.AutoSize = true;
        this.checkBoxAlternateMethod.Enabled = false;
        this.checkBoxAlternateMethod.Location = new System.Drawing.Point(134, 81);
        this.checkBoxAlternateMethod.Name = "checkBoxAlternateMethod";
        this.checkBoxAlternateMethod.Size = new System.Drawing.Size(129, 17);
        this.checkBoxAlternateMethod.TabIndex = 3;
        this.checkBoxAlternateMethod.Text = "Use Alternate Method";
        this.checkBoxAlternateMethod.UseVisualStyleBackColor = true;
        // 
        // checkBoxBeginningIsCutoff
        // 
        this.checkBoxBeginningIsCutoff.AutoSize = true;
        this.checkBoxBeginningIsCutoff.Enabled = false;
        this.checkBoxBeginningIsCutoff.Location = new System.Drawing.Point(12, 81);
        this.checkBoxBeginningIsCutoff.Name = "checkBoxBeginningIsCutoff";
        this.checkBoxBeginningIsCutoff.Size = new System.Drawing.Size(116, 17);
        this.checkBoxBeginningIsCutoff.TabIndex = 4;
        this.checkBoxBeginningIsCutoff.Text = "Beginning is cut off";
        this.checkBoxBeginningIsCutoff.UseVisualStyleBackColor = true;
        // 
        // label1
        // 
        this.label1.AutoSize = true;
        this.label1.Location = new System.Drawing.Point(9, 45);
        this.label1.Name = "label1";
        this.label1.Size = new System.Drawing.Size(121, 13);
        this.label1.TabIndex = 5;
        this.label1.Text = "Current Linked Window:";
        // 
        // labelCurrentLinkedWindow
        // 
        this.labelCurrentLinkedWindow.AutoSize = true;
        this.labelCurrentLinkedWindow.Location = new System.Drawing.Point(9, 62);
        this.labelCurrentLinkedWindow.Name = "labelCurrentLinkedWindow";
        this.labelCurrentLinkedWindow.Size = new System.Drawing.Size(39, 13);
        this.labelCurrentLinkedWindow.TabIndex = 6;
        this.labelCurrentLinkedWindow.Text = "(None)";
        // 
        // labelInstructions
        // 
        this.labelInstructions.AutoSize = true;
        this.labelInstructions.Location = new System.Drawing.Point(9, 9);
        this.labelInstructions.Name = "labelInstructions";
        this.labelInstructions.Size = new System.Drawing.Size(233, 13);
        this.labelInstructions.TabIndex = 7;
        this.labelInstructions.Text = "Hold down shift key and click on target window.";
        // 
        // comboBoxRule
        // 
        this.comboBoxRule.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        this.comboBoxRule.Enabled = false;
        this.comboBoxRule.FormattingEnabled = true;
        this.comboBoxRule.Location = new System.Drawing.Point(51, 104);
        this.comboBoxRule.Name = "comboBoxRule";
        this.comboBoxRule.Size = new System.Drawing.Size(149, 21);
        this.comboBoxRule.TabIndex = 8;
        this.comboBoxRule.SelectedIndexChanged += new System.EventHandler(this.comboBoxRule_SelectedIndexChanged);
        // 
        // label2
        // 
        this.label2.AutoSize = true;
        this.label2.Location = new System.Drawing.Point(13, 107);
        this.label2.Name = "label2";
        this.label2.Size = new System.Drawing.Size(32, 13);
        this.label2.TabIndex = 9;
        this.label2.Text = "Rule:";
        // 
        // ExternalLinkAddForm
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(336, 162);
        this.Controls.Add(this.label2);
        this.Controls.Add(this.comboBoxRule);
        this.Controls.Add(this.labelInstructions);
        this.Controls.Add(this.labelCurrentLinkedWindow);
        this.Controls.Add(this.label1);
        this.Controls.Add(this.checkBoxBeginningIsCutoff);
        this.Controls.Add(this.checkBoxAlternateMethod);
        this.Controls.Add(this.buttonCancel);
        this.Controls.Add(this.buttonOk);
        this.Name = "ExternalLinkAddForm";
        this.Text = "Add External Link";
        this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExternalLinkAddForm_FormClosing);
        this.ResumeLayout(false);
        this.PerformLayout();

    }
}
