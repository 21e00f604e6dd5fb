// Stand-in for the annotations of System.Windows.Forms.DataVisualization.Charting (Annotation, TextAnnotation,
// RectangleAnnotation, LineAnnotation, HorizontalLineAnnotation, VerticalLineAnnotation, ArrowAnnotation,
// ImageAnnotation, SmartLabelStyle, AnnotationPositionChangingEventArgs), not served under Mono: they keep
// their anchors, places and looks; the stand-in chart does not draw them and nobody can drag them.
using System;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public abstract class Annotation : ChartNamedElement
    {
        private Font _font;

        public double X { get; set; } = double.NaN;
        public double Y { get; set; } = double.NaN;
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;

        public double Right
        {
            get { return X + Width; }
        }

        public double Bottom
        {
            get { return Y + Height; }
        }

        public double AnchorX { get; set; } = double.NaN;
        public double AnchorY { get; set; } = double.NaN;
        public DataPoint AnchorDataPoint { get; set; }
        public ContentAlignment AnchorAlignment { get; set; } = ContentAlignment.BottomCenter;
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
        public Axis AxisX { get; set; }
        public Axis AxisY { get; set; }
        public string ClipToChartArea { get; set; } = "NotSet";
        public bool IsSizeAlwaysRelative { get; set; } = true;

        public bool AllowAnchorMoving { get; set; }
        public bool AllowMoving { get; set; }
        public bool AllowResizing { get; set; }
        public bool AllowSelecting { get; set; }
        public bool AllowTextEditing { get; set; }
        public bool IsSelected { get; set; }
        public bool Visible { get; set; } = true;

        public Color BackColor { get; set; } = Color.Empty;
        public Color ForeColor { get; set; } = Color.Black;
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public int LineWidth { get; set; } = 1;
        public string ToolTip { get; set; } = "";
        public AnnotationSmartLabelStyle SmartLabelStyle { get; set; } = new AnnotationSmartLabelStyle();

        public Font Font
        {
            get { return _font ?? (_font = new Font("Microsoft Sans Serif", 8f)); }
            set { _font = value; }
        }

        /// <summary>Moves the annotation to the end of its chart's list (drawn last, on top).</summary>
        public void BringToFront()
        {
            AnnotationCollection list = OwnerChart?.Annotations;
            if (list != null && list.Remove(this))
                list.Add(this);
        }

        /// <summary>Moves the annotation to the start of its chart's list (drawn first, below the others).</summary>
        public void SendToBack()
        {
            AnnotationCollection list = OwnerChart?.Annotations;
            if (list != null && list.Remove(this))
                list.Insert(0, this);
        }
    }

    public class TextAnnotation : Annotation
    {
        public string Text { get; set; } = "";

        /// <summary>The stand-in has no in-place editor: this does nothing.</summary>
        public void BeginTextEditing()
        {
        }
    }

    public class RectangleAnnotation : TextAnnotation
    {
    }

    public class LineAnnotation : Annotation
    {
        public bool IsInfinitive { get; set; }
    }

    public class HorizontalLineAnnotation : LineAnnotation
    {
    }

    public class VerticalLineAnnotation : LineAnnotation
    {
    }

    public class ArrowAnnotation : Annotation
    {
        public int ArrowSize { get; set; } = 5;
        public ArrowStyle ArrowStyle { get; set; }
    }

    public class ImageAnnotation : Annotation
    {
        /// <summary>The name of the image in the chart's Images (or a file name).</summary>
        public string Image { get; set; } = "";
        public ChartImageWrapMode ImageWrapMode { get; set; }
    }

    public class SmartLabelStyle
    {
        public bool IsMarkerOverlappingAllowed { get; set; }
    }

    public class AnnotationSmartLabelStyle : SmartLabelStyle
    {
    }

    public class AnnotationPositionChangingEventArgs : EventArgs
    {
        public Annotation Annotation { get; set; }
        public double NewLocationY { get; set; }
    }
}
