using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Sends a save_to_cloud message while saying so, and closes by itself once the server
    /// answers with the saved layout's code (in _code). Without an answer or a code it says the
    /// save failed and _code stays null.
    /// </summary>
    public class SaveToCloudResponse : Form
    {
        /// <summary>The code the server gave the saved layout, or null.</summary>
        public string _code;

        private readonly Dictionary<string, byte[]> _message;
        private readonly ISendManager _sendManager;
        private readonly Label _status = new Label { Location = new Point(12, 14), Size = new Size(300, 40), Text = "Saving to the cloud…" };
        private readonly Button _close = new Button { Text = "Close", DialogResult = DialogResult.Cancel, Location = new Point(232, 62), Size = new Size(80, 25), Enabled = false };

        public SaveToCloudResponse(Dictionary<string, byte[]> message, ISendManager sendManager)
        {
            _message = message;
            _sendManager = sendManager;
            Text = "Save to Cloud";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(324, 98);
            Controls.AddRange(new Control[] { _status, _close });
            CancelButton = _close;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _sendManager.SendMessage(_message, Response);
        }

        private void Response(byte[] body, object clientId)
        {
            string code = null;
            if (body != null)
            {
                try
                {
                    code = XmlHelper.Property(XmlHelper.Get(body).DocumentElement, "CODE", null);
                }
                catch (Exception)
                {
                    // An answer that cannot be read counts as no code.
                }
            }
            if (IsDisposed) return;
            BeginInvoke((MethodInvoker)delegate
            {
                if (IsDisposed) return;
                if (!string.IsNullOrEmpty(code))
                {
                    _code = code;
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                _status.Text = body == null
                    ? "The server could not be reached. Try again in a moment."
                    : "The server did not take it. Try again in a moment.";
                _close.Enabled = true;
            });
        }
    }
}
