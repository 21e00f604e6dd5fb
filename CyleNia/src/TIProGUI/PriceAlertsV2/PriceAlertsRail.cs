namespace CyleNia.TIProGUI.PriceAlertsV2
{
  /// <summary>
  /// Names the buttons on the price alerts window's rail: the tag each button carries,
  /// the order the rail shows them in, and the text the status bar shows while the
  /// mouse rests on one.
  /// </summary>
  public static class PriceAlertsRail
  {
    /// <summary>
    /// The rail's buttons in the order it shows them.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> Order =
      new string[]
      {
        New,
        Edit,
        Rearm,
        Delete,
        View,
        Columns,
        SymbolPlus,
        Colors,
        ColorLock,
        Sound,
        Share,
        Duplicate,
        Link,
        Surfing,
        Dock,
        SaveAs,
        SaveDefault
      };

    /// <summary>
    /// The buttons that are shared with the other alert windows' rails.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> SharedWithAlertWindows =
      new string[]
      {
        SymbolPlus,
        Colors,
        ColorLock,
        Duplicate,
        Link,
        Dock,
        SaveAs,
        SaveDefault
      };

    /// <summary>
    /// The shared buttons that are worded differently here.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> WordsOfItsOwn =
      new string[] { Colors };

    public const string New = "new";
    public const string Edit = "edit";
    public const string Rearm = "rearm";
    public const string Delete = "delete";
    public const string View = "view";
    public const string Columns = "columns";
    public const string SymbolPlus = "symbolplus";
    public const string Colors = "colors";
    public const string ColorLock = "colorlock";
    /// <summary>
    /// The tag is "actions", not "sound", so anything matching rail tags must use this constant
    /// rather than the field's name.
    /// </summary>
    public const string Sound = "actions";
    public const string Share = "share";
    public const string Duplicate = "duplicate";
    public const string Link = "link";
    public const string Surfing = "surfing";
    public const string Dock = "dock";
    public const string SaveAs = "saveas";
    public const string SaveDefault = "savedefault";

    /// <summary>
    /// What the status bar shows for a rail button while the mouse rests on it, one
    /// sentence, or null when the button has nothing to show. <paramref name="selected"/>
    /// is how many alerts are selected, which Delete and Share use, and
    /// <paramref name="rearmable"/> is how many of them are done and can go back to work,
    /// which Rearm uses.
    /// </summary>
    public static string Description(string tag, int selected, int rearmable)
    {
      // Only Edit, Rearm, Delete and Share have hints. Every other tag, including unknown ones,
      // gets null, so callers must handle a missing hint.
      switch (tag)
      {
        case Edit:
          return "Change the selected alert (Enter)";
        case Rearm:
          // Counts of zero or one both get the singular wording, so the count is only spelled out
          // from two up, as in "Put the 3 selected alerts...".
          return rearmable <= 1
            ? "Put a done alert back to work"
            : "Put the " + rearmable + " selected alerts that are done back to work";
        // Only this case and Edit name their keyboard shortcut in the hint.
        case Delete:
          return selected <= 1
            ? "Delete the selected alert (Delete)"
            : "Delete the " + selected + " selected alerts (Delete)";
        case Share:
          return selected <= 1
            ? "Share the selected alerts with a link"
            : "Share the " + selected + " selected alerts with a link";
        // New, View, Columns and the shared buttons land here and show nothing.
        default:
          return null;
      }
    }
  }
}
