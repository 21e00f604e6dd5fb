/*
 * Describes how a data column is shown, as an attribute: labels, format and units, text or hidden
 * flags, default visibility, live updating and three optional color bounds. Unset bounds stay at
 * positive infinity, and GradientDefinition turns a full set of bounds into a color map keyed by
 * value.
 */
namespace CyleNia.TIProGUI
{

    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public class ColumnInfoAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Format { get; set; }
        public string Units { get; set; }
        public string SizeHint { get; set; }

        /// <summary>
        /// Columns count as text fields unless the attribute turns this off.
        /// </summary>
        private bool _textField = true;
        public bool TextField { get {


                return _textField; } set { _textField = value; } }

        bool _ignore;
        public bool Ignore { get { return _ignore; } set { _ignore = value; } }

        /// <summary>
        /// Columns start visible unless the attribute sets this to false.
        /// </summary>
        private bool _defaultVisible = true;
        public bool DefaultVisible { get { return _defaultVisible; } set { _defaultVisible = value; } }

        /// <summary>
        /// PositiveInfinity means unset. A gradient exists only when all three bounds are set.
        /// </summary>
        private double _minForColor = Double.PositiveInfinity;
        public double MinForColor { get { return _minForColor; } set { _minForColor = value;  } }
        private double _midForColor = Double.PositiveInfinity;
        public double MidForColor { get { return _midForColor; } set { _midForColor = value; } }
        private double _maxForColor = Double.PositiveInfinity;
        public double MaxForColor { get { return _maxForColor; } set { _maxForColor = value; } }

        public bool _realTimeUpdates = false;
        public bool RealTimeUpdates { get { return _realTimeUpdates; } set { _realTimeUpdates = value; } }

        /// <summary>
        /// Returns a new map on each read. It is empty unless all bounds are set, and adding throws
        /// if two bounds are equal.
        /// </summary>
        public Dictionary<double, Color> GradientDefinition
        {
            get
            {
                Dictionary<double, Color> retValue = new Dictionary<double, Color>();
                // For example, bounds 0, 50 and 100 map 0 to red, 50 to white and 100 to green,
                // while any bound left at infinity yields an empty map.
                if (MinForColor != Double.PositiveInfinity && MidForColor != Double.PositiveInfinity && MaxForColor != Double.PositiveInfinity)
                {
                    retValue.Add(MinForColor, Color.Red);
                    retValue.Add(MidForColor, Color.White);
                    retValue.Add(MaxForColor, Color.Green);
                }
                return retValue;
            }
        }
    }
}
