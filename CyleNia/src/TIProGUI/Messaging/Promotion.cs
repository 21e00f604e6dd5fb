using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// A promotion: for a time, users on some plans get a source's messages (or a teaser of them)
    /// with a call to upgrade, at most MaxPerDay a day.
    /// </summary>
    public sealed class Promotion
    {
        public string Id = "";

        /// <summary>The source whose messages it lets through.</summary>
        public string Source = "";

        public List<MessagePlan> Plans = new List<MessagePlan>();

        /// <summary>The kinds it lets through; null for all of the source's kinds.</summary>
        public List<string> Kinds;

        public DateTime? StartUtc;
        public DateTime? EndUtc;
        public int MaxPerDay = 3;
        public string Cta;
        public TeaserLevel Teaser = TeaserLevel.ResultsOnly;

        /// <summary>Whether the promotion runs at this time (start inclusive, end exclusive).</summary>
        public bool IsActive(DateTime nowUtc)
        {
            return (!StartUtc.HasValue || nowUtc >= StartUtc.Value) && (!EndUtc.HasValue || nowUtc < EndUtc.Value);
        }

        /// <summary>
        /// A promotion from a PROMOTION node: ID, SOURCE, PLANS (comma list), KINDS (comma list,
        /// empty for all), START and END (UTC, ISO 8601), MAX_PER_DAY, CTA, TEASER. Null without
        /// an id or source.
        /// </summary>
        public static Promotion FromXml(XmlNode node)
        {
            if (node == null || node.Attributes == null) return null;
            Func<string, string> a = name => node.Attributes[name] == null ? null : node.Attributes[name].Value;
            var promo = new Promotion { Id = a("ID") ?? "", Source = a("SOURCE") ?? "", Cta = a("CTA") };
            if (promo.Id.Length == 0 || promo.Source.Length == 0) return null;
            foreach (string plan in Split(a("PLANS")))
            {
                MessagePlan p;
                if (Enum.TryParse(plan, true, out p)) promo.Plans.Add(p);
            }
            List<string> kinds = Split(a("KINDS")).ToList();
            promo.Kinds = kinds.Count == 0 ? null : kinds;
            promo.StartUtc = Time(a("START"));
            promo.EndUtc = Time(a("END"));
            int max;
            if (int.TryParse(a("MAX_PER_DAY"), NumberStyles.Integer, CultureInfo.InvariantCulture, out max)) promo.MaxPerDay = max;
            TeaserLevel teaser;
            if (Enum.TryParse(a("TEASER") ?? "", true, out teaser)) promo.Teaser = teaser;
            return promo;
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        private static DateTime? Time(string text)
        {
            DateTime t;
            return DateTime.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t) ? t : (DateTime?)null;
        }
    }
}
