using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI.SymbolPlus
{
    // THE ONE-ROW SNAPSHOT. A price and a change go in, formatted text comes out.

    public sealed class SymbolPlusInfo : INotifyPropertyChanged
    {
        public string Symbol { get; }
        public string Price { get; }            // already formatted, e.g. "201.54" (4 places when the row says to)
        public string Change { get; }           // already signed, e.g. "+1.23 (+0.61%)" or "-0.07"
        public ChangeDirection Direction { get; }
        public LogoSource Logo { get; }

        // Every property is set once in the constructor, so the event never fires.
        public event PropertyChangedEventHandler PropertyChanged { add { } remove { } }

        public SymbolPlusInfo(string symbol, string price, string change,
            ChangeDirection direction, LogoSource logo)
        {
            Symbol = symbol ?? "";
            Price = price ?? "";
            Change = change ?? "";
            Direction = direction;
            Logo = logo;
        }

        /// <summary>Same row twice -> same cells. Logo compares by reference.</summary>
        public bool SameAs(SymbolPlusInfo other)
        {
            // Logo is compared by reference because each symbol has one shared LogoSource that
            // changes in place.
            return other != null
                && Symbol == other.Symbol
                && Price == other.Price
                && Change == other.Change
                && Direction == other.Direction
                && ReferenceEquals(Logo, other.Logo);
        }

        /// <summary>Build from the numbers we already have. nulls -> empty strings, because a
        /// blank price is nothing and "null" would be something.</summary>
        public static SymbolPlusInfo Build(string symbol, double? price,
            double? changeDollars, double? changePercent, bool fourDigits, LogoSource logo)
        {
            // Four places when the row's four_digits flag is "1", two otherwise; the percent is
            // always two.
            string pf = fourDigits ? "N4" : "N2";

            string p = price.HasValue ? price.Value.ToString(pf, CultureInfo.CurrentCulture) : "";

            // $1.23 and 1.23% are the same fact in two units, so the change cell shows both,
            // dollars first.
            string cd = changeDollars.HasValue ? Signed(changeDollars.Value, pf) : "";
            string cp = changePercent.HasValue
                ? Signed(changePercent.Value, "N2") + "%" : "";
            string change = cd.Length > 0 && cp.Length > 0 ? cd + " (" + cp + ")"
                          : cd.Length > 0 ? cd : cp;

            // The arrow and the colour follow the day's move, when there is one to follow.
            double? moved = changeDollars ?? changePercent;
            // Dollars take precedence over percent, so a row with both follows the dollar sign; a
            // move of exactly zero counts as Flat.
            ChangeDirection direction = !moved.HasValue
                ? ChangeDirection.Unknown
                : moved.Value == 0 ? ChangeDirection.Flat
                : moved.Value > 0 ? ChangeDirection.Up : ChangeDirection.Down;
            // A dollar change that rounds to zero is flat.
            if (changeDollars.HasValue && Signed(changeDollars.Value, pf)
                .TrimStart('+', '-').Trim('0', '.', ',').Length == 0)
                direction = ChangeDirection.Flat;

            return new SymbolPlusInfo(symbol, p, change, direction, logo);
        }

        static string Signed(double value, string format)
        {
            string s = value.ToString(format, CultureInfo.CurrentCulture);
            // Some cultures round a tiny positive value to zero; the check avoids putting a plus
            // before a printed minus.
            return value > 0 && !s.StartsWith("-") ? "+" + s : s;   // +1.23, not 1.23
        }

        /// <summary>One row off the live feed. The caller picks the logo; this picks the
        /// numbers.</summary>
        public static SymbolPlusInfo FromRow(RowData row, LogoSource logo)
        {
            string symbol = CommonAlertFields.GetSymbol(row, "") ?? "";
            // The first of these columns that parses wins, so their order is the order of
            // preference.
            double? price = Number(row, "c_Price", "Last", "CurrentPrice", "LastPrice");
            double? changeDollars =
                Number(row, "c_FCD", "ChangeFromTheClose");
            double? changePercent =
                Number(row, "c_FCP", "ChangeFromTheClosePercent");
            bool fourDigits = row.GetAsString("four_digits", "") == "1";
            return Build(symbol, price, changeDollars, changePercent, fourDigits, logo);
        }

        public static double? PriceOf(RowData row)
        {
            if (row == null) return null;
            return Number(row, "c_Price", "Last", "CurrentPrice", "LastPrice");
        }

        /// <summary>The number behind one Symbol+ column code, or null.</summary>
        public static double? ValueOf(RowData row, string code)
        {
            if (row == null) return null;
            switch (code)
            {
                case "Price":
                    return PriceOf(row);
                case "FCD":
                    return Number(row, "c_FCD", "ChangeFromTheClose");
                case "FCP":
                    return Number(row, "c_FCP", "ChangeFromTheClosePercent");
                default:
                    return null;
            }
        }

        static double? Number(RowData row, params string[] names)
        {
            foreach (string name in names)
            {
                // An empty or unparsable entry moves on to the next name; null only when none
                // parse.
                if (ServerFormats.TryParse(row.GetAsString(name, ""), out double v))
                    return v;
            }
            return null;
        }
    }
}
