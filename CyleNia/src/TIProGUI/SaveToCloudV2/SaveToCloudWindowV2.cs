using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.ModernConfig;

using CyleNia.ZenbeLio.Interfaces;




namespace CyleNia.TIProGUI.SaveToCloudV2
{
    public sealed class SaveToCloudWindowV2 : Form
    {
        private readonly SaveToCloudV2View _view;

        private readonly SaveModel _model;

        private readonly System.Windows.Forms.Integration.ElementHost _host;

        private readonly ISaveCloudWorld _world;

        /// <param name="palette">The tokens the dialog is drawn with; when left out, the theme decides.</param>
        public SaveToCloudWindowV2(ISendManager sendManager, Form? initiallyChecked = null,
            ModernTheme.ModernPalette? palette = null, System.Windows.Media.Color? accent = null)
            : this(new SaveCloudWorld(sendManager, null), initiallyChecked, palette, accent)
        {
        }

        public SaveToCloudWindowV2(ISaveCloudWorld world, object? initiallyChecked,
            ModernTheme.ModernPalette? palette = null, System.Windows.Media.Color? accent = null)
        {
            if (world == null)
            {
                throw new ArgumentNullException("world");
            }
            _world = world;
            _model = new SaveModel(world);

            Text = _model.Caption;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = true;
            SaveToCloud.WindowIconCache.SetIcon(this, false);
            MinimizeBox = false;

            // Sized for the screen under the cursor, since the owner may not be placed yet.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = OptionsV2.WindowSizing.ScreenScale();
            ClientSize = OptionsV2.WindowSizing.ClientSize(
                700.0, 640.0, 520.0, 460.0, area, scale);
            MinimumSize = OptionsV2.WindowSizing.MinimumSize(
                520.0, 460.0, area, scale);

            _view = new SaveToCloudV2View();
            // Own colours are only set when the caller passes some; otherwise the view follows the
            // shared theme.
            if (palette != null || accent.HasValue)
            {
                ModernTheme.ModernThemeService.SetOwn(_view.Resources, palette, accent);
            }
            // The form behind the view takes the view's background colour and
            // follows it when the colours change.
            BackColor = _view.BackgroundColor;
            _view.ColorsChanged += delegate { BackColor = _view.BackgroundColor; };
            _view.CloseRequested += delegate(bool kept)
            {
                if (!IsHandleCreated)
                {
                    // The window does not exist yet, so the close waits until it is shown.
                    Shown += delegate
                    {
                        DialogResult = kept ? DialogResult.OK : DialogResult.Cancel;
                        Close();
                    };
                    return;
                }
                DialogResult = kept ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            // Attached after the close handler is wired, so a model that is already done can close
            // the window.
            _view.Attach(_model);
            _model.Changed += delegate
            {
                if (Text != _model.Caption)
                {
                    Text = _model.Caption;
                }
            };

            _host = ModernTheme.ModernFrameChrome.Attach(this, _view, ModernTheme.ModernIcons.Get("Mc.Icon.CloudUp"));
            Controls.Add(_host);

            ModernTheme.ModernTitleBar.Follow(this, () => _view.ThemePalette);

            // Rows are checked last, after the view and caption are listening, so that check is
            // drawn too.
            if (initiallyChecked != null)
            {
                _model.Check(initiallyChecked);
            }
        }

        public SaveModel Model
        {
            get => _model;
        }

        public SaveToCloudV2View View
        {
            get => _view;
        }

        /// <summary>The link that was shared, once the save is done.</summary>
        public string Link
        {
            get => _model.Link;
        }

        // -----------------------------------------------------------------
        // Entry point
        // -----------------------------------------------------------------

        /// <summary>
        /// Opens the window and waits until it is closed.  Returns the model's link,
        /// or null when the window could not be built.
        /// </summary>
        public static string? DoIt(ISendManager sendManager, Form? initiallyChecked = null,
            IWin32Window? owner = null)
        {
            SaveToCloudWindowV2 window;
            try
            {
                window = new SaveToCloudWindowV2(sendManager, initiallyChecked);
            }
            catch (Exception ex)
            {
                // Only at construction: a build that cannot even draw its own
                // dialog goes to the classic one.  Once this constructor has
                // returned, anything else belongs to the dialog and is not this
                // catch's business.
                try
                {
                    SupportUploadLogger.Log(
                        "SaveToCloudV2 - the window could not be built, the classic dialog is used: " +
                        ex.GetType().Name + ": " + ex.Message);
                }
                catch (Exception)
                {
                }
                return null;
            }

            using (window)
            {
                window.ShowDialog(ModernConfigWindowWrapper.OwnerFor(owner ?? initiallyChecked));
                // Read before the using block disposes the model.
                return window.Link;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The model goes first, so its last events reach a view that is still attached.
                _model.Dispose();
                _view.Dispose();
            }
            base.Dispose(disposing);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // A form shown modally from a background owner may not take focus; activating it and
            // focusing the host lets keys reach the WPF view.
            Activate();
            _host.Focus();
            _world.Log("SaveToCloudV2 - shown over " + (Owner == null ? "nobody" : "[" + Owner.Text + "]") +
                ", " + _model.Rows.Count + " line(s)");
        }
    }
}
