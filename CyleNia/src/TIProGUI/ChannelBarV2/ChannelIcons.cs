/*
 * Turns icon names into drawable vector figures for the channel tiles. IconShape holds one figure
 * as a shape kind plus positional string values, and ChannelIconShapes maps each icon name to its
 * ordered figures. ChannelIconDrawing.Has decides whether a name has a drawing;
 * ChannelBarLook.HasDrawnIcon relies on it to choose between a drawn icon and a picture. Build
 * asks Geometries for the name's figures, and Geometries converts each figure with GeometryOf,
 * which reads its numbers through Number. The static Cache is the only shared mutable state; it is
 * filled lazily under a lock and keeps one frozen array per name for every later caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.ChannelBarV2 {
    /// <summary>
    /// One figure of a channel's vector icon, in 24-grid coordinates: the
    /// shape's element kind and its attribute values in the fixed order of
    /// ChannelIconShapes.Fields.
    /// </summary>
    public sealed class IconShape {
        /// <summary>
        /// GeometryOf switches on this exact, case-sensitive text. Only "path", "circle", "rect"
        /// and "line" produce a geometry; any other tag yields null, and Geometries then leaves
        /// that figure out.
        /// </summary>
        public readonly string Tag;
        public readonly string[] Values;
        /// <summary>
        /// params lets each table entry list its values inline; the array built for the call is
        /// stored as given.
        /// </summary>
        public IconShape(string tag, params string[] values) {
            Tag = tag;
            Values = values;
        }
    }

    /// <summary>
    /// The vector icons' data — two tables of plain values, no drawing: which
    /// attribute values each of the four shape kinds reads in fixed order, and
    /// the 34 vector icons' shapes in their declared order. The actual
    /// drawings live in ChannelIconDrawing.
    /// </summary>
    public static class ChannelIconShapes {
        /// <summary>The four shape kinds' attribute values, read in this order;
        /// a figure without the expected values draws nothing rather than
        /// failing.</summary>
        public static readonly IDictionary<string, string[]> Fields =
            new Dictionary<string, string[]>() {
                { "path",   new[] { "d" } },
                { "circle", new[] { "cx", "cy", "r" } },
                { "rect",   new[] { "x", "y", "width", "height", "rx" } },
                { "line",   new[] { "x1", "y1", "x2", "y2" } },
            };

        /// <summary>The 34 vector icons: every icon name keys its ordered
        /// figures, each with its shape kind and its values in the Fields
        /// order.</summary>
        public static readonly IDictionary<string, IconShape[]> All =
            new Dictionary<string, IconShape[]>() {
            { "activity", new IconShape[] {
                new IconShape("path", "M 22 12 h -2.48 a 2 2 0 0 0 -1.93 1.46 l -2.35 8.36 a 0.25 0.25 0 0 1 -0.48 0 L 9.24 2.18 a 0.25 0.25 0 0 0 -0.48 0 l -2.35 8.36 A 2 2 0 0 1 4.49 12 H 2"),
            }},
            { "anchor", new IconShape[] {
                new IconShape("path", "M 12 6 v 16"),
                new IconShape("path", "m 19 13 l 2 -1 a 9 9 0 0 1 -18 0 l 2 1"),
                new IconShape("path", "M 9 11 h 6"),
                new IconShape("circle", "12", "4", "2"),
            }},
            { "arrow-down-right", new IconShape[] {
                new IconShape("path", "m 7 7 l 10 10"),
                new IconShape("path", "M 17 7 v 10 H 7"),
            }},
            { "arrow-up-from-line", new IconShape[] {
                new IconShape("path", "m 18 9 l -6 -6 l -6 6"),
                new IconShape("path", "M 12 3 v 14"),
                new IconShape("path", "M 5 21 h 14"),
            }},
            { "atom", new IconShape[] {
                new IconShape("circle", "12", "12", "1"),
                new IconShape("path", "M 20.2 20.2 c 2.04 -2.03 0.02 -7.36 -4.5 -11.9 c -4.54 -4.52 -9.87 -6.54 -11.9 -4.5 c -2.04 2.03 -0.02 7.36 4.5 11.9 c 4.54 4.52 9.87 6.54 11.9 4.5 Z"),
                new IconShape("path", "M 15.7 15.7 c 4.52 -4.54 6.54 -9.87 4.5 -11.9 c -2.03 -2.04 -7.36 -0.02 -11.9 4.5 c -4.52 4.54 -6.54 9.87 -4.5 11.9 c 2.03 2.04 7.36 0.02 11.9 -4.5 Z"),
            }},
            { "bitcoin", new IconShape[] {
                new IconShape("path", "M 11.767 19.089 c 4.924 0.868 6.14 -6.025 1.216 -6.894 m -1.216 6.894 L 5.86 18.047 m 5.908 1.042 l -0.347 1.97 m 1.563 -8.864 c 4.924 0.869 6.14 -6.025 1.215 -6.893 m -1.215 6.893 l -3.94 -0.694 m 5.155 -6.2 L 8.29 4.26 m 5.908 1.042 l 0.348 -1.97 M 7.48 20.364 l 3.126 -17.727"),
            }},
            { "brain-circuit", new IconShape[] {
                new IconShape("path", "M 12 5 a 3 3 0 1 0 -5.997 0.125 a 4 4 0 0 0 -2.526 5.77 a 4 4 0 0 0 0.556 6.588 A 4 4 0 1 0 12 18 Z"),
                new IconShape("path", "M 9 13 a 4.5 4.5 0 0 0 3 -4"),
                new IconShape("path", "M 6.003 5.125 A 3 3 0 0 0 6.401 6.5"),
                new IconShape("path", "M 3.477 10.896 a 4 4 0 0 1 0.585 -0.396"),
                new IconShape("path", "M 6 18 a 4 4 0 0 1 -1.967 -0.516"),
                new IconShape("path", "M 12 13 h 4"),
                new IconShape("path", "M 12 18 h 6 a 2 2 0 0 1 2 2 v 1"),
                new IconShape("path", "M 12 8 h 8"),
                new IconShape("path", "M 16 8 V 5 a 2 2 0 0 1 2 -2"),
                new IconShape("circle", "16", "13", ".5"),
                new IconShape("circle", "18", "3", ".5"),
                new IconShape("circle", "20", "21", ".5"),
                new IconShape("circle", "20", "8", ".5"),
            }},
            { "calendar-days", new IconShape[] {
                new IconShape("path", "M 8 2 v 4"),
                new IconShape("path", "M 16 2 v 4"),
                new IconShape("rect", "3", "4", "18", "18", "2"),
                new IconShape("path", "M 3 10 h 18"),
                new IconShape("path", "M 8 14 h 0.01"),
                new IconShape("path", "M 12 14 h 0.01"),
                new IconShape("path", "M 16 14 h 0.01"),
                new IconShape("path", "M 8 18 h 0.01"),
                new IconShape("path", "M 12 18 h 0.01"),
                new IconShape("path", "M 16 18 h 0.01"),
            }},
            { "chart-candlestick", new IconShape[] {
                new IconShape("path", "M 9 5 v 4"),
                new IconShape("rect", "7", "9", "4", "6", "1"),
                new IconShape("path", "M 9 15 v 2"),
                new IconShape("path", "M 17 3 v 2"),
                new IconShape("rect", "15", "5", "4", "8", "1"),
                new IconShape("path", "M 17 13 v 3"),
                new IconShape("path", "M 3 3 v 16 a 2 2 0 0 0 2 2 h 16"),
            }},
            { "chart-line", new IconShape[] {
                new IconShape("path", "M 3 3 v 16 a 2 2 0 0 0 2 2 h 16"),
                new IconShape("path", "m 19 9 l -5 5 l -4 -4 l -3 3"),
            }},
            { "chart-no-axes-column", new IconShape[] {
                new IconShape("path", "M 5 21 v -6"),
                new IconShape("path", "M 12 21 V 3"),
                new IconShape("path", "M 19 21 V 9"),
            }},
            { "chart-no-axes-column-increasing", new IconShape[] {
                new IconShape("path", "M 5 21 v -6"),
                new IconShape("path", "M 12 21 V 9"),
                new IconShape("path", "M 19 21 V 3"),
            }},
            { "corner-right-up", new IconShape[] {
                new IconShape("path", "m 10 9 l 5 -5 l 5 5"),
                new IconShape("path", "M 4 20 h 7 a 4 4 0 0 0 4 -4 V 4"),
            }},
            { "expand", new IconShape[] {
                new IconShape("path", "m 15 15 l 6 6"),
                new IconShape("path", "m 15 9 l 6 -6"),
                new IconShape("path", "M 21 16 v 5 h -5"),
                new IconShape("path", "M 21 8 V 3 h -5"),
                new IconShape("path", "M 3 16 v 5 h 5"),
                new IconShape("path", "m 3 21 l 6 -6"),
                new IconShape("path", "M 3 8 V 3 h 5"),
                new IconShape("path", "M 9 9 L 3 3"),
            }},
            { "flag", new IconShape[] {
                new IconShape("path", "M 4 22 V 4 a 1 1 0 0 1 0.4 -0.8 A 6 6 0 0 1 8 2 c 3 0 5 2 7.333 2 q 2 0 3.067 -0.8 A 1 1 0 0 1 20 4 v 10 a 1 1 0 0 1 -0.4 0.8 A 6 6 0 0 1 16 16 c -3 0 -5 -2 -8 -2 a 6 6 0 0 0 -4 1.528"),
            }},
            { "flame", new IconShape[] {
                new IconShape("path", "M 12 3 q 1 4 4 6.5 t 3 5.5 a 1 1 0 0 1 -14 0 a 5 5 0 0 1 1 -3 a 1 1 0 0 0 5 0 c 0 -2 -1.5 -3 -1.5 -5 q 0 -2 2.5 -4"),
            }},
            { "graduation-cap", new IconShape[] {
                new IconShape("path", "M 21.42 10.922 a 1 1 0 0 0 -0.019 -1.838 L 12.83 5.18 a 2 2 0 0 0 -1.66 0 L 2.6 9.08 a 1 1 0 0 0 0 1.832 l 8.57 3.908 a 2 2 0 0 0 1.66 0 Z"),
                new IconShape("path", "M 22 10 v 6"),
                new IconShape("path", "M 6 12.5 V 16 a 6 3 0 0 0 12 0 v -3.5"),
            }},
            { "heart", new IconShape[] {
                new IconShape("path", "M 2 9.5 a 5.5 5.5 0 0 1 9.591 -3.676 a 0.56 0.56 0 0 0 0.818 0 A 5.49 5.49 0 0 1 22 9.5 c 0 2.29 -1.5 4 -3 5.5 l -5.492 5.313 a 2 2 0 0 1 -3 0.019 L 5 15 c -1.5 -1.5 -3 -3.2 -3 -5.5"),
            }},
            { "landmark", new IconShape[] {
                new IconShape("path", "M 10 18 v -7"),
                new IconShape("path", "M 11.12 2.198 a 2 2 0 0 1 1.76 0.006 l 7.866 3.847 c 0.476 0.233 0.31 0.949 -0.22 0.949 H 3.474 c -0.53 0 -0.695 -0.716 -0.22 -0.949 Z"),
                new IconShape("path", "M 14 18 v -7"),
                new IconShape("path", "M 18 18 v -7"),
                new IconShape("path", "M 3 22 h 18"),
                new IconShape("path", "M 6 18 v -7"),
            }},
            { "layers", new IconShape[] {
                new IconShape("path", "M 12.83 2.18 a 2 2 0 0 0 -1.66 0 L 2.6 6.08 a 1 1 0 0 0 0 1.83 l 8.58 3.91 a 2 2 0 0 0 1.66 0 l 8.58 -3.9 a 1 1 0 0 0 0 -1.83 Z"),
                new IconShape("path", "M 2 12 a 1 1 0 0 0 0.58 0.91 l 8.6 3.91 a 2 2 0 0 0 1.65 0 l 8.58 -3.9 A 1 1 0 0 0 22 12"),
                new IconShape("path", "M 2 17 a 1 1 0 0 0 0.58 0.91 l 8.6 3.91 a 2 2 0 0 0 1.65 0 l 8.58 -3.9 A 1 1 0 0 0 22 17"),
            }},
            { "layout-grid", new IconShape[] {
                new IconShape("rect", "3", "3", "7", "7", "1"),
                new IconShape("rect", "14", "3", "7", "7", "1"),
                new IconShape("rect", "14", "14", "7", "7", "1"),
                new IconShape("rect", "3", "14", "7", "7", "1"),
            }},
            { "leaf", new IconShape[] {
                new IconShape("path", "M 11 20 A 7 7 0 0 1 9.8 6.1 C 15.5 5 17 4.48 19 2 c 1 2 2 4.18 2 8 c 0 5.5 -4.78 10 -10 10 Z"),
                new IconShape("path", "M 2 21 c 0 -3 1.85 -5.36 5.08 -6 C 9.5 14.52 12 13 13 12"),
            }},
            { "list-checks", new IconShape[] {
                new IconShape("path", "M 13 5 h 8"),
                new IconShape("path", "M 13 12 h 8"),
                new IconShape("path", "M 13 19 h 8"),
                new IconShape("path", "m 3 17 l 2 2 l 4 -4"),
                new IconShape("path", "m 3 7 l 2 2 l 4 -4"),
            }},
            { "moon", new IconShape[] {
                new IconShape("path", "M 20.985 12.486 a 9 9 0 1 1 -9.473 -9.472 c 0.405 -0.022 0.617 0.46 0.402 0.803 a 6 6 0 0 0 8.268 8.268 c 0.344 -0.215 0.825 -0.004 0.803 0.401"),
            }},
            { "network", new IconShape[] {
                new IconShape("rect", "16", "16", "6", "6", "1"),
                new IconShape("rect", "2", "16", "6", "6", "1"),
                new IconShape("rect", "9", "2", "6", "6", "1"),
                new IconShape("path", "M 5 16 v -3 a 1 1 0 0 1 1 -1 h 12 a 1 1 0 0 1 1 1 v 3"),
                new IconShape("path", "M 12 12 V 8"),
            }},
            { "orbit", new IconShape[] {
                new IconShape("path", "M 20.341 6.484 A 10 10 0 0 1 10.266 21.85"),
                new IconShape("path", "M 3.659 17.516 A 10 10 0 0 1 13.74 2.152"),
                new IconShape("circle", "12", "12", "3"),
                new IconShape("circle", "19", "5", "2"),
                new IconShape("circle", "5", "19", "2"),
            }},
            { "pickaxe", new IconShape[] {
                new IconShape("path", "m 14 13 l -8.381 8.38 a 1 1 0 0 1 -3.001 -3 L 11 9.999"),
                new IconShape("path", "M 15.973 4.027 A 13 13 0 0 0 5.902 2.373 c -1.398 0.342 -1.092 2.158 0.277 2.601 a 19.9 19.9 0 0 1 5.822 3.024"),
                new IconShape("path", "M 16.001 11.999 a 19.9 19.9 0 0 1 3.024 5.824 c 0.444 1.369 2.26 1.676 2.603 0.278 A 13 13 0 0 0 20 8.069"),
                new IconShape("path", "M 18.352 3.352 a 1.205 1.205 0 0 0 -1.704 0 l -5.296 5.296 a 1.205 1.205 0 0 0 0 1.704 l 2.296 2.296 a 1.205 1.205 0 0 0 1.704 0 l 5.296 -5.296 a 1.205 1.205 0 0 0 0 -1.704 Z"),
            }},
            { "scan-eye", new IconShape[] {
                new IconShape("path", "M 3 7 V 5 a 2 2 0 0 1 2 -2 h 2"),
                new IconShape("path", "M 17 3 h 2 a 2 2 0 0 1 2 2 v 2"),
                new IconShape("path", "M 21 17 v 2 a 2 2 0 0 1 -2 2 h -2"),
                new IconShape("path", "M 7 21 H 5 a 2 2 0 0 1 -2 -2 v -2"),
                new IconShape("circle", "12", "12", "1"),
                new IconShape("path", "M 18.944 12.33 a 1 1 0 0 0 0 -0.66 a 7.5 7.5 0 0 0 -13.888 0 a 1 1 0 0 0 0 0.66 a 7.5 7.5 0 0 0 13.888 0"),
            }},
            { "split", new IconShape[] {
                new IconShape("path", "M 16 3 h 5 v 5"),
                new IconShape("path", "M 8 3 H 3 v 5"),
                new IconShape("path", "M 12 22 v -8.3 a 4 4 0 0 0 -1.172 -2.872 L 3 3"),
                new IconShape("path", "m 15 9 l 6 -6"),
            }},
            { "sunrise", new IconShape[] {
                new IconShape("path", "M 12 2 v 8"),
                new IconShape("path", "m 4.93 10.93 l 1.41 1.41"),
                new IconShape("path", "M 2 18 h 2"),
                new IconShape("path", "M 20 18 h 2"),
                new IconShape("path", "m 19.07 10.93 l -1.41 1.41"),
                new IconShape("path", "M 22 22 H 2"),
                new IconShape("path", "m 8 6 l 4 -4 l 4 4"),
                new IconShape("path", "M 16 18 a 4 4 0 0 0 -8 0"),
            }},
            { "timer", new IconShape[] {
                new IconShape("line", "10", "2", "14", "2"),
                new IconShape("line", "12", "14", "15", "11"),
                new IconShape("circle", "12", "14", "8"),
            }},
            { "trending-down", new IconShape[] {
                new IconShape("path", "M 16 17 h 6 v -6"),
                new IconShape("path", "m 22 17 l -8.5 -8.5 l -5 5 L 2 7"),
            }},
            { "trending-up", new IconShape[] {
                new IconShape("path", "M 16 7 h 6 v 6"),
                new IconShape("path", "m 22 7 l -8.5 8.5 l -5 -5 L 2 17"),
            }},
            { "zap", new IconShape[] {
                new IconShape("path", "M 4 14 a 1 1 0 0 1 -0.78 -1.63 l 9.9 -10.2 a 0.5 0.5 0 0 1 0.86 0.46 l -1.92 6.02 A 1 1 0 0 0 13 10 h 7 a 1 1 0 0 1 0.78 1.63 l -9.9 10.2 a 0.5 0.5 0 0 1 -0.86 -0.46 l 1.92 -6.02 A 1 1 0 0 0 11 14 Z"),
            }},
        };
    }

    /// <summary>
    /// The vector icons, drawn for the native app: each name's figures parse
    /// once into frozen WPF Geometries, drawn as stroked vector paths on a
    /// 24-grid at any size (2-pixel round stroke, no Fill). A name without a
    /// parsable drawn icon draws nothing.
    /// </summary>
    public static class ChannelIconDrawing {
        /// <summary>The icons' own coordinate space: every figure lies on it.</summary>
        public const double Grid = 24;

        /// <summary>True for a name with a vector drawing.</summary>
        public static bool Has(string name) =>
            !string.IsNullOrEmpty(name) && (ChannelIconShapes.All.ContainsKey(name)
                || ChannelOwnArt.IsIconName(name));

        // The frozen Geometries per name, parsed once and shared; a name
        // without a parsable figure keeps an empty array.
        private static readonly Dictionary<string, Geometry[]> Cache =
            new Dictionary<string, Geometry[]>(StringComparer.Ordinal);

        /// <summary>The figures drawn for an icon name, parsed once and cached:
        /// one frozen WPF Geometry per figure. An empty list for a name
        /// without a drawing.</summary>
        public static IList<Geometry> Geometries(string name) {
            // Has rejects null, empty and unknown names before the lock is taken. Such names never
            // enter Cache, and each call for one gets a new empty array.
            if (!Has(name)) return new Geometry[0];
            // Dictionary is not built for concurrent writers. Holding the lock across both the
            // lookup and the parse means one caller fills a name's entry while any others wait,
            // then read that same entry.
            lock (Cache) {
                Geometry[] cached;
                // Every caller for a name gets the same array instance. That sharing is why each
                // geometry in it is frozen before it is stored.
                if (Cache.TryGetValue(name, out cached)) return cached;
                // Only figures that converted are collected, so a result can be shorter than the
                // name's figure list, or even empty.
                var list = new List<Geometry>();
                // A channel's own icon is drawn from its stored path.
                var shapes = ChannelOwnArt.IsIconName(name)
                    ? new IconShape[] { new IconShape("path", ChannelOwnArt.PathOf(name)) }
                    : ChannelIconShapes.All[name];
                // Table order is kept. Build adds one Path per geometry in this order, so a later
                // figure draws over an earlier one.
                foreach (var shape in shapes) {
                    var g = GeometryOf(shape);
                    if (g != null) {
                        // A frozen Freezable is read-only and usable from any thread, which the
                        // shared cached instance needs. Checking CanFreeze first avoids the
                        // InvalidOperationException that Freeze throws when it cannot freeze.
                        if (g.CanFreeze) g.Freeze();
                        list.Add(g);
                    }
                }
                // The array is cached even when it is empty, so a name whose figures all fail to
                // convert is not parsed again on later calls.
                var result = list.ToArray();
                Cache[name] = result;
                return result;
            }
        }

        /// <summary>One figure as a WPF Geometry, or null when the figure does
        /// not carry its values (never throws on a malformed entry).</summary>
        public static Geometry GeometryOf(IconShape shape) {
            // Null in gives null out, without entering the try.
            if (shape == null) return null;
            // The catch covers a null Values array, a missing index, an unparsable number, a bad
            // path string and a rejected Rect size alike; each of these ends in the null return
            // below.
            try {
                var v = shape.Values;
                switch (shape.Tag) {
                    case "path":
                        // Geometry.Parse reads WPF's path markup, which uses the same command
                        // letters as the table strings, including relative lower-case commands and
                        // arcs. A malformed string throws and is caught.
                        return Geometry.Parse(v[0]);
                    case "circle": {
                        // The single r value serves as both radii, so the ellipse is a circle. The
                        // timer's "12","14","8" gives centre (12,14) and radius 8, spanning x 4 to
                        // 20 and y 6 to 22 on the grid.
                        double r = Number(v[2]);
                        return new EllipseGeometry(new Point(Number(v[0]), Number(v[1])), r, r);
                    }
                    // Values are taken as x, y, width, height, then one corner radius used on both
                    // axes.
                    case "rect": {
                        // For calendar-days, "3","4","18","18","2" becomes a rectangle from (3,4)
                        // to (21,22) with corners rounded by 2. A negative width or height makes
                        // the Rect constructor throw, which the catch turns into null.
                        double rx = Number(v[4]);
                        return new RectangleGeometry(
                            new Rect(Number(v[0]), Number(v[1]),
                                     Number(v[2]), Number(v[3])), rx, rx);
                    }
                    // A line reads its start point from indices 0 and 1 and its end point from
                    // indices 2 and 3.
                    case "line":
                        return new LineGeometry(new Point(Number(v[0]), Number(v[1])),
                                                new Point(Number(v[2]), Number(v[3])));
                }
            } catch (Exception) { }
            // Reached both when no case matches the tag and when the try threw, so the caller
            // cannot tell these two apart.
            return null;
        }

        /// <summary>
        /// The invariant culture makes "." the decimal separator on every machine, including those
        /// whose culture writes decimals with a comma. NumberStyles.Float allows a leading sign,
        /// surrounding whitespace, exponents and a bare leading point, so ".5" reads as 0.5.
        /// Thousands separators are not accepted, and anything unreadable throws to GeometryOf's
        /// catch.
        /// </summary>
        private static double Number(string text) =>
            double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>A stroked icon of a name in a Viewbox —
        /// <c>Build("sunrise", ink, 16)</c>. No Fill: the figures are strokes
        /// with round caps and joins at 2 grid pixels.</summary>
        /// <param name="name">An icon key.</param>
        /// <param name="ink">The stroke colour, taken as-is.</param>
        /// <param name="size">Width and height in dips.</param>
        /// <returns>The icon on its grid, or null when the name has no
        /// drawing.</returns>
        public static FrameworkElement Build(string name, Brush ink, double size) {
            // Parsing and caching happen in Geometries, so each Build call after the first for a
            // name only creates the visual elements.
            IList<Geometry> geometries = Geometries(name);
            // Null tells the caller this name has no drawing, so it can show something else in its
            // place.
            if (geometries.Count == 0) return null;
            // The canvas is fixed to the full 24-unit grid rather than the figures' bounds, so
            // every icon keeps its margins inside the grid and scales by the same factor. Hit
            // testing is off on the canvas here and on the Viewbox below, so pointer input falls
            // through to whatever lies under the icon.
            var canvas = new Canvas { Width = Grid, Height = Grid, IsHitTestVisible = false };
            foreach (var g in geometries) {
                // Each Path gets its own element, but several Paths across many built icons can
                // point at the same frozen Geometry. The thickness of 2 is in grid units and
                // scales with the Viewbox: at size 16 the factor is 16/24, so the stroke draws
                // about 1.33 dips wide.
                canvas.Children.Add(new System.Windows.Shapes.Path {
                    Data = g, Stroke = ink, StrokeThickness = 2,
                    Fill = null,
                    StrokeStartLineCap = PenLineCap.Round,
                    StrokeEndLineCap = PenLineCap.Round,
                    StrokeLineJoin = PenLineJoin.Round,
                });
            }
            // Width and height are both size and the canvas is square, so Uniform fills the box
            // exactly with no letterboxing. For example, size 24 draws the icon at grid scale 1.
            return new Viewbox {
                Width = size, Height = size,
                Stretch = Stretch.Uniform,
                Child = canvas, IsHitTestVisible = false,
            };
        }
    }
}
