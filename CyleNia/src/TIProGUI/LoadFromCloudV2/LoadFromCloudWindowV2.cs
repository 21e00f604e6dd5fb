/*
 * Shows a cloud loading dialog: a WinForms window hosts a themed view bound to a CloudModel that
 * runs against an ICloudWorld. The constructor builds the model first, sizes and themes the
 * window, wires the view's events to the dialog result, caption and back colour, and starts the
 * model last. Callers read the outcome (link, item definition, layout flag) through the model
 * after the dialog closes. Opening and closing are logged through the world.
 */
using System;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.LoadFromCloudV2
{
    public sealed class LoadFromCloudWindowV2 : Form
    {
        private readonly LoadFromCloudV2View _view;
        private readonly CloudModel _model;
        private readonly System.Windows.Forms.Integration.ElementHost _host;
        private readonly ICloudWorld _world;

        /// <summary>
        /// Started when the window is built and read in OnFormClosed, so the logged time runs from
        /// construction, not from showing.
        /// </summary>
        private readonly System.Diagnostics.Stopwatch _open = System.Diagnostics.Stopwatch.StartNew();

        /// <param name="dockPanelMode">Not used.</param>
        public LoadFromCloudWindowV2(ISendManager sendManager, bool selectFromCloud = false,
            bool dockPanelMode = false, string link = null,
            ModernTheme.ModernPalette palette = null, System.Windows.Media.Color? accent = null)
          : this(new CloudWorld(sendManager, null), selectFromCloud, link, palette, accent)
        { }

        public LoadFromCloudWindowV2(ICloudWorld world, bool selectFromCloud, string link,
            ModernTheme.ModernPalette palette = null, System.Windows.Media.Color? accent = null)
        {
            if (world == null) throw new ArgumentNullException(nameof(world));
            _world = world;

            // Only the concrete CloudWorld gets this form as its Anchor; other ICloudWorld
            // implementations are used unchanged.
            if (world is CloudWorld realWorld) realWorld.Anchor = this;
            _model = new CloudModel(world, selectFromCloud);

            Text = _model.Caption;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            LoadFromCloud.WindowIconCache.SetIcon(this, false);
            MinimizeBox = false;

            // Size the window from the working area and the screen scale.
            var work = Screen.FromPoint(Cursor.Position).WorkingArea;
            var scale = OptionsV2.WindowSizing.ScreenScale();
            // Asks for 940 by 620 client pixels with a 640 by 440 floor, fitted to the working
            // area of the screen under the cursor.
            ClientSize = OptionsV2.WindowSizing.ClientSize(940, 620, 640, 440, work, scale);
            MinimumSize = OptionsV2.WindowSizing.MinimumSize(640, 440, work, scale);

            _view = new LoadFromCloudV2View();
            if (palette != null || accent.HasValue)
                ModernTheme.ModernThemeService.SetOwn(_view.Resources, palette, accent);
            BackColor = _view.BackgroundColor;
            // Keeps the form's own back colour matching the hosted view when its colours change,
            // e.g. on a theme switch.
            _view.ColorsChanged += () => BackColor = _view.BackgroundColor;

            // True closes with OK and false with Cancel, so ShowDialog returns the view's verdict.
            _view.CloseRequested += accepted =>
            {
                DialogResult = accepted ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            _view.Attach(_model);
            // Sets Text only when the caption really differs, since the model raises Changed for
            // other reasons too.
            _model.Changed += () => { if (Text != _model.Caption) Text = _model.Caption; };

            _host = ModernTheme.ModernFrameChrome.Attach(this, _view,
                ModernTheme.ModernIcons.Get("Mc.Icon.CloudDown"));
            Controls.Add(_host);
            ModernTheme.ModernTitleBar.Follow(this, () => _view.ThemePalette);

            // Runs after all wiring so the model's first changes reach the view; if it throws, the
            // form is disposed (model and view with it) and the exception rethrown.
            try
            { _model.Start(link); }
            catch (Exception) { Dispose(); throw; }
        }

        public bool CreateLayoutOnLoad
        {
            get { return _model.CreateLayoutOnLoad; }
            set { _model.CreateLayoutOnLoad = value; }
        }

        public System.Xml.XmlDocument ItemDefinition
        { get { return _model.ItemDefinition; } }

        public string SelectedCloudLink()
        { return _model.SelectedCloudLink; }

        public CloudModel Model { get { return _model; } }
        public LoadFromCloudV2View View { get { return _view; } }

        /// <param name="dockPanelMode">Not used.</param>
        /// <param name="owner">
        /// The owner of the dialog; <see langword="null" /> lets the wrapper pick one.
        /// </param>
        public static void DoIt(ISendManager sendManager, bool selectFromCloud = false,
            bool dockPanelMode = false, string link = null, IWin32Window owner = null)
        {
            // The using block disposes the window once ShowDialog returns, whichever way it was
            // closed.
            using (var window = new LoadFromCloudWindowV2(sendManager, selectFromCloud,
                dockPanelMode, link))
            {
                window.ShowDialog(ModernConfig.ModernConfigWindowWrapper.OwnerFor(owner));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _model.Dispose();
                _view.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Activate();
            _host.Focus();
            // Produces, for example, "LoadFromCloudV2 - shown over [Main], to select a link".
            _world.Log("LoadFromCloudV2 - shown over " +
                       (Owner == null ? "nobody" : "[" + Owner.Text + "]") +
                       (_model.SelectMode ? ", to select a link" : ""));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            _model.Dispose();
            _view.Dispose();
            // The elapsed seconds are cut to a whole number, e.g. 12.8 s is logged as "closed (OK)
            // after 12 s".
            _world.Log("LoadFromCloudV2 - closed (" + DialogResult + ") after " +
                       (int)_open.Elapsed.TotalSeconds + " s");
        }
    }
}
