/*
 * Describes one chart indicator: its formula, names, colors, gradient bounds, parameters and child
 * indicators, plus the chart objects it is drawn with once placed. Definitions arrive two ways:
 * RestoreFromServer reads lowercase attributes whose names carry a numeric suffix, and Restore
 * reads the uppercase layout properties that SaveLayout writes, including a PARAMETERS list.
 * DeepCopy clones a definition, copying children and parameters recursively. The Resolved methods
 * substitute bracketed parameter ids in the code and names with formatted values, taking the
 * parameters from Parent when Parent has any.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;
namespace CyleNia.TIProGUI.Charting {
	[System.Diagnostics.DebuggerDisplay("TiqColumn: {DisplayName} {Id} {ParentId}")]
	public class TiqColumn {
		/// <summary>
		/// Chart objects the column is drawn with; SaveLayout stores only the ChartArea name, and
		/// DeepCopy shares ChartArea but leaves Series unset.
		/// </summary>
		public Series Series { get; set; }

		public ChartArea ChartArea { get; set; }

		/// <summary>
		/// Target area by name: RestoreFromServer sets it from PrefersOwnPane, Restore reads it
		/// from CHART_AREA_NAME.
		/// </summary>
		public String ChartAreaName { get; set; }

		/// <summary>
		/// May hold placeholders like [5] that ResolvedReferenceName replaces with parameter
		/// values.
		/// </summary>
		public String ReferenceName { get; set; } = "";

		/// <summary>
		/// Formula text, read from the formula attribute or the CODE property; ResolvedCode fills
		/// its bracketed parameter placeholders.
		/// </summary>
		public String Code { get; set; }

		/// <summary>
		/// Both restore paths leave it unchanged when the stored time_t value is zero or missing.
		/// </summary>
		public DateTime? AnchorTime { get; set; }

		public String DisplayName { get; set; }

		public String AbbreviatedName { get; set; }

		/// <summary>
		/// True if the column is something that can be displayed on a chart.
		/// Most columns are chartable.
		/// The column might still need a symbol or something to actually be displayed.
		/// Also, some columns might be parameters, and might not ever be displayed directly on a chart.
		/// (The might not be displayable by their very name.)
		/// </summary>
		public Boolean Chartable { get; set; } = true;

		/// <summary>
		/// Does this indicator prefer to have its own subchart?
		/// Or should it be allowed in the main chart?
		/// </summary>
		public Boolean PrefersOwnPane { get; set; } = true;

		/// <summary>
		/// Both restore paths set -1 when no id is present.
		/// </summary>
		public Int32 Id { get; set; }

		/// <summary>
		/// Left null unless the source gives a parent id; SaveLayout writes it only when set.
		/// </summary>
		public Int32? ParentId { get; set; }

		public IndicatorColorType ColorType { get; set; }

		public IndicatorType IndicatorType { get; set; }

		public Color Color { get; set; } = Color.Green;

		public Color UpColor { get; set; } = Color.Green;

		public Color DownColor { get; set; } = Color.Red;

		public Color TopColor { get; set; } = Color.Green;

		public Color BottomColor { get; set; } = Color.White;

		public Double TopGradientValue { get; set; } = 100;

		public Double BottomGradientValue { get; set; }

		public Boolean OwnScale { get; set; }

		public Boolean ShowInStatusLine { get; set; } = true;

		/// <summary>
		/// Its parameters, when it has any, replace this column's own in the Resolved methods;
		/// DeepCopy shares the reference.
		/// </summary>
		public TiqColumn Parent { get; set; }

		/// <summary>
		/// Hierarchical grouping such as:
		/// main.interval.simple-moving-average.interval-minutes.1
		/// </summary>
		public String Category { get; set; }

		public List<IndicatorParameter> Parameters { get; set; } = new List<IndicatorParameter>();

		public String Format { get; set; }

		/// <summary>
		/// SaveLayout and Restore do not touch this list; DeepCopy copies each child recursively.
		/// </summary>
		public List<TiqColumn> ChildIndicators { get; set; } = new List<TiqColumn>();

		/// <summary>
		/// so we can create a helper based on an arbitrary definition we save /
		/// restore from layouts, between charts
		/// </summary>
		public String HelperId { get; set; } = "";

		public Boolean DoUpdate { get; set; }

		/// <summary>
		/// Writes each persisted field as a property of the node, plus one PARAMETER child per
		/// parameter under a new PARAMETERS node; Restore reads the same names back. HelperId,
		/// Chartable, PrefersOwnPane and ChildIndicators are not written.
		/// </summary>
		public void SaveLayout(XmlNode indicatorNode) {
			XmlHelper.SetProperty(indicatorNode, "REFERENCE_NAME", ReferenceName);
			XmlHelper.SetProperty(indicatorNode, "DISPLAY_NAME", DisplayName);
			XmlHelper.SetProperty(indicatorNode, "ABBREVIATED_NAME", AbbreviatedName);
			XmlHelper.SetProperty(indicatorNode, "CODE", Code);
			if (AnchorTime.HasValue) {
				// Stored as time_t; Restore reads it back as a Double and truncates it to long.
				XmlHelper.SetProperty(indicatorNode, "ANCHOR_TIME", ServerFormats.ToTimeT(AnchorTime.Value));
			}
			if (ChartArea != null) {
				XmlHelper.SetProperty(indicatorNode, "CHART_AREA_NAME", ChartArea.Name);
			}
			XmlHelper.SetProperty(indicatorNode, "INDICATOR_TYPE", IndicatorType);
			XmlHelper.SetProperty(indicatorNode, "FORMAT", Format);
			XmlHelper.SetProperty(indicatorNode, "COLOR_TYPE", ColorType);
			XmlHelper.SetProperty(indicatorNode, "COLOR", Color);
			XmlHelper.SetProperty(indicatorNode, "UP_COLOR", UpColor);
			XmlHelper.SetProperty(indicatorNode, "DOWN_COLOR", DownColor);
			XmlHelper.SetProperty(indicatorNode, "TOP_COLOR", TopColor);
			XmlHelper.SetProperty(indicatorNode, "BOTTOM_COLOR", BottomColor);
			XmlHelper.SetProperty(indicatorNode, "TOP_GRADIENT_VALUE", TopGradientValue);
			XmlHelper.SetProperty(indicatorNode, "BOTTOM_GRADIENT_VALUE", BottomGradientValue);
			XmlHelper.SetProperty(indicatorNode, "USES_OWN_SCALE", OwnScale);
			XmlHelper.SetProperty(indicatorNode, "SHOW_IN_STATUS_LINE", ShowInStatusLine);
			XmlHelper.SetProperty(indicatorNode, "CATEGORY", Category);
			if (ParentId.HasValue) {
				// Written as a nullable Double; Restore reads PARENT_ID as an Int32 and keeps it
				// only when above zero.
				XmlHelper.SetProperty(indicatorNode, "PARENT_ID", (double?)ParentId);
			}
			XmlHelper.SetProperty(indicatorNode, "ID", Id);
			XmlNode paramList = XmlHelper.NewNode(indicatorNode, "PARAMETERS");
			foreach (IndicatorParameter param in Parameters) {
				XmlNode paramNode = XmlHelper.NewNode(paramList, "PARAMETER");
				param.SaveLayout(paramNode);
			}
		}

		/// <summary>
		/// The index is appended to every attribute name, so one node can describe several columns:
		/// index 3 reads id3, name3, formula3 and so on. Parameters are not read here.
		/// </summary>
		public void RestoreFromServer(XmlNode indicatorNode, int index) {
			String suffix = index.ToString();
			Id = XmlHelper.Property(indicatorNode, "id" + suffix, -1);
			ReferenceName = XmlHelper.Property(indicatorNode, "reference_name" + suffix, "");
			DisplayName = XmlHelper.Property(indicatorNode, "name" + suffix, "");
			AbbreviatedName = XmlHelper.Property(indicatorNode, "abbreviated_name" + suffix, "");
			long anchorTime = XmlHelper.Property(indicatorNode, "anchor_time" + suffix, 0);
			if (anchorTime > 0) {
				AnchorTime = ServerFormats.FromTimeT(anchorTime);
			}
			Code = XmlHelper.Property(indicatorNode, "formula" + suffix, "");
			Category = XmlHelper.Property(indicatorNode, "category" + suffix, "");
			PrefersOwnPane = XmlHelper.Property(indicatorNode, "requires_own_pane" + suffix, true);
			// A column that prefers its own pane gets an empty area name; otherwise it is placed
			// in the main chart area.
			ChartAreaName = PrefersOwnPane ? "" : Charts.MAIN_CHARTAREA_NAME;
			Format = XmlHelper.Property(indicatorNode, "format" + suffix, "");
			Chartable = XmlHelper.Property(indicatorNode, "chartable" + suffix, true);
			ColorType = XmlHelper.PropertyEnum(indicatorNode, "color_type" + suffix, IndicatorColorType.One);
			IndicatorType = XmlHelper.PropertyEnum(indicatorNode, "column_type" + suffix, IndicatorType.Line);
			Color = XmlHelper.Property(indicatorNode, "one_color" + suffix, Color.Blue);
			UpColor = XmlHelper.Property(indicatorNode, "up_color" + suffix, Color.Black);
			DownColor = XmlHelper.Property(indicatorNode, "down_color" + suffix, Color.Black);
			TopColor = XmlHelper.Property(indicatorNode, "top_color" + suffix, Color.Green);
			// A fully transparent stored color (alpha 0) is replaced by green; the bottom color
			// below gets the same treatment with white.
			if (TopColor.A == 0) {
				TopColor = Color.Green;
			}
			BottomColor = XmlHelper.Property(indicatorNode, "bottom_color" + suffix, Color.White);
			if (BottomColor.A == 0) {
				BottomColor = Color.White;
			}
			TopGradientValue = XmlHelper.Property(indicatorNode, "top_value" + suffix, 100.0);
			BottomGradientValue = XmlHelper.Property(indicatorNode, "bottom_value" + suffix, 0.0);
			// Here any id from 0 up is accepted, whereas Restore accepts only ids above 0.
			int parentId = XmlHelper.Property(indicatorNode, "parent_id" + suffix, -1);
			if (parentId > -1) {
				ParentId = parentId;
			}
			// No own-scale value is read from the server node, so it is reset to false.
			OwnScale = false;
		}

		/// <summary>
		/// Value fields are copied; Parent and ChartArea remain shared references; children and
		/// parameters are copied recursively through their own DeepCopy; Series is left null.
		/// </summary>
		public TiqColumn DeepCopy() {
			TiqColumn result = new TiqColumn {
				ReferenceName = ReferenceName,
				DisplayName = DisplayName,
				AbbreviatedName = AbbreviatedName,
				Code = Code,
				Format = Format,
				AnchorTime = AnchorTime,
				ChartAreaName = ChartAreaName,
				ColorType = ColorType,
				IndicatorType = IndicatorType,
				Color = Color,
				UpColor = UpColor,
				DownColor = DownColor,
				TopColor = TopColor,
				BottomColor = BottomColor,
				TopGradientValue = TopGradientValue,
				BottomGradientValue = BottomGradientValue,
				OwnScale = OwnScale,
				ShowInStatusLine = ShowInStatusLine,
				Category = Category,
				HelperId = HelperId,
				ParentId = ParentId,
				Id = Id,
				DoUpdate = DoUpdate,
				Parent = Parent,
				ChartArea = ChartArea,
				Chartable = Chartable,
				PrefersOwnPane = PrefersOwnPane
			};
			foreach (TiqColumn child in ChildIndicators) {
				result.ChildIndicators.Add(child.DeepCopy());
			}
			foreach (IndicatorParameter param in Parameters) {
				result.Parameters.Add(param.DeepCopy());
			}
			return result;
		}

		/// <summary>
		/// Defaults differ from RestoreFromServer in places, for example FORMAT falls back to "2"
		/// here. Restored parameters are appended to the existing Parameters list.
		/// </summary>
		public void Restore(XmlNode indicatorNode) {
			ReferenceName = XmlHelper.Property(indicatorNode, "REFERENCE_NAME", "");
			DisplayName = XmlHelper.Property(indicatorNode, "DISPLAY_NAME", "");
			AbbreviatedName = XmlHelper.Property(indicatorNode, "ABBREVIATED_NAME", "");
			Code = XmlHelper.Property(indicatorNode, "CODE", "");
			ChartAreaName = XmlHelper.Property(indicatorNode, "CHART_AREA_NAME", "");
			Format = XmlHelper.Property(indicatorNode, "FORMAT", "2");
			long anchorTime = (long)XmlHelper.Property(indicatorNode, "ANCHOR_TIME", 0.0);
			if (anchorTime > 0) {
				AnchorTime = ServerFormats.FromTimeT(anchorTime);
			}
			ColorType = XmlHelper.PropertyEnum(indicatorNode, "COLOR_TYPE", IndicatorColorType.One);
			IndicatorType = XmlHelper.PropertyEnum(indicatorNode, "INDICATOR_TYPE", IndicatorType.Line);
			Color = XmlHelper.Property(indicatorNode, "COLOR", Color.Blue);
			UpColor = XmlHelper.Property(indicatorNode, "UP_COLOR", Color.Black);
			DownColor = XmlHelper.Property(indicatorNode, "DOWN_COLOR", Color.Black);
			TopColor = XmlHelper.Property(indicatorNode, "TOP_COLOR", Color.Green);
			if (TopColor.A == 0) {
				TopColor = Color.Green;
			}
			BottomColor = XmlHelper.Property(indicatorNode, "BOTTOM_COLOR", Color.White);
			if (BottomColor.A == 0) {
				BottomColor = Color.White;
			}
			TopGradientValue = XmlHelper.Property(indicatorNode, "TOP_GRADIENT_VALUE", 100.0);
			BottomGradientValue = XmlHelper.Property(indicatorNode, "BOTTOM_GRADIENT_VALUE", 0.0);
			int parentId = XmlHelper.Property(indicatorNode, "PARENT_ID", -1);
			if (parentId > 0) {
				ParentId = parentId;
			}
			OwnScale = XmlHelper.Property(indicatorNode, "USES_OWN_SCALE", false);
			ShowInStatusLine = XmlHelper.Property(indicatorNode, "SHOW_IN_STATUS_LINE", true);
			Category = XmlHelper.Property(indicatorNode, "CATEGORY", "");
			Id = XmlHelper.Property(indicatorNode, "ID", -1);
			XmlNode paramList = XmlHelper.Node(indicatorNode, "PARAMETERS");
			if (paramList == null) return; //not everything has params specified, wiping out defaults in anything else
			foreach (XmlNode expected in paramList.ChildNodes) {
				IndicatorParameter param = new IndicatorParameter();
				param.Restore(expected);
				Parameters.Add(param);
			}
		}

		/// <summary>
		/// Applies Resolve once per parameter in order; for example, ReferenceName "SMA [2]" with a
		/// parameter whose ReferenceId is 2, Value 20 and Format 0 becomes "SMA 20".
		/// </summary>
		public String ResolvedReferenceName() {
			String result = ReferenceName;
			List<IndicatorParameter> paramsSource = GetParameters();
			foreach (IndicatorParameter param in paramsSource.ToList()) {
				result = Resolve(result, param);
			}
			return result;
		}

		/// <summary>
		/// Uses Parent's own list when Parent has parameters, otherwise a copy of this column's
		/// list; callers copy it again before iterating.
		/// </summary>
		private List<IndicatorParameter> GetParameters() {
			List<IndicatorParameter> paramsSource = Parameters.ToList();
			if (Parent != null && Parent.Parameters.Count > 0) {
				paramsSource = Parent.Parameters;
			}
			return paramsSource;
		}

		public String ResolvedCode() {
			String result = Code;
			List<IndicatorParameter> paramsSource = GetParameters();
			foreach (IndicatorParameter param in paramsSource.ToList()) {
				result = Resolve(result, param);
			}
			return result;
		}

		public String ResolvedAbbreviatedName() {
			String result = AbbreviatedName;
			List<IndicatorParameter> paramsSource = GetParameters();
			foreach (IndicatorParameter param in paramsSource.ToList()) {
				result = Resolve(result, param);
			}
			return result;
		}

		/// <summary>
		/// Replaces every occurrence of [ReferenceId] with the value in invariant N format, so
		/// Value 1234.5 with Format 1 gives "1,234.5"; placeholders with no matching parameter stay
		/// as they are.
		/// </summary>
		private String Resolve(String rawCode, IndicatorParameter parameter) {
			String replaceMe = "[" + parameter.ReferenceId + "]";
			return rawCode.Replace(replaceMe, parameter.Value.ToString("N" + parameter.Format, CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Returns null unless the color type is Gradient; otherwise a two-stop gradient with
		/// TopColor at TopGradientValue and BottomColor at BottomGradientValue (100 and 0 by
		/// default).
		/// </summary>
		public GradientInfo GetGradientInfo() {
			GradientInfo gradientInfo = null;
			if (ColorType == IndicatorColorType.Gradient) {
				gradientInfo = new GradientInfo();
				gradientInfo.Add(TopGradientValue, TopColor);
				gradientInfo.Add(BottomGradientValue, BottomColor);
			}
			return gradientInfo;
		}
	}
}
