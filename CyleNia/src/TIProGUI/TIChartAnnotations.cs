using System.Drawing;
using System.Windows.Forms.DataVisualization.Charting;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Writes a user drawing into GuiEnvironment.ChartAnnotationCache, keyed by symbol and Id, so
    /// it comes back when the symbol is shown again (RestoreAnnotation rebuilds it from the entry).
    /// </summary>
    internal static class UserAnnotationCache
    {
        /// <summary>
        /// Fills cache from the annotation on screen; with no cache a new entry is added.
        /// startTime is the bar time at the annotation's X.
        /// </summary>
        public static void Cache(Annotation annotation, string id, string symbol, ChartTimeframe timeframe,
            AnnotationType type, Color color, int lineWidth, string text, double startTime, CacheableAnnotation cache)
        {
            bool isNew = cache == null;
            if (isNew)
                cache = new CacheableAnnotation();
            cache.Id = id;
            cache.AnnotationType = type;
            cache.ChartTimeframe = timeframe;
            cache.Y = annotation.Y;
            cache.Width = annotation.Width;
            cache.Height = annotation.Height;
            cache.Color = color;
            cache.LineWidth = lineWidth;
            cache.Text = text;
            cache.StartTime = startTime;
            if (isNew)
                GuiEnvironment.ChartAnnotationCache.AddAnnotation(cache, symbol);
        }

        /// <summary>
        /// Updates the entry of a drawing the cache already holds; a drawing it does not know is
        /// left out.
        /// </summary>
        public static void Update(IUserAnnotation userAnnotation, Annotation annotation, string symbol, double startTime)
        {
            CacheableAnnotation cache = GuiEnvironment.ChartAnnotationCache.GetAnnotation(userAnnotation.GetId(), symbol);
            if (cache != null)
                userAnnotation.Cache(annotation, startTime, cache);
        }
    }

    /// <summary>
    /// A user's horizontal line. A line that stands for a price alert carries the alert, the
    /// alert image at its right edge and, where shown, its label.
    /// </summary>
    public class TIHorizontalLineAnnotation : HorizontalLineAnnotation, IUserAnnotation
    {
        public string Id { get; set; }
        public string Symbol { get; set; }
        public ChartTimeframe ChartTimeframe { get; set; }
        public LimitAlert LimitAlert { get; set; }
        public ImageAnnotation RightEdgeAnnotation { get; set; }
        public Annotation LabelAnnotation { get; set; }

        public string GetId() { return Id; }

        public void Cache(Annotation annotation, double startTime, CacheableAnnotation cache = null)
        {
            UserAnnotationCache.Cache(annotation, Id, Symbol, ChartTimeframe, CyleNia.TIProGUI.AnnotationType.HorizontalLine,
                annotation.LineColor, annotation.LineWidth, null, startTime, cache);
        }

        public void UpdateCache(Annotation annotation, double startTime)
        {
            UserAnnotationCache.Update(this, annotation, Symbol, startTime);
        }
    }

    /// <summary>A user's trend line.</summary>
    public class TILineAnnotation : LineAnnotation, IUserAnnotation
    {
        public string Id { get; set; }
        public string Symbol { get; set; }
        public ChartTimeframe ChartTimeframe { get; set; }

        public string GetId() { return Id; }

        public void Cache(Annotation annotation, double startTime, CacheableAnnotation cache = null)
        {
            UserAnnotationCache.Cache(annotation, Id, Symbol, ChartTimeframe, CyleNia.TIProGUI.AnnotationType.Trendline,
                annotation.LineColor, annotation.LineWidth, null, startTime, cache);
        }

        public void UpdateCache(Annotation annotation, double startTime)
        {
            UserAnnotationCache.Update(this, annotation, Symbol, startTime);
        }
    }

    /// <summary>A user's arrow; it is filled, so its colour is its line colour.</summary>
    public class TIArrowAnnotation : ArrowAnnotation, IUserAnnotation
    {
        public string Id { get; set; }
        public string Symbol { get; set; }
        public ChartTimeframe ChartTimeframe { get; set; }

        public string GetId() { return Id; }

        public void Cache(Annotation annotation, double startTime, CacheableAnnotation cache = null)
        {
            UserAnnotationCache.Cache(annotation, Id, Symbol, ChartTimeframe, CyleNia.TIProGUI.AnnotationType.Arrow,
                annotation.LineColor, annotation.LineWidth, null, startTime, cache);
        }

        public void UpdateCache(Annotation annotation, double startTime)
        {
            UserAnnotationCache.Update(this, annotation, Symbol, startTime);
        }
    }

    /// <summary>A user's text; its colour is the text colour.</summary>
    public class TITextAnnotation : TextAnnotation, IUserAnnotation
    {
        public string Id { get; set; }
        public string Symbol { get; set; }
        public ChartTimeframe ChartTimeframe { get; set; }

        public string GetId() { return Id; }

        public void Cache(Annotation annotation, double startTime, CacheableAnnotation cache = null)
        {
            UserAnnotationCache.Cache(annotation, Id, Symbol, ChartTimeframe, CyleNia.TIProGUI.AnnotationType.Text,
                annotation.ForeColor, annotation.LineWidth, (annotation as TextAnnotation)?.Text, startTime, cache);
        }

        public void UpdateCache(Annotation annotation, double startTime)
        {
            UserAnnotationCache.Update(this, annotation, Symbol, startTime);
        }
    }

    /// <summary>
    /// A price label on the y axis. ArrangeYAxisLabels moves arrangeable labels apart so they do
    /// not overlap, starting each from PreferredYValue, the price it belongs at; labels that are
    /// not arrangeable (the last price) stay put.
    /// </summary>
    public class YAxisLabelAnnotation : RectangleAnnotation
    {
        private ChartArea _chartArea;

        public bool Arrangeable { get; set; } = true;
        public double PreferredYValue { get; set; }

        /// <summary>The pane the label belongs to; the label is clipped to it.</summary>
        public ChartArea ChartArea
        {
            get { return _chartArea; }
            set
            {
                _chartArea = value;
                ClipToChartArea = value == null ? "NotSet" : value.Name;
            }
        }
    }
}
