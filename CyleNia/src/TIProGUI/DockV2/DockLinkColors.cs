/*
 * Lists the named link channels with their display text and default colours. Names are matched
 * trimmed and case-insensitively. Normalize maps the default channel, unknown names and blanks to
 * null, meaning a screen's own channel. ColorFor looks for an override by display text in
 * SymbolLinkChannels.Channels and otherwise uses the listed colour.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace CyleNia.TIProGUI.DockV2;

public sealed class DockLinkColor
{
    internal DockLinkColor(string name, string text, Color color)
    {
        Name = name;
        Text = text;
        Color = color;
    }

    public string Name { get; }

    public string Text { get; }

    public Color Color { get; }
}

public static class DockLinkColors
{
    public const string Default = "PINK";

    public static IReadOnlyList<DockLinkColor> All { get; } = new[]
    {
        new DockLinkColor("PINK", "Pink", Color.HotPink),
        new DockLinkColor("BLUE", "Blue", Color.FromArgb(59, 130, 246)),
        new DockLinkColor("GREEN", "Green", Color.FromArgb(34, 197, 94)),
        new DockLinkColor("RED", "Red", Color.FromArgb(239, 68, 68)),
        new DockLinkColor("PURPLE", "Purple", Color.FromArgb(168, 85, 247)),
        new DockLinkColor("GOLD", "Gold", Color.FromArgb(234, 179, 8)),
        new DockLinkColor("GREY", "Gray", Color.FromArgb(156, 163, 175)),
    };

    public static DockLinkColor Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        // For example " blue " trims and matches BLUE, while no match gives null.
        return All.FirstOrDefault(c => string.Equals(c.Name, name.Trim(), System.StringComparison.OrdinalIgnoreCase));
    }

    // null is every screen's own channel; anything else names a shared one.
    public static string Normalize(string name)
    {
        DockLinkColor channel = Find(name);
        // PINK is the default, so "pink" and an unknown name both give null, while "gold" gives
        // "GOLD".
        return channel == null || channel.Name == Default ? null : channel.Name;
    }

    public static Color? ColorFor(string name)
    {
        string normalized = Normalize(name);
        if (normalized == null) return null;
        // Cannot be null here, since Normalize only returns a listed name. Overrides are matched
        // by display text, so GREY is looked up as "Gray".
        DockLinkColor channel = Find(normalized);
        foreach (var entry in SymbolLinkChannels.Channels)
        {
            if (string.Equals(entry.Key, channel.Text, System.StringComparison.OrdinalIgnoreCase))
            {
                return entry.Value;
            }
        }
        return channel.Color;
    }
}
