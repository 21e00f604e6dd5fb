using System.Xml;

namespace CyleNia.TIProGUI.AlertV2
{
	/// <summary>
	/// A v2 window that can also save itself the way its classic window did, so a layout
	/// it saved still opens in a program that has only the classic window.
	/// </summary>
	public interface ISaveClassicLayout
	{
		/// <summary>
		/// Adds the classic window's node to parent.
		/// </summary>
		void SaveClassicLayout(XmlNode parent);
	}
}
