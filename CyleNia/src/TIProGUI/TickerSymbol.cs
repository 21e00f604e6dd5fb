using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    class TickerSymbol : UserControl
    {
        private const int SYMBOL_GAP = 1;
        private const int HEIGHT_OFFSET = 0;
        /// <summary>
        /// For deciding which pixels to scroll.  This is the starting right side of the the first bar on the right in terms of it's pixel position.
        /// </summary>
        private double _oldRight;
        /// <summary>
        /// the scroll rates
        /// </summary>
        private double _scrollSpeed = .025;
        /// <summary>
        /// symbols that are "newer" meaning more recently added to the list, and not count in the _oldRight
        /// </summary>
        private List<SymbolInfo> _newSymbols = new List<SymbolInfo>();
        /// <summary>
        /// symbols that are "old" meaning, already in the list and "counted" in _oldRight
        /// </summary>
        private List<SymbolInfo> _oldSymbols = new List<SymbolInfo>();
        private List<CustomTextRectangle> pointMap;
        float[] _dist = new float[3] {0.0f, 0.18f, 1.0f};

        ColorBlend _myBlendGreen = new ColorBlend();
        ColorBlend _myBlendRed = new ColorBlend();
        DateTime _then;
        
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        CompareCount _compareCount;
        public TickerSymbol()
        {
            InitializeComponent();

            SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            SetStyle(ControlStyles.DoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.Selectable, true);
            SetStyle(ControlStyles.UserPaint, true);
            //background color black
            BackColor = Color.Black;
            pointMap = new List<CustomTextRectangle>();
            
            // Until the first paint, the right edge of the first tile sits exactly at the
            // control's right border.
            _oldRight = ClientRectangle.Width;

            Paint += new PaintEventHandler(TickerSymbol_Paint);
            // Each blend runs from a mid shade at the top, through the full color at 18% of the
            // height, down to a near-black at the bottom.
            Color[] colors1 = new[] {Color.FromArgb(0, 139, 0), Color.Green, Color.FromArgb(0, 27, 0)};
            Color[] colors2 = new[] {Color.FromArgb(139, 0, 0), Color.Red, Color.FromArgb(27, 0, 0)};

            _myBlendGreen.Colors = colors1;
            _myBlendGreen.Positions = _dist;

            _myBlendRed.Colors = colors2;
            _myBlendRed.Positions = _dist;
            // Painting and movement only happen on this 500 ms tick. Each tick calls Refresh, and
            // the scroll distance is taken from the real elapsed time.
            timer.Interval = 500;
            timer.Enabled = true;
            timer.Tick += new EventHandler(timer_Tick);

            MouseEnter += new EventHandler(TickerSymbol_MouseEnter);
            MouseLeave += new EventHandler(TickerSymbol_MouseLeave);

            MouseClick += new MouseEventHandler(TickerSymbol_MouseSingleClick);
            MouseDoubleClick += new MouseEventHandler(TickerSymbol_MouseDoubleClick);

        }

        public CompareCount CompareCountOwner
        {
            get { return _compareCount; }
            set { _compareCount = value; }
        }
        void TickerSymbol_MouseEnter(object sender, EventArgs e)
        {

            // Stopping the timer halts repainting, and therefore scrolling, while the pointer is
            // over the strip.
            timer.Stop();
        }
        
        void TickerSymbol_MouseLeave(object sender, EventArgs e)
        {

            _then = DateTime.Now;
            timer.Start();
        }
        void TickerSymbol_MouseSingleClick(object sender, MouseEventArgs e)
        {
            if (GuiEnvironment.IntegrationSupportSingleClick)
            {
                Point p = e.Location;
                foreach (CustomTextRectangle rect in pointMap)
                {
                    // Hit testing uses the tile bounds from the most recent paint.
                    if (rect.contains(p))
                    {
                        var ri = rect.getSymbolInfo();
                        var rd = ri.getRowData();
                        SendToExternalLinking(rd);
                        break;
                    }
                }
                // The timer is started again after a click is handled.
                _then = DateTime.Now;
                timer.Start();
            }
        }

        void RecordExternalLinkUseCase(RowData rowData)
        {
            GuiEnvironment.RecordExternalLinkingUseCase(rowData, "Ticker", null);
        }


        void SendToExternalLinking(RowData rowData)
        {
            RecordExternalLinkUseCase(rowData);

            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            var exchange = CommonAlertFields.GetExchange(rowData, "");
            // The symbol is sent on this control's current link channel, tagged with the dock
            // window id of the parent form.
            GuiEnvironment.sendSymbolToExternalConnector(symbol, exchange, "", null, rowData, false, "", false, _linkChannel, GuiEnvironment.GetDockWindowID(ParentForm));
        }
        void TickerSymbol_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            // Double-click only acts when single-click integration is off, so one gesture never
            // sends a symbol twice.
            if (!GuiEnvironment.IntegrationSupportSingleClick)
            {
                Point p = e.Location;
                foreach (CustomTextRectangle rect in pointMap)
                {
                    if (rect.contains(p))
                    {
                        var ri = rect.getSymbolInfo();
                        var rd = ri.getRowData();
                        SendToExternalLinking(rd);
                        break;
                    }
                }
                _then = DateTime.Now;
                timer.Start();
            }
        }

         protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                timer.Stop();
                timer.Dispose();
            }
            if (disposing && (_components != null))
            {
                _components.Dispose();
            }

            base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            //
            // TickerSymbol
            //
            Name = "TickerSymbol";
            Size = new Size(264, 32);
            Paint += new PaintEventHandler(TickerSymbol_Paint);

        }

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private Container _components;
        #endregion

        public void addSymbol(string config, RowData rowData, Color color)
        {
            var symbol = CommonAlertFields.GetSymbol(rowData, "");
            // Rows with no symbol are ignored and never get a tile.
            if (symbol != "")
            {
                _newSymbols.Add(new SymbolInfo(config, rowData, color));
            }
        }

        public void startScrolling()
        {
            // Resetting the timestamp keeps the first elapsed time from including the idle period
            // before scrolling began, which would otherwise cause a large jump.
            _then = DateTime.Now;
            timer.Start();
        }

        public void reset()
        {
            timer.Stop();
            _oldSymbols.Clear();
            _newSymbols.Clear();
            //the rectangle, reset it's width to what it is
            _oldRight = ClientRectangle.Width;
            timer.Start();
        }

        private void TickerSymbol_Paint(object sender, PaintEventArgs e)
        {

            Graphics g = e.Graphics;

            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            paintTicker(g);

        }

        /// <summary>
        /// Draw the ticker.  note that this ticker scrolls independently of the caller
        /// so it is important for us not to draw outside of our own rectangle.
        /// </summary>
        private void paintTicker(Graphics g)
        {
            //clear the point/rect maps
            pointMap.Clear();

            SolidBrush blackBrush = new SolidBrush(Color.Black);

            g.FillRectangle(blackBrush, 0, 0, Width, Height);
            blackBrush.Dispose();


            // Start from whichever is larger, the pending right edge or the visible width, so
            // tiles never start left of the control's right border.
            double rectOwidth = Math.Max(_oldRight, Width);
            

            //too far located to the left, can be from any gaps, scroll speed changes, etc
            if (_oldRight > Width + 2000)
            {
                // Once the strip is more than 2000 pixels behind, symbols still waiting are
                // dropped instead of being queued further off screen.
                _newSymbols.Clear();
            }

            //add the new symbols first
            //pre-lay-out the box positions
            //for the _newSymbols don't show them when they are in the list
            while (_newSymbols.Count() > 0)
            {
                //pop it of the list and just adjust the width so we are aware of the symbol
                SymbolInfo symbolInfo = new SymbolInfo(_newSymbols[0].getConfig(), _newSymbols[0].getRowData(), _newSymbols[0].getColor());
                // Each queued symbol is moved into _oldSymbols exactly once, and its measured
                // width is added to the right edge so it enters from beyond the visible area.
                _newSymbols.RemoveAt(0);

                //increase the width of our rectangle to appear as if we've shown it
                //meaning it's placed at the position
                SizeF sf = g.MeasureString(symbolInfo.getSymbol(), Font);
                int symbolW = (int)sf.Width;

                    //what we do is we just add a symbol to the oldList and expand the rectangle
                    //only as how much the actual size of the symbol are so we are basically shifting the "in animation" symbol one space to
                    //"preposition it" into the array list, for the ones that we are skipping, we are still filling the spaces with the color
                    //as if we are iteratively moving one
                    rectOwidth += symbolW;
                    
                    // Newest symbols go to the front so they are drawn first, at the far right
                    // edge, and older tiles follow to their left.
                    _oldSymbols.Insert(0, symbolInfo);
                    
            }
            // From here on _oldRight includes every queued symbol, and _newSymbols is empty.
            _oldRight = rectOwidth;
            //we are using a temporary list which is not updated to not have "visible elements" 
            List<SymbolInfo> newOldCopyList = new List<SymbolInfo>();
            //iterate and the "views" the symbol according to where it is to the new pixel
            //note that the rectOwidth is updated once the items have "arrived" in the list
            foreach (SymbolInfo symbolInfo in _oldSymbols)
            {
                // Tiles whose right edge has passed the left border are not measured or drawn.
                if (rectOwidth < 0)
                {
                    //getting it out of the list ASAP before painting it in case it's a long list
                    newOldCopyList.Add(symbolInfo);
                }
                else
                {
                    SizeF sf = g.MeasureString(symbolInfo.getSymbol(), Font);
                    int symbolW = (int)sf.Width;

                    //compute computed version of rectangle first
                    //only create a rectangle if applicable and do the scroll math after
                    CustomTextRectangle rect = new CustomTextRectangle((int)rectOwidth - symbolW, 0, (symbolW - 1), this.Height, symbolInfo);

                    LinearGradientBrush gb1 = new LinearGradientBrush(rect.getRectangle(), Color.Transparent, Color.Transparent, LinearGradientMode.Vertical);

                    //only paints when applicable
                    if (rectOwidth >= 0)
                    {
                        // Color equality also compares how the color was created, so only
                        // Color.Red itself gets the red blend and any other color is painted
                        // green.
                        if (symbolInfo.getColor() == Color.Red)
                        {
                            gb1.InterpolationColors = _myBlendRed;
                        }
                        else
                        {
                            gb1.InterpolationColors = _myBlendGreen;
                        }
                        //add to point map
                        pointMap.Add(rect);

                        g.FillRectangle(gb1, rect.getRectangle());

                        gb1.Dispose();

                        //paint out the text
                        SolidBrush blackBrush1 = new SolidBrush(Color.Black);
                        SolidBrush whiteBrush1 = new SolidBrush(Color.White);
                        // Drawing black one pixel down and right, then white on top, gives the
                        // text a drop shadow.
                        g.DrawString(symbolInfo.getSymbol(), Font, blackBrush1, (int)rectOwidth - symbolW - 1, 4);
                        g.DrawString(symbolInfo.getSymbol(), Font, whiteBrush1, (int)rectOwidth - symbolW - 2, 3);
                        blackBrush1.Dispose();
                        whiteBrush1.Dispose();
                    }

                    // Move the cursor left by this tile's width to place the next, older tile.
                    rectOwidth -= symbolW;
                }
                
                //if rect width is less than total width then only we need to expand
                if (_oldRight > Width)
                {
                    DateTime now = DateTime.Now;
                    if (now >= _then)
                    {
                        TimeSpan ts = now.Subtract(_then);
                        long diff = (long)ts.TotalMilliseconds;
                        //call update speed
                        updateScrollSpeed(_oldRight - Width, diff);
                        // _scrollSpeed is in pixels per millisecond. For example, .025 over a 500
                        // ms tick moves the strip 12.5 pixels.
                        _oldRight = Math.Max(Width, _oldRight - (_scrollSpeed * diff));
                    }
                    _then = now;
                }
                _then = DateTime.Now;
            }
        }

        /// <summary>
        /// for scroll adjustments
        /// </summary>
        /// <param name="pixelsBehind"></param>
        /// <param name="timeDiff"></param>
        private void updateScrollSpeed(double pixelsBehind, long timeDiff)
        {
            // The speed steps are scaled by elapsed time relative to 120 ms. At 1000 or more
            // pixels behind with a 500 ms gap, the speed rises by .006 * 500 / 120 = .025, up to a
            // cap of .12.
            if (pixelsBehind >= 1000)
            {
                _scrollSpeed += .006 * (timeDiff / 120.0);
                _scrollSpeed = Math.Min(_scrollSpeed, .12);
                return;
            }
            else if (pixelsBehind >= 300)
            {
                // Between 300 and 999 pixels behind, the speed rises at half that rate, capped at
                // .09.
                _scrollSpeed += .003 * (timeDiff / 120.0);
                _scrollSpeed = Math.Min(_scrollSpeed, .09);
                return;
            }
            else if (pixelsBehind < 50)
            {
                // Under 50 pixels behind, the speed falls so the strip does not race to the end.
                // It never drops below .018.
                _scrollSpeed -= .006 * (timeDiff / 120.0);
                _scrollSpeed = Math.Max(_scrollSpeed, .018);
                return;
            }
            else if (_scrollSpeed > .75)
            {
                _scrollSpeed -= .003 * (timeDiff / 120.0);
                _scrollSpeed = Math.Max(_scrollSpeed, .075);
                return;
            }
            // Between 50 and 299 pixels behind, the speed creeps up toward .075.
            _scrollSpeed += .003 * (timeDiff / 120.0);
            _scrollSpeed = Math.Min(_scrollSpeed, .075);

        }

        private void timer_Tick(object sender, EventArgs e)
        {
            this.Refresh();
        }
        string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
        public void SetLinkChannel(string linkChannel)
        {
            this._linkChannel = linkChannel;
        }
        public string GetLinkChannel()
        {
            return this._linkChannel;
        }
    }

    /**
     * symbol info that contains the config associated to it, to indicate what parameters it should be spawned with
     */
    public class SymbolInfo
    {
        private string _symbol;
        private Color _color;

        private string _exchange;
        private string _config;
        private RowData _rowData;

		public SymbolInfo(string config, RowData rowData, Color col)
		{
            _rowData = rowData;
			// Spaces on both sides pad the text, so the measured width gives each tile some margin
			// around the symbol.
			_symbol = " " + CommonAlertFields.GetSymbol(_rowData, "") + " ";
            _exchange = CommonAlertFields.GetExchange(_rowData, "");
			_color = col;
			_config = config;
		}
		
		public Color getColor() {
			return _color;
		}
		
		public string getSymbol() {
			return _symbol;
		}
                
        public string getExchange()
        {
            return _exchange;
        }
		
		public string getConfig() {
			return _config;
		}
        public RowData getRowData()
        {
            return _rowData;
        }
	}

    public class CustomTextRectangle
    {
        #region Private Data
        private double _x;
        private double _y;
        private double _width;
        private double _height;
        public SymbolInfo _symbolInfo;
        public Rectangle _bounds;
        private CustomTextRectangle()
        {
        }
        #endregion
        public CustomTextRectangle(double x, double y, double width, double height, SymbolInfo symbolInfo)
        {
            this._x = x;
            this._y = y;
            this._width = width;
            this._height = height;
            this._symbolInfo = symbolInfo;
            // The pixel bounds are truncated to whole numbers, while the double-precision values
            // are kept separately.
            this._bounds = new Rectangle((int) x, (int) y, (int) width, (int) height);
        }

        public Rectangle getRectangle()
        {
            
            return this._bounds;
        }

        public void setSymbolInfo(SymbolInfo symbol)
        {
            this._symbolInfo = symbol;
        }

        public SymbolInfo getSymbolInfo()
        {
            return this._symbolInfo;
        }

        public double getX() { return _x;
        }
        public double getY()
        {
            return _y;
        }
        public double getWidth()
        {
            return _width;
        }
        public double getHeight()
        {
            return _height;
        }

        public bool contains(Point p)
        {
            return _bounds.Contains(p);
        }
    }
}
