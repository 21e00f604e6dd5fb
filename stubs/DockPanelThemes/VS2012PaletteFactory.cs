// Stand-in for WeifenLuo.WinFormsUI.ThemeVS2012.VS2012PaletteFactory (DockPanelSuite.ThemeVS2012, not
// served here): fills a DockPanelSuite colour palette from a Visual Studio colour file (.vstheme XML).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using WeifenLuo.WinFormsUI.Docking;

namespace WeifenLuo.WinFormsUI.ThemeVS2012
{
    /// <summary>
    /// Fills a docking colour palette from the bytes of an XML colour file, parsed anew on each
    /// Initialize call; malformed XML makes Load throw. Each Color element, at any depth, is looked
    /// up by exact, case-sensitive Name in Slots, whose setter gets the colour of its Background
    /// child, or else Foreground. Source is read as hex and cast unchecked, so FF1E1E1E gives alpha
    /// 255 and red, green and blue 30. Unknown names, absent children or unparsable Source skip the
    /// element, keeping the palette's earlier value; a repeated name lets the later element win.
    /// </summary>
    public class VS2012PaletteFactory : IPaletteFactory
    {
        /// <summary>Where each named colour of the file goes in the palette.</summary>
        private static readonly Dictionary<string, Action<DockPanelColorPalette, Color>> Slots =
            new Dictionary<string, Action<DockPanelColorPalette, Color>>(StringComparer.Ordinal)
            {
                { "EnvironmentBackground", (p, c) => p.MainWindowActive.Background = c },
                { "FileTabBackground", (p, c) => p.TabUnselected.Background = c },
                { "FileTabText", (p, c) => p.TabUnselected.Text = c },
                { "FileTabHotBorder", (p, c) => p.TabUnselectedHovered.Background = c },
                { "FileTabHotText", (p, c) => p.TabUnselectedHovered.Text = c },
                { "FileTabHotGlyph", (p, c) => p.TabUnselectedHovered.Button = c },
                { "FileTabSelectedBorder", (p, c) => p.TabSelectedActive.Background = c },
                { "FileTabSelectedText", (p, c) => p.TabSelectedActive.Text = c },
                { "FileTabButtonSelectedActiveGlyph", (p, c) => p.TabSelectedActive.Button = c },
                { "FileTabInactiveBorder", (p, c) => p.TabSelectedInactive.Background = c },
                { "FileTabInactiveText", (p, c) => p.TabSelectedInactive.Text = c },
                { "FileTabButtonSelectedInactiveGlyph", (p, c) => p.TabSelectedInactive.Button = c },
                { "FileTabButtonHoverSelectedActive", (p, c) => p.TabButtonSelectedActiveHovered.Background = c },
                { "FileTabButtonHoverSelectedActiveBorder", (p, c) => p.TabButtonSelectedActiveHovered.Border = c },
                { "FileTabButtonHoverSelectedActiveGlyph", (p, c) => p.TabButtonSelectedActiveHovered.Glyph = c },
                { "FileTabButtonDownSelectedActive", (p, c) => p.TabButtonSelectedActivePressed.Background = c },
                { "FileTabButtonDownSelectedActiveBorder", (p, c) => p.TabButtonSelectedActivePressed.Border = c },
                { "FileTabButtonDownSelectedActiveGlyph", (p, c) => p.TabButtonSelectedActivePressed.Glyph = c },
                { "FileTabButtonHoverSelectedInactive", (p, c) => p.TabButtonSelectedInactiveHovered.Background = c },
                { "FileTabButtonHoverSelectedInactiveBorder", (p, c) => p.TabButtonSelectedInactiveHovered.Border = c },
                { "FileTabButtonHoverSelectedInactiveGlyph", (p, c) => p.TabButtonSelectedInactiveHovered.Glyph = c },
                { "FileTabButtonDownSelectedInactive", (p, c) => p.TabButtonSelectedInactivePressed.Background = c },
                { "FileTabButtonDownSelectedInactiveBorder", (p, c) => p.TabButtonSelectedInactivePressed.Border = c },
                { "FileTabButtonDownSelectedInactiveGlyph", (p, c) => p.TabButtonSelectedInactivePressed.Glyph = c },
                { "FileTabButtonHoverInactive", (p, c) => p.TabButtonUnselectedTabHoveredButtonHovered.Background = c },
                { "FileTabButtonHoverInactiveBorder", (p, c) => p.TabButtonUnselectedTabHoveredButtonHovered.Border = c },
                { "FileTabButtonHoverInactiveGlyph", (p, c) => p.TabButtonUnselectedTabHoveredButtonHovered.Glyph = c },
                { "FileTabButtonDownInactive", (p, c) => p.TabButtonUnselectedTabHoveredButtonPressed.Background = c },
                { "FileTabButtonDownInactiveBorder", (p, c) => p.TabButtonUnselectedTabHoveredButtonPressed.Border = c },
                { "FileTabButtonDownInactiveGlyph", (p, c) => p.TabButtonUnselectedTabHoveredButtonPressed.Glyph = c },
                { "DocWellOverflowButtonGlyph", (p, c) => p.OverflowButtonDefault.Glyph = c },
                { "DocWellOverflowButtonMouseOverBackground", (p, c) => p.OverflowButtonHovered.Background = c },
                { "DocWellOverflowButtonMouseOverBorder", (p, c) => p.OverflowButtonHovered.Border = c },
                { "DocWellOverflowButtonMouseOverGlyph", (p, c) => p.OverflowButtonHovered.Glyph = c },
                { "DocWellOverflowButtonMouseDownBackground", (p, c) => p.OverflowButtonPressed.Background = c },
                { "DocWellOverflowButtonMouseDownBorder", (p, c) => p.OverflowButtonPressed.Border = c },
                { "DocWellOverflowButtonMouseDownGlyph", (p, c) => p.OverflowButtonPressed.Glyph = c },
                { "TitleBarActiveBorder", (p, c) => p.ToolWindowCaptionActive.Background = c },
                { "TitleBarActiveText", (p, c) => p.ToolWindowCaptionActive.Text = c },
                { "ToolWindowButtonActiveGlyph", (p, c) => p.ToolWindowCaptionActive.Button = c },
                { "TitleBarDragHandleActive", (p, c) => p.ToolWindowCaptionActive.Grip = c },
                { "TitleBarInactive", (p, c) => p.ToolWindowCaptionInactive.Background = c },
                { "TitleBarInactiveText", (p, c) => p.ToolWindowCaptionInactive.Text = c },
                { "ToolWindowButtonInactiveGlyph", (p, c) => p.ToolWindowCaptionInactive.Button = c },
                { "TitleBarDragHandle", (p, c) => p.ToolWindowCaptionInactive.Grip = c },
                { "ToolWindowButtonHoverActive", (p, c) => p.ToolWindowCaptionButtonActiveHovered.Background = c },
                { "ToolWindowButtonHoverActiveBorder", (p, c) => p.ToolWindowCaptionButtonActiveHovered.Border = c },
                { "ToolWindowButtonHoverActiveGlyph", (p, c) => p.ToolWindowCaptionButtonActiveHovered.Glyph = c },
                { "ToolWindowButtonDown", (p, c) => p.ToolWindowCaptionButtonPressed.Background = c },
                { "ToolWindowButtonDownBorder", (p, c) => p.ToolWindowCaptionButtonPressed.Border = c },
                { "ToolWindowButtonDownActiveGlyph", (p, c) => p.ToolWindowCaptionButtonPressed.Glyph = c },
                { "ToolWindowButtonHoverInactive", (p, c) => p.ToolWindowCaptionButtonInactiveHovered.Background = c },
                { "ToolWindowButtonHoverInactiveBorder", (p, c) => p.ToolWindowCaptionButtonInactiveHovered.Border = c },
                { "ToolWindowButtonHoverInactiveGlyph", (p, c) => p.ToolWindowCaptionButtonInactiveHovered.Glyph = c },
                { "ToolWindowTabSelectedTab", (p, c) => { p.ToolWindowTabSelectedActive.Background = c; p.ToolWindowTabSelectedInactive.Background = c; } },
                { "ToolWindowTabSelectedActiveText", (p, c) => p.ToolWindowTabSelectedActive.Text = c },
                { "ToolWindowTabSelectedText", (p, c) => p.ToolWindowTabSelectedInactive.Text = c },
                { "ToolWindowTabText", (p, c) => p.ToolWindowTabUnselected.Text = c },
                { "ToolWindowTabGradientBegin", (p, c) => p.ToolWindowTabUnselected.Background = c },
                { "ToolWindowTabMouseOverBackgroundBegin", (p, c) => p.ToolWindowTabUnselectedHovered.Background = c },
                { "ToolWindowTabMouseOverText", (p, c) => p.ToolWindowTabUnselectedHovered.Text = c },
                { "ToolWindowTabSeparator", (p, c) => p.ToolWindowSeparator = c },
                { "ToolWindowBorder", (p, c) => p.ToolWindowBorder = c },
                { "AutoHideTabBackgroundBegin", (p, c) => p.AutoHideStripDefault.Background = c },
                { "AutoHideTabBorder", (p, c) => p.AutoHideStripDefault.Border = c },
                { "AutoHideTabText", (p, c) => p.AutoHideStripDefault.Text = c },
                { "AutoHideTabMouseOverBackgroundBegin", (p, c) => p.AutoHideStripHovered.Background = c },
                { "AutoHideTabMouseOverBorder", (p, c) => p.AutoHideStripHovered.Border = c },
                { "AutoHideTabMouseOverText", (p, c) => p.AutoHideStripHovered.Text = c },
                { "DockTargetBackground", (p, c) => p.DockTarget.Background = c },
                { "DockTargetBorder", (p, c) => p.DockTarget.Border = c },
                { "DockTargetButtonBackgroundBegin", (p, c) => p.DockTarget.ButtonBackground = c },
                { "DockTargetButtonBorder", (p, c) => p.DockTarget.ButtonBorder = c },
                { "DockTargetGlyphBackgroundBegin", (p, c) => p.DockTarget.GlyphBackground = c },
                { "DockTargetGlyphArrow", (p, c) => p.DockTarget.GlyphArrow = c },
                { "DockTargetGlyphBorder", (p, c) => p.DockTarget.GlyphBorder = c },
                { "CommandShelfHighlightGradientBegin", (p, c) => p.CommandBarMenuDefault.Background = c },
                { "CommandBarTextActive", (p, c) => p.CommandBarMenuDefault.Text = c },
                { "CommandBarGradientBegin", (p, c) => p.CommandBarToolbarDefault.Background = c },
                { "CommandBarToolBarBorder", (p, c) => p.CommandBarToolbarDefault.Border = c },
                { "CommandBarDragHandle", (p, c) => p.CommandBarToolbarDefault.Grip = c },
                { "CommandBarOptionsBackground", (p, c) => p.CommandBarToolbarDefault.OverflowButtonBackground = c },
                { "CommandBarOptionsGlyph", (p, c) => p.CommandBarToolbarDefault.OverflowButtonGlyph = c },
                { "CommandBarToolBarSeparator", (p, c) => p.CommandBarToolbarDefault.Separator = c },
                { "CommandBarToolBarSeparatorHighlight", (p, c) => p.CommandBarToolbarDefault.SeparatorAccent = c },
                { "CommandShelfBackgroundGradientBegin", (p, c) => p.CommandBarToolbarDefault.Tray = c },
                { "CommandBarMouseOverBackgroundBegin", (p, c) => p.CommandBarMenuTopLevelHeaderHovered.Background = c },
                { "CommandBarBorder", (p, c) => p.CommandBarMenuTopLevelHeaderHovered.Border = c },
                { "CommandBarTextHover", (p, c) => { p.CommandBarMenuTopLevelHeaderHovered.Text = c; p.CommandBarMenuPopupHovered.Text = c; } },
                { "CommandBarMouseDownBackgroundBegin", (p, c) => p.CommandBarToolbarButtonPressed.Background = c },
                { "CommandBarTextMouseDown", (p, c) => p.CommandBarToolbarButtonPressed.Text = c },
                { "CommandBarSelected", (p, c) => p.CommandBarToolbarButtonChecked.Background = c },
                { "CommandBarSelectedBorder", (p, c) => p.CommandBarToolbarButtonChecked.Border = c },
                { "CommandBarTextSelected", (p, c) => p.CommandBarToolbarButtonChecked.Text = c },
                { "CommandBarHoverOverSelectedIconBorder", (p, c) => p.CommandBarToolbarButtonCheckedHovered.Border = c },
                { "CommandBarTextHoverOverSelected", (p, c) => p.CommandBarToolbarButtonCheckedHovered.Text = c },
                { "DropDownGlyph", (p, c) => p.CommandBarToolbarButtonDefault.Arrow = c },
                { "DropDownMouseOverGlyph", (p, c) => p.CommandBarToolbarButtonHovered.Arrow = c },
                { "DropDownMouseDownGlyph", (p, c) => p.CommandBarToolbarButtonPressed.Arrow = c },
                { "CommandBarSplitButtonSeparator", (p, c) => p.CommandBarToolbarButtonHovered.Separator = c },
                { "CommandBarOptionsMouseOverBackgroundBegin", (p, c) => p.CommandBarToolbarOverflowHovered.Background = c },
                { "CommandBarOptionsMouseOverGlyph", (p, c) => p.CommandBarToolbarOverflowHovered.Glyph = c },
                { "CommandBarOptionsMouseDownBackgroundBegin", (p, c) => p.CommandBarToolbarOverflowPressed.Background = c },
                { "CommandBarOptionsMouseDownGlyph", (p, c) => p.CommandBarToolbarOverflowPressed.Glyph = c },
                { "CommandBarMenuBackgroundGradientBegin", (p, c) => p.CommandBarMenuPopupDefault.BackgroundTop = c },
                { "CommandBarMenuBackgroundGradientEnd", (p, c) => p.CommandBarMenuPopupDefault.BackgroundBottom = c },
                { "CommandBarMenuBorder", (p, c) => p.CommandBarMenuPopupDefault.Border = c },
                { "CommandBarMenuIconBackground", (p, c) => p.CommandBarMenuPopupDefault.IconBackground = c },
                { "CommandBarMenuSeparator", (p, c) => p.CommandBarMenuPopupDefault.Separator = c },
                { "CommandBarMenuSubmenuGlyph", (p, c) => p.CommandBarMenuPopupDefault.Arrow = c },
                { "CommandBarCheckBox", (p, c) => p.CommandBarMenuPopupDefault.Checkmark = c },
                { "CommandBarSelectedIcon", (p, c) => p.CommandBarMenuPopupDefault.CheckmarkBackground = c },
                { "CommandBarMenuMouseOverSubmenuGlyph", (p, c) => p.CommandBarMenuPopupHovered.Arrow = c },
                { "CommandBarCheckBoxMouseOver", (p, c) => p.CommandBarMenuPopupHovered.Checkmark = c },
                { "CommandBarHoverOverSelectedIcon", (p, c) => p.CommandBarMenuPopupHovered.CheckmarkBackground = c },
                { "CommandBarMenuItemMouseOver", (p, c) => p.CommandBarMenuPopupHovered.ItemBackground = c },
                { "CommandBarTextInactive", (p, c) => p.CommandBarMenuPopupDisabled.Text = c },
                { "CommandBarCheckBoxDisabled", (p, c) => p.CommandBarMenuPopupDisabled.Checkmark = c },
                { "CommandBarSelectedIconDisabled", (p, c) => p.CommandBarMenuPopupDisabled.CheckmarkBackground = c },
                { "StatusBarDefault", (p, c) => p.MainWindowStatusBarDefault.Background = c },
                { "StatusBarHighlight", (p, c) => p.MainWindowStatusBarDefault.Highlight = c },
                { "StatusBarText", (p, c) => { p.MainWindowStatusBarDefault.Text = c; p.MainWindowStatusBarDefault.HighlightText = c; } },
            };

        private readonly byte[] _file;

        /// <param name="file">A colour file: &lt;Themes&gt;&lt;Theme&gt;&lt;Category&gt; holding &lt;Color Name=".."&gt;
        /// elements whose &lt;Background&gt; (or else &lt;Foreground&gt;) Source is an AARRGGBB hex colour.</param>
        public VS2012PaletteFactory(byte[] file)
        {
            _file = file;
        }

        /// <summary>Sets every palette colour the file names; names the palette has no place for are skipped.</summary>
        public void Initialize(DockPanelColorPalette palette)
        {
            XmlDocument document = new XmlDocument();
            using (MemoryStream stream = new MemoryStream(_file)) document.Load(stream);
            foreach (XmlElement color in document.GetElementsByTagName("Color"))
            {
                Action<DockPanelColorPalette, Color> slot;
                if (!Slots.TryGetValue(color.GetAttribute("Name"), out slot)) continue;
                XmlElement source = color["Background"] ?? color["Foreground"];
                uint argb;
                if (source == null || !uint.TryParse(source.GetAttribute("Source"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb)) continue;
                slot(palette, Color.FromArgb(unchecked((int)argb)));
            }
        }
    }
}
