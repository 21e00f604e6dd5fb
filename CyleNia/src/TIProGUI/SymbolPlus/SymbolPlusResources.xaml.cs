/*
 * Code-behind for a XAML resource dictionary, whose constructor loads the markup's resources
 * through InitializeComponent.
 */
using System.Windows;

namespace CyleNia.TIProGUI.SymbolPlus
{
	public partial class SymbolPlusResources : ResourceDictionary
	{
		public SymbolPlusResources()
		{
			InitializeComponent();
		}
	}
}
