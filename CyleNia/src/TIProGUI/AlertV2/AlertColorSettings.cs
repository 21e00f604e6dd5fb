using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.AlertV2
{
	/// <summary>
	/// The coloring ranges for the alert columns, in one place and without
	/// any user interface, so the colors an arriving alert wears can be
	/// worked out there too.
	/// </summary>
	public static class ColoringRules
	{
		/// <summary>
		/// The colors just below, exactly at, and just above one threshold
		/// of the blue ramp.
		/// </summary>
		public struct BlueStop
		{
			public Color Below;
			public Color At;
			public Color Above;
		}

		/// <summary>
		/// The classic blue ramp: yellow below zero, white at zero, deepening
		/// blues above it, and red past the last step.
		/// </summary>
		public static readonly BlueStop[] ClassicBlueColors =
		{
			new BlueStop { Below = Color.FromArgb(255, 255, 128),
			               At = Color.FromArgb(255, 255, 128),
			               Above = Color.FromArgb(255, 255, 128) },
			new BlueStop { Below = Color.FromArgb(255, 255, 255),
			               At = Color.FromArgb(255, 255, 255),
			               Above = Color.FromArgb(215, 235, 255) },
			new BlueStop { Below = Color.FromArgb(0, 103, 206),
			               At = Color.FromArgb(0, 103, 206),
			               Above = Color.FromArgb(0, 103, 206) },
			new BlueStop { Below = Color.FromArgb(0, 64, 128),
			               At = Color.FromArgb(0, 64, 128),
			               Above = Color.FromArgb(0, 64, 128) },
			new BlueStop { Below = Color.FromArgb(0, 36, 72),
			               At = Color.FromArgb(0, 36, 72),
			               Above = Color.FromArgb(128, 0, 0) },
		};

		static readonly Color LightBlue = Color.FromArgb(
			37, 99, 235);
		static readonly Color DarkBlue = Color.FromArgb(
			47, 111, 216);
		static readonly Color LightYellow = Color.FromArgb(
			242, 201, 76);
		static readonly Color DarkYellow = Color.FromArgb(
			214, 176, 43);
		static readonly Color LightRed = Color.FromArgb(
			242, 139, 139);
		static readonly Color DarkRed = Color.FromArgb(
			155, 44, 44);
		static readonly double[] LightBlueStrength =
			{ 0.12, 0.30, 0.50, 0.70 };
		static readonly double[] DarkBlueStrength =
			{ 0.28, 0.46, 0.64, 0.82 };

		sealed class FilterAnchors
		{
			public ColumnColorMode Default;
			public double[] Amber, Blue, RedGreen;
		}

		/// <summary>Where the classic five thresholds sit, in one place.</summary>
		public static readonly double[] DefaultBlueThresholds =
			{ 0, 1, 3, 10, 100 };

		/// <summary>The classic thresholds for a column that reads percent of normal.</summary>
		static readonly double[] PercentOfNormal = { 0, 100, 300, 1000, 10000 };

		/// <summary>
		/// Keyed by the internal code because the saved settings already
		/// name columns that way; a code none of them names gets no suggestion.
		/// </summary>
		static readonly Dictionary<string, FilterAnchors> Filters = new Dictionary<string, FilterAnchors>
		{
			["FCP"] = new FilterAnchors { Default = ColumnColorMode.RedGreen,
				RedGreen = new[] { -10.0, 0.0, 10.0 } },
			["FOP"] = new FilterAnchors { Default = ColumnColorMode.RedGreen,
				RedGreen = new[] { -10.0, 0.0, 10.0 } },
			["GUP"] = new FilterAnchors { Default = ColumnColorMode.RedGreen,
				RedGreen = new[] { -10.0, 0.0, 10.0 } },
			["PostP"] = new FilterAnchors { Default = ColumnColorMode.RedGreen,
				RedGreen = new[] { -10.0, 0.0, 10.0 } },
			["PreP"] = new FilterAnchors { Default = ColumnColorMode.RedGreen,
				RedGreen = new[] { -10.0, 0.0, 10.0 } },
			["RV"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = new[] { 0.0, 1.0, 3.0, 10.0, 100.0 },
				Amber = new[] { 1.0, 2.5, 6.0 } },
			["Vol1"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 400.0, 1500.0 } },
			["Vol5"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 400.0, 1500.0 } },
			["Vol10"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 400.0, 1500.0 } },
			["Vol15"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 400.0, 1500.0 } },
			["Vol30"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 400.0, 1500.0 } },
			["PV"] = new FilterAnchors { Default = ColumnColorMode.Blue,
				Blue = PercentOfNormal,
				Amber = new[] { 100.0, 300.0, 1000.0 } },
			["TRangeD"] = new FilterAnchors { Default = ColumnColorMode.Heat,
				Amber = new[] { 0.25, 1.0, 3.0 },
				Blue = new[] { 0.0, 0.25, 1.0, 3.0, 10.0 } },
			["TRangeP"] = new FilterAnchors { Default = ColumnColorMode.Heat,
				Amber = new[] { 2.0, 6.0, 15.0 },
				Blue = new[] { 0.0, 2.0, 6.0, 15.0, 50.0 } },
			["Count"] = new FilterAnchors { Default = ColumnColorMode.Heat,
				Amber = new[] { 1.0, 5.0, 15.0 },
				Blue = new[] { 0.0, 1.0, 5.0, 15.0, 50.0 } },
		};

		/// <summary>The classic's five stops, followed in order.</summary>
		public static int BlueStageCount { get { return ClassicBlueColors.Length; } }

		static Color Lerp(Color a, Color b, double t)
		{
			// Alpha is dropped, so the result is always opaque; t outside 0 to 1 could push a
			// channel out of range and make FromArgb throw.
			return Color.FromArgb(
				(int)Math.Round(a.R + (b.R - a.R) * t),
				(int)Math.Round(a.G + (b.G - a.G) * t),
				(int)Math.Round(a.B + (b.B - a.B) * t));
		}

		/// <summary>
		/// The blue ramp for a page of the given color and theme: yellow below
		/// zero, the page's own color at zero, four blue steps mixed into it, and
		/// red past the last step.
		/// </summary>
		public static BlueStop[] BlueColorsFor(Color plain, bool lightTheme)
		{
			Color blue = lightTheme ? LightBlue : DarkBlue;
			double[] strength = lightTheme ? LightBlueStrength : DarkBlueStrength;
			// Each step mixes the page color toward the theme's blue by the matching strength, so
			// the four blue steps deepen in order.
			Color Step(int i) { return Lerp(plain, blue, strength[i]); }
			Color belowZero = Lerp(plain,
				lightTheme ? LightYellow : DarkYellow,
				lightTheme ? 0.55 : 0.42);
			Color aboveTop = lightTheme ? LightRed : DarkRed;
			return new BlueStop[]
			{
				new BlueStop { Below = belowZero, At = belowZero, Above = belowZero },
				new BlueStop { Below = plain, At = plain, Above = Step(0) },
				new BlueStop { Below = Step(1), At = Step(1), Above = Step(1) },
				new BlueStop { Below = Step(2), At = Step(2), Above = Step(2) },
				new BlueStop { Below = Step(3), At = Step(3), Above = aboveTop },
			};
		}

		/// <summary>
		/// Strictly increasing, the right length, all finite: the ONE bar a
		/// threshold list has to clear before anything is computed with it.
		/// </summary>
		public static bool ValidThresholds(double[] t)
		{
			// The length is tied to the number of blue stops, so a list that passes can be paired
			// stop for stop.
			if (t == null || t.Length != BlueStageCount)
				return false;
			for (int i = 0; i < t.Length; i++)
			{
				// NaN also stands for a part that failed to parse in ReadThresholds, so an
				// unreadable entry fails the whole list here.
				if (double.IsNaN(t[i]) || double.IsInfinity(t[i]))
					return false;
				if (i > 0 && t[i] <= t[i - 1])
					return false;
			}
			return true;
		}

		/// <summary>The gradient each cell's color is taken from, given the column's settings.</summary>
		public static GradientInfo Build(ColumnColoring coloring, Color plain, bool lightTheme)
		{
			if (coloring == null || coloring.Mode == ColumnColorMode.None)
				return null;
			if (coloring.Mode == ColumnColorMode.Custom)
				return coloring.Custom;
			var gradient = new GradientInfo();
			if (coloring.Mode == ColumnColorMode.Blue)
			{
				// Thresholds that fail the check fall back to the classic five, so the loop below
				// always has one threshold per stop.
				double[] thresholds = ValidThresholds(coloring.Thresholds)
					? coloring.Thresholds : DefaultBlueThresholds;
				BlueStop[] stops = BlueColorsFor(plain, lightTheme);
				// Stops and thresholds pair by index; both have BlueStageCount entries.
				for (int i = 0; i < stops.Length; i++)
					gradient.Add(thresholds[i], stops[i].Below, stops[i].At, stops[i].Above);
				return gradient;
			}
			if (coloring.Mode == ColumnColorMode.Heat)
			{
				Color ember = lightTheme ? Color.FromArgb(245, 184, 61)
					: Color.FromArgb(183, 121, 31);
				// The weight of 0 makes the color just above Low equal to the page color, so the
				// wash starts from plain and the ramp begins at Mid.
				gradient.Add(coloring.Low, plain, plain, Lerp(plain, ember, 0));
				// Mid takes a single color, mixed 45% of the way from the page color toward the
				// ember.
				gradient.Add(coloring.Mid, Lerp(plain, ember, 0.45));
				gradient.Add(coloring.High, ember, ember, ember);
				return gradient;
			}
			Color red = lightTheme ? Color.FromArgb(242, 139, 139)
				: Color.FromArgb(155, 44, 44);
			Color green = lightTheme ? Color.FromArgb(125, 211, 160)
				: Color.FromArgb(30, 122, 75);
			gradient.Add(coloring.Low, red, red, red);
			gradient.Add(coloring.Mid, plain);
			gradient.Add(coloring.High, green, green, green);
			return gradient;
		}

		/// <summary>The suggested coloring for a column, in its own default mode.</summary>
		public static ColumnColoring Suggest(ColumnInfo column)
		{
			if (column == null)
				return null;
			FilterAnchors f;
			// A null code is looked up as an empty string so TryGetValue is never given null; no
			// entry uses that key.
			return Filters.TryGetValue(column.InternalCode ?? "", out f)
				? Suggest(column, f.Default) : null;
		}


		/// <summary>
		/// The suggested coloring for a column in a specific mode, or null when
		/// the column has no ranges for that mode.
		/// </summary>
		public static ColumnColoring Suggest(ColumnInfo column, ColumnColorMode mode)
		{
			if (column == null)
				return null;
			FilterAnchors f;
			if (!Filters.TryGetValue(column.InternalCode ?? "", out f))
				return null;
			switch (mode)
			{
				// Heat and RedGreen read exactly three anchors, so each such array in the table
				// must hold at least three values.
				case ColumnColorMode.Heat: return f.Amber == null ? null
					: ColumnColoring.Heat(f.Amber[0], f.Amber[1], f.Amber[2]);
				case ColumnColorMode.Blue: return f.Blue == null ? null
					: ColumnColoring.Blue(f.Blue);
				case ColumnColorMode.RedGreen: return f.RedGreen == null ? null
					: ColumnColoring.RedGreen(f.RedGreen[0], f.RedGreen[1], f.RedGreen[2]);
				default: return null;
			}
		}

		/// <summary>
		/// A coloring worked out from a column's own recent values. Null with
		/// fewer than five finite values, for None or Custom, or when the values
		/// give no usable range.
		/// </summary>
		public static ColumnColoring FromSamples(ColumnColorMode mode,
			IEnumerable<double> values)
		{
			var sorted = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v))
				.OrderBy(v => v).ToList();

			double Percentile(double p)
			{
				// The index rounds to the nearest rank over the sorted finite values; with 11
				// values, p = 0.9 picks sorted[9] and p = 0.05 picks sorted[1] (0.5 rounds to
				// even, giving 0).
				return sorted[(int)Math.Round(p * (sorted.Count - 1))];
			}

			if (sorted.Count < 5 || mode == ColumnColorMode.None
				|| mode == ColumnColorMode.Custom)
				return null;
			if (mode == ColumnColorMode.Blue)
			{
				// Zero when nothing goes negative, otherwise the 5th percentile.
				double lowest = sorted[0] >= 0 ? 0 : Percentile(0.05);
				var thresholds = new[] { lowest, Percentile(0.5),
					Percentile(0.75), Percentile(0.9), Percentile(0.99) };
				// Repeated values can make two percentiles equal, which fails the strictly
				// increasing rule, so such samples give null rather than a ramp with a flat step.
				return ValidThresholds(thresholds)
					? ColumnColoring.Blue(thresholds) : null;
			}
			double p10 = Percentile(0.1), p50 = Percentile(0.5), p90 = Percentile(0.9);
			// A spread of zero or less would give Heat or RedGreen a range with no width, so such
			// samples give null.
			if (p90 <= p10)
				return null;
			if (mode == ColumnColorMode.Heat)
				return ColumnColoring.Heat(p10, (p10 + p90) / 2, p90);
			// Centered on zero when the values straddle it, otherwise on the
			// median, and reaching as far as the wider side does.
			double mid = p10 < 0 && p90 > 0 ? 0 : p50;
			// Example: p10 = -2, p90 = 8 straddle zero, so mid is 0, spread is 8 and the range is
			// -8, 0, 8.
			double spread = Math.Max(Math.Abs(mid - p10), Math.Abs(p90 - mid));
			return ColumnColoring.RedGreen(mid - spread, mid, mid + spread);
		}

		/// <summary>The text color that reads on the given background.</summary>
		public static Color TextFor(Color background)
		{
			return GradientInfo.AltColor(background);
		}
	}

	/// <summary>
	/// The alert window's coloring choices: how rows are washed, how each
	/// column is colored, and the smaller display options, saved with the window.
	/// </summary>
	public sealed class AlertColorSettings
	{
		public RowColorMode RowMode { get; set; }
		public RowColors RowCustom { get; set; } = RowColors.Classic;
		public bool Chosen { get; set; }
		public PositionRangeStyle PositionStyle { get; set; } = PositionRangeStyle.Classic;
		public AlertNewRowCue NewRowCue { get; set; } = AlertNewRowCue.SlideBarWash;
		public AlertLineSpacing LineSpacing { get; set; } = AlertLineSpacing.Normal;
		public bool FlashChanges { get; set; } = true;
		public bool StripedRows { get; set; }
		public string WholeRowColumn { get; set; }

		/// <summary>Each column's coloring, keyed by the column's internal code.</summary>
		public Dictionary<string, ColumnColoring> Columns { get; } = new Dictionary<string, ColumnColoring>();

		public AlertColorSettings Copy()
		{
			var copy = new AlertColorSettings
			{
				RowMode = RowMode,
				RowCustom = RowCustom,
				Chosen = Chosen,
				PositionStyle = PositionStyle,
				NewRowCue = NewRowCue,
				LineSpacing = LineSpacing,
				FlashChanges = FlashChanges,
				StripedRows = StripedRows,
				WholeRowColumn = WholeRowColumn,
			};
			// The dictionary is new, but each ColumnColoring value is shared by reference with the
			// copy.
			foreach (var column in Columns)
				copy.Columns[column.Key] = column.Value;
			return copy;
		}

		public void Save(XmlNode description)
		{
			XmlNode node = XmlHelper.NewNode(description, "ALERT_COLORS");
			XmlHelper.SetProperty(node, "ROWS", RowMode.ToString());
			XmlHelper.SetProperty(node, "POSITION_STYLE", PositionStyle.ToString());
			XmlHelper.SetProperty(node, "NEW_ROW_CUE", NewRowCue.ToString());
			// Options left at their defaults are not written; Load supplies the same defaults when
			// they are absent.
			if (LineSpacing != AlertLineSpacing.Normal)
				XmlHelper.SetProperty(node, "LINE_SPACING", AlertLineSpacings.Name(LineSpacing));
			if (!FlashChanges)
				XmlHelper.SetProperty(node, "FLASH_CHANGES", false.ToString());
			if (StripedRows)
				XmlHelper.SetProperty(node, "STRIPED_ROWS", true.ToString());
			if (!string.IsNullOrEmpty(WholeRowColumn))
				XmlHelper.SetProperty(node, "WHOLE_ROW_COLUMN", WholeRowColumn);
			if (RowMode == RowColorMode.Custom)
			{
				XmlHelper.SetProperty(node, "BULLISH_FG", RowCustom.BullishFg);
				XmlHelper.SetProperty(node, "BULLISH_BG", RowCustom.BullishBg);
				XmlHelper.SetProperty(node, "BEARISH_FG", RowCustom.BearishFg);
				XmlHelper.SetProperty(node, "BEARISH_BG", RowCustom.BearishBg);
				XmlHelper.SetProperty(node, "NEUTRAL_FG", RowCustom.NeutralFg);
				XmlHelper.SetProperty(node, "NEUTRAL_BG", RowCustom.NeutralBg);
			}
			foreach (var column in Columns)
			{
				XmlNode columnNode = XmlHelper.NewNode(node, "COLUMN");
				XmlHelper.SetProperty(columnNode, "CODE", column.Key);
				XmlHelper.SetProperty(columnNode, "MODE", column.Value.Mode.ToString());
				// A Custom column saves its own gradient and no Low, Mid or High.
				if (column.Value.Mode == ColumnColorMode.Custom)
					column.Value.Custom.Save(columnNode);
				else
				{
					XmlHelper.SetProperty(columnNode, "LOW", column.Value.Low);
					XmlHelper.SetProperty(columnNode, "MID", column.Value.Mid);
					XmlHelper.SetProperty(columnNode, "HIGH", column.Value.High);
					if (column.Value.Mode == ColumnColorMode.Blue)
						XmlHelper.SetProperty(columnNode, "THRESHOLDS", string.Join(",",
							column.Value.Thresholds.Select(v => v.ToString("R", CultureInfo.InvariantCulture))));
				}
			}
		}

		/// <summary>
		/// The saved thresholds, or, for a setting saved before they existed, the
		/// classic thresholds scaled by the saved middle value.
		/// </summary>
		static double[] ReadThresholds(string saved, double legacyScale)
		{
			if (!string.IsNullOrEmpty(saved))
			{
				double[] thresholds = saved.Split(',').Select(s =>
				{
					double value;
					return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
						? value : double.NaN;
				}).ToArray();
				if (ColoringRules.ValidThresholds(thresholds))
					return thresholds;
			}
			// A missing or non-positive middle value scales by 1, so the classic thresholds come
			// back unchanged. Example: a saved MID of 100 gives 0, 100, 300, 1000, 10000.
			double scale = legacyScale > 0 ? legacyScale : 1;
			return ColoringRules.DefaultBlueThresholds.Select(v => v * scale).ToArray();
		}

		public static AlertColorSettings Load(XmlNode description)
		{
			var settings = new AlertColorSettings();
			XmlNode node = XmlHelper.Node(description, "ALERT_COLORS");
			if (node == null)
				return settings;
			// Chosen marks that settings were found in the file; it stays false when the node is
			// absent.
			settings.Chosen = true;
			PositionRangeStyle positionStyle;
			if (Enum.TryParse(XmlHelper.Property(node, "POSITION_STYLE", "Classic"), out positionStyle))
				settings.PositionStyle = positionStyle;
			settings.NewRowCue = AlertNewRowCues.Parse(XmlHelper.Property(node, "NEW_ROW_CUE", ""));
			settings.LineSpacing = AlertLineSpacings.Parse(XmlHelper.Property(node, "LINE_SPACING", ""));
			settings.FlashChanges = XmlHelper.Property(node, "FLASH_CHANGES", true);
			settings.StripedRows = XmlHelper.Property(node, "STRIPED_ROWS", false);
			string wholeRowColumn = XmlHelper.Property(node, "WHOLE_ROW_COLUMN", (string)null);
			settings.WholeRowColumn = string.IsNullOrWhiteSpace(wholeRowColumn) ? null : wholeRowColumn;
			RowColorMode rowMode;
			if (Enum.TryParse(XmlHelper.Property(node, "ROWS", "Subtle"), out rowMode))
				settings.RowMode = rowMode;
			// Custom row colors are always read, falling back to the classic colors, even when the
			// row mode is not Custom.
			RowColors custom = RowColors.Classic;
			custom.BullishFg = XmlHelper.Property(node, "BULLISH_FG", custom.BullishFg);
			custom.BullishBg = XmlHelper.Property(node, "BULLISH_BG", custom.BullishBg);
			custom.BearishFg = XmlHelper.Property(node, "BEARISH_FG", custom.BearishFg);
			custom.BearishBg = XmlHelper.Property(node, "BEARISH_BG", custom.BearishBg);
			custom.NeutralFg = XmlHelper.Property(node, "NEUTRAL_FG", custom.NeutralFg);
			custom.NeutralBg = XmlHelper.Property(node, "NEUTRAL_BG", custom.NeutralBg);
			settings.RowCustom = custom;
			foreach (XmlElement columnNode in XmlHelper.Enum(node))
			{
				if (columnNode.LocalName != "COLUMN")
					continue;
				string code = XmlHelper.Property(columnNode, "CODE", (string)null);
				ColumnColorMode mode;
				// Entries with no code or an unreadable mode are skipped; a later entry with the
				// same code replaces an earlier one.
				if (string.IsNullOrEmpty(code)
					|| !Enum.TryParse(XmlHelper.Property(columnNode, "MODE", "None"), out mode))
					continue;
				double low = XmlHelper.Property(columnNode, "LOW", 0.0);
				double mid = XmlHelper.Property(columnNode, "MID", 0.0);
				double high = XmlHelper.Property(columnNode, "HIGH", 0.0);
				switch (mode)
				{
					case ColumnColorMode.Heat:
						settings.Columns[code] = ColumnColoring.Heat(low, mid, high);
						break;
					case ColumnColorMode.Blue:
						settings.Columns[code] = ColumnColoring.Blue(ReadThresholds(
							XmlHelper.Property(columnNode, "THRESHOLDS", (string)null), mid));
						break;
					case ColumnColorMode.RedGreen:
						settings.Columns[code] = ColumnColoring.RedGreen(low, mid, high);
						break;
					case ColumnColorMode.Custom:
						var gradient = new GradientInfo(columnNode);
						// An empty custom gradient is dropped, so that column goes uncolored.
						if (!gradient.Empty())
							settings.Columns[code] = ColumnColoring.FromGradient(gradient);
						break;
				}
			}
			return settings;
		}
	}
}
