// Stand-in for DockPanelSuite.ThemeVS2015 (not served here): VS2015ThemeBase, built on DockPanelSuite's
// own ThemeBase with the plain parts of this project, and the VS2015 blue and dark themes, which read their
// colour files from the resources WeifenLuo.WinFormsUI.ThemeVS2015.Resources.
using System.Resources;
using WeifenLuo.WinFormsUI.ThemeVS2012;
using WeifenLuo.WinFormsUI.ThemeVS2013;
using WeifenLuo.WinFormsUI.ThemeVS2015;

namespace WeifenLuo.WinFormsUI.ThemeVS2015
{
    using WeifenLuo.WinFormsUI.Docking;

    /// <summary>A theme whose colours come from a Visual Studio colour file.</summary>
    public abstract class VS2015ThemeBase : ThemeBase
    {
        protected VS2015ThemeBase(byte[] file)
        {
            ColorPalette = new DockPanelColorPalette(new VS2012PaletteFactory(file));
            Skin = new DockPanelSkin();
            PaintingService = new PaintingService();
            ImageService = new ImageService(this);
            ToolStripRenderer = new VisualStudioToolStripRenderer(ColorPalette)
            {
                UseGlassOnMenuStrip = false,
            };
            PlainParts.Fit(Extender);
        }

        /// <summary>A colour file kept gzip-compressed in this assembly's resources.</summary>
        internal static byte[] File(string name)
        {
            byte[] packed = (byte[])new ResourceManager("WeifenLuo.WinFormsUI.ThemeVS2015.Resources",
                typeof(VS2015ThemeBase).Assembly).GetObject(name);
            return Decompress(packed);
        }
    }
}

namespace WeifenLuo.WinFormsUI.Docking
{
    /// <summary>The VS2015 blue theme.</summary>
    public class VS2015BlueTheme : VS2015ThemeBase
    {
        public VS2015BlueTheme() : base(File("vs2015blue_vstheme")) { }
    }

    /// <summary>The VS2015 dark theme.</summary>
    public class VS2015DarkTheme : VS2015ThemeBase
    {
        public VS2015DarkTheme() : base(File("vs2015dark_vstheme")) { }
    }
}

namespace WeifenLuo.WinFormsUI.ThemeVS2013
{
    using System.Drawing;
    using WeifenLuo.WinFormsUI.Docking;

    /// <summary>The VS2013 dock pane: DockPanelSuite's pane with the theme's strip and caption.</summary>
    public class VS2013DockPane : DockPane
    {
        public VS2013DockPane(IDockContent content, DockState visibleState, bool show)
            : base(content, visibleState, show) { }

        public VS2013DockPane(IDockContent content, FloatWindow floatWindow, bool show)
            : base(content, floatWindow, show) { }

        public VS2013DockPane(IDockContent content, DockPane previousPane, DockAlignment alignment, double proportion, bool show)
            : base(content, previousPane, alignment, proportion, show) { }

        public VS2013DockPane(IDockContent content, Rectangle floatWindowBounds, bool show)
            : base(content, floatWindowBounds, show) { }
    }
}
