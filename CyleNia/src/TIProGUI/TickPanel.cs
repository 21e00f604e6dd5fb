using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    //This gets placed right on the main form. It has the Green/Red/Yellow/Blue
    //orb that indicate connectivity status, as well as the moving lights that show
    //our heartbeat with respect to the server.
    [ToolboxBitmap(typeof(TickPanel), "TickPanel")]
    public class TickPanel : UserControl
    {
        public Color? CustomPingStringColor { get; set; }

        //Cached reference to the connection.
        IConnectionMaster _connectionMaster;

        PointF _orbPosition;
        float _orbRadius;

        //The "orb" is the little ball that gets displayed above everything that's
        //sometimes green, red, yellow, grey, or blue. This is the current
        //orb that's being displayed on the tick panel. The other 4 bitmaps
        //of an orb can be referenced through the dictionary. This image will always
        //match out _currentOrbStatus. This has to be kept in sync manually. 
        Bitmap _currentOrb;

        bool _lightSpeedEnabled;

        //Describes one of the squares that appear next to the orb. They scroll to the
        //left when the server successfully responds to a heartbeat message. When we
        //receive a preview (heartbeat reply) the epoch of the new square is set to our
        //local epoch.
        private struct TickDetails
        {
            public StatusLevel level;
            public uint epoch;
        }
        ToolTip tt = new ToolTip();

        //If _disconnected is false, it means we are connected, and are receiving
        //heartbeat messages. The tick marks will be green and slide to the left
        //every second. If _disconnected is true, it means we are not connected,
        //and are no longer sending heartbeat messages. The tick marks will not
        //scroll. A new tick mark will only be added when the connection status
        //changes.
        bool _disconnected = true;

        //The color of orb that's currently displayed.
        StatusLevel _currentOrbStatus = (StatusLevel)(-1);

        //This is to composite the border and inner gradient color. 
        Color _bottomColor = Color.White;
        public bool UseGradient
        {
            get
            {
                return _useGradient;
            }
            set
            {
                _useGradient = value;
            }
        }
        private bool _useGradient = false;
        public Color BottomColor
        {
            get
            {
                return _bottomColor;
            }
            set
            {
                _bottomColor = value;
            }
        }

        //An orb can be any one of these color. These are all bitmaps.
        public enum StatusLevel : int { None, Red, Yellow, Green, Blue };
        Dictionary<StatusLevel, Bitmap> _orbBmps = new Dictionary<StatusLevel, Bitmap>();
        StatusLevel _updatedCurrentOrbStatus;
        //This is incremented ("epoch" is pronounced "epic") every second, as long as we're
        //connected. When we receive a heartbeat response, OnPreview() is called. OnPreview()
        //adds a new tick mark at this time, and the tick mark gets the current epoch value
        //(this._epoch). The epoch values are used to decide how dark or bright the tick mark
        //should be displayed. Epoch values are also used for the associated ping mark. It's
        //absolute epoch and intensity gets decayed based on how stale it is; tick marks aren't.
        uint _epoch = 0;

        //In memory, we keep a list of tick marks. The starting point is always at the very right,
        //so we can't store a starting epoch. Instead, we use a FIFO array for the relative epochs.
        //The process is identical to the scrolling code; whatever happens to the strips above ever
        //happens to the FIFO array.
        TickDetails[] _ticks = new TickDetails[40];
        bool _currentAccountStatusIsGood = true;

        //In ms. Last one we received from the server. If _ping is null, then there's no last ping,
        //and nothing gets displayed.
        double? _ping = null;

        //The _epoch value of our last ping. If _pingEpoch is current, then the ping should be
        //displayed at maximum brightness. This should be absolute epoch, and NOT relative.
        uint _pingEpoch = 0;

        //A single Random number generator. we generate some static. No real need for it
        //to be cryptographic or fast.
        Random _random = new Random();

        private System.ComponentModel.IContainer components;
        private Timer tickTimer;

        public TickPanel()
        {
            InitializeComponent();

            //Precache our colored orbs so that they're ready for drawing.
            _orbBmps[StatusLevel.Green] = DrawOrb(StatusLevel.Green);
            _orbBmps[StatusLevel.Red] = DrawOrb(StatusLevel.Red);
            _orbBmps[StatusLevel.Yellow] = DrawOrb(StatusLevel.Yellow);
            _orbBmps[StatusLevel.None] = DrawOrb(StatusLevel.None);
            _orbBmps[StatusLevel.Blue] = DrawOrb(StatusLevel.Blue);

            //Initially the orb is grey
            _currentOrb = _orbBmps[StatusLevel.None];

            //Initialize the array of tick marks.
            _ticks = new TickDetails[40];

            //Initialize to "N/A" for Ping value
            _ping = null;

            //Let us draw our control on pretty much every paint event.
            SetStyle(ControlStyles.UserPaint, true);
            //If we don't do this, we get flickering.
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            //If we don't do this, we get flickering.
            SetStyle(ControlStyles.DoubleBuffer, true);
            _orbPosition = new PointF();

            tt.SetToolTip(this, "No Errors");
        }

        //This draws a colored orb. This is called every time an orb needs to be
        //drawn, so it should be cached as an image. 
        Bitmap DrawOrb(StatusLevel level)
        {
            // Orbs are built once at 512 pixels and scaled down on demand. The 508 ellipse leaves
            // a small margin inside the bitmap.
            Bitmap orb = new Bitmap(512, 512);
            GraphicsPath path = new GraphicsPath();

            //Create orb graphic path with offset center. This simulates, think, from an angle
            //looking directly down on the Earth and seeing the orb resting at the horizon. Imagine
            //the "horizon" is really close to the top of the orb's literal image.
            path.AddPolygon(new[] { new Point(-128, -256), new Point(512, -256), new Point(512, 512), new Point(-256, 512) });
            // The polygon reaches past the bitmap toward the top-left. The gradient's pale centre
            // therefore falls up and left of the ellipse's middle.
            PathGradientBrush gradientBrush = new PathGradientBrush(path);

            gradientBrush.CenterColor = Color.FromArgb(255, 240, 240, 240);
            Color surroundColor = MakeColor(216, level);
            gradientBrush.SurroundColors = new[] {
                surroundColor,
                surroundColor,
                surroundColor,
                surroundColor
                };

            Graphics g = Graphics.FromImage(orb);
            // SourceCopy writes the translucent surround colour (alpha 216) as is, instead of
            // blending it onto the empty bitmap.
            g.CompositingMode = CompositingMode.SourceCopy;

            g.FillEllipse(gradientBrush, 0, 0, 508, 508);
            path.Dispose();
            gradientBrush.Dispose();
            return orb;
        }

        //This takes a snapped image of the big orb and smoothly scales it to the smaller size specified.
        Bitmap ScaleOrb(Bitmap inputOrb, int size)
        {
            if (size > 0)
            {
                Bitmap resized = new Bitmap(size, size);
                Graphics graphics = Graphics.FromImage(resized);
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.InterpolationMode = InterpolationMode.High;
                graphics.DrawImage(inputOrb, 0, 0, size, size);

                return resized;
            }

            return new Bitmap(1, 1);
        }

        public void InitializeConnection(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;

            //Register our ping listener here
            _connectionMaster.PingManager.PingUpdate += _pingManager_PingUpdate;
            _connectionMaster.ConnectionBase.Preview += _ConnectionBase_Preview;
            _connectionMaster.ConnectionBase.ConnectionStatusUpdate += _ConnectionBase_ConnectionStatusUpdate;
        }

        //Add a new tick to the FIFO list at the current epoch. This should be processed identically to
        //the way we scroll the strips to the left.
        public void AddTick(StatusLevel status)
        {
            //Perform the left scroll, as described in comment above.
            for (int i = 0; i < _ticks.Length - 1; i++)
            {
                _ticks[i] = _ticks[i + 1];
            }
            //The new tick is always added to the far right
            _ticks[_ticks.Length - 1].level = status;
            _ticks[_ticks.Length - 1].epoch = _epoch;
        }

        protected override void OnResize(System.EventArgs e)
        {
            // Forces the next paint to rescale the cached orb to the new controlHeight. The
            // out-of-range value never matches a real status, so every status rescales.
            _currentOrbStatus = (StatusLevel)(-1);
            base.OnResize(e);
        }

        //The main place where we update our control. This performs all of the drawing operations for
        //the orb, and all of the tick marks.
        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                Graphics g = e.Graphics;
                // The white fill first gives the rounded gradient an opaque backing, so the
                // corners outside it show white.
                if (_useGradient)
                {
                    //make rectangle opaque
                    g.FillRectangle(new SolidBrush(Color.White), this.DisplayRectangle);
                    //Fill gradient with custom colors on white
                    DrawUtils.DrawRoundedRectangleGradient(g, this.BackColor, _bottomColor, this.DisplayRectangle, 3, RoundedCorners.All);
                }

                float drawHeight = Height;
                //the controller's height is 70% of the drawable area
                float controlHeight = 0.7f * drawHeight;

                //this is the strip height
                float stripHeight = System.Math.Max(0.4f * controlHeight, System.Math.Min(controlHeight, 12.0f));
                //the strip height can't be any more than 1/11th of the width
                stripHeight = System.Math.Min(Width / 11.0f, stripHeight);
                //this is how much x/y padding the orb has inside of this controller
                float orbPadding = 0.15f * drawHeight;

                //this is where the ticks and orb will start
                //and where the ping reading will end
                float pingWidth = 0.0f;
                float topOffset = 0.0f;
                float leftOffset = 0.0f;
                float width = 0.0f;


                //alright this is a reasonable implementation of getting the layout square I need for this
                bool forceSquared = Width / Height < 3.0f;

                if (forceSquared)
                {
                    //if forceSquared, then the ticks are half height
                    controlHeight /= 2.0f;
                    //if forceSquare, then their padding is half width
                    orbPadding /= 2.0f;
                }

                //Measure the text for the ping at the left
                Font font = new Font(FontFamily.GenericSansSerif, stripHeight);
                // A null _ping formats as an empty string. The text is still measured, so the
                // layout reserves room for " ms" even when nothing is drawn.
                string asString = " " + _ping.ToString() + "ms";
                SizeF measure = g.MeasureString(asString, font);

                //set up orb
                leftOffset = (Width - 2.0f * orbPadding - controlHeight);

                //draw our tick rows to the left of the orb if we don't stack
                if (forceSquared)
                {
                    // Stacked layout: ticks use the top half across the full width with no ping
                    // column. The orb and ping text move to the lower half through topOffset. The
                    // tick rectangles never add topOffset.
                    topOffset = drawHeight / 2.0f;
                    width = Width;
                }
                else
                {
                    pingWidth = measure.Width;
                    width = leftOffset;
                }

                // ensure the orb starts no earlier than the end of the text
                leftOffset = System.Math.Max(leftOffset, measure.Width);

                //some graphical settings to get rid of nasty scaling artifacts
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                //We specify our color based on how fresh the ping is. As the epoch difference grows,
                //the green fades towards black.
                Color pingColor = Color.FromArgb(0, System.Math.Max(0, System.Math.Min(255 - ((int)(_epoch - _pingEpoch) << 2), 255)), 0);

                if (CustomPingStringColor.HasValue)
                {
                    pingColor = CustomPingStringColor.Value;
                }

                Brush brush = new SolidBrush(pingColor);

                //Actually draw the text to the screen. This must be done afterwards so composition is done correctly.
                if (_ping != null)
                {
                    g.DrawString(asString, font, brush,
                        new PointF(0.0f, (float)topOffset + (2.0f * orbPadding + controlHeight) / 2.0f - (measure.Height / 2.0f)));
                }

                brush.Dispose();
                font.Dispose();

                // this is where we record our orb position
                _orbPosition.X = (float)leftOffset + controlHeight / 2.0F;
                _orbPosition.Y = (float)topOffset + orbPadding + controlHeight / 2.0f;
                _orbRadius = controlHeight / 2.0F;

                //If we're disconnected, only perform a complete left scroll but don't draw a new
                //tick. This should be done in sync with epoch incrementing every second. Otherwise,
                //when we reconnect we'll be missing either one or two tick marks, depending on whether
                //the tick scrolled happens before or after the last OnPreview run.
                int offset = 0;
                // offset is 1 when the newest tick is at most one epoch old. Drawing then starts
                // one pitch in from the right edge and runs down to index 1. Otherwise it starts
                // two pitches in and stops at index 2. Index 0 is never drawn. The unsigned
                // subtraction holds because a tick only ever takes the current _epoch.
                if ((_epoch - (_ticks.Last()).epoch) <= 1)
                    offset = 1;

                //Calculate your width and height per tick and it for our orb and spacings
                float fullWidth = 0.0f;
                try
                {
                    // The tick pitch is fullWidth / 20, split 4:3 between mark and gap. At 198x48
                    // with a 40-wide ping string: 6 * 158 * 48 / 198 = 229.8, so tickWidth is
                    // about 6.6 and spacingWidth about 4.9.
                    fullWidth = 6.0f * (Width - pingWidth) * drawHeight / Width;
                }
                catch
                {
                    fullWidth = Width - pingWidth;
                }
                float tickWidth = fullWidth / 20.0f * (4.0f / 7.0f);
                float spacingWidth = fullWidth / 20.0f * (3.0f / 7.0f);

                // The orb colour follows the newest tick and the account flag, not _disconnected.
                // A change only shows on the next paint.
                _updatedCurrentOrbStatus = GetBallColor(_ticks.Last().level);

                if (_currentOrbStatus != _updatedCurrentOrbStatus)
                {
                    // A controlHeight under 1 yields a 1x1 bitmap from ScaleOrb.
                    _currentOrb = ScaleOrb(_orbBmps[_updatedCurrentOrbStatus], (int)controlHeight);
                    _currentOrbStatus = _updatedCurrentOrbStatus;
                }

                //Draw the orb and any associated ping string.
                g.DrawImageUnscaled(_currentOrb, (int)leftOffset, (int)(topOffset + orbPadding));

                //some more settings to resolve our graphical settings to get rid of nasty scaling artifacts
                g.PixelOffsetMode = PixelOffsetMode.Default;
                g.SmoothingMode = SmoothingMode.Default;

                //alright, make the buffer region here for our tick
                float tickBuffer = System.Math.Min(controlHeight / 4.0f, tickWidth / 4.0f);
                //1 buffer around the whole tick, the whole tick is 4 wide, 
                //ideally the inside part should be 2x2 or 3x3 (70,30)

                //We draw in the tick marks from right to left across the bar, looping through the array
                //of tick marks and advancing to the left depending on the epoch. This could probably
                //be simplified by just scrolling the array left without doing all the uneeded math below.
                for (int tX = (int)System.Math.Round(width - ((2 - offset) * (spacingWidth + tickWidth))),
                    i = _ticks.Length - 1;
                    tX >= pingWidth && i >= 2 - offset;
                    i--, tX -= (int)System.Math.Round(tickWidth + spacingWidth))
                {
                    TickDetails tMark = _ticks[i];

                    // Empty slots, still default None, keep their position but draw nothing.
                    if (tMark.level == StatusLevel.None)
                        continue;

                    // Unsigned age subtracted from 255, so a tick 10 epochs old gives 245, and 196
                    // and 147 for the darker shades. MakeColor clamps each to 0..255 and uses it
                    // as alpha too, so older ticks turn both darker and more transparent.
                    uint recency = (255 - (_epoch - tMark.epoch));

                    //this is the coloration of the tick if it's in the most "recent" position
                    Color mainColor = MakeColor((int)recency, tMark.level);
                    Color darkerColor = MakeColor((int)(recency * 0.8f), tMark.level);
                    Color darkestColor = MakeColor((int)(recency * 0.6f), tMark.level);

                    SolidBrush mainBrush = new SolidBrush(MakeColor((int)(recency), tMark.level));
                    SolidBrush darkerBrush = new SolidBrush(darkerColor);
                    SolidBrush darkestBrush = new SolidBrush(darkestColor);

                    // The bevelled form has lighter left and top edges, a darker centre and the
                    // darkest right and bottom edges.
                    if (tickBuffer < 1.0f)
                    {
                        g.FillRectangle(darkerBrush, tX + 0, orbPadding, tickWidth, controlHeight);
                    }
                    else
                    {
                        //this is the 80% box
                        g.FillRectangle(darkerBrush,
                            (float)tX + (float)tickBuffer,
                            orbPadding + tickBuffer,
                            tickWidth - (2.0f * (float)tickBuffer),
                            controlHeight - (2.0f * (float)tickBuffer));

                        //this is left
                        g.FillRectangle(mainBrush,
                            (float)tX,
                            orbPadding,
                            (float)tickBuffer,
                            controlHeight);

                        //this is right
                        g.FillRectangle(darkestBrush,
                            tX + tickWidth - tickBuffer,
                            orbPadding,
                            tickBuffer,
                            controlHeight);

                        //this is top
                        g.FillRectangle(mainBrush,
                            tX + (float)tickBuffer,
                            orbPadding,
                            tickWidth - (2.0f * (float)tickBuffer),
                            (float)tickBuffer);

                        //this is bottom
                        g.FillRectangle(darkestBrush,
                            (float)tX + (float)tickBuffer,
                            orbPadding + controlHeight - (float)tickBuffer,
                            tickWidth - (2.0f * (float)tickBuffer),
                            (float)tickBuffer);

                    }


                    mainBrush.Dispose();
                    darkerBrush.Dispose();
                    darkestBrush.Dispose();
                }
            }
            catch(System.Exception ex)
            {
            }

        }

        /// <summary>
        /// A bad account forces Red, or Blue if the newest tick is Blue. With a good account, Red
        /// and Yellow ticks both give a Yellow orb, and Blue or None gives the grey None orb.
        /// </summary>
        private StatusLevel GetBallColor(StatusLevel lastTickMarkColor)
        {
            //This is the part when a small orb is taking over a display mode
            if (!_currentAccountStatusIsGood && lastTickMarkColor == StatusLevel.Blue)
            {
                return StatusLevel.Blue;
            }
            else if (!_currentAccountStatusIsGood)
            {
                return StatusLevel.Red;
            }
            else if (lastTickMarkColor == StatusLevel.Green)
            {
                return StatusLevel.Green;
            }
            else if (lastTickMarkColor == StatusLevel.Red || lastTickMarkColor == StatusLevel.Yellow)
            {
                return StatusLevel.Yellow;
            }

            return StatusLevel.None;
        }

        private Color MakeColor(int intensity, StatusLevel level)
        {
            intensity = System.Math.Max(0, System.Math.Min(intensity, 255));

            Color color = Color.Empty;

            switch (level)
            {
                case StatusLevel.Red:
                    color = Color.FromArgb(intensity, intensity, 0, 0);
                    break;
                case StatusLevel.Yellow:
                    color = Color.FromArgb(intensity, intensity, intensity, 0);
                    break;
                case StatusLevel.Green:
                    color = Color.FromArgb(intensity, 0, intensity, 0);
                    break;
                case StatusLevel.Blue:
                    color = Color.FromArgb(intensity, 0, 0, intensity);
                    break;
                default:
                    color = Color.Gray;
                    break;
            }

            return color;

        }

        //Called every second. If we are currently connected with the server,
        //the tick marks should scroll to the left.
        private void tickTimer_Tick(object sender, System.EventArgs e)
        {
            //The following code tests the drawing code.
            if (DesignMode && _random.NextDouble() > 0.8)
            {
                StatusLevel level;
                var tmpRand = _random.NextDouble();
                // Designer-only sample data. About one timer tick in five adds a tick: 80% Green,
                // 10% Yellow, 10% Red. About a third of those also set a ping of 5 to 14 ms.
                if (tmpRand > 0.9)
                {
                    level = StatusLevel.Red;
                }
                else if (tmpRand > 0.8)
                {
                    level = StatusLevel.Yellow;
                }
                else
                {
                    level = StatusLevel.Green;
                }
                AddTick(level);

                if (_random.NextDouble() > 0.667)
                {
                    _ping = (double)_random.Next(5, 15);
                    _pingEpoch = _epoch;
                }
            }

            // While the newest tick is Blue, each timer tick appends another Blue one. The row
            // keeps filling with Blue until a Preview or disconnect adds a different level.
            if (_ticks.Last().level == StatusLevel.Blue)
            {
                //both cases is correct since blue,blue is a hard reset for the tick panel and it will
                //return to the proper gray
                AddTick(StatusLevel.Blue);
            }

            _epoch++;
            Invalidate();
        }

        //OnPing called by the ConnectionMaster.
        void _pingManager_PingUpdate(System.TimeSpan ping)
        {
            //BeginInvoke posts the update to the UI thread without blocking the
            //calling thread.
            if (InvokeRequired)
            {
                // The re-entry runs on the UI thread. Posted updates run in the order they were
                // posted.
                BeginInvoke((MethodInvoker)delegate { _pingManager_PingUpdate(ping); });
                return;
            }

            _ping = System.Math.Round(ping.TotalMilliseconds);
            // Resetting _pingEpoch brings the ping text back to full brightness.
            _pingEpoch = _epoch;

        }

        //On a heartbeat response (Preview) from the server.
        void _ConnectionBase_Preview(ConnectionBase source, PreviewArgs args)
        {
            //We want to get out of somebody else's stack changing controls.
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    _ConnectionBase_Preview(source, args);
                });
                return;
            }

            if (args.goodMessage)
            {
                // Only a Preview adds a Green or Yellow tick. With no replies the row stays still
                // and only fades.
                AddTick(StatusLevel.Green);
                LastGoodDataUtc = DateTime.UtcNow;
                GoodDataArrived?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                AddTick(StatusLevel.Yellow);
            }



        }

        //Trigger every time our connection status is updated, regardless of whether we
        //were disconnected or not.
        void _ConnectionBase_ConnectionStatusUpdate(ConnectionBase source, ConnectionStatusCallbackArgs args)
        {
            if (InvokeRequired)
            {
                BeginInvoke((MethodInvoker)delegate { _ConnectionBase_ConnectionStatusUpdate(source, args); });
                return;
            }

            tt.SetToolTip(this, ServerFormats.Now.ToString() + System.Environment.NewLine + args.message);

            //We want to add a new tick only when we become disconnected, and only if
            //we were already at least connected. If we go from disconnected to connecting
            //we want the tick mark grid to remain blue. Note: connected is green, 
            //disconneccted is red, trying to connect is yellow and grey is just initially,
            //nobody has ever initialized us yet
            if (args.isServerDisconnect)
            {
                // A tick is added only on the change from connected to disconnected, and only once
                // some tick exists. Repeated disconnect events add nothing more. Yellow marks a
                // plain drop; Red marks a bad account or one of the listed account states.
                if (!_disconnected
                    && _ticks.Last().level != StatusLevel.None)
                {
                    if (_currentAccountStatusIsGood
                        && _connectionMaster.LoginManager.AccountStatus != AccountStatus.ExpiredAccount
                        && _connectionMaster.LoginManager.AccountStatus != AccountStatus.BadMembership
                        && _connectionMaster.LoginManager.AccountStatus != AccountStatus.DoubleLogin
                        && _connectionMaster.LoginManager.AccountStatus != AccountStatus.UpgradingServers)
                    {
                        AddTick(StatusLevel.Yellow);
                    }
                    else
                    {
                        AddTick(StatusLevel.Red);
                    }
                }

                _disconnected = true;
            }
            else
            {
                _disconnected = false;
            }
        }

        // Returns true if the point is over our orb.
        bool isPointInButton(Point pt)
        {
            var dX = _orbPosition.X - pt.X;
            var dY = _orbPosition.Y - pt.Y;

            var r = System.Math.Sqrt(dX * dX + dY * dY);

            // _orbPosition and _orbRadius come from the last paint. Before the first paint the
            // radius is 0, so no point counts as inside.
            return (r < _orbRadius);
        }

        private void TickPanel_MouseMove(object sender, MouseEventArgs e)
        {
            if (isPointInButton(new Point(e.X, e.Y)))
            {
                this.tt.Active = true;
            }
            else
            {
                this.tt.Active = false;
            }
        }

        public void setLightSpeedStatus(bool lSpeed)
        {
            _lightSpeedEnabled = lSpeed;
        }

        public void TickPanel_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (isPointInButton(new Point(e.X, e.Y)))
            {
                // A reset is allowed when the account is not Lightspeed, or when the panel is
                // disconnected. Either way, it is refused while the light-speed flag set through
                // setLightSpeedStatus is on.
                if (_connectionMaster.LoginManager.AccountStatus !=
                        AccountStatus.Lightspeed
                    || _disconnected)
                {
                    if(!_lightSpeedEnabled)
                        MakeHardReset();
                }
            }
        }

        public void SetCurrentAccountStatusIsGood(bool currentAccountStatusIsGood)
        {
            _currentAccountStatusIsGood = currentAccountStatusIsGood;
        }

        /// <summary>
        /// The Blue tick goes in before HardReset. The timer then keeps the row Blue, and the orb
        /// shows grey while the account is good.
        /// </summary>
        /// <summary>The orb's colour now.</summary>
        public StatusLevel BallStatus { get { return GetBallColor(_ticks.Last().level); } }

        /// <summary>The last round trip to the server, or null before the first.</summary>
        public double? PingMilliseconds { get { return _ping; } }

        /// <summary>The server this connection talks to.</summary>
        public string ConnectionName { get { return _connectionMaster?.ConnectionBase.ConnectionFactory?.ToString(); } }

        /// <summary>When the server last answered well; null before that.</summary>
        public DateTime? LastGoodDataUtc { get; private set; }

        /// <summary>Raised on the UI thread each time the server answers well.</summary>
        public event EventHandler GoodDataArrived;

        /// <summary>Whether a double click on the orb would reset the connection now.</summary>
        public bool CanReconnect
        {
            get
            {
                return null != _connectionMaster && !_lightSpeedEnabled
                    && (_connectionMaster.LoginManager.AccountStatus != AccountStatus.Lightspeed || _disconnected);
            }
        }

        public void Reconnect()
        {
            if (CanReconnect)
                MakeHardReset();
        }

        public void MakeHardReset()
        {
            AddTick(StatusLevel.Blue);
            _connectionMaster.LoginManager.HardReset();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            tickTimer = new Timer(components);
            SuspendLayout();
            //
            // tickTimer
            //
            tickTimer.Enabled = true;
            tickTimer.Interval = 1000;
            tickTimer.Tick += tickTimer_Tick;
            //
            // TickPanel
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.Black;
            Name = "TickPanel";
            Size = new Size(198, 48);
            MouseDoubleClick += TickPanel_MouseDoubleClick;
            MouseMove += TickPanel_MouseMove;
            ResumeLayout(false);
        }
    }
}
