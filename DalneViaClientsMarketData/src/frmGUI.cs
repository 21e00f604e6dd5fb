/*
 * Shows the market-data client's state in a window. The constructor builds a status label above a
 * symbol list and adds a Sources column only in development mode. A one-second timer calls
 * RefreshView, which reads MarketDataClient.Instance and rebuilds the label and every row from the
 * client's snapshot. Until the client is created, RefreshView changes nothing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DalneVia.Clients.MarketData
{
    /// <summary>
    /// The client's diagnostic window: the connection's state and every subscribed symbol with
    /// its type, last price and tick count, read again each second. In development mode it also
    /// names the sources that hold each symbol.
    /// </summary>
    internal class frmGUI : Form
    {
        readonly bool _developmentMode;
        readonly Label _lblStatus;
        readonly ListView _lvSymbols;
        readonly Timer _timer;

        public frmGUI(bool developmentMode)
        {
            _developmentMode = developmentMode;

            Text = "Market Data" + (developmentMode ? " (Development)" : "");
            Size = new Size(640, 420);
            StartPosition = FormStartPosition.CenterScreen;

            _lblStatus = new Label() { Dock = DockStyle.Top, Height = 60, Padding = new Padding(6) };

            _lvSymbols = new ListView() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true };
            _lvSymbols.Columns.Add("Symbol", 90);
            _lvSymbols.Columns.Add("Type", 120);
            _lvSymbols.Columns.Add("Last", 80, HorizontalAlignment.Right);
            _lvSymbols.Columns.Add("Ticks", 70, HorizontalAlignment.Right);
            if (developmentMode)
            {
                _lvSymbols.Columns.Add("Sources", 250);
            }

            Controls.Add(_lvSymbols);
            // Docking follows the reverse of the add order, so adding the label last gives it the
            // top strip and lets the list fill the rest.
            Controls.Add(_lblStatus);

            _timer = new Timer() { Interval = 1000 };
            _timer.Tick += (s, e) => RefreshView();
            _timer.Start();

            // Disposing the timer on close stops further ticks against the closed form.
            FormClosed += (s, e) => _timer.Dispose();

            // Fills the window at once instead of waiting for the first tick.
            RefreshView();
        }

        void RefreshView()
        {
            if (!MarketDataClient.Created)
            {
                return;
            }

            MarketDataClient client = MarketDataClient.Instance;

            // A ConnectionMadeWhen of DateTime.MinValue shows as "never", and a zero message count
            // shows "none" instead of an age.
            _lblStatus.Text = "Status: " + client.Status +
                "    Connected: " + (client.ConnectionMadeWhen == DateTime.MinValue ? "never" : client.ConnectionMadeWhen.ToString("HH:mm:ss")) +
                "    Reconnects: " + client.Reconnects + Environment.NewLine +
                "Messages: " + client.MessageCount +
                "    Last message: " + (client.MessageCount == 0 ? "none" : client.SinceLastMessage.TotalSeconds.ToString("0.0") + " s ago") +
                "    Symbols: " + client.SubscriptionCount;

            // BeginUpdate holds off redrawing while every row is cleared and added again.
            _lvSymbols.BeginUpdate();
            _lvSymbols.Items.Clear();
            foreach (SymbolSourceSnapshot snapshot in client.GetSymbolSourceSnapshot())
            {
                // The price shows with two to four decimals, so 12.5 becomes 12.50 and 3.14159
                // becomes 3.1416; a missing price leaves the cell empty.
                List<string> cells = new List<string>()
                {
                    snapshot.Symbol,
                    SubscriptionManager.TypeName(snapshot.MarketDataType),
                    snapshot.LastPrice.HasValue ? snapshot.LastPrice.Value.ToString("0.00##") : "",
                    snapshot.TickCount.ToString()
                };
                // This extra cell matches the Sources column that the constructor adds only in
                // development mode.
                if (_developmentMode)
                {
                    cells.Add(string.Join(", ", snapshot.Sources));
                }
                _lvSymbols.Items.Add(new ListViewItem(cells.ToArray()));
            }
            _lvSymbols.EndUpdate();
        }
    }
}
