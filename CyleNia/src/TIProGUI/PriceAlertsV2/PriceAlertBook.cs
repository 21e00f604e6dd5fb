using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    // The working set the grid is bound to: one row per alert, kept in arrival order
    // so bindings hold still and sorting is a view's business rather than the
    // collection's.
    //
    // Rows are keyed by alert id, so an alert that arrives again as a new object
    // updates its existing row rather than replacing it.
    public sealed class PriceAlertBook
    {
        public ObservableCollection<PriceAlertRow> Rows { get; } = new ObservableCollection<PriceAlertRow>();

        // Rows by alert id.
        private readonly Dictionary<string, PriceAlertRow> _byId = new Dictionary<string, PriceAlertRow>();

        /// <summary>
        /// A null id finds nothing rather than throwing.
        /// </summary>
        public PriceAlertRow Find(string id) => id != null && _byId.TryGetValue(id, out PriceAlertRow row) ? row : null;

        // --- quotes ----------------------------------------------------------

        // Last quote per symbol, independent of whether a row exists yet, so a new
        // row starts with the latest quote.
        private readonly Dictionary<string, PriceQuote> _quotes = new Dictionary<string, PriceQuote>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rows with no symbol are left out, so nothing subscribes for an empty symbol.
        /// </summary>
        public IEnumerable<string> Symbols => Rows.Select(r => r.Symbol).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        public IEnumerable<PriceAlertRow> ForSymbol(string symbol)
            => Rows.Where(r => string.Equals(r.Symbol, symbol, StringComparison.OrdinalIgnoreCase)).ToList();

        public PriceQuote QuoteFor(string symbol)
            => !string.IsNullOrEmpty(symbol) && _quotes.TryGetValue(symbol, out PriceQuote quote) ? quote : null;

        // --- reconciliation --------------------------------------------------

        public sealed class SyncResult
        {
            public bool Changed => Added.Count + Updated.Count + Removed.Count > 0;
            public readonly List<PriceAlertRow> Added = new List<PriceAlertRow>();
            public readonly List<PriceAlertRow> Updated = new List<PriceAlertRow>();
            public readonly List<PriceAlertRow> Removed = new List<PriceAlertRow>();

            // Triggered since the previous synchronisation — the ones to announce.
            public readonly List<PriceAlertRow> Fired = new List<PriceAlertRow>();

            // Working again since the previous synchronisation.
            public readonly List<PriceAlertRow> Revived = new List<PriceAlertRow>();
        }

        public SyncResult Sync(IEnumerable<LimitAlert> alerts)
        {
            SyncResult result = new SyncResult();
            HashSet<string> present = new HashSet<string>();

            foreach (LimitAlert alert in alerts)
            {
                // Alerts with no id cannot be keyed, so they are skipped and, not being present,
                // any row they might match is removed below.
                if (alert == null || string.IsNullOrEmpty(alert.Id)) continue;
                present.Add(alert.Id);

                if (_byId.TryGetValue(alert.Id, out PriceAlertRow row))
                {
                    PriceAlertState before = row.State;
                    row.Update(alert);
                    result.Updated.Add(row);
                    // Only a change into triggered counts as fired, so an alert reported as
                    // triggered again is not announced twice.
                    if (before != PriceAlertState.Triggered && row.State == PriceAlertState.Triggered)
                        result.Fired.Add(row);
                    if (before != PriceAlertState.Working && row.State == PriceAlertState.Working)
                        result.Revived.Add(row);
                }
                else
                {
                    // The sequence only grows, so arrival order survives removals; a brand new row
                    // is never reported as fired, even if it arrives already triggered.
                    row = new PriceAlertRow(alert, ++_sequence);
                    // The latest quote seen for the symbol is applied at once, so a new row does
                    // not wait for the next tick.
                    if (_quotes.TryGetValue(alert.Symbol ?? "", out PriceQuote quote)) row.ApplyQuote(quote);
                    _byId[alert.Id] = row;
                    Rows.Add(row);
                    result.Added.Add(row);
                }
            }

            // Anything no longer reported is removed.
            foreach (PriceAlertRow row in Rows.Where(r => !present.Contains(r.Id)).ToList())
            {
                Rows.Remove(row);
                _byId.Remove(row.Id);
                result.Removed.Add(row);
            }

            return result;
        }

        public void ApplyQuote(string symbol, PriceQuote quote)
        {
            if (string.IsNullOrEmpty(symbol)) return;
            // Stored even when no row has the symbol yet, so a row added later starts from it.
            _quotes[symbol] = quote;
            foreach (PriceAlertRow row in ForSymbol(symbol)) row.ApplyQuote(quote);
        }

        private long _sequence;
    }
}
