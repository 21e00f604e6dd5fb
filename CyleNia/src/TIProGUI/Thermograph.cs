/*
 * Turns a series of doubles into a horizontal colour strip. DrawRectangle builds a three-stop
 * gradient from Max, Mid and Min and their colours. It then picks how many segments fit the
 * rectangle and averages consecutive values down to that many. Finally it fills the segments left
 * to right, giving the first segment the leftover pixels. UpdateMinMaxValues can widen Max and Min
 * from Values before drawing; with no values, the whole rectangle takes the Mid colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class Thermograph
    {
        /// <summary>
        /// Max and Min start at 0, and UpdateMinMaxValues only widens them, so unless they are
        /// preset the range always includes 0.
        /// </summary>
        public double Max { get; set; }

        /// <summary>
        /// Mid is never recomputed from Values.
        /// </summary>
        public double Mid { get; set; }

        public double Min { get; set; }

        public List<double> Values { get; set; }

        public DateTime LastValueApplied { get; set; }

        private Color _maxColor = Color.Green;

        private Color _midColor = Color.White;

        private Color _minColor = Color.Red;
        
        public Color MaxColor
        {
            get
            {
                return _maxColor;
            }
            set
            {
                _maxColor = value;
            }
        }
        public Color MidColor
        {
            get
            {
                return _midColor;
            }
            set
            {
                _midColor = value;
            }
        }
        public Color MinColor
        {
            get
            {
                return _minColor;
            }
            set
            {
                _minColor = value;
            }
        }

        public Thermograph()
        {
        }

        public void DrawRectangle(Rectangle destinationRectangle, Graphics graphics, bool updateMinMax = false)
        {
            if (updateMinMax && Values != null)
            {
                UpdateMinMaxValues();
            }

            // These three value and colour anchors are what GetColor resolves each value against.
            var g = new GradientInfo();
            g.Add(this.Max, this.MaxColor);
            g.Add(this.Mid, this.MidColor);
            g.Add(this.Min, this.MinColor);

            if (Values != null && Values.Count > 0)
            {
                // Example: 50 values in a 100 px rectangle gives 17 segments. Each is 5 px wide,
                // with the remainder of 15 added to the first, so 20 + 16×5 = 100.
                int halfWidth = GetThermoGraphSegmentCount(this.Values.Count, destinationRectangle.Width);
                //make the thermo graph a max width count
                List<double> values = this.GetThermoGraphSegments(this.Values, halfWidth);

                //create the base width
                int segmentWidth = (int)(Math.Floor((double)destinationRectangle.Width / (double)halfWidth));
                //add in the remainder (algo somewhat balanced center)
                int adjustWidth = destinationRectangle.Width % halfWidth;
                int currentSegWidth = segmentWidth + adjustWidth;

                int g3X = 0;
                foreach (double value in values)
                {
                    var segment = new Rectangle(destinationRectangle.X + g3X, destinationRectangle.Y, currentSegWidth, destinationRectangle.Height);
                    Brush brush = new SolidBrush(g.GetColor(value));
                    graphics.FillRectangle(brush, segment);
                    brush.Dispose();
                    g3X += currentSegWidth;
                    // Only the first segment carries the remainder; all later segments use the
                    // base width.
                    currentSegWidth = segmentWidth;
                }
            }
            else
            {
                // With a null or empty Values list, the whole rectangle takes the Mid colour.
                Brush brush = new SolidBrush(g.GetColor(this.Mid));
                graphics.FillRectangle(brush, destinationRectangle);
                brush.Dispose();
            }
        }


        /// <summary>
        /// Each bound only moves outward and is never narrowed. Values must be non-null here;
        /// DrawRectangle checks this before calling.
        /// </summary>
        public void UpdateMinMaxValues()
        {
            foreach (double value in this.Values)
            {
                if (value > this.Max)
                {
                    this.Max = value;
                }

                if (value < this.Min)
                {
                    this.Min = value;
                }
            }
        }

        /// <summary>
        /// When the list already fits, the same list instance is returned unaveraged. Example: 50
        /// values into 17 groups gives countEveryN 2, so the first group averages 50 % 17 + 2 = 18
        /// values and the next 16 groups average 2 each, 17 results in total.
        /// </summary>
        private List<double> GetThermoGraphSegments(List<double> values, int count)
        {
            if (values.Count <= count)
            {
                return values;
            }
            else
            {
                List<double> results = new List<double>();
                //make the thermo graph a max width count
                int countEveryN = (int)(Math.Floor((double)values.Count / (double)count));
                int uiComponentInitialSampleCount = values.Count % count + countEveryN;

                for (int i = 0; i < values.Count; i += uiComponentInitialSampleCount)
                {
                    double avg = values.Skip(i).Take(uiComponentInitialSampleCount).Average();
                    results.Add(avg);

                    // After the first, oversized group, every later group takes countEveryN
                    // values.
                    uiComponentInitialSampleCount = countEveryN;
                }
                return results;
            }
        }

        /// <summary>
        /// Example: width 100 and count 50 gives 2 px, which is below 6. Divisor 2 gives 100/25 =
        /// 4, divisor 3 gives 100/16 = 6, which ends the loop, and Ceiling(100/6.0) returns 17.
        /// </summary>
        private int GetThermoGraphSegmentCount(int count, int width, int minimumWidth = 6)
        {
            try
            {
                //minimum width allocated to draw a segment;
                double segmentWidth = (double)width / (double)count;

                if (segmentWidth >= minimumWidth)
                {
                    return count;
                }
                else
                {
                    int divisibilitySearchResult = 2;

                    while (segmentWidth < minimumWidth)
                    {
                        // Integer division: once count / divisibilitySearchResult reaches 0 this
                        // throws, and the catch below yields a single segment.
                        segmentWidth = width / (count / divisibilitySearchResult);
                        divisibilitySearchResult++;
                    }

                    return (int)Math.Ceiling(width / segmentWidth);
                }
            }
            catch (Exception e)
            {
                e.ToString();
                // Any exception in the search falls back to one segment covering the whole width.
                return 1;
            }
        }
    }
}
