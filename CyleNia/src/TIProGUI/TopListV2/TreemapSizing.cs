using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.AlertV2;

namespace CyleNia.TIProGUI.TopListV2 {
  /// <summary>
  /// The treemap's pure decisions: what the size/color/sort menus offer, the sort button's captions, whether the control strip fits
  /// its row, whether the pointer is in the hover zone, and what a tile says.
  /// </summary>
  public static class TreemapSizing {
    /// <summary>The change, in percent — the heat when no colour column is chosen, and what decides up or down.</summary>
    public const string ChangeKey = "c_FCP";

    /// <summary>The latest price — carried on every tile for its tooltip.</summary>
    public const string PriceKey = "c_Price";

    /// <summary>
    /// The most symbols turned into tiles, taken from the start of the rows in the order given.
    /// </summary>
    public const int MaxSymbols = 25;

    /// <summary>
    /// How far from the edge, in pixels, <see cref="HoverAtTop"/> counts the pointer as in the hover zone.
    /// </summary>
    public const double HoverPillZone = 80;

    /// <summary>
    /// The numeric columns worth offering as a tile's size or its heat.
    /// </summary>
    public static List<ColumnInfo> SizeChoices(IList<ColumnInfo> columns) {
      if (columns == null)
        return new List<ColumnInfo>();
      return columns.Where(c => c != null && c.IsNumeric()).ToList();
    }

    /// <summary>
    /// The numeric column named by the choice, else by either sort, else FCP, else the first numeric column there is.
    /// </summary>
    public static ColumnInfo Resolve(string chosen, string localSort, string serverSort, IList<ColumnInfo> columns) {
      List<ColumnInfo> choices = SizeChoices(columns);
      // Codes are tried in this order of precedence; null or empty ones are skipped, and FCP is
      // the last named fallback.
      foreach (string code in new[] { chosen, localSort, serverSort, "FCP" })
        if (!string.IsNullOrEmpty(code)) {
          ColumnInfo column = choices.FirstOrDefault(c => c.InternalCode == code);
          if (column != null)
            return column;
        }
      // Null only when no numeric column exists.
      return choices.FirstOrDefault();
    }

    /// <summary>
    /// What the sort menu offers: every column given, in the given order, except D_Type.
    /// </summary>
    public static List<ColumnInfo> SortChoices(IList<ColumnInfo> columns) {
      if (columns == null)
        return new List<ColumnInfo>();
      return columns.Where(c => c != null && c.InternalCode != "D_Type").ToList();
    }

    /// <summary>The sort button's caption, ending in its menu arrow.</summary>
    public static string SortButtonText(AlertSortSpec client, string clientName, string serverName) {
      return (client == null ? "Sorting by " + serverName + " (Server Sort)" :
        "Sorting by " + (string.IsNullOrEmpty(clientName) ? client.ColumnCode : clientName) +
        " " + (client.Descending ? "↓" : "↑") + " (Client Sort)") + "  ▾";
    }

    /// <summary>
    /// The caption's alternates, widest to narrowest: the full caption, then with the column name abbreviated, then the short
    /// "Sort:" form, then the column and arrow alone. Neighbours that come out the same are dropped.
    /// </summary>
    public static string[] SortButtonTexts(AlertSortSpec client, string clientName, string serverName) {
      string column = AbbreviateColumn(client == null ? serverName :
        string.IsNullOrEmpty(clientName) ? client.ColumnCode : clientName);
      string arrow = client == null ? "" : " " + (client.Descending ? "↓" : "↑");
      List<string> texts = new List<string> {
        SortButtonText(client, clientName, serverName),
        "Sorting by " + column + arrow + (client == null ? " (Server Sort)" : " (Client Sort)") + "  ▾",
        "Sort: " + column + arrow + (client == null ? " (Server)" : " (Client)") + "  ▾",
        column + arrow + "  ▾" };
      // Walking backwards keeps the indices still to be checked valid after a removal; only
      // neighbours are compared, so equal texts that are not adjacent both stay.
      for (int i = texts.Count - 1; i > 0; i--)
        if (texts[i] == texts[i - 1])
          texts.RemoveAt(i);
      return texts.ToArray();
    }

    // Long words in column names and their short forms, applied in this order.
    private static readonly string[][] ColumnAbbreviations = new[] {
      new[] { @"\bChange from the\b", "Chg" }, new[] { @"\bChange (from|in)\b", "Chg" }, new[] { @"\bChange\b", "Chg" },
      new[] { @"\bMinutes?\b", "Min" },
      new[] { @"\bConsecutive\b", "Consec" },
      new[] { @"\bRelative\b", "Rel" },
      new[] { @"\bVolume\b", "Vol" },
      new[] { @"\bAverage\b", "Avg" } };

