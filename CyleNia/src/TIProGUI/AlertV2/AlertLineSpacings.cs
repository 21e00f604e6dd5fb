using System;
using CyleNia.TIProGUI.SymbolPlus;

namespace CyleNia.TIProGUI.AlertV2 {
	public static class AlertLineSpacings
	{
		/// <summary>
		/// The spacing used when none is set.
		/// </summary>
		public const AlertLineSpacing Default = AlertLineSpacing.Normal;

		/// <summary>
		/// A row's height at a spacing.
		/// </summary>
		public static double RowHeight(AlertLineSpacing spacing) {
			switch (spacing) {
				case AlertLineSpacing.Roomy: return 28;
				case AlertLineSpacing.Compact: return 22;
				case AlertLineSpacing.Tight: return 20;
				default: return 24;
			}
		}

		/// <summary>
		/// The height a row holds to at a font scale and Symbol+ layout: the spacing's
		/// height scaled, and for the small logo layout never lower than the logo with
		/// a little room around it.
		/// </summary>
		public static double MinHeight(AlertLineSpacing spacing, double fontScale, SymbolPlusLayout layout) {
			// A zero or negative scale counts as 1. The result is rounded to whole units: Normal
			// at 1.25 gives 30.
			double scale = fontScale > 0 ? fontScale : 1;
			double height = Math.Round(RowHeight(spacing) * scale);
			if (layout == SymbolPlusLayout.SymbolLogoSmall)
				height = Math.Max(height, SymbolPlusLayouts.LogoPixels(layout) + 4);
			return height;
		}

		/// <summary>
		/// The height of a button in a row: two less than the row, from 16 to 26.
		/// </summary>
		public static double RowButtonHeight(double rowHeight) {
			// A 24 row gets 22, a 14 row is raised to 16, and a 30 row is held to 26.
			return Math.Min(26, Math.Max(16, rowHeight - 2));
		}

		/// <summary>
		/// The height of a row's price sparkline: two less than the row, from 14 to 22.
		/// </summary>
		public static double SparklineHeight(double rowHeight) {
			return Math.Min(22, Math.Max(14, rowHeight - 2));
		}

		/// <summary>
		/// For what is saved. Anything unrecognised, which is all a layout written before this setting existed
		/// records, is the default rather than failing to load.
		/// </summary>
		public static AlertLineSpacing Parse(string text) {
			// IsDefined also turns away numeric strings such as 99, which TryParse accepts as
			// undefined enum values.
			if (!Enum.TryParse(text, true, out AlertLineSpacing value) || !Enum.IsDefined(typeof(AlertLineSpacing), value))
				return AlertLineSpacing.Normal;
			return value;
		}

		/// <summary>The name a spacing is saved under.</summary>
		public static string Name(AlertLineSpacing spacing) {
			return spacing.ToString();
		}
	}
}
