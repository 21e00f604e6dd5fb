using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// The rules of putting an alert that has fired, expired or been cancelled back to work: which
    /// rows can go, which expiry the card offers and starts on, and the alert that is sent.
    /// </summary>
    public static class PriceAlertRearm
    {
        /// <summary>Any alert that is no longer waiting can be put back to work.</summary>
        public static bool CanRearm(PriceAlertRow row)
        {
            return row != null && row.State != PriceAlertState.Working;
        }

        /// <summary>
        /// "Keep their time" is offered when every row's expiry is still ahead (or it has none).
        /// </summary>
        public static bool CanKeep(IList<PriceAlertRow> rows, DateTime now)
        {
            return rows != null && rows.Count > 0 && rows.All(r => !r.Expires.HasValue || r.Expires.Value > now);
        }

        /// <summary>Keep when the rows can keep their time, otherwise the market close.</summary>
        public static RearmExpiry DefaultChoice(IList<PriceAlertRow> rows, DateTime now)
        {
            return CanKeep(rows, now) ? RearmExpiry.Keep : RearmExpiry.Close;
        }

        /// <summary>How many rows' price is already past their level, so they would fire again at once.</summary>
        public static int WouldFireAtOnce(IList<PriceAlertRow> rows)
        {
            if (rows == null) return 0;
            return rows.Count(r => r.Current.HasValue
                && (r.FromBelow ? r.Current.Value >= r.Price : r.Current.Value <= r.Price));
        }

        /// <summary>Whether some row's expiry has passed, so keeping it would end it at once.</summary>
        public static bool NeedsNewExpiry(IList<PriceAlertRow> rows, DateTime now)
        {
            return rows != null && rows.Any(r => r.Expires.HasValue && r.Expires.Value <= now);
        }

        /// <summary>
        /// The alert to send: the same alert (same id, level, side and notes) waiting again, with the
        /// chosen expiry. A kept expiry that has already passed becomes the market close.
        /// </summary>
        public static LimitAlert Build(LimitAlert alert, RearmExpiry expiry, DateTime now, DateTime marketClose)
        {
            DateTime? expires;
            switch (expiry)
            {
                case RearmExpiry.Never:
                    expires = null;
                    break;
                case RearmExpiry.Week:
                    expires = PriceAlertDraft.DefaultExpiry(now, marketClose).AddDays(7);
                    break;
                case RearmExpiry.Keep:
                    expires = !alert.Expires.HasValue || alert.Expires.Value > now
                        ? alert.Expires : PriceAlertDraft.DefaultExpiry(now, marketClose);
                    break;
                default:
                    expires = PriceAlertDraft.DefaultExpiry(now, marketClose);
                    break;
            }
            return new LimitAlert
            {
                Id = alert.Id,
                Symbol = alert.Symbol,
                Price = alert.Price,
                InvalidPrice = alert.InvalidPrice,
                IsLong = alert.IsLong,
                LongAfter = alert.LongAfter,
                Expires = expires,
                AfterHours = alert.AfterHours,
                Notes = alert.Notes ?? "",
                MoneyMachineStrategy = alert.MoneyMachineStrategy ?? "",
                Created = alert.Created
            };
        }
    }
}
