using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using DrawingPoint = System.Drawing.Point;
using DrawingRectangle = System.Drawing.Rectangle;
using DrawingSize = System.Drawing.Size;

namespace CyleNia.TIProGUI.ModernCard
{
    /// <summary>
    /// Where the settings cards were last left, kept per kind of card in an XML file in the
    /// layout directory. A missing or unreadable file means the defaults.
    /// </summary>
    public sealed class CardBoundsStore
    {
        public const string FileName = "CARD_WINDOWS_V2.XML";

        private readonly string _path;

        /// <summary>
        /// What ForUser returns instead of the store over the real layout directory: a test's
        /// card must not read the user's real remembered spot, or write one into it. Null in
        /// the product.
        /// </summary>
        public static CardBoundsStore Override { get; set; }

        public CardBoundsStore(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The store the cards use: the test override if there is one, the layout directory
        /// otherwise. With no layout directory, an in-memory store, so a card can still be
        /// moved and re-opened.
        /// </summary>
        public static CardBoundsStore ForUser()
        {
            if (Override != null) return Override;
            string directory = null;
            try
            {
                directory = CyleNia.TIProGUI.LayoutManager.Instance()?.Directory;
            }
            catch (Exception) { /* no layout manager, or not here yet */ }
            // Without a layout directory every caller shares one in-memory store, so spots live
            // only as long as the program runs.
            return string.IsNullOrEmpty(directory) ? InMemory : new CardBoundsStore(Path.Combine(directory, FileName));
        }

        // Per store: what each kind of card was last given, even when the file could not be written.
        private readonly Dictionary<string, SavedCardBounds> _memory = new Dictionary<string, SavedCardBounds>();

        /// <summary>The working copy, not the file's older entry, so what a card was last given is
        /// what the next card of that kind is given even when the file could not be written.</summary>
        public SavedCardBounds? Load(string kind)
        {
            if (string.IsNullOrEmpty(kind)) return null;
            lock (_memory)
            {
                SavedCardBounds memoryBounds;
                // Memory is checked before the file, so a Save whose file write failed still wins
                // over an older entry on disk.
                if (_memory.TryGetValue(kind, out memoryBounds)) return memoryBounds;
            }
            // The in-memory store has no path and never reads a file.
            if (string.IsNullOrEmpty(_path)) return null;
            try
            {
                if (!File.Exists(_path)) return null;
                XmlDocument document = new XmlDocument();
                document.Load(_path);
                foreach (XmlElement element in document.DocumentElement?.ChildNodes.OfType<XmlElement>()
                                                 ?? Enumerable.Empty<XmlElement>())
                {
                    // The first element with this KIND is used; any later duplicate is ignored,
                    // and Save likewise updates only the first.
                    if (element.GetAttribute("KIND") != kind) continue;
                    // Garbage must not become a card, so every value is checked rather than cast.
                    // The ceiling is far beyond any screen; it refuses a value that would make the
                    // card allocate, not one a real display would ask for.
                    if (!(TryInt(element, "LEFT", out int left) && TryInt(element, "TOP", out int top) &&
                          TryInt(element, "WIDTH", out int width) && TryInt(element, "HEIGHT", out int height)))
                        return null;
                    // A size under 50 or over 20000 in either direction throws the whole entry
                    // away, so the card falls back to its defaults.
                    if (width < 50 || height < 50 || width > 20000 || height > 20000) return null;

                    // The offset from the owner is optional; an absurd value is dropped rather
                    // than the card.
                    DrawingPoint? offset = null;
                    // DX and DY are kept only together and only within 100000 either way; one
                    // missing or out of range leaves the card with no offset but keeps its size
                    // and place.
                    if (TryInt(element, "DX", out int dx) && TryInt(element, "DY", out int dy) &&
                        Math.Abs(dx) <= 100000 && Math.Abs(dy) <= 100000)
                        offset = new DrawingPoint(dx, dy);

                    return new SavedCardBounds
                    {
                        Location = new DrawingPoint(left, top), UnitSize = new DrawingSize(width, height), Offset = offset
                    };
                }
                return null;
            }
            catch (Exception)
            {
                // A file that cannot be read becomes the card's defaults, not an exception that
                // stops the card from opening.
                return null;
            }
        }

        public void Save(string kind, SavedCardBounds bounds)
        {
            if (string.IsNullOrEmpty(kind)) return;
            lock (_memory)
            {
                // Memory is updated before anything touches the disk, so the value is remembered
                // whether or not the file write below succeeds.
                _memory[kind] = bounds;
            }
            if (string.IsNullOrEmpty(_path)) return;
            // Whole numbers, written in the invariant culture.
            try
            {
                XmlDocument document = new XmlDocument();
                XmlElement root = null;
                try
                {
                    // An unreadable or missing file, or one whose root is not CARD_WINDOWS, is
                    // replaced by a fresh document, which drops every other kind's entry from it.
                    if (File.Exists(_path)) { document.Load(_path); root = document.DocumentElement; }
                }
                catch (Exception) { root = null; document = new XmlDocument(); }
                if (root == null || root.Name != "CARD_WINDOWS")
                {
                    document = new XmlDocument();
                    root = document.CreateElement("CARD_WINDOWS");
                    document.AppendChild(root);
                }
                XmlElement element =
                    root.ChildNodes.OfType<XmlElement>().FirstOrDefault(c => c.GetAttribute("KIND") == kind);
                if (element == null)
                {
                    element = document.CreateElement("CARD");
                    element.SetAttribute("KIND", kind);
                    root.AppendChild(element);
                }
                element.SetAttribute("LEFT", bounds.Location.X.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("TOP", bounds.Location.Y.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("WIDTH", bounds.UnitSize.Width.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("HEIGHT", bounds.UnitSize.Height.ToString(CultureInfo.InvariantCulture));
                // Removed rather than left stale when there is no offset.
                if (bounds.Offset.HasValue)
                {
                    element.SetAttribute("DX", bounds.Offset.Value.X.ToString(CultureInfo.InvariantCulture));
                    element.SetAttribute("DY", bounds.Offset.Value.Y.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    element.RemoveAttribute("DX");
                    element.RemoveAttribute("DY");
                }
                // Written to a temporary file and moved into place, so an interrupted write cannot
                // lose the rest.
                string temporary = _path + ".tmp";
                // The temporary file sits beside the real one; a failure before the move leaves
                // the old file as it was.
                document.Save(temporary);
                // Between this delete and the move the file is absent; a Load in that gap sees no
                // file and returns null.
                if (File.Exists(_path)) File.Delete(_path);    // Move does not overwrite
                File.Move(temporary, _path);
            }
            catch (Exception) { /* losing a size a card was given is not worth failing the card for */ }
        }

        private static bool TryInt(XmlElement element, string attribute, out int value)
        {
            return int.TryParse(element.GetAttribute(attribute), NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out value);
        }

        private static readonly CardBoundsStore InMemory = new CardBoundsStore(null);
    }

    /// <summary>
    /// Where a card is given and what size it is remembered at, decided apart from the cards for the tests.
    /// </summary>
    public static class CardBoundsRules
    {
        /// <summary>A remembered size in logical units, back in pixels at the given scale.</summary>
        public static DrawingSize ToPixels(DrawingSize units, double scale)
        {
            // A scale of zero or below is treated as 1, so the size is never divided by zero or
            // turned negative.
            if (scale <= 0) scale = 1;
            return new DrawingSize((int)Math.Round(units.Width * scale), (int)Math.Round(units.Height * scale));
        }

        /// <summary>What a card's remembered size is in, relative to the scale it was made at:
        /// logical units, rounded to whole numbers.</summary>
        public static DrawingSize ToUnits(DrawingSize pixels, double scale)
        {
            if (scale <= 0) scale = 1;
            // Example: 900 by 600 pixels at scale 1.5 is kept as 600 by 400 units; ToPixels at
            // 1.25 gives 750 by 500 back.
            return new DrawingSize((int)Math.Round(pixels.Width / scale), (int)Math.Round(pixels.Height / scale));
        }

        /// <summary>
        /// Where a card is given, from the size it wants and the owner's rectangle: at its
        /// remembered offset from the owner when the card's middle would then be on the owner's
        /// screen, and otherwise centred on the owner. The size is first raised to the minimum,
        /// then the card is kept within that screen.
        /// </summary>
        public static DrawingRectangle Place(DrawingPoint? savedOffset, DrawingSize size,
                                             DrawingSize minimum,
                                             DrawingRectangle owner, IReadOnlyList<DrawingRectangle> workAreas)
        {
            // With no work areas, a single 1920 by 1080 screen at the origin stands in, so
            // ScreenOf always has an area to return.
            if (workAreas == null || workAreas.Count == 0)
                workAreas = new[] { new DrawingRectangle(0, 0, 1920, 1080) };
            // The minimum goes first, so a card remembered too small grows; the clamp to the
            // screen comes after and can still bring it back below the minimum on a small screen.
            size = new DrawingSize(Math.Max(size.Width, minimum.Width), Math.Max(size.Height, minimum.Height));

            DrawingRectangle area = ScreenOf(owner, workAreas);
            DrawingPoint defaultLocation = new DrawingPoint(owner.Left + (owner.Width - size.Width) / 2,
                                                     owner.Top + (owner.Height - size.Height) / 2);
            // The saved offset is tried at the card's final size, so a grown card whose middle
            // leaves the owner's screen is centred instead.
            DrawingPoint location =
                savedOffset.HasValue &&
                CenterIsOn(new DrawingRectangle(owner.Left + savedOffset.Value.X,
                                                owner.Top + savedOffset.Value.Y, size.Width, size.Height), area)
                    ? new DrawingPoint(owner.Left + savedOffset.Value.X, owner.Top + savedOffset.Value.Y)
                    : defaultLocation;

            size = new DrawingSize(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
            // Right edge first, then left: a card as wide as the screen ends at area.Left.
            int left = Math.Max(area.Left, Math.Min(location.X, area.Right - size.Width));
            int top = Math.Max(area.Top, Math.Min(location.Y, area.Bottom - size.Height));
            return new DrawingRectangle(left, top, size.Width, size.Height);
        }

        /// <summary>
        /// Where a dialog about a window is given: beside its owner, under it when there is
        /// room and over it when not, kept within the owner's screen and no larger than it.
        /// </summary>
        public static DrawingRectangle Beside(DrawingSize size, DrawingRectangle owner, IReadOnlyList<DrawingRectangle> workAreas, int gap = 12)
        {
            if (workAreas == null || workAreas.Count == 0)
                workAreas = new[] { new DrawingRectangle(0, 0, 1920, 1080) };

            DrawingRectangle area = ScreenOf(owner, workAreas);
            size = new DrawingSize(Math.Min(size.Width, area.Width), Math.Min(size.Height, area.Height));
            int left = owner.Left + (owner.Width - size.Width) / 2;
            int top = owner.Bottom + gap;
            // Example: owner bottom 900, gap 12, height 300, screen bottom 1040: 1212 runs over,
            // so it goes above at owner top minus 312, or, if that is off the top too, flush with
            // the screen's bottom.
            if (top + size.Height > area.Bottom)
            {
                int above = owner.Top - gap - size.Height;
                top = above >= area.Top ? above : area.Bottom - size.Height;
            }
            left = Math.Max(area.Left, Math.Min(left, area.Right - size.Width));
            top = Math.Max(area.Top, Math.Min(top, area.Bottom - size.Height));
            return new DrawingRectangle(left, top, size.Width, size.Height);
        }

        /// <summary>
        /// The offset from <paramref name="owner"/> to remember a card's spot as, or null
        /// when there is nothing to remember: an empty owner, or a card whose middle is not
        /// on its owner's screen.
        /// </summary>
        public static DrawingPoint? OffsetToKeep(DrawingRectangle card, DrawingRectangle owner, IReadOnlyList<DrawingRectangle> workAreas)
        {
            if (owner.Width <= 0 || owner.Height <= 0) return null;
            if (workAreas == null || workAreas.Count == 0)
                workAreas = new[] { new DrawingRectangle(0, 0, 1920, 1080) };
            if (!CenterIsOn(card, ScreenOf(owner, workAreas))) return null;
            // The offset is kept in pixels from the owner's top-left, and can be negative when the
            // card sits left of or above it.
            return new DrawingPoint(card.Left - owner.Left, card.Top - owner.Top);
        }

        /// <summary>
        /// A card's spot, moved down and right by <paramref name="step"/> while one of
        /// <paramref name="taken"/> is already on it, so two cards are never given the same
        /// place. The cascade stops where the next step would go off the screen.
        /// </summary>
        public static DrawingRectangle Cascade(DrawingRectangle placed, IEnumerable<DrawingPoint> taken, IReadOnlyList<DrawingRectangle> workAreas,
                                        int step = 32)
        {
            List<DrawingPoint> used = taken == null ? new List<DrawingPoint>() : taken.ToList();
            DrawingRectangle screen = workAreas == null || workAreas.Count == 0
                ? new DrawingRectangle(0, 0, 1920, 1080) : ScreenOf(placed, workAreas);
            DrawingRectangle result = placed;
            // At most a handful of cards will ever be open; the cap keeps a pathological call
            // from looping on anyway.
            for (int i = 0; i < 12 && used.Any(p => Math.Abs(p.X - result.Left) < 8 && Math.Abs(p.Y - result.Top) < 8); i++)
            {
                // A spot that would put the card off the screen it is meant for ends the cascade.
                int left = result.Left + step, top = result.Top + step;
                // The cascade stops where the next step would cross the right or bottom edge, so
                // the card may stay on a taken spot.
                if (left + result.Width > screen.Right || top + result.Height > screen.Bottom) break;
                result = new DrawingRectangle(left, top, result.Width, result.Height);
            }
            return result;
        }

        private static bool CenterIsOn(DrawingRectangle card, DrawingRectangle area) =>
            area.Contains(card.Left + card.Width / 2, card.Top + card.Height / 2);

        /// <summary>
        /// The work area the rectangle lies in, by overlap rather than by what contains its corners,
        /// so a window dragged half off a screen counts for the one holding most of it. The first
        /// area when it overlaps none; never called with an empty list.
        /// </summary>
        private static DrawingRectangle ScreenOf(DrawingRectangle where, IReadOnlyList<DrawingRectangle> workAreas)
        {
            DrawingRectangle best = workAreas[0];
            // Starting below zero lets the first area win even at zero overlap, so a rectangle on
            // no screen gets the first area.
            long bestOverlap = -1;
            foreach (DrawingRectangle area in workAreas)
            {
                DrawingRectangle overlap = DrawingRectangle.Intersect(where, area);
                // Computed in long, so the width times height of a large overlap cannot overflow
                // int.
                long overlapArea = (long)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height);
                if (overlapArea > bestOverlap) { bestOverlap = overlapArea; best = area; }
            }
            return best;
        }
    }
}
