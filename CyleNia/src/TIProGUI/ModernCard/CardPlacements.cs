using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NX = CyleNia.XML.XmlHelper;

namespace CyleNia.TIProGUI.ModernCard;

/// <summary>
/// The placement of each card a control offers, and the setting that changes it.
/// </summary>
/// <remarks>
/// A value that is neither word, or no value at all, reads as "use the default".
/// </remarks>
public static class CardPlacements
{
    /// <summary>Every kind this table makes a choice for, in the order the screen lists them.</summary>
    public static IReadOnlyList<string> Kinds
        => Table.Select(r => r.Kind).ToList();

    /// <summary>The placement the table gives a kind, without reading the file.</summary>
    public static CardPlacement DefaultFor(string kind)
    {
        // A kind missing from the table defaults to in-window.
        var row = Table.FirstOrDefault(r => r.Kind == kind);
        return row == null ? CardPlacement.InWindow : row.Default;
    }

    /// <summary>What the screen shows for a kind: where it goes by default and why.</summary>
    /// <remarks>
    /// Null for a kind the table does not make a choice for.
    /// </remarks>
    public static string WhyFor(string kind)
        => Table.FirstOrDefault(r => r.Kind == kind)?.Why;

    /// <summary>
    /// The placement for a kind, now: an override if one stands, then the file.
    /// </summary>
    public static CardPlacement For(string kind)
    {
        // Overrides can be set from another thread while a card resolves its placement, so reads
        // and writes share this lock.
        lock (Overrides)
        {
            // An override wins over both the file and the table default.
            if (kind != null && Overrides.TryGetValue(kind, out var overridden)) return overridden;
        }
        // A kind the table does not know has no place to go somewhere else.
        if (Table.All(r => r.Kind != kind)) return CardPlacement.InWindow;
        // A word in the file that is neither placement falls back to the table default, not to
        // in-window.
        return Parse(Setting(kind), DefaultFor(kind));
    }

    /// <summary>
    /// Sets the placement a kind resolves to, whatever the file says, until the
    /// override is cleared with null.
    /// </summary>
    public static void Override(string kind, CardPlacement? placement)
    {
        lock (Overrides)
        {
            // A second override for the same kind replaces the first; null removes it, and
            // removing one that is not there does nothing.
            if (placement is { } p) Overrides[kind] = p;
            else Overrides.Remove(kind);
        }
    }

    /// <summary>
    /// Whether a card floats when the window it opens from would cut it off,
    /// without the kind's own setting being <see cref="CardPlacement.Floating"/>.
    /// </summary>
    public static bool FloatsWhenCutOff
    {
        get
        {
            // The override is read without the lock; a plain read of a nullable bool is not made
            // atomic by the language, so a read racing a write may see either value.
            if (_whenCutOffOverride is { } value) return value;
            // An absent or unknown setting gives Floating, so cut-off cards float unless the file
            // says "InWindow".
            return Parse(WhenCutOffSetting(), CardPlacement.Floating) == CardPlacement.Floating;
        }
    }

    /// <summary>
    /// Sets what <see cref="FloatsWhenCutOff"/> answers, until the override is
    /// cleared with null, whatever the file says.
    /// </summary>
    public static void OverrideFloatsWhenCutOff(bool? floats)
        => _whenCutOffOverride = floats;

    /// <summary>The one test a card asks of whether to float.</summary>
    public static bool ShouldFloat(string kind, FrameworkElement view, FrameworkElement card)
        => For(kind) == CardPlacement.Floating || (FloatsWhenCutOff && CardFit.IsCutOff(view, card));

    /// <summary>
    /// What a stored string means, with a fallback for a value that is neither
    /// word: "absent" and "set to something this build has no word for" get
    /// the same answer.
    /// </summary>
    public static CardPlacement Parse(string word, CardPlacement fallback)
    {
        // Null, empty and blank all mean "not set" and take the fallback.
        if (string.IsNullOrWhiteSpace(word)) return fallback;
        word = word.Trim();
        // Matching ignores case and the surrounding spaces trimmed just above, so " floating "
        // reads as Floating.
        if (string.Equals(word, "Floating", StringComparison.OrdinalIgnoreCase))
            return CardPlacement.Floating;
        // Both the joined word and the spaced "In window" are accepted.
        if (string.Equals(word, "InWindow", StringComparison.OrdinalIgnoreCase)
            || string.Equals(word, "In window", StringComparison.OrdinalIgnoreCase))
        {
            return CardPlacement.InWindow;
        }
        return fallback;
    }

