/*
 * Displays a race result tile showing a symbol, its profit in dollars and a trade count in
 * parentheses, coloured yellow for zero or a gain and light coral for a loss. After the owner
 * calls StartMoveTimer, the tile moves from its start point toward its end point in about 100
 * timer steps and then invokes FinishMoveAction. UpdateProfitLoss refreshes the figures and
 * colours in place. Clicks on the tile, the symbol or the profit label climb the parent chain to
 * the race form and pass the symbol on for external linking.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public class RaceWinnerProfitLossControl : UserControl
    {
        /// <summary>
        /// The position is kept as doubles so fractional steps add up instead of being lost to
        /// integer rounding on each tick.
        /// </summary>
        private double _currentX;
        private double _currentY;
        private double _incrementX = 0;
        private double _incrementY = 0;
        private Point _endPoint;
        private string _symbol;
        private decimal _profit;

        /// <summary>
        /// Invoked once when the tile lands on its end point; if it is null, nothing is notified.
        /// </summary>
        public Action FinishMoveAction;

        private IContainer components;
        private Label lblSymbol;
        private ToolTip toolTip1;
        private Timer moveTimer;
        private Label lblProfit;
        private Label lblNumberTrades;

        public RaceWinnerProfitLossControl(string symbol, decimal profit, int numberTrades, Point startPoint, Point endPoint)
        {
            InitializeComponent();

            _symbol = symbol;
            _profit = profit;
            lblSymbol.Text = symbol ?? "";
            lblNumberTrades.Text = $"({numberTrades})";
            // N0 formats with no decimals and with the current culture's group separators, so 1234
            // gives "$1,234" and a loss of 500 shows as "$-500".
            lblProfit.Text = "$" + profit.ToString("N0");
            
            SetLabelColors(profit);
            
            Location = startPoint;

            _endPoint = endPoint;

            _currentX = startPoint.X;
            _currentY = startPoint.Y;

            // Each step is one hundredth of the distance on that axis, taken as a positive amount;
            // the tick handler chooses the direction. For start (0, 200) and end (300, 50), the
            // steps are 3 and 1.5.
            if (endPoint.X > _currentX)
                _incrementX = (endPoint.X - _currentX) / 100;
            else
                _incrementX = (_currentX - endPoint.X) / 100;

            if (endPoint.Y > _currentY)
                _incrementY = (endPoint.Y - _currentY) / 100;
            else
                _incrementY = (_currentY - endPoint.Y) / 100;
        }

        public string Symbol { get { return _symbol; } }

        public decimal Profit { get { return _profit; } }

        public void UpdateProfitLoss(decimal profit, int numberTrades)
        {
            _profit = profit;
            lblNumberTrades.Text = $"({numberTrades})";
            lblProfit.Text = "$" + profit.ToString("N0");

            SetLabelColors(profit);
        }

        private void SetLabelColors(decimal profit)
        {
            // Zero counts as a gain and is shown in yellow; any negative amount turns all three
            // labels light coral.
            if (profit >= 0)
            {
                lblSymbol.ForeColor = Color.Yellow;
                lblProfit.ForeColor = Color.Yellow;
                lblNumberTrades.ForeColor = Color.Yellow;
            }
            else
            {
                lblSymbol.ForeColor = Color.LightCoral;
                lblProfit.ForeColor = Color.LightCoral;
                lblNumberTrades.ForeColor = Color.LightCoral;
            }
        }

        public void StartMoveTimer()
        {
            // The tile does not move until this is called; the constructor only sets up the path.
            moveTimer.Start();
        }

        private void moveTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first and restarted at the end, so each step finishes before
            // the next 10 ms wait begins.
            moveTimer.Stop();

            if (_currentX < _endPoint.X)
                _currentX += _incrementX;
            else
                _currentX -= _incrementX;

            if (_currentY < _endPoint.Y)
                _currentY += _incrementY;
            else
                _currentY -= _incrementY;

            // Once X reaches the end X, or Y reaches or drops below the end Y, the tile snaps to
            // the end point. In the example above, after 100 ticks X is 3 × 100 = 300, so the tile
            // lands on (300, 50) and the move ends.
            if (_currentX >= _endPoint.X || _currentY <= _endPoint.Y)
                Location = _endPoint;
            else
                Location = new Point(Convert.ToInt32(Math.Round(_currentX)), Convert.ToInt32(Math.Round(_currentY)));

            // Once the tile is on the end point, the timer stays stopped and FinishMoveAction
            // runs.
            if (Location != _endPoint)
                moveTimer.Start();
            else
            {
                if (FinishMoveAction != null)
                    FinishMoveAction();
            }
        }

        private void SendToExternalLinking(string symbol)
        {
            // Walks up four Panel parents to the RealTimeStockRaceForm; if any parent is missing
            // or of another type, the click does nothing.
            Panel panelProfitLossBoard = Parent as Panel;
            if (panelProfitLossBoard != null)
            {
                Panel panelProfitLoss = panelProfitLossBoard.Parent as Panel;
                if (panelProfitLoss != null)
                {
                    Panel panelArena = panelProfitLoss.Parent as Panel;
                    if (panelArena != null)
                    {
                        Panel panelContentMiddle = panelArena.Parent as Panel;
                        if (panelContentMiddle != null)
                        {
                            RealTimeStockRaceForm raceForm = panelContentMiddle.Parent as RealTimeStockRaceForm;
                            if (raceForm != null)
                                raceForm.SendToExternalLinking(symbol, null);
                        }
                    }
                }
            } 
        }

        /// <summary>
        /// The trade-count label has no click handler, so only the tile body, the symbol label and
        /// the profit label forward clicks.
        /// </summary>
        private void lblSymbol_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }

        private void RaceWinnerProfitLossControl_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }

        private void lblProfit_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            lblSymbol = new Label();
            toolTip1 = new ToolTip(components);
            moveTimer = new Timer(components);
            lblProfit = new Label();
            lblNumberTrades = new Label();
            SuspendLayout();

            lblSymbol.AutoSize = true;
            lblSymbol.BackColor = Color.Transparent;
            lblSymbol.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblSymbol.ForeColor = Color.Yellow;
            lblSymbol.Location = new Point(0, 0);
            lblSymbol.Name = "lblSymbol";
            lblSymbol.Size = new Size(54, 15);
            lblSymbol.TabIndex = 0;
            lblSymbol.Text = "Symbol";
            lblSymbol.TextAlign = ContentAlignment.MiddleLeft;
            lblSymbol.Click += lblSymbol_Click;

            moveTimer.Interval = 10;
            moveTimer.Tick += moveTimer_Tick;

            lblProfit.BackColor = Color.Transparent;
            lblProfit.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblProfit.ForeColor = Color.Yellow;
            lblProfit.Location = new Point(0, 14);
            lblProfit.Name = "lblProfit";
            lblProfit.Size = new Size(73, 18);
            lblProfit.TabIndex = 1;
            lblProfit.Text = "$0";
            lblProfit.TextAlign = ContentAlignment.MiddleCenter;
            lblProfit.Click += lblProfit_Click;

            lblNumberTrades.AutoSize = true;
            lblNumberTrades.BackColor = Color.Transparent;
            lblNumberTrades.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            lblNumberTrades.ForeColor = Color.Yellow;
            lblNumberTrades.Location = new Point(51, 0);
            lblNumberTrades.Name = "lblNumberTrades";
            lblNumberTrades.Size = new Size(22, 15);
            lblNumberTrades.TabIndex = 2;
            lblNumberTrades.Text = "(0)";
            lblNumberTrades.TextAlign = ContentAlignment.MiddleLeft;

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(lblNumberTrades);
            Controls.Add(lblProfit);
            Controls.Add(lblSymbol);
            DoubleBuffered = true;
            Margin = new Padding(0);
            Name = "RaceWinnerProfitLossControl";
            Size = new Size(73, 33);
            Click += RaceWinnerProfitLossControl_Click;
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
