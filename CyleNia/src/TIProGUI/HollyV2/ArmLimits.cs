using System;
using System.Globalization;
using System.Xml;
using CyleNia.XML;

namespace CyleNia.TIProGUI.HollyV2
{
    /// <summary>The arm screen's money limits, saved with the arm strip and handed to the send
    /// path as part of the arm request. The take profit is off by default.</summary>
    public sealed class ArmLimits
    {
        public const int DefaultMaxPositions = 5;
        public const double DefaultStopPercent = 3;

        public int MaxPositions = DefaultMaxPositions;
        public double StopPercent = DefaultStopPercent;
        public double? TakeProfitPercent;
        public bool SendToBrokeragePlus = true;

        public ArmLimits Clone()
        {
            // A shallow copy is enough here because every field is a value type.
            var copy = (ArmLimits)MemberwiseClone();
            return copy;
        }

        /// <summary>Keeps every value inside the fields' own ranges. A stale or hand-edited settings
        /// node must never arm a position with impossible limits.</summary>
        public void Clamp()
        {
            // Max positions is kept between 1 and 500; 0 becomes 1 and 900 becomes 500.
            MaxPositions = Math.Max(1, Math.Min(500, MaxPositions));
            // A stop outside above 0 and up to 50 percent falls back to the 3 percent default
            // instead of being clamped.
            if (double.IsNaN(StopPercent) || StopPercent <= 0 || StopPercent > 50)
                StopPercent = DefaultStopPercent;
            // An out-of-range take profit turns it off rather than picking a value.
            if (TakeProfitPercent != null
                && (double.IsNaN(TakeProfitPercent.Value) || TakeProfitPercent.Value <= 0 || TakeProfitPercent.Value > 1000))
                TakeProfitPercent = null;
        }

        public void Save(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.NewNode(parent, name);
            XmlHelper.SetProperty(node, "MAX_POSITIONS", MaxPositions);
            XmlHelper.SetProperty(node, "STOP_PERCENT", StopPercent);
            // An off take profit is stored by leaving the property out; Load reads its absence as
            // off.
            if (TakeProfitPercent != null)
                XmlHelper.SetProperty(node, "TAKE_PROFIT_PERCENT", TakeProfitPercent.Value);
            XmlHelper.SetProperty(node, "SEND_BP", SendToBrokeragePlus ? "1" : "0");
        }

        public void Load(XmlNode parent, string name)
        {
            XmlNode node = XmlHelper.Node(parent, name);
            MaxPositions = XmlHelper.Property(node, "MAX_POSITIONS", MaxPositions);
            StopPercent = XmlHelper.Property(node, "STOP_PERCENT", StopPercent);
            string tp = XmlHelper.Property(node, "TAKE_PROFIT_PERCENT", "");
            double parsedTarget;
            // Unparseable text also turns the take profit off; invariant culture matches how
            // numbers are written.
            TakeProfitPercent = string.IsNullOrEmpty(tp) || !double.TryParse(tp, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedTarget)
                ? (double?)null
                : parsedTarget;
            SendToBrokeragePlus = XmlHelper.Property(node, "SEND_BP", SendToBrokeragePlus ? "1" : "0") != "0";
            // Clamping after every load keeps hand-edited values inside the allowed ranges.
            Clamp();
        }
    }
}
