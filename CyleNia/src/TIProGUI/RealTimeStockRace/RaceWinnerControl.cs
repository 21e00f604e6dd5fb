/*
 * Builds a winner card and moves it: a 10 ms Windows Forms timer moves Location in a straight line
 * from start to end in 100 steps, nominally one second. The final tick lands exactly on the end
 * point and runs FinishMoveAction. Clicks on the card or on any of its four labels find the
 * enclosing RealTimeStockRaceForm. They hand it the second and third symbols and colours kept
 * since construction. Dispose stops and frees the timer.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// The card of one race's winner: symbol and win count, what it won on, the sort and the race
    /// time. It glides from the race status area to the winners list (StartMoveTimer), then runs
    /// FinishMoveAction once. A click shows the race's top three in a popup.
    /// </summary>
    public class RaceWinnerControl : UserControl
    {
        private const int Steps = 100;
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread, so the tick handler can set Location
        /// directly.
        /// </summary>
        private readonly Timer _moveTimer = new Timer { Interval = 10 };
        private readonly Point _startPoint, _endPoint;
        private readonly Color _fromColor, _toColor;
        private readonly Color _symbolColor, _secondColor, _thirdColor;
        private readonly string _second, _third;
        private int _step;

        /// <summary>Runs once when the card reaches its end point.</summary>
        public Action FinishMoveAction;

        public RaceWinnerControl(string symbol, int winCount, string basedOnText, string sortOnText, string raceTimeText,
            string basedOnValue, Point startPoint, Point endPoint, Color fromColor, Color toColor, Color symbolColor,
            string secondSymbol, Color secondColor, string thirdSymbol, Color thirdColor)
        {
            // Symbol must be set before the lines are built, because the first line reads it.
            Symbol = symbol ?? "";
            _startPoint = startPoint;
            _endPoint = endPoint;
            _fromColor = fromColor;
            _toColor = toColor;
            _symbolColor = symbolColor;
            _second = secondSymbol;
            _secondColor = secondColor;
            _third = thirdSymbol;
            _thirdColor = thirdColor;
            DoubleBuffered = true;
            Size = new Size(150, 74);
            Margin = new Padding(0);
            Location = startPoint;
            // The lines sit at tops 2, 20, 35 and 50, each 16 pixels high. The last ends at 66,
            // inside the card's 74 pixels.
            var lines = new[]
            {
                Line(Symbol + (winCount > 1 ? "  ×" + winCount : ""), 10f, FontStyle.Bold, symbolColor, 2),
                Line(basedOnValue, 8.25f, FontStyle.Bold, Color.White, 20),
                Line(basedOnText, 7f, FontStyle.Regular, Color.White, 35),
                Line(sortOnText + " · " + raceTimeText, 7f, FontStyle.Regular, Color.White, 50),
            };
            foreach (Label label in lines)
            {
                // The labels cover most of the card and would take its clicks, so each gets the
                // same handler as the card.
                label.Click += (s, e) => ShowTopThree();
                Controls.Add(label);
            }
            Click += (s, e) => ShowTopThree();
            _moveTimer.Tick += MoveTimer_Tick;
        }

        public string Symbol { get; private set; }

        public void StartMoveTimer()
        {
            // Resetting the step means a restarted move begins again from the start point on its
            // next tick.
            _step = 0;
            _moveTimer.Start();
        }

        private Label Line(string text, float size, FontStyle style, Color color, int top)
        {
            return new Label
            {
                AutoSize = false,
                BackColor = Color.Transparent,
                ForeColor = color,
                Font = new Font("Microsoft Sans Serif", size, style),
                Text = text ?? "",
                Left = 3,
                Top = top,
                Width = Width - 6,
                Height = 16,
            };
        }

        private void MoveTimer_Tick(object sender, EventArgs e)
        {
            _step++;
            // Step 50 gives t = 0.5, so a move from (10,200) to (310,0) is at (160,100). At step
            // 100, t is exactly 1 and the card sits on the end point.
            double t = Math.Min(1.0, _step / (double)Steps);
            Location = new Point((int)Math.Round(_startPoint.X + (_endPoint.X - _startPoint.X) * t),
                (int)Math.Round(_startPoint.Y + (_endPoint.Y - _startPoint.Y) * t));
            if (t < 1.0) return;
            // Without this stop, later ticks would keep t at 1 and run FinishMoveAction again each
            // time.
            _moveTimer.Stop();
            FinishMoveAction?.Invoke();
        }

        private void ShowTopThree()
        {
            // The card may be nested inside panels, so the walk goes up to the nearest race form.
            // With no such ancestor, a click does nothing.
            for (Control c = Parent; c != null; c = c.Parent)
            {
                var form = c as RealTimeStockRaceForm;
                if (form == null) continue;
                form.ShowTopRaceWinnersPopup(this, Symbol, _symbolColor, _second, _secondColor, _third, _thirdColor);
                return;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Same guard as the badge: the gradient brush cannot be built on an empty rectangle.
            if (ClientRectangle.Width <= 0 || ClientRectangle.Height <= 0) return;
            using (var brush = new LinearGradientBrush(ClientRectangle, _fromColor, _toColor, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(brush, ClientRectangle);
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before it is disposed, so no tick runs against a disposed card.
            if (disposing)
            {
                _moveTimer.Stop();
                _moveTimer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
