using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Colours numbers by value: a sorted set of stops, each with the colour just below its value,
    /// the colour exactly at it and the colour just above it. Between two stops the colour blends
    /// from the lower stop's Above to the upper stop's Below; outside the stops it is the first
    /// stop's Below or the last stop's Above.
    /// Saved as one POINT child per stop: &lt;POINT VALUE="5" BELOW=".." AT=".." ABOVE=".."/&gt;,
    /// colours as ARGB numbers.
    /// </summary>
    public class GradientInfo
    {
        public class ColorForPoint
        {
            public Color Below;
            public Color At;
            public Color Above;

            public ColorForPoint(Color below, Color at, Color above)
            {
                Below = below;
                At = at;
                Above = above;
            }
        }

        /// <summary>
        /// The stops by value, lowest first.
        /// </summary>
        public SortedList<double, ColorForPoint> Map { get; private set; }

        public GradientInfo()
        {
            Map = new SortedList<double, ColorForPoint>();
        }

        /// <summary>
        /// Reads the POINT children that Save wrote. A null node gives an empty gradient.
        /// </summary>
        public GradientInfo(XmlNode node) : this()
        {
            foreach (XmlNode point in node.Enum())
            {
                if (point.LocalName != "POINT")
                    continue;
                double value = point.Property("VALUE", double.NaN);
                if (double.IsNaN(value))
                    continue;
                Color at = point.Property("AT", Color.White);
                Add(value, point.Property("BELOW", at), at, point.Property("ABOVE", at));
            }
        }

        /// <summary>
        /// One colour on both sides of the value.
        /// </summary>
        public void Add(double value, Color color)
        {
            Add(value, color, color, color);
        }

        /// <summary>
        /// A stop at a value already present replaces it.
        /// </summary>
        public void Add(double value, Color below, Color at, Color above)
        {
            Map[value] = new ColorForPoint(below, at, above);
        }

        public bool Empty()
        {
            return Map.Count == 0;
        }

        /// <summary>
        /// An empty gradient gives White.
        /// </summary>
        public Color GetColor(double value)
        {
            int count = Map.Count;
            if (0 == count)
                return Color.White;
            IList<double> keys = Map.Keys;
            IList<ColorForPoint> points = Map.Values;
            if (value < keys[0])
                return points[0].Below;
            if (value > keys[count - 1])
                return points[count - 1].Above;
            for (int i = 0; i < count; i++)
            {
                if (value == keys[i])
                    return points[i].At;
                if (value < keys[i + 1])
                {
                    double fraction = (value - keys[i]) / (keys[i + 1] - keys[i]);
                    return Blend(points[i].Above, points[i + 1].Below, fraction);
                }
            }
            return points[count - 1].Above;
        }

        private static Color Blend(Color from, Color to, double fraction)
        {
            return Color.FromArgb(
                Mix(from.A, to.A, fraction),
                Mix(from.R, to.R, fraction),
                Mix(from.G, to.G, fraction),
                Mix(from.B, to.B, fraction));
        }

        private static int Mix(int from, int to, double fraction)
        {
            return (int)Math.Round(from + (to - from) * fraction);
        }

        public GradientInfo DeepCopy()
        {
            GradientInfo result = new GradientInfo();
            foreach (KeyValuePair<double, ColorForPoint> pair in Map)
                result.Add(pair.Key, pair.Value.Below, pair.Value.At, pair.Value.Above);
            return result;
        }

        /// <summary>
        /// Writes the stops as children of node.
        /// </summary>
        public void Save(XmlNode node)
        {
            foreach (KeyValuePair<double, ColorForPoint> pair in Map)
            {
                XmlNode point = node.NewNode("POINT");
                point.SetProperty("VALUE", pair.Key);
                point.SetProperty("BELOW", pair.Value.Below);
                point.SetProperty("AT", pair.Value.At);
                point.SetProperty("ABOVE", pair.Value.Above);
            }
        }

        /// <summary>
        /// Writes the stops into a new child of parent with the given name.
        /// </summary>
        public void SaveAs(XmlNode parent, string name)
        {
            Save(parent.NewNode(name));
        }

        /// <summary>
        /// Black or white, whichever reads better on the given background.
        /// </summary>
        public static Color AltColor(Color background)
        {
            double brightness = 0.299 * background.R + 0.587 * background.G + 0.114 * background.B;
            return brightness < 128 ? Color.White : Color.Black;
        }
    }
}
