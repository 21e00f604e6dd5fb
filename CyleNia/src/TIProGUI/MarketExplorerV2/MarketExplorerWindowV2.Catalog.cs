/*
 * Holds the data side of a window picker plus the column definitions used by the market explorer
 * grid. A "windows" XML message is read into MeWindowEntry items, one per numbered attribute
 * group. MeWindowCatalog files each entry under a tree of group nodes taken from its
 * pipe-separated category and offers lookup by id and word search over the flat list. MeColumnMap
 * builds ColumnInfo headers from TiqColumn objects and maps the symbol and time columns between
 * internal codes and their classic wire names. MeColumnSpec pairs one column with a width and a
 * visibility flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    public sealed class MeWindowEntry
    {
        public int Id { get; }

        public string Name { get; }

        public string Layout { get; }

        public IReadOnlyList<string> Path { get; }

        /// <summary>
        /// Joins the cleaned path parts, so a category of "Scans | Gaps" displays as "Scans ›
        /// Gaps".
        /// </summary>
        public string CategoryText => string.Join(" › ", Path);

        /// <summary>
        /// Null name and layout become "", so callers can test Length without null checks.
        /// </summary>
        public MeWindowEntry(int id, string name, string layout, string category)
        {
            Id = id;
            Name = name ?? "";
            Layout = layout ?? "";
            Path = SplitCategory(category);
        }

        /// <summary>
        /// Splits on '|', trims each part and drops empty ones. For example " A || B |" gives
        /// ["A","B"], and null or "" gives an empty list.
        /// </summary>
        public static List<string> SplitCategory(string category)
        {
            return (category ?? "").Split(new[] { '|' }).Select(part => part.Trim()).Where(part => part.Length > 0).ToList();
        }
    }

    /// <summary>
    /// A tree node that is either a group, with a null Window and child nodes, or a leaf holding
    /// one window entry.
    /// </summary>
    public sealed class MeWindowNode
    {
        private readonly List<MeWindowNode> _children = new List<MeWindowNode>();

        public string Name { get; }

        public MeWindowEntry Window { get; }

        public bool IsGroup => Window == null;

        public IReadOnlyList<MeWindowNode> Children => _children;

        internal MeWindowNode(string name, MeWindowEntry window)
        {
            Name = name ?? "";
            Window = window;
        }

        internal void Add(MeWindowNode child)
        {
            _children.Add(child);
        }

        /// <summary>
        /// Counts leaves recursively. A leaf counts 1 and a group sums its children, so a group
        /// holding two leaves and a subgroup of three leaves gives 5.
        /// </summary>
        public int WindowCount
        {
            get
            {
                if (!IsGroup)
                {
                    return 1;
                }
                return _children.Sum(child => child.WindowCount);
            }
        }
    }

    /// <summary>
    /// Builds the group tree once in the constructor. After that the tree and the flat list are not
    /// changed.
    /// </summary>
    public sealed class MeWindowCatalog
    {
        /// <summary>
        /// A shared instance with no entries, returned by Parse when the message is missing or of
        /// the wrong type.
        /// </summary>
        public static readonly MeWindowCatalog Empty = new MeWindowCatalog(new MeWindowEntry[0]);

        private readonly List<MeWindowEntry> _all;

        private readonly List<MeWindowNode> _roots = new List<MeWindowNode>();

        public IReadOnlyList<MeWindowNode> Roots => _roots;

        public IReadOnlyList<MeWindowEntry> All => _all;

        public bool IsEmpty => _all.Count == 0;

        /// <summary>
        /// Null entries and entries with an empty name are dropped before the tree is built. The
        /// tree follows the order in which entries arrive.
        /// </summary>
        public MeWindowCatalog(IEnumerable<MeWindowEntry> entries)
        {
            _all = (entries ?? new MeWindowEntry[0]).Where(entry => entry != null && entry.Name.Length > 0).ToList();
            // Keys are the full path joined with "|" and compared ignoring case. "Scans" and
            // "scans" under the same parent therefore share one node, which keeps the spelling
            // seen first.
            Dictionary<string, MeWindowNode> nodes = new Dictionary<string, MeWindowNode>(StringComparer.OrdinalIgnoreCase);
            foreach (MeWindowEntry entry in _all)
            {
                // `level` stays on the root list. It is used only while `parent` is still null,
                // which means the entry is at the top level.
                List<MeWindowNode> level = _roots;
                MeWindowNode parent = null;
                string trail = "";
                foreach (string part in entry.Path)
                {
                    // The key carries every ancestor, so parts ["Scans","Gaps"] give "|Scans" and
                    // then "|Scans|Gaps". A "Gaps" group under another parent gets its own node.
                    trail = trail + "|" + part;
                    if (!nodes.TryGetValue(trail, out MeWindowNode group))
                    {
                        group = new MeWindowNode(part, null);
                        nodes[trail] = group;
                        if (parent == null)
                        {
                            level.Add(group);
                        }
                        else
                        {
                            parent.Add(group);
                        }
                    }
                    parent = group;
                }
                // Each entry gets its own leaf, even when its name repeats. An entry with no
                // category parts lands directly in the roots.
                MeWindowNode leaf = new MeWindowNode(entry.Name, entry);
                if (parent == null)
                {
                    level.Add(leaf);
                }
                else
                {
                    parent.Add(leaf);
                }
            }
        }

        /// <summary>
        /// Returns the first entry with that id, or null if there is none.
        /// </summary>
        public MeWindowEntry Find(int id)
        {
            return _all.FirstOrDefault(entry => entry.Id == id);
        }

        /// <summary>
        /// Splits the query on spaces and tabs. An entry matches only when every word appears,
        /// ignoring case, in its name or its category parts. For example "gap scan" matches name
        /// "Gap Up" filed under "Scans". A blank query returns the full list itself.
        /// </summary>
        public IReadOnlyList<MeWindowEntry> Search(string query)
        {
            string[] words = (query ?? "").Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return _all;
            }
            return _all.Where(entry =>
            {
                string text = entry.Name + " " + string.Join(" ", entry.Path);
                return words.All(word => text.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0);
            }).ToList();
        }

        /// <summary>
        /// A missing document passes null on, which ends as Empty.
        /// </summary>
        public static MeWindowCatalog Parse(byte[] body)
        {
            System.Xml.XmlDocument document = XmlHelper.Get(body);
            return Parse(document == null ? null : (System.Xml.XmlNode)XmlHelper.Node(document, 0));
        }

        public static MeWindowCatalog Parse(System.Xml.XmlNode message)
        {
            if (message == null || XmlHelper.Property(message, "type", "") != "windows")
            {
                return Empty;
            }
            // The declared count is capped at the number of attributes on the node, so an
            // oversized "cnt" cannot drive the loop past what the message holds.
            int count = XmlHelper.Property(message, "cnt", 0);
            count = Math.Min(count, message.Attributes == null ? 0 : message.Attributes.Count);
            List<MeWindowEntry> entries = new List<MeWindowEntry>(Math.Max(0, count));
            // Attribute suffixes start at 1, so entry i reads ID{i}, NAME{i}, LAYOUT{i} and
            // CATEGORY{i}.
            for (int i = 1; i <= count; i++)
            {
                entries.Add(new MeWindowEntry(XmlHelper.Property(message, "ID" + i, 0), XmlHelper.Property(message, "NAME" + i, ""), XmlHelper.Property(message, "LAYOUT" + i, ""), XmlHelper.Property(message, "CATEGORY" + i, "")));
            }
            return new MeWindowCatalog(entries);
        }
    }

    public static class MeColumnMap
    {
        public const string SymbolCode = "D_Symbol";

        public const string TimeCode = "D_Time";

        /// <summary>
        /// The wire names are what CodeToClassic returns for the two fixed columns.
        /// </summary>
        public const string SymbolWire = "symbol";

        public const string TimeWire = "start_time";

        public static ColumnInfo Symbol()
        {
            return new ColumnInfo
            {
                TextHeader = true,
                WireName = SymbolWire,
                InternalCode = SymbolCode,
                Description = "Symbol",
                SizeHint = "SymbolXX",
                Format = ""
            };
        }

        /// <summary>
        /// A blank description falls back to "Start". Intraday data uses the "t" format and other
        /// data "shortdate".
        /// </summary>
        public static ColumnInfo Date(bool intraday, string description)
        {
            return new ColumnInfo
            {
                TextHeader = true,
                WireName = TimeWire,
                InternalCode = TimeCode,
                Description = (string.IsNullOrWhiteSpace(description) ? "Start" : description.Trim()),
                SizeHint = "YYYY-MM-DD HH:MM:SS TT",
                Format = (intraday ? "t" : "shortdate")
            };
        }

        /// <summary>
        /// Gives "" for a null column or an unresolved name.
        /// </summary>
        public static string CodeOf(TiqColumn column)
        {
            return column?.ResolvedReferenceName() ?? "";
        }

        /// <summary>
        /// Prefers the abbreviation, then the display name, then the code. A null column gives "".
        /// </summary>
        public static string HeadingOf(TiqColumn column)
        {
            if (column == null)
            {
                return "";
            }
            string abbreviation = SafeAbbreviation(column);
            if (!string.IsNullOrWhiteSpace(abbreviation))
            {
                return abbreviation.Trim();
            }
            if (!string.IsNullOrWhiteSpace(column.DisplayName))
            {
                return column.DisplayName.Trim();
            }
            return CodeOf(column);
        }

        /// <summary>
        /// If resolving the abbreviation throws, the raw abbreviated name is used instead, so
        /// building a heading does not fail.
        /// </summary>
        private static string SafeAbbreviation(TiqColumn column)
        {
            if (column.AbbreviatedName == null)
            {
                return "";
            }
            try
            {
                return column.ResolvedAbbreviatedName();
            }
            catch (Exception)
            {
                return column.AbbreviatedName;
            }
        }

        /// <summary>
        /// The same code serves as both wire and internal name, and the heading doubles as the
        /// width hint.
        /// </summary>
        public static ColumnInfo From(TiqColumn column)
        {
            string code = CodeOf(column);
            string heading = HeadingOf(column);
            return new ColumnInfo
            {
                TextHeader = true,
                WireName = code,
                InternalCode = code,
                Description = heading,
                SizeHint = heading,
                Format = (column.Format ?? ""),
                GradientInfo = column.GetGradientInfo()
            };
        }

        /// <summary>
        /// Compares ignoring case. Only "symbol" and "start_time" are translated; any other value
        /// passes through, and null becomes "".
        /// </summary>
        public static string CodeFromClassic(string classicCode)
        {
            if (string.Equals(classicCode, SymbolWire, StringComparison.OrdinalIgnoreCase))
            {
                return SymbolCode;
            }
            if (string.Equals(classicCode, TimeWire, StringComparison.OrdinalIgnoreCase))
            {
                return TimeCode;
            }
            return classicCode ?? "";
        }

        /// <summary>
        /// Unlike CodeFromClassic, this compares exactly, so "d_symbol" is not translated.
        /// </summary>
        public static string CodeToClassic(string code)
        {
            if (code == SymbolCode)
            {
                return SymbolWire;
            }
            if (code == TimeCode)
            {
                return TimeWire;
            }
            return code ?? "";
        }
    }

    public sealed class MeColumnSpec
    {
        public TiqColumn Column { get; }

        /// <summary>
        /// Read from the column on every access, never stored.
        /// </summary>
        public string Code => MeColumnMap.CodeOf(Column);

        public int Width { get; set; }

        public bool Visible { get; set; } = true;

        public MeColumnSpec(TiqColumn column)
        {
            Column = column ?? throw new ArgumentNullException("column");
        }
    }
}
