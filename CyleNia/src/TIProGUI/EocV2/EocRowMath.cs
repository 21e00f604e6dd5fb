using System.Globalization;
using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>
    /// Columns the feed doesn't send, computed onto each row. volPercent and
    /// RD carry the key names the main grid's own columns already use.
    /// </summary>
    public static class EocRowMath
    {
        public const string VolumePercentKey = "volPercent";
        public const string PositionInRangeKey = "RD";
        // Price and the change columns, computed here for the same reason as
        // volPercent/RD.
        public const string PriceKey = "c_Price";
        public const string ChangeDollarsKey = "c_FCD";
        public const string ChangePercentKey = "c_FCP";

        /// <summary>tvol / advol * 100. Empty until both are present.</summary>
        public static string VolumePercentText(double volume, double averageVolume)
        {
            if (double.IsNaN(volume) || double.IsNaN(averageVolume)) return "";
            // A zero average gives infinity, or NaN when volume is also zero, and Text turns both
            // into an empty cell; e.g. 150000 / 100000 gives "150".
            return Text(volume / averageVolume * 100d);
        }

        /// <summary>(price - low) / (high - low) * 100: where the price sits
        /// between today's extremes. Empty when high == low.</summary>
        public static string PositionInRangeText(double price, double high, double low)
        {
            if (double.IsNaN(price) || double.IsNaN(high) || double.IsNaN(low)) return "";
            // This guard keeps a flat day from yielding NaN; e.g. price 12, low 10, high 14 gives
            // "50".
            if (high == low) return "";
            return Text((price - low) / (high - low) * 100d);
        }

        private static string Text(double value)
        {
            // The format drops trailing zeros and caps at six decimals, e.g. 12.5 gives "12.5" and
            // 1/3*100 gives "33.333333".
            return double.IsNaN(value) || double.IsInfinity(value)
                ? "" : value.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>Computes the derived columns onto the row.</summary>
        public static void Complete(RowData row)
        {
            // NaN is the missing-value default, so each helper can tell an absent field from a
            // real zero.
            var volume = row.GetAsDouble("tvol", double.NaN);
            var average = row.GetAsDouble("advol", double.NaN);
            row.Data[VolumePercentKey] = VolumePercentText(volume, average);

            var price = row.GetAsDouble("price", double.NaN);
            var high = row.GetAsDouble("high", double.NaN);
            var low = row.GetAsDouble("low", double.NaN);
            row.Data[PositionInRangeKey] = PositionInRangeText(price, high, low);

            // Price and the change columns stay blank while the price or the
            // previous close is missing.
            var prevClose = row.GetAsDouble("prev_close", double.NaN);
            // Writing the price here fills the c_Price column even when the change columns stay
            // blank.
            row.Data[PriceKey] = double.IsNaN(price) ? "" : Text(price);
            row.Data[ChangeDollarsKey] = ChangeDollarsText(price, prevClose);
            row.Data[ChangePercentKey] = ChangePercentText(price, prevClose);
        }

        /// <summary>c_FCD: price - prev_close. Empty until both are present.</summary>
        public static string ChangeDollarsText(double price, double previousClose)
        {
            if (double.IsNaN(price) || double.IsNaN(previousClose)) return "";
            return Text(price - previousClose);
        }

        /// <summary>c_FCP: (price - prev_close) / prev_close * 100. Empty on the
        /// same conditions as Change $, plus a zero previous close.</summary>
        public static string ChangePercentText(double price, double previousClose)
        {
            // A zero previous close is caught here because dividing by it would give infinity.
            if (double.IsNaN(price) || double.IsNaN(previousClose) || previousClose == 0d) return "";
            return Text((price - previousClose) / previousClose * 100d);
        }
    }
}
