using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.ZenbeLio.Configuration;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// The dialog that hosts <see cref="ModernConfigView"/>: the strategy editor of the V2 windows,
    /// opened by ModernConfigWindowWrapper.ShowIt. OK keeps the view's strategy in
    /// <see cref="Strategy"/>; Cancel leaves it null. The assistant button lays the "ask" cover
    /// over the right of the dialog, and a setup the assistant proposes is loaded into the view.
    /// </summary>
    public sealed class ModernConfigWindow : Form
    {
        private readonly ConfigurationType _type;
        private readonly ModernPalette _palette;
        private readonly System.Windows.Media.Color? _accent;
        private readonly ModernConfigView _view;
        private IConfigAssistantCover _cover;

        public ModernConfigWindow(ConfigurationType type, IConnectionMaster connectionMaster, string initialConfig,
            bool allowOkayImmediately, ModernPalette palette, System.Windows.Media.Color? accent,
            bool hideColumns, bool onlyShowColumns, bool openOnStart)
        {
            _type = type;
            _palette = palette;
            _accent = accent;
            Text = "Configure";
            Width = 1000;
            Height = 720;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            _view = new ModernConfigView(type, connectionMaster, initialConfig, allowOkayImmediately,
                hideColumns, onlyShowColumns, null, openOnStart);
            if (palette != null || accent.HasValue)
                ModernThemeService.SetOwn(_view.Resources, palette ?? ModernThemeService.Current, accent);
            _view.CloseRequested += ok =>
            {
                Strategy = ok ? _view.Strategy : null;
                DialogResult = ok ? DialogResult.OK : DialogResult.Cancel;
                Close();
            };
            _view.AssistantToggleRequested += ToggleAssistant;
            _view.EnableAssistant(false);
            Controls.Add(new ElementHost { Dock = DockStyle.Fill, Child = _view });
            FormClosed += delegate { CloseAssistant(); };
        }

        /// <summary>The strategy the user finished with; null when the dialog was cancelled or closed.</summary>
        public PrepairedStrategy Strategy { get; private set; }

        /// <summary>The view, for the first-run coach to point at.</summary>
        public ModernConfigView CoachView { get { return _view; } }

        private void ToggleAssistant()
        {
            if (_cover != null) { CloseAssistant(); return; }
            _cover = ConfigAssistantCover.Create(_type,
                () => _view.Strategy == null ? "" : _view.Strategy.MakeConfigString(), _palette, _accent);
            Control surface = _cover.Surface;
            surface.Dock = DockStyle.Right;
            surface.Width = 380;
            _cover.ProposalAccepted += config => _view.LoadAssistantConfig(config);
            _cover.SetItUpMyself += () => BeginInvoke(new MethodInvoker(CloseAssistant));
            Controls.Add(surface);
            surface.SendToBack();
            _view.SetAssistantOpen(true);
            _cover.StartChat();
        }

        private void CloseAssistant()
        {
            if (_cover == null) return;
            IConfigAssistantCover cover = _cover;
            _cover = null;
            Controls.Remove(cover.Surface);
            cover.Dispose();
            if (!_view.Dispatcher.HasShutdownStarted) _view.SetAssistantOpen(false);
        }
    }
}
