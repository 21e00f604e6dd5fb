/*
 * Holds one price bar (a date, high, low, open and close prices, and a volume) and keeps a
 * formatted date string in step with it. The Date and DateTimeFormat setters both rebuild the
 * display string, so changing either updates it. Bars are built either from explicit prices or
 * from an XML node through Restore, and Save writes the date and four prices back as properties of
 * a node. The colour methods classify the bar as up, down or flat by comparing close with open.
 */
using System;
using System.Drawing;
using System.Xml;

namespace CyleNia.TIProGUI
{
    public class Bar
    {
        public static readonly Color FADED_RED = System.Drawing.Color.FromArgb( 192, 128, 128 );
        public static readonly Color FADED_GREEN = System.Drawing.Color.FromArgb( 128, 192, 128 );
        public static readonly Color FADED_BLACK = System.Drawing.Color.FromArgb( 128, 128, 128 );

        public DateTime Date
        {
            get { return _date; }
            set
            {
                _date = value;
                _displayDate = _date.ToString( _dateTimeFormat );
            }
        }
        DateTime _date;

        /// <summary>
        /// Slot order is high, low, close, open; the four price properties index into it by those
        /// positions.
        /// </summary>
        public double[] Values;

        public int Volume;

        public string DateTimeFormat
        {
            get { return _dateTimeFormat; }
            set
            {
                _dateTimeFormat = value;
                _displayDate = Date.ToString(_dateTimeFormat);
            }
        }
            
        /// <summary>
        /// The field initializer runs before any constructor body, so a Date set in a constructor
        /// is formatted with this default.
        /// </summary>
        string _dateTimeFormat = "MMM d, yyyy";

        public string DisplayDate
        {
            get { return _displayDate; }
            // A value set here lasts only until Date or DateTimeFormat is next assigned, which
            // overwrites it.
            set { _displayDate = value; }
        }

        string _displayDate;

        public Bar( DateTime date, double high, double low, double open, double close, int volume = 0 )
        {
            Date = date;
            // Close goes before open here to match the property indexes.
            Values = new double[]{ high, low, close, open};
            Volume = volume;
        }

        public Bar(XmlNode definition)
        {
            // The array must exist before Restore, because the price setters write into it.
            Values = new double[4];
            Restore( definition );
        }

        public double High
        {
            get { return Values[0]; }
            set { Values[0] = value; }
        }

        public double Low
        {
            get { return Values[1]; }
            set { Values[1] = value; }
        }

        public double Close
        {
            get { return Values[2]; }
            set { Values[2] = value; }
        }

        public double Open
        {
            get { return Values[3]; }
            set { Values[3] = value; }
        }

        public Color Color()
        {
            return Color( System.Drawing.Color.Green, System.Drawing.Color.Red, System.Drawing.Color.Black );
        }

        public Color FadedColor()
        {
            return Color( FADED_GREEN, FADED_RED, FADED_BLACK );
        }

        /// <summary>
        /// For example, open 10 and close 12 give up; equal prices give flat.
        /// </summary>
        public Color Color(Color up, Color down, Color flat)
        {
            double open = Open;
            double close = Close;
            if ( close > open )
                return up;
            if ( close < open )
                return down;
            return flat;
        }

        public void Restore(XmlNode definition)
        {
            string d = XML.XmlHelper.Property( definition, "DATETIME", "" );
            DateTime dt;
            // An empty or unparsable DATETIME leaves Date unchanged and DisplayDate unset.
            if ( "" != d && DateTime.TryParse( d, out dt ) )
                Date = dt;
            Open = XML.XmlHelper.Property( definition, "OPEN", 0.0 );
            High = XML.XmlHelper.Property( definition, "HIGH", 0.0);
            Low = XML.XmlHelper.Property( definition, "LOW", 0.0 );
            Close = XML.XmlHelper.Property( definition, "CLOSE", 0.0 );
        }

        public void Save(XmlNode parent)
        {
            XML.XmlHelper.SetProperty( parent, "DATETIME", Date );
            XML.XmlHelper.SetProperty( parent, "OPEN", Open );
            XML.XmlHelper.SetProperty( parent, "HIGH", High );
            XML.XmlHelper.SetProperty( parent, "LOW", Low );
            XML.XmlHelper.SetProperty( parent, "CLOSE", Close );
        }
    }
}
