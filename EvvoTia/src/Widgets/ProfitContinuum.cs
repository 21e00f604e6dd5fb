using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace EvvoTia
{
    /// <summary>
    /// The strip at the top of the Robot: every open position as a mark on one line from the
    /// worst loser on the left to the best winner on the right, with zero in the middle. A
    /// positions grid can narrow it to the positions it shows (ApplyPositionsFilter).
    /// </summary>
    public class ProfitContinuum : Control
    {
        private BindingList<Position> _positions;
        private BindingList<Position> _filter;

        public ProfitContinuum()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
            Height = 60;
        }

        /// <summary>
        /// The Robot's positions.
        /// </summary>
        public BindingList<Position> Positions
        {
            get { return _positions; }
            set
            {
                if (_positions != null)
                    _positions.ListChanged -= Positions_ListChanged;
                _positions = value;
                if (_positions != null)
                    _positions.ListChanged += Positions_ListChanged;
                Invalidate();
            }
        }

        public void ApplyPositionsFilter(BindingList<Position> filteredPositions)
        {
            _filter = filteredPositions;
            Invalidate();
        }

        public void RemovePositionsFilter()
        {
            _filter = null;
            Invalidate();
        }

        /// <summary>
        /// Forgets the positions (all brokers disconnected).
        /// </summary>
        public void Reset()
        {
            _filter = null;
            Invalidate();
        }

        private void Positions_ListChanged(object sender, ListChangedEventArgs e)
        {
            if (IsHandleCreated && !IsDisposed)
                BeginInvoke((MethodInvoker)Invalidate);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            BindingList<Position> source = _filter ?? _positions;
            if (source == null)
                return;
            var open = source.ToList().Where(x => x != null && x.Shares != 0 && x.UnrealizedProfit.HasValue).ToList();
            int middle = Width / 2;
            int line = Height / 2;
            e.Graphics.DrawLine(Pens.Gray, 4, line, Width - 4, line);
            e.Graphics.DrawLine(Pens.Black, middle, line - 6, middle, line + 6);
            if (open.Count == 0)
                return;
            decimal extreme = Math.Max(1, open.Max(x => Math.Abs(x.UnrealizedProfit.Value)));
            foreach (Position position in open)
            {
                decimal profit = position.UnrealizedProfit.Value;
                int x = middle + (int)((double)(profit / extreme) * (middle - 10));
                Brush brush = profit >= 0 ? Brushes.Green : Brushes.Red;
                e.Graphics.FillEllipse(brush, x - 4, line - 4, 8, 8);
                e.Graphics.DrawString(position.Symbol, Font, Brushes.Black, x - 10, profit >= 0 ? line - 20 : line + 6);
            }
        }
    }
}
