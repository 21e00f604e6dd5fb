/*
 * Maps free-text chart or exchange names to a country and renders that country's flag as a frozen
 * WPF DrawingImage on a 30 by 20 unit field. CountryOf runs every regex in the Countries table
 * over the name and keeps the earliest match, then the longest. Only when none hits does it scan a
 * lazily built list of other .NET regions, and it caches each result in Known, null included.
 * FlagOf turns a resolved name into an image, either from the table entry's draw delegate or as a
 * coloured badge showing the region's two-letter code, and caches it in Drawn. The drawing helpers
 * all append GeometryDrawings to a DrawingGroup, so later shapes paint over earlier ones, and both
 * caches are guarded by locking on the dictionaries themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace CyleNia.TIProGUI.ModernConfig
{
    /// <summary>
    /// Finds a country in a chart or exchange name and draws its flag.
    ///
    /// Chart/article tabs keep a symbol-list name that's a sentence or a filter name
    /// ("Hong Kong Real Estate"), and we match the country's words anywhere in it,
    /// earliest and longest match first. Countries with a flag drawn here are matched
    /// first; any other region .NET knows by its English name is the fallback and gets
    /// a badge with its two-letter code.
    ///
    /// Drawing rather than shipping files draws the flags with vectors at whatever
    /// size the screen asks for.
    /// </summary>
    public static class CountryFlags
    {
        /// <summary>
        /// One country's flag, and the words (a regex alternation, matched as whole words,
        /// case-insensitively) that name it.
        /// </summary>
        private static Country C(string name, string words, Func<DrawingGroup> draw) => new Country
        {
            Name = name,
            Typed = words,
            Words = new Regex($@"\b(?:{words})\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant),
            Draw = draw
        };

        /// <summary>
        /// Shared palette for the draw delegates; each use passes through B, which builds a new
        /// frozen brush from the colour.
        /// </summary>
        private static readonly Color Red = Color.FromRgb(0xD8, 0x1E, 0x2C);
        private static readonly Color White = Colors.White;
        private static readonly Color Blue = Color.FromRgb(0x0A, 0x3D, 0x91);
        private static readonly Color Navy = Color.FromRgb(0x00, 0x24, 0x7D);
        private static readonly Color Gold = Color.FromRgb(0xFF, 0xCC, 0x00);
        private static readonly Color Green = Color.FromRgb(0x00, 0x8C, 0x45);
        private static readonly Color Black = Color.FromRgb(0x10, 0x10, 0x10);
        private static readonly Color Orange = Color.FromRgb(0xFF, 0x88, 0x3E);
        private static readonly Color Saffron = Color.FromRgb(0xFF, 0x99, 0x33);
        private static readonly Color Sky = Color.FromRgb(0x74, 0xAC, 0xDF);
        private static readonly Color Yellow = Color.FromRgb(0xFE, 0xDD, 0x00);
        private static readonly Color DarkGreen = Color.FromRgb(0x00, 0x7A, 0x3D);
        private static readonly Color Crimson = Color.FromRgb(0xC8, 0x10, 0x2E);
        private static readonly Color Royal = Color.FromRgb(0x00, 0x38, 0xA8);
        private static readonly Color Nordic = Color.FromRgb(0x00, 0x6A, 0xA7);
        private static readonly Color Teal = Color.FromRgb(0x00, 0x96, 0x39);

        /// <summary>
        /// Table order matters in two places: FindCountry keeps the earlier entry when two matches
        /// start at the same index with the same length, and OtherCountries drops any region whose
        /// name one of these regexes already matches. Each draw delegate builds a fresh
        /// DrawingGroup and runs only on a FlagOf cache miss.
        /// </summary>
        private static readonly Country[] Countries = new[]
        {
            C("Hong Kong", @"hong\s+kong|hk", () => Field(Red, g => { Circle(g, White, 15, 10, 5); Circle(g, Red, 15, 10, 2); })),
            C("Taiwan", @"taiwan(?:ese)?", () => Field(Red, g => { Rect(g, Blue, 0, 0, 15, 10); Circle(g, White, 7.5, 5, 2.6); })),
            C("South Korea", @"south\s+korea(?:n)?|korea(?:n)?", () => Field(White, g =>
            {
                // the taeguk: top half red, bottom half blue
                Pie(g, Crimson, 15, 10, 5, top: true);
                Pie(g, Navy, 15, 10, 5, top: false);
            })),
            C("South Africa", @"south\s+africa(?:n)?", () => Field(White, g =>
            {
                Rect(g, Red, 0, 0, 30, 7);
                Rect(g, Royal, 0, 13, 30, 7);
                Rect(g, Green, 0, 7.8, 30, 4.4);
                Poly(g, Black, 0, 3, 8, 10, 0, 17);
            })),
            C("United States", @"united\s+states|usa|u\.s\.a\.|america(?:n)?", () => Field(White, g =>
            {
                // red stripes over the white field, canton in the hoist
                for (int k = 0; k < 7; k++) Rect(g, Red, 0, k * 20 / 6.5, 30, 20.0 / 13);
                // The loop above lays seven red bands of height 20/13 at y = k*20/6.5, i.e. every
                // second thirteenth: k = 0 gives 0 and k = 6 gives about 18.46, ending exactly at
                // 20. The canton is painted afterwards over their top-left part.
                Rect(g, Navy, 0, 0, 13, 10.8);
            })),
            C("Canada", @"canad(?:a|ian)", () => Field(White, g =>
            {
                Rect(g, Red, 0, 0, 7.5, 20);
                Rect(g, Red, 22.5, 0, 7.5, 20);
                Star(g, Red, 15, 10.5, 5.2);
            })),
            C("Mexico", @"mexic(?:o|an)", () => Vertical(DarkGreen, White, Crimson, g => Circle(g, Color.FromRgb(0x8C, 0x5A, 0x2B), 15, 10, 2.6))),
            C("Brazil", @"brazil(?:ian)?|brasil", () => Field(Teal, g => { Poly(g, Yellow, 15, 2.5, 27, 10, 15, 17.5, 3, 10); Circle(g, Navy, 15, 10, 4.3); })),
            C("Argentina", @"argentin(?:a|e|ian)", () => Horizontal(Sky, White, Sky, g => Circle(g, Color.FromRgb(0xF6, 0xB4, 0x0E), 15, 10, 2.3))),
            C("Chile", @"chile(?:an)?", () => Field(White, g => { Rect(g, Crimson, 0, 10, 30, 10); Rect(g, Royal, 0, 0, 10, 10); Star(g, White, 5, 5.2, 2.8); })),
            C("United Kingdom", @"united\s+kingdom|uk|u\.k\.|brit(?:ain|ish)|england|english|london", () => UnionJack(30, 20)),
            C("Ireland", @"ireland|irish", () => Vertical(Green, White, Orange)),
            C("France", @"fran(?:ce|ch)|paris", () => Vertical(Blue, White, Red)),
            C("Italy", @"ital(?:y|ian)", () => Vertical(Green, White, Red)),
            C("Belgium", @"belgi(?:um|an)", () => Vertical(Black, Gold, Red)),
            C("Germany", @"german(?:y)?", () => Horizontal(Black, Red, Gold)),
            C("Netherlands", @"netherlands|dutch|holland", () => Horizontal(Crimson, White, Royal)),
            C("Russia", @"russia(?:n)?", () => Horizontal(White, Royal, Red)),
            C("Spain", @"spa(?:in|nish)", () => Field(Gold, g => { Rect(g, Crimson, 0, 0, 30, 5); Rect(g, Crimson, 0, 15, 30, 5); })),
            C("Switzerland", @"switzerland|swiss", () => Field(Red, g => { Rect(g, White, 13, 4, 4, 12); Rect(g, White, 9, 8, 12, 4); })),
            C("Sweden", @"swe(?:den|dish)", () => NordicCross(Nordic, Yellow, null)),
            C("Norway", @"norw(?:ay|egian)", () => NordicCross(Red, White, Navy)),
            C("Denmark", @"denmark|danish", () => NordicCross(Red, White, null)),
            C("Finland", @"fin(?:land|nish)", () => NordicCross(White, Navy, null)),
            C("Greece", @"gree(?:ce|k)", () => Field(White, g =>
            {
                // r = 0, 2, 4, 6, 8 gives five blue bands of height 20/9 at y = 0, 4.44, 8.89,
                // 13.33, 17.78, with white showing between; the canton and its white cross come
                // after, so they cover the bands' left ends.
                for (int r = 0; r < 9; r += 2) Rect(g, Royal, 0, r * 20.0 / 9, 30, 20.0 / 9); // nine stripes, blue on top
                Rect(g, Royal, 0, 0, 11, 11.1);                                             // canton
                Rect(g, White, 4.4, 0, 2.2, 11.1);
                Rect(g, White, 0, 4.45, 11, 2.2);
            })),
            C("Israel", @"israel(?:i)?", () => Field(White, g => { Rect(g, Royal, 0, 2, 30, 3); Rect(g, Royal, 0, 15, 30, 3); StarOfDavid(g, Royal, 15, 10, 4.2); })),
            C("India", @"india(?:n)?", () => Horizontal(Saffron, White, Green, g => { Ring(g, Navy, 15, 10, 2.3, 0.6); Circle(g, Navy, 15, 10, 0.6); })),
            C("China", @"china|chinese|prc", () => Field(Color.FromRgb(0xEE, 0x1C, 0x25), g =>
            {
                Star(g, Yellow, 6, 6, 3.6);
                Star(g, Yellow, 11, 2.6, 1.1); Star(g, Yellow, 13, 4.8, 1.1);
                Star(g, Yellow, 13, 7.8, 1.1); Star(g, Yellow, 11, 10, 1.1);
            })),
            C("Japan", @"japan(?:ese)?|tokyo", () => Field(White, g => Circle(g, Color.FromRgb(0xBC, 0x00, 0x2D), 15, 10, 6))),
            C("Singapore", @"singapore(?:an)?", () => Field(White, g => { Rect(g, Red, 0, 0, 30, 10); Circle(g, White, 6.5, 5, 3); Circle(g, Red, 7.8, 5, 2.7); })),
            C("Australia", @"australia(?:n)?|aussie", () => Field(Navy, g =>
            {
                // Scaled shrinks a fresh 30 by 20 Union Jack to 15 by 10 in the top-left quarter;
                // UnionJack is called anew here because Scaled alters the group it is given.
                g.Children.Add(Scaled(UnionJack(30, 20), 0.5));
                Star(g, White, 7.5, 15, 2.6); // Commonwealth star
                Star(g, White, 23, 5, 1.4); Star(g, White, 20, 10, 1.4); Star(g, White, 25, 12, 1.4); Star(g, White, 23, 17, 1.4);
            })),
            C("European Union", @"europe(?:an)?|eu|eurozone", () => Field(Color.FromRgb(0x00, 0x33, 0x99), g =>
            {
                for (int i = 0; i < 12; i++)
                {
                    // Twelve stars 30 degrees apart on a circle of radius 6 around (15, 10): i = 0
                    // puts one at (15, 4) at the top, i = 3 at (21, 10) on the right, running
                    // clockwise on the y-down canvas.
                    double a = i * Math.PI / 6;
                    Star(g, Yellow, 15 + 6 * Math.Sin(a), 10 - 6 * Math.Cos(a), 1.1);
                }
            })),
            C("Bermuda", @"bermud(?:a|ian)", () => Field(Crimson, g => g.Children.Add(Scaled(UnionJack(30, 20), 0.5)))),
            C("Cayman Islands", @"cayman(?:\s+islands?)?|caymans", () => Field(Navy, g =>
            {
                g.Children.Add(Scaled(UnionJack(30, 20), 0.5));
                Circle(g, White, 22, 10, 3.6);
                Circle(g, Crimson, 22, 10, 1.6);
            })),
            C("British Virgin Islands", @"british\s+virgin\s+islands|bvi", () => Field(Navy, g =>
            {
                g.Children.Add(Scaled(UnionJack(30, 20), 0.5));
                Circle(g, Green, 22, 10, 3.4);
            })),
            C("Marshall Islands", @"marshall\s+islands", () => Field(Royal, g =>
            {
                Line(g, Orange, 0, 18, 30, 4, 2.2);
                Line(g, White, 0, 15.5, 30, 1.5, 2.2);
                Star(g, White, 6.5, 6, 3);
            })),
            C("Bahamas", @"bahamas|bahamian", () => Field(Color.FromRgb(0x00, 0xAB, 0xC9), g =>
            {
                Rect(g, Color.FromRgb(0xFF, 0xC7, 0x2C), 0, 6.7, 30, 6.6);
                Poly(g, Black, 0, 0, 11, 10, 0, 20);
            })),
            C("Puerto Rico", @"puerto\s+ric(?:o|an)", () => Field(White, g =>
            {
                // Three red bands 4 tall at y = 0, 8, 16 leave white between them; the blue
                // triangle is drawn after and covers their left ends.
                for (int i = 0; i < 3; i++) Rect(g, Red, 0, i * 8, 30, 4);
                Poly(g, Royal, 0, 0, 14, 10, 0, 20);
                Star(g, White, 4.7, 10, 2.6);
            })),
            C("Panama", @"panam(?:a|anian)", () => Field(White, g =>
            {
                Rect(g, Red, 15, 0, 15, 10);
                Rect(g, Royal, 0, 10, 15, 10);
                Star(g, Royal, 7.5, 5, 2.4);
                Star(g, Red, 22.5, 15, 2.4);
            })),
            C("Colombia", @"colombia(?:n)?", () => Field(Yellow, g => { Rect(g, Royal, 0, 10, 30, 5); Rect(g, Crimson, 0, 15, 30, 5); })),
            C("Ecuador", @"ecuador(?:ian)?", () => Field(Yellow, g => { Rect(g, Royal, 0, 10, 30, 5); Rect(g, Crimson, 0, 15, 30, 5); Circle(g, Color.FromRgb(0x8C, 0x5A, 0x2B), 15, 10, 2.3); })),
            C("Venezuela", @"venezuela(?:n)?", () => Horizontal(Yellow, Royal, Crimson, g =>
            {
                // Eight small stars on an arc: the angle runs from 0.15π to 0.85π in steps of
                // 0.1π, and x = 15 - 5cos(a), y = 12 - 4sin(a) place them on an upward-bowed half
                // ellipse; i = 0 lands near (10.5, 10.2) and i = 7 near (19.5, 10.2).
                for (int i = 0; i < 8; i++) { double a = Math.PI * (0.15 + i * 0.1); Star(g, White, 15 - 5 * Math.Cos(a), 12 - 4 * Math.Sin(a), 0.7); }
            })),
            C("Peru", @"peru(?:vian)?", () => Vertical(Crimson, White, Crimson)),
            C("Uruguay", @"urugua(?:y|yan)", () => Field(White, g =>
            {
                // r = 1, 3, 5, 7 gives four blue bands starting at y = 2.22, 6.67, 11.11, 15.56 on
                // the white field; the white canton then hides their left ends so the sun sits on
                // plain white.
                for (int r = 1; r < 9; r += 2) Rect(g, Royal, 0, r * 20.0 / 9, 30, 20.0 / 9); // nine stripes, white on top
                Rect(g, White, 0, 0, 11, 11.1);                                             // canton
                Circle(g, Color.FromRgb(0xFC, 0xD1, 0x16), 5.5, 5.5, 3); // sol de Mayo
            })),
            C("Bolivia", @"bolivia(?:n)?", () => Horizontal(Crimson, Yellow, DarkGreen)),
            C("Paraguay", @"paragua(?:y|yan)", () => Horizontal(Crimson, White, Royal)),
            C("Costa Rica", @"costa\s+ric(?:a|an)", () => Field(Royal, g => { Rect(g, White, 0, 3.3, 30, 13.4); Rect(g, Crimson, 0, 6.7, 30, 6.6); })),
            C("Dominican Republic", @"dominican\s+republic", () => Field(White, g =>
            {
                // Four 13 by 8 corner blocks leave a white cross 4 wide, spanning x 13 to 17 and y
                // 8 to 12.
                Rect(g, Royal, 0, 0, 13, 8); Rect(g, Crimson, 17, 0, 13, 8);
                Rect(g, Crimson, 0, 12, 13, 8); Rect(g, Royal, 17, 12, 13, 8);
            })),
            C("Jamaica", @"jamaica(?:n)?", () => Field(Teal, g => { Poly(g, Black, 0, 2, 12, 10, 0, 18); Poly(g, Black, 30, 2, 18, 10, 30, 18); Line(g, Yellow, 0, 0, 30, 20, 3); Line(g, Yellow, 30, 0, 0, 20, 3); })),
            C("Turkey", @"turk(?:ey|ish|iye)|türkiye", () => Field(Color.FromRgb(0xE3, 0x0A, 0x17), g =>
            {
                Circle(g, White, 11, 10, 5);
                Circle(g, Color.FromRgb(0xE3, 0x0A, 0x17), 12.3, 10, 4);
                Star(g, White, 18, 10, 2.3);
            })),
            C("Poland", @"pol(?:and|ish)", () => Field(White, g => Rect(g, Crimson, 0, 10, 30, 10))),
            C("Austria", @"austria(?:n)?", () => Horizontal(Crimson, White, Crimson)),
            C("Hungary", @"hungar(?:y|ian)", () => Horizontal(Crimson, White, DarkGreen)),
            C("Czech Republic", @"czech(?:ia|\s+republic)?", () => Field(White, g => { Rect(g, Crimson, 0, 10, 30, 10); Poly(g, Royal, 0, 0, 15, 10, 0, 20); })),
            C("Portugal", @"portug(?:al|uese)", () => Field(Red, g => { Rect(g, DarkGreen, 0, 0, 12, 20); Circle(g, Yellow, 12, 10, 3.6); Circle(g, Red, 12, 10, 2.2); })),
            C("Luxembourg", @"luxembourg", () => Horizontal(Red, White, Sky)),
            C("Monaco", @"monaco|monegasque", () => Field(White, g => Rect(g, Red, 0, 0, 30, 10))),
            C("Ukraine", @"ukrain(?:e|ian)", () => Field(Yellow, g => Rect(g, Royal, 0, 0, 30, 10))),
            C("Romania", @"romania(?:n)?", () => Vertical(Royal, Yellow, Crimson)),
            C("Bulgaria", @"bulgaria(?:n)?", () => Horizontal(White, DarkGreen, Crimson)),
            C("Serbia", @"serbia(?:n)?", () => Horizontal(Crimson, Royal, White)),
            C("Croatia", @"croatia(?:n)?", () => Horizontal(Crimson, White, Royal)),
            C("Slovakia", @"slovak(?:ia)?", () => Horizontal(White, Royal, Crimson)),
            C("Slovenia", @"sloven(?:ia|ian)", () => Horizontal(White, Royal, Crimson)),
            C("Estonia", @"estonia(?:n)?", () => Horizontal(Color.FromRgb(0x00, 0x72, 0xCE), Black, White)),
            C("Latvia", @"latvia(?:n)?", () => Field(Color.FromRgb(0x9E, 0x30, 0x39), g => Rect(g, White, 0, 8, 30, 4))),
            C("Lithuania", @"lithuania(?:n)?", () => Horizontal(Color.FromRgb(0xFD, 0xB9, 0x13), DarkGreen, Crimson)),
            C("Iceland", @"iceland(?:ic)?", () => NordicCross(Royal, White, Red)),
            C("Cyprus", @"cypr(?:us|iot)", () => Field(White, g => g.Children.Add(new GeometryDrawing(B(Color.FromRgb(0xD5, 0x7A, 0x00)), null, new EllipseGeometry(new Point(15, 9), 7, 3.5))))),
            C("Malta", @"malt(?:a|ese)", () => Field(White, g => Rect(g, Crimson, 15, 0, 15, 20))),
            C("Jersey", @"(?<!new\s)jersey", () => Field(White, g => { Line(g, Red, 0, 0, 30, 20, 2.6); Line(g, Red, 30, 0, 0, 20, 2.6); })),
            C("Guernsey", @"guernsey", () => Field(White, g =>
            {
                // A red cross 5 wide, centred on x = 15 and y = 10, with a small gold block drawn
                // last over its middle.
                Rect(g, Red, 12.5, 0, 5, 20);
                Rect(g, Red, 0, 7.5, 30, 5);
                Rect(g, Gold, 14, 8.5, 2, 3);
            })),
            C("Isle of Man", @"isle\s+of\s+man|manx", () => Field(Red, g => Circle(g, White, 15, 10, 4))),
            C("New Zealand", @"new\s+zealand|kiwi", () => Field(Navy, g =>
            {
                g.Children.Add(Scaled(UnionJack(30, 20), 0.5));
                Star(g, Red, 22, 5, 1.5); Star(g, Red, 25, 10, 1.5); Star(g, Red, 19, 11, 1.5); Star(g, Red, 22, 16, 1.5);
            })),
            C("Indonesia", @"indonesia(?:n)?", () => Field(White, g => Rect(g, Red, 0, 0, 30, 10))),
            C("Philippines", @"philippines?|filipino", () => Field(Royal, g => { Rect(g, Crimson, 0, 10, 30, 10); Poly(g, White, 0, 0, 14, 10, 0, 20); Circle(g, Yellow, 5, 10, 2); })),
            C("Thailand", @"thai(?:land)?", () => Field(Crimson, g => { Rect(g, White, 0, 3.3, 30, 13.4); Rect(g, Navy, 0, 6.7, 30, 6.6); })),
            C("Vietnam", @"viet\s?nam(?:ese)?", () => Field(Color.FromRgb(0xDA, 0x25, 0x1D), g => Star(g, Yellow, 15, 10.5, 6))),
            C("Malaysia", @"malaysia(?:n)?", () => Field(White, g =>
            {
                // Seven red bands spaced 20/7 (about 2.86) apart, each half that height (20/14,
                // about 1.43), alternate with white; the 15 by 11.4 navy canton then covers the
                // top-left.
                for (int i = 0; i < 7; i++) Rect(g, Crimson, 0, i * 20.0 / 7 * 1, 30, 20.0 / 14);
                Rect(g, Navy, 0, 0, 15, 11.4);
                Circle(g, Yellow, 6.5, 5.7, 3.5); Circle(g, Navy, 7.6, 5.7, 3); Star(g, Yellow, 11.5, 5.7, 2);
            })),
            C("Kazakhstan", @"kazakh(?:stan)?", () => Field(Color.FromRgb(0x00, 0xAF, 0xCA), g => Circle(g, Color.FromRgb(0xFE, 0xC5, 0x0C), 15, 9, 4))),
            C("Pakistan", @"pakistan(?:i)?", () => Field(Color.FromRgb(0x01, 0x41, 0x1C), g => { Rect(g, White, 0, 0, 7.5, 20); Circle(g, White, 19, 10, 4.6); Circle(g, Color.FromRgb(0x01, 0x41, 0x1C), 20.4, 9, 4); Star(g, White, 22.5, 7.5, 1.6); })),
            C("Bangladesh", @"bangladesh(?:i)?", () => Field(Color.FromRgb(0x00, 0x6A, 0x4E), g => Circle(g, Color.FromRgb(0xF4, 0x2A, 0x41), 13.5, 10, 5.5))),
            C("United Arab Emirates", @"united\s+arab\s+emirates|uae|emirat(?:es|i)|dubai|abu\s+dhabi", () => Field(White, g =>
            {
                // The crimson hoist band is drawn last so it covers the left ends of the green and
                // black bands.
                Rect(g, DarkGreen, 0, 0, 30, 6.7);
                Rect(g, Black, 0, 13.3, 30, 6.7);
                Rect(g, Crimson, 0, 0, 8, 20);
            })),
            C("Saudi Arabia", @"saudi(?:\s+arabia(?:n)?)?", () => Field(Color.FromRgb(0x00, 0x6C, 0x35), g => { Rect(g, White, 7, 12, 16, 1.4); Rect(g, White, 8, 6, 14, 2); })),
            C("Qatar", @"qatar(?:i)?", () => Field(Color.FromRgb(0x8A, 0x15, 0x38), g => Rect(g, White, 0, 0, 9, 20))),
            C("Kuwait", @"kuwait(?:i)?", () => Field(White, g => { Rect(g, DarkGreen, 0, 0, 30, 6.7); Rect(g, Crimson, 0, 13.3, 30, 6.7); Poly(g, Black, 0, 0, 8, 6.7, 8, 13.3, 0, 20); })),
            C("Jordan", @"jordan(?:ian)?", () => Field(White, g => { Rect(g, Black, 0, 0, 30, 6.7); Rect(g, DarkGreen, 0, 13.3, 30, 6.7); Poly(g, Crimson, 0, 0, 14, 10, 0, 20); })),
            C("Lebanon", @"leban(?:on|ese)", () => Field(White, g => { Rect(g, Red, 0, 0, 30, 5); Rect(g, Red, 0, 15, 30, 5); Poly(g, DarkGreen, 15, 6, 19, 13, 11, 13); })),
            C("Egypt", @"egypt(?:ian)?", () => Horizontal(Crimson, White, Black, g => Circle(g, Color.FromRgb(0xC0, 0x93, 0x00), 15, 10, 2))),
            C("Morocco", @"morocc(?:o|an)", () => Field(Color.FromRgb(0xC1, 0x27, 0x2D), g => StarOutline(g, Color.FromRgb(0x00, 0x62, 0x33), 15, 10, 5))),
            C("Nigeria", @"nigeria(?:n)?", () => Vertical(Color.FromRgb(0x00, 0x87, 0x51), White, Color.FromRgb(0x00, 0x87, 0x51))),
            C("Ghana", @"ghana(?:ian)?", () => Horizontal(Crimson, Color.FromRgb(0xFC, 0xD1, 0x16), DarkGreen, g => Star(g, Black, 15, 10.3, 3))),
            C("Kenya", @"kenya(?:n)?", () => Field(White, g => { Rect(g, Black, 0, 0, 30, 6); Rect(g, Crimson, 0, 7, 30, 6); Rect(g, DarkGreen, 0, 14, 30, 6); })),
            C("Iran", @"iran(?:ian)?", () => Horizontal(Color.FromRgb(0x23, 0x9F, 0x40), White, Color.FromRgb(0xDA, 0x00, 0x00))),
            C("Iraq", @"iraq(?:i)?", () => Horizontal(Crimson, White, Black)),
        };

        //  Every other region .NET knows by its English name, with its two-letter code,
        //  longest name first - these have no flag drawn and get a badge instead
        private static readonly Lazy<List<KeyValuePair<string, string>>> OtherCountries
            = new Lazy<List<KeyValuePair<string, string>>>(() =>
        {
            // Case-insensitive keys fold the many specific cultures that share one region into a
            // single entry.
            var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var hasFlag = new HashSet<string>(Countries.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            foreach (CultureInfo culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures))
            {
                RegionInfo region;
                // A culture whose name RegionInfo rejects with ArgumentException is skipped rather
                // than aborting the whole list.
                try { region = new RegionInfo(culture.Name); }
                catch (ArgumentException) { continue; }
                // Strips a parenthesised part, a trailing " SAR", and everything up to and
                // including the first comma along with the spaces after it. So "Foo (Bar)" becomes
                // "Foo" and "Foo, Bar" becomes "Bar". A null EnglishName becomes empty and is
                // dropped by the length test below.
                string name = Regex.Replace(region.EnglishName ?? "", @"\s*\(.*\)|\s+SAR$|^.*?,\s*", "").Trim();
                // The regex test runs every drawn country's pattern against each cleaned name, a
                // one-off cost since the Lazy runs this factory once.
                if (name.Length < 4 || region.TwoLetterISORegionName.Length != 2   // too short to match safely, or no two-letter code
                    || hasFlag.Contains(name)                                      // has a drawn flag already
                    || Countries.Any(c => c.Words.IsMatch(name)))                  // already matched by a drawn flag's words
                {
                    continue;
                }
                // A later culture for the same region overwrites the earlier entry; the code is
                // upper-cased so badge text is always capitals.
                names[name] = region.TwoLetterISORegionName.ToUpperInvariant();
            }
            // Longest first matters because FindCountry returns the first region that matches: a
            // longer name that contains a shorter one, such as "North Foo" and "Foo", must be
            // tried first or the shorter would win.
            return names.OrderByDescending(p => p.Key.Length).ToList();
        });

        //  Flags built once per name, frozen so they can be shared
        private static readonly Dictionary<string, ImageSource> Drawn = new Dictionary<string, ImageSource>(StringComparer.Ordinal);

        /// <summary>
        /// Cache of CountryOf results keyed by the exact list name (ordinal, so names differing
        /// only in case are separate entries); null is stored too, so a name with no country is not
        /// scanned again.
        /// </summary>
        private static readonly Dictionary<string, string> Known = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Whole-word, case-insensitive regex for each other region, in the same longest-first
        /// order, minus NotACountryHere. That set is declared later in the class, and static fields
        /// initialize in textual order, so it can only be read here because this factory runs
        /// lazily after type initialization.
        /// </summary>
        private static readonly Lazy<List<KeyValuePair<string, Regex>>> OtherCountryWords
            = new Lazy<List<KeyValuePair<string, Regex>>>(() => OtherCountries.Value
                .Where(p => !NotACountryHere.Contains(p.Key))
                .Select(p => new KeyValuePair<string, Regex>(p.Key,
                    new Regex(@"\b" + Regex.Escape(p.Key) + @"\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)))
                .ToList());

        /// <summary>
        /// Fallback flag for a region with no drawn flag: a field in one of eight colours chosen
        /// from the code, a translucent band along the top, and the code in white bold text.
        /// </summary>
        private static DrawingGroup Badge(string code)
        {
            Color[] palette = { Royal, Crimson, DarkGreen, Navy, Color.FromRgb(0x6A, 0x1B, 0x9A), Color.FromRgb(0x00, 0x83, 0x8F), Color.FromRgb(0xC1, 0x51, 0x00), Color.FromRgb(0x2E, 0x7D, 0x32) };
            int stable = code.Aggregate(17, (h, ch) => h * 31 + ch); // String.GetHashCode is randomized per process; this keeps a code's colour the same every run
            // Example: for "AB", 17*31+65 = 592, then 592*31+66 = 18418, and 18418 % 8 = 2, which
            // picks DarkGreen.
            var group = Field(palette[Math.Abs(stable) % palette.Length]);
            Rect(group, Color.FromArgb(0x55, 0xFF, 0xFF, 0xFF), 0, 0, 30, 4); // a hairline of light on top
            var text = new FormattedText(code, CultureInfo.InvariantCulture, System.Windows.FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Segoe UI"), System.Windows.FontStyles.Normal, System.Windows.FontWeights.Bold,
                    System.Windows.FontStretches.Normal), 10, Brushes.White, 1.0);
            // The text is turned into geometry so it can sit in the DrawingGroup like the other
            // shapes; the origin uses the measured text size to centre it on x = 15 and y = 12.5.
            var ink = text.BuildGeometry(new Point(15 - text.Width / 2, 12.5 - text.Height / 2));
            ink.Freeze();
            group.Children.Add(new GeometryDrawing(B(White), null, ink));
            return group;
        }

        /// <summary>
        /// Draws an unfilled five-pointed star outline with a 0.9-wide stroke.
        /// </summary>
        private static void StarOutline(DrawingGroup g, Color c, double cx, double cy, double r)
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext sgc = geo.Open())
            {
                for (int i = 0; i < 5; i++)
                {
                    // Stepping 144 degrees (4π/5) from the top visits every second vertex of a
                    // pentagon, so the five lines cross to form the star; the figure is closed
                    // back to the first point and left unfilled.
                    double a = -Math.PI / 2 + i * 4 * Math.PI / 5;
                    var p = new Point(cx + r * Math.Cos(a), cy + r * Math.Sin(a));
                    if (i == 0) sgc.BeginFigure(p, false, true);
                    else sgc.LineTo(p, true, false);
                }
            }
            geo.Freeze();
            g.Children.Add(new GeometryDrawing(null, new Pen(B(c), 0.9), geo));
        }

        /// <summary>Resolves a chart or exchange name to the country it's about, or null.</summary>
        public static string CountryOf(string listName)
        {
            // Blank input returns null before the cache is touched, so it is never stored.
            if (string.IsNullOrWhiteSpace(listName)) return null;
            lock (Known) { if (Known.TryGetValue(listName, out string good)) return good; }
            string found = FindCountry(listName);
            // The lock is released during the search, so two threads can resolve the same new name
            // at once; both compute the same answer and the second write just replaces the first.
            lock (Known) Known[listName] = found;
            return found;
        }

        // The earliest match wins, and at the same place the longer one; countries with a
        // drawn flag are tried before the other regions
        private static string FindCountry(string listName)
        {
            // at and len track the best match so far; at starts at int.MaxValue, so the first hit
            // always wins the first comparison.
            Country best = null;
            int at = int.MaxValue, len = 0;
            foreach (Country country in Countries)
            {
                var hit = country.Words.Match(listName);
                // Earliest index wins, then the longer match at that index, and an exact tie keeps
                // the earlier table entry. For "Japan vs China", Japan hits at 0 and China at 9,
                // so Japan is chosen whatever their order in the table.
                if (hit.Success && (hit.Index < at || (hit.Index == at && hit.Length > len)))
                {
                    best = country; at = hit.Index; len = hit.Length;
                }
            }
            // A drawn-flag country is returned whenever any of their regexes matches, even if
            // another region's name appears earlier in the text.
            if (best != null)
            {
                return best.Name;
            }

            // Other regions are taken on the first match in list order (longest name first), not
            // on the earliest position in the text.
            foreach (var country in OtherCountryWords.Value)
            {
                if (country.Value.IsMatch(listName)) return country.Key;
            }
            return null;
        }

        /// <summary>
        /// Resolves a list name and returns its flag or badge, or null when no country is found.
        /// </summary>
        public static ImageSource For(string listName)
        {
            string country = CountryOf(listName);
            return country == null ? null : FlagOf(country);
        }

        /// <summary>Whether a country's flag is drawn here rather than shown as a badge.</summary>
        public static bool IsDrawn(string countryName) => Countries.Any(c => c.Name == countryName);

        /// <summary>The flag (or badge) for a country name, or null when the name is unknown.</summary>
        public static ImageSource FlagOf(string countryName)
        {
            // A cached image for the exact name skips all drawing.
            lock (Drawn) { if (Drawn.TryGetValue(countryName, out ImageSource cached)) return cached; }
            // Drawn countries are matched by exact, case-sensitive name, while the badge lookup
            // below ignores case. Because OtherCountries excludes drawn names, pass drawn names
            // exactly as CountryOf returns them.
            Country country = Countries.FirstOrDefault(c => c.Name == countryName);
            DrawingGroup group;
            if (country != null)
            {
                group = country.Draw();
            }
            else
            {
                string code = OtherCountries.Value
                    .Where(p => p.Key.Equals(countryName, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Value)
                    .FirstOrDefault();
                // An unknown name returns null without touching the cache.
                if (code == null) return null;
                group = Badge(code);
            }
            // Clips every flag and badge to the 30 by 20 field with corners rounded at radius 2.5,
            // hiding anything drawn past the edges.
            group.ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, 30, 20), 2.5, 2.5);
            var image = new DrawingImage(group);
            // Freezing makes the image read-only, so the one cached instance can be shared, across
            // threads too.
            image.Freeze();
            lock (Drawn) Drawn[countryName] = image;
            return image;
        }

        /// <summary>
        /// Names of the countries with drawn flags, in table order.
        /// </summary>
        public static IEnumerable<string> Names => Countries.Select(c => c.Name);

        /// <summary>
        /// Name and pattern pairs for every matchable country. Drawn ones come first as their raw
        /// alternations, longest pattern text first, followed by the other regions, longest name
        /// first, minus NotACountryHere. These patterns carry no \b boundaries, unlike the regexes
        /// C builds.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> Patterns
        {
            get
            {
                // Regex.Escape turns each space into "\ ", which is then widened to \s+ so a
                // multi-word region name matches across any run of whitespace, as the drawn
                // patterns do.
                return Countries.OrderByDescending(c => c.Typed.Length)
                        .Select(c => new KeyValuePair<string, string>(c.Name, c.Typed))
                    .Concat(OtherCountries.Value
                        .Where(p => !NotACountryHere.Contains(p.Key))
                        .Select(p => new KeyValuePair<string, string>(p.Key, Regex.Escape(p.Key).Replace(@"\ ", @"\s+"))));
            }
        }

        //  Region names that are also ordinary words or given names, so they aren't matched
        private static readonly HashSet<string> NotACountryHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Georgia", "Chad", "Jordan", "Guinea", "Niger", "Mali", "Togo", "Oman",
        };

        // All flags are drawn on a 30 x 20 field
        private static DrawingGroup Field(Color background, Action<DrawingGroup> more = null)
        {
            // Every flag starts with a full 30 by 20 rectangle of the background; the optional
            // callback then adds shapes on top in call order.
            var group = new DrawingGroup();
            Rect(group, background, 0, 0, 30, 20);
            more?.Invoke(group);
            return group;
        }

        /// <summary>
        /// Three vertical bands 10 wide: the middle colour is the field, the left and right bands
        /// cover x 0 to 10 and 20 to 30, and any extra shapes go on top.
        /// </summary>
        private static DrawingGroup Vertical(Color left, Color middle, Color right, Action<DrawingGroup> more = null) => Field(middle, g =>
        {
            Rect(g, left, 0, 0, 10, 20);
            Rect(g, right, 20, 0, 10, 20);
            more?.Invoke(g);
        });

        /// <summary>
        /// Three horizontal bands 20/3 tall: the top one at y = 0 and the bottom one at 40/3, with
        /// the middle colour showing between.
        /// </summary>
        private static DrawingGroup Horizontal(Color top, Color middle, Color bottom, Action<DrawingGroup> more = null) => Field(middle, g =>
        {
            Rect(g, top, 0, 0, 30, 20.0 / 3);
            Rect(g, bottom, 0, 40.0 / 3, 30, 20.0 / 3);
            more?.Invoke(g);
        });

        /// <summary>
        /// A cross 4 wide centred on x = 10 and y = 10, set towards the hoist on the 30-wide field;
        /// when inner is given, a 2-wide cross of that colour is drawn along its middle.
        /// </summary>
        private static DrawingGroup NordicCross(Color field, Color cross, Color? inner) => Field(field, g =>
        {
            Rect(g, cross, 8, 0, 4, 20);
            Rect(g, cross, 0, 8, 30, 4);
            if (inner.HasValue)
            {
                Rect(g, inner.Value, 9, 0, 2, 20);
                Rect(g, inner.Value, 0, 9, 30, 2);
            }
        });

        /// <summary>
        /// Paint order matters: white diagonals 4 wide go first, thin red diagonals over them, then
        /// the white upright cross 6 wide and the red one 3.6 wide, so the straight crosses cover
        /// the diagonals at the centre. w and h set the diagonal ends and the cross centres.
        /// </summary>
        private static DrawingGroup UnionJack(double w, double h) => Field(Navy, g =>
        {
            Line(g, White, 0, 0, w, h, 4);
            Line(g, White, w, 0, 0, h, 4);
            Line(g, Red, 0, 0, w, h, 1.4);
            Line(g, Red, w, 0, 0, h, 1.4);
            Rect(g, White, w / 2 - 3, 0, 6, h);
            Rect(g, White, 0, h / 2 - 3, w, 6);
            Rect(g, Red, w / 2 - 1.8, 0, 3.6, h);
            Rect(g, Red, 0, h / 2 - 1.8, w, 3.6);
        });

        /// <summary>
        /// The clip is set in the group's own coordinates and the transform applies after it, so
        /// the clip scales too: at 0.5, a 30 by 20 group ends up 15 by 10 at the origin. It changes
        /// and returns the group it was given.
        /// </summary>
        private static Drawing Scaled(DrawingGroup group, double scale)
        {
            // The thick diagonal strokes reach past the 30 by 20 corners; this clip keeps them
            // inside the shrunken area.
            group.ClipGeometry = new RectangleGeometry(new System.Windows.Rect(0, 0, 30, 20));
            group.Transform = new ScaleTransform(scale, scale);
            return group;
        }

        /// <summary>
        /// Each call makes a new brush and freezes it, so every drawing built from it can be frozen
        /// and shared.
        /// </summary>
        private static Brush B(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        private static void Rect(DrawingGroup g, Color c, double x, double y, double w, double h)
        {
            g.Children.Add(new GeometryDrawing(B(c), null, new RectangleGeometry(new System.Windows.Rect(x, y, w, h))));
        }

        private static void Circle(DrawingGroup g, Color c, double cx, double cy, double r)
        {
            g.Children.Add(new GeometryDrawing(B(c), null, new EllipseGeometry(new Point(cx, cy), r, r)));
        }

        /// <summary>
        /// Stroked, unfilled circle; the stroke is centred on radius r, so it spans r plus or minus
        /// half the thickness.
        /// </summary>
        private static void Ring(DrawingGroup g, Color c, double cx, double cy, double r, double thickness)
        {
            g.Children.Add(new GeometryDrawing(null, new Pen(B(c), thickness), new EllipseGeometry(new Point(cx, cy), r, r)));
        }

        private static void Line(DrawingGroup g, Color c, double x1, double y1, double x2, double y2, double thickness)
        {
            g.Children.Add(new GeometryDrawing(null, new Pen(B(c), thickness), new LineGeometry(new Point(x1, y1), new Point(x2, y2))));
        }

        /// <summary>
        /// xy holds x, y pairs: the first pair starts the figure, each later pair adds a straight
        /// edge, and the figure is closed and filled. An odd trailing number is ignored by the i +
        /// 1 test.
        /// </summary>
        private static void Poly(DrawingGroup g, Color c, params double[] xy)
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext sgc = geo.Open())
            {
                sgc.BeginFigure(new Point(xy[0], xy[1]), true, true);
                for (int i = 2; i + 1 < xy.Length; i += 2)
                {
                    sgc.LineTo(new Point(xy[i], xy[i + 1]), true, false);
                }
            }
            geo.Freeze();
            g.Children.Add(new GeometryDrawing(B(c), null, geo));
        }

        /// <summary>
        /// Filled five-pointed star: ten points 36 degrees apart starting straight up (y grows
        /// downward, so -π/2 is up), alternating between radius r and 0.4r, passed to Poly as one
        /// closed shape.
        /// </summary>
        private static void Star(DrawingGroup g, Color c, double cx, double cy, double r)
        {
            var points = new double[20];
            for (int i = 0; i < 10; i++)
            {
                double radius = i % 2 == 0 ? r : r * 0.4;
                double a = -Math.PI / 2 + i * Math.PI / 5;
                points[i * 2] = cx + radius * Math.Cos(a);
                points[i * 2 + 1] = cy + radius * Math.Sin(a);
            }
            Poly(g, c, points);
        }

        private static void StarOfDavid(DrawingGroup g, Color c, double cx, double cy, double r)
        {
            // Two triangles of radius r, one pointing up from the top and one pointing down, each
            // stroked 0.9 wide and left unfilled, so they overlap into a six-pointed outline.
            foreach (double start in new[] { -Math.PI / 2, Math.PI / 2 })
            {
                var p = new double[6];
                for (int i = 0; i < 3; i++)
                {
                    double a = start + i * 2 * Math.PI / 3;
                    p[i * 2] = cx + r * Math.Cos(a);
                    p[i * 2 + 1] = cy + r * Math.Sin(a);
                }
                var geo = new StreamGeometry();
                using (StreamGeometryContext sgc = geo.Open())
                {
                    sgc.BeginFigure(new Point(p[0], p[1]), false, true);
                    sgc.LineTo(new Point(p[2], p[3]), true, false);
                    sgc.LineTo(new Point(p[4], p[5]), true, false);
                }
                geo.Freeze();
                g.Children.Add(new GeometryDrawing(null, new Pen(B(c), 0.9), geo));
            }
        }

        /// <summary>
        /// Half-disc of radius r on the horizontal diameter through (cx, cy). The arc runs from the
        /// left point to the right one, clockwise over the top when top is true and
        /// counter-clockwise under the bottom otherwise, and closing the figure fills the area
        /// between arc and diameter.
        /// </summary>
        private static void Pie(DrawingGroup g, Color c, double cx, double cy, double r, bool top)
        {
            var geo = new StreamGeometry();
            using (StreamGeometryContext sgc = geo.Open())
            {
                sgc.BeginFigure(new Point(cx - r, cy), true, true);
                sgc.ArcTo(new Point(cx + r, cy), new Size(r, r), 0, false,
                    top ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
            }
            geo.Freeze();
            g.Children.Add(new GeometryDrawing(B(c), null, geo));
        }

        /// <summary>
        /// One table entry. Name is the key used by FindCountry, FlagOf, IsDrawn and both caches;
        /// Typed is the raw alternation exposed through Patterns; Words is that alternation
        /// compiled with word boundaries; Draw builds a new, unclipped group on every call.
        /// </summary>
        private sealed class Country
        {
            public string Name;
            public string Typed;
            public Regex Words;
            public Func<DrawingGroup> Draw;
        }
    }
}
