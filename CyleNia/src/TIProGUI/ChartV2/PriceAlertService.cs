using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>The chart's price alert layer: the GuiEnvironment.LimitAlerts bridge, the chart-line
    /// markers, and create/move/delete wiring.</summary>
    public static class PriceAlertService
    {
        /// <summary>The alerts for the symbol as chart markers, coloured by state
        /// (ChartPriceAlertRules); each marker carries its alert's Id.</summary>
        public static List<PriceMarker> MarkersFor(string symbol)
        {
            var markers = new List<PriceMarker>();
            if (string.IsNullOrEmpty(symbol))
                return markers;
            // Iterates a snapshot copy so the loop works over a fixed list even if the shared
            // alert list changes meanwhile.
            foreach (LimitAlert alert in GuiEnvironment.LimitAlerts.ToList())
            {
                // Symbols match without regard to case, so "aapl" finds alerts stored as "AAPL".
                if (string.Equals(alert.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
                {
                    markers.Add(new PriceMarker { Id = alert.Id, Price = alert.Price,
                                    Color = ColorFor(alert.Status),
                                    Tooltip = alert.ToFriendlyString() });
                }
            }

            return markers;
        }

        public static string ColorFor(string status)
        { return ChartPriceAlertRules.ColorFor(ChartPriceAlertRules.StateOf(status)); }

        public static LimitAlert Find(string id)
        {
            // A null or empty id finds nothing rather than matching an alert whose Id is empty.
            return string.IsNullOrEmpty(id) ? null
                : GuiEnvironment.LimitAlerts.ToList().FirstOrDefault(a => a.Id == id);
        }

        public static bool Available => IsAvailable();

        /// <summary>Builds and sends a new alert, making room first when the list is full. The alert
        /// is long when the last price is below the alert price. False when alerts are unavailable,
        /// the price is not positive, or the user cancels at the cap.</summary>
        public static bool Create(string symbol, double price, double lastPrice)
        {
            // MakeRoom is evaluated last, so the cap dialog only appears once availability and the
            // price have passed.
            if (!Available || price <= 0 || !MakeRoom())
                return false;
            // The same flag sets both the side and LongAfter: with last at 99 and price 100 the
            // alert is long, and with last at 101 it is short.
            bool next = lastPrice < price;
            var alert = new LimitAlert { Symbol = symbol, Price = Math.Round(price, 2),
                        IsLong = next, LongAfter = next,
                        AfterHours = GuiEnvironment.LimitAlertAfterHours };
            SendAlert(alert);
            return true;
        }

        /// <summary>The strategies the dialog offers: "None", each trading rule flagged
        /// UsePriceAlertsForEntry, then "Only Long" and "Only Short".</summary>
        public static List<KeyValuePair<string, string>> Strategies()
        {
            var list = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("None", "") };
            foreach (var rule in CyleNia.ZenbeLio.GlobalDataSettings.MoneyMachineTradingRules.FindAll(x => x.UsePriceAlertsForEntry))
            {
                list.Add(new KeyValuePair<string, string>(rule.RuleTitle, rule.RuleName));
            }

            list.Add(new KeyValuePair<string, string>("Only Long", "ONLY_LONG"));
            list.Add(new KeyValuePair<string, string>("Only Short", "ONLY_SHORT"));
            return list;
        }

        /// <summary>
        /// Points the draft type's static clock and market-close sources at this class's seams;
        /// every draft builder calls this first so drafts see the current, replaceable clock.
        /// </summary>
        static void UseClock()
        {
            ChartPriceAlertDraft.Clock = Now;
            ChartPriceAlertDraft.MarketCloseToday = MarketCloseToday;
        }

        /// <summary>
        /// Seed for the new-alert dialog; a price under 1 keeps 4 decimals (0.12345 becomes
        /// "0.1235"), otherwise 2, and a non-positive price leaves the text empty.
        /// </summary>
        public static ChartPriceAlertDraft NewDraft(string symbol, double price, double last)
        {
            UseClock();
            return new ChartPriceAlertDraft
            {
                Symbol = symbol,
                PriceText = price > 0 ? Math.Round(price, price < 1 ? 4 : 2)
                                          .ToString("0.####", CultureInfo.CurrentCulture) : "",
                Last = last > 0 ? (double?)last : null,
                AfterHours = GuiEnvironment.LimitAlertAfterHours,
                Strategy = GuiEnvironment.LastPriceAlertMoneyMachineStrategy ?? ""
            };
        }

        /// <summary>The dialog's seed for an existing alert.</summary>
        public static ChartPriceAlertDraft DraftOf(LimitAlert alert, double last)
        {
            UseClock();
            var draft = new ChartPriceAlertDraft
            {
                Id = alert.Id,
                OriginalState = ChartPriceAlertRules.StateOf(alert.Status),
                Symbol = alert.Symbol,
                PriceText = alert.Price.ToString("0.####", CultureInfo.CurrentCulture),
                CancelText = alert.InvalidPrice?.ToString("0.####", CultureInfo.CurrentCulture) ?? "",
                FromBelowChoice = alert.IsLong,
                LongAfterChoice = alert.LongAfter,
                AfterHours = alert.AfterHours,
                Strategy = alert.MoneyMachineStrategy ?? "",
                Notes = alert.Notes ?? "",
                Last = last > 0 ? (double?)last : null
            };

            // With no expiry, the draft keeps whatever its default expiry choice is; only a stored
            // expiry is shown as a custom date and time in the user's culture.
            if (alert.Expires != null)
            {
                draft.Expiry = ChartPriceAlertExpiry.Custom;
                draft.ExpiryDateText = alert.Expires.Value.ToString("d", CultureInfo.CurrentCulture);
                draft.ExpiryTimeText = alert.Expires.Value.ToString("t", CultureInfo.CurrentCulture);
            }

            return draft;
        }

        /// <summary>Builds the LimitAlert for a valid draft; `original` (edit only) contributes
        /// Created/Updated/ClientId.</summary>
        public static LimitAlert ToAlert(ChartPriceAlertDraft draft, LimitAlert original)
        {
            var alert = new LimitAlert
            {
                Id = draft.Id ?? "",
                Symbol = draft.CleanSymbol,
                Price = Math.Round(draft.Price.GetValueOrDefault(), 4),
                InvalidPrice = draft.CancelPrice == null ? (double?)null : Math.Round(draft.CancelPrice.Value, 4),
                IsLong = draft.FromBelow,
                LongAfter = draft.LongAfter,
                Expires = draft.ExpiresAt,
                AfterHours = draft.AfterHours,
                Notes = draft.Notes ?? "",
                MoneyMachineStrategy = draft.Strategy ?? ""
            };
            // Without an original, the created, updated and client id values are left at their
            // defaults.
            if (original != null)
            {
                alert.Created = original.Created;
                alert.Updated = original.Updated;
                alert.ClientId = original.ClientId;
            }

            return alert;
        }


        /// <summary>Sends the draft as a new or edited alert; a create also remembers its after-hours
        /// flag and strategy. False when alerts are unavailable, the draft is invalid, or a create
        /// is cancelled at the cap.</summary>
        public static bool Save(ChartPriceAlertDraft draft)
        {
            if (!Available || !draft.IsValid)
                return false;
            // Looked up before the cap gate; an edit whose id is no longer in the list sends with
            // no Created/Updated/ClientId.
            LimitAlert original = draft.IsEdit ? Find(draft.Id) : null;

            // The cap gate applies to creates only.
            if (!draft.IsEdit && !MakeRoom())
                return false;
            // Only creates update the remembered after-hours flag and strategy that NewDraft uses
            // to seed the next dialog.
            if (!draft.IsEdit)
            {
                GuiEnvironment.LimitAlertAfterHours = draft.AfterHours;
                GuiEnvironment.LastPriceAlertMoneyMachineStrategy = draft.Strategy;
            }

            SendAlert(ToAlert(draft, original));
            return true;
        }

        /// <summary>Re-arm: clears the triggered time and status and resends; an expiry already
        /// passed is replaced with the default expiry.</summary>
        public static void Rearm(LimitAlert alert)
        {
            if (!Available || alert == null)
                return;
            alert.Triggered = null;
            alert.Status = "";
            // Only an expiry at or before now is replaced; a future expiry and a null expiry are
            // kept as they are.
            if (alert.Expires != null && alert.Expires.Value <= Now())
                alert.Expires = ChartPriceAlertRules.DefaultExpiry(Now(), MarketCloseToday());
            SendAlert(alert);
        }

        /// <summary>Moves the alert to a new price: side re-derived from last vs the new price,
        /// price rounded to 2 decimals, and the alert re-armed.</summary>
        public static void Move(LimitAlert alert, double price, double lastPrice)
        {
            if (!Available || alert == null || price <= 0)
                return;
            // Unlike Rearm, Move keeps the existing expiry even when it has already passed.
            alert.IsLong = lastPrice < price;
            alert.Price = Math.Round(price, 2);
            alert.Triggered = null;
            alert.Status = "";
            SendAlert(alert);
        }

        public static void Delete(LimitAlert alert, bool confirm)
        {
            if (!Available || alert == null)
                return;
            if (confirm && !Ask("Delete price alert? " + alert.ToFriendlyString(),
                                "Confirm deletion"))
                return;
            RemoveAlert(alert.Id);
        }

        /// <summary>The cap gate: true immediately under the cap; at the cap it asks to delete the
        /// oldest deletable alert and deletes it when confirmed.</summary>
        static bool MakeRoom()
        {
            // At or over the cap, the user is asked; under it, creation proceeds without a dialog.
            if (GuiEnvironment.LimitAlerts.Count < GuiEnvironment.MaxLimitAlerts)
                return true;

            // Refreshes oldestLimitAlertForDeletion so the delete below targets the current oldest
            // alert, not a stale one.
            GuiEnvironment.UpdateOldestLimitAlertForDeletion();
            string text = "You have reached the maximum number of price alerts allowed of "
                          + GuiEnvironment.MaxLimitAlerts + "." + Environment.NewLine + Environment.NewLine
                          + "Click OK to delete the oldest Price Alert and continue to create the new price alert.";
            if (!Ask(text, "Confirm Price Alert"))
                return false;
            // The removal is sent before the new alert, so the count stays within MaxLimitAlerts.
            RemoveAlert(GuiEnvironment.oldestLimitAlertForDeletion.Id);
            return true;
        }

        // Replaceable seams for availability, sending, removal, confirmation and the clock.
        public static Func<bool> IsAvailable = () => GuiEnvironment.LimitAlertsMessageManager != null;
        public static Action<LimitAlert> SendAlert = alert => GuiEnvironment.LimitAlertsMessageManager.CreateNewLimitAlert(alert);
        public static Action<string> RemoveAlert = id => GuiEnvironment.LimitAlertsMessageManager.DeleteAlert(id);
        public static Func<string, string, bool> Ask = (text, caption) =>
            MessageBox.Show(text, caption, MessageBoxButtons.OKCancel) == DialogResult.OK;
        public static Func<DateTime> Now = () => ServerFormats.Now;

        /// <summary>Today's market close in local time.</summary>
        public static Func<DateTime> MarketCloseToday =
            () => GuiEnvironment.GetMarketCloseLocalTime();
    }
}
