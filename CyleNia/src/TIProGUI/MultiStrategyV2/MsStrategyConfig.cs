using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace CyleNia.TIProGUI.MultiStrategyV2
{
    /// <summary>
    /// A strategy window's configuration string, taken apart into its condition,
    /// its columns, its name and the window's own link parameters.
    /// </summary>
    public static class MsStrategyConfig
    {
        /// <summary>
        /// The columns a window that has never been shown before opens with.
        /// </summary>
        public const string DefaultColumns = "&show0=Price&show1=TV&show2=RV&show3=RD&show4=";

        /// <summary>
        /// The column code for the strategy a row belongs to.
        /// </summary>
        public const string StrategyColumnCode = "StrategyName";

        /// <summary>
        /// The version the columns were written against, written with them.
        /// </summary>
        public const string ColumnVersion = "&col_ver=1";

        /// <summary>
        /// A column list from the given codes, empty ones skipped, closed by an
        /// empty column and the column version.
        /// </summary>
        public static string ColumnsFromCodes(IEnumerable<string> codes)
        {
            List<string> columns = (codes ?? Enumerable.Empty<string>()).Where(c => !string.IsNullOrEmpty(c)).ToList();
            // Codes are renumbered from zero after empty ones are dropped: ["A","","B"] gives
            // "&show0=A&show1=B&show2=&col_ver=1".
            return string.Concat(columns.Select((code, i) => "&show" + i + "=" + code))
                + "&show" + columns.Count + "=" + "&col_ver=1";
        }

        /// <summary>
        /// The name a parameter goes by, left of its first '='.
        /// </summary>
        private static string NameOfParameter(string parameter)
        {
            int at = parameter.IndexOf('=');
            // A parameter with no '=' is its own name.
            return at >= 0 ? parameter.Substring(0, at) : parameter;
        }

        private static bool IsColumnParameter(string parameter)
        {
            string name = NameOfParameter(parameter);
            // Any name starting with "show" counts as a column, so "shower=1" would be taken off
            // with them.
            return name.StartsWith("show", StringComparison.Ordinal) || name == "col_ver";
        }

        /// <summary>
        /// The parameters, without empty ones.
        /// </summary>
        private static List<string> Parameters(string config)
        {
            // Splitting drops empty pieces, so "a=1&&b=2&" gives two parameters and joined results
            // lose doubled or trailing '&'.
            return (config ?? "").Split('&').Where(p => p.Length > 0).ToList();
        }

        /// <summary>
        /// The configuration with its column parameters taken off.
        /// </summary>
        public static string StripColumns(string config)
        {
            return string.Join("&", Parameters(config).Where(p => !IsColumnParameter(p)));
        }

        /// <summary>
        /// The configuration with its own columns replaced by the given ones.
        /// </summary>
        public static string WithColumns(string config, string columns)
        {
            string condition = StripColumns(config);
            columns = columns ?? "";
            // An empty column list removes the columns and keeps only the condition.
            if (columns.Length == 0)
            {
                return condition;
            }
            if (condition.Length == 0)
            {
                // With no condition the result must not start with '&'.
                return columns.TrimStart('&');
            }
            return condition + (columns.StartsWith("&", StringComparison.Ordinal) ? "" : "&") + columns;
        }

        /// <summary>
        /// Just the column parameters, with a leading '&'. Empty where there are none.
        /// </summary>
        public static string ColumnsOf(string config)
        {
            List<string> columns = Parameters(config).Where(IsColumnParameter).ToList();
            return columns.Count == 0 ? "" : "&" + string.Join("&", columns);
        }

        /// <summary>
        /// The configuration without its columns and without its link parameters.
        /// </summary>
        public static string Identity(string config)
        {
            return string.Join("&", Parameters(config).Where(p =>
                !IsColumnParameter(p) && !LinkParameters.Contains(NameOfParameter(p))));
        }

        /// <summary>
        /// The configuration without its link parameters.
        /// </summary>
        public static string WithoutLinkParameters(string config)
        {
            return string.Join("&", Parameters(config).Where(p =>
                !LinkParameters.Contains(NameOfParameter(p))));
        }

        /// <summary>
        /// The window name held in the "WN" parameter, decoded; empty where there is none.
        /// </summary>
        public static string NameOf(string config)
        {
            foreach (string parameter in Parameters(config))
            {
                if (NameOfParameter(parameter) == "WN")
                {
                    // "WN" alone or "WN=" gives an empty name; only the first "WN" parameter is
                    // read.
                    return HttpUtility.UrlDecode(parameter.Length > 3 ? parameter.Substring(3) : "") ?? "";
                }
            }
            return "";
        }

        public static string WithName(string config, string name)
        {
            string encoded = "WN=" + HttpUtility.UrlEncode(name ?? "");
            List<string> parameters = Parameters(config);
            int existing = parameters.FindIndex(p => NameOfParameter(p) == "WN");
            if (existing >= 0)
            {
                // An existing name is replaced in place, keeping parameter order.
                parameters[existing] = encoded;
            }
            else
            {
                // It goes before any columns.
                int first = parameters.FindIndex(IsColumnParameter);
                // With no columns the name goes at the end.
                parameters.Insert(first < 0 ? parameters.Count : first, encoded);
            }
            return string.Join("&", parameters);
        }

        /// <summary>
        /// The column codes a new strategy window shows by default.
        /// </summary>
        public static readonly IReadOnlyList<string> DefaultColumnCodes = new[] {
            "D_Symbol", "D_Type", "D_Time", StrategyColumnCode, "D_Desc",
            "Price", "TV", "RV", "RD", "FCP"
        };

        /// <summary>
        /// The parameters that hold the window's own state rather than its condition.
        /// </summary>
        private static readonly string[] LinkParameters = new[] { "Foreground", "Background", "disabled" };
    }
}
