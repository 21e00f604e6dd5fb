/*
 * Holds, as public mutable fields with no logic of their own, the settings for one price alert
 * grid column, including a delegate that gives a row's sort key.
 */
using System;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    // One column of the price alert grid.
    public sealed class PriceAlertColumn
    {
        public string Key;
        public string Header;
        public string Description;
        public PriceAlertAlign Align;
        public bool Default;
        public double Min;
        public double Preferred;
        public string TextProperty;
        public Func<PriceAlertRow, object> SortKey;
        public bool FirstDescending;
    }
}
