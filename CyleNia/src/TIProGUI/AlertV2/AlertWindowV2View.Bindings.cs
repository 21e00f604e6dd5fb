using System;
using System.Drawing;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.AlertV2
{
	/// <summary>
	/// Paints the whole row from a PLAIN COLUMN holding a number -- one that
	/// already arrives from the server, so it needs nothing computed here.
	/// </summary>
	public sealed class WholeRowTint : IValueConverter
	{
		public ColumnInfo Column { get; set; }
		public GradientInfo Gradient { get; set; }

		/// <summary>True when the row holds the watched number, and the shade
		/// for it.</summary>
		public bool TryColor(CyleNia.MiscSupport.RowData source, out Color back)
		{
			back = Color.Empty;
			double watched;
			// Missing column, gradient or row all mean "no shade"; back stays Color.Empty and
			// callers must check the result first.
			if ((Column == null) || (Gradient == null) || (source == null)) return false;
			// The column's text is parsed with the server's own number format, so a blank or
			// unparsable cell means no shade at all rather than the shade for zero.
			if (!CyleNia.MiscSupport.ServerFormats.TryParse(source.GetAsString(Column.WireName, ""), out watched)) return false;
			back = Gradient.GetColor(watched);
			return true;
		}

		/// <remarks>The parameter says WHICH thing is wanted:
		///   "on"  -> whether the row HAS one (Boolean), for the pip;
		///   "bg"  -> the shade, for the row;
		///   "fg"  -> the ink that keeps it legible, for the text on it.</remarks>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			bool on; Color back;
			on = TryColor(value as CyleNia.MiscSupport.RowData, out back);
			switch (parameter as string)
			{
				case "on": return on;
				// UnsetValue rather than a brush lets the row fall back to its styled default when
				// there is no number.
				case "bg": return on ? (object)AlertWindowV2View.BrushOf(back)     : DependencyProperty.UnsetValue;
				// The ink is chosen from the shade itself, so text stays readable over both dark
				// and light ends of the gradient.
				case "fg": return on ? (object)AlertWindowV2View.BrushOf(ColoringRules.TextFor(back)) : DependencyProperty.UnsetValue;
			}
			// An unknown or missing parameter yields UnsetValue, so a typo in the binding leaves
			// the row unstyled instead of failing.
			return DependencyProperty.UnsetValue;
		}
		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
	}

	/// <summary>
	/// Attached names for ONE rail tab -- the glyph for its cell, the artwork
	/// for it, and the two halves of the tab's tooltip, name first and then
	/// what it is good for.
	/// </summary>
	public static class AwRail
	{
		public static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached(
			"Glyph", typeof(string), typeof(AwRail), new PropertyMetadata(""));
		public static string GetGlyph(DependencyObject o) { return (string)o.GetValue(GlyphProperty); }
		public static void SetGlyph(DependencyObject o, string value) { o.SetValue(GlyphProperty, value); }

		public static readonly DependencyProperty IconProperty = DependencyProperty.RegisterAttached(
			"Icon", typeof(System.Windows.Media.Geometry), typeof(AwRail), new PropertyMetadata(null));
		public static System.Windows.Media.Geometry GetIcon(DependencyObject o) { return (System.Windows.Media.Geometry)o.GetValue(IconProperty); }
		public static void SetIcon(DependencyObject o, System.Windows.Media.Geometry value) { o.SetValue(IconProperty, value); }

		public static readonly DependencyProperty DescriptionProperty = DependencyProperty.RegisterAttached(
			"Description", typeof(string), typeof(AwRail), new PropertyMetadata(""));
		public static string GetDescription(DependencyObject o) { return (string)o.GetValue(DescriptionProperty); }
		public static void SetDescription(DependencyObject o, string value) { o.SetValue(DescriptionProperty, value); }

		/// <summary>The name OVER the description. Whichever is missing or
		/// blank simply drops out -- never a stray empty line, which in a
		/// tooltip is a visible blank row.</summary>
		private sealed class RailTipConverter : IMultiValueConverter
		{
			public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
			{
				// A short values array counts as missing inputs, so a binding with fewer than two
				// sources still gives a tooltip.
				return AwRail.TipFor(values.Length > 0 ? values[0] : null, values.Length > 1 ? values[1] : null);
			}
			public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
		}

		/// <summary>Collapsed when there is no value, visible otherwise.</summary>
		private sealed class NullToCollapsedConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				return (value == null) ? Visibility.Collapsed : Visibility.Visible;
			}
			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) { throw new NotSupportedException(); }
		}

		/// <summary>One shared instance; stateless -- it reads both inputs
		/// from its values array and holds nothing.</summary>
		public static readonly IMultiValueConverter TipText = new RailTipConverter();

		/// <summary>Shared for the same reason as TipText: stateless, so one
		/// instance serves every tab.</summary>
		public static readonly IValueConverter EmptyToCollapsed = new ModernConfig.EmptyToCollapsedConverter();
		public static readonly IValueConverter NullToCollapsed = new NullToCollapsedConverter();

		/// <summary>
		/// The tooltip text -- name, then the sentence that says what it is
		/// good for, each dropped when it is missing or blank so there is
		/// never a stray empty line (which in a tooltip is a visible blank
		/// row).
		/// </summary>
		public static string TipFor(object name, object description)
		{
			string title = ((name as string) ?? "").Trim();
			string text = ((description as string) ?? "").Trim();
			// With both halves blank the result is null, not "", so no empty tooltip is shown.
			if (title.Length == 0) return (text.Length == 0) ? null : text;
			// Example: name "Alerts" with description "Live hits" gives "Alerts", a newline, then
			// "Live hits"; either one alone is returned on its own.
			return (text.Length == 0) ? title : (title + Environment.NewLine + text);
		}
	}
}
