using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.WelcomeV2 {
	/// <summary>
	/// A step a "How things work" section lists in order.
	/// </summary>
	public sealed class StartStep {
		public string Id { get; set; }
		public string Title { get; set; }
		public string Note { get; set; }
		/// <summary>
		/// Read together with Card, which gives a question's id when the step opens one.
		/// </summary>
		public string Go { get; set; }
		/// <summary>A remembered question's id, when the step opens one.</summary>
		public string Card { get; set; }
	}

	/// <summary>
	/// The tiles a page shows, in the order to show them.
	/// </summary>
	public static class WelcomeCards {
		public const string Start = "start", Favorites = "favorites", Channels = "channels",
			Strategies = "strategies", Windows = "windows", Help = "help";

		/// <summary>
		/// The order here is the order the tiles are shown.
		/// </summary>
		public static readonly IReadOnlyList<string> Default = new[] { Start, Favorites, Channels, Strategies, Windows, Help };

		public static string TitleOf(string id) {
			switch (id) {
			case Start: return "Start here";
			case Favorites: return "My start";
			case Channels: return "Channels";
			case Strategies: return "Strategies";
			case Windows: return "Windows";
			case Help: return "Learn and get help";
			// An unknown id is shown as its own title, while its caption is "".
			default: return id;
			}
		}

		public static string CaptionOf(string id) {
			switch (id) {
			case Start: return "Five things worth doing in your first few minutes";
			case Favorites: return "The things you pinned, and links of your own";
			case Channels: return "Ready-made sets of windows, one idea each. Click one to load it";
			case Strategies: return "Scans that are ready to run, from CyleNia. Click one to open it as a window";
			case Windows: return "Every kind of window, and the ones you saved in your cloud";
			case Help: return "Short videos, and the quickest ways to get an answer";
			default: return "";
			}
		}
	}
}
