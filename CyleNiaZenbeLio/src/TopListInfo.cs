/*
 * Holds what identifies a top-list window: its config string, window name, server sort and column
 * list, with a column equality check and a debug string.
 */
using System.Collections.Generic;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;
using System.Linq;
using System.Text;
using CyleNia.ServerConnection;

namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// ColumnInfo is immutable only if the columns list is not modified.
    /// </summary>
    public /* immutable */ class TopListInfo
    {
        public string Config;
        public string WindowName;
        public string ServerSort;
        /// <summary>
        /// Column must be immutable.
        /// </summary>
        public IList<ColumnInfo> Columns;

        /// <summary>
        /// Equality is decided by ColumnInfo.Equal on the two lists.
        /// </summary>
        public bool SameColumns(IList<ColumnInfo> columns)
        {
            return ColumnInfo.Equal(columns, Columns);
        }

        /// <summary>
        /// Gives, for example, TopListInfo(Config="c", WindowName="w", then each column's debug
        /// text). ServerSort is left out.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("TopListInfo(Config=\"");
            sb.Append(Config);
            sb.Append("\", WindowName=\"");
            sb.Append(WindowName);
            sb.Append('"');
            foreach (var column in Columns)
            {
                sb.Append(", ");
                column.DebugString(sb);
            }
            sb.Append(')');
            return sb.ToString();
        }
    }
}
