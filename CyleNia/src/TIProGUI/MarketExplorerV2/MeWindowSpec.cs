/*
 * Holds one market explorer window definition: its server id, name, date column settings, columns,
 * and server and local sort choices. FromLayout parses saved XML text and hands a node to
 * FromNode, which fills a spec with defaults for missing properties. Save writes the same
 * properties back onto a node. GridColumns derives the grid's column list from the spec, and
 * ReorderColumns rearranges Columns in place to a given order of codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.ZenbeLio;
using CyleNia.TIProGUI.Charting;
using CyleNia.XML;

namespace CyleNia.TIProGUI.MarketExplorerV2
{
    public sealed class MeWindowSpec
    {
        public const string DefaultDateName = "Start";

        public string ServerId { get; set; } = "";
        public string Name { get; set; } = "";
        public bool Intraday { get; set; }
        public string DateName { get; set; } = DefaultDateName;
        public bool ShowDate { get; set; } = true;
        public List<MeColumnSpec> Columns { get; } = new List<MeColumnSpec>();
        public string ServerSortColumn { get; set; } = "";
        public bool ServerSortDescending { get; set; } = true;
        public string FilterColumn { get; set; } = "";
        public string LocalSortCode { get; set; } = "";
        public bool LocalSortDescending { get; set; } = true;
        public bool Treemap { get; set; }

        public List<ColumnInfo> GridColumns()
        {
            // The symbol column always comes first, then the date column when ShowDate is set,
            // then visible columns in Columns order; hidden ones stay in Columns and are saved but
            // not shown.
            var columns = new List<ColumnInfo>  { MeColumnMap.Symbol() };
            if (ShowDate)
                columns.Add(MeColumnMap.Date(Intraday, DateName));
            columns.AddRange(Columns.Where(c => c.Visible).Select(c => MeColumnMap.From(c.Column)));
            return columns;
        }

        public MeColumnSpec Find(string code)
        {
            // Exact, case-sensitive match on Code; null when none matches.
            return Columns.FirstOrDefault(c => c.Code == code);
        }

        public void ReorderColumns(IEnumerable<string> codes)
        {
            var order = new Dictionary<string, int>();
            // A code listed twice keeps its first position, and codes naming no column are
            // ignored.
            foreach (string code in codes ?? new string[0])
                if (!order.ContainsKey(code))
                    order[code] = order.Count;

            // Unlisted columns are ranked half a step after the last listed column before them, so
            // they travel with it; those ahead of every listed column get -0.5 and lead. Example:
            // Columns a,b,c,d with codes c,a rank a=1, b=1.5, c=0, d=0.5, giving c,d,a,b.
            double next = -1;
            var ranked = new List<KeyValuePair<double, MeColumnSpec>>();
            foreach (MeColumnSpec column in Columns)
            {
                double key;
                if (order.TryGetValue(column.Code, out int at))
                    key = next = at;
                else
                    key = next + 0.5;
                ranked.Add(new KeyValuePair<double, MeColumnSpec>(key, column));
            }
            // OrderBy is stable, so several unlisted columns behind the same listed one keep their
            // relative order.
            List<MeColumnSpec> sorted = ranked.OrderBy(pair => pair.Key).Select(pair => pair.Value).ToList();
            Columns.Clear();
            Columns.AddRange(sorted);
        }

        // Reads one saved window. A layout that doesn't parse gives an empty
        // window under the fallback name; columns without a reference name are
        // skipped.
        public static MeWindowSpec FromLayout(string layout, string fallbackName = "")
        {
            XmlNode node = null;
            if (!string.IsNullOrWhiteSpace(layout))
            {
                try
                {
                    var document = new XmlDocument();
                    document.LoadXml(layout);
                    node = document.Node(0);
                }
                catch (XmlException)
                {
                    node = null;
                }
            }
            return FromNode(node, fallbackName);
        }

        public static MeWindowSpec FromNode(XmlNode description, string fallbackName = "")
        {
            var spec = new MeWindowSpec();
            if (description == null)
            {
                spec.Name = fallbackName ?? "";
                return spec;
            }
            spec.ServerId = description.Property("SERVER_ID", "");
            string name = description.Property("WINDOW_NAME", "");
            // A blank WINDOW_NAME falls back as well, so the name is never null.
            spec.Name = string.IsNullOrWhiteSpace(name) ? fallbackName ?? "" : name;
            spec.Intraday = description.Property("USE_INTRADAY", false);
            string dateName = description.Property("DATE_FIELD_DESCRIPTION", DefaultDateName);
            // Likewise a blank date description is replaced by Start rather than kept.
            spec.DateName = string.IsNullOrWhiteSpace(dateName) ? DefaultDateName : dateName;
            spec.ShowDate = description.Property("SHOW_DATE", true);

            foreach (XmlElement column in description.Node("COLUMNS").Enum())
            {
                var info = new TiqColumn();
                info.Restore(column);
                // Such columns are left out of the spec, so the next Save does not write them
                // either.
                if (string.IsNullOrWhiteSpace(info.ReferenceName))
                    continue;
                spec.Columns.Add(new MeColumnSpec(info)
                {
                    Width = column.Property("WIDTH", 0),
                    Visible = column.Property("IS_VISIBLE", true),
                });
            }

            spec.ServerSortColumn = description.Property("SORT_COLUMN", "");
            spec.ServerSortDescending = description.Property("LARGEST_ON_TOP", true);
            spec.FilterColumn = description.Property("FILTER_COLUMN", "");
            // The saved code is in the classic form and is converted on read; Save converts it
            // back with CodeToClassic.
            spec.LocalSortCode = MeColumnMap.CodeFromClassic(description.Property("LOCALSORTCODE", ""));
            // Any value other than Ascending, including a missing one, means descending.
            spec.LocalSortDescending = !string.Equals(description.Property("LOCALSORTTYPE", ""), "Ascending", StringComparison.OrdinalIgnoreCase);
            spec.Treemap = description.Property("SHOW_TREEMAP_CHART", false);
            return spec;
        }

        // Writes the window back in the same layout it is read from.
        public void Save(XmlNode description)
        {
            description.SetProperty("SERVER_ID", ServerId ?? "");
            description.SetProperty("WINDOW_NAME", Name ?? "");
            description.SetProperty("USE_INTRADAY", Intraday);
            description.SetProperty("DATE_FIELD_DESCRIPTION", DateName ?? DefaultDateName);
            // Written only when false; a missing SHOW_DATE reads back as true, so the round trip
            // holds.
            if (!ShowDate)
                description.SetProperty("SHOW_DATE", false);
            description.SetProperty("SORT_COLUMN", ServerSortColumn ?? "");
            description.SetProperty("LARGEST_ON_TOP", ServerSortDescending);
            description.SetProperty("FILTER_COLUMN", FilterColumn ?? "");
            // With no local sort the three local sort properties are not written at all.
            if (!string.IsNullOrEmpty(LocalSortCode))
            {
                description.SetProperty("LOCALSORTENABLED", true);
                description.SetProperty("LOCALSORTCODE", MeColumnMap.CodeToClassic(LocalSortCode));
                description.SetProperty("LOCALSORTTYPE", LocalSortDescending ? "Descending" : "Ascending");
            }
            description.SetProperty("SHOW_TREEMAP_CHART", Treemap);

            XmlNode columns = description.NewNode("COLUMNS");
            // Every column is written, hidden ones too, with IS_VISIBLE recording which.
            foreach (MeColumnSpec column in Columns)
            {
                XmlNode node = columns.NewNode("COLUMN");
                column.Column.SaveLayout(node);
                node.SetProperty("WIDTH", column.Width);
                node.SetProperty("IS_VISIBLE", column.Visible);
            }
        }
    }
}