    /// <summary>What the file says a kind is placed as, or "" when it says nothing.</summary>
    private static string Setting(string kind)
    {
        // A config that cannot be read counts as saying nothing, so the table default applies
        // instead of a card failing to open.
        try
        {
            var doc = GuiEnvironment.XmlConfig;
            if (doc == null) return "";
            // Each kind maps to its own property under the one CARD_PLACEMENT node; a kind added
            // to the table without a case here always reads "" and so always uses its default.
            switch (kind)
            {
                case "ShareStrategy": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "SHARE_STRATEGY", "");
                case "Colors": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "COLORS", "");
                case "SingleStockCustomize": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "SINGLE_STOCK_CUSTOMIZE", "");
                case "Actions": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "ACTIONS", "");
                case "TiWaveSetup": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "TI_WAVE_SETUP", "");
                case "PriceAlert": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "PRICE_ALERT", "");
                case "Sort": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "SORT", "");
                case "TimeFrame": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "TIME_FRAME", "");
                case "History": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "HISTORY", "");
                case "SymbolPlus": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "SYMBOL_PLUS", "");
                case "Link": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "LINK", "");
                case "Dock": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "DOCK", "");
                case "IconPanel": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "ICON_PANEL", "");
                case "Speed": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "SPEED", "");
                case "WatchlistLists": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "WATCHLIST_LISTS", "");
                case "WatchlistAdd": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "WATCHLIST_ADD", "");
                case "ChannelEditor": return NX.Property(NX.Node(doc, "CARD_PLACEMENT"), "CHANNEL_EDITOR", "");
                default: return "";
            }
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>
    /// The one setting that applies to every kind, read the same way as the per-kind ones; any
    /// failure reads as "".
    /// </summary>
    private static string WhenCutOffSetting()
    {
        try
        {
            var doc = GuiEnvironment.XmlConfig;
            return doc == null
                ? ""
                : NX.Property(
                    NX.Node(doc, "CARD_PLACEMENT"),
                    "WHEN_CUT_OFF",
                    "");
        }
        catch (Exception)
        {
            return "";
        }
    }

    private sealed class Row
    {
        public string Kind;
        public CardPlacement Default;

        /// <summary>
        /// What the card is, and why it goes where it does by default.
        /// </summary>
        public string Why;
    }

    // The order the screen lists them in. Each entry says where the card goes
    // by default and why, and that sentence is what the screen prints.
    private static readonly Row[] Table =
    {
        new Row{ Kind = "ShareStrategy", Default = CardPlacement.Floating, Why =
            "text to type, three tabs, and it needs more room than a small docked window has" },
        new Row{ Kind = "Colors", Default = CardPlacement.Floating, Why =
            "three tabs and a long scroll, and it is worth moving aside to watch the window change as colors are clicked" },
        new Row{ Kind = "SingleStockCustomize", Default = CardPlacement.Floating, Why =
            "two tabs and a long list of metrics, which a small docked Single Stock window cut off, and its settings apply live so it is worth moving aside to watch" },
        new Row{ Kind = "Actions", Default = CardPlacement.Floating, Why =
            "a form with a file to choose, two sliders and a voice to try: it needs room and a window that stays put while the sound is tried" },
        new Row{ Kind = "PriceAlert", Default = CardPlacement.Floating, Why =
            "a form of a dozen rows that a small chart cannot hold whole: Chart v2 asks to float it only when the chart is too short, and keeps it beside the price line otherwise" },
        new Row{ Kind = "TiWaveSetup", Default = CardPlacement.Floating, Why =
            "a setup with presets, a side and a live sentence that the Money Machine panel's section can only summarize: it needs room, and it is worth moving aside to watch the section's summary while it is changed" },
        new Row{ Kind = "Sort", Default = CardPlacement.InWindow, Why =
            "a list of choices that a window of a fair size holds whole; in a window of its own when the window would cut it off" },
        new Row{ Kind = "TimeFrame", Default = CardPlacement.InWindow, Why =
            "a few choices and a time to type, which a window of a fair size holds whole; in a window of its own when the window would cut it off, its Apply and Cancel with it" },
        new Row{ Kind = "History", Default = CardPlacement.InWindow, Why =
            "a short list of ranges and two times to type; in a window of its own when the window would cut it off" },
        new Row{ Kind = "SymbolPlus", Default = CardPlacement.InWindow, Why =
            "the layouts, each shown with a real row; in a window of its own when the window would cut it off" },
        new Row{ Kind = "Link", Default = CardPlacement.InWindow, Why =
            "a list of channels, shared by every modern list window; in a window of its own when the window would cut it off" },
        new Row{ Kind = "Dock", Default = CardPlacement.InWindow, Why =
            "a few ways to move a window; in a window of its own when the window would cut it off" },
        new Row{ Kind = "IconPanel", Default = CardPlacement.InWindow, Why =
            "an edge and a way of showing the panel; in a window of its own when the window would cut it off" },
        new Row{ Kind = "Speed", Default = CardPlacement.InWindow, Why =
            "a style, a few stops and three switches, which a window of a fair size holds whole; in a window of its own when the window would cut it off" },
        new Row{ Kind = "WatchlistLists", Default = CardPlacement.Floating, Why =
            "a list of the account's lists with a name to type for a new one, which a small watchlist cut off: Dana, 2026-10-12, \"i think it should be a separate window\"" },
        new Row{ Kind = "WatchlistAdd", Default = CardPlacement.InWindow, Why =
            "a question about a paste that is answered at once, with the window dimmed behind it; in a window of its own when the window would cut it off" },
        new Row{ Kind = "ChannelEditor", Default = CardPlacement.Floating, Why =
            "a form with three boxes to type in, colors, icons and a picture to choose, shown by a bar that is one column of channels wide: Dana, 2026-11-19, \"the dialogue window should appear outside the very narrow channelbar\"" },
    };

    /// <summary>
    /// Guarded by locking on itself; only reached through For and Override.
    /// </summary>
    private static readonly Dictionary<string, CardPlacement> Overrides =
        new Dictionary<string, CardPlacement>();

    private static bool? _whenCutOffOverride;
}
