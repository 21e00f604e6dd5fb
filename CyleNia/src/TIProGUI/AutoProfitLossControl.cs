using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The small overlay of the automatic profit/loss manager (stock race, treemap): the running
    /// profit, green when up and red when down, and the last trade alert, which fades after a while.
    /// </summary>
    public class AutoProfitLossControl : UserControl
    {
        private const int AlertSeconds = 8;
        private readonly Label _profit = new Label();
        private readonly Label _alert = new Label();
        private readonly Timer _alertTimer = new Timer { Interval = AlertSeconds * 1000 };

        public AutoProfitLossControl()
        {
            Width = 220;
            Height = 52;
            BackColor = Color.FromArgb(32, 32, 32);
            _profit.Dock = DockStyle.Top;
            _profit.Height = 26;
            _profit.TextAlign = ContentAlignment.MiddleCenter;
            _profit.Font = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);
            _alert.Dock = DockStyle.Fill;
            _alert.TextAlign = ContentAlignment.MiddleCenter;
            _alert.ForeColor = Color.White;
            Controls.Add(_alert);
            Controls.Add(_profit);
            _alertTimer.Tick += (s, e) => { _alertTimer.Stop(); _alert.Text = ""; };
            UpdateProfitValue(0m);
        }

        /// <summary>The profit so far, in dollars.</summary>
        public decimal Profit { get; private set; }

        public void UpdateProfitValue(decimal profit)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                Profit = profit;
                _profit.Text = (profit >= 0 ? "+" : "-") + Math.Abs(profit).ToString("C2", CultureInfo.GetCultureInfo("en-US"));
                _profit.ForeColor = profit > 0 ? Color.LimeGreen : profit < 0 ? Color.OrangeRed : Color.White;
            });
        }

        /// <summary>Shows a trade alert until the next one or for a few seconds.</summary>
        public void ShowTradeAlert(string message)
        {
            MiscHelper.BeginInvokeIfRequired(this, delegate
            {
                _alert.Text = message ?? "";
                _alertTimer.Stop();
                _alertTimer.Start();
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _alertTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
