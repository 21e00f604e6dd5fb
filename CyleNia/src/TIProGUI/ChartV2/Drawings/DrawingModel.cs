/*
 * Holds chart drawings as time/price anchors per symbol, with undo/redo, and saves each symbol's
 * list as JSON. DrawingStore loads a symbol's list through IDrawingPersistence the first time it
 * is touched. Add, Update, Remove, Undo and Redo all go through Apply, which changes that list,
 * saves the whole list and then raises Changed. Drawings passed in are cloned into edit snapshots
 * and cloned again into the list, but For and Find hand back the stored list and instances
 * themselves. DrawingFileStore writes through a temp file and, on an unreadable file, returns an
 * empty list with an error and keeps a timestamped copy; MemoryDrawingPersistence keeps cloned
 * lists and counts saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CyleNia.TIProGUI.ChartV2.Drawings
{
    /// <summary>
    /// A drawing is a set of <em>time anchors</em> (slot + price), not pixels, so the
    /// same anchors land on the same quotes at any zoom.
    /// </summary>
    public struct DrawingAnchor
    {
        public DrawingAnchor(double timeT, double price)
        {
            TimeT = timeT;
            Price = price;
        }

        /// <summary>
        /// DrawingGeometry maps this to a slot through SlotAxis.SlotOf before converting it to X.
        /// </summary>
        public double TimeT;
        public double Price;
    }

    public sealed class DrawingStyle
    {
        /// <summary>
        /// These defaults match the fallbacks ReadDrawing uses for missing fields.
        /// </summary>
        public string Color = "#2962FF";
        public double Width = 2;
        public DashStyleKind Dash;
        public double FillOpacity = 0.20;

        /// <summary>
        /// A shallow copy suffices because the fields are a string, doubles and an enum.
        /// </summary>
        public DrawingStyle Clone() => (DrawingStyle)MemberwiseClone();
    }

    public sealed class ChartDrawing
    {
        /// <summary>
        /// Clone keeps this Id, which is how Update and Apply find the stored drawing; ReadDrawing
        /// overwrites it with the saved one.
        /// </summary>
        public Guid Id = Guid.NewGuid();
        public DrawingKind Kind;

        /// <summary>Kind-dependent anchors: 2 endpoints for lines/rect, 1 for horizontal and vertical lines.</summary>
        public DrawingAnchor[] Anchors = new DrawingAnchor[0];

        public DrawingStyle Style = new DrawingStyle();
        public bool Locked;
        public bool Visible = true;

        public ChartDrawing Clone()
        {
            var c = (ChartDrawing)MemberwiseClone();
            // MemberwiseClone would share the anchor array and style, so both are copied; the
            // anchors are structs, so the array copy is independent.
            c.Anchors = (DrawingAnchor[])Anchors.Clone();
            c.Style = Style.Clone();
            return c;
        }

        public ChartDrawing Duplicate()
        {
            // A fresh Id makes the copy a separate drawing for the store rather than a replacement
            // of the source.
            var c = Clone();
            c.Id = Guid.NewGuid();
            return c;
        }

        /// <summary>
        /// Every kind not listed, Rectangle included, takes 2; Build and ReadDrawing both reject
        /// drawings that disagree with this count.
        /// </summary>
        public static int AnchorCountOf(DrawingKind kind)
        {
            switch (kind)
            {
                case DrawingKind.HorizontalLine:
                case DrawingKind.HorizontalRay:
                case DrawingKind.VerticalLine:
                    return 1;
                default:
                    return 2;
            }
        }

        public static string NameOf(DrawingKind kind)
        {
            switch (kind)
            {
                case DrawingKind.TrendLine: return "Trend line";
                case DrawingKind.Ray: return "Ray";
                case DrawingKind.ExtendedLine: return "Extended line";
                case DrawingKind.HorizontalLine: return "Horizontal line";
                case DrawingKind.HorizontalRay: return "Horizontal ray";
                case DrawingKind.VerticalLine: return "Vertical line";
                case DrawingKind.Rectangle: return "Rectangle";
                default: return kind.ToString();
            }
        }

        /// <summary>
        /// The anchors array is stored as given, neither copied nor checked against AnchorCountOf.
        /// </summary>
        public static ChartDrawing Create(DrawingKind kind, params DrawingAnchor[] anchors)
            => new ChartDrawing { Kind = kind, Anchors = anchors };
    }

    /// <summary>
    /// One undoable mutation. Storing before+after is what lets undo restore a drawing
    /// that was edited — full value snapshots.
    /// </summary>
    internal sealed class DrawingEdit
    {
        public string Symbol;
        public ChartDrawing Before; // null = add
        public ChartDrawing After;  // null = delete
    }

    /// <summary>
    /// Per-symbol drawing collections + undo/redo. Load is lazy per symbol. Every
    /// mutation writes the symbol's file inside the edit.
    /// </summary>
    public sealed class DrawingStore
    {
        private readonly IDrawingPersistence _persistence;
        /// <summary>
        /// Ordinal case-insensitive keys let "abc" and "ABC" share one list, matching PathFor's
        /// upper-casing.
        /// </summary>
        private readonly Dictionary<string, List<ChartDrawing>> _bySymbol =
            new Dictionary<string, List<ChartDrawing>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A single history spans all symbols; each edit carries the symbol it applies to.
        /// </summary>
        private readonly Stack<DrawingEdit> _undo = new Stack<DrawingEdit>();
        private readonly Stack<DrawingEdit> _redo = new Stack<DrawingEdit>();
        /// <summary>
        /// An entry is written when a symbol's first load fails and stays after later saves.
        /// </summary>
        private readonly Dictionary<string, string> _loadErrors =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public DrawingStore(IDrawingPersistence persistence)
        {
            _persistence = persistence;
        }

        /// <summary>Fires with the symbol whose collection changed.</summary>
        public event Action<string> Changed;

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;

        /// <summary>
        /// Returns null when the symbol loaded cleanly or has not been loaded yet.
        /// </summary>
        public string LoadError(string symbol)
        {
            return _loadErrors.TryGetValue(symbol, out string e) ? e : null;
        }

        /// <summary>
        /// Triggers the lazy load and returns the live list; changing it directly skips undo,
        /// saving and Changed.
        /// </summary>
        public IList<ChartDrawing> For(string symbol) => ListFor(symbol);

        public ChartDrawing Find(string symbol, Guid id)
        {
            return ListFor(symbol).FirstOrDefault(d => d.Id == id);
        }

        public void Add(string symbol, ChartDrawing drawing)
        {
            // An Id already in the list gets appended as a second entry, and lookups by Id then
            // reach the first one.
            Apply(new DrawingEdit { Symbol = symbol, Before = null, After = drawing.Clone() }, record: true);
        }

        public void Update(string symbol, ChartDrawing after)
        {
            var before = Find(symbol, after.Id);
            // An unknown Id throws here, whereas Remove returns silently.
            if (before == null)
                throw new InvalidOperationException("No drawing " + after.Id + " for " + symbol);
            Apply(new DrawingEdit { Symbol = symbol, Before = before.Clone(), After = after.Clone() }, record: true);
        }

        public void Remove(string symbol, Guid id)
        {
            var before = Find(symbol, id);
            if (before == null)
                return;
            Apply(new DrawingEdit { Symbol = symbol, Before = before.Clone(), After = null }, record: true);
        }

        public void Undo()
        {
            if (_undo.Count == 0)
                return;
            var e = _undo.Pop();
            // Swapping Before and After inverts the edit: an undone add removes by Id, an undone
            // remove re-adds and an undone update restores the old snapshot. The edit moves to
            // redo even if Apply finds nothing to change.
            Apply(
                new DrawingEdit { Symbol = e.Symbol, Before = e.After, After = e.Before },
                record: false);
            _redo.Push(e);
        }

        public void Redo()
        {
            if (_redo.Count == 0)
                return;
            var e = _redo.Pop();
            // Replays the original edit unchanged; record is false because this method moves it
            // between stacks itself.
            Apply(e, record: false);
            _undo.Push(e);
        }

        private void Apply(DrawingEdit e, bool record)
        {
            var list = ListFor(e.Symbol);
            if (e.Before == null)
            {
                // Cloning keeps the list entry apart from the history snapshot, so later changes
                // through Find cannot alter what undo restores.
                list.Add(e.After.Clone());
            }
            else
            {
                var i = list.FindIndex(d => d.Id == e.Before.Id);
                // A missing drawing ends the edit with no history entry, save or Changed event.
                if (i < 0)
                    return;
                if (e.After == null)
                    list.RemoveAt(i);
                else
                    list[i] = e.After.Clone();
            }
            if (record)
            {
                _undo.Push(e);
                // A new edit invalidates redo, since those entries were built on the state before
                // it.
                _redo.Clear();
            }
            // The whole list is saved on every change, undo and redo included; if Save throws, the
            // list is already changed and Changed does not fire.
            _persistence.Save(e.Symbol, list);
            Changed?.Invoke(e.Symbol);
        }

        private List<ChartDrawing> ListFor(string symbol)
        {
            if (_bySymbol.TryGetValue(symbol, out var list))
                return list;
            string error;
            // A null from persistence becomes an empty list, and even after a load error that list
            // is cached, so the next edit overwrites the file.
            list = _persistence.Load(symbol, out error) ?? new List<ChartDrawing>();
            if (error != null)
                _loadErrors[symbol] = error;
            _bySymbol[symbol] = list;
            return list;
        }
    }

    public sealed class DrawingFileStore : IDrawingPersistence
    {
        public const int CurrentVersion = 1;

        private readonly string _folder;

        public DrawingFileStore(string folder)
        {
            _folder = folder;
        }

        public string PathFor(string symbol)
        {
            // '/', '\\', '..' in a signal symbol would escape the folder.
            var safe = new StringBuilder();
            // Upper-casing makes differently cased symbols share a file; "a/b" becomes
            // "A_2fB.drawings.json", and '_' itself is escaped as "_5f".
            foreach (var c in symbol.ToUpperInvariant())
                if ((c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9') || c == '-' || c == '.')
                    safe.Append(c);
                else
                    safe.Append('_').Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
            return Path.Combine(_folder, safe + ".drawings.json");
        }

        /// <summary>
        /// Returns the empty list when there is no file. On a parse failure OR a
        /// half-grown file, returns the empty list with <paramref name="error"/> set and
        /// copies the file aside.
        /// </summary>
        public List<ChartDrawing> Load(string symbol, out string error)
        {
            error = null;
            var path = PathFor(symbol);
            if (!File.Exists(path))
                return new List<ChartDrawing>();
            try
            {
                var root = JObject.Parse(File.ReadAllText(path, Encoding.UTF8));
                // A missing version reads as 0 and is accepted.
                int version = (int?)root["version"] ?? 0;
                if (version > CurrentVersion)
                {
                    // A newer file takes the failure path below, so it is copied aside and an
                    // empty list is returned.
                    throw new InvalidDataException("saved by a newer version (" + version + ")");
                }
                var list = new List<ChartDrawing>();
                // A missing or non-array "drawings" gives an empty list with no error.
                var arr = root["drawings"] as JArray;
                if (arr != null)
                    foreach (JToken token in arr)
                        list.Add(ReadDrawing((JObject)token));
                return list;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                // Keep the bytes: a half-grown file is unparseable too, and overwriting
                // it with the next save would lose the user's drawings.
                try
                {
                    // With overwrite false, a second failure within the same UTC second throws
                    // IOException, which is swallowed, so no second copy is made.
                    File.Copy(
                        path,
                        path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        overwrite: false);
                }
                catch (IOException)
                {
                    // best effort
                }
                return new List<ChartDrawing>();
            }
        }

        /// <summary>
        /// Writing to a temp file and swapping it in leaves the previous file whole if writing
        /// fails partway.
        /// </summary>
        public void Save(string symbol, IList<ChartDrawing> drawings)
        {
            Directory.CreateDirectory(_folder);
            var drawingsJson = new JArray();
            foreach (var d in drawings)
            {
                drawingsJson.Add(WriteDrawing(d));
            }
            var root = new JObject
            {
                { "version", CurrentVersion },
                { "symbol", symbol.ToUpperInvariant() },
                { "drawings", drawingsJson },
            };
            var path = PathFor(symbol);
            var tmp = path + ".tmp";
            // UTF8Encoding(false) writes no byte-order mark.
            File.WriteAllText(tmp, JsonConvert.SerializeObject(root, Formatting.Indented), new UTF8Encoding(false));
            if (File.Exists(path))
            {
                // File.Replace needs an existing destination, so the first save moves the temp
                // file instead.
                File.Replace(tmp, path, null);
            }
            else
            {
                File.Move(tmp, path);
            }
        }

        /// <summary>
        /// Kind and dash are written as enum names and the Id in "D" form, which ReadDrawing parses
        /// back.
        /// </summary>
        private static JObject WriteDrawing(ChartDrawing d)
        {
            var anchors = new JArray();
            foreach (var a in d.Anchors)
                anchors.Add(new JObject { { "t", a.TimeT }, { "p", a.Price } });
            return new JObject
            {
                { "id", d.Id.ToString("D") },
                { "kind", d.Kind.ToString() },
                { "anchors", anchors },
                { "color", d.Style.Color },
                { "width", d.Style.Width },
                { "dash", d.Style.Dash.ToString() },
                { "fill", d.Style.FillOpacity },
                { "locked", d.Locked },
                { "visible", d.Visible },
            };
        }

        /// <summary>
        /// Id, kind and anchors are required and throw when missing or malformed, which Load turns
        /// into an error; style, lock and visibility fall back to defaults.
        /// </summary>
        private static ChartDrawing ReadDrawing(JObject o)
        {
            var d = new ChartDrawing
            {
                Id = Guid.Parse((string)o["id"]),
                Kind = (DrawingKind)Enum.Parse(typeof(DrawingKind), (string)o["kind"]),
            };
            var anchors = new List<DrawingAnchor>();
            foreach (JToken a in (JArray)o["anchors"])
                anchors.Add(new DrawingAnchor((double)a["t"], (double)a["p"]));
            // A count that disagrees with the kind rejects the whole file instead of loading a
            // shape Build would draw empty.
            if (anchors.Count != ChartDrawing.AnchorCountOf(d.Kind))
                throw new InvalidDataException(d.Kind + " has " + anchors.Count + " anchors");
            d.Anchors = anchors.ToArray();
            d.Style = new DrawingStyle
            {
                Color = (string)o["color"] ?? "#2962FF",
                Width = (double?)o["width"] ?? 2,
                Dash = (DashStyleKind)Enum.Parse(typeof(DashStyleKind), (string)o["dash"] ?? "Solid"),
                FillOpacity = (double?)o["fill"] ?? 0.20,
            };
            d.Locked = (bool?)o["locked"] ?? false;
            d.Visible = (bool?)o["visible"] ?? true;
            return d;
        }
    }

    /// <summary>In-memory persistence — stores and returns copies.</summary>
    public sealed class MemoryDrawingPersistence : IDrawingPersistence
    {
        private readonly Dictionary<string, List<ChartDrawing>> _saved =
            new Dictionary<string, List<ChartDrawing>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Incremented once per Save, which is once per applied edit.
        /// </summary>
        public int SaveCount;

        public List<ChartDrawing> Load(string symbol, out string error)
        {
            error = null;
            var list = new List<ChartDrawing>();
            // Clones on both load and save keep the store's list and the saved copy from sharing
            // instances.
            if (_saved.TryGetValue(symbol, out List<ChartDrawing> stored))
                foreach (var d in stored)
                    list.Add(d.Clone());
            return list;
        }

        public void Save(string symbol, IList<ChartDrawing> drawings)
        {
            var copy = new List<ChartDrawing>();
            foreach (var d in drawings)
                copy.Add(d.Clone());
            _saved[symbol] = copy;
            SaveCount++;
        }
    }
}
