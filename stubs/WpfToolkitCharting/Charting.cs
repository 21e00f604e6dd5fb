// Stand-in for the WPF Toolkit's System.Windows.Controls.DataVisualization.Charting (Chart, PieSeries,
// PieDataPoint) and DataVisualization.ResourceDictionaryCollection, not served here. The controls
// keep what they are given and draw nothing of their own.
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace System.Windows.Controls.DataVisualization
{
    /// <summary>A palette: one resource dictionary per series or data point, used in turn.</summary>
    public class ResourceDictionaryCollection : Collection<ResourceDictionary>
    {
    }
}

namespace System.Windows.Controls.DataVisualization.Charting
{
    /// <summary>A series a chart shows.</summary>
    public interface ISeries
    {
    }

    /// <summary>A chart: its series, the palette they take their styles from, and its legend's style.</summary>
    [ContentProperty("Series")]
    public class Chart : Control
    {
        private readonly Collection<ISeries> _series = new Collection<ISeries>();

        public Collection<ISeries> Series
        {
            get { return _series; }
        }

        public Collection<ResourceDictionary> Palette { get; set; }

        public Style LegendStyle { get; set; }
    }

    /// <summary>A series whose points come from the items of ItemsSource.</summary>
    public abstract class DataPointSeries : Control, ISeries
    {
        public IEnumerable ItemsSource { get; set; }
    }

    public class PieSeries : DataPointSeries
    {
    }

    /// <summary>A point of a series, styled by a palette entry's "DataPointStyle".</summary>
    public abstract class DataPoint : Control
    {
    }

    public class PieDataPoint : DataPoint
    {
    }
}
