using System.Windows;

namespace CyleNia.BridaNo.SymbolPlus
{
	public partial class SymbolPlusResources : ResourceDictionary
	{
		public SymbolPlusResources()
		{
			InitializeComponent();
		}
	}
}