    /// <summary>A column name as the sort button's shorter captions show it: long words shortened, keeping a lower-case start lower case, and runs of spaces collapsed. Null or empty comes back as it is.</summary>
    public static string AbbreviateColumn(string name) {
      if (string.IsNullOrEmpty(name))
        return name;
      string text = name;
      // The order matters: "Change from the" and "Change from" must be tried before bare "Change",
      // or the trailing words would be left behind.
      foreach (string[] pair in ColumnAbbreviations) {
        string replacement = pair[1];
        // A match starting lower case takes the short form in lower case, so "relative volume"
        // becomes "rel vol" and "Relative Volume" becomes "Rel Vol".
        text = Regex.Replace(text, pair[0], m => char.IsLower(m.Value[0]) ? replacement.ToLowerInvariant() : replacement,
          RegexOptions.IgnoreCase);
      }
      // Replacing a phrase can leave double spaces or a leading space, so runs of spaces are
      // collapsed and the ends trimmed.
      return Regex.Replace(text, " {2,}", " ").Trim();
    }

    /// <summary>
    /// The column code of the first <c>sort=</c> entry in a config string, with its Max or Min prefix dropped, or null when there is
    /// none, it is not a Max/Min code, or it carries bracketed arguments.
    /// </summary>
    public static string SortCodeFromConfig(string config) {
      foreach (string part in (config ?? "").Split('&')) {
        int eq = part.IndexOf('=');
        // A part with no '=' or one starting with '=' is skipped, as is any key other than exactly
        // "sort".
        if (eq <= 0 || part.Substring(0, eq) != "sort")
          continue;
        string code = Uri.UnescapeDataString(part.Substring(eq + 1));
        // "Max" or "Min" alone leaves no column code; a bracket means arguments, which cannot map
        // to a plain column.
        if (code.Length <= 3 || code.IndexOf('[') >= 0)
          return null;
        if (!code.StartsWith("Max", StringComparison.Ordinal) && !code.StartsWith("Min", StringComparison.Ordinal))
          return null;
        // For example "sort=MaxFCP" gives "FCP". Only the first sort entry is read, even when it
        // returns null.
        return code.Substring(3);
      }
      return null;
    }

    /// <summary>
    /// The numeric column the server sorts by, or null when there is no server sort or no such column.
    /// </summary>
    public static ColumnInfo ColorColumn(string serverSort, IList<ColumnInfo> columns) {
      return string.IsNullOrEmpty(serverSort) ? null : SizeChoices(columns).FirstOrDefault(c => c.InternalCode == serverSort);
    }

    /// <summary>
    /// The rows as treemap entries, at most <see cref="MaxSymbols"/> of them in the order given, each sized on its size column with
    /// heat from its colour column (else the size of the change), and their strengths filled in.
    /// </summary>
    public static List<TreemapEntry> Entries(IReadOnlyList<AlertRowV2> rows, IList<ColumnInfo> columns, ColumnInfo sizeBy,
      ColumnInfo colorBy = null, bool strongestIsHigh = true) {
      // The capacity is capped at MaxSymbols since no more entries are ever added.
      List<TreemapEntry> entries = new List<TreemapEntry>(Math.Min(rows?.Count ?? 0, MaxSymbols));
      if (rows == null || columns == null || sizeBy == null)
        return entries;
      // IndexOf gives -1 when the column is not in the list, and the cell is then treated as
      // missing.
      int sizeIndex = columns.IndexOf(sizeBy);
      // Heat is only read from a cell when the colour column differs from the size column;
      // otherwise the tile repeats the size label, so HeatValue stays empty.
      int heatIndex = colorBy == null || colorBy == sizeBy ? -1 : columns.IndexOf(colorBy);
      foreach (AlertRowV2 row in rows) {
        if (entries.Count >= MaxSymbols)
          break;
        if (row == null)
          continue;
        RowData data = row.Source;
        // A row with fewer cells than the columns gets no label rather than an index error.
        string sizeCell = sizeIndex >= 0 && row.Cells != null && sizeIndex < row.Cells.Length ? row.Cells[sizeIndex] : null;
        string heatCell = heatIndex >= 0 && row.Cells != null && heatIndex < row.Cells.Length ? row.Cells[heatIndex] : null;
        // NaN marks a missing value everywhere in an entry; Details and Up test for it rather than
        // for zero.
        double change = data == null ? double.NaN : data.GetAsDouble((object)ChangeKey, double.NaN);
        // With no colour column the heat is the size of the change, so a fall of 3 and a rise of 3
        // are equally hot.
        double heat = data == null ? double.NaN : colorBy != null ? data.GetAsDouble((object)colorBy.WireName, double.NaN) : Math.Abs(change);
        entries.Add(new TreemapEntry {
          Symbol = row.Symbol ?? "",
          Row = row,
          Size = data == null ? double.NaN : data.GetAsDouble((object)sizeBy.WireName, double.NaN),
          Change = change,
          Price = data == null ? double.NaN : data.GetAsDouble((object)PriceKey, double.NaN),
          Value = Label(sizeCell, UnitsOf(sizeBy)),
          Heat = heat,
          HeatValue = heatIndex >= 0 ? Label(heatCell, UnitsOf(colorBy)) : "",
          Up = double.IsNaN(change) ? double.IsNaN(heat) || heat >= 0 : change >= 0 });
      }
      // Strengths are worked out over all kept tiles together, so each depends on the others'
      // heat; with no colour column the largest change is always strongest.
      double[] strengths = TreemapColors.Strengths(entries.Select(e => e.Heat).ToList(), colorBy == null || strongestIsHigh);
      for (int i = 0; i < entries.Count; i++)
        entries[i].Strength = strengths[i];
      return entries;
    }

