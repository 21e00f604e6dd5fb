/*
 * Wraps a child form or control in a dockable document that can float, dock left or sit in the
 * document area. The Resize handler keeps the child one pixel smaller than the dock in each
 * direction. FormClosing closes or disposes the child, and TextChanged cleans the title through
 * GuiEnvironment.FixFormLabelText. The ID is written into the persist string together with the
 * type and Name.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Dock content that hosts a child form or control as a document.
    /// </summary>
    public class WindowDocumentDock : DockContent
    {
        private Form _childForm;
        private Control _childControl;
        private string _id;
        private bool _textChanging;

        private IContainer components;
        private ToolTip toolTip;

        /// <summary>
        /// Setting a non-null form also copies its icon to the dock; setting null keeps the current
        /// icon.
        /// </summary>
        public Form ChildForm
        {
            get { return _childForm; }
            set
            {
                _childForm = value;
                if (_childForm != null)
                    Icon = _childForm.Icon;
            }
        }

        public Control ChildControl
        {
            get { return _childControl; }
            set { _childControl = value; }
        }

        public string ID
        {
            get { return _id; }
            set { _id = value; }
        }

        public WindowDocumentDock(Form childForm, string id)
        {
            InitializeComponent();
            AutoScaleMode = AutoScaleMode.Dpi;
            DockAreas = DockAreas.Float | DockAreas.DockLeft | DockAreas.Document;
            _childForm = childForm;
            _id = id;
            if (_childForm != null)
                Icon = _childForm.Icon;
        }

        /// <summary>
        /// A hosted control supplies no icon, so the dock keeps the one set in InitializeComponent.
        /// </summary>
        public WindowDocumentDock(Control childControl, string id)
        {
            InitializeComponent();
            AutoScaleMode = AutoScaleMode.Dpi;
            DockAreas = DockAreas.Float | DockAreas.DockLeft | DockAreas.Document;
            _childControl = childControl;
            _id = id;
        }

        /// <summary>
        /// Runs the resize logic without a real Resize event; the handler ignores both arguments,
        /// so nulls are passed.
        /// </summary>
        public void ForceResize()
        {
            WindowDocumentDock_Resize(null, null);
        }

        /// <summary>
        /// Sizes the child from the dock's outer bounds minus one; for example, Left 0 and Right
        /// 448 give a child width of 447. A child form takes precedence, and a child control is
        /// resized only when there is no form.
        /// </summary>
        private void WindowDocumentDock_Resize(object sender, EventArgs e)
        {
            if (_childForm != null)
            {
                _childForm.Height = Bottom - Top - 1;
                _childForm.Width = Right - Left - 1;
                return;
            }
            if (_childControl != null)
            {
                _childControl.Height = Bottom - Top - 1;
                _childControl.Width = Right - Left - 1;
            }
        }

        protected override string GetPersistString()
        {
            // Persist string is type, ID and Name separated by commas, for example
            // "CyleNia.TIProGUI.WindowDocumentDock,abc,WindowDocumentDock"; an ID containing a
            // comma would shift the fields.
            return GetType().ToString() + "," + _id + "," + Name;
        }

        private void WindowDocumentDock_ResizeEnd(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Does nothing for a dock not attached to a dock panel. Otherwise a child form is closed
        /// and removed from the main dock form's ChildForms list, and a child control is disposed.
        /// </summary>
        private void WindowDocumentDock_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DockHandler.DockPanel == null)
                return;

            if (_childForm != null)
            {
                _childForm.Close();
                MainDockForm mainDockForm = DockHandler.DockPanel.FindForm() as MainDockForm;
                if (mainDockForm != null)
                    mainDockForm.ChildForms.Remove(_childForm);
            }
            else if (_childControl != null)
            {
                _childControl.Dispose();
            }
        }

        /// <summary>
        /// Assigning Text inside this handler raises TextChanged again. _textChanging makes that
        /// nested call return at once, so the fix is applied once and the handler does not recurse.
        /// </summary>
        private void WindowDocumentDock_TextChanged(object sender, EventArgs e)
        {
            if (_textChanging)
                return;
            _textChanging = true;
            Text = GuiEnvironment.FixFormLabelText(Text);
            _textChanging = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the tooltip inside the components container that Dispose releases, and wires the
        /// four event handlers the class relies on. The constructors call it before setting
        /// DockAreas and the child.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WindowDocumentDock));
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.SuspendLayout();
            // 
            // WindowDocumentDock
            // 
            this.ClientSize = new System.Drawing.Size(448, 393);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "WindowDocumentDock";
            this.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WindowDocumentDock_FormClosing);
            this.ResizeEnd += new System.EventHandler(this.WindowDocumentDock_ResizeEnd);
            this.TextChanged += new System.EventHandler(this.WindowDocumentDock_TextChanged);
            this.Resize += new System.EventHandler(this.WindowDocumentDock_Resize);
            this.ResumeLayout(false);
        }
    }
}
