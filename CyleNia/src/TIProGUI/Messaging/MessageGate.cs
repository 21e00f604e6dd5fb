using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// What a source has just been offered.
    ///
    /// Either <see cref="IsFull"/> on a plan that has the feature for good, or
    /// <see cref="Promo"/> set when a promotion let the message through, or
    /// nothing at all.
    /// </summary>
    public sealed class Delivery
    {
        public static readonly Delivery Nothing = new Delivery(null, false);
        public static readonly Delivery Full = new Delivery(null, true);

        public static Delivery Through(Promotion promo)
        {
            return new Delivery(promo, false);
        }

        private Delivery(Promotion promo, bool full)
        {
            Promo = promo;
            IsFull = full;
        }

        /// <summary>The plan has the feature for good.</summary>
        public bool IsFull { get; private set; }

        /// <summary>The promotion that let the message through, if any.</summary>
        public Promotion Promo { get; private set; }

        /// <summary>Neither full nor through a promotion.</summary>
        public bool IsNothing { get { return !IsFull && Promo == null; } }
    }

    /// <summary>
    /// Whether an in-app message is delivered.
    ///
    /// A plain class, no WinForms, so the decision is checked without the screen.
    /// </summary>
    public static class MessageGate
    {
        /// <summary>
        /// The promotions of a source that are active now, on a plan they apply
        /// to, not stopped by the user and below their per-day cap.
        /// </summary>
        public static List<Promotion> OpenPromos(MessageSource source, MessagePlan plan,
            DateTime nowUtc, DateTime localNow, IEnumerable<Promotion> promotions,
            MessagePrefs prefs)
        {
            List<Promotion> open = new List<Promotion>();
            if (source == null || promotions == null) return open;
            // A user's Stop promos closes every promotion of the source, whatever its plan or cap.
            if (prefs != null && prefs.For(source.Id).PromoStopped) return open;

            foreach (Promotion promo in promotions)
            {
                if (promo == null || promo.Source != source.Id) continue;
                if (!promo.Plans.Contains(plan)) continue;
                if (!promo.IsActive(nowUtc)) continue;

                // The per-day cap is per promotion.
                if (prefs != null && prefs.Sent(promo.Id, localNow) >= promo.MaxPerDay) continue;
                open.Add(promo);
            }
            return open;
        }

        /// <summary>
        /// What one real message may be delivered as, or
        /// <see cref="Delivery.Nothing"/> when none.
        /// </summary>
        public static Delivery Receive(MessageSource source, MessagePlan plan,
            string kind, DateTime nowUtc, DateTime localNow,
            IEnumerable<Promotion> promotions, MessagePrefs prefs)
        {
            if (source == null) return Delivery.Nothing;

            // On a plan that always has the feature, promotions are never asked; the user's on
            // switch alone decides.
            if (source.Always.Contains(plan))
            {
                if (prefs != null && !prefs.For(source.Id).On) return Delivery.Nothing;
                return Delivery.Full;
            }

            Promotion promo = OpenPromos(source, plan, nowUtc, localNow, promotions, prefs)
                .FirstOrDefault(p => (p.Kinds ?? source.Kinds.ToList()).Contains(kind));
            if (promo != null) return Delivery.Through(promo);

            return Delivery.Nothing;
        }

        /// <summary>
        /// Whether this source's listener should be on: its feature turned on
        /// on a plan that always has it, or a promotion running for its plan.
        /// </summary>
        public static bool ListenerWanted(MessageSource source, MessagePlan plan,
            DateTime nowUtc, DateTime localNow, IEnumerable<Promotion> promotions,
            MessagePrefs prefs)
        {
            if (source == null) return false;
            // With no prefs the feature counts as on.
            if (source.Always.Contains(plan))
                return prefs == null || prefs.For(source.Id).On;
            return OpenPromos(source, plan, nowUtc, localNow, promotions, prefs).Count > 0;
        }
    }
}
