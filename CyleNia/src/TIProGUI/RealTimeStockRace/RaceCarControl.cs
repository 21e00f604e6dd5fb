/*
 * Displays one stock as a car in a race lane: a symbol label and price label on top, a smaller
 * day-change label beneath them, and a picture to their right showing either a lane-coloured car
 * or the company's logo. The constructor fixes the mode and builds the layout, and the Price and
 * DayChange setters redraw their labels and then shrink the font when the text is too wide. A
 * click on any child control climbs the parent chain to the race form and passes along the symbol
 * with the last price and indicator time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using CyleNia.MiscSupport;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    public partial class RaceCarControl : UserControl
    {
        private string _symbol;
        private double _price;
        private DateTime? _indicatorTime;
        private int _laneNumber;
        private Font _origDayChangeFont;

        public RaceCarControl(string symbol, int laneNumber, Color symbolTextColor, int symbolWidth, bool useCompanyLogo)
        {
            InitializeComponent();

            // Kept so that RaceCarControl_FontChanged can put the day-change label back to its
            // designer font when the control's font is 8.25 points or smaller.
            this._origDayChangeFont = this.lblDayChange.Font;

            this._symbol = symbol;
            this._laneNumber = laneNumber;
            // This must be set before SetRaceCarImage runs, because that method branches on it to
            // choose between a logo and a car image.
            this._useCompanyLogo = useCompanyLogo;

            if (this._useCompanyLogo)
                this.picRaceCar.Visible = false;

            lblSymbol.Text = symbol;
            this.lblSymbol.ForeColor = symbolTextColor;

            // The order matters because SetSymbolWidth runs last and recomputes the total width.
            // In logo mode with symbolWidth 50, the picture becomes 37 wide, sits at Left 90, and
            // the control width is 50+40+37=127.
            this.SetRaceCarImage(laneNumber);
            this.SetSymbolWidth(symbolWidth);

        }

        public Color SymbolTextColor
        {
            get { return this.lblSymbol.ForeColor; }
            set { this.lblSymbol.ForeColor = value; }
        }

        public int SymbolWidth
        {
            get { return lblSymbol.Width; }
            set { SetSymbolWidth(value); }
        }

        public Color LabelBackColor
        {
            get { return lblSymbol.BackColor; }
            set 
            { 
                lblSymbol.BackColor = value;
                this.lblPrice.BackColor = value;
                this.lblDayChange.BackColor = value;
            }
        }

        /// <summary>
        /// Lays the children out left to right: the symbol, then the price starting at symbolWidth,
        /// then the picture at the price's right edge. The day-change label spans the symbol and
        /// price columns. This depends on lblPrice and picRaceCar widths already being final.
        /// </summary>
        private void SetSymbolWidth(int symbolWidth)
        {
            lblSymbol.Width = symbolWidth;
            lblPrice.Left = symbolWidth;
            lblDayChange.Width = symbolWidth + lblPrice.Width;

            picRaceCar.Left = lblPrice.Right;

            this.Width = lblSymbol.Width + lblPrice.Width + picRaceCar.Width;


        }

        private bool _useCompanyLogo = true;

        public double Price
        {
            get { return this._price; }
            set
            {
                this._price = value;
                // N2 gives two decimals with group separators, so in an en-US culture 1234.5 shows
                // as "1,234.50".
                this.lblPrice.Text = _price.ToString("N2");
                SetPriceFont();
            }
        }

        public DateTime? IndicatorTime
        {
            get { return this._indicatorTime; }
            set { this._indicatorTime = value; }
        }


        public string DayChange
        {
            get { return this.lblDayChange.Text; }
            set 
            { 
                this.lblDayChange.Text = value;
                // The sign sets the colour: "-1.20" is red, "0.00%" is white, and anything else is
                // green. A null value throws at StartsWith.
                if (value.StartsWith("-"))
                    this.lblDayChange.ForeColor = Color.Red;
                else if (value.StartsWith("0.00"))
                    this.lblDayChange.ForeColor = Color.White;
                else
                    this.lblDayChange.ForeColor = Color.LimeGreen;

                SetDayChangeFont();
            }


        }

        /// <summary>
        /// Measures the text plus 3 pixels of padding and drops at most two points per call. For a
        /// 40-pixel label where the text measures 41.2, the width is 42+3=45, so 8.25 becomes 7.25,
        /// then it measures again. The shrink starts from the current font, which nothing here
        /// restores, so repeated calls keep shrinking. New fonts are always FontStyle.Regular.
        /// </summary>
        private void SetPriceFont()
        {
            using (Graphics g = this.CreateGraphics())
            {
                SizeF size = g.MeasureString(lblPrice.Text, lblPrice.Font);
                int width = (int)Math.Ceiling(size.Width);
                width += 3;
                if (width > this.lblPrice.Width)
                {
                    lblPrice.Font = new Font(lblPrice.Font.FontFamily, lblPrice.Font.Size - 1, FontStyle.Regular);
                    size = g.MeasureString(lblPrice.Text, lblPrice.Font);
                    width = (int)Math.Ceiling(size.Width);
                    width += 3;
                    if (width > this.lblPrice.Width)
                    {
                        lblPrice.Font = new Font(lblPrice.Font.FontFamily, lblPrice.Font.Size - 1, FontStyle.Regular);
                    }
                }
            }

        }

        /// <summary>
        /// Uses the same two-step shrink as SetPriceFont, checked against the day-change label's
        /// width.
        /// </summary>
        private void SetDayChangeFont()
        {
            using (Graphics g = this.CreateGraphics())
            {
                SizeF size = g.MeasureString(lblDayChange.Text, lblDayChange.Font);
                int width = (int)Math.Ceiling(size.Width);
                width += 3;
                if (width > this.lblDayChange.Width)
                {
 
                    lblDayChange.Font = new Font(lblDayChange.Font.FontFamily, lblDayChange.Font.Size - 1, FontStyle.Regular);
                    size = g.MeasureString(lblDayChange.Text, lblDayChange.Font);
                    width = (int)Math.Ceiling(size.Width);
                    width += 3;
                    if (width > this.lblDayChange.Width)
                    {
                        lblDayChange.Font = new Font(lblDayChange.Font.FontFamily, lblDayChange.Font.Size - 1, FontStyle.Regular);
                    }
                }
            }

        }
        
         
        private void lblSymbol_TextChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Lanes above 10 wrap modulo 10, so 11 maps to 1 and 20 maps to 0, which shares the red
        /// car with lane 5. Lane 10 stays 10. Values that match no case, such as negatives, keep
        /// the designer image.
        /// </summary>
        private void SetRaceCarImage(int laneNumber)
        {
            if (this._useCompanyLogo)
            {
                this.LoadCompanyLogo(this._symbol);
            }
            else
            {
                if (laneNumber > 10)
                {
                    laneNumber = laneNumber % 10;
                }

                switch (laneNumber)
                {
                    case 1:

                        this.picRaceCar.Image = Properties.Resources.yellow_lamborghini;
                        break;
                    case 2:

                        this.picRaceCar.Image = Properties.Resources.black_ferarri;
                        break;
                    case 3:

                        this.picRaceCar.Image = Properties.Resources.green_mercedes;
                        break;
                    case 4:

                        this.picRaceCar.Image = Properties.Resources.silver_mercedes;
                        break;
                    case 5:
                    case 0:
                        this.picRaceCar.Image = Properties.Resources.red_ferarri;
                        break;
                    case 6:

                        this.picRaceCar.Image = Properties.Resources.orange_mclaren;
                        break;
                    case 7:
                        this.picRaceCar.Image = Properties.Resources.yellow_nissan;
                        break;
                    case 8:
                        this.picRaceCar.Image = Properties.Resources.green_porsche;
                        break;
                    case 9:
                        this.picRaceCar.Image = Properties.Resources.silver_porsche;
                        break;
                    case 10:
                        this.picRaceCar.Image = Properties.Resources.green_lambo;
                        break;


                }

            }

        }



        /// <summary>
        /// The whole chain must hold: RaceLaneControl, RealTimeStockRaceControl, Panel, then
        /// RealTimeStockRaceForm. If any parent is of a different type, the click sends nothing.
        /// </summary>
        private void SendToExternalLinking(string symbol)
        {
            RaceLaneControl lane = this.Parent as RaceLaneControl;
            if (lane != null)
            {
                RealTimeStockRaceControl race = lane.Parent as RealTimeStockRaceControl;
                if (race != null)
                {
                    Panel panel = race.Parent as Panel;
                    if (panel != null)
                    {
                        RealTimeStockRaceForm raceForm = panel.Parent as RealTimeStockRaceForm;
                        if (raceForm != null)
                        {                         
                            raceForm.SendToExternalLinking(symbol, this.AddPriceDataIndicatorFields());
                        }
                    }
                }
            }




        }
        /// <summary>
        /// _indicatorTime may be null, and it is stored as null in the row.
        /// </summary>
        private RowData AddPriceDataIndicatorFields()
        {
            RowData row = new RowData();
            row.Data.Add("PRICE_INDICATOR",this._price);
            row.Data.Add("PRICE_INDICATOR_TIME", this._indicatorTime);
            return row;
        }

        /// <summary>
        /// The symbol label, the picture, the price label and the day-change label all share this
        /// single path.
        /// </summary>
        private void lblSymbol_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
            
        }

        private void picRaceCar_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }


        /// <summary>
        /// Stretches the image into a square as tall as the picture box (37 by 37) and narrows the
        /// control to the symbol plus picture widths. SetSymbolWidth later widens it again when
        /// called from the constructor.
        /// </summary>
        public void LoadCompanyLogo(string symbol)
        {
            this.picRaceCar.SizeMode = PictureBoxSizeMode.StretchImage;
            this.picRaceCar.Width = this.picRaceCar.Height;

            this.Width = lblSymbol.Width + picRaceCar.Width;

            this.picRaceCar.Tag = symbol;

            // Removing the handler before adding it keeps repeated calls from subscribing twice,
            // and Dispose removes the same handler.
            this.picRaceCar.LoadCompleted -= CompanyLogoManager.symbolPictureBox_LoadCompleted;
            this.picRaceCar.LoadCompleted += CompanyLogoManager.symbolPictureBox_LoadCompleted;

            CompanyLogoManager.LoadCompanyLogo(picRaceCar, symbol);

        }

        private void lblPrice_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }

        private void lblDayChange_Click(object sender, EventArgs e)
        {
            SendToExternalLinking(_symbol);
        }

        /// <summary>
        /// Above 8.25 points the day-change font is three quarters of the control font, keeping the
        /// family and style, so 12 becomes 9. At 8.25 or less the original designer font is
        /// restored.
        /// </summary>
        private void RaceCarControl_FontChanged(object sender, EventArgs e)
        {
            if (this.Font.Size > 8.25)
            {
                float dayChangeFontSize = (float)(this.Font.Size * .75);
                this.lblDayChange.Font = new Font(this.Font.FontFamily, dayChangeFontSize, this.Font.Style);

            }
            else
            {
                this.lblDayChange.Font = _origDayChangeFont;
            }
               
           
        }
    }
}
