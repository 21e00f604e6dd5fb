using System.Windows.Forms;
using CyleNia.TIProGUI.ModernTheme;
using WeifenLuo.WinFormsUI.Docking;

namespace CyleNia.TIProGUI.DockV2;

/// <summary>
/// The gutter between two panes in the same column, painted in the dock palette's
/// window background, where the stock one leaves whatever is behind it showing through.
/// </summary>
internal sealed class ModernDockSplitter : DockPane.SplitterControlBase
{
    public ModernDockSplitter(DockPane pane) : base(pane) { }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The gutter is painted after the base paint, so the palette colour covers whatever base
        // drew.
        base.OnPaint(e);
        System.Drawing.Rectangle rect = ClientRectangle;
        if (rect.Width <= 0 || rect.Height <= 0)
        {
            return;
        }
        // Without a pane, panel or theme the base painting stays, showing through.
        DockPanel panel = DockPane == null ? null : DockPane.DockPanel;
        if (panel == null || panel.Theme == null)
        {
            return;
        }
        using (var brush = new System.Drawing.SolidBrush(panel.Theme.ColorPalette.MainWindowActive.Background))
        {
            e.Graphics.FillRectangle(brush, rect);
        }
    }
}

internal sealed class ModernDockSplitterFactory : DockPanelExtender.IDockPaneSplitterControlFactory
{
    public DockPane.SplitterControlBase CreateSplitterControl(DockPane pane) => new ModernDockSplitter(pane);
}
