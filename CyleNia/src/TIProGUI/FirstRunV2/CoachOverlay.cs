/*
 * Manages up to three top-most, non-activating windows, each made on first need and made again if
 * it has been disposed: a half-clear black curtain whose region has the hole and a clear strip cut
 * out, a nearly invisible catcher over the hole that turns a click into TargetClicked, and a card
 * with the stop's text and buttons that raise the overlay's events. Show lays out all three for
 * one stop, Curtain dims with only a hole between stops, and Hide takes everything down. Show,
 * Curtain and Hide do nothing after Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// What the coach tour draws over the screen: a dim curtain with a hole where the thing
    /// being pointed at is (and the toolbar strip left clear), and a card beside the hole
    /// with the stop's words and its Back, Next, Skip and Replay buttons.
    /// </summary>
    public sealed class CoachOverlay : IDisposable
    {
        private const int CardWidth = 340;
        private const int Gap = 12;
        private const int RingMargin = 6;

        private CurtainForm _curtain;
        private CardForm _card;
        private HoleCatcher _catcher;
        private int _shows, _curtains, _hides;
        private bool _disposed;

        public event Action NextClicked;
        public event Action TargetClicked;
        public event Action BackClicked;
        public event Action SkipClicked;
        public event Action CloseClicked;
        public event Action ReplayClicked;

        /// <summary>Whether a click on the hole counts as pressing the target.</summary>
        public bool TargetIsButton { get; set; }

        /// <summary>Whether the curtain is over the screen now.</summary>
        public bool IsDimming { get { return _curtain != null && !_curtain.IsDisposed && _curtain.Visible; } }

        /// <summary>Where the card is on the screen, or empty when it is not up.</summary>
        public Rectangle CardBounds { get { return _card != null && !_card.IsDisposed && _card.Visible ? _card.Bounds : Rectangle.Empty; } }

        /// <summary>Where the card's Next button is on the screen, or empty when it is not shown.</summary>
        public Rectangle NextBounds
        {
            get
            {
                if (_card == null || _card.IsDisposed || !_card.Visible || !_card.Next.Visible) return Rectangle.Empty;
                return _card.Next.RectangleToScreen(_card.Next.ClientRectangle);
            }
        }

        /// <summary>Shows a stop: the curtain when it shields, the hole over the target, and the card.</summary>
        public void Show(CoachFrame frame, Rectangle hole, Rectangle room, GuideSide side, bool hasHole, bool shields,
            Rectangle toolbar, Rectangle keepClear)
        {
            if (_disposed || frame == null) return;
            _shows++;
            // The ring is the hole grown by 6 px on each side, so a 100 by 30 target at (200, 50)
            // becomes a 112 by 42 ring at (194, 44); the curtain, the catcher and the card
            // placement all use the ring.
            Rectangle ring = hasHole ? Rectangle.Inflate(hole, RingMargin, RingMargin) : Rectangle.Empty;
            // The curtain covers the whole monitor holding the room, or the primary screen when no
            // room is given.
            Rectangle screen = Screen.FromRectangle(room.IsEmpty ? Screen.PrimaryScreen.Bounds : room).Bounds;
            if (shields)
                Dim(screen, ring, toolbar);
            else
                HideCurtain();
            // The catcher goes up only when there is a hole and the target counts as a button;
            // otherwise any existing catcher is hidden.
            Catch(hasHole && TargetIsButton ? ring : Rectangle.Empty);
            // The card is filled before it is measured, because Measure lays out the text and
            // buttons that Fill sets and hides.
            Card().Fill(frame);
            Size size = _card.Measure(CardWidth);
            // The card is kept inside the room, or the monitor's working area when no room is
            // given; with no hole it is centred there.
            Rectangle work = room.IsEmpty ? Screen.FromRectangle(screen).WorkingArea : room;
            Rectangle place = hasHole
                ? GuideLayout.PlaceLabel(ring, size, work, side, Gap)
                : new Rectangle(work.Left + (work.Width - size.Width) / 2, work.Top + (work.Height - size.Height) / 2, size.Width, size.Height);
            if (!keepClear.IsEmpty && place.IntersectsWith(keepClear))
            {
                // Below what must stay clear, or above it when there is no room below.
                int below = keepClear.Bottom + Gap;
                // Example: with keepClear from y 100 to 200, a card 150 high and work ending at
                // 600, below is 212 and 212 + 150 fits, so the card goes to y 212; were work to
                // end at 300, it would go to the larger of work's top and 100 - 12 - 150. Only the
                // vertical position changes.
                place.Y = below + place.Height <= work.Bottom ? below : Math.Max(work.Top, keepClear.Top - Gap - place.Height);
            }
            _card.Bounds = place;
            if (!_card.Visible) _card.Show();
            _card.BringToFront();
        }

        /// <summary>Dims the screen with a hole (or none), with no card, between stops.</summary>
        public void Curtain(Rectangle hole)
        {
            if (_disposed) return;
            _curtains++;
            Rectangle screen = hole.IsEmpty
                ? (_curtain != null && !_curtain.IsDisposed ? _curtain.Bounds : Screen.PrimaryScreen.Bounds)
                : Screen.FromRectangle(hole).Bounds;
            Dim(screen, hole, Rectangle.Empty);
            // Between stops there is no catcher or card, so a click in the hole reaches the window
            // underneath.
            Catch(Rectangle.Empty);
            if (_card != null && !_card.IsDisposed) _card.Hide();
        }

        public void Hide()
        {
            if (_disposed) return;
            _hides++;
            HideCurtain();
            Catch(Rectangle.Empty);
            if (_card != null && !_card.IsDisposed) _card.Hide();
        }

        /// <summary>How often it was shown, curtained and hidden since the last call, for the log.</summary>
        public string TakeStats()
        {
            string stats = _shows + " shown, " + _curtains + " curtained, " + _hides + " hidden";
            _shows = _curtains = _hides = 0;
            return stats;
        }

        private void Dim(Rectangle screen, Rectangle hole, Rectangle clear)
        {
            if (_curtain == null || _curtain.IsDisposed) _curtain = new CurtainForm();
            _curtain.Bounds = screen;
            // The region is in the curtain's own coordinates, so cut-outs are shifted by the
            // screen origin: a hole at (1950, 100) on a monitor starting at x 1920 is cut at (30,
            // 100). The parts cut out are not part of the window, so the screen there is neither
            // dimmed nor covered.
            Region region = new Region(new Rectangle(Point.Empty, screen.Size));
            if (!hole.IsEmpty) region.Exclude(new Rectangle(hole.X - screen.X, hole.Y - screen.Y, hole.Width, hole.Height));
            if (!clear.IsEmpty) region.Exclude(new Rectangle(clear.X - screen.X, clear.Y - screen.Y, clear.Width, clear.Height));
            // The previous region is disposed only after the new one has replaced it.
            Region old = _curtain.Region;
            _curtain.Region = region;
            if (old != null) old.Dispose();
            if (!_curtain.Visible) _curtain.Show();
        }

        private void HideCurtain()
        {
            if (_curtain != null && !_curtain.IsDisposed) _curtain.Hide();
        }

        // A clear window over the hole that takes the click as pressing the target.
        private void Catch(Rectangle ring)
        {
            if (ring.IsEmpty)
            {
                if (_catcher != null && !_catcher.IsDisposed) _catcher.Hide();
                return;
            }
            if (_catcher == null || _catcher.IsDisposed)
            {
                _catcher = new HoleCatcher();
                // The click handler is attached once, when the catcher is made, so reusing the
                // catcher for later stops adds no more handlers.
                _catcher.Click += (s, e) => Raise(TargetClicked);
            }
            _catcher.Bounds = ring;
            if (!_catcher.Visible) _catcher.Show();
        }

        private CardForm Card()
        {
            if (_card != null && !_card.IsDisposed) return _card;
            // The button handlers are wired only when a new card is made, so each click raises its
            // event once however many stops reuse the card.
            _card = new CardForm();
            _card.Next.Click += (s, e) => Raise(NextClicked);
            _card.Back.Click += (s, e) => Raise(BackClicked);
            _card.Skip.Click += (s, e) => Raise(SkipClicked);
            _card.Replay.Click += (s, e) => Raise(ReplayClicked);
            _card.CloseBox.Click += (s, e) => Raise(CloseClicked);
            return _card;
        }

        private static void Raise(Action handler)
        {
            // The lambdas read the event field when the click happens, so subscribers added after
            // the window was made still hear it; with no subscriber nothing is raised.
            if (handler != null) handler();
        }

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            if (_curtain != null) _curtain.Dispose();
            if (_catcher != null) _catcher.Dispose();
            if (_card != null) _card.Dispose();
        }

        /// <summary>A borderless window that never takes the focus and stays on top.</summary>
        private class QuietForm : Form
        {
            public QuietForm()
            {
                FormBorderStyle = FormBorderStyle.None;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.Manual;
                TopMost = true;
            }

            protected override bool ShowWithoutActivation { get { return true; } }

            protected override CreateParams CreateParams
            {
                get
                {
                    CreateParams made = base.CreateParams;
                    // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: kept out of Alt+Tab and never activated.
                    made.ExStyle |= 0x00000080 | 0x08000000;
                    return made;
                }
            }
        }

        private sealed class CurtainForm : QuietForm
        {
            public CurtainForm()
            {
                BackColor = Color.Black;
                // 45% opaque black, so the rest of the screen shows through darkened.
                Opacity = 0.45;
            }
        }

        private sealed class HoleCatcher : QuietForm
        {
            public HoleCatcher()
            {
                BackColor = Color.White;
                // Almost clear, but still there to be clicked.
                Opacity = 0.01;
                Cursor = Cursors.Hand;
            }
        }

        private sealed class CardForm : QuietForm
        {
            private readonly Label _step = new Label { AutoSize = false, ForeColor = Color.FromArgb(142, 154, 166) };
            private readonly Label _title = new Label { AutoSize = false, Font = new Font("Segoe UI", 12f, FontStyle.Bold), ForeColor = Color.White };
            private readonly Label _words = new Label { AutoSize = false, ForeColor = Color.FromArgb(230, 234, 238) };
            private readonly Label _badge = new Label { AutoSize = true, ForeColor = Color.FromArgb(78, 201, 176) };
            public readonly Button Back = Flat("Back");
            public readonly Button Next = Flat("Next");
            public readonly Button Skip = Flat("Skip tour");
            public readonly Button Replay = Flat("Replay");
            public readonly Button CloseBox = Flat("\u00D7");

            public CardForm()
            {
                BackColor = Color.FromArgb(27, 34, 43);
                Font = new Font("Segoe UI", 9.75f);
                Padding = new Padding(16);
                Next.BackColor = Color.FromArgb(78, 201, 176);
                Next.ForeColor = Color.FromArgb(11, 17, 22);
                Controls.AddRange(new Control[] { _step, _title, _words, _badge, Back, Next, Skip, Replay, CloseBox });
            }

            private static Button Flat(string text)
            {
                Button button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.White, Cursor = Cursors.Hand };
                button.FlatAppearance.BorderSize = 0;
                return button;
            }

            public void Fill(CoachFrame frame)
            {
                _step.Text = frame.Step ?? "";
                _title.Text = frame.Title ?? "";
                _words.Text = frame.Words ?? "";
                _badge.Text = frame.Badge ?? "";
                _badge.Visible = !string.IsNullOrEmpty(frame.Badge);
                // A null or empty label falls back to the text the button was built with.
                Next.Text = string.IsNullOrEmpty(frame.NextLabel) ? "Next" : frame.NextLabel;
                Next.Visible = frame.ShowsNext;
                Next.Enabled = frame.NextEnabled;
                Back.Enabled = frame.BackEnabled;
                Skip.Visible = frame.ShowsSkip;
                Skip.Text = string.IsNullOrEmpty(frame.SkipLabel) ? "Skip tour" : frame.SkipLabel;
                Replay.Visible = frame.ShowsReplay;
            }

            /// <summary>Lays the card out for a width and answers its size.</summary>
            public Size Measure(int width)
            {
                // The layout runs top to bottom from the top padding; with width 340 and padding
                // 16 the text gets 308 px. Each label's height is measured with word wrap at that
                // width, and the added space makes an empty text still measure one line high.
                int inner = width - Padding.Horizontal;
                int y = Padding.Top;
                // The close mark hangs into the corner: 8 px into the right padding and 10 px
                // above the top padding.
                CloseBox.Location = new Point(width - Padding.Right - CloseBox.Width + 8, Padding.Top - 10);
                _step.SetBounds(Padding.Left, y, inner - CloseBox.Width, TextRenderer.MeasureText(_step.Text + " ", _step.Font).Height);
                y = _step.Bottom + 4;
                Size title = TextRenderer.MeasureText(_title.Text + " ", _title.Font, new Size(inner, 0), TextFormatFlags.WordBreak);
                _title.SetBounds(Padding.Left, y, inner, title.Height);
                y = _title.Bottom + 6;
                Size words = TextRenderer.MeasureText(_words.Text + " ", _words.Font, new Size(inner, 0), TextFormatFlags.WordBreak);
                _words.SetBounds(Padding.Left, y, inner, words.Height);
                y = _words.Bottom + 8;
                if (_badge.Visible)
                {
                    _badge.Location = new Point(Padding.Left, y);
                    y = _badge.Bottom + 8;
                }
                // Buttons are placed right to left with 8 px gaps, Next at the right edge, then
                // Back, then Replay, skipping hidden ones; Skip sits at the left of the same row.
                int x = width - Padding.Right;
                foreach (Button button in new[] { Next, Back, Replay })
                {
                    if (!button.Visible) continue;
                    x -= button.Width;
                    button.Location = new Point(x, y);
                    x -= 8;
                }
                Skip.Location = new Point(Padding.Left, y);
                // The height counts Next's height even when Next is hidden, so the button row
                // always keeps its space.
                return new Size(width, y + Next.Height + Padding.Bottom);
            }
        }
    }
}
