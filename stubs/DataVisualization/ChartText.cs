// Stand-in for the text the WinForms Chart of System.Windows.Forms.DataVisualization.Charting draws (part of the
// Chart stand-in, see Chart.cs), plainly: each shown axis' labels (the points' AxisLabel texts, else values at a
// round interval in LabelStyle.Format) and its Title, and each enabled legend's entries (a colour mark and the
// series' LegendText, else its name) at the top right of its docked area's plot, else of the chart.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public partial class Chart
    {
        private static readonly Font LegendFont = new Font("Microsoft Sans Serif", 8f);

        /// <summary>The labels and title of a shown axis, outside the plot on the axis' side (X below, X2 above, Y left, Y2 right).</summary>
        private static void DrawAxisText(Graphics g, ChartArea area, Axis axis, RectangleF plot)
        {
            if (!area.IsShown(axis))
                return;
            bool horizontal = axis.IsHorizontal;
            bool near = axis.AxisName == AxisName.X || axis.AxisName == AxisName.Y;
            Font font = axis.LabelStyle.Font;
            float extent = 0;
            if (axis.LabelStyle.Enabled)
            {
                Func<double, float> toPixel = axis.Mapper();
                float free = float.NegativeInfinity;
                using (SolidBrush brush = new SolidBrush(axis.LabelStyle.ForeColor))
                    foreach (KeyValuePair<double, string> label in Labels(area, axis))
                    {
                        SizeF size = g.MeasureString(label.Value, font);
                        float at = toPixel(label.Key);
                        // Horizontal labels that would overlap the previous one are skipped here.
                        // By default the WinForms Chart instead auto-fits its labels by shrinking
                        // the font, staggering or rotating them.
                        if (horizontal ? at < plot.Left - 1 || at > plot.Right + 1 || at - size.Width / 2 < free : at < plot.Top - 1 || at > plot.Bottom + 1)
                            continue;
                        if (horizontal)
                        {
                            free = at + size.Width / 2 + 4;
                            g.DrawString(label.Value, font, brush, at - size.Width / 2, near ? plot.Bottom + 2 : plot.Top - 2 - size.Height);
                        }
                        else
                            g.DrawString(label.Value, font, brush, near ? plot.Left - 3 - size.Width : plot.Right + 3, at - size.Height / 2);
                        extent = Math.Max(extent, horizontal ? size.Height : size.Width);
                    }
            }
            if (string.IsNullOrEmpty(axis.Title))
                return;
            // The title is measured and drawn in the axis' label font, whereas the WinForms Axis
            // draws it in its own TitleFont.
            SizeF title = g.MeasureString(axis.Title, font);
            using (SolidBrush brush = new SolidBrush(axis.TitleForeColor))
            {
                if (horizontal)
                {
                    g.DrawString(axis.Title, font, brush, plot.Left + (plot.Width - title.Width) / 2,
                        near ? plot.Bottom + 3 + extent : plot.Top - 3 - extent - title.Height);
                    return;
                }
                System.Drawing.Drawing2D.GraphicsState state = g.Save();
                g.TranslateTransform(near ? plot.Left - 5 - extent - title.Height / 2 : plot.Right + 5 + extent + title.Height / 2, plot.Top + plot.Height / 2);
                g.RotateTransform(near ? -90 : 90);
                g.DrawString(axis.Title, font, brush, -title.Width / 2, -title.Height / 2);
                g.Restore(state);
            }
        }

        /// <summary>Value and text of each label: the AxisLabel of the axis' points when any has one, else round values over the view.</summary>
        private static List<KeyValuePair<double, string>> Labels(ChartArea area, Axis axis)
        {
            bool secondary = axis.AxisName == AxisName.X2 || axis.AxisName == AxisName.Y2;
            List<Series> onAxis = area.ShownSeries().Where(s => (axis.IsHorizontal ? s.XAxisType : s.YAxisType) == (secondary ? AxisType.Secondary : AxisType.Primary)).ToList();
            List<KeyValuePair<double, string>> labels = new List<KeyValuePair<double, string>>();
            if (axis.IsHorizontal)
                foreach (Series series in onAxis)
                {
                    bool indexed = series.IsIndexed;
                    for (int i = 0; i < series.Points.Count; i++)
                        if (!string.IsNullOrEmpty(series.Points[i].AxisLabel))
                            labels.Add(new KeyValuePair<double, string>(indexed ? i + 1 : series.Points[i].XValue, series.Points[i].AxisLabel));
                }
            if (labels.Count > 0)
                return labels.GroupBy(label => label.Key).Select(same => same.First()).OrderBy(label => label.Key).ToList();
            double min = axis.ScaleView.ViewMinimum;
            double max = axis.ScaleView.ViewMaximum;
            if (double.IsNaN(min) || double.IsNaN(max) || max <= min)
                return labels;
            double step = axis.LabelStyle.Interval > 0 ? axis.LabelStyle.Interval : axis.Interval > 0 ? axis.Interval : RoundStep((max - min) / 5);
            bool dates = onAxis.Any(s => (axis.IsHorizontal ? s.XValueType : s.YValueType) != ChartValueType.Auto && (axis.IsHorizontal ? s.XValueType : s.YValueType) != ChartValueType.Double);
            for (double value = Math.Ceiling(min / step - 1e-9) * step; value <= max + step * 1e-9 && labels.Count < 50; value += step)
                labels.Add(new KeyValuePair<double, string>(value, Text(Math.Round(value, 10), axis.LabelStyle.Format, dates)));
            return labels;
        }

        /// <summary>1, 2 or 5 times a power of ten, at least the given step.</summary>
        private static double RoundStep(double step)
        {
            double power = Math.Pow(10, Math.Floor(Math.Log10(step)));
            double times = step / power;
            return (times <= 1 ? 1 : times <= 2 ? 2 : times <= 5 ? 5 : 10) * power;
        }

        private static string Text(double value, string format, bool date)
        {
            if (date && value > -657435 && value < 2958466)
            {
                DateTime time = DateTime.FromOADate(value);
                return !string.IsNullOrEmpty(format) ? time.ToString(format) : time.TimeOfDay == TimeSpan.Zero ? time.ToShortDateString() : time.ToShortTimeString();
            }
            if (string.IsNullOrEmpty(format))
                return value.ToString(CultureInfo.CurrentCulture);
            return format.Contains("{") ? string.Format(format, value) : value.ToString(format);
        }

        /// <summary>Each enabled legend: its series that are on and shown in legends, one line each.</summary>
        private void DrawLegends(Graphics g)
        {
            for (int index = 0; index < Legends.Count; index++)
            {
                Legend legend = Legends[index];
                List<Series> entries = Series.Where(s => s.Enabled && s.IsVisibleInLegend && (s.Legend == legend.Name || (string.IsNullOrEmpty(s.Legend) && index == 0))).ToList();
                if (!legend.Enabled || entries.Count == 0)
                    continue;
                float line = LegendFont.Height + 2;
                float width = entries.Max(s => g.MeasureString(LegendText(s), LegendFont).Width) + 26;
                ChartArea docked = ChartAreas.FindByName(legend.DockedToChartArea);
                RectangleF within = docked != null ? docked.PlotRectangle() : ClientRectangle;
                RectangleF box = new RectangleF(within.Right - width - 4, within.Top + 4, width, line * entries.Count + 4);
                if (legend.BackColor.A > 0)
                    using (SolidBrush back = new SolidBrush(legend.BackColor))
                        g.FillRectangle(back, box);
                using (SolidBrush text = new SolidBrush(legend.ForeColor))
                    for (int i = 0; i < entries.Count; i++)
                    {
                        Series series = entries[i];
                        Color color = series.Color.IsEmpty ? Palette[Series.IndexOf(series) % Palette.Length] : series.Color;
                        float y = box.Top + 2 + i * line;
                        if (series.ChartType == SeriesChartType.Line)
                            using (Pen pen = new Pen(color, Math.Max(2, series.BorderWidth)))
                                g.DrawLine(pen, box.Left + 3, y + line / 2, box.Left + 19, y + line / 2);
                        else
                            using (SolidBrush fill = new SolidBrush(color))
                                g.FillRectangle(fill, box.Left + 5, y + 2, 12, line - 4);
                        g.DrawString(LegendText(series), LegendFont, text, box.Left + 23, y + 1);
                    }
            }
        }

        private static string LegendText(Series series)
        {
            return string.IsNullOrEmpty(series.LegendText) ? series.Name : series.LegendText;
        }
    }
}
