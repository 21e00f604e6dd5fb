/*
 * Lets the user pick where the final bar of a sample stock chart sits within the range of the bars
 * before it, as a percentage tied to the container's min or max text box. The constructor greys
 * out bars outside the last _count, takes the high and low of the window's bars except the final
 * one, and draws the chart once. Text edits move the track bar, the user scrolling the track bar
 * writes a clamped whole number back into the text box, and every track bar value change redraws
 * the chart.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.CBT
{
	[ToolboxItem(false)]
	public partial class PositionInIntradayRange : UserControl, IChild 
	{
		private readonly int _count;
		private readonly int _totalCount;
		private readonly double _shortMin;
		private readonly double _shortMax;
		private readonly IContainer _container;

		private readonly Series _bars;
		private readonly Series _triangleTop;
		private readonly Series _triangleBottom;
		private readonly Series _flatTop;
		private readonly Series _flatBottom;

		private static readonly Color UNUSED_BAR_COLOR = Color.FromArgb(193, 209, 222);

		/// <summary>
		/// True in that time when chart updating is due to text box's text change. This variable is introduced to avoid loop dependency.
		/// </summary>
		private bool _textBoxChangeInProgress;

		string IChild.Name => "Chart";

		Control IChild.Body => this;

		bool IChild.CanShowExample { get { return true; } }

		/// <summary>
		/// Selects the radio button for whichever single bound has a value; with both or neither
		/// set, the current choice stays.
		/// </summary>
		void IChild.OnShow()
		{
			if (_container.MinValue.HasValue && !_container.MaxValue.HasValue)
			{
				minRadioButton.Checked = true;
			}
			else if (_container.MaxValue.HasValue && !_container.MinValue.HasValue)
			{
				maxRadioButton.Checked = true;
			}
		}

		/// <summary>
		/// Registers one control factory per configured code, skipping entries whose VALUE is zero,
		/// missing or negative.
		/// </summary>
		public static void SaveAll()
		{
			foreach (XmlNode node in XmlHelper.Enum(XmlHelper.Node(ConfigDemoUserControl.ConfigDemoXml, "POSITION_IN_INTRADAY_RANGE")))
			{
				string code = XmlHelper.Property(node, "CODE", "");
				int count = XmlHelper.Property(node, "VALUE", 0);
				if (count > 0)
				{
					ConfigDemoUserControl.Add(code, container => new PositionInIntradayRange(container, count));
				}
			}
		}

		public PositionInIntradayRange(IContainer container, int count)
		{
			_container = container;
			_count = count;

			InitializeComponent();

			_bars = chart1.Series["BarsSeries"];
			_triangleTop = chart1.Series["TriangleTopSeries"];
			_triangleBottom = chart1.Series["TriangleBottomSeries"];
			_flatTop = chart1.Series["FlatTopSeries"];
			_flatBottom = chart1.Series["FlatBottomSeries"];

			_totalCount = _bars.Points.Count;
			// Bars before the last _count are tinted and their flat lines hidden, so only the
			// window shows the range lines.
			for (int i = 0, j = _totalCount - _count; i < j; ++i)
			{
				_bars.Points[i].Color = UNUSED_BAR_COLOR;
				_flatTop.Points[i].IsEmpty = true;
				_flatBottom.Points[i].IsEmpty = true;
			}
			for (int i = _totalCount - _count; i < _totalCount; ++i)
			{
				_flatTop.Points[i].IsEmpty = false;
				_flatBottom.Points[i].IsEmpty = false;
			}

			double max = double.NegativeInfinity;
			double min = double.PositiveInfinity;
			// Stops one short of the final bar because UpdateChart overwrites that bar. With
			// _count of 1 the loop does not run and the bounds keep their infinite seeds.
			for (int i = _totalCount - _count; i < _totalCount - 1; ++i)
				foreach (double value in _bars.Points[i].YValues)
				{
					max = Math.Max(max, value);
					min = Math.Min(min, value);
				}
			_shortMin = min;
			_shortMax = max;

			UpdateChart();

			container.MinTextBox.TextChanged += MinTextBox_TextChanged;
			container.MaxTextBox.TextChanged += MaxTextBox_TextChanged;
			minPictureBox.Image = (Image)container.ConnectionMaster.ImageCacheManager.GetFilter("Min" + container.InternalCode, false);
			maxPictureBox.Image = (Image)container.ConnectionMaster.ImageCacheManager.GetFilter("Max" + container.InternalCode, false);
		}

		private void MaxTextBox_TextChanged(object sender, EventArgs e)
		{
			if (maxRadioButton.Checked)
				TextBoxTextChanged();
		}

		private void MinTextBox_TextChanged(object sender, EventArgs e)
		{
			if (minRadioButton.Checked)
				TextBoxTextChanged();
		}

		/// <summary>
		/// Values outside 0 to 100 show the warning and leave the track bar where it is.
		/// </summary>
		private void TextBoxTextChanged()
		{
			if (_textBoxChangeInProgress)
			{
				return;
			}

			warningLabel.Visible = false;

			double? value = minRadioButton.Checked ? _container.MinValue : _container.MaxValue;

			if (value != null)
			{
				if ((value.Value < 0) || (value.Value > 100))
				{
					warningLabel.Visible = true;
					return;
				}
				else
				{
					var round = (int)Math.Round(value.Value);
					// The track bar runs from -25 to 125, but scrolling writes only 0 to 100 into
					// the text box. This skip keeps a bar parked past either end from snapping
					// back when that clamped text arrives.
					if (((round != 100) || (trackBar1.Value < 100)) && ((round != 0) || (trackBar1.Value >= 0)))
					{
						_textBoxChangeInProgress = true;
						trackBar1.Value = round;
						_textBoxChangeInProgress = false;
					}
				}
			}
		}

		private void minRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			TextBoxTextChanged();
		}

		private void maxRadioButton_CheckedChanged(object sender, EventArgs e)
		{
			TextBoxTextChanged();
		}

		private void UpdateChart()
		{
			// Maps the percentage onto the window's range: with low 10, high 20 and track bar 50,
			// value is 15; at 125 it is 22.5.
			double value = (trackBar1.Value * (_shortMax - _shortMin)) / 100f + _shortMin;

			// Collapses the final bar to one price, with high, low, open and close all equal.
			_bars.Points[_totalCount - 1].YValues = new[] { value, value, value, value };

			// Widens the flat lines when the value leaves the range, so at 22.5 with high 20 the
			// top line sits at 22.5.
			double topValue = Math.Max(value, _shortMax);
			double bottomValue = Math.Min(value, _shortMin);

			double[] flatTopValues = new double[] { topValue };
			double[] flatBottomValues = new double[] { bottomValue };

			for (int i = _totalCount - _count; i < _totalCount; ++i)
			{
				_flatTop.Points[i].YValues = flatTopValues;
				_flatBottom.Points[i].YValues = flatBottomValues;
			}

			// Each triangle line runs from a range edge at the second-to-last point to the chosen
			// value at the last point.
			_triangleTop.Points[_totalCount - 2].YValues = flatTopValues;
			_triangleBottom.Points[_totalCount - 2].YValues = flatBottomValues;

			var triangleValues = new double[] { value };
			_triangleTop.Points[_totalCount - 1].YValues = triangleValues;
			_triangleBottom.Points[_totalCount - 1].YValues = triangleValues;
		}

		private void trackBar1_Scroll(object sender, EventArgs e)
		{
			var round = trackBar1.Value;
			if (round > 100)
				round = 100;
			else if (round < 0)
				round = 0;

			// The text box change this causes calls TextBoxTextChanged, which sets the track bar
			// to the same value.
			TextBox textBox = minRadioButton.Checked ? _container.MinTextBox : _container.MaxTextBox;
			textBox.Text = round.ToString();
		}

		private void trackBar1_ValueChanged(object sender, EventArgs e)
		{
			UpdateChart();
		}
	}
}
