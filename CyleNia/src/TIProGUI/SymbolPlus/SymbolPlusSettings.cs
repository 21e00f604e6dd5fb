using System;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolPlus;

/// <summary>
/// One window's Symbol+ choices: the layout, the logo's side and the background, saved to
/// and loaded from the window's layout description.
/// </summary>
public sealed class SymbolPlusSettings
{
    public SymbolPlusLayout Layout { get; set; }
    public LogoSide Side { get; set; } = GuiEnvironment.AlignSymbolPlusIconLeft
        ? LogoSide.Left : LogoSide.Right;

    /// <summary>
    /// What is painted behind the cell.
    /// </summary>
    public SymbolPlusBackground Background { get; set; }

    /// <summary>Off is the one setting with nothing to show for it.</summary>
    public bool IsOn => Layout != SymbolPlusLayout.Off;

    public SymbolPlusSettings Copy() => new SymbolPlusSettings
    {
        Layout = Layout,
        Side = Side,
        Background = Background,
    };

    /// <summary>Writes the settings into the description; only the layout is written while off.</summary>
    public void Save(XmlNode description)
    {
        XmlHelper.SetProperty(description, "SYMBOL_PLUS_LAYOUT", Layout.ToString());
        // Off writes only the layout, so a description saved while off keeps any earlier side and
        // background, and Load reads the layout back as Off.
        if (!IsOn)
        {
            return;
        }
        XmlHelper.SetProperty(description, "SYMBOL_PLUS_LOGO_SIDE", Side.ToString());
        XmlHelper.SetProperty(description, "SYMBOL_PLUS_BACKGROUND", Background.ToString());
    }

    public static SymbolPlusSettings Load(XmlNode description)
    {
        SymbolPlusSettings settings = new SymbolPlusSettings
        {
            Layout = SymbolPlusLayouts.Parse(XmlHelper.Property(description, "SYMBOL_PLUS_LAYOUT", "Off")),
        };
        // An unknown side keeps the default taken from GuiEnvironment.
        if (Enum.TryParse(XmlHelper.Property(description, "SYMBOL_PLUS_LOGO_SIDE", ""), out LogoSide side))
        {
            settings.Side = side;
        }
        string background = XmlHelper.Property(description, "SYMBOL_PLUS_BACKGROUND", "");
        // IsDefined takes exact names only, so numbers and names in a different case keep the
        // default background.
        if (Enum.IsDefined(typeof(SymbolPlusBackground), background))
        {
            settings.Background = (SymbolPlusBackground)Enum.Parse(typeof(SymbolPlusBackground), background);
        }
        return settings;
    }
}
