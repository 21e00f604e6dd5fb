/*
 * Holds the fixed text and tables the Welcome screen draws from: the getting-started steps, the
 * assistant's starter prompts, the introduction videos and a description of each window type. Each
 * list is built once in a static initializer and exposed as read-only, so every caller shares the
 * same instances. WelcomeStore counts finished steps against Steps by Id. WelcomeWindows.Available
 * filters WindowTypes down to those with a registered opener and keeps this list's order.
 * WindowTypeById looks an entry up by id, and the private Video helper turns a video id and title
 * into a help entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.ModernConfig;

namespace CyleNia.TIProGUI.WelcomeV2
{
	/// <summary>
	/// Everything <see cref="WelcomeV2Screen"/> says about the platform, in one place.
	/// </summary>
	public static class WelcomeContent
	{
		/// <summary>
		/// The four group names below are the same text as the Group values in WindowTypes, which
		/// are written there as literals, so a comparison against these constants only matches
		/// while both spellings agree.
		/// </summary>
		public const string FindIdeas = "Find trading ideas";
		public const string StudyStock = "Study a stock";
		public const string TrackOrganize = "Track and organize";
		public const string TestBuild = "Test and build";

		/// <summary>What to do first, in order.</summary>
		public static readonly IReadOnlyList<StartStep> Steps = new List<StartStep>
		{
			new StartStep
			{
				// Step ids are what WelcomeStore records as done. MarkStep ignores any id not in
				// this list, and StepsDone counts only ids still here. Adding a step therefore
				// makes AllStepsDone false again for users who had finished, and renaming an Id
				// forgets that step's tick. The ask step is the only one with an empty Card.
				Id = "channel", Title = "Open a channel", Go = "Show channels", Card = "channels",
				Note = "A channel opens a ready-made set of windows for one idea. It is the quickest way to see CyleNia working."
			},
			new StartStep
			{
				Id = "strategy", Title = "Open a ready-made strategy", Go = "Show strategies", Card = "strategies",
				Note = "A strategy is a scan: alerts and filters kept under a name. Pick one and it starts streaming at once."
			},
			new StartStep
			{
				Id = "window", Title = "Open a window", Go = "Show windows", Card = "windows",
				Note = "Alerts, top lists, charts and watchlists are all windows. Move them, dock them, save them as a layout."
			},
			new StartStep
			{
				Id = "ask", Title = "Ask the assistant", Go = "Ask a question", Card = "",
				Note = "Say what you want in plain words, such as \"stocks gapping up on volume\", and the assistant builds the window."
			},
			new StartStep
			{
				Id = "learn", Title = "Watch a short video", Go = "Show help", Card = "help",
				Note = "The introduction takes a couple of minutes."
			}
		};

		/// <summary>Questions that go straight into the assistant panel.</summary>
		public static readonly IReadOnlyList<string> Prompts = new[]
		{
			"What can I do with CyleNia?",
			"Scan for stocks making new highs on high relative volume",
			"Show me the top percentage gainers today",
			"What is the difference between an alert window and a top list?",
			"How do I save my windows and get them back?"
		};

		/// <summary>The short introduction videos, first.</summary>
		public static readonly IReadOnlyList<HelpEntry> Videos = new List<HelpEntry>
		{
			Video("Gqwr_RhMbtQ", "Introduction to CyleNia"),
			Video("hlDAUhPFb_o", "Alert Window"),
			Video("kJZ6Ea1yHm4", "Alert Configuration Window"),
			Video("ig3KIPDIeZM", "Top List Window"),
			Video("9DqSjz6PoXA", "Multi-Strategy Window")
		};

		/// <summary>
		/// The windows CyleNia is built from, with a short note and a longer description of each.
		/// </summary>
		public static readonly IReadOnlyList<WindowTypeInfo> WindowTypes = new List<WindowTypeInfo>
		{
			new WindowTypeInfo
			{
				// WelcomeWindows.Available lists a type only when an opener is registered under
				// this Id, matched ignoring case, so an Id here must equal the one its window
				// registers. Entries keep this order, and extra registered types are appended
				// after them.
				Id = "alert", Title = "Alert Window", Group = "Find trading ideas",
				Icon = ChannelIcon.Lightning, Note = "Live alerts the moment they happen",
				Detail = "Streams events as they happen: a stock making a new high, crossing its 50-day average, or running up on volume. You pick the alerts and filters and new lines arrive live. Start from a ready-made strategy or build your own."
			},
			new WindowTypeInfo
			{
				Id = "toplist", Title = "Top List Window", Group = "Find trading ideas",
				Icon = ChannelIcon.Crown, Note = "Rank the whole market by any number",
				Detail = "Ranks every stock by the data you choose, such as percent gain, volume or range, and keeps the list current. Color-assisted sorting shows the leaders at a glance."
			},
			new WindowTypeInfo
			{
				Id = "multistrategy", Title = "Multi-Strategy Window", Group = "Find trading ideas",
				Icon = ChannelIcon.Pie, Note = "Several strategies in one window",
				Detail = "Puts the alerts of several strategies in one list that fits in a small space. Each strategy keeps its own alerts, filters, name and color."
			},
			new WindowTypeInfo
			{
				Id = "comparecount", Title = "Compare Count", Group = "Find trading ideas",
				Icon = ChannelIcon.Range, Note = "Who is in control, bulls or bears?",
				Detail = "Sets two mirrored strategies side by side, such as New Highs against New Lows, and shows how fast each one is firing."
			},
			new WindowTypeInfo
			{
				Id = "marketexplorer", Title = "Market Explorer", Group = "Find trading ideas",
				Icon = ChannelIcon.Globe, Note = "Tables of stocks with figures worked out for each",
				Detail = "Shows the market tables CyleNia keeps for you: a grid of symbols and the formulas the server works out for each one, with a treemap view."
			},
			new WindowTypeInfo
			{
				Id = "singlestock", Title = "Single Stock", Group = "Study a stock",
				Icon = ChannelIcon.Eye, Note = "One stock in full",
				Detail = "One symbol's quote, details, news, profile and related stocks in a single window. Send it a symbol from any other window."
			},
			new WindowTypeInfo
			{
				Id = "chart", Title = "Chart", Group = "Study a stock",
				Icon = ChannelIcon.Candle, Note = "A live price chart for any symbol",
				Detail = "A price chart for any symbol. Link it to an alert or top list window and it follows the symbol you click."
			},
			new WindowTypeInfo
			{
				Id = "watchlist", Title = "Watchlist", Group = "Track and organize",
				Icon = ChannelIcon.Heart, Note = "Your own list of stocks, live",
				Detail = "A top list of one of your symbol lists. Type or paste symbols to add them, drag to put them in your order. The list is the same one every other window sees."
			},
			new WindowTypeInfo
			{
				Id = "pricealerts", Title = "Price Alerts", Group = "Track and organize",
				Icon = ChannelIcon.Dollar, Note = "Be told when a price is reached",
				Detail = "Sets alerts on a stock's price. The server keeps them and tells every window, with a sound or speech when one fires."
			},
			new WindowTypeInfo
			{
				Id = "symbollists", Title = "Symbol Lists", Group = "Track and organize",
				Icon = ChannelIcon.Briefcase, Note = "Keep lists of stocks",
				Detail = "Read, search, add to, import and export your symbol lists, with undo. Other windows use these lists as filters and watchlists."
			},
			new WindowTypeInfo
			{
				Id = "oddsmaker", Title = "OddsMaker", Group = "Test and build",
				Icon = ChannelIcon.Flask, Note = "Test a strategy on history",
				Detail = "Backtests a strategy: how often it would have won, and by how much. A test never changes your strategy unless you press Apply."
			},
			new WindowTypeInfo
			{
				Id = "formula", Title = "Formula Editor", Group = "Test and build",
				Icon = ChannelIcon.Chip, Note = "Write your own filters and columns",
				Detail = "Where your own filters and columns are written. The server checks each formula as you type it."
			},
			new WindowTypeInfo
			{
				Id = "assistant", Title = "AI Assistant", Group = "Test and build",
				Icon = ChannelIcon.Sparkle, Note = "Ask for a window in plain words",
				Detail = "Describe what you want to scan for and the assistant builds the setup and opens the window. It also answers questions about the platform."
			}
		};

		/// <summary>
		/// Returns null when nothing matches, including for a null id, because no Id in the list is
		/// null. The match ignores case, so "ALERT" and "alert" both give the Alert Window entry.
		/// </summary>
		public static WindowTypeInfo WindowTypeById(string id)
		{
			// Because this uses FirstOrDefault, if two entries ever shared an Id only the earlier
			// one could be found.
			return WindowTypes.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Builds a help entry of kind "video" whose Url is a YouTube watch address with the id
		/// appended exactly as given, without escaping, so each id passed here must already be fit
		/// to sit in a query string.
		/// </summary>
		private static HelpEntry Video(string id, string title)
		{
			return new HelpEntry { Id = id, Title = title, Url = "https://www.youtube.com/watch?v=" + id, Kind = "video" };
		}
	}
}
