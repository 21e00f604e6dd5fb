// Stand-in for the element base classes and named collections of System.Windows.Forms.DataVisualization.Charting
// (ChartElement, ChartNamedElement, ChartNamedElementCollection and the chart's collections of areas, series,
// legends, annotations and images): real lists that find their items by name.
using System;
using System.Collections.ObjectModel;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>
    /// Element base classes and name-keyed collections for a chart: each insert or replacement sets
    /// the item's OwnerChart to the collection's chart, and removal or clearing resets it to null.
    /// An item with a null or empty name gets the collection's prefix plus a number, starting at
    /// Count + 1 and skipping names in use, so a third series becomes "Series3" unless that name is
    /// taken. Every insert, replacement, removal or clear then calls the chart's Changed.
    /// </summary>
    public abstract class ChartElement : IDisposable
    {
        /// <summary>The chart this element belongs to, set when it is added to one of the chart's collections.</summary>
        internal Chart OwnerChart;

        public object Tag { get; set; }

        public virtual void Dispose()
        {
        }
    }

    public abstract class ChartNamedElement : ChartElement
    {
        public virtual string Name { get; set; } = "";
    }

    public abstract class ChartNamedElementCollection<T> : Collection<T> where T : ChartNamedElement
    {
        private readonly Chart _chart;
        private readonly string _namePrefix;

        internal ChartNamedElementCollection(Chart chart, string namePrefix)
        {
            _chart = chart;
            _namePrefix = namePrefix;
        }

        /// <summary>The item of that name; an unknown name throws as a wrong index does.</summary>
        public T this[string name]
        {
            get
            {
                T item = FindByName(name);
                if (item == null)
                    throw new ArgumentException("No " + _namePrefix + " named '" + name + "' in the collection.", "name");
                return item;
            }
        }

        /// <summary>The item of that name, or null.</summary>
        public T FindByName(string name)
        {
            foreach (T item in this)
                if (item.Name == name)
                    return item;
            return null;
        }

        protected override void InsertItem(int index, T item)
        {
            Adopt(item);
            base.InsertItem(index, item);
            _chart?.Changed();
        }

        protected override void SetItem(int index, T item)
        {
            Adopt(item);
            base.SetItem(index, item);
            _chart?.Changed();
        }

        protected override void RemoveItem(int index)
        {
            this[index].OwnerChart = null;
            base.RemoveItem(index);
            _chart?.Changed();
        }

        protected override void ClearItems()
        {
            foreach (T item in this)
                item.OwnerChart = null;
            base.ClearItems();
            _chart?.Changed();
        }

        /// <summary>Ties the item to the chart and names an unnamed one as the designer would ("Series1", ...).</summary>
        private void Adopt(T item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            item.OwnerChart = _chart;
            if (string.IsNullOrEmpty(item.Name))
            {
                int n = Count + 1;
                while (FindByName(_namePrefix + n) != null)
                    n++;
                item.Name = _namePrefix + n;
            }
        }
    }

    public class ChartAreaCollection : ChartNamedElementCollection<ChartArea>
    {
        internal ChartAreaCollection(Chart chart) : base(chart, "ChartArea")
        {
        }
    }

    public class SeriesCollection : ChartNamedElementCollection<Series>
    {
        internal SeriesCollection(Chart chart) : base(chart, "Series")
        {
        }
    }

    public class LegendCollection : ChartNamedElementCollection<Legend>
    {
        internal LegendCollection(Chart chart) : base(chart, "Legend")
        {
        }
    }

    public class AnnotationCollection : ChartNamedElementCollection<Annotation>
    {
        internal AnnotationCollection(Chart chart) : base(chart, "Annotation")
        {
        }
    }

    public class NamedImagesCollection : ChartNamedElementCollection<NamedImage>
    {
        internal NamedImagesCollection(Chart chart) : base(chart, "NamedImage")
        {
        }
    }

    public class NamedImage : ChartNamedElement
    {
        public NamedImage(string name, Image image)
        {
            Name = name;
            Image = image;
        }

        public Image Image { get; set; }
    }

    public class Legend : ChartNamedElement
    {
        public Legend()
        {
        }

        public Legend(string name)
        {
            Name = name;
        }

        public StringAlignment Alignment { get; set; }
        public Color BackColor { get; set; }
        public string DockedToChartArea { get; set; } = "NotSet";
        public Docking Docking { get; set; }
        public bool Enabled { get; set; } = true;
        public Color ForeColor { get; set; } = Color.Black;
    }
}
