using System;
using System.Globalization;
using System.Xml;
using CyleNia.MiscSupport;
using CyleNia.XML;

namespace CyleNia.TIProGUI.EocV2
{
    /// <summary>The filter set for one End of Candle subscriber: the minimum and maximum price and the minimum today's
    /// volume, average daily volume, volume percent and position in range, plus a maximum position in range.  Relative
    /// volume has no filter.  A limit can be blank (NaN).</summary>
    public sealed class EocFilters : IEquatable<EocFilters>
    {
        public const string MinPriceKey = "MIN_PRICE";
        public const string MaxPriceKey = "MAX_PRICE";
        public const string MinVolumeTodayKey = "MIN_VOLUME_TODAY";
        public const string MinAverageVolumeKey = "MIN_AV_DAILY_VOLUME";
        public const string MinVolumePercentKey = "MIN_VOLUME_PERCENT";
        public const string MinPositionInRangeKey = "MIN_POSITION_IN_RANGE";
        public const string MaxPositionInRangeKey = "MAX_POSITION_IN_RANGE";

        public double MinPrice { get; set; } = double.NaN;
        public double MaxPrice { get; set; } = double.NaN;
        public double MinVolumeToday { get; set; } = double.NaN;
        public double MinAverageDailyVolume { get; set; } = double.NaN;
        public double MinVolumePercent { get; set; } = double.NaN;
        public double MinPositionInRange { get; set; } = double.NaN;
        public double MaxPositionInRange { get; set; } = double.NaN;

        /// <summary>How many limits are turned on, so a toggle can say so.</summary>
        public int SetCount
        {
            get
            {
                int count = 0;
                foreach (double limit in new[] { MinPrice, MaxPrice, MinVolumeToday, MinAverageDailyVolume, MinVolumePercent, MinPositionInRange, MaxPositionInRange })
                    if (!double.IsNaN(limit))
                        count++;
                return count;
            }
        }

        public bool IsEmpty => SetCount == 0;

        /// <summary>
        /// A shallow copy is enough because every field is a double.
        /// </summary>
        public EocFilters Clone() => (EocFilters)MemberwiseClone();

        /// <summary>The same filters with the position-in-range limits taken off, for the form that cannot carry them.</summary>
        public EocFilters WithoutRangeLimits()
        {
            var clone = Clone();
            clone.MinPositionInRange = double.NaN;
            clone.MaxPositionInRange = double.NaN;
            return clone;
        }

        /// <summary>A blank text box for a filter that is turned off (NaN means "no limit").</summary>
        public static string Show(double limit) => double.IsNaN(limit) ? "" : limit.ToString(CultureInfo.CurrentCulture);

        /// <summary>The limit a text box holds, or "off" when it is blank or not a number.</summary>
        public static double Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return double.NaN;
            // A value that does not parse counts as "off", not zero; the current culture decides
            // decimal and thousands marks, as in Show.
            return double.TryParse(text.Trim(),
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.CurrentCulture, out double limit) ? limit : double.NaN;
        }

        /// <summary>Whether a signal clears every filter that is turned on: strictly above for a minimum, at most for a
        /// maximum; a measure that did not arrive fails a filter it was turned on for, including price when only a maximum
        /// is set.</summary>
        public bool Shows(RowData row)
        {
            double volumeToday = row.GetAsDouble("tvol", double.NaN);
            double averageVolume = row.GetAsDouble("advol", double.NaN);
            double volumePercent = row.GetAsDouble("volPercent", double.NaN);
            // "RD" is the same code as the Position in Range column.
            double positionInRange = row.GetAsDouble("RD", double.NaN);
            // Price is read as "price", a field that is not among the requested columns.
            double price = row.GetAsDouble("price", double.NaN);
            return Above(volumeToday, MinVolumeToday)
                && Above(averageVolume, MinAverageDailyVolume)
                && Above(price, MinPrice)
                && AtMost(price, MaxPrice)
                && Above(volumePercent, MinVolumePercent)
                && Above(positionInRange, MinPositionInRange)
                && AtMost(positionInRange, MaxPositionInRange);
        }

        private static bool Above(double value, double limit)
        {
            // A minimum is strict: a limit of 100 rejects a value of exactly 100.
            return double.IsNaN(limit) || (!double.IsNaN(value) && value > limit);
        }

        private static bool AtMost(double value, double limit)
        {
            // A maximum is inclusive: a limit of 100 passes exactly 100.
            return double.IsNaN(limit) || (!double.IsNaN(value) && value <= limit);
        }

        public void Save(XmlNode description)
        {
            Write(description, MinPriceKey, MinPrice);
            Write(description, MaxPriceKey, MaxPrice);
            Write(description, MinVolumeTodayKey, MinVolumeToday);
            Write(description, MinAverageVolumeKey, MinAverageDailyVolume);
            Write(description, MinVolumePercentKey, MinVolumePercent);
            Write(description, MinPositionInRangeKey, MinPositionInRange);
            Write(description, MaxPositionInRangeKey, MaxPositionInRange);
        }

        /// <summary>
        /// Limits that are off are not written, so they load back as NaN.
        /// </summary>
        private static void Write(XmlNode node, string name, double limit)
        {
            if (!double.IsNaN(limit))
                XmlHelper.SetProperty(node, name, limit);
        }

        /// <summary>Reads one window's filters.  A preview subscriber loads without its position-in-range limits.</summary>
        public static EocFilters Load(XmlNode description, bool preview)
        {
            var filters = new EocFilters
            {
                MinPrice = XmlHelper.Property(description, MinPriceKey, double.NaN),
                MaxPrice = XmlHelper.Property(description, MaxPriceKey, double.NaN),
                MinVolumeToday = XmlHelper.Property(description, MinVolumeTodayKey, double.NaN),
                MinAverageDailyVolume = XmlHelper.Property(description, MinAverageVolumeKey, double.NaN),
                MinVolumePercent = XmlHelper.Property(description, MinVolumePercentKey, double.NaN),
                MinPositionInRange = XmlHelper.Property(description, MinPositionInRangeKey, double.NaN),
                MaxPositionInRange = XmlHelper.Property(description, MaxPositionInRangeKey, double.NaN),
            };
            // A preview loads with both position-in-range limits off, even when they were saved.
            return preview ? filters.WithoutRangeLimits() : filters;
        }

        public bool Equals(EocFilters other)
        {
            // double.Equals treats NaN as equal to NaN, so two windows with the same limits
            // switched off compare equal.
            return other != null
                && MinPrice.Equals(other.MinPrice) && MaxPrice.Equals(other.MaxPrice)
                && MinVolumeToday.Equals(other.MinVolumeToday) && MinAverageDailyVolume.Equals(other.MinAverageDailyVolume)
                && MinVolumePercent.Equals(other.MinVolumePercent)
                && MinPositionInRange.Equals(other.MinPositionInRange) && MaxPositionInRange.Equals(other.MaxPositionInRange);
        }

        public override bool Equals(object obj) => Equals(obj as EocFilters);
        /// <summary>
        /// Only some fields are mixed in, which is enough since equal filters still hash alike.
        /// </summary>
        public override int GetHashCode() => MinPrice.GetHashCode() ^ MaxPrice.GetHashCode() * 31 ^ MinVolumeToday.GetHashCode() * 17 ^ MinVolumePercent.GetHashCode();
    }
}
