using System;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>
    /// Draws a flat chart content (plots described in price/slot space) onto a
    /// curved plane. Geometry is flattened to straight segments on the flat plot
    /// and then warped per vertex through the plane, so everything stays vector.
    /// Glyph runs and images are re-anchored rather than warped.
    /// </summary>
    public static class PlaneDrawing
    {
        /// <summary>
        /// Draws the flat content into its own offscreen drawing, then warps the
        /// whole picture into the plane once.
        /// </summary>
        public static void Draw(DrawingContext target, Plane3D plane,
            Action<DrawingContext> content)
        {
            // A null or flat plane needs no warping, so the content draws straight into the target
            // with no offscreen pass.
            if (plane == null || plane.IsFlat)
            {
                content(target);
                return;
            }
            // Recording into a DrawingGroup first lets the whole picture be walked once and every
            // piece mapped through the plane.
            DrawingGroup flat = new DrawingGroup();
            using (DrawingContext c = flat.Open())
                content(c);
            Emit(target, plane, flat, Matrix.Identity);
        }

        /// <summary>
        /// Walks one flat drawing tree accumulating transforms into `to`, emitting
        /// every piece already mapped through the plane.
        /// </summary>
        public static void Emit(DrawingContext target, Plane3D plane,
            Drawing drawing, Matrix to)
        {
            DrawingGroup group = drawing as DrawingGroup;
            if (group != null)
            {
                // Children get the group's own transform composed ahead of the inherited one; the
                // clip below uses the inherited matrix only.
                Matrix groupTo = to;
                if (group.Transform != null && !group.Transform.Value.IsIdentity)
                    groupTo = group.Transform.Value * to;
                // Counts what was pushed so exactly that many Pops follow the children; a clip
                // that maps to nothing pushes nothing.
                int pushed = 0;
                if (group.ClipGeometry != null)
                {
                    // Clip edges curve with the plane like any other geometry.
                    Geometry clip = Mapped(group.ClipGeometry, to, plane);
                    if (clip != null)
                    {
                        target.PushClip(clip);
                        pushed++;
                    }
                }
                // Opacity is pushed only when below 1, so fully opaque groups add no extra layer.
                if (group.Opacity < 1)
                {
                    target.PushOpacity(group.Opacity);
                    pushed++;
                }
                foreach (Drawing child in group.Children)
                    Emit(target, plane, child, groupTo);
                for (int i = 0; i < pushed; i++)
                    target.Pop();
                return;
            }
            GeometryDrawing geometry = drawing as GeometryDrawing;
            if (geometry != null)
            {
                // A geometry with neither brush nor pen would paint nothing, so it is skipped
                // before the costly flatten and warp.
                if (geometry.Geometry == null || (geometry.Brush == null && geometry.Pen == null))
                    return;
                Geometry warped = Mapped(geometry.Geometry, to, plane);
                if (warped != null)
                    target.DrawGeometry(geometry.Brush, geometry.Pen, warped);
                return;
            }
            GlyphRunDrawing text = drawing as GlyphRunDrawing;
            if (text != null)
            {
                if (text.GlyphRun == null)
                    return;
                // Glyph outlines can't be re-flattened, so just re-anchor an
                // upright, plane-scaled copy of the run at the curved baseline.
                Point anchor = text.GlyphRun.BaselineOrigin;
                // The anchor goes through the accumulated matrix before the plane, so glyphs
                // inside transformed groups land where their flat baseline would.
                Point flatPoint = to.Transform(anchor);
                Point at = plane.Map(flatPoint.X, flatPoint.Y);
                double scale = ScaleAt(plane, flatPoint.X, flatPoint.Y);
                // Scale about the original anchor, then translate so the scaled anchor lands on
                // the mapped point: at - scale * anchor.
                target.PushTransform(new MatrixTransform(scale, 0, 0, scale,
                    at.X - scale * anchor.X, at.Y - scale * anchor.Y));
                target.DrawGlyphRun(text.ForegroundBrush, text.GlyphRun);
                target.Pop();
                return;
            }
            ImageDrawing image = drawing as ImageDrawing;
            if (image != null && image.ImageSource != null)
            {
                // Images are not warped; they fill the axis-aligned bounds of their four mapped
                // corners.
                Rect box = Box(plane, to, image.Rect);
                if (!box.IsEmpty)
                    target.DrawImage(image.ImageSource, box);
            }
        }

        /// <summary>Screen pixels per flat unit at a flat-space point.</summary>
        public static double ScaleAt(Plane3D plane, double x, double y)
        {
            Point a = plane.Map(x, y);
            // Measures the mapped length of a 4-unit horizontal step; e.g. if it maps 8 pixels
            // apart, the scale is 2.
            Point b = plane.Map(x + 4, y);
            double scale = Math.Sqrt((b.X - a.X) * (b.X - a.X) +
                (b.Y - a.Y) * (b.Y - a.Y)) / 4;
            // A zero, NaN or infinite scale falls back to 1 so callers never scale text to nothing
            // or to infinity.
            return scale > 0 && !double.IsNaN(scale) && !double.IsInfinity(scale) ? scale : 1;
        }

        /// <summary>Axis-aligned box of a flat rect through the plane's corners.</summary>
        private static Rect Box(Plane3D plane, Matrix to, Rect flat)
        {
            // An empty source rect returns an empty box, which the caller treats as nothing to
            // draw.
            if (flat.IsEmpty)
                return Rect.Empty;
            Point[] corners =
            {
                flat.TopLeft, flat.TopRight, flat.BottomRight, flat.BottomLeft
            };
            // Starts empty so the first Union takes the first corner exactly instead of growing
            // from the origin.
            Rect box = Rect.Empty;
            foreach (Point corner in corners)
            {
                Point flatPoint = to.Transform(corner);
                box.Union(plane.Map(flatPoint.X, flatPoint.Y));
            }
            return box;
        }

        /// <summary>
        /// Flattens a geometry in screen-flat space and re-emits it point by point
        /// through the plane's vertex mapping.
        /// </summary>
        public static Geometry Mapped(Geometry geometry, Matrix to, Plane3D plane)
        {
            // Clone so forcing IsFilled below never touches the caller's geometry.
            PathGeometry path = PathGeometry.CreateFromGeometry(geometry).Clone();
            // Fill every figure while flattening, remembering each figure's own
            // fill flag so it can be restored on the warped copy.
            bool[] wasOpen = new bool[path.Figures.Count];
            for (int i = 0; i < wasOpen.Length; i++)
            {
                wasOpen[i] = path.Figures[i].IsFilled;
                // Figures are forced filled during flattening; the original flags are kept and
                // restored on the warped copy.
                path.Figures[i].IsFilled = true;
            }
            PathGeometry flat = path.GetFlattenedPathGeometry();
            int f = 0;
            StreamGeometry warped = new StreamGeometry { FillRule = flat.FillRule };
            bool any = false;
            using (StreamGeometryContext gc = warped.Open())
            {
                foreach (PathFigure figure in flat.Figures)
                {
                    // The saved flags are used only while the flattened figure count still matches
                    // the source; otherwise the flattened figure's IsClosed stands in.
                    bool close = flat.Figures.Count == wasOpen.Length
                        ? wasOpen[f] : figure.IsClosed;
                    f++;
                    // BeginFigure takes isFilled then isClosed, so the saved fill flag goes first
                    // and the flattened figure's closed flag second.
                    gc.BeginFigure(Put(plane, to, figure.StartPoint), close, figure.IsClosed);
                    any = true;
                    foreach (PathSegment segment in figure.Segments)
                    {
                        PolyLineSegment poly = segment as PolyLineSegment;
                        LineSegment line = segment as LineSegment;
                        // Flattening yields only line and polyline segments, so these two cases
                        // cover every vertex.
                        if (poly != null)
                        {
                            foreach (Point p in poly.Points)
                                gc.LineTo(Put(plane, to, p), segment.IsStroked,
                                    segment.IsSmoothJoin);
                        }
                        else if (line != null)
                        {
                            gc.LineTo(Put(plane, to, line.Point), segment.IsStroked,
                                segment.IsSmoothJoin);
                        }
                    }
                }
            }
            // A geometry with no figures gives null, and callers skip drawing or clipping.
            if (!any)
                return null;
            // Freezing lets the warped geometry be shared with the render thread without copies.
            warped.Freeze();
            return warped;
        }

        private static Point Put(Plane3D plane, Matrix to, Point p)
        {
            Point flat = to.Transform(p);
            return plane.Map(flat.X, flat.Y);
        }
    }
}
