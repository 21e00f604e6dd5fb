/*
 * Builds WPF DataTemplates for a symbol cell as XAML strings, parses them with XamlReader, and
 * caches one parsed template per layout and side pair under a lock so that repeat requests reuse
 * it. Xaml chooses among four shapes. Normal puts a logo beside two-line text, NoLogo lets the
 * text fill the cell, and LogoOnly shows a lone logo with the symbol as its tooltip. Any other
 * layout puts the logo and the symbol on one row with a spacer column between them. Logo size
 * comes from SymbolPlusLayouts.LogoPixels, and the logo tile and text style are DynamicResources
 * resolved when the template is applied.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.SymbolPlus
{
	/// <summary>Builds and caches one cell template per layout and logo side.</summary>
	public static class SymbolPlusTemplates
	{
		private static readonly Dictionary<string, DataTemplate> Cache = new Dictionary<string, DataTemplate>();

		public static DataTemplate Get(SymbolPlusLayout layout, LogoSide side)
		{
			// Enum names make the key, for example Normal and Left give "Normal/Left".
			string key = layout + "/" + side;
			lock (Cache)
			{
				DataTemplate template;
				if (!Cache.TryGetValue(key, out template))
				{
					// A parse exception propagates from here before anything is cached, so the
					// same pair throws again on the next call.
					template = (DataTemplate)XamlReader.Parse(Xaml(layout, side));
					Cache[key] = template;
				}
				return template;
			}
		}

		public static string Xaml(SymbolPlusLayout layout, LogoSide side)
		{
			bool left = side == LogoSide.Left;
			int logoPixels = SymbolPlusLayouts.LogoPixels(layout);
			// The 10-pixel gap sits on the side of the logo that faces the text.
			string logoMargin = left ? "0,0,10,0" : "10,0,0,0";
			string logo = "<ContentControl Grid.Column=\"" + (left ? 0 : 1) + "\" " +
				"Width=\"" + logoPixels + "\" Height=\"" + logoPixels + "\" Margin=\"" + logoMargin + "\" " +
				"VerticalAlignment=\"Center\" Content=\"{Binding Plus.Logo}\" ContentTemplate=\"{DynamicResource Aw.LogoTile}\" />";
			// The Auto column holds the logo and the star column gives the text the rest; the
			// order flips with the side, which is why textColumn is chosen to match.
			string columns = left
				? "<ColumnDefinition Width=\"Auto\" /><ColumnDefinition Width=\"*\" />"
				: "<ColumnDefinition Width=\"*\" /><ColumnDefinition Width=\"Auto\" />";
			int textColumn = left ? 1 : 0;
			var content = new System.Text.StringBuilder();
			switch (layout)
			{
				case SymbolPlusLayout.Normal:
					content.Append("<Grid Margin=\"0,4\"><Grid.ColumnDefinitions>" + columns + "</Grid.ColumnDefinitions>" + logo + TwoLineText(textColumn) + "</Grid>");
					break;
				case SymbolPlusLayout.NoLogo:
					content.Append("<Grid Margin=\"0,4\">" + TwoLineText(0, true) + "</Grid>");
					break;
				case SymbolPlusLayout.LogoOnly:
					content.Append("<ContentControl Width=\"" + logoPixels + "\" Height=\"" + logoPixels + "\" Margin=\"0,3\" HorizontalAlignment=\"" + (left ? "Left" : "Right") + "\" VerticalAlignment=\"Center\" Content=\"{Binding Plus.Logo}\" ContentTemplate=\"{DynamicResource Aw.LogoTile}\" ToolTip=\"{Binding Plus.Symbol}\" />");
					break;
				default:
					// The symbol sits in column 2 when the logo is on the left and in column 0
					// when it is on the right, with the logo opposite; column 1 is only a spacer.
					string symbol = "<TextBlock Grid.Column=\"" + (left ? 2 : 0) + "\" Text=\"{Binding Plus.Symbol}\" FontWeight=\"SemiBold\" VerticalAlignment=\"Center\" Style=\"{DynamicResource Aw.PlusDirection}\" TextTrimming=\"CharacterEllipsis\" />";
					string justLogo = "<ContentControl Grid.Column=\"" + (left ? 0 : 2) + "\" Width=\"" + logoPixels + "\" Height=\"" + logoPixels + "\" VerticalAlignment=\"Center\" Content=\"{Binding Plus.Logo}\" ContentTemplate=\"{DynamicResource Aw.LogoTile}\" />";
					// On the right side the symbol column joins SharedSizeGroup SymbolPlusSymbol,
					// so symbols line up across cells inside a scope that sets
					// Grid.IsSharedSizeScope.
					string leftSideColumns = left
						? "<ColumnDefinition Width=\"Auto\" /><ColumnDefinition Width=\"12\" /><ColumnDefinition Width=\"Auto\" />"
						: "<ColumnDefinition Width=\"Auto\" SharedSizeGroup=\"SymbolPlusSymbol\" /><ColumnDefinition Width=\"16\" /><ColumnDefinition Width=\"Auto\" />";
					content.Append("<Grid VerticalAlignment=\"Center\"><Grid.ColumnDefinitions>" + leftSideColumns + "</Grid.ColumnDefinitions>" + justLogo + symbol + "</Grid>");
					break;
			}
			// XamlReader.Parse needs the WPF presentation and XAML namespaces declared on the root
			// element.
			return "<DataTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">" + content + "</DataTemplate>";
		}

		private static string TwoLineText(int column, bool wholeCell = false)
		{
			// The symbol and price share row 0, with the price in an Auto column on the right; the
			// change spans both columns on row 1 in a smaller font. With wholeCell the Grid.Column
			// attribute is omitted and column is ignored.
			return "<Grid" + (wholeCell ? "" : " Grid.Column=\"" + column + "\"") + " VerticalAlignment=\"Center\">" +
				"<Grid.RowDefinitions><RowDefinition Height=\"Auto\" /><RowDefinition Height=\"Auto\" /></Grid.RowDefinitions>" +
				"<Grid.ColumnDefinitions><ColumnDefinition Width=\"*\" /><ColumnDefinition Width=\"Auto\" /></Grid.ColumnDefinitions>" +
				"<TextBlock Text=\"{Binding Plus.Symbol}\" FontWeight=\"SemiBold\" Style=\"{DynamicResource Aw.PlusDirection}\" TextTrimming=\"CharacterEllipsis\" />" +
				"<TextBlock Grid.Column=\"1\" Text=\"{Binding Plus.Price}\" Margin=\"10,0,0,0\" />" +
				"<TextBlock Grid.Row=\"1\" Grid.ColumnSpan=\"2\" Text=\"{Binding Plus.Change}\" FontSize=\"11\" Style=\"{DynamicResource Aw.PlusDirection}\" TextTrimming=\"CharacterEllipsis\" />" +
				"</Grid>";
		}
	}
}
