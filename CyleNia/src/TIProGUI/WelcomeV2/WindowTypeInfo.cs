using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.WelcomeV2 {
	/// <summary>
	/// One kind of window: its title, its group, a short note and a longer
	/// detail.
	/// </summary>
	public sealed class WindowTypeInfo {
		public string Id { get; set; }
		public string Title { get; set; }
		public string Group { get; set; }
		public string Note { get; set; }
		public string Detail { get; set; }
		/// <summary>
		/// Icon for the window type's tile.
		/// </summary>
		public ChannelIcon Icon { get; set; }
	}
}
