using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// The name shown for each column, and the rule that keeps two columns from looking alike.
	/// </summary>
	public static class ColumnNames
	{
		/// <summary>
		/// The name shown for the alert type column, which is known by its code.
		/// </summary>
		public const string AlertTypeName = "Alert";
		public const string AlertTypeCode = "D_Type";

		/// <summary>
		/// What a column is called: the alert type column by its fixed name, any other by its description,
		/// or by its code when it has none.
		/// </summary>
		public static string Called(string code, string description)
		{
			// The alert type column is always "Alert", whatever its description says. An empty
			// description falls back to the code.
			return code == AlertTypeCode ? AlertTypeName : (String.IsNullOrEmpty(description) ? code : description);
		}

		private static string Plain(string description, string code)
		{
			return Called(code, description);
		}

		private static string Told(string name, string units, string code)
		{
			// Units win over the code and are trimmed: "Volume" with no units and code "V" gives
			// "Volume (V)".
			return String.IsNullOrWhiteSpace(units) ? name + " (" + code + ")" : name + " (" + units.Trim() + ")";
		}

		/// <summary>
		/// Remembers which names the catalogue gives to more than one column.
		/// </summary>
		public static void SetCatalog(IEnumerable<CyleNia.ZenbeLio.Configuration.IDisplayColumn> catalog)
		{
			var shared = new HashSet<string>(StringComparer.Ordinal);
			if (catalog != null)
				foreach (var group in catalog.Where(c => c != null).GroupBy(c => Plain(c.Description, c.InternalCode)))
					if (group.Select(c => c.InternalCode).Distinct().Count() > 1)
						shared.Add(group.Key);
			// The whole set is swapped in one write, and volatile lets other threads see the new
			// set, never a half-built one.
			_sharedInCatalog = shared;
		}

		private static volatile HashSet<string> _sharedInCatalog = new HashSet<string>(StringComparer.Ordinal);

		/// <summary>Whether the catalogue holds two columns this name belongs to.</summary>
		public static bool CatalogShares(string name)
		{
			return name != null && _sharedInCatalog.Contains(name);
		}

		/// <summary>
		/// The name shown for a column, with its units or code added when another column in the list or in
		/// the catalogue shares the name.
		/// </summary>
		public static string Shown(CyleNia.ZenbeLio.ColumnInfo column, System.Collections.Generic.IEnumerable<CyleNia.ZenbeLio.ColumnInfo> all)
		{
			if (column == null)
				return "";
			var name = Plain(column.Description, column.InternalCode);
			// Another entry with this same code, or this column itself, does not count as a clash.
			if (all != null && all.Any(c => c != null && c != column && c.InternalCode != column.InternalCode
				&& Plain(c.Description, c.InternalCode) == name))
				return Told(name, column.Units, column.InternalCode);
			// A catalogue clash adds units only, so a column with no units keeps its plain name.
			if (!String.IsNullOrWhiteSpace(column.Units) && CatalogShares(name))
				return Told(name, column.Units, column.InternalCode);
			return name;
		}

		/// <summary>
		/// The name shown for a column, with its units or code added when another column in the list shares
		/// the name.
		/// </summary>
		public static string Shown(CyleNia.ZenbeLio.Configuration.IDisplayColumn column,
			System.Collections.Generic.IEnumerable<CyleNia.ZenbeLio.Configuration.IDisplayColumn> all)
		{
			if (column == null)
				return "";
			var name = Plain(column.Description, column.InternalCode);
			if (all != null && all.Any(c => c != null && c != column && c.InternalCode != column.InternalCode
				&& Plain(c.Description, c.InternalCode) == name))
				return Told(name, UnitsOf(column), column.InternalCode);
			return name;
		}

		/// <summary>
		/// The whole of a column's name, with its units when it has any.
		/// </summary>
		public static string Full(CyleNia.ZenbeLio.Configuration.IDisplayColumn column)
		{
			if (column == null)
				return "";
			var name = Plain(column.Description, column.InternalCode);
			var units = UnitsOf(column);
			return String.IsNullOrWhiteSpace(units) ? name : name + " (" + units.Trim() + ")";
		}

		/// <summary>
		/// A column's full name, and for a filter its long description on a second line when that says
		/// something more.
		/// </summary>
		public static string Tip(CyleNia.ZenbeLio.Configuration.IDisplayColumn column)
		{
			var name = Full(column);
			// Only a Filter has a long description. For any other column, and for null, just the
			// full name is returned.
			var long_ = (column as CyleNia.ZenbeLio.Configuration.Filter)?.LongDescription;
			// The long text is left out when it only repeats the full name or the description.
			if (String.IsNullOrWhiteSpace(long_) || long_.Trim() == name || long_.Trim() == (column.Description ?? "").Trim())
				return name;
			return name + "\n" + long_.Trim();
		}

		private static string UnitsOf(CyleNia.ZenbeLio.Configuration.IDisplayColumn column)
		{
			return (column as CyleNia.ZenbeLio.Configuration.Filter)?.Units;
		}
	}
}
