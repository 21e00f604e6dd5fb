using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.OptionsV2;

namespace CyleNia.TIProGUI.QuickButtonEditorV2
{
    /// <summary>One quick button editor. Owned by the Options window, never modal to it.</summary>
    public sealed class QuickButtonEditorWindow : Form
    {
        private readonly QuickButtonEditorView _view;
        private readonly QuickButtonEditorModel _model;
        private readonly ElementHost _host;

        /// <param name="mode">QuickButtonEditorModel.AddMode or QuickButtonEditorModel.EditMode</param>
        /// <param name="button">The setup being added or edited, never null.</param>
        /// <param name="model">The window's working copy. A fresh one is built when null.</param>
        public QuickButtonEditorWindow(string mode, QuickButtonSetup button, QuickButtonEditorModel model = null)
        {
            if (button == null) throw new ArgumentNullException("button");
            // The model passed in is used as given; otherwise a fresh one wraps the setup.
            _model = model ?? new QuickButtonEditorModel(mode, button);
            Text = _model.Title;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            // A failure reading or setting the icon is ignored so the window still opens.
            try { if (GuiEnvironment.Icon != null) Icon = GuiEnvironment.Icon; }
            catch (Exception) { }
            MinimizeBox = false;
            var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = WindowSizing.ScreenScale();
            // The size is worked out from the screen under the cursor, where the window is
            // expected to appear.
            ClientSize = WindowSizing.ClientSize(720, 820, 560, 420, screen, scale);
            MinimumSize = WindowSizing.MinimumSize(640, 420, screen, scale);

            _view = new QuickButtonEditorView();
            // The form behind the hosted view takes the theme background so no mismatched colour
            // shows while resizing.
            BackColor = _view.BackgroundColorOfTheme;
            _view.ColorsChanged += () => BackColor = _view.BackgroundColorOfTheme;
            _view.CloseRequested += saved =>
            {
                // a saved editor answers OK, a cancelled one answers Cancel
                DialogResult = saved ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            _view.Attach(_model);

            _host = ModernFrameChrome.Attach(this, _view, ModernIcons.Get("Mc.Icon.QuickButton"));
            Controls.Add(_host);
            ModernTitleBar.Follow(this, () => _view.ThemePalette);
        }

        /// <summary>The working copy the dialog shows. Test seam.</summary>
        public QuickButtonEditorModel Model { get { return _model; } }

        /// <summary>The view inside, for tests that find controls or check geometry.</summary>
        public QuickButtonEditorView View { get { return _view; } }

        /// <summary>
        /// Opens an editor on a setup and answers the saved value. Cancel, the close box and Escape
        /// all answer null.
        /// </summary>
        public static QuickButtonSetup Edit(string mode, QuickButtonSetup button, IWin32Window owner = null)
        {
            using (var window = new QuickButtonEditorWindow(mode, button))
            {
                IWin32Window parent = ModernConfigWindowWrapper.OwnerFor(owner);
                // The same setup object comes back on OK, so the caller gets whatever the model
                // wrote into it on save.
                return window.ShowDialog(parent) == DialogResult.OK ? button : null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // View.Dispose is guarded against repeat calls, so running it here and in OnFormClosed
            // is harmless.
            if (disposing) _view.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            // Focus goes to the host so keyboard input reaches the WPF view.
            _host.Focus();
            // Centring on the parent can push the window partly off screen; a failure to adjust it
            // is ignored.
            if (StartPosition == FormStartPosition.CenterParent)
                try { LayoutManager.MakeFullyVisible(this, null); } catch (Exception) { }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _view.Dispose();
        }
    }
}
