using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// The sizes the alert table's columns are drawn at, in one place, each with a
	/// preferred width and the least width the column may be given.
	/// </summary>
	public static class AlertColumnWidths
	{
		/// <summary>
		/// The gap kept between one column's contents and the next, added to every
		/// column's sizes.
		/// </summary>
		public const double CellPadding = 10;

		/// <summary>The width of a column that shows only an icon.</summary>
		public const double IconColumn = 50;

		static Width Padded(Width raw)
		{
			// Padding is added to both sizes. For example, D_Symbol's raw 80/50 becomes 90/60.
			return new Width { Preferred = raw.Preferred + CellPadding, Minimum = raw.Minimum + CellPadding };
		}

		/// <summary>
		/// Raises a column's minimum so its header's longest word fits; the preferred
		/// width follows it unless it was already below the minimum.
		/// </summary>
		public static Width WithHeader(Width width, double longestHeaderWord)
		{
			// A header word of 70 means a minimum of at least 80.
			double minimum = System.Math.Max(width.Minimum, longestHeaderWord + CellPadding);
			// A preferred width already below the minimum is left as it is instead of being raised
			// to the minimum.
			double preferred = width.Preferred >= width.Minimum
				? System.Math.Max(width.Preferred, minimum)
				: width.Preferred;
			return new Width { Preferred = preferred, Minimum = minimum };
		}

		/// <summary>
		/// The Symbol + column at a given symbol layout.
		/// </summary>
		public static Width ForSymbolPlus(SymbolPlusLayout layout)
		{
			return Padded(RawForSymbolPlus(layout));
		}

		public static Width For(ColumnInfo column, bool wraps = false)
		{
			return Padded(RawFor(column, wraps));
		}

		public static Width ForRange()
		{
			return Padded(new Width { Preferred = 100, Minimum = 72 });
		}

		static Width RawForSymbolPlus(SymbolPlusLayout layout)
		{
			switch (layout) {
				case SymbolPlusLayout.Normal: return new Width { Preferred = 130, Minimum = 126 };
				case SymbolPlusLayout.NoLogo: return new Width { Preferred = 100, Minimum = 80 };
				case SymbolPlusLayout.LogoOnly: return new Width { Preferred = IconColumn, Minimum = 40 };
				// SymbolLogo takes the number column's preferred width of 86, with a larger
				// minimum of 86.
				case SymbolPlusLayout.SymbolLogo: return new Width { Preferred = Number.Preferred, Minimum = 86 };
				default: return new Width { Preferred = Number.Preferred, Minimum = 72 };
			}
		}

		static Width RawFor(ColumnInfo column, bool wraps)
		{
			switch (column.InternalCode) {
				case "D_Desc": return new Width { Preferred = 260, Minimum = 120 };
				case "StrategyName": return new Width { Preferred = 190, Minimum = 110 };
				case "D_Time": return new Width { Preferred = 150, Minimum = 52 };
				case "D_Symbol": return new Width { Preferred = 80, Minimum = 50 };
			}
			// Codes without their own size fall back on alignment: right aligned columns are sized
			// as numbers, the rest as text.
			return AlertCellFormatter.IsRightAligned(column) ? Number : Text;
		}

		/// <summary>
		/// The sizes of a column with none of its own: right aligned columns are
		/// numbers, the rest text.
		/// </summary>
		static readonly Width Number = new Width { Preferred = 86, Minimum = 30 };
		static readonly Width Text = new Width { Preferred = 110, Minimum = 52 };
		public struct Width
		{
			public double Preferred;
			public double Minimum;
		}
	}
}
