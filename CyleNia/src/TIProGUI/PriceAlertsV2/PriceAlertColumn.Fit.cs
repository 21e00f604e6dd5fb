using System.Collections.Generic;
using System.Linq;
using SymbolPlus = CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
  /// <summary>
  /// How wide the Symbol column must be for each Symbol Plus layout.
  /// </summary>
  public static class PriceAlertSymbolColumn
  {
    /// <summary>
    /// The narrowest the Symbol column may go while <paramref name="layout"/> is showing.
    /// </summary>
    public static double Min(SymbolPlus.SymbolPlusLayout layout)
    {
      switch (layout)
      {
        case SymbolPlus.SymbolPlusLayout.Normal: return 170;
        case SymbolPlus.SymbolPlusLayout.NoLogo: return 140;

        case SymbolPlus.SymbolPlusLayout.SymbolLogo: return 130;
        case SymbolPlus.SymbolPlusLayout.SymbolLogoSmall: return 112;
        case SymbolPlus.SymbolPlusLayout.LogoOnly: return 66;

        // Off and any layout not listed above fall back to 80.
        default: return 80;
      }
    }

    /// <summary>
    /// The width the Symbol column would rather have for <paramref name="layout"/>:
    /// its minimum plus some room.
    /// </summary>
    public static double Preferred(SymbolPlus.SymbolPlusLayout layout)
    {
      // LogoOnly gets 4 of extra room and the rest get 10. For example, Normal gives 170 + 10 =
      // 180 and LogoOnly gives 66 + 4 = 70.
      return Min(layout) + (layout == SymbolPlus.SymbolPlusLayout.LogoOnly ? 4 : 10);
    }
  }

  /// <summary>
  /// Decides which columns fit the window's width.
  /// </summary>
  public static class PriceAlertColumnFit
  {
    /// <summary>
    /// The column that takes whatever width is left over.
    /// </summary>
    public const string FillColumn = "Notes";

    /// <summary>
    /// Room kept free on the window's edge for the grid's vertical scrollbar.
    /// </summary>
    public const double ScrollBarWidth = 17;

    /// <summary>
    /// Whether every column in <paramref name="shown"/> can get its preferred width
    /// (the fill column only its minimum) within <paramref name="width"/>.
    /// </summary>
    public static bool PreferredFits(
      IReadOnlyList<PriceAlertColumn> shown,
      System.Func<PriceAlertColumn, double> min,
      System.Func<PriceAlertColumn, double> preferred,
      double width)
    {
      return PreferredFits(shown, min, preferred, width, liked: null);
    }

    /// <summary>
    /// Whether the set fits when only the columns <paramref name="liked"/> names are
    /// given their preferred width and the rest their minimum. A width of zero or less
    /// always fits.
    /// </summary>
    public static bool PreferredFits(
      IReadOnlyList<PriceAlertColumn> shown,
      System.Func<PriceAlertColumn, double> min,
      System.Func<PriceAlertColumn, double> preferred,
      double width,
      System.Func<PriceAlertColumn, bool> liked)
    {
      if (width <= 0)
      {
        return true;
      }

      double needed = 0;
      foreach (PriceAlertColumn column in shown)
      {
        // The fill column is always counted at its minimum, whether or not it is liked, because it
        // takes up whatever width is left.
        needed += column.Key != FillColumn && (liked == null || liked(column))
          ? preferred(column)
          : min(column);
      }

      // The scrollbar's room comes off first. For example, columns needing 400 fit a width of 417
      // but not 416.
      return needed <= width - ScrollBarWidth;
    }

    /// <summary>
    /// The columns that get room, ranked by <see cref="Priority"/>.
    /// </summary>
    public static HashSet<string> Choose(
      IReadOnlyList<PriceAlertColumn> chosen,
      System.Func<PriceAlertColumn, double> min,
      double width)
    {
      return Choose(chosen, min, width, Priority);
    }

    /// <summary>
    /// The columns that get room, taken down <paramref name="ranking"/> and stopped at
    /// the first one whose minimum no longer fits. The first column is always kept.
    /// A width of zero or less keeps every column.
    /// </summary>
    public static HashSet<string> Choose(
      IReadOnlyList<PriceAlertColumn> chosen,
      System.Func<PriceAlertColumn, double> min,
      double width,
      IReadOnlyList<string> ranking)
    {
      if (width <= 0)
      {
        return new HashSet<string>(chosen.Select(c => c.Key));
      }

      // The scrollbar's 17 is taken off once here, so Fit works only with the room left for
      // columns.
      return Fit(chosen, min, width - ScrollBarWidth, ranking);
    }

    private static HashSet<string> Fit(IReadOnlyList<PriceAlertColumn> chosen, System.Func<PriceAlertColumn, double> min, double available,
      IReadOnlyList<string> ranking)
    {
      // Columns missing from the ranking sort after all ranked ones. Ties keep their position in
      // chosen, so unranked columns stay in their given order.
      var byPriority = chosen
        .OrderBy(c => IndexOf(ranking, c.Key) is int rank && rank >= 0 ? rank : int.MaxValue)
        .ThenBy(c => chosen.ToList().IndexOf(c))
        .ToList();

      var kept = new HashSet<string>();
      double needed = 0;

      foreach (PriceAlertColumn column in byPriority)
      {
        double minimum = min(column);

        // The first column is kept even when its minimum alone is wider than the available room,
        // so the result is never empty unless chosen is.
        if (kept.Count > 0 && needed + minimum > available)
        {
          // Stops at the first column that does not fit instead of skipping it, so a narrower,
          // lower-ranked column after it is never tried.
          break;
        }

        kept.Add(column.Key);
        needed += minimum;
      }

      return kept;
    }

    private static int IndexOf(IReadOnlyList<string> ranking, string key)
    {
      for (int index = 0; index < ranking.Count; index++)
      {
        if (ranking[index] == key)
        {
          return index;
        }
      }

      // -1 means not ranked. The caller turns it into int.MaxValue so the column sorts last.
      return -1;
    }

    /// <summary>
    /// The default ranking, most important first.
    /// </summary>
    public static readonly IReadOnlyList<string> Priority = new string[]
    {
      "Symbol", "Status", "Price", "Current", "Triggered", "ToGoPercent", "ToGo", "SinceDollars",
      "SincePercent", "Expires", "Notes"
    };
  }

  /// <summary>
  /// The columns and widths used when the columns are chosen automatically.
  /// </summary>
  public static class PriceAlertAutoColumns
  {
    /// <summary>
    /// How many entries at the head of <see cref="Priority"/> are core columns.
    /// </summary>
    public const int CoreCount = 5;

    /// <summary>
    /// Taken off the minimum and preferred width of the columns not listed otherwise.
    /// </summary>
    public const double PaddingSaved = 8;

    public const double TimeOnlyMin = 52;
    public const double TimeAndDatePreferred = 124;
    public const double StatusLetterMin = 40;
    public const double StatusPreferred = 90;
    public const double SideLetterMin = 26;
    public const double NotesNeed = 160;

    /// <summary>
    /// The columns in the order the grid shows them.
    /// </summary>
    public static readonly IReadOnlyList<string> Order = new string[]
    {
      "Triggered", "Symbol", "Status", "Price", "Current", "ToGoPercent", "ToGo", "SinceDollars",
      "SincePercent", "Created", "Expires", "Direction", "Side", "InvalidPrice", "AfterHours",
      "Company", "Strategy", "ChangeDollars", "ChangePercent", "RelVol", "Volatility",
      "TodayVolume", "VolBars", "Updated", "Daily", "Intraday", "Notes"
    };

    /// <summary>
    /// The columns in the order they are given room, the core columns first.
    /// </summary>
    public static readonly IReadOnlyList<string> Priority = new string[]
    {
      "Triggered", "Symbol", "Price", "Status", "Current", "Notes", "ToGoPercent", "ToGo", "SinceDollars",
      "SincePercent", "Created", "Expires", "Direction", "Side", "InvalidPrice", "AfterHours",
      "Company", "Strategy", "ChangeDollars", "ChangePercent", "RelVol", "Volatility",
      "TodayVolume", "VolBars", "Updated", "Daily", "Intraday"
    };

    /// <summary>
    /// Whether <paramref name="key"/> is one of the core columns.
    /// </summary>
    public static bool IsCore(string key)
    {
      // Only the first CoreCount entries of Priority count as core: Triggered, Symbol, Price,
      // Status and Current. Priority must have at least CoreCount entries.
      for (int index = 0; index < CoreCount; index++)
      {
        if (Priority[index] == key)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// The known columns in <see cref="Order"/>.
    /// </summary>
    public static IReadOnlyList<PriceAlertColumn> Columns()
    {
      // Keys that PriceAlertColumns.Find returns null for are dropped, so the result can be
      // shorter than Order.
      return Order.Select(PriceAlertColumns.Find).Where(c => c != null).ToList();
    }

    /// <summary>
    /// The width <paramref name="column"/> would rather have.
    /// </summary>
    public static double Preferred(PriceAlertColumn column)
    {
      switch (column.Key)
      {
        case "Triggered": return TimeAndDatePreferred;
        case "Status": return StatusPreferred;
        case "Symbol":
        case "Notes": return column.Preferred;
        // For example, a column preferring 100 is offered 92 here.
        default: return column.Preferred - PaddingSaved;
      }
    }

    /// <summary>
    /// The least <paramref name="column"/> may drop to.
    /// </summary>
    public static double Min(PriceAlertColumn column)
    {
      switch (column.Key)
      {
        case "Triggered": return TimeOnlyMin;
        case "Status": return StatusLetterMin;
        case "Side": return SideLetterMin;
        // Notes needs a fixed 160 here, whatever the column's own minimum is.
        case "Notes": return NotesNeed;
        case "Symbol": return column.Min;
        // For example, a column whose own minimum is 60 may drop to 52 here.
        default: return column.Min - PaddingSaved;
      }
    }
  }
}