    private static string UnitsOf(ColumnInfo column) {
      // Reading Units may throw, and a tile label then goes without a unit rather than failing the
      // whole view.
      try {
        return column?.Units ?? "";
      } catch (Exception) {
        return "";
      }
    }

    /// <summary>One cell with its column's unit added where it doesn't already have one.</summary>
    public static string Label(string cell, string units) {
      if (string.IsNullOrWhiteSpace(cell))
        return "";
      cell = cell.Trim();
      units = (units ?? "").Trim();
      // Only "%" and "$" are added; any other unit leaves the cell as it is.
      if (units == "%" && !cell.EndsWith("%", StringComparison.Ordinal))
        return cell + "%";
      if (units == "$" && cell.IndexOf('$') < 0)
        return cell.StartsWith("-", StringComparison.Ordinal) ? "-$" + cell.Substring(1) : "$" + cell;
      return cell;
    }

    /// <summary>
    /// What a tile's tooltip says: symbol, size, colour, price and change, each where there is one, joined by dots. Numbers are
    /// formatted in the given culture, else the current one.
    /// </summary>
    public static string Details(TreemapEntry entry, string sizeName, IFormatProvider culture = null, string colorName = null) {
      culture = culture ?? System.Globalization.CultureInfo.CurrentCulture;
      List<string> parts = new List<string> { entry.Symbol };
      if (!string.IsNullOrEmpty(entry.Value))
        parts.Add((string.IsNullOrEmpty(sizeName) ? "" : sizeName + " ") + entry.Value);
      if (!string.IsNullOrEmpty(entry.HeatValue))
        parts.Add((string.IsNullOrEmpty(colorName) ? "" : colorName + " ") + entry.HeatValue);
      if (!double.IsNaN(entry.Price))
        parts.Add("Price " + entry.Price.ToString("0.00", culture));
      if (!double.IsNaN(entry.Change))
        parts.Add("Change " + (entry.Change > 0 ? "+" : "") + entry.Change.ToString("0.00", culture) + "%");
      return string.Join("  ·  ", parts);
    }

    /// <summary>
    /// The status note: how many tiles are shown, or how many didn't fit.
    /// </summary>
    public static string Note(int shown, int notShown) {
      if (notShown <= 0)
        return shown == 1 ? "1 tile" : shown.ToString() + " tiles";
      return notShown.ToString() + " more not shown · no room for " + (notShown == 1 ? "it" : "them") + " at this smallest box";
    }

    /// <summary>
    /// <see cref="Note(int,int)"/>, also saying that only the top <see cref="MaxSymbols"/> of the listed symbols are drawn when
    /// more were listed.
    /// </summary>
    public static string Note(int shown, int notShown, int listed) {
      if (listed <= MaxSymbols)
        return Note(shown, notShown);
      string top = "top " + MaxSymbols.ToString() + " of " + listed.ToString();
      // With nothing hidden the top-of-listed phrase stands alone, capitalised as the start of the
      // note.
      return notShown > 0 ? Note(shown, notShown) + " · " + top : "Top " + MaxSymbols.ToString() + " of " + listed.ToString();
    }

    /// <summary>
    /// Whether the buttons, options and note together fit the strip's width. A strip with no width yet counts as fitting.
    /// </summary>
    public static bool NoteFits(double stripWidth, double buttonsWidth, double optionsWidth, double noteWidth) {
      // A zero, negative or NaN width means the strip is not laid out yet, so it must not force
      // the note to be hidden.
      return stripWidth <= 0 || double.IsNaN(stripWidth) ||
        buttonsWidth + optionsWidth + noteWidth <= stripWidth;
    }

    /// <summary>
    /// Whether the pointer lies within <see cref="HoverPillZone"/> of the given height.
    /// </summary>
    public static bool HoverAtTop(double pointerY, double height) {
      // The zone is the bottom HoverPillZone pixels, measured up from height; at height 300 the
      // pointer must be below 220. A zero or negative height never counts.
      return height > 0 && !double.IsNaN(pointerY) && pointerY > height - HoverPillZone;
    }
  }
}
