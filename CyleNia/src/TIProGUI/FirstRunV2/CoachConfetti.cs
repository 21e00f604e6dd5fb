/*
 * Shows a borderless, click-through, top-most window over a box of the screen and animates sixty
 * small rotated rectangles launched from one point. Burst builds the window, whose constructor
 * puts every piece at the launch point in window coordinates, then shows it and starts a timer.
 * Each tick moves the pieces, adds gravity and drag, and repaints; once the life span has passed,
 * the tick stops the timer and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.FirstRunV2
{
    /// <summary>
    /// A short burst of confetti when a coach gate is met: pieces fly up from a point, fall
    /// back, and the window closes itself after a couple of seconds. Clicks go through it.
    /// </summary>
    public sealed class CoachConfetti : Form
    {
        private const int Pieces = 60;
        private const int LifeMs = 1800;
        private const int TickMs = 16;

        private static readonly Color[] Colors =
        {
            Color.FromArgb(78, 201, 176), Color.FromArgb(61, 139, 224), Color.FromArgb(166, 125, 232),
            Color.FromArgb(224, 160, 90), Color.FromArgb(224, 108, 138), Color.FromArgb(242, 176, 30)
        };

        private sealed class Piece
        {
            public float X, Y, Vx, Vy, Spin, Angle;
            public Color Color;
        }

        private readonly List<Piece> _pieces = new List<Piece>();
        private readonly Timer _timer = new Timer { Interval = TickMs };
        private readonly DateTime _start = DateTime.UtcNow;

        private CoachConfetti(Rectangle box, Point mouth)
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            Bounds = box;
            // The key color is drawn clear, so only the pieces show.
            BackColor = Color.Magenta;
            TransparencyKey = Color.Magenta;
            DoubleBuffered = true;
            Random random = new Random();
            // The launch point is in screen coordinates, and subtracting the box origin makes it
            // relative to the window, so a mouth at (500, 300) in a box at (400, 200) starts every
            // piece at (100, 100).
            float x = mouth.X - box.X, y = mouth.Y - box.Y;
            for (int i = 0; i < Pieces; i++)
            {
                // Angles centre on straight up (minus pi/2, since y grows downward) and spread by
                // up to 0.45 pi either side, so the pieces fan upward over about 162 degrees.
                double angle = -Math.PI / 2 + (random.NextDouble() - 0.5) * Math.PI * 0.9;
                double speed = 6 + random.NextDouble() * 9;
                _pieces.Add(new Piece
                {
                    X = x, Y = y,
                    Vx = (float)(Math.Cos(angle) * speed),
                    Vy = (float)(Math.Sin(angle) * speed),
                    Spin = (float)(random.NextDouble() * 20 - 10),
                    Color = Colors[i % Colors.Length]
                });
            }
            _timer.Tick += (s, e) => Step();
        }

        /// <summary>Starts a burst inside a box of the screen, from a point.</summary>
        public static CoachConfetti Burst(Rectangle box, Point mouth)
        {
            CoachConfetti confetti = new CoachConfetti(box, mouth);
            confetti.Show();
            confetti._timer.Start();
            return confetti;
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams made = base.CreateParams;
                // WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: clicks go through.
                made.ExStyle |= 0x00000020 | 0x00000080 | 0x08000000;
                return made;
            }
        }

        private void Step()
        {
            // The age is counted from construction (_start), not from the first tick, so after
            // about 1800 ms the next tick stops the timer and closes the window.
            if ((DateTime.UtcNow - _start).TotalMilliseconds > LifeMs)
            {
                _timer.Stop();
                Close();
                return;
            }
            foreach (Piece piece in _pieces)
            {
                piece.X += piece.Vx;
                piece.Y += piece.Vy;
                // Gravity adds 0.45 px per tick to the downward speed, so a piece launched
                // straight up at 9 px per tick peaks after 20 ticks, about 320 ms at 16 ms a tick;
                // horizontal speed loses 1% each tick.
                piece.Vy += 0.45f;
                piece.Vx *= 0.99f;
                piece.Angle += piece.Spin;
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            foreach (Piece piece in _pieces)
            {
                // Each piece is drawn about its own point: the transform is saved, moved and
                // rotated, an 8 by 4 rectangle is filled centred there, and the restore lets the
                // next piece start from the untouched transform.
                var state = e.Graphics.Save();
                e.Graphics.TranslateTransform(piece.X, piece.Y);
                e.Graphics.RotateTransform(piece.Angle);
                using (SolidBrush brush = new SolidBrush(piece.Color))
                    e.Graphics.FillRectangle(brush, -4, -2, 8, 4);
                e.Graphics.Restore(state);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
