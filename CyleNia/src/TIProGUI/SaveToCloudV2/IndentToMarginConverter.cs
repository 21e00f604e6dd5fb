using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CyleNia.TIProGUI.SaveToCloudV2
{
	/// <summary>
	/// The indent of a row as its left margin; anything that is not a
	/// number gives no indent.
	/// </summary>
	public sealed class IndentToMarginConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// Only a boxed double gives an indent; an int or null gives 0, so the indent must be
			// bound as a double.
			return new Thickness(value is double ? (double)value : 0.0, 0.0, 0.0, 0.0);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// One way only; the margin is never written back to the row.
			throw new NotSupportedException();
		}
	}
}
