/*
 * Shows one stock's lane in a live race. The parent passes a progress percentage to MoveRaceCar,
 * which places the hosted RaceCarControl along the lane and draws a filled track behind it; with
 * fast updates on, that percentage is recalculated from the lane's own streamed value.
 * StartTopListDataFeed opens a streaming single-symbol request whose rows arrive in
 * Listener_SymbolReceived, which stores the parsed values and passes them up to
 * RealTimeStockRaceForm. Two timers animate the lane: one fades the red trail drawn after the car
 * moves backward, the other slides the lane to a new vertical position set by SetTop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using DalneVia.Clients.MarketData;
using DalneVia.Models;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using ServerFormats = CyleNia.MiscSupport.ServerFormats;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RaceLaneControl : UserControl
    {
        /// <summary>
        /// Child control that is moved horizontally; its Left, Top, Height and Right set the
        /// painted track, value text and trail.
        /// </summary>
        private RaceCarControl _raceCarControl;
        private string _symbol;
        private LaneSizeMode _laneSize;
        private int _highestRaceCarLeft;
        private int _lastRaceCarLeft;
        private int _alpha = 255; // The alpha value used for the fading lane flash
        /// <summary>
        /// Width at the last resize, used to rescale _highestRaceCarLeft when the lane width
        /// changes.
        /// </summary>
        private int _lastLaneWidth;
        private double _startBasedOn;
        /// <summary>
        /// The font as it was after InitializeComponent, so each lane-size change scales from this
        /// base and not from an already scaled font.
        /// </summary>
        System.Drawing.Font _originalFont;

        private string _units;
        private bool _showComplimentUnits;
        private double _basedOn;
        private bool _live;
        private bool _displayDeltaValue;
        /// <summary>
        /// The compliment start and current values are nullable, and the compliment text is painted
        /// only when both are set.
        /// </summary>
        private double? _startBasedOnCompliment;
        private double? _basedOnCompliment;
        private bool _biggestLoserWins;

        private string _basedOnCode;
        private string _basedOnComplimentCode;

        // Lane Evaluation Variables
        private int _currentTop;
        /// <summary>
        /// Target Top of an animated move; SetTop compares against it so that a repeated request
        /// for the same target snaps the lane there.
        /// </summary>
        private int _newTop;
        /// <summary>
        /// Pixels added to Top on each moveTimer tick: one tenth of the distance, by integer
        /// division.
        /// </summary>
        private int _incrementTop;
        private bool _moveLaneEffect = true;
        private bool _locked;
        private Color? _borderColor;
        /// <summary>
        /// The flash starts fully opaque and fades in steps of 10 down to 64, so the trail stays
        /// faintly visible after the fade ends.
        /// </summary>
        private const int MAX_ALPHA = 255;
        private const int MIN_ALPHA = 64;
        /// <summary>
        /// Also the divisor that SetTop uses to split a lane move into steps.
        /// </summary>
        private const int ALPHA_STEP_DOWN = 10;

        // Symbol
        private SymbolRequest _symbolListener;

        // Symbol TopList
        private TopListRequest.Token _symbolRequestToken;

        /// <summary>
        /// When true, the car's progress and values come from this lane's own data feed; when
        /// false, they come from the arguments to MoveRaceCar.
        /// </summary>
        private bool _enableFastUpdates = true;
        /// <summary>
        /// Label passed to both the subscribe and unsubscribe calls for trade quotes, so the two
        /// calls match.
        /// </summary>
        private const string _tradeQuoteLabel = "stock-race";

        /// <summary>
        /// Constructor, creates a race lane control
        /// </summary>
        /// <param name="raceCarControl">The race car control</param>
        /// <param name="symbol">The symbol</param>
        /// <param name="laneSize">The lane size</param>
        /// <param name="startBasedOn">The start based on value</param>
        public RaceLaneControl(RaceCarControl raceCarControl, string symbol, LaneSizeMode laneSize, double startBasedOn,
            string basedOnCode, string units, bool showComplimentUnits, double? startBasedOnCompliment = null, string basedOnComplimentCode = null, bool biggestLoserWins = false, bool enableFastUpdates = true)
        {
            this._raceCarControl = raceCarControl;
            this._symbol = symbol;
            this._laneSize = laneSize;
            this._startBasedOn = startBasedOn;
            this._basedOnCode = basedOnCode;
            this._startBasedOnCompliment = startBasedOnCompliment;
            this._basedOnComplimentCode = basedOnComplimentCode;
            this._units = units;
            this._showComplimentUnits = showComplimentUnits;
            this._biggestLoserWins = biggestLoserWins;
            this._enableFastUpdates = enableFastUpdates;

            // Must run before Font is read and before the timers are touched, since it creates the
            // timers and sets the designer size.
            this.InitializeComponent();

            // SetLaneSize changes only Height, so the width recorded below is still the designer
            // width.
            this._originalFont = this.Font;
            this.SetLaneSize();

            this._lastLaneWidth = this.Width;

            // The car is added after the lane is sized, so it is placed in a lane that already has
            // its final font and height.
            this.Controls.Add(_raceCarControl);
        }

        #region Properties
        /// <summary>
        /// The symbol
        /// </summary>
        public string Symbol
        {
            get
            {
                return _symbol;
            }
        }

        /// <summary>
        /// The lane size value
        /// </summary>
        public LaneSizeMode LaneSize
        {
            get
            {
                return _laneSize;
            }
            set
            {
                _laneSize = value;

                this.SetLaneSize();
            }
        }

        /// <summary>
        /// Set the size of the lane
        /// </summary>
        private void SetLaneSize()
        {
            // Both font and row height come from static helpers on the form, so every lane of the
            // same size mode looks the same.
            this.Font = RealTimeStockRaceForm.CalculateLaneFontSize(_originalFont, _laneSize);
            this.Height = RealTimeStockRaceForm.CalculateLaneRowSize(_laneSize);


            // The logo is reloaded on each size change, including the first one from the
            // constructor.
            this._raceCarControl.LoadCompanyLogo(_symbol);
        }

        /// <summary>
        /// The start based on value
        /// </summary>
        public double StartBasedOn
        {
            get
            {
                return _startBasedOn;
            }
        }

        /// <summary>
        /// Set if the lane is locked from being moved
        /// </summary>
        public bool Locked
        {
            get
            {
                return _locked;
            }
            set
            {
                this._locked = value;

                // Only locking changes the car label to a dark grey; setting Locked to false
                // leaves the colour as it is.
                if (this._raceCarControl != null && this._locked == true)
                {
                    this._raceCarControl.LabelBackColor = Color.FromArgb(68, 68, 68);
                }
            }
        }
        #endregion

        /// <summary>
        /// Move the race car to a different percent of completion
        /// </summary>
        /// <param name="percentComplete">The percent complete value</param>
        /// <param name="totalPercentComplete">The highest percent complete value</param>
        public void MoveRaceCar(double percentComplete, double totalPercentComplete, double basedOn, double highestBasedOn, bool live, bool displayDeltaValue, Color? symbolTextColor, int symbolWidth, double? basedOnCompliment = null)
        {
            // With fast updates on, the progress is recalculated from this lane's streamed
            // _basedOn relative to the leader's highestBasedOn. A leader value of zero skips this
            // and keeps the caller's percentComplete.
            if (_enableFastUpdates && highestBasedOn != 0.00)
            {
                try
                {
                    double temp;

                    if (displayDeltaValue)
                    {
                        // When the leading value is negative in a normal race, or positive in a
                        // race the biggest loser wins, the ratio is inverted. For example, a
                        // leader at -4 and this lane at -2 give -4 / -2 = 2, while a leader at 10
                        // and this lane at 5 give 0.5.
                        if ((highestBasedOn < 0 && !_biggestLoserWins) || (highestBasedOn > 0 && _biggestLoserWins))
                        {
                            // Delta mode measures movement since the start value. A lane that has
                            // not moved gives a zero divisor and an infinite result, which the
                            // check below rejects.
                            temp = (highestBasedOn / (_basedOn - _startBasedOn));
                        }
                        else
                        {
                            temp = ((_basedOn - _startBasedOn) / highestBasedOn);
                        }
                    }
                    else
                    {
                        if ((highestBasedOn < 0 && !_biggestLoserWins) || (highestBasedOn > 0 && _biggestLoserWins))
                        {
                            temp = (highestBasedOn / _basedOn);
                        }
                        else
                        {
                            temp = (_basedOn / highestBasedOn);
                        }
                    }

                    // Keeps the caller's percentComplete when the ratio is NaN or infinite, which
                    // happens when the divisor is zero.
                    if (!Double.IsNaN(temp) && !Double.IsInfinity(temp) && !Double.IsPositiveInfinity(temp) && !Double.IsNegativeInfinity(temp))
                    {
                        // Example: totalPercentComplete 80 and a ratio of 0.5 give 40.
                        // Convert.ToInt32 rounds to the nearest whole number, and an overflow here
                        // is caught below, leaving the caller's value.
                        percentComplete = Convert.ToInt32(Convert.ToDouble(totalPercentComplete) * temp);

                        // Clamps to 0..100 because the ratio can exceed 1 or be negative when this
                        // lane is ahead of, or on the other side of zero from, the leader.
                        if (percentComplete > 100)
                        {
                            percentComplete = 100;
                        }
                        else if (percentComplete < 0)
                        {
                            percentComplete = 0;
                        }
                    }
                }
                catch (Exception)
                {
                    // Don't do anything
                }
            }

            // Without fast updates, the painted values come from the caller. With them, these
            // arguments are ignored and the listener keeps the fields current.
            if (!_enableFastUpdates)
            {
                _basedOn = basedOn;
                _basedOnCompliment = basedOnCompliment;
            }

            // Live mode enables the backward flash and trail; the Resize handler turns it off
            // until the next call.
            _live = live;
            _displayDeltaValue = displayDeltaValue;

            if (symbolTextColor != null)
            {
                this._raceCarControl.SymbolTextColor = (Color)symbolTextColor;
            }

            this._raceCarControl.SymbolWidth = symbolWidth;

            if (percentComplete > 0)
            {
                // The car's right edge stops at the lane's end, since only Width minus the car's
                // width is used. For a 447-pixel lane with a 47-pixel car, 50 percent gives 400 *
                // 0.5 = 200.
                int carLocation = Convert.ToInt32((this.Width - this._raceCarControl.Width) * (percentComplete / 100));

                this._raceCarControl.Left = carLocation;
            }
            else
            {
                this._raceCarControl.Left = 0;
            }

            // High-water mark of the car position, used to paint the trail that shows how far the
            // car has dropped back.
            this._highestRaceCarLeft = Math.Max(this._raceCarControl.Left, this._highestRaceCarLeft);

            // Set the background color of the lane flash
            if (this._live && this._highestRaceCarLeft > this._raceCarControl.Left && this._lastRaceCarLeft > this._raceCarControl.Left)
            {
                // The flash fires only when the car is now behind both its best position and its
                // position on the previous call, that is, when it has just moved backward.
                this._alpha = MAX_ALPHA;

                // Stopping before starting restarts the timer's interval, so each new backward
                // move gets a full fade from the start.
                this.timFadeOut.Stop();
                this.timFadeOut.Start();
            }

            // Recorded after the flash check, so the next call compares against this position.
            this._lastRaceCarLeft = this._raceCarControl.Left;

            // Repaints the track, value text and trail for the new position.
            this.Invalidate();
        }

        /// <summary>
        /// Update the price day change indicator times
        /// </summary>
        /// <param name="price">The price change value</param>
        /// <param name="changeFromCloseDollars">The dollar change amount</param>
        /// <param name="changeFromClosePercent">The percentage change amount</param>
        /// <param name="indicatorTime">The time of any alerts</param>
        public void UpdatePriceDayChange(double price, double changeFromCloseDollars, double changeFromClosePercent, DateTime? indicatorTime)
        {
            this._raceCarControl.Price = price;
            this._raceCarControl.IndicatorTime = indicatorTime;
            // Example: 1.5 and 2.25 give "1.50 (2.25%)", with separators set by the current
            // culture.
            this._raceCarControl.DayChange = changeFromCloseDollars.ToString("N2") + " (" + changeFromClosePercent.ToString("N2") + "%)";
        }

        /// <summary>
        /// Set the lane border
        /// </summary>
        /// <param name="borderColor"></param>
        public void SetBorderColor(Color? borderColor)
        {
            this._borderColor = borderColor;
            this.Invalidate();
        }

        /// <summary>
        /// Set the top position of the lane
        /// </summary>
        /// <param name="newTop">The new top position</param>
        /// <param name="moveInstantly">True to move the lane instantly</param>
        public void SetTop(int newTop, bool moveInstantly)
        {
            // Animated unless the move effect is off or the caller asks for an instant move.
            if (this._moveLaneEffect == true && moveInstantly == false)
            {
                // Start the lane moving
                if (newTop == this._newTop && this.Top != newTop)
                {
                    // A second request for the target already being animated to ends the animation
                    // by jumping straight there; the timer then finishes on its next tick because
                    // Top already equals _newTop.
                    this.Top = newTop;
                }
                else
                {
                    this._newTop = newTop;
                    this._currentTop = this.Top;
                    // Example: moving from Top 0 to 95 gives a step of 9. The tick handler clamps
                    // the last step, so the positions go 9, 18, … 90, 95.
                    this._incrementTop = (this._newTop - this._currentTop) / ALPHA_STEP_DOWN;

                    this.moveTimer.Start();
                }
            }
            else
            {
                // Move the lane instantly
                this.Top = newTop;
            }
        }

        #region OnPaint
        /// <summary>
        /// Paint any additional graphics
        /// </summary>
        /// <param name="e">Paint arguments</param>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Three white lines mark the quarter, half and three-quarter points of the lane.
            using (Pen p = new Pen(Color.White) { Width = 2 })
            {
                e.Graphics.DrawLine(p, Convert.ToSingle(this.Width * 0.25), 0, Convert.ToSingle(this.Width * 0.25), this.Height);
                e.Graphics.DrawLine(p, Convert.ToSingle(this.Width * 0.5), 0, Convert.ToSingle(this.Width * 0.5), this.Height);
                e.Graphics.DrawLine(p, Convert.ToSingle(this.Width * 0.75), 0, Convert.ToSingle(this.Width * 0.75), this.Height);
            }

            // The filled track and value text are painted only when the car's left edge is to the
            // right of the area being repainted.
            if (this._raceCarControl.Left > (e.ClipRectangle.Left))
            {
                // The fill runs from the repaint area's left edge to the car's left edge, matching
                // the car's vertical position and height.
                Rectangle rect = new Rectangle(e.ClipRectangle.Left, this._raceCarControl.Top, this._raceCarControl.Left - e.ClipRectangle.Left, this._raceCarControl.Height);

                if (this._biggestLoserWins)
                {
                    // Red shades are used when the biggest loser wins, green shades otherwise. The
                    // gradient runs from x 0 across the fill's width.
                    using (LinearGradientBrush lgb = new LinearGradientBrush(new Point(0, 0), new Point(rect.Width, 0), Color.FromArgb(246, 170, 148), Color.FromArgb(174, 0, 18)))
                    {
                        e.Graphics.FillRectangle(lgb, rect);
                    }
                }
                else
                {
                    // Create a gradient brush to fill the lane with and fill the area
                    using (LinearGradientBrush lgb = new LinearGradientBrush(new Point(0, 0), new Point(rect.Width, 0), Color.GreenYellow, Color.DarkGreen))
                    {
                        e.Graphics.FillRectangle(lgb, rect);
                    }
                }

                // Draw the base value
                Font boldFont = new Font(this.Font, FontStyle.Bold);
                // Measures one character only to get the line height for centring the text
                // vertically.
                SizeF stringSize = e.Graphics.MeasureString("X", boldFont);
                // Example: a lane 40 pixels high with a 15-pixel text height puts the text top at
                // 12 after rounding.
                int stringTopPoint = Convert.ToInt32((Convert.ToSingle(this.Height) - stringSize.Height) / 2);

                double tempBasedOn;

                if (this._displayDeltaValue)
                {
                    tempBasedOn = (this._basedOn - this._startBasedOn);
                }
                else
                {
                    tempBasedOn = this._basedOn;
                }

                // A "$" unit is drawn as a prefix and a "%" unit as a suffix. Values of 1000 or
                // more in size use the K/M/B/T form from CheckMBT; smaller values use "N"
                // formatting.
                e.Graphics.DrawString((this._units == "$" ? this._units : "") + (CheckMBT(tempBasedOn) != "" ? CheckMBT(tempBasedOn) : tempBasedOn.ToString("N")) + (this._units == "%" ? this._units : ""), boldFont, Brushes.Black, new Point(rect.Location.X + 2, rect.Y + stringTopPoint));

                if (this._basedOnCompliment != null && this._startBasedOnCompliment != null)
                {
                    // Draw the base value compliment
                    SizeF basedOnStringSize = e.Graphics.MeasureString((this._units == "$" ? this._units : "") + (CheckMBT(tempBasedOn) != "" ? CheckMBT(tempBasedOn) : tempBasedOn.ToString("N")) + (this._units == "%" ? this._units : ""), boldFont);

                    if (this._displayDeltaValue)
                    {
                        tempBasedOn = (this._basedOnCompliment.Value - this._startBasedOnCompliment.Value);
                    }
                    else
                    {
                        tempBasedOn = this._basedOnCompliment.Value;
                    }

                    // The compliment takes the other unit: "$" as a prefix when the main unit is
                    // "%", or "%" as a suffix when it is "$". This happens only when
                    // _showComplimentUnits is set.
                    SizeF basedOnComplimentStringSize = e.Graphics.MeasureString((this._showComplimentUnits == true && this._units == "%" ? "$" : "") + (CheckMBT(tempBasedOn) != "" ? CheckMBT(tempBasedOn) : tempBasedOn.ToString("N")) + (this._showComplimentUnits == true && this._units == "$" ? "%" : ""), boldFont);

                    // The compliment is drawn only when both strings plus a 5-pixel gap fit to the
                    // left of the car. Otherwise only the main value appears.
                    if ((basedOnStringSize.Width + basedOnComplimentStringSize.Width + 5) <= this._raceCarControl.Left)
                    {
                        if (this._biggestLoserWins)
                        {
                            // Right-aligned so it ends 3 pixels before the car's left edge. This
                            // SolidBrush is created for each paint and not disposed here.
                            e.Graphics.DrawString((this._showComplimentUnits == true && this._units == "%" ? "$" : "") + (CheckMBT(tempBasedOn) != "" ? CheckMBT(tempBasedOn) : tempBasedOn.ToString("N")) + (this._showComplimentUnits == true && this._units == "$" ? "%" : ""), boldFont, new SolidBrush(Color.FromArgb(246, 170, 148)), new Point((this._raceCarControl.Left) - Convert.ToInt32(basedOnComplimentStringSize.Width) - 3, rect.Y + stringTopPoint));
                        }
                        else
                        {
                            e.Graphics.DrawString((this._showComplimentUnits == true && this._units == "%" ? "$" : "") + (CheckMBT(tempBasedOn) != "" ? CheckMBT(tempBasedOn) : tempBasedOn.ToString("N")) + (this._showComplimentUnits == true && this._units == "$" ? "%" : ""), boldFont, Brushes.GreenYellow, new Point((this._raceCarControl.Left) - Convert.ToInt32(basedOnComplimentStringSize.Width) - 3, rect.Y + stringTopPoint));
                        }
                    }
                }

                boldFont.Dispose();
            }

            // The trail is painted only in live mode while the car sits behind its best position.
            if (this._live && this._highestRaceCarLeft > this._raceCarControl.Left)
            {
                // Take the highest race car left location and current left position to draw a line to highlight the movement of the race car
                Rectangle clipRect = new Rectangle(this._raceCarControl.Right, this._raceCarControl.Top, this._highestRaceCarLeft - this._raceCarControl.Left, this._raceCarControl.Height);

                // The alpha from the fade timer controls both gradient ends, so the trail fades
                // out after a backward move.
                using (LinearGradientBrush lgb = new LinearGradientBrush(clipRect.Location, new Point(clipRect.X + clipRect.Width, clipRect.Bottom), Color.FromArgb(_alpha, Color.Red), Color.FromArgb(_alpha, RealTimeStockRaceForm.DarkModeTrackColor)))
                {
                    e.Graphics.FillRectangle(lgb, clipRect);
                }
            }

            // Check if anything should be drawn around the border, such as when we need to hover over
            if (this._borderColor != null)
            {
                // The border is drawn only for repaints whose area starts at the top edge. A
                // partial repaint lower down leaves the existing border pixels as they are.
                Rectangle rect = e.ClipRectangle;

                if (rect.Y == 0)
                {
                    using (Pen p = new Pen(this._borderColor.Value))
                    {
                        // Width minus 3 and height minus 1 keep the right and bottom edges of the
                        // 1-pixel pen inside the control.
                        rect = new Rectangle(e.ClipRectangle.Left, e.ClipRectangle.Top, this.Size.Width - 3, this.Size.Height - 1);

                        e.Graphics.DrawRectangle(p, rect);
                    }
                }
            }
        }
        #endregion

        #region timFadeOut_Tick
        /// <summary>
        /// Decrement the alpha level for the flashing lane movement
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void timFadeOut_Tick(object sender, EventArgs e)
        {
            // Starting at 255 and stepping down by 10, the 20th tick reaches 55, which is clamped
            // to 64, and the timer stops.
            this._alpha -= ALPHA_STEP_DOWN;

            if (this._alpha <= MIN_ALPHA)
            {
                this._alpha = MIN_ALPHA;
                this.timFadeOut.Stop();
            }

            // Repaints on every tick so the trail's alpha change is visible.
            this.Invalidate();
        }
        #endregion

        #region CheckMBT
        /// <summary>
        /// Check if the value is in thousands, millions, billions or trillions and format it
        /// </summary>
        /// <param name="value">The number to check</param>
        /// <returns>Return the number string formatted in K, M, B or T</returns>
        public static string CheckMBT(double value)
        {
            string returnString = "";
            double tempDouble;

            // Remove sign
            var absolute = Math.Abs(value);

            // Below 1000 in size, and for NaN, none of the ranges match and the empty string is
            // returned; callers then fall back to plain "N" formatting.
            if (absolute >= 1000 && absolute < 1000000)
            {
                // The signed value is divided, so the sign is kept. Example: -2500 gives "-2.50K".
                tempDouble = value / 1000;

                returnString = tempDouble.ToString("N02") + "K";
            }

            // The ranges do not overlap, so at most one branch sets the result. Example: 1,234,567
            // gives "1.23M".
            if (Math.Abs(value) >= 1000000 && Math.Abs(value) < 1000000000)
            {
                tempDouble = value / 1000000;

                returnString = tempDouble.ToString("N02") + "M";
            }

            if (Math.Abs(value) >= 1000000000 && Math.Abs(value) < 1000000000000)
            {
                tempDouble = value / 1000000000;

                returnString = tempDouble.ToString("N02") + "B";
            }
            else if (Math.Abs(value) >= 1000000000000)
            {
                tempDouble = value / 1000000000000;

                returnString = tempDouble.ToString("N02") + "T";
            }

            return returnString;
        }
        #endregion

        #region RaceLaneControl_Resize
        /// <summary>
        /// When the lane is resized, resize the highest point of the race car accordingly
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void RaceLaneControl_Resize(object sender, EventArgs e)
        {
            // Change the highest race car left when the width changes
            if (this._lastLaneWidth != this.Width && this._highestRaceCarLeft > 0)
            {
                // Scales the best position with the width so the trail stays proportional.
                // Example: 200 pixels in a 400-pixel lane becomes 300 when the lane grows to 600.
                this._highestRaceCarLeft = Convert.ToInt32(Math.Floor(Convert.ToDouble(this._highestRaceCarLeft) * (Convert.ToDouble(this.Width) / Convert.ToDouble(this._lastLaneWidth))));
            }

            // Turning live off hides the trail and suppresses the flash until the next MoveRaceCar
            // call sets it again.
            this._live = false;

            this._lastLaneWidth = this.Width;
        }
        #endregion

        #region moveTimer_Tick
        /// <summary>
        /// Move the lane into the correct position
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event arguments</param>
        private void moveTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first and restarted only when the target has not been reached,
            // so each step waits a full interval.
            this.moveTimer.Stop();

            // Top is moved, and the new value is then checked for overshoot below.
            int currentTop = this.Top = this.Top + this._incrementTop;

            // Clamps an overshoot in either direction so the lane stops exactly on the target.
            if (this._incrementTop > 0 && currentTop >= this._newTop)
            {
                currentTop = this._newTop;
            }
            else if (this._incrementTop < 0 && currentTop <= this._newTop)
            {
                currentTop = this._newTop;
            }

            this.Top = currentTop;

            // Arrival ends the animation without restarting the timer.
            if (this.Top == this._newTop)
            {
                this.Invalidate();
            }
            else
            {
                this.moveTimer.Start();
            }
        }
        #endregion

        #region StartTopListDataFeed
        /// <summary>
        /// Start the top list data feed
        /// </summary>
        public void StartTopListDataFeed()
        {
            // Any previous request and listener are torn down first, so a restart does not leave
            // an older stream running or attach the handler twice.
            if (this._symbolRequestToken != null)
            {
                this._symbolRequestToken.Cancel();
                this._symbolRequestToken = null;
            }

            if (this._symbolListener != null)
            {
                this._symbolListener.SymbolReceived -= Listener_SymbolReceived;
                this._symbolListener = null;
            }

            // The listener stores this lane's symbol and reports rows under it. The received-data
            // handler then compares against that stored symbol.
            this._symbolListener = new SymbolRequest(this._symbol);
            this._symbolListener.SymbolReceived += Listener_SymbolReceived;

            TopListRequest symbolRequest = new TopListRequest();

            symbolRequest.SingleSymbol = this._symbol;
            symbolRequest.Streaming = true;
            symbolRequest.OutsideMarketHours = true;
            symbolRequest.AddExtraColumn("D_Symbol");
            symbolRequest.AddExtraColumn("D_Name");
            symbolRequest.AddExtraColumn("Price");

            // FCD and FCP feed the day-change text in the listener. They are added here only when
            // they are not already a based-on code, since those codes are added below and each
            // column is added once.
            if (this._basedOnCode != "FCD" && this._basedOnComplimentCode != "FCD")
            {
                symbolRequest.AddExtraColumn("FCD");
            }

            if (this._basedOnCode != "FCP" && this._basedOnComplimentCode != "FCP")
            {
                symbolRequest.AddExtraColumn("FCP");
            }

            // Empty or null codes add no column, and the listener skips them as well.
            if (!string.IsNullOrEmpty(this._basedOnCode))
            {
                symbolRequest.AddExtraColumn(this._basedOnCode);
            }

            if (!string.IsNullOrEmpty(this._basedOnComplimentCode))
            {
                symbolRequest.AddExtraColumn(this._basedOnComplimentCode);
            }

            // The returned token is kept so that Stop, or a later Start, can cancel this streaming
            // request.
            this._symbolRequestToken = symbolRequest.Send(ConnectionMaster.First.SendManager, this._symbolListener, this._symbol);

            // A trade-quote subscription is also opened under the shared label;
            // StopTopListDataFeed removes it.
            MarketDataClient.Instance.SubscribeTradeQuote(_tradeQuoteLabel, this._symbol, MarketDataType.Trade);
        }
        #endregion

        #region StopTopListDataFeed
        /// <summary>
        /// Stop the top list data feed
        /// </summary>
        public void StopTopListDataFeed()
        {
            // Cancels the request and detaches the handler in the same order as the start method's
            // teardown, so this can be called when nothing is running.
            if (this._symbolRequestToken != null)
            {
                this._symbolRequestToken.Cancel();
                this._symbolRequestToken = null;
            }

            if (this._symbolListener != null)
            {
                this._symbolListener.SymbolReceived -= Listener_SymbolReceived;
                this._symbolListener = null;
            }

            // Unsubscribes only this lane's symbol under the label used when subscribing.
            MarketDataClient.Instance.UnSubscribeTradeQuote(_tradeQuoteLabel, new List<string>() { this.Symbol });
        }
        #endregion

        #region Listener_SymbolReceived
        /// <summary>
        /// Symbol received
        /// </summary>
        private void Listener_SymbolReceived(string symbol, RowData rowData, DateTime? start, DateTime? end)
        {
            // Rows are used only when they belong to this lane's symbol, and only in fast-update
            // mode. Otherwise MoveRaceCar supplies the values.
            if (symbol == this._symbol)
            {
                // Update the price, time, dollar change, and % change value
                if (_enableFastUpdates)
                {
                    // All field writes and control updates happen inside this delegate, which is
                    // passed to MiscHelper.InvokeIfRequired together with this control.
                    MiscHelper.InvokeIfRequired(this, () =>
                    {
                        if (!string.IsNullOrEmpty(this._basedOnCode))
                        {
                            object basedOnObject;

                            // The value is looked up by the code after conversion through
                            // ConvertFieldToCode, not by the raw based-on code.
                            rowData.Data.TryGetValue(RealTimeStockRaceForm.ConvertFieldToCode(this._basedOnCode), out basedOnObject);

                            double basedOn;

                            // A missing or unparsable value keeps the previous _basedOn and sends
                            // nothing upward.
                            if (basedOnObject != null && ServerFormats.TryParse(basedOnObject.ToString(), out basedOn))
                            {
                                // Update the based on value using the appropriate model value
                                this._basedOn = basedOn;
                                // Each accepted value is also passed up to the form through the
                                // parent chain.
                                this.UpdateHistoricalBasedOnValue(this._symbol, RealTimeStockRaceForm.ConvertFieldToCode(this._basedOnCode), this._basedOn);
                            }
                        }

                        if (!string.IsNullOrEmpty(this._basedOnComplimentCode))
                        {
                            object basedOnComplimentObject;

                            rowData.Data.TryGetValue(RealTimeStockRaceForm.ConvertFieldToCode(this._basedOnComplimentCode), out basedOnComplimentObject);

                            double basedOnCompliment;

                            if (basedOnComplimentObject != null && ServerFormats.TryParse(basedOnComplimentObject.ToString(), out basedOnCompliment))
                            {
                                // Update the based on compliment value using the appropriate model value
                                this._basedOnCompliment = basedOnCompliment;
                                this.UpdateHistoricalBasedOnComplimentValue(this._symbol, RealTimeStockRaceForm.ConvertFieldToCode(this._basedOnComplimentCode), this._basedOnCompliment.Value);
                            }
                        }

                        // Update the price and time on the race car control
                        this._raceCarControl.Price = CommonAlertFields.GetPrice(rowData, 0);
                        // The indicator time is set to the current time on every received row, not
                        // taken from the row data.
                        this._raceCarControl.IndicatorTime = GuiEnvironment.GetNowInLocalTimeZone();

                        // Update the dollar and percent change fields
                        double fcd = rowData.GetAsDouble("c_FCD", 0);
                        // Read from the "c_"-prefixed column names, with 0 passed to GetAsDouble
                        // for each.
                        double fcp = rowData.GetAsDouble("c_FCP", 0);
                        this._raceCarControl.DayChange = fcd.ToString("N2") + " (" + fcp.ToString("N2") + "%)";

                        this.Invalidate();
                    });
                }
            }
        }
        #endregion

        #region UpdateHistoricalBasedOnValue
        /// <summary>
        /// Update the historical based on value
        /// </summary>
        /// <param name="symbol">The symbol</param>
        /// <param name="basedOnCode">The based on code</param>
        /// <param name="basedOnValue">The based on value</param>
        private void UpdateHistoricalBasedOnValue(string symbol, string basedOnCode, double basedOnValue)
        {
            // Walks up the expected nesting: lane, race control, panel, form. If any parent is not
            // the expected type, the value is dropped silently.
            RealTimeStockRaceControl realTimeStockRaceControl = this.Parent as RealTimeStockRaceControl;

            if (realTimeStockRaceControl != null)
            {
                Panel raceLanesPanel = realTimeStockRaceControl.Parent as Panel;

                if (raceLanesPanel != null)
                {
                    RealTimeStockRaceForm realTimeStockRaceForm = raceLanesPanel.Parent as RealTimeStockRaceForm;

                    if (realTimeStockRaceForm != null)
                    {
                        realTimeStockRaceForm.UpdateHistoricalBasedOnValue(symbol, basedOnCode, basedOnValue);
                    }
                }
            }
        }
        #endregion

        #region UpdateHistoricalBasedOnComplimentValue
        /// <summary>
        /// Update the historical based on compliment value
        /// </summary>
        /// <param name="symbol">The symbol</param>
        /// <param name="basedOnComplimentCode">The based on compliment code</param>
        /// <param name="basedOnComplimentValue">The based on compliment value</param>
        private void UpdateHistoricalBasedOnComplimentValue(string symbol, string basedOnComplimentCode, double basedOnComplimentValue)
        {
            // Uses the same parent chain as the based-on update and passes the value to the form's
            // compliment method.
            RealTimeStockRaceControl realTimeStockRaceControl = this.Parent as RealTimeStockRaceControl;

            if (realTimeStockRaceControl != null)
            {
                Panel raceLanesPanel = realTimeStockRaceControl.Parent as Panel;

                if (raceLanesPanel != null)
                {
                    RealTimeStockRaceForm realTimeStockRaceForm = raceLanesPanel.Parent as RealTimeStockRaceForm;

                    if (realTimeStockRaceForm != null)
                    {
                        realTimeStockRaceForm.UpdateHistoricalBasedOnComplimentValue(symbol, basedOnComplimentCode, basedOnComplimentValue);
                    }
                }
            }
        }
        #endregion

        #region OnDisconnect, OnMetaData, OnRowData
        /// <summary>
        /// Class defining the Top list listener
        /// </summary>
        private class SymbolRequest : TopListRequest.Listener
        {
            /// <summary>
            /// Set once from the constructor and passed with every event, whatever symbol the row
            /// itself contains.
            /// </summary>
            public string Symbol { get; set; }

            public SymbolRequest(string symbol)
            {
                this.Symbol = symbol;
            }

            /// <summary>
            /// Called when the top list is disconnected
            /// </summary>
            /// <param name="token">The symbol request token</param>
            public void OnDisconnect(TopListRequest.Token token)
            {
            }

            /// <summary>
            /// Fires when top list metadata is received
            /// </summary>
            /// <param name="token">The top list request token</param>
            public void OnMetaData(TopListRequest.Token token)
            {
            }

            /// <summary>
            /// Fires when row data is received
            /// </summary>
            /// <param name="token">The symbol request token</param>
            /// <param name="rows">The row data</param>
            /// <param name="start">The start time</param>
            /// <param name="end">The end time</param>
            public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
            {
                // An empty batch raises no event.
                if (rows.Count > 0)
                {
                    // Only the first row is forwarded, since a single-symbol request is expected
                    // to yield one row.
                    RowData tempRow = rows[0];

                    if (this.SymbolReceived != null)
                    {
                        this.SymbolReceived(this.Symbol, tempRow, start, end);
                    }
                }
            }


            public event SymbolReceivedHandler SymbolReceived;
        }
        #endregion

        #region SymbolReceivedHandler
        /// <summary>
        /// Defines a symbol received delegate with information
        /// </summary>
        /// <param name="symbol">The symbol</param>
        /// <param name="rowData">The row data</param>
        /// /// <param name="start">The start time</param>
        /// <param name="end">The end time</param>
        private delegate void SymbolReceivedHandler(string symbol, RowData rowData, DateTime? start, DateTime? end);
        #endregion
    }
}
