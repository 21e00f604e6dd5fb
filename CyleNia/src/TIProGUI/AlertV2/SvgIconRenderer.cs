/*
 * Turns SVG icon text into a frozen WPF DrawingImage, and separately pulls the configuration part
 * out of a copied collaboration link. Render parses the text with a restricted XmlReader. A
 * per-call Builder then walks the element tree, folding each element's attributes into an
 * inherited Style copy and turning each shape into a GeometryDrawing inside DrawingGroups that
 * carry group and element transforms. Path data is first parsed into figures and segments and only
 * then written into a StreamGeometry. Anything outside the supported subset throws the private
 * Unsupported exception, which Render catches along with every other exception and turns into
 * null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using System.Xml.Linq;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// Renders alert icons given as SVG text into a <see cref="DrawingImage"/>, which a WPF
    /// context menu shows directly and which stays crisp at any size.
    ///
    /// Only plain geometry is supported — <path>, <rect>, <circle>, <ellipse>, <line>,
    /// <polyline>, <polygon> — with solid fills, strokes, `none` or `transparent`, #hex or a
    /// name, caps and joins, dash arrays, and plain groups and transforms. Anything else
    /// makes the icon refuse to render, and <c>Render</c> returns null.
    /// </summary>
    public static class SvgIconRenderer
    {
        /// <summary>The largest SVG this will touch.</summary>
        public const int MaxLength = 64 * 1024;

        /// <summary>
        /// How heavy the strokes drawn over a timeframe badge's digits are, as a fraction of
        /// each digit's own height.
        /// </summary>
        public const double TimeframeDigitWeight = 0.07;

        /// <summary>The largest digit weight accepted</summary>
        public const double MaxTimeframeDigitWeight = 0.25;

        /// <summary>
        /// Uses the default digit weight of 0.07; the result is null whenever the two-argument
        /// overload returns null.
        /// </summary>
        public static DrawingImage Render(string svg)
        {
            return Render(svg, TimeframeDigitWeight);
        }

        /// <summary>
        /// Checks run before any parsing: an empty, blank or over-long text returns null. The
        /// weight is forced into the range 0 to MaxTimeframeDigitWeight, so NaN or -1 become 0 and
        /// 0.4 becomes 0.25. A weight of 0 turns off the extra digit strokes, since Draw only adds
        /// them when the weight is above zero.
        /// </summary>
        public static DrawingImage Render(string svg, double timeframeDigitWeight)
        {
            if (string.IsNullOrWhiteSpace(svg) || (svg.Length > MaxLength))
                return null;
            if (double.IsNaN(timeframeDigitWeight) || (timeframeDigitWeight < 0))
                timeframeDigitWeight = 0;
            if (timeframeDigitWeight > MaxTimeframeDigitWeight)
                timeframeDigitWeight = MaxTimeframeDigitWeight;

            // Every failure below is reported the same way, as null: XmlException for malformed
            // markup or a DTD, Unsupported for content outside the subset, and ArgumentException
            // from a Rect given a negative width or height.
            try
            {
                // the strings here are entirely owned by the caller; it would be best to be careful.
                XmlReaderSettings settings = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = 128 * 1024,
                    IgnoreComments = true,
                    IgnoreProcessingInstructions = true
                };
                XDocument document;
                using (StringReader text = new StringReader(svg))
                using (XmlReader reader = XmlReader.Create(text, settings))
                    document = XDocument.Load(reader);
                // Build itself returns null when the root is not an svg element or its sizes are
                // out of range, so a null result does not always mean an exception was caught.
                return new Builder(timeframeDigitWeight).Build(document.Root);
            }
            catch (Exception)
            {
                // malformed or unsupported
                return null;
            }
        }

        /// <summary>Things an icon may carry that would change what it draws; presence refuses</summary>
        private static readonly HashSet<string> Refused = new HashSet<string>(StringComparer.Ordinal)
        {
            "style", "class", "opacity", "fill-opacity", "stroke-opacity",
            "clip-path", "clip-rule", "mask", "filter", "href", "display",
            "visibility", "stroke-dashoffset", "fill-rule", "marker-start", "marker-mid", "marker-end"
        };

        /// <summary>
        /// Thrown only inside Builder to abandon the whole icon; its message names the offending
        /// element, attribute or token, but Render discards it.
        /// </summary>
        private sealed class Unsupported : Exception
        {
            public Unsupported(string what) : base(what) { }
        }

        /// <summary>
        /// Presentation state inherited down the element tree, where each g and each shape gets its
        /// own copy from Apply, so a child's attributes never leak into its siblings. The defaults
        /// are the SVG initial values: black fill, no stroke, width 1, butt caps, miter joins and
        /// no dashes.
        /// </summary>
        private sealed class Style
        {
            public Brush Fill = Brushes.Black;
            public Brush Stroke;
            public double StrokeWidth = 1;
            public PenLineCap Cap = PenLineCap.Flat;
            public PenLineJoin Join = PenLineJoin.Miter;
            public double[] Dash;

            /// <summary>True while drawing the paths of a group whose <c>id</c> names the timeframe badge</summary>
            public bool InTimeframeBadge;

            /// <summary>
            /// A shallow copy, so the Dash array is shared with the parent; Apply only ever assigns
            /// a fresh array and Draw copies the values into a new list, so no holder changes the
            /// shared one.
            /// </summary>
            public Style Copy()
            {
                return (Style)MemberwiseClone();
            }
        }

        /// <summary>
        /// Created once per Render call and holds only the clamped digit weight; all other state
        /// travels through the Walk recursion as Style objects.
        /// </summary>
        private sealed class Builder
        {
            public Builder(double digitWeight)
            {
                _digitWeight = digitWeight;
            }

            private readonly double _digitWeight;

            /// <summary>
            /// Returns null for a root that is not svg; otherwise the image is width by height,
            /// with the viewBox contents mapped onto it.
            /// </summary>
            public DrawingImage Build(XElement root)
            {
                if ((root == null) || (root.Name.LocalName != "svg"))
                    return null;
                Rect view = ViewBox(root);
                // A missing width or height falls back to the viewBox size, so a viewBox of 0 0 24
                // 24 with no sizes yields a 24 by 24 image.
                double width = Length(root, "width", view.Width);
                double height = Length(root, "height", view.Height);
                // Sizes above 4096 return null, as does the zero size that comes from an svg with
                // neither a viewBox nor width and height.
                if (view.IsEmpty || (view.Width <= 0) || (view.Height <= 0) || (width <= 0) || (height <= 0)
                        || (width > 4096) || (height > 4096))
                    return null;

                DrawingGroup all = new DrawingGroup
                {
                    // keeps the image at its full size where the artwork does not reach the edges
                    Children =
                    {
                        new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, width, height)))
                    }
                };
                // The artwork is clipped to the viewBox rectangle, so anything drawn outside it
                // does not show.
                DrawingGroup content = new DrawingGroup { ClipGeometry = new RectangleGeometry(view) };
                Matrix scale = Matrix.Identity;
                // Matrix.Translate and Scale append, so points are shifted first and scaled
                // second: with viewBox 2 2 20 20 and width 40, the corner (2,2) lands on (0,0) and
                // (22,22) on (40,40).
                scale.Translate(-view.X, -view.Y);
                scale.Scale(width / view.Width, height / view.Height);
                if (!scale.IsIdentity)
                    content.Transform = new MatrixTransform(scale);
                // The root's own attributes are applied too, so a refused attribute or a bad paint
                // on the svg element rejects the whole icon, and a fill set there is inherited by
                // every shape.
                Walk(root, Apply(root, new Style()), content);
                all.Children.Add(content);
                // Freezing the group and the image makes them immutable and usable from threads
                // other than the one that built them.
                all.Freeze();

                DrawingImage image = new DrawingImage(all);
                image.Freeze();
                return image;
            }

            /// <summary>
            /// A viewBox must hold exactly four numbers or the icon is refused; without one, the
            /// box is taken from width and height at the origin. A negative third or fourth number
            /// makes the Rect constructor throw, which Render turns into null.
            /// </summary>
            private static Rect ViewBox(XElement root)
            {
                string box = (string)root.Attribute("viewBox");
                if (!string.IsNullOrWhiteSpace(box))
                {
                    double[] v = Numbers(box);
                    if (v.Length == 4)
                        return new Rect(v[0], v[1], v[2], v[3]);
                    throw new Unsupported("viewBox");
                }
                double width = Length(root, "width", 0);
                double height = Length(root, "height", 0);
                return new Rect(0, 0, width, height);
            }

            /// <summary>
            /// Dispatches each child element by local name, so namespaces are ignored. Shapes
            /// receive the inherited style and apply their own attributes in Draw, while groups
            /// apply theirs here and recurse into a DrawingGroup that carries their transform.
            /// Children are added in document order, which keeps SVG painting order: later elements
            /// draw on top.
            /// </summary>
            private void Walk(XElement parent, Style inherited, DrawingGroup into)
            {
                foreach (XElement element in parent.Elements())
                {
                    string name = element.Name.LocalName;
                    switch (name)
                    {
                        case "g":
                            Style style = Apply(element, inherited);
                            DrawingGroup group = new DrawingGroup();
                            Matrix t = Transform(element);
                            if (!t.IsIdentity)
                                group.Transform = new MatrixTransform(t);
                            Walk(element, style, group);
                            into.Children.Add(group);
                            break;
                        case "path":
                            // A missing d attribute gives null geometry, which Draw skips after
                            // still checking the element's attributes.
                            Draw(element, inherited, PathGeometry((string)element.Attribute("d")), into);
                            break;
                        case "rect":
                            Draw(element, inherited, RectGeometry(element), into);
                            break;
                        case "circle":
                            // A zero or negative radius yields no geometry, so the circle is
                            // silently left out rather than refused; the ellipse below needs both
                            // radii positive.
                            double r = Length(element, "r", 0);
                            Draw(element, inherited, (r > 0)
                                ? new EllipseGeometry(new Point(Length(element, "cx", 0), Length(element, "cy", 0)), r, r)
                                : null, into);
                            break;
                        case "ellipse":
                            double rx = Length(element, "rx", 0), ry = Length(element, "ry", 0);
                            Draw(element, inherited, (rx > 0) && (ry > 0)
                                ? new EllipseGeometry(new Point(Length(element, "cx", 0), Length(element, "cy", 0)), rx, ry)
                                : null, into);
                            break;
                        case "line":
                            // The line's figure is neither filled nor closed, so only a stroke
                            // makes it visible, even though the inherited fill is black.
                            StreamGeometry line = new StreamGeometry();
                            using (StreamGeometryContext before = line.Open())
                            {
                                before.BeginFigure(new Point(Length(element, "x1", 0), Length(element, "y1", 0)), false, false);
                                before.LineTo(new Point(Length(element, "x2", 0), Length(element, "y2", 0)), true, false);
                            }
                            Draw(element, inherited, line, into);
                            break;
                        case "polyline":
                        case "polygon":
                            Draw(element, inherited, PolyGeometry(element, name == "polygon"), into);
                            break;
                        case "title":
                        case "desc":
                        case "metadata":
                            // present in an icon but not drawn
                            break;
                        // Any other element, defs, use, text and image among them, throws and so
                        // rejects the whole icon.
                        default:
                            throw new Unsupported(name);
                    }
                }
            }

            /// <summary>
            /// Copies the inherited style and overrides it with this element's attributes, matched
            /// by local name, so xlink:href is caught as href. Attributes the switch does not name,
            /// such as width, d or transform, pass through untouched and are read elsewhere.
            /// </summary>
            private static Style Apply(XElement element, Style inherited)
            {
                Style style = inherited.Copy();
                foreach (XAttribute attribute in element.Attributes())
                {
                    string name = attribute.Name.LocalName;
                    // Refusal happens before the value is read, so even an empty style attribute
                    // rejects the icon.
                    if (Refused.Contains(name))
                        throw new Unsupported(name);
                    string value = attribute.Value.Trim();
                    switch (name)
                    {
                        case "fill":
                            style.Fill = Paint(value);
                            break;
                        case "stroke":
                            style.Stroke = Paint(value);
                            break;
                        case "stroke-width":
                            // Any finite number is kept here, negatives included; Draw only builds
                            // a pen when the width is above zero.
                            style.StrokeWidth = Number(value);
                            break;
                        case "stroke-linecap":
                            // Values are compared exactly after trimming, so a capitalised Round
                            // is refused.
                            style.Cap = value switch
                            {
                                "round" => PenLineCap.Round,
                                "square" => PenLineCap.Square,
                                "butt" => PenLineCap.Flat,
                                _ => throw new Unsupported(name)
                            };
                            break;
                        case "stroke-linejoin":
                            style.Join = value switch
                            {
                                "round" => PenLineJoin.Round,
                                "bevel" => PenLineJoin.Bevel,
                                "miter" => PenLineJoin.Miter,
                                _ => throw new Unsupported(name)
                            };
                            break;
                        case "stroke-dasharray":
                            // Numbers picks out numeric tokens and skips everything between them,
                            // so 4,2 and 4 2 give the same array; a value with no numbers at all
                            // leaves no dashes.
                            style.Dash = (value == "none") ? null : Numbers(value);
                            if ((style.Dash != null) && (style.Dash.Length == 0))
                                style.Dash = null;
                            break;
                        case "id":
                            // Only a g whose id starts with timeframe- sets the flag, and because
                            // styles are copied downward it stays set for every shape and nested
                            // group inside that g.
                            if ((element.Name.LocalName == "g")
                                && value.StartsWith("timeframe-", StringComparison.Ordinal))
                                style.InTimeframeBadge = true;
                            break;
                    }
                }
                return style;
            }

            /// <summary>
            /// Applies the element's own attributes first, even when there is no geometry, so a
            /// degenerate shape carrying a refused attribute still rejects the icon. It then picks
            /// a pen, freezes the pieces, and adds the drawing to the current group, wrapped in its
            /// own group only when the element has a transform.
            /// </summary>
            private void Draw(XElement element, Style inherited, Geometry geometry, DrawingGroup into)
            {
                Style style = Apply(element, inherited);
                if (geometry == null)
                    return;
                Pen pen = null;
                // A stroke needs both a paint and a positive width; stroke none gives a null brush
                // and so no pen.
                if ((style.Stroke != null) && (style.StrokeWidth > 0))
                {
                    // A miter limit of 4 is the SVG default for stroke-miterlimit, which is not
                    // otherwise read.
                    pen = new Pen(style.Stroke, style.StrokeWidth)
                    {
                        StartLineCap = style.Cap,
                        EndLineCap = style.Cap,
                        DashCap = (style.Cap == PenLineCap.Flat) ? PenLineCap.Flat : style.Cap,
                        LineJoin = style.Join,
                        MiterLimit = 4
                    };
                    if (style.Dash != null)
                    {
                        // SVG measures a dash in pixels and WPF in strokes
                        List<double> dash = new List<double>();
                        // WPF dash lengths are multiples of the pen thickness, so each SVG length
                        // is divided by the width: 4 2 with a width of 2 becomes 2 1.
                        foreach (double part in style.Dash)
                            dash.Add(part / style.StrokeWidth);
                        // An odd list is repeated once to make it even, as SVG does: 3 1 2 becomes
                        // 3 1 2 3 1 2, and a single 5 becomes 5 5.
                        if ((dash.Count % 2) == 1)
                            dash.AddRange(new List<double>(dash));
                        // The offset is always zero because stroke-dashoffset is refused.
                        pen.DashStyle = new DashStyle(dash, 0);
                    }
                    pen.Freeze();
                }
                else if (style.InTimeframeBadge && (style.Fill != null)
                        && (_digitWeight > 0) && (element.Name.LocalName == "path"))
                {
                    // the badge's unstroked digits get a stroke in their own fill, so they stay legible when small
                    pen = Heavier(style.Fill, geometry);
                }
                // Reached with a null pen when Heavier finds no height, in which case a filled
                // shape still draws without the extra stroke; a shape with neither fill nor pen
                // adds nothing.
                if ((style.Fill == null) && (pen == null))
                    return;
                if (geometry.CanFreeze)
                    geometry.Freeze();
                GeometryDrawing drawing = new GeometryDrawing(style.Fill, pen, geometry);
                drawing.Freeze();
                // The element's own transform wraps just this drawing; a group's transform was
                // already placed on its DrawingGroup in Walk.
                Matrix t = Transform(element);
                if (t.IsIdentity)
                {
                    into.Children.Add(drawing);
                    return;
                }
                DrawingGroup carrier = new DrawingGroup { Transform = new MatrixTransform(t) };
                carrier.Children.Add(drawing);
                into.Children.Add(carrier);
            }

            /// <summary>The pen the timeframe's digits are drawn at; null when the geometry has no height</summary>
            private Pen Heavier(Brush fill, Geometry geometry)
            {
                // Thickness follows the path's own height before any transform: digits 10 units
                // tall at weight 0.07 get a 0.7 unit pen, which enclosing transforms and the
                // viewBox scale then enlarge along with the digits. Round caps and joins keep the
                // thickened outline smooth.
                Rect bounds = geometry.Bounds;
                // A path with no height, such as a single horizontal line, gets no extra stroke.
                if (bounds.IsEmpty || (bounds.Height <= 0))
                    return null;
                Pen heavier = new Pen(fill, _digitWeight * bounds.Height)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                heavier.Freeze();
                return heavier;
            }

            /// <summary>
            /// Returns null for a non-positive width or height, so such a rect draws nothing.
            /// </summary>
            private static Geometry RectGeometry(XElement element)
            {
                double x = Length(element, "x", 0), y = Length(element, "y", 0);
                double width = Length(element, "width", 0), height = Length(element, "height", 0);
                if ((width <= 0) || (height <= 0))
                    return null;
                // SVG: rx defaults to ry and either is clamped to half the side; a negative is invalid
                double rx = Length(element, "rx", -1), ry = Length(element, "ry", -1);
                // The -1 fallback marks a missing radius, and an explicit negative is handled the
                // same way. With rx 4, no ry, width 6 and height 20, ry becomes 4, then rx clamps
                // to 3 and ry stays 4.
                if ((rx < 0) && (ry < 0))
                    rx = ry = 0;
                else if (rx < 0)
                    rx = ry;
                else if (ry < 0)
                    ry = rx;
                return new RectangleGeometry(new Rect(x, y, width, height), Math.Min(rx, width / 2), Math.Min(ry, height / 2));
            }

            /// <summary>
            /// Reads the points attribute as a flat list of numbers taken in pairs, and fewer than
            /// two points gives null. An odd trailing number is dropped by the loop bound, so 0,0
            /// 10,0 10 draws one segment. Polylines are still marked filled, so a polyline with a
            /// fill paints the area its open outline implies.
            /// </summary>
            private static Geometry PolyGeometry(XElement element, bool close)
            {
                double[] points = Numbers((string)element.Attribute("points") ?? "");
                if (points.Length < 4)
                    return null;
                // Nonzero is the SVG default fill-rule, and the only one possible since fill-rule
                // is refused.
                StreamGeometry geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
                using (StreamGeometryContext build = geometry.Open())
                {
                    build.BeginFigure(new Point(points[0], points[1]), true, close);
                    for (int i = 2; i + 1 < points.Length; i += 2)
                        build.LineTo(new Point(points[i], points[i + 1]), true, false);
                }
                return geometry;
            }

            /// <summary>
            /// Serves as the one check for every number: the invariant culture means a comma is
            /// never a decimal point, and NaN or infinity, including the literal texts NaN and
            /// Infinity, throw Unsupported rather than reaching WPF.
            /// </summary>
            private static double Number(string text)
            {
                if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                        || double.IsNaN(value) || double.IsInfinity(value))
                    throw new Unsupported("number " + text);
                return value;
            }

            /// <summary>
            /// Reads a numeric attribute, giving the fallback when it is absent or blank. Only a px
            /// suffix is stripped; any other unit, such as em or a percentage, fails in Number and
            /// refuses the icon.
            /// </summary>
            private static double Length(XElement element, string attribute, double fallback)
            {
                string text = (string)element.Attribute(attribute);
                if (string.IsNullOrWhiteSpace(text))
                    return fallback;
                text = text.Trim();
                if (text.EndsWith("px", StringComparison.Ordinal))
                    text = text.Substring(0, text.Length - 2);
                return Number(text);
            }

            /// <summary>
            /// Matches one number in SVG's compact syntax, where a sign starts a new number and so
            /// does a second decimal point: 10-5 reads as 10 and -5, and 1.5.5 as 1.5 and .5.
            /// </summary>
            private static readonly Regex NumberToken = new Regex(
                @"[-+]?(?:\d+\.?\d*|\.\d+)(?:[eE][-+]?\d+)?", RegexOptions.Compiled);

            /// <summary>
            /// Collects every token in order; text between tokens is skipped, not checked.
            /// </summary>
            private static double[] Numbers(string text)
            {
                List<double> list = new List<double>();
                foreach (Match match in NumberToken.Matches(text ?? ""))
                    list.Add(Number(match.Value));
                return list.ToArray();
            }

            /// <summary>
            /// none and transparent both mean no paint and return null, which Draw treats as no
            /// fill or no pen. Brushes are frozen so that one brush can be shared by many drawings.
            /// </summary>
            private static Brush Paint(string value)
            {
                if ((value == "none") || (value == "transparent"))
                    return null;
                if (!TryColor(value, out Color color))
                    throw new Unsupported("paint " + value);
                SolidColorBrush brush = new SolidColorBrush(color);
                brush.Freeze();
                return brush;
            }

            /// <summary>
            /// Accepts only #rgb, #rrggbb and the exact lowercase names black and white; anything
            /// else, such as rgb(), currentColor or Black, makes Paint refuse the icon.
            /// </summary>
            private static bool TryColor(string text, out Color color)
            {
                color = default;
                if ((text.Length == 4) && (text[0] == '#')
                        && Hex(text[1], out int r) && Hex(text[2], out int g) && Hex(text[3], out int b))
                {
                    // Each short-form digit is doubled by multiplying by 17: #f80 becomes 255,
                    // 136, 0.
                    color = Color.FromRgb((byte)(r * 17), (byte)(g * 17), (byte)(b * 17));
                    return true;
                }
                if ((text.Length == 7) && (text[0] == '#')
                        && byte.TryParse(text.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte cr)
                        && byte.TryParse(text.Substring(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte cg)
                        && byte.TryParse(text.Substring(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte cb))
                {
                    color = Color.FromRgb(cr, cg, cb);
                    return true;
                }
                switch (text)
                {
                    case "black": color = Colors.Black; return true;
                    case "white": color = Colors.White; return true;
                    default: return false;
                }
            }

            /// <summary>
            /// Gives the value of one hex digit of either case, or -1 and false for any other
            /// character.
            /// </summary>
            private static bool Hex(char c, out int value)
            {
                value = (c >= '0') && (c <= '9') ? c - '0'
                    : (c >= 'a') && (c <= 'f') ? c - 'a' + 10
                    : (c >= 'A') && (c <= 'F') ? c - 'A' + 10
                    : -1;
                return value >= 0;
            }

            /// <summary>
            /// Matches one function such as rotate(45), with surrounding whitespace and an optional
            /// trailing comma; group 1 captures the name and group 2 the raw argument text.
            /// </summary>
            private static readonly Regex TransformToken = new Regex(
                @"\s*([a-zA-Z]+)\s*\(([^)]*)\)\s*,?", RegexOptions.Compiled);

            /// <summary>
            /// Parses a transform list into one Matrix, where each match must start exactly where
            /// the previous one ended, so stray text between functions refuses the icon. Operations
            /// are prepended, so with WPF's row-vector matrices the rightmost function acts on a
            /// point first, as SVG requires: translate(10,0) scale(2) takes (1,0) to (2,0), then to
            /// (12,0).
            /// </summary>
            private static Matrix Transform(XElement element)
            {
                string text = (string)element.Attribute("transform");
                Matrix result = Matrix.Identity;
                if (string.IsNullOrWhiteSpace(text))
                    return result;
                int position = 0;
                while (position < text.Length)
                {
                    Match match = TransformToken.Match(text, position);
                    if (!match.Success || (match.Index != position))
                        throw new Unsupported("transform " + text);
                    position = match.Index + match.Length;
                    double[] values = Numbers(match.Groups[2].Value);
                    switch (match.Groups[1].Value)
                    {
                        case "translate":
                            if ((values.Length < 1) || (values.Length > 2))
                                throw new Unsupported("translate");
                            // A single translate value moves along x only, as in SVG.
                            result.TranslatePrepend(values[0], (values.Length > 1) ? values[1] : 0);
                            break;
                        case "scale":
                            if ((values.Length < 1) || (values.Length > 2))
                                throw new Unsupported("scale");
                            // A single scale value scales both axes equally.
                            result.ScalePrepend(values[0], (values.Length > 1) ? values[1] : values[0]);
                            break;
                        case "rotate":
                            // Angles are in degrees in both SVG and WPF; the three-value form
                            // rotates about the given centre.
                            if (values.Length == 1)
                                result.RotatePrepend(values[0]);
                            else if (values.Length == 3)
                                result.RotateAtPrepend(values[0], values[1], values[2]);
                            else
                                throw new Unsupported("rotate");
                            break;
                        case "matrix":
                            if (values.Length != 6)
                                throw new Unsupported("matrix");
                            // SVG's a b c d e f map directly onto M11, M12, M21, M22, OffsetX and
                            // OffsetY, and multiplying on the left prepends the matrix like the
                            // other cases.
                            result = new Matrix(values[0], values[1], values[2], values[3], values[4], values[5]) * result;
                            break;
                        // Function names are compared exactly, so skewX, skewY and any capitalised
                        // name are refused.
                        default:
                            throw new Unsupported("transform " + match.Groups[1].Value);
                    }
                }
                return result;
            }

            // ----------------------------------------------------------------
            // Path data. M L H V C S Q T A Z, implicit repetition, in either case
            // ----------------------------------------------------------------

            private static Geometry PathGeometry(string data)
            {
                // Parses the d text in one pass into Figure objects, then writes them into a
                // StreamGeometry. Blank data yields null, which Draw skips.
                if (string.IsNullOrWhiteSpace(data))
                    return null;
                List<Figure> figures = new List<Figure>();
                Figure figure = null;
                // point is the current point, start is the first point of the open subpath for Z
                // to return to, and control is the last control point, kept for the S and T
                // reflections.
                Point point = new Point(0, 0), start = new Point(0, 0), control = new Point(0, 0);
                // previous holds the uppercase letter of the last command run, so a relative c
                // followed by s still reflects.
                char previous = ' ';
                int i = 0;
                // command is the active command letter, which a number with no letter before it
                // repeats; it starts blank so that leading numbers are refused.
                char command = ' ';
                while (true)
                {
                    SkipSeparators(data, ref i);
                    if (i >= data.Length)
                        break;
                    char c = data[i];
                    // Any letter becomes the active command; an unknown one is only refused when
                    // the switch below reaches its default.
                    if (char.IsLetter(c))
                    {
                        command = c;
                        i++;
                        // Z closes the open figure and moves the current point back to its start;
                        // clearing figure makes the next drawing command open a new figure from
                        // there through Ensure.
                        if ((command == 'Z') || (command == 'z'))
                        {
                            if (figure != null)
                            {
                                figure.Closed = true;
                                point = start;
                            }
                            figure = null;
                            previous = 'Z';
                            continue;
                        }
                    }
                    else if ((command == ' ') || (command == 'Z') || (command == 'z'))
                        throw new Unsupported("path data");
                    // a coordinate pair may follow another; it repeats the command, and after an
                    // `M` the pairs that follow are lines, not moves
                    bool relative = char.IsLower(command);
                    // Relative commands are lowercase and add to the current point as it stood
                    // before this command; absolute ones add to the origin.
                    char letter = char.ToUpperInvariant(command);
                    Point origin = relative ? point : new Point(0, 0);
                    switch (letter)
                    {
                        case 'M':
                        {
                            // A moveto always opens a fresh figure, even if the previous one was
                            // never closed, and sets the point that Z returns to.
                            double x = Next(data, ref i), y = Next(data, ref i);
                            point = new Point(origin.X + x, origin.Y + y);
                            start = point;
                            figure = new Figure { Start = point };
                            figures.Add(figure);
                            // Switching to lineto here is what makes extra pairs after M draw
                            // lines: M 0 0 10 0 10 10 draws two lines from the origin.
                            command = relative ? 'l' : 'L';
                            previous = 'M';
                            break;
                        }
                        case 'L':
                        {
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            point = new Point(origin.X + x, origin.Y + y);
                            figure.Segments.Add(new Segment { Kind = 'L', To = point });
                            previous = 'L';
                            break;
                        }
                        case 'H':
                        {
                            double x = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            // H and V keep the other coordinate of the current point and add to it
                            // only in relative form.
                            point = new Point((relative ? point.X : 0) + x, point.Y);
                            figure.Segments.Add(new Segment { Kind = 'L', To = point });
                            previous = 'H';
                            break;
                        }
                        case 'V':
                        {
                            double y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            point = new Point(point.X, (relative ? point.Y : 0) + y);
                            figure.Segments.Add(new Segment { Kind = 'L', To = point });
                            previous = 'V';
                            break;
                        }
                        case 'C':
                        {
                            double x1 = Next(data, ref i), y1 = Next(data, ref i);
                            double x2 = Next(data, ref i), y2 = Next(data, ref i);
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            Point one = new Point(origin.X + x1, origin.Y + y1);
                            Point two = new Point(origin.X + x2, origin.Y + y2);
                            point = new Point(origin.X + x, origin.Y + y);
                            figure.Segments.Add(new Segment { Kind = 'C', C1 = one, C2 = two, To = point });
                            // Remembering the second control point lets a following S reflect it.
                            control = two;
                            previous = 'C';
                            break;
                        }
                        case 'S':
                        {
                            double x2 = Next(data, ref i), y2 = Next(data, ref i);
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            // The first control point is the previous one reflected through the
                            // current point, but only after C or S: a C ending at (10,10) with
                            // second control (8,6) gives (12,14). Otherwise the current point
                            // itself is used.
                            Point reflected = (previous == 'C') || (previous == 'S')
                                ? new Point(2 * point.X - control.X, 2 * point.Y - control.Y)
                                : point;
                            Point two = new Point(origin.X + x2, origin.Y + y2);
                            point = new Point(origin.X + x, origin.Y + y);
                            figure.Segments.Add(new Segment { Kind = 'C', C1 = reflected, C2 = two, To = point });
                            control = two;
                            previous = 'S';
                            break;
                        }
                        case 'Q':
                        {
                            double x1 = Next(data, ref i), y1 = Next(data, ref i);
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            Point one = new Point(origin.X + x1, origin.Y + y1);
                            point = new Point(origin.X + x, origin.Y + y);
                            figure.Segments.Add(new Segment { Kind = 'Q', C1 = one, To = point });
                            control = one;
                            previous = 'Q';
                            break;
                        }
                        case 'T':
                        {
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            // The same reflection for quadratics, applied only after Q or T.
                            Point reflected = (previous == 'Q') || (previous == 'T')
                                ? new Point(2 * point.X - control.X, 2 * point.Y - control.Y)
                                : point;
                            point = new Point(origin.X + x, origin.Y + y);
                            figure.Segments.Add(new Segment { Kind = 'Q', C1 = reflected, To = point });
                            // T stores its reflected point so that a chain of T commands keeps
                            // reflecting.
                            control = reflected;
                            previous = 'T';
                            break;
                        }
                        case 'A':
                        {
                            double rx = Next(data, ref i), ry = Next(data, ref i);
                            double xRotation = Next(data, ref i);
                            // Flags are read as single characters, so compact data such as 1110 10
                            // reads as flags 1 and 1, then x 10 and y 10.
                            bool largeArc = Flag(data, ref i), sweep = Flag(data, ref i);
                            double x = Next(data, ref i), y = Next(data, ref i);
                            figure = Ensure(figures, figure, point, ref start);
                            point = new Point(origin.X + x, origin.Y + y);
                            // Negative radii are taken as their absolute value, as SVG specifies.
                            figure.Segments.Add(new Segment
                            {
                                Kind = 'A',
                                To = point,
                                Radii = new Size(Math.Abs(rx), Math.Abs(ry)),
                                Rotation = xRotation,
                                Large = largeArc,
                                Clockwise = sweep
                            });
                            previous = 'A';
                            break;
                        }
                        default:
                            throw new Unsupported("path command " + command);
                    }
                }
                StreamGeometry geometry = new StreamGeometry { FillRule = FillRule.Nonzero };
                using (StreamGeometryContext build = geometry.Open())
                {
                    foreach (Figure each in figures)
                    {
                        // A figure with no segments, such as one from a trailing M 5 5, draws
                        // nothing and is skipped.
                        if (each.Segments.Count == 0)
                            continue;
                        // IsFilled: an unclosed path still strokes, and the cap drawn is whatever the attributes say
                        build.BeginFigure(each.Start, true, each.Closed);
                        foreach (Segment segment in each.Segments)
                        {
                            switch (segment.Kind)
                            {
                                case 'L':
                                    build.LineTo(segment.To, true, false);
                                    break;
                                case 'Q':
                                    build.QuadraticBezierTo(segment.C1, segment.To, true, false);
                                    break;
                                case 'C':
                                    build.BezierTo(segment.C1, segment.C2, segment.To, true, false);
                                    break;
                                case 'A':
                                    // An arc with a zero radius becomes a straight line to its end
                                    // point, as SVG requires.
                                    if ((segment.Radii.Width > 0) && (segment.Radii.Height > 0))
                                        build.ArcTo(segment.To, segment.Radii, segment.Rotation, segment.Large,
                                            segment.Clockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
                                    else
                                        build.LineTo(segment.To, true, false);
                                    break;
                            }
                        }
                    }
                }
                return geometry;
            }

            /// <summary>
            /// start is updated by reference so that a Z after this figure returns to where the
            /// figure began.
            /// </summary>
            private static Figure Ensure(List<Figure> figures, Figure figure, Point current, ref Point start)
            {
                // a drawing command with no open figure starts one at the current point
                if (figure != null)
                    return figure;
                figure = new Figure { Start = current };
                start = current;
                figures.Add(figure);
                return figure;
            }

            /// <summary>
            /// Commas and any whitespace separate numbers, and several in a row are all skipped.
            /// </summary>
            private static void SkipSeparators(string data, ref int i)
            {
                while ((i < data.Length) && (char.IsWhiteSpace(data[i]) || (data[i] == ',')))
                    i++;
            }

            /// <summary>
            /// Reads one number that must begin right after the separators; a letter or the end of
            /// the data there refuses the icon, so a command with too few numbers fails.
            /// </summary>
            private static double Next(string data, ref int i)
            {
                SkipSeparators(data, ref i);
                Match match = NumberToken.Match(data, i);
                if (!match.Success || (match.Index != i))
                    throw new Unsupported("path number");
                i = match.Index + match.Length;
                return Number(match.Value);
            }

            /// <summary>
            /// Reads one arc flag, which must be exactly the character 0 or 1.
            /// </summary>
            private static bool Flag(string data, ref int i)
            {
                SkipSeparators(data, ref i);
                if ((i >= data.Length) || ((data[i] != '0') && (data[i] != '1')))
                    throw new Unsupported("arc flag");
                return data[i++] == '1';
            }

            /// <summary>
            /// One subpath: its starting point, whether Z closed it, and its segments in order.
            /// </summary>
            private sealed class Figure
            {
                public Point Start;
                public bool Closed;
                public readonly List<Segment> Segments = new List<Segment>();
            }

            /// <summary>
            /// One path segment, whose Kind (L, Q, C or A) decides which fields are used: C1 for Q,
            /// C1 and C2 for C, and Radii, Rotation, Large and Clockwise for A.
            /// </summary>
            private struct Segment
            {
                public char Kind;
                public Point To, C1, C2;
                public Size Radii;
                public double Rotation;
                public bool Large, Clockwise;
            }
        }
    }

    /// <summary>
    /// Reads the configuration out of a collaboration link a member has copied to the clipboard.
    /// </summary>
    public static class CollaborationLink
    {
        /// <summary>The clipboard address's configuration, for the caller to validate; null if the address does not start with the prefix</summary>
        public static string ConfigFor(string clipboardText, string configPrefix)
        {
            // Blank clipboard text or a blank prefix gives null.
            if (string.IsNullOrWhiteSpace(clipboardText) || string.IsNullOrWhiteSpace(configPrefix))
                return null;
            // Both sides lose their scheme, so a link and a prefix with different schemes still
            // compare. For example, prefix s:abc? and clipboard t:ABC?k=1 become abc? and ABC?k=1,
            // which match ignoring case and give k=1.
            string address = AfterScheme(clipboardText.Trim());
            string prefix = AfterScheme(configPrefix.Trim());
            // The prefix must end with a question mark, so what follows it is the query part;
            // otherwise the result is null.
            if (!prefix.EndsWith("?", StringComparison.Ordinal))
                return null;
            if (!address.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return null;
            string configuration = address.Substring(prefix.Length);
            // A link that is exactly the prefix has nothing after it and also gives null.
            return (configuration.Length == 0) ? null : configuration;
        }

        /// <summary>The address with its scheme dropped, so the same link reads alike under any scheme</summary>
        private static string AfterScheme(string address)
        {
            // Drops everything up to and including the first colon, wherever it is; with no colon,
            // IndexOf gives -1, so the whole text is kept.
            return address.Substring(address.IndexOf(':') + 1);
        }
    }
}
