/*
 * Exposes a price-alerts view as a surf source. Top walks the view's shown rows in order and, for
 * each row with a symbol, builds a RowData holding time, symbol, entry price and an optional stop
 * price. Show and Clear forward the picked alert, or null, to the view's MarkSurfed.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.PriceAlertsV2;

namespace CyleNia.TIProGUI.IdeaSurfV2 {
    internal sealed class PriceAlertsSurfSource : ISurfSource {
        readonly Form _form;
        readonly PriceAlertsV2View _view;
        public PriceAlertsSurfSource(Form form, PriceAlertsV2View view) { _form = form; _view = view; }
        public string Key => _form.GetType().Name + "|" + Title;
        public string Title => SurfSources.TitleOf(_form.Text);
        public string Kind => "Price Alerts";
        public Form Window => _form;
        public object Identity => _view;
        public bool IsShowing => SurfSources.IsOpen(_form);
        public IReadOnlyList<SurfPick> Top(int count) {
            var picks = new List<SurfPick>();
            foreach (PriceAlertRow alert in _view.ShownRows) {
                if (picks.Count >= count) break;
                if (alert == null || string.IsNullOrEmpty(alert.Symbol)) continue;
                RowData row = new RowData();
                // Uses the trigger time, or the creation time if the alert has not triggered,
                // converted with ServerFormats.ToTimeT.
                row.Data.Add("TIME", ServerFormats.ToTimeT(alert.Triggered ?? alert.Created));
                row.Data.Add("SYMBOL", alert.Symbol);
                row.Data.Add("ENTRY_PRICE", alert.Price);
                // STOP_PRICE is added only when an invalid price is set.
                if (alert.InvalidPrice.HasValue) row.Data.Add("STOP_PRICE", alert.InvalidPrice);
                // Exchange is left empty. Item keeps the original alert so Show can hand it back
                // to the view.
                picks.Add(new SurfPick { Symbol = alert.Symbol, Exchange = "", Row = row,
                    Item = alert, Source = this, Rank = picks.Count });
            }
            return picks;
        }
        public void Show(SurfPick pick) => _view.MarkSurfed(pick.Item as PriceAlertRow);
        public void Clear() => _view.MarkSurfed(null);
    }
}
