using System;
using System.Windows.Forms;

namespace BrokerInterfaceMibeVio.Api
{
    /// <summary>
    /// Raises ClipboardUpdate when the text on the clipboard changes while it is alive, so the
    /// verifier-code prompt can pick up a code the user copied from the browser. It looks at the
    /// clipboard twice a second on the UI thread.
    /// </summary>
    public sealed class ClipboardNotification : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 500 };
        private string _lastText;

        public event EventHandler ClipboardUpdate;

        public ClipboardNotification()
        {
            _lastText = currentText();
            _timer.Tick += (sender, e) =>
            {
                var text = currentText();
                if (text != _lastText)
                {
                    _lastText = text;
                    ClipboardUpdate?.Invoke(this, EventArgs.Empty);
                }
            };
            _timer.Start();
        }

        private static string currentText()
        {
            try
            {
                return Clipboard.ContainsText() ? Clipboard.GetText(TextDataFormat.Text) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
