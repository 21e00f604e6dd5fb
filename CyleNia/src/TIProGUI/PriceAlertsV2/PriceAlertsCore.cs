namespace CyleNia.TIProGUI.PriceAlertsV2
{
	#region The columns

	/// <summary>How a column lines its value up under its header.</summary>
	public enum PriceAlertAlign { Left, Center, Right }
	#endregion

	#region The dialog

	/// <summary>When an alert stops waiting.</summary>
	public enum ExpiryChoice { None, Close, Week, Custom }
	#endregion
}
