using System.Collections.Generic;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.MultiStrategyV2;
using CyleNia.TIProGUI.SymbolPlus;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2 {
	/// <summary>
	/// Translation between classic layout descriptions and the state each class
	/// keeps. The classic window is handed the XmlNode it wrote in every layout file,
	/// so giving it the node the version 2 window wrote reads the same settings it
	/// always has, and everything version 2 has elsewhere rides along unseen.
	/// </summary>
	public static class ClassicLayout
	{
		public const string AlertWindow = "ALERT_WINDOW";
		public const string TopListWindow = "TOP_LIST_WINDOW";
		public const string MultiStrategyWindow = "MULTI_STRATEGY_WINDOW";
		public const string V2Settings = "V2_SETTINGS";
		public const string SavedBy = "SAVED_BY";
		public const string ClassicOnlyWord = "SMALL_BORDERS";
		const int DefaultRepeatInterval = 5;
		public const string ClassicColorsColumn = "FCD";

		/// <summary>
		/// Runs a classic SaveLayout and marks every node it adds. The class writes
		/// into whatever node it is handed and knows nothing of other writers, so this
		/// names the fragment it owns and leaves the rest.
		/// </summary>
		public static void SaveMarked(ISaveClassicLayout window, XmlNode container)
		{
			// Only nodes appended from here on belong to the classic writer; anything already in
			// the container, such as another window's fragment, is left unmarked.
			int first = container.ChildNodes.Count;
			window.SaveClassicLayout(container);
			for (int i = first; i < container.ChildNodes.Count; i++) {
				// Text, whitespace and comment nodes cannot carry properties, so only elements are
				// marked.
				if (container.ChildNodes[i].NodeType == XmlNodeType.Element)
					CyleNia.XML.XmlHelper.SetProperty(V2SettingsOf(container.ChildNodes[i]), SavedBy, "v2");
			}
		}

		/// <summary>
		/// Describes a version 2 window from the state it holds: the alert classes
		/// SaveLayout reads and the shared description it writes. Field by field rather
		/// than through the window, so it runs on any thread and says exactly what it did.
		/// </summary>
		public static void FillAlert(XmlNode description, string connection, string config, OddsMakerConfiguration.OddsMakerConfigMemento oddsMaker, AlertSortSpec sort, int? noRepeatMinutes)
		{
			XmlHelper.SetProperty(description, "CONFIG", config ?? "");
			XmlHelper.SetProperty(description, "CONNECTION", connection ?? "");
			if (oddsMaker != null)
				oddsMaker.Save(description);

			// The sort memento is saved even when sorting is off, so the classic keys are always
			// present and SORTING_ENABLED alone says whether they apply.
			GroupSortBy sortMemento = new GroupSortBy(null);
			if (sort != null) {
				sortMemento.SavedKeepingSymbolEnum = GroupTypeOf(sort.Grouping);
				sortMemento.SavedSortDirectionEnum = sort.Descending ? SortType.Descending : SortType.Ascending;
				sortMemento.SavedSortColumnInfo = new ColumnInfo { InternalCode = sort.ColumnCode };
			}
			XmlHelper.SetProperty(description, "SORTING_ENABLED", (sort != null).ToString());
			sortMemento.Save(description);

			// A sorted alert window writes its repeat setting as off, whatever noRepeatMinutes
			// holds.
			WriteRepeat(description, sort != null ? (int?)null : noRepeatMinutes);
		}

		/// <summary>
		/// The speed the window was told to run at. Sets the classic keys Load reads and,
		/// for a paced speed, keeps version 2's own settings beside them.
		/// </summary>
		public static void FillSpeed(XmlNode description, AlertSpeedSettings speed)
		{
			// Exactly one of the six classic entries is written as true and the rest false; a null
			// speed comes out as NORMAL.
			string chosen = ClassicSpeedOf(speed);
			XmlNode streaming = XmlHelper.NewNode(description, "STREAMING");
			foreach (string key in new[] { "SLOWEST", "SLOWER", "NORMAL", "FAST", "FASTER", "FASTEST" })
				XmlHelper.SetProperty(streaming, key, key == chosen ? true.ToString() : false.ToString());
			// Only a paced speed keeps version 2's own settings; any other speed is described
			// entirely by the classic keys.
			if (speed != null && speed.IsPaced)
				speed.Save(V2SettingsOf(description));
		}

		/// <summary>
		/// The classic menu entry a speed corresponds to. Every classic speed is a pause
		/// between lumps, so a streaming speed has nothing to translate to.
		/// </summary>
		public static string ClassicSpeedOf(AlertSpeedSettings speed)
		{
			// Only lump intervals within 0.05 of 7.4 or 2.7 map to a named classic entry; every
			// other speed, including every streaming one, is NORMAL.
			if (speed != null && speed.Style == AlertSpeedStyle.Lumps) {
				if (System.Math.Abs(speed.Interval - 7.4) < 0.05) return "SLOWEST";
				if (System.Math.Abs(speed.Interval - 2.7) < 0.05) return "SLOWER";
			}
			return "NORMAL";
		}

		/// <summary>
		/// Keeps a session's column widths in version 2's own node. Nothing is written
		/// when there are no widths to keep.
		/// </summary>
		public static void FillColumnWidths(XmlNode description, System.Collections.Generic.IReadOnlyDictionary<string, double> widths)
		{
			// Format is used only to test for emptiness, so no empty V2_SETTINGS node is created
			// for a session without widths.
			if (AlertSavedColumnWidths.Format(widths).Length == 0)
				return;
			AlertSavedColumnWidths.Save(V2SettingsOf(description), widths);
		}

		public static void FillTopListViews(XmlNode description, CyleNia.TIProGUI.TopListV2.TreemapSettings treemap, CyleNia.TIProGUI.TopListV2.ScoreCylinderSettings scoreBar)
		{
			// Default settings are not written, so a layout without a customised view gains no
			// V2_SETTINGS node from this call.
			if (treemap != null && !treemap.IsDefault)
				treemap.Save(V2SettingsOf(description));
			if (scoreBar != null && !scoreBar.IsDefault)
				scoreBar.Save(V2SettingsOf(description));
		}

		/// <summary>
		/// The window's race setting. Classic has no key for it, so it rides version
		/// 2's own node, with the race settings copied beside it.
		/// </summary>
		public static void FillTopListRace(XmlNode description, bool race, System.Xml.XmlElement raceSettings)
		{
			// Neither a race flag nor race settings means nothing is written and no V2_SETTINGS
			// node is created.
			if (!race && raceSettings == null)
				return;
			XmlNode v2 = V2SettingsOf(description);
			if (race)
				XmlHelper.SetProperty(v2, "RACE", true.ToString());
			if (raceSettings == null)
				return;
			// The attributes are copied onto a new RACE_SETTINGS element, because an element from
			// another document cannot be appended as it is.
			System.Xml.XmlNode holder = XmlHelper.NewNode(v2, "RACE_SETTINGS");
			foreach (System.Xml.XmlAttribute attribute in raceSettings.Attributes)
				((System.Xml.XmlElement)holder).SetAttribute(attribute.Name, attribute.Value);
		}

		/// <summary>
		/// All version 2 settings share one V2_SETTINGS child, which is reused when present and
		/// created only on first need.
		/// </summary>
		static XmlNode V2SettingsOf(XmlNode description)
		{
			foreach (XmlNode child in description.ChildNodes) {
				if (child.Name == V2Settings)
					return child;
			}
			return XmlHelper.NewNode(description, V2Settings);
		}

		public static void FillTopList(XmlNode description, string connection, string config, AlertSortSpec sort)
		{
			XmlHelper.SetProperty(description, "CONFIG", config ?? "");
			XmlHelper.SetProperty(description, "CONNECTION", connection ?? "");

			// The classic top list always gets its fixed colour gradient on the FCD column, since
			// version 2 keeps no colour setting to translate.
			var colors = new GradientColorChooser { FieldInternalCode = ClassicColorsColumn, GradientInfo = ClassicColorsGradient() };
			colors.Save(XmlHelper.NewNode(description, "COLORS"));

			// With no sort, the LOCALSORT keys are never written.
			if (sort == null) return;
			XmlHelper.SetProperty(description, "LOCALSORTENABLED", true);
			XmlHelper.SetProperty(description, "LOCALSORTCODE", sort.ColumnCode);
			XmlHelper.SetProperty(description, "LOCALSORTTYPE", sort.Descending ? "Descending" : "Ascending");
		}

		/// <summary>
		/// The gradient the classic top list colors its rows with.
		/// </summary>
		public static GradientInfo ClassicColorsGradient()
		{
			GradientInfo gradient = new GradientInfo();
			// Points are added out of order, so GradientInfo is relied on to place them by value.
			gradient.Add(+3.0, System.Drawing.Color.LightGreen);
			gradient.Add(-3.0, System.Drawing.Color.Pink);
			gradient.Add(+1.0, System.Drawing.Color.Green);
			gradient.Add(+0.0, System.Drawing.Color.Black);
			gradient.Add(-1.0, System.Drawing.Color.Red);
			return gradient;
		}

		/// <summary>
		/// Writes the strategy list classic style, one entry per strategy that has a
		/// config, with its colors, whether it is disabled and its repeat setting.
		/// </summary>
		public static void FillMultiStrategy(XmlNode description, string connection, string windowName, string columns, IEnumerable<MsStrategy> strategies, int? noRepeatMinutes)
		{
			XmlHelper.SetProperty(description, "CONNECTION", connection ?? "");
			if (!string.IsNullOrEmpty(windowName))
				XmlHelper.SetProperty(description, "WINDOW_NAME", windowName);
			XmlHelper.SetProperty(description, "COLUMN_CONFIG", columns ?? "");

			XmlNode entries = XmlHelper.NewNode(description, "STRATEGIES");
			foreach (MsStrategy strategy in strategies ?? new MsStrategy[0]) {
				// A strategy without a config is dropped entirely, so the saved list can be
				// shorter than the one given.
				if (string.IsNullOrWhiteSpace(strategy.Config))
					continue;
				XmlNode node = XmlHelper.NewNode(entries, "STRATEGY");
				if (!string.IsNullOrEmpty(strategy.Label))
					XmlHelper.SetProperty(node, "NAME", strategy.Label);
				XmlHelper.SetProperty(node, "CONFIG", strategy.Config);
				int forecolor, backcolor;
				MsPalette.ToClassic(strategy.Color, strategy.TextColor, out forecolor, out backcolor);
				XmlHelper.SetProperty(node, "FORECOLOR", forecolor);
				XmlHelper.SetProperty(node, "BACKCOLOR", backcolor);
				XmlHelper.SetProperty(node, "DISABLED", !strategy.Enabled);
				var noRepeat = strategy.RepeatMinutes.HasValue;
				XmlHelper.SetProperty(node, "IN_NO_REPEAT_MODE", noRepeat);
				// With no repeat minutes the entry falls back to 5, the same number as
				// DefaultRepeatInterval, and IN_NO_REPEAT_MODE is written as false.
				XmlHelper.SetProperty(node, "REPEAT_INTERVAL", strategy.RepeatMinutes ?? 5);
				XmlHelper.SetProperty(node, "PREVIOUS_NO_REPEAT_MODE_SETTING", noRepeat);
				if (strategy.OddsMaker != null)
					strategy.OddsMaker.Save(node);
			}

			WriteRepeat(description, noRepeatMinutes);
		}

		/// <summary>
		/// Writes the symbol repeat setting: the interval in minutes and whether it is on.
		/// </summary>
		static void WriteRepeat(XmlNode description, int? minutes)
		{
			var node = XmlHelper.NewNode(description, "SYMBOL_REPEAT");
			// A null interval still writes 5 minutes, with IS_CHECKED false, so a reader always
			// finds a number.
			XmlHelper.SetProperty(node, "TIME_INTERVAL", (minutes ?? DefaultRepeatInterval).ToString());
			XmlHelper.SetProperty(node, "IS_CHECKED", (minutes != null).ToString());
		}

		public static GroupType GroupTypeOf(SortGrouping grouping)
		{
			switch (grouping) {
				case SortGrouping.KeepNewest: return GroupType.KeepNewest;
				case SortGrouping.KeepOldest: return GroupType.KeepOldest;
				// Every grouping other than the two keep modes, including values added later, is
				// saved as KeepAll.
				default: return GroupType.KeepAll;
			}
		}
	}
}
