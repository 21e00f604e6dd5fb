using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.WelcomeV2
{
	/// <summary>
	/// One shelf of tiles on the Welcome page, with its title and caption.
	/// </summary>
	public sealed class WelcomeShelf
	{
		/// <summary>
		/// Defaults are empty strings, not null, so views can show them without checking.
		/// </summary>
		public string Title { get; set; } = "";
		public string Caption { get; set; } = "";
		public List<WelcomeTile> Tiles { get; } = new List<WelcomeTile>();
	}

	/// <summary>
	/// One card on the Welcome page.
	/// </summary>
	public sealed class WelcomeCard
	{
		/// <summary>How many tiles across every shelf, for the card's counter.</summary>
		public int TileCount { get { return Shelves.Sum(s => s.Tiles.Count); } }

		/// <summary>
		/// Matches an id in WelcomeCards.Default and the ids WelcomeStore keeps for order and
		/// visibility.
		/// </summary>
		public string Id { get; set; } = "";
		public string Title { get; set; } = "";
		public string Caption { get; set; } = "";
		public bool Visible { get; set; } = true;
		public List<WelcomeShelf> Shelves { get; } = new List<WelcomeShelf>();

		/// <summary>Written where a card has nothing in it yet, so it never just sits empty.</summary>
		public string Empty { get; set; } = "";

		/// <summary>Written under the card's title for ordinary state text.</summary>
		public string Status { get; set; } = "";
	}

	/// <summary>One line of the getting-started list, with whether it has been done.</summary>
	public sealed class WelcomeStepState
	{
		/// <summary>
		/// Done and IsNext are set by whoever builds the list; nothing here keeps them consistent
		/// with each other.
		/// </summary>
		public StartStep Step { get; set; }
		public bool Done { get; set; }
		public bool IsNext { get; set; }
	}
}
