namespace CyleNia.TIProGUI
{
	/// <summary>
	/// How a dock window looks: the modern look (a Dock Window v2) or the classic one. A dock
	/// saved without a look note reads as Modern, the zero value.
	/// </summary>
	public enum DockLook
	{
		Modern,
		Classic
	}
}
