/*
 * Keeps one live market-data subscription for the current Symbol and hands each fresh result to
 * the callback on the UI thread of the given control. Setting Symbol cancels the previous token
 * before subscribing again. Responses are checked on that thread against the current token, so
 * data from a replaced subscription never reaches RowData or the callback. Disposing the control
 * clears the symbol, and Cancel detaches from the control entirely.
 */
using System;
using System.Text;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public class StockDataAdapter
    {
        private readonly Control _control;
        private readonly Action<StockDataAdapter> _callback;
        private readonly string[] _formulas;
        private StockDataManager.Token _token;
        private string _symbol;
        private bool _canceled;
        /// <summary>
        /// Field initializers run before the constructor body, so each adapter resolves its manager
        /// once, when it is created.
        /// </summary>
        private readonly StockDataManager _stockDataManager = StockDataManager.Find(GuiEnvironment.FindConnectionMaster("").SendManager);

        public StockDataAdapter(Control control, Action<StockDataAdapter> callback, params string[] formulas)
        {
            _control = control;
            _callback = callback;
            _formulas = formulas;
            control.Disposed += control_Disposed;
        }
        private void control_Disposed(object sender, EventArgs e)
        {
            Symbol = null;
        }
        public string Symbol
        {
            get
            {
                return _symbol;
            }
            set
            {
                // Assigning the same symbol again returns here and keeps the existing
                // subscription, with no resubscribe.
                if (_symbol == value)
                    return;
                _symbol = value;
                // Canceling first means at most one token is live; assigning null only
                // unsubscribes.
                if (_token != null)
                {
                    _token.Cancel();
                    _token = null;
                }
                if (_symbol != null)
                    _token = _stockDataManager.Subscribe(OnResponse, null, _symbol, _formulas);
            }
        }
        /// <summary>
        /// After this the adapter no longer reacts to the control's disposal, and it stays
        /// unsubscribed until Symbol is set again.
        /// </summary>
        public void Cancel()
        {
            Symbol = null;
            _control.Disposed -= control_Disposed;
            _canceled = true;
        }
        public RowData RowData { get; set; }
        private void OnResponse(StockDataManager.Response response)
        {
            MiscHelper.BeginInvokeIfRequired(_control, () => {
                // A response for a canceled token can still arrive after Symbol changes, and this
                // comparison filters it out.
                if (response.Token != _token)
                {
                    var sb = new StringBuilder();
                    sb.Append(DateTime.Now).Append("  StockDataAdpter.OnResponse(), old token");
                    if (_canceled)
                        sb.Append(", this object canceled");
                    sb.Append(".  Token.Symbol=").Append(response.Token.Symbol);
                    foreach (var formula in response.Token.Formulas)
                        sb.Append(", Formula=").Append(formula);
                    sb.Append(".  RowData=").Append(response.RowData);
                } else
                {
                    RowData = response.RowData;
                    _callback.Invoke(this);
                }
            });
        }
    }
}
