/*
 * Shows the message center's cards in a borderless window pinned inside the bottom right of the
 * main window. Draw rebuilds every card from the list it is given, puts any settings card set
 * through SetSettingsCard below them, then sizes and places the window. Place runs again whenever
 * the main window moves or resizes. Clicks on a card come back as events carrying that card's
 * message, and a one-second timer raises Tick from construction until Close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;

namespace CyleNia.TIProGUI.Messaging
{
    /// <summary>
    /// Draws the message cards: a small borderless window kept at the bottom right of the main
    /// window, the cards top down, and a source's settings card under them when one is open.
    /// It only reports clicks; the message center decides what they do.
    /// </summary>
    public sealed class MessageHost
    {
        /// <summary>
        /// Asked again at every Draw, so a main window that has closed is noticed without
        /// rebuilding the host.
        /// </summary>
        private readonly Func<Form> _main;
        /// <summary>
        /// A Windows Forms timer, so Tick is raised on the UI thread, where cards can be redrawn
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 1000 };
        private Form _window;
        private FlowLayoutPanel _cards;
        private ElementHost _settings;

        /// <summary>Once a second while the host is open, so the center can expire old cards.</summary>
        public event Action Tick;
        public event Action<AppMessage> Clicked;
        public event Action<AppMessage> Dismissed;
        public event Action<AppMessage> PromoClicked;
        public event Action<AppMessage> StopPromos;
        public event Action<AppMessage> GearClicked;

        /// <param name="main">The main window, or null when it is gone.</param>
        public MessageHost(Func<Form> main)
        {
            _main = main;
            _timer.Tick += (s, e) => { Action tick = Tick; if (tick != null) tick(); };
            _timer.Start();
        }

        /// <summary>Shows these cards (oldest first); hasSettings says which get a gear.</summary>
        public void Draw(IReadOnlyList<AppMessage> shown, Func<AppMessage, bool> hasSettings)
        {
            Form main = _main();
            // With no usable main window nothing is drawn, and the card window is left as it was.
            if (main == null || main.IsDisposed) return;
            EnsureWindow(main);
            _cards.SuspendLayout();
            // Every card is rebuilt from the list on each call, so a message left out of shown
            // simply disappears.
            _cards.Controls.Clear();
            foreach (AppMessage m in shown)
                _cards.Controls.Add(Card(m, hasSettings != null && hasSettings(m)));
            // Added last so the settings card sits beneath the messages; it also keeps the window
            // up when no message is shown.
            if (_settings != null) _cards.Controls.Add(_settings);
            _cards.ResumeLayout();
            bool any = _cards.Controls.Count > 0;
            // With neither cards nor a settings card the window is hidden, not closed, so the next
            // Draw can show it again.
            if (!any) { _window.Hide(); return; }
            Place(main);
            // Shown with the main window as owner, so it stays above it.
            if (!_window.Visible) _window.Show(main);
        }

        /// <summary>Puts a settings card under the messages; null takes it away.</summary>
        public void SetSettingsCard(System.Windows.FrameworkElement card)
        {
            // The old host is disposed first; a new card appears only at the next Draw, which is
            // what adds _settings to the cards.
            if (_settings != null) { _settings.Dispose(); _settings = null; }
            if (card == null) return;
            _settings = new ElementHost { Child = card, Width = 300, Height = 220 };
        }

        public void Close()
        {
            _timer.Stop();
            _timer.Dispose();
            if (_window != null && !_window.IsDisposed) _window.Close();
            _window = null;
        }

        private void EnsureWindow(Form main)
        {
            if (_window != null && !_window.IsDisposed) return;
            _window = new Form
            {
                FormBorderStyle = FormBorderStyle.None,
                ShowInTaskbar = false,
                StartPosition = FormStartPosition.Manual,
                Width = 320,
                Height = 80,
            };
            _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            _window.Controls.Add(_cards);
            // Keeps the card window in its corner as the main window moves or changes size.
            main.Move += (s, e) => Place(main);
            main.Resize += (s, e) => Place(main);
        }

        private void Place(Form main)
        {
            if (_window == null || _window.IsDisposed) return;
            // 8 pixels of slack plus each control's height and vertical margin: two 60-pixel cards
            // with 3-pixel margins give 8 + 66 + 66 = 140.
            int height = 8;
            foreach (Control c in _cards.Controls) height += c.Height + c.Margin.Vertical;
            Rectangle area = main.RectangleToScreen(main.ClientRectangle);
            // Capped at the main window's client height less 16, but never below 80: a 500-pixel
            // client area fits the 140 above, while a 100-pixel one makes it 84 and the panel
            // scrolls.
            _window.Height = Math.Min(height, Math.Max(80, area.Height - 16));
            // 8 pixels in from the right and bottom edges of the main window's client area, in
            // screen coordinates.
            _window.Location = new Point(area.Right - _window.Width - 8, area.Bottom - _window.Height - 8);
        }

        private Control Card(AppMessage m, bool gear)
        {
            var card = new Panel { Width = 300, BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(6) };
            var text = new Label
            {
                AutoSize = false,
                Width = 230,
                Location = new Point(6, 6),
                Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Regular),
                ForeColor = m.Tone == MessageTone.Up ? Color.ForestGreen : m.Tone == MessageTone.Down ? Color.Firebrick : SystemColors.ControlText,
                Text = m.Title + (m.Lines == null || m.Lines.Count == 0 ? "" : "\n" + string.Join("\n", m.Lines)),
            };
            // Measured for the wrapped text at the label's fixed 230-pixel width, plus 4, so long
            // text makes the card taller instead of being cut off.
            text.Height = TextRenderer.MeasureText(text.Text, text.Font, new Size(text.Width, 0), TextFormatFlags.WordBreak).Height + 4;
            // Clicking the text counts the same as clicking the action link.
            text.Click += (s, e) => Raise(Clicked, m);
            card.Controls.Add(text);
            // Where the link row starts, 4 pixels under the text.
            int y = text.Bottom + 4;
            var close = new LinkLabel { Text = "×", AutoSize = true, Location = new Point(276, 4) };
            close.Click += (s, e) => Raise(Dismissed, m);
            card.Controls.Add(close);
            if (gear)
            {
                // Placed just left of the close mark.
                var settings = new LinkLabel { Text = "⚙", AutoSize = true, Location = new Point(256, 4) };
                settings.Click += (s, e) => Raise(GearClicked, m);
                card.Controls.Add(settings);
            }
            // A promotion's call-to-action and opt-out links take the place of the message's own
            // action link, so a card has at most one 22-pixel link row.
            if (m.Promo != null)
            {
                var cta = new LinkLabel { Text = m.Promo.Cta ?? "", AutoSize = true, Location = new Point(6, y) };
                cta.Click += (s, e) => Raise(PromoClicked, m);
                var stop = new LinkLabel { Text = "No more of these", AutoSize = true, Location = new Point(180, y) };
                stop.Click += (s, e) => Raise(StopPromos, m);
                card.Controls.Add(cta);
                card.Controls.Add(stop);
                y += 22;
            }
            else if (!string.IsNullOrEmpty(m.ActionLabel))
            {
                var action = new LinkLabel { Text = m.ActionLabel, AutoSize = true, Location = new Point(6, y) };
                action.Click += (s, e) => Raise(Clicked, m);
                card.Controls.Add(action);
                y += 22;
            }
            // 6 pixels of bottom padding: text ending at 50 with a link row gives 50 + 4 + 22 + 6
            // = 82.
            card.Height = y + 6;
            return card;
        }

        private static void Raise(Action<AppMessage> handler, AppMessage m)
        {
            // An event with no subscribers is skipped.
            if (handler != null) handler(m);
        }
    }
}
