/*
 * Renders one DataGridView text cell of a row-data grid in one of many display styles chosen from
 * its column's settings. SetMode is run by the constructor and by the Format and ColumnInfo
 * setters. It maps the column's format, internal code and graphics code onto a private Mode and,
 * for numeric columns, an "N" format string. At paint time the cell reads its raw value by wire
 * name from the grid's BindingList<RowData> data source, applies gradient or custom colours, then
 * branches on graphics code or mode to draw cones, a %R bar, a thermograph, fitted dates,
 * shortened numbers, coloured labels or the Symbol+ block. Numbers and dates that are too wide are
 * shortened step by step, measured with TextRenderer against the global font, down to K, M or B
 * suffixes or "...". Symbol+ logos come from a shared cache or from a background download that
 * invalidates the grid when done, and the static GetColumn builds a Column around a template cell
 * of this type.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Net;
using System.IO;
using System.Globalization;
using System.Threading.Tasks;

using CyleNia.ZenbeLio;
using CyleNia.XML;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Implements IProvidesAlignment so that GetColumn can copy Alignment() into the new column's
    /// default cell style.
    /// </summary>
    public class DataCell : DataGridViewTextBoxCell, IProvidesAlignment
    {
        /// <summary>
        /// The base text-box cell's Clone creates copies of derived cells through this constructor,
        /// after which Clone fills in the fields. A cell made this way has no column info, and
        /// SetMode reads _columnInfo, so ColumnInfo has to be set before Format.
        /// </summary>
        public DataCell() { }

        /// <summary>
        /// Stores the column and general info and takes the column's graphics code. Only
        /// "symbolplus" columns also take the logo source and the layout; other columns keep layout
        /// Off. SetMode runs last because it reads _columnInfo and may replace _graphics with
        /// "RBCone".
        /// </summary>
        public DataCell(ColumnInfo columnInfo, GeneralInfo generalInfo, SymbolPlusLayoutType symbolPlusLayoutType = SymbolPlusLayoutType.Off)
        {
            _generalInfo = generalInfo;
            _columnInfo = columnInfo;
            _graphics = columnInfo.Graphics;
            if (_columnInfo.Format == "symbolplus")
            {
                // Field initializers run before this body, so the third argument here is the
                // initializer's prefix. The result comes from the SOURCE property of a nested node
                // of the global settings.
                _companyLogosWebResource = XmlHelper.Property(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "SINGLE_STOCK_WINDOW"), "SINGLE_STOCK_WINDOW_COMPANYLOGOS"), "SOURCE", _companyLogosWebResource);
                this._symbolPlusLayout = symbolPlusLayoutType;
            }
            SetMode();
        }

        /// <summary>
        /// Set only by SetMode and Clone; Paint, Alignment and GetFormattedValue all branch on it.
        /// </summary>
        private Mode _mode;
        /// <summary>
        /// In Number mode SetMode overwrites this with "N0" to "N7", so a value given to the Format
        /// setter only survives for other modes.
        /// </summary>
        private string _format;
        /// <summary>
        /// Key into each row's data; GetObjectValue, GetStringValue and the price and double
        /// helpers use it whenever they are given no key.
        /// </summary>
        private string _wireName;
        private ColumnInfo _columnInfo;
        /// <summary>
        /// Graphics code, copied from the column in the constructor and replaced with "RBCone" by
        /// the cone branch of SetMode. Paint checks it for "RBCone" and "%R" before looking at the
        /// mode.
        /// </summary>
        private string _graphics;
        private GeneralInfo _generalInfo;
        private GradientInfo _gradientInfo;
        /// <summary>
        /// This cell's own copy of its logo, filled from the shared cache or by LoadCompanyLogo and
        /// cleared by ResetCompanyLogo.
        /// </summary>
        private Image _logoImage;
        /// <summary>
        /// Once set, DrawCompanyLogo paints a coloured square and LoadCompanyLogo skips downloading
        /// until ResetCompanyLogo clears it.
        /// </summary>
        private bool _logoLoadFailed;
        /// <summary>
        /// Bumped by ResetCompanyLogo. A download compares the value it captured at start with this
        /// one and stores its image or failure only when they still match, so a late result for an
        /// earlier symbol is dropped.
        /// </summary>
        private int _logoGeneration;
        private SymbolPlusLayoutType _symbolPlusLayout;

        /// <summary>
        /// The setter reruns SetMode, which needs ColumnInfo to be set already.
        /// </summary>
        public string Format
        {
            get
            {
                return _format;
            }
            set
            {
                _format = value;
                SetMode();
            }
        }

        /// <summary>
        /// The setter reruns SetMode against the new column, so null must not be assigned. The
        /// graphics code taken in the constructor is kept unless the new format is "cone".
        /// </summary>
        public ColumnInfo ColumnInfo
        {
            get
            {
                return _columnInfo;
            }
            set
            {
                _columnInfo = value;
                SetMode();
            }
        }

        /// <summary>
        /// Plain field access. Changing it does not rerun SetMode, and it matters only while the
        /// mode is SymbolPlus.
        /// </summary>
        public SymbolPlusLayoutType SymbolPlusLayout
        {
            get { return _symbolPlusLayout; }
            set { _symbolPlusLayout = value; }
        }

        /// <summary>
        /// Prefix for logo downloads; LoadCompanyLogo appends the URL-encoded symbol and ".png".
        /// The constructor may replace it from settings, and Clone copies it.
        /// </summary>
        private string _companyLogosWebResource = "https://static.logos.example/CompanyLogos/";
        /// <summary>
        /// Symbol drawn by the last Symbol+ paint; a different non-empty symbol on the next paint
        /// resets the logo state.
        /// </summary>
        private string _lastSymbolValue = "";

        /// <summary>
        /// One value per rendering style. Cone is chosen by SetMode but drawn through the "RBCone"
        /// graphics code in Paint. String and Exchange fall to the final plain base paint, and a
        /// "%R" graphics code pre-empts every mode unless the column prefers text.
        /// </summary>
        private enum Mode
        {
            Price,
            Number,
            String,
            DateTime,
            Thermograph,
            Exchange,
            TimeOfDay,
            Prof,
            Profit,
            StrategyName,
            NonExitStopped,
            LongShort,
            BuySell,
            OnOff,
            TextAlignRight,
            TextAlignCenter,
            RelativeTime,
            ShortDate,
            Cone,
            LimitAlertDirection,
            LimitAlertStatus,
            ExitReason,
            Dollars,
            Percent,
            TransType,
            SharesTraded,
            ProfitPercent,
            SymbolPlus
        }

        /// <summary>
        /// Off draws only the symbol text. SymbolLogo draws the text through the base paint plus a
        /// logo square. Normal draws the symbol, price and change block plus a logo, NoLogo draws
        /// the block alone, and LogoOnly draws just the logo on black. GetColumn also picks a
        /// minimum width per layout.
        /// </summary>
        public enum SymbolPlusLayoutType
        {
            Off,
            Normal,
            LogoOnly,
            NoLogo,
            SymbolLogo
        }

        /// <summary>
        /// Taken from the current culture when the cell is created and read only by
        /// PossibleDateTime; the fitting methods read CultureInfo.CurrentCulture afresh instead.
        /// </summary>
        private DateTimeFormatInfo DTFormat = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat;

        /// <summary>
        /// Checks run top to bottom and the first match wins, so a column that fits two tests gets
        /// the earlier mode. The wire name and wrap setting are applied after whichever branch is
        /// taken.
        /// </summary>
        private void SetMode()
        {
            // Stays String when nothing matches, including a format that ServerFormats.TryParse
            // cannot read as a number.
            _mode = Mode.String;
            if (_columnInfo.Format == "p")
            {
                _mode = Mode.Price;
            }
            else if (_columnInfo.Format == "t" && _columnInfo.InternalCode != "OptimizedDate" || _columnInfo.InternalCode == "D_Time")
            {
                // && binds tighter than ||, so the test is (format "t" and internal code not
                // "OptimizedDate") or internal code "D_Time". A "t" column with internal code
                // "OptimizedDate" therefore falls to ShortDate below, while "D_Time" wins over
                // every later test.
                _mode = Mode.DateTime;
            }
            else if (_columnInfo.InternalCode == "OptimizedDate" || _columnInfo.Format == "OptimizedDate" || _columnInfo.Format == "shortdate")
            {
                _mode = Mode.ShortDate;
            }
            else if (_columnInfo.Format == "tod")
            {
                _mode = Mode.TimeOfDay;
            }
            else if (_columnInfo.Format == "longshort")
            {
                _mode = Mode.LongShort;
            }
            else if (_columnInfo.Format == "buysell")
            {
                _mode = Mode.BuySell;
            }
            else if (_columnInfo.Graphics == "Exch")
            {
                // This test reads the graphics code, not the format, and sits between "buysell"
                // and "onoff" in the order.
                _mode = Mode.Exchange;
            }
            else if (_columnInfo.Format == "onoff")
            {
                _mode = Mode.OnOff;
            }
            else if (_columnInfo.Format == "textalignright")
            {
                _mode = Mode.TextAlignRight;
            }
            else if (_columnInfo.Format == "textaligncenter")
            {
                _mode = Mode.TextAlignCenter;
            }
            else if (_columnInfo.Format == "relativetime")
            {
                _mode = Mode.RelativeTime;
            }
            else if (_columnInfo.Format == "percent")
            {
                _mode = Mode.Percent;
            }
            else if (_columnInfo.Format == "dollars")
            {
                _mode = Mode.Dollars;
            }
            else if (_columnInfo.Format == "profit")
            {
                _mode = Mode.Profit;
            }
            else if (_columnInfo.Format == "profitpercent")
            {
                _mode = Mode.ProfitPercent;
            }
            else if (_columnInfo.Format == "strategyname")
            {
                _mode = Mode.StrategyName;
            }
            else if (_columnInfo.Format == "thermograph")
            {
                _mode = Mode.Thermograph;
            }
            else if (_columnInfo.Format == "limitalertdirection")
            {
                _mode = Mode.LimitAlertDirection;
            }
            else if (_columnInfo.Format == "limitalertstatus")
            {
                _mode = Mode.LimitAlertStatus;
            }
            else if (_columnInfo.Format == "exitreason")
            {
                _mode = Mode.ExitReason;
            }
            else if (_columnInfo.Format == "nonexitstopped")
            {
                _mode = Mode.NonExitStopped;
            }
            else if (_columnInfo.Format == "prof")
            {
                _mode = Mode.Prof;
            }
            else if (_columnInfo.Format == "cone")
            {
                // Besides the mode, the graphics code is forced to "RBCone", because Paint selects
                // the cone drawing from _graphics rather than from the mode.
                _mode = Mode.Cone;
                _graphics = "RBCone";
            }
            else if (_columnInfo.Format == "transtype")
            {
                _mode = Mode.TransType;
            }
            else if (_columnInfo.Format == "sharestraded")
            {
                _mode = Mode.SharesTraded;
            }
            else if (_columnInfo.Format == "symbolplus")
            {
                _mode = Mode.SymbolPlus;
            }
            else
            {
                // Assume what comes back is an N type format.
                int numbers;
                // The format text itself is read as the number of decimals and clamped to 0..7:
                // "3" gives "N3", "9" gives "N7" and "-2" gives "N0". Number mode also
                // right-aligns the cell's own style here.
                if (ServerFormats.TryParse(_columnInfo.Format, out numbers))
                {
                    if (numbers > 7)
                        numbers = 7;
                    else if (numbers < 0)
                        numbers = 0;
                    _mode = Mode.Number;
                    _format = "N" + numbers.ToString();
                    Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
            }
            _wireName = _columnInfo.WireName;
            // Style is read, changed and assigned back; wrapping is only ever switched on here.
            if (_columnInfo.WrapMode)
            {
                var s = Style;
                s.WrapMode = DataGridViewTriState.True;
                Style = s;
            }
        }

        /// <summary>
        /// Every mode except String is reported as right-aligned, including date, text and label
        /// modes. Several Paint branches then set their own alignment for each paint.
        /// </summary>
        public DataGridViewContentAlignment Alignment()
        {
            if (_mode == Mode.String)
                return DataGridViewContentAlignment.MiddleLeft;
            else
                return DataGridViewContentAlignment.MiddleRight;
        }

        /// <summary>
        /// Shades a bar with a vertical gradient. Semi-transparent grey at the top fades to clear
        /// by 25% and stays clear to 30%; from just past 30% it darkens towards semi-transparent
        /// black at the bottom. The stops at 0.3 and 0.30001 make a sharp band edge instead of a
        /// blend, and Paint calls this over the %R bar after the base background pass.
        /// </summary>
        public static void MakeCylinder(Graphics g, Rectangle rect)
        {
            LinearGradientBrush brush = new LinearGradientBrush(rect, Color.Transparent, Color.Transparent, LinearGradientMode.Vertical);
            ColorBlend blend = new ColorBlend(5);
            int alpha = 145;
            blend.Colors[0] = Color.FromArgb(alpha, 75, 75, 75);
            blend.Positions[0] = 0.0F;
            blend.Colors[1] = Color.FromArgb(0, 255, 255, 255);
            blend.Positions[1] = 0.25F;
            blend.Colors[2] = Color.FromArgb(0, 255, 255, 255);
            blend.Positions[2] = 0.3F;
            blend.Colors[3] = Color.FromArgb(0, 0, 0, 0);
            blend.Positions[3] = 0.30001F;
            blend.Colors[4] = Color.FromArgb(alpha, 0, 0, 0);
            blend.Positions[4] = 1.0F;
            brush.InterpolationColors = blend;

            g.FillRectangle(brush, rect);
            brush.Dispose();
        }
        /// <summary>
        /// True only for the "%R" code.
        /// </summary>
        public static bool AllowGraphics(string graphicsCode)
        {
            return graphicsCode == "%R";
        }

        /// <summary>
        /// Decides whether Paint skips the %R bar and shows text instead. Without an owning column,
        /// or when that column isn't a Column, the bar is drawn.
        /// </summary>
        private bool PreferText()
        {
            if (OwningColumn is null)
            {
                return false;
            }

            var owningColumn = OwningColumn as Column;
            if (owningColumn is null)
            {
                return false;
            }

            return owningColumn.PreferText;
        }

        /// <summary>
        /// Draws the cone graphic and the value text in one pass. Cones appear only for positive
        /// values, while the text is always drawn white, right-aligned, vertically centred and
        /// unwrapped. The three triangles share the destination's left top and bottom corners and
        /// point to mid height at coneWidth, 10% of it and 1% of it, drawn back to front; with
        /// coneWidth 80 the tips land at X+80, X+8 and X+0.
        /// </summary>
        public static void DrawTheCones(double cellAsDouble, Rectangle destination, int coneWidth, string formattedValue, Graphics graphics)
        {
            StringFormat format = new StringFormat() { Trimming = StringTrimming.None, LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Far, FormatFlags = StringFormatFlags.NoWrap };
            SolidBrush fontBrush = new SolidBrush(Color.White);
            if (cellAsDouble > 0)
            {
                // Clipping to the destination keeps the back triangle inside the cell even when
                // coneWidth exceeds its width, as it does for values above 100.
                graphics.SetClip(destination, CombineMode.Intersect);
                graphics.SmoothingMode = SmoothingMode.HighQuality;
#pragma warning disable CA1416
                Point[] myConeBack = { new Point(destination.X, destination.Y), new Point(destination.X + coneWidth, destination.Y + (int)(destination.Height / 2d)), new Point(destination.X, destination.Y + destination.Height) };                
                Brush aBrushBack = new SolidBrush(Color.FromArgb(15,28,239));
                graphics.FillPolygon(aBrushBack, myConeBack);

                Point[] myCone = { new Point(destination.X, destination.Y), new Point(destination.X + (int)(coneWidth * .10), destination.Y + (int)(destination.Height / 2d)), new Point(destination.X, destination.Y + destination.Height) };
                Brush aBrush = new SolidBrush(Color.DarkMagenta);
                graphics.FillPolygon(aBrush, myCone);

                Point[] myConeFront = { new Point(destination.X, destination.Y), new Point(destination.X + (int)(coneWidth * .01), destination.Y + (int)(destination.Height / 2d)), new Point(destination.X, destination.Y + destination.Height) };                
                Brush aBrushFront = new SolidBrush(Color.FromArgb(12, 70, 21));
                graphics.FillPolygon(aBrushFront, myConeFront);
#pragma warning restore CA1416
                aBrush.Dispose();
                aBrushBack.Dispose();
                aBrushFront.Dispose();

                graphics.ResetClip();
                
                graphics.SmoothingMode = SmoothingMode.None;
            }
            graphics.DrawString(formattedValue, GuiEnvironment.FontSettings, fontBrush, destination, format);
            
            fontBrush.Dispose();
        }

        /// <summary>
        /// Draws the logo square at the left or right end of the cell, sized to the cell height; a
        /// 120 by 30 rectangle aligned right gives a 30 by 30 square starting at X+90. It draws the
        /// cell's own image if it has one, a symbol-coloured square after a failed load, or a clone
        /// from the shared cache. On a cache miss it only starts a download, so nothing is drawn
        /// until the grid repaints.
        /// </summary>
        private void DrawCompanyLogo(string symbol, Rectangle destination, Graphics graphics, bool rightAlign)
        {
            Rectangle r = destination;
            if(rightAlign)
                r.X += r.Width - r.Height;
            r.Width = r.Height;
            if (_logoImage is null == false)
            {                
                Image resized = CollaborateForm.resizeImage(_logoImage, new Size(r.Width, r.Height));
                graphics.DrawImage(resized, new Point(r.X, r.Y));
                // resizeImage hands back the logo itself for an empty square; only a copy is disposed.
                if (resized != _logoImage) resized.Dispose();
            }
            else if(_logoLoadFailed)
            {
                Brush b = new SolidBrush(CompanyLogoManager.ColorFromSymbol(symbol));
                graphics.FillRectangle(b, r);
                b.Dispose();
            }
            else
            {
                if (GuiEnvironment.CompanyLogoCache.ContainsKey(symbol))
                {
                    // Clone gives this cell its own image, so later paints use _logoImage directly
                    // without going back to the cache.
                    _logoImage = (Image)GuiEnvironment.CompanyLogoCache[symbol].Clone();                    
                    Image resized = CollaborateForm.resizeImage(_logoImage, new Size(r.Width, r.Height));
                    graphics.DrawImage(resized, new Point(r.X, r.Y));
                    if (resized != _logoImage) resized.Dispose();
                }
                else
                {
                    // The call is not awaited and returns at its first await, so this paint
                    // finishes without a logo and the download's invalidate brings the next paint.
                    LoadCompanyLogo(symbol);
                }
            }
        }

        /// <summary>
        /// Downloads and decodes the logo on a pool thread and keeps a copy for this cell if no
        /// reset happened meanwhile. It adds another copy to the shared cache if the symbol is
        /// absent, then asks the grid to repaint on the grid's own thread. A failure is recorded
        /// only for the current generation.
        /// </summary>
        private async Task LoadCompanyLogo(string symbol)
        {
            // Captured on the calling thread so the worker can tell whether ResetCompanyLogo ran
            // while it was downloading.
            int generation = _logoGeneration;
            await Task.Run(() =>
            {
                string logoURL = _companyLogosWebResource + WebUtility.UrlEncode(symbol) + ".png";
                try
                {
                    // Checked again on the worker because several paints can start downloads
                    // before the first finishes; a download that starts after an image or failure
                    // has been recorded does nothing.
                    if (_logoImage is null && _logoLoadFailed == false)
                    {
                        using (var wc = new WebClient())
                        {
                            using (var ms = new MemoryStream(wc.DownloadData(logoURL)))
                            {
                                // Image.FromStream needs its stream for the image's lifetime, so
                                // each stored image is a new Bitmap copy that outlives these using
                                // blocks.
                                using (var image = Image.FromStream(ms))
                                {                                    
                                    if (generation == _logoGeneration)
                                        _logoImage = new Bitmap(image);
                                    if (GuiEnvironment.CompanyLogoCache.ContainsKey(symbol) == false)
                                    {
                                        // TryAdd can lose to another download adding the same
                                        // symbol in between. Failure is recorded only when the key
                                        // is still missing afterwards, and in that case the
                                        // repaint request is skipped.
                                        if (GuiEnvironment.CompanyLogoCache.TryAdd(symbol, new Bitmap(image)) == false)
                                        {
                                            if (GuiEnvironment.CompanyLogoCache.ContainsKey(symbol) == false)
                                            {
                                                _logoLoadFailed = true;
                                                return;
                                            }
                                        }
                                    }
                                    if (DataGridView != null)
                                    {
                                        // The delegate checks DataGridView again because the cell
                                        // may have left the grid before the delegate runs on the
                                        // grid's thread.
                                        MiscHelper.BeginInvokeIfRequired(DataGridView, () => 
                                        {
                                            if (DataGridView != null)
                                            {
                                                DataGridView.Invalidate();
                                            }
                                        });
                                    }
                                }
                            }
                        }
                    }
                }
                catch(Exception ex)
                {
                    // Any failure for the symbol still shown, such as a download error or bad image data, sets this flag.
                    // Later paints then draw the coloured square and make no further downloads
                    // until ResetCompanyLogo clears it.
                    if (generation == _logoGeneration)
                        _logoLoadFailed = true;
                    ex.ToString();
                }
            });
        }

        /// <summary>
        /// Call this when the cell is to show a different symbol. The generation bump makes any
        /// download still running for the old symbol drop its result, and clearing the image and
        /// flag makes the next paint consult the cache or download again.
        /// </summary>
        public void ResetCompanyLogo()
        {
            _logoGeneration++;
            _logoImage = null;
            _logoLoadFailed = false;
        }

        // used for the Symbol+ cell
        private void ShowSymbolPriceChangeData(string symbol, int rowIndex, Rectangle destination, Graphics graphics, Color fontColor, bool selected, bool logoShown, bool companyLogoAtLeft = false)
        {
            // Fills a Symbol+ cell with the symbol at top left, the price at top right and the
            // change text at bottom left. Each figure tries keys in turn and moves on when the
            // previous one yields "" or NaN. The price uses "Last" for a "Symbol" wire name and
            // "c_Price" otherwise, then "CurrentPrice", then "LastPrice". The change uses "c_FCD"
            // then "ChangeFromTheClose", and the percentage uses "c_FCP" then
            // "ChangeFromTheClosePercent".
            string price = GetPriceStringValue(rowIndex, _wireName == "Symbol" ? "Last" : "c_Price");
            if (string.IsNullOrEmpty(price))
            {
                price = GetPriceStringValue(rowIndex, "CurrentPrice");
            }
            if (string.IsNullOrEmpty(price))
            {
                price = GetPriceStringValue(rowIndex, "LastPrice");
            }

            string priceChange = GetPriceStringValue(rowIndex, "c_FCD");
            if (string.IsNullOrEmpty(priceChange))
            {
                priceChange = GetPriceStringValue(rowIndex, "ChangeFromTheClose");
            }

            double priceChangePercent = GetValueAsDouble(rowIndex, "c_FCP");
            if (double.IsNaN(priceChangePercent))
            {
                priceChangePercent = GetValueAsDouble(rowIndex, "ChangeFromTheClosePercent");
            }

            string priceChangePercentFormatted = "";
            Color priceChangeColor;
            // The colour comes from the change text as formatted by GetPriceStringValue. "-0.35"
            // is red, and "" or "0.00" is white; because the test is only a prefix, an N4 value
            // such as "0.0012" is white too. Anything else is lime green.
            if (priceChange.StartsWith("-"))
                priceChangeColor = Color.Red;
            else if (string.IsNullOrEmpty(priceChange) || priceChange.StartsWith("0.00"))
                priceChangeColor = Color.White;
            else
                priceChangeColor = Color.LimeGreen;
            // With both figures the text reads like "1.25 (0.87)", and with only the change it is
            // "1.25". With the percentage but no change text it begins with a blank before the
            // bracket, and with neither figure it stays empty and is not drawn.
            if (double.IsNaN(priceChangePercent) == false)
                priceChangePercentFormatted = priceChange + " (" + priceChangePercent.ToString("N2") + ")";
            else if (string.IsNullOrEmpty(priceChange) == false)
                priceChangePercentFormatted = priceChange;

            var symbolSize = graphics.MeasureString(symbol, GuiEnvironment.FontSettings);
            var priceSize = graphics.MeasureString(price, GuiEnvironment.FontSettings);
            // The change text uses a font 1.5 points smaller than the global font. All three texts
            // are measured first so the positions below can avoid overlap, and offset is the gap
            // from the top edge.
            Font changeFont = new Font(GuiEnvironment.FontSettings.FontFamily, GuiEnvironment.FontSettings.Size - 1.5f, FontStyle.Regular);
            var priceChangePercentSize = graphics.MeasureString(priceChangePercentFormatted, changeFont);
            int offset = 5;

            // draw symbol
            using (SolidBrush symbolBrush = new SolidBrush(selected ? fontColor : priceChangeColor))
            {
                // Text starts 2 px in, or after the logo square when the logo is on the left; the
                // square's width equals the cell height.
                int alignedLeft = destination.X + 2;
                if (companyLogoAtLeft && logoShown)
                {
                    alignedLeft += destination.Height;
                }
                graphics.DrawString(symbol, GuiEnvironment.FontSettings, symbolBrush, alignedLeft, destination.Y + offset);
            }

            // draw price
            if (string.IsNullOrEmpty(price) == false)
            {
                using (SolidBrush priceBrush = new SolidBrush(selected ? fontColor : Color.White))
                {
                    // The price is right-aligned 2 px from the edge and moved left by the logo
                    // square when the logo is on the right, but it never starts closer than 3 px
                    // past the symbol's measured end. With X 0, width 133, height 30 and a 40 px
                    // price the start is 91, then 61 with the logo; a 50 px symbol sets the floor
                    // at 53, so 61 stands.
                    int alignedRight = destination.X + destination.Width - (int)priceSize.Width - 2;
                    if (!companyLogoAtLeft && logoShown)
                    {                        
                        alignedRight -= logoShown ? destination.Height : 0;
                    }
                    if (alignedRight < destination.X + (int)symbolSize.Width + 3)
                    {
                        alignedRight = destination.X + (int)symbolSize.Width + 3;
                    }
                    graphics.DrawString(price, GuiEnvironment.FontSettings, priceBrush, alignedRight, destination.Y + offset);
                }
            }

            // draw price change and change percent
            if (string.IsNullOrEmpty(priceChangePercentFormatted) == false)
            {
                using (SolidBrush changeBrush = new SolidBrush(selected ? fontColor : priceChangeColor))
                {
                    int alignedLeft = destination.X + 3;
                    if (companyLogoAtLeft && logoShown)
                    {
                        alignedLeft += destination.Height;
                    }
                    // Placed 5 px above the bottom edge, but never higher than the bottom of the
                    // price text. With height 30 and a 12 px change text it would start at Y+13,
                    // and a 14 px price pushes it down to Y+19.
                    int alignedBottom = destination.Y + destination.Height - (int)priceChangePercentSize.Height - 5;
                    if (alignedBottom < destination.Y + offset + (int)priceSize.Height)
                    {
                        alignedBottom = destination.Y + offset + (int)priceSize.Height;
                    }
                    graphics.DrawString(priceChangePercentFormatted, changeFont, changeBrush, alignedLeft, alignedBottom);
                }
            }
            // The smaller font is created on each call and released here.
            changeFont.Dispose();
        }

        // for both Paint() and GetFormattedValue()
        private string GetSmarterFormattedValue(double cellAsDouble, string format, int cellWidth)
        {
            // Shortens by steps, measuring each candidate against the cell width. The first
            // pattern has as many decimal placeholders as the N format for N2 to N5, and one for
            // any other format. Each step removes one placeholder, after the last one the value is
            // rounded to a whole number, and a value still too wide goes to K, M or B scaling. N5
            // runs 5, 4, 3 places then scaling; N2 runs 2, 1, whole, then scaling; N1, N6 and N7
            // run 1 place, whole, then scaling.
            string smarterFormattedValue = "";
            if(format == "N2")
                smarterFormattedValue = cellAsDouble.ToString("#,#0.#0");
            else if (format == "N3")
                smarterFormattedValue = cellAsDouble.ToString("#,#0.##0");
            else if (format == "N4")
                smarterFormattedValue = cellAsDouble.ToString("#,#0.###0");
            else if (format == "N5")
                smarterFormattedValue = cellAsDouble.ToString("#,#0.####0");
            else
                smarterFormattedValue = cellAsDouble.ToString("#,#0.0");
            if (tooWide(smarterFormattedValue, cellWidth))
            {
                if(format == "N5")
                    smarterFormattedValue = cellAsDouble.ToString("#,#0.###0");
                else if (format == "N4")
                    smarterFormattedValue = cellAsDouble.ToString("#,#0.##0");
                else if (format == "N3")
                    smarterFormattedValue = cellAsDouble.ToString("#,#0.#0");
                else if (format == "N2")
                    smarterFormattedValue = cellAsDouble.ToString("#,#0.0");
                else
                    smarterFormattedValue = Math.Round(cellAsDouble).ToString("#,##0");
                if (tooWide(smarterFormattedValue, cellWidth))
                {
                    if (format == "N5")
                        smarterFormattedValue = cellAsDouble.ToString("#,#0.##0");
                    else if (format == "N4")
                        smarterFormattedValue = cellAsDouble.ToString("#,#0.#0");
                    else if (format == "N3")
                        smarterFormattedValue = cellAsDouble.ToString("#,#0.0");
                    else if (format == "N2")
                        smarterFormattedValue = Math.Round(cellAsDouble).ToString("#,##0");
                    if (tooWide(smarterFormattedValue, cellWidth))
                    {
                        smarterFormattedValue = getSmarterFormattedValue(smarterFormattedValue, cellAsDouble, cellWidth);
                    }
                }
            }
            return smarterFormattedValue;
        }
        /// <summary>
        /// Tiny cells and simple formatting return early. Otherwise gradient or custom colours are
        /// set on cellStyle, and then exactly one branch runs, chosen first by graphics code and
        /// then by mode. Branches that pass paintParts without ContentForeground let the base draw
        /// only background and border, with their own drawing placed before or after it. The other
        /// branches pass their own formatted text to the base paint instead of the grid's
        /// formattedValue.
        /// </summary>
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates dataGridViewElementState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Below 3 px there is no room for content, so only background and border are drawn.
            if (cellBounds.Width < 3 || cellBounds.Height < 3)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                return;
            }
            // Simple formatting shows the grid's formatted value, which GetFormattedValue also
            // leaves unformatted in that case.
            if (GuiEnvironment.SimpleFormatting)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }

            // Colouring runs before the mode branches, so branches that set ForeColor or BackColor
            // later (Prof, TransType, NonExitStopped and others) override it for this paint. A
            // value that parses takes its back colour from the gradient and a contrasting fore
            // colour from AltColor. A value that doesn't parse turns light grey only when the
            // column asks for an empty colour.
            if (_columnInfo is null == false && _columnInfo.GradientInfo is null == false && _columnInfo.GradientInfo.Empty() == false)
            {
                if (ServerFormats.TryParse(GetStringValue(rowIndex), out double number))
                {
                    cellStyle.BackColor = _columnInfo.GradientInfo.GetColor(number);
                    cellStyle.ForeColor = GradientInfo.AltColor(cellStyle.BackColor);
                }
                else if (_columnInfo.UseEmptyColor)
                {
                    cellStyle.BackColor = Color.LightGray;
                    cellStyle.ForeColor = GradientInfo.AltColor(cellStyle.BackColor);
                }
            }
            else if (_columnInfo is null == false && _columnInfo.CustomBackgroundColor is null == false)
            {
                // Without a gradient, an optional per-value colour function on the column picks
                // the background from the row's string value.
                string rowValue = GetStringValue(rowIndex);
                Color customBackgroundColor = _columnInfo.CustomBackgroundColor(rowValue);
                cellStyle.BackColor = customBackgroundColor;
                cellStyle.ForeColor = GradientInfo.AltColor(cellStyle.BackColor);
            }

            if (_graphics == "RBCone")
            {
                // A value that doesn't parse leaves the cell with background and border only.
                if (ServerFormats.TryParse(GetStringValue(rowIndex), out double cellAsDouble) == false)
                {
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                    return;
                }

                // Inset by the border widths so the drawing does not cover the grid lines; the %R
                // and Symbol+ branches do the same.
                Rectangle r = cellBounds;
                var border = BorderWidths(advancedBorderStyle);
                r.X += border.X;
                r.Y += border.Y;
                r.Height -= border.Height;
                r.Width -= border.Width;
                this.ToolTipText = cellAsDouble.ToString();
                // Cone length is the value taken as a percentage of the inner width: width 100 and
                // value 37.5 give 37. Zero, negative and tiny results become 1, though
                // DrawTheCones draws no cone for values that are not above zero.
                int coneWidth = (int)(r.Width * (cellAsDouble / 100.0d));
                if (coneWidth <= 1)
                {
                    coneWidth = 1;
                }
                
                // A fixed dark background for the cones, painted by the base with the foreground
                // text left out.
                cellStyle.BackColor = Color.FromArgb(0, 0, 9);

                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                string formattedText = "";
                
                cellStyle.WrapMode = DataGridViewTriState.True;
                // The overlaid text tries one decimal, then a whole number, then K, M or B
                // scaling, each measured against the full cell width.
                formattedText = cellAsDouble.ToString("#,#0.0");
                if (tooWide(formattedText, cellBounds.Width))
                {
                    formattedText = Math.Round(cellAsDouble).ToString("#,##0");
                    if (tooWide(formattedText, cellBounds.Width))
                    {
                        formattedText = getSmarterFormattedValue(formattedText, cellAsDouble, cellBounds.Width);
                    }
                }
                DrawTheCones(cellAsDouble, r, coneWidth, formattedText, graphics);
            }
            else if (_graphics == "%R" && !PreferText())
            {
                // Draws the value as a bar growing left or right from the cell's centre, with 50
                // as the neutral point; a value that isn't a number gets background and border
                // only.
                double valueAsDouble = GetValueAsDouble(rowIndex);
                if (double.IsNaN(valueAsDouble))
                {
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                    return;
                }
                Rectangle r = cellBounds;
                var border = BorderWidths(advancedBorderStyle);
                r.X += border.X;
                r.Y += border.Y;
                r.Height -= border.Height;
                r.Width -= border.Width;

                // The tooltip shows the value with no decimals.
                this.ToolTipText = valueAsDouble.ToString("#,#0.");

                int middle = (int)(r.Width / 2.0d) + r.X;
                SolidBrush whiteBrush = new SolidBrush(Color.White);
                // A white base goes down first, so areas outside the coloured bar stay white.
                graphics.FillRectangle(whiteBrush, r);
                whiteBrush.Dispose();

                Rectangle r2 = r;

                // Out-of-range values fill the whole cell: below 0 red, above 100 lime green.
                if (valueAsDouble < 0)
                {
                    SolidBrush redBrush = new SolidBrush(Color.Red);
                    valueAsDouble = 0;
                    graphics.FillRectangle(redBrush, r);
                    redBrush.Dispose();
                }
                else if (valueAsDouble > 100)
                {
                    SolidBrush lawnGreen = new SolidBrush(Color.LimeGreen);
                    valueAsDouble = 100;
                    graphics.FillRectangle(lawnGreen, r);
                    lawnGreen.Dispose();
                }
                else if (valueAsDouble < 50)
                {
                    // Below 50 a red bar runs from the centre leftwards, growing as the value
                    // falls. With inner width 200 and value 20, r2 is 40 wide and r3 is 100 − 40 =
                    // 60 wide ending at the centre, so it covers 20% to 50% of the width at alpha
                    // getAlpha(20) = 153.
                    SolidBrush redBrush = new SolidBrush(Color.FromArgb(getAlpha(valueAsDouble), Color.Red));

                    r2.Width = (int)(r2.Width * valueAsDouble / 100.0d);
                    Rectangle r3 = r;
                    r3.Width = (int)(r.Width / 2.0d) - r2.Width;
                    r3.Location = new Point(middle - r3.Width, r.Y);
                    graphics.FillRectangle(redBrush, r3);
                    redBrush.Dispose();
                }
                else if (valueAsDouble == 50)
                {
                    SolidBrush whiteBrush2 = new SolidBrush(Color.White);
                    graphics.FillRectangle(whiteBrush2, r);
                    whiteBrush2.Dispose();
                }
                else
                {
                    // Above 50 a green bar runs from the centre rightwards. With width 200 and
                    // value 80 it is 160 − 100 = 60 wide starting at the centre, at alpha
                    // getAlpha(80) = 204.
                    SolidBrush greenBrush = new SolidBrush(Color.FromArgb(getAlpha(valueAsDouble), Color.LimeGreen));
                    r2.Width = (int)(r2.Width * valueAsDouble / 100.0d);
                    r2.Width = r2.Width - (int)(r.Width / 2.0d);
                    r2.Location = new Point(middle, r.Y);
                    graphics.FillRectangle(greenBrush, r2);
                    greenBrush.Dispose();
                }
                // Transparent back colours let the base paint add the border without covering the
                // bar; the cylinder shading goes on last.
                cellStyle.BackColor = Color.Transparent;
                cellStyle.SelectionBackColor = Color.Transparent;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                MakeCylinder(graphics, r);
            }
            else if (_mode == Mode.Thermograph)
            {
                // The row value must itself be a Thermograph object. The thermograph draws first,
                // and the base paint, with transparent backgrounds and no text, then adds the
                // border. Any other value gets background and border only.
                Thermograph thermograph = GetObjectValue(rowIndex) as Thermograph;
                if (thermograph is null == false)
                {
                    thermograph.DrawRectangle(cellBounds, graphics, false);
                    cellStyle.BackColor = Color.Transparent;
                    cellStyle.SelectionBackColor = Color.Transparent;
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                }
                else
                {
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts & ~DataGridViewPaintParts.ContentForeground);
                }
            }
            else if (_mode == Mode.DateTime || _mode == Mode.ShortDate)
            {
                string formattedText;
                // The formatted value here is the AlertDateTimeFormat string made by
                // GetFormattedValue, and the fitting helpers parse it back. ShortDate cells also
                // get the culture's short date as a tooltip.
                string tt = getShortDate((string)formattedValue);
                if (_mode == Mode.DateTime)
                    formattedText = makeTimeFit((string)formattedValue, cellBounds.Width);
                else
                {
                    formattedText = makeShortDateFit((string)formattedValue, cellBounds.Width);
                    this.ToolTipText = tt;
                }
                // Draw the values manually.  If the background color is Color.Transparent this draws the text moved slightly tot the left.  With a real color this looks good.
                StringFormat format = new StringFormat() { LineAlignment = StringAlignment.Center, Alignment = StringAlignment.Near, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.None };
                SolidBrush fontBrush;
                SolidBrush bgBrush;
                // Selection picks the selection colours. Either way the background is filled and
                // the text is drawn left-aligned, vertically centred and unwrapped. The base paint
                // is not called in this branch, so only the fill, the text and, when requested,
                // the border appear.
                if ((dataGridViewElementState & DataGridViewElementStates.Selected) > 0)
                {
                    fontBrush = new SolidBrush(cellStyle.SelectionForeColor);
                    bgBrush = new SolidBrush(cellStyle.SelectionBackColor);
                    graphics.FillRectangle(bgBrush, cellBounds);
                    graphics.DrawString(formattedText, GuiEnvironment.FontSettings, fontBrush, cellBounds, format);
                    bgBrush.Dispose();
                    fontBrush.Dispose();
                }
                else
                {
                    fontBrush = new SolidBrush(cellStyle.ForeColor);
                    bgBrush = new SolidBrush(cellStyle.BackColor);
                    graphics.FillRectangle(bgBrush, cellBounds);
                    graphics.DrawString(formattedText, GuiEnvironment.FontSettings, fontBrush, cellBounds, format);
                    bgBrush.Dispose();
                    fontBrush.Dispose();
                }
                if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
                {
                    PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);
                }
            }
            else if (_mode == Mode.Number && _format == "N0")
            {
                // Shows whole numbers with grouping; a value that is too wide goes straight to K,
                // M or B scaling. With 1,234,567 in a narrow cell that tries "1234.57K", "1234.6K"
                // and "1235K" in turn, and finally "...".
                string formattedText = "";
                cellStyle.WrapMode = DataGridViewTriState.True;
                double cellAsDouble = GetValueAsDouble(rowIndex);
                if (double.IsNaN(cellAsDouble) == false)
                {
                    formattedText = cellAsDouble.ToString("#,##0");
                    if (tooWide(formattedText, cellBounds.Width))
                    {
                        formattedText = getSmarterFormattedValue(formattedText, cellAsDouble, cellBounds.Width);
                    }
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Number && _format != "N0")
            {
                string formattedText = "";
                // NaN leaves the text empty; otherwise GetSmarterFormattedValue picks the longest
                // form that fits.
                cellStyle.WrapMode = DataGridViewTriState.True;
                double cellAsDouble = GetValueAsDouble(rowIndex);
                if (double.IsNaN(cellAsDouble) == false)
                {
                    // Display the formatted value.  Check if too wide.
                    formattedText = GetSmarterFormattedValue(cellAsDouble, _format, cellBounds.Width);
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Price)
            {
                string formattedText = "";
                cellStyle.WrapMode = DataGridViewTriState.True;
                double cellAsDouble = GetValueAsDouble(rowIndex);
                if (double.IsNaN(cellAsDouble))
                {
                    formattedText = "";
                }
                else
                {
                    // The price text is N4 or N2 depending on the row's four_digits flag. When it
                    // is too wide it is scaled to K, M or B, which turns any price below 1000 into
                    // "...".
                    formattedText = GetPriceStringValue(rowIndex);
                    // Check if too wide.
                    if (tooWide(formattedText, cellBounds.Width) && tooWide(formattedText, cellBounds.Width))
                    {
                        // Display a shortened value.
                        formattedText = getSmarterFormattedValue(formattedText, cellAsDouble, cellBounds.Width);
                    }
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.NonExitStopped)
            {
                string formattedText = "";
                cellStyle.WrapMode = DataGridViewTriState.True;
                double cellAsDouble = GetValueAsDouble(rowIndex);
                // The trade zone is looked up under "TRADE_ZONE" and then "TradeZone". A value of
                // 1 paints the cell blue and -1 paints it red, each with a contrasting text colour
                // and over any gradient colour; any other value keeps the colours already set.
                double tradeZone = GetValueAsDouble(rowIndex, key: "TRADE_ZONE");
                if (double.IsNaN(tradeZone))
                    tradeZone = GetValueAsDouble(rowIndex, key: "TradeZone");
                if (double.IsNaN(cellAsDouble))
                {
                    formattedText = "";
                }
                else
                {
                    formattedText = GetPriceStringValue(rowIndex);
                    // Check if too wide.
                    if (tooWide(formattedText, cellBounds.Width) && tooWide(formattedText, cellBounds.Width))
                    {
                        // Display a shortened value.
                        formattedText = getSmarterFormattedValue(formattedText, cellAsDouble, cellBounds.Width);
                    }
                }
                if (tradeZone == 1)
                {
                    cellStyle.BackColor = Color.Blue;
                    cellStyle.ForeColor = GradientInfo.AltColor(cellStyle.BackColor);
                }
                else if (tradeZone == -1)
                {
                    cellStyle.BackColor = Color.Red;
                    cellStyle.ForeColor = GradientInfo.AltColor(cellStyle.BackColor);
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.TextAlignCenter)
            {
                string formattedText = GetStringValue(rowIndex);
                // Shows the raw string value. The alignment is set on the per-paint style,
                // overriding the right alignment that Alignment() reports for this mode.
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.TextAlignRight)
            {
                string formattedText = GetStringValue(rowIndex);
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.RelativeTime)
            {
                string cellValue = GetStringValue(rowIndex);
                string formattedText = "";
                DateTime cellAsTime;
                // DateTime.TryParse uses the current culture. A value it can't read shows as an
                // empty cell; otherwise GetRelativeTime produces text such as "5 min ago".
                if (DateTime.TryParse(cellValue, out cellAsTime))
                {
                    formattedText = GetRelativeTime(cellAsTime);
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.TimeOfDay)
            {
                string cellValue = GetStringValue(rowIndex);
                DateTime cellAsTime;
                // Unparsable values are shown unchanged, and parsed ones as the culture's short
                // time.
                if (DateTime.TryParse(cellValue, out cellAsTime))
                {
                    cellValue = cellAsTime.ToShortTimeString();
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, cellValue, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.OnOff)
            {
                string cellValue = GetStringValue(rowIndex);
                bool cellAsBool = true;
                // bool.TryParse sets its result to false on failure, so the initial true is lost.
                // Only "true" in any letter case shows a green "On"; empty or other text shows a
                // red "Off".
                bool.TryParse(cellValue, out cellAsBool);
                string formattedText = "On";
                if (cellAsBool == false)
                    formattedText = "Off";
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                if (cellAsBool)
                {
                    cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                }
                else
                {
                    cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.StrategyName)
            {
                string cellValue = GetStringValue(rowIndex);
                string formattedText = cellValue;
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                // Only these two exact names get the cyan text; other names keep the colours
                // already set.
                if (cellValue == "Discretionary Long" || cellValue == "Discretionary Short")
                {
                    cellStyle.ForeColor = Color.FromArgb(0, 255, 255);
                    cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 255);
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.LimitAlertDirection)
            {
                string cellValue = GetStringValue(rowIndex);
                bool cellAsBool = true;
                // Uses the same parse rule as On/Off: "true" shows a green "From Below" and
                // anything else a red "From Above", both in bold.
                bool.TryParse(cellValue, out cellAsBool);
                string formattedText = "From Below";
                if (cellAsBool == false)
                {
                    formattedText = "From Above";
                }
                if (cellAsBool)
                {
                    cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                }
                else
                {
                    cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                }
                cellStyle.Font = new Font(cellStyle.Font, FontStyle.Bold);
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.ExitReason)
            {
                string cellValue = GetStringValue(rowIndex);
                string formattedText = cellValue;
                // Three server codes become readable labels; "Re-Entered" and any other value are
                // shown as they are.
                if (cellValue == "stop_hit")
                {
                    formattedText = "Stop Hit";
                }
                else if (cellValue == "target_hit")
                {
                    formattedText = "Target Hit";
                }
                else if (cellValue == "time_stop")
                {
                    formattedText = "Timed Exit";
                }
                else if (cellValue == "Re-Entered")
                {
                    formattedText = "Re-Entered";
                }
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.LimitAlertStatus)
            {
                string cellValue = GetStringValue(rowIndex);
                string formattedText = cellValue;
                // TRIGGERED is green, INVALIDATED red and EXPIRED yellow, all in bold; other
                // statuses keep the colours already set.
                if (cellValue == "TRIGGERED")
                {
                    cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                }
                else if (cellValue == "INVALIDATED")
                {
                    cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                }
                else if (cellValue == "EXPIRED")
                {
                    cellStyle.ForeColor = Color.Yellow;
                    cellStyle.SelectionForeColor = Color.Yellow;
                }
                cellStyle.Font = new Font(cellStyle.Font, FontStyle.Bold);
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.LongShort)
            {
                string cellValue = GetStringValue(rowIndex);
                bool? cellAsBool = null;
                string formattedText = "";
                // If we stored a 0 for this, even though the API protocol says the data type is a string, then we will not have reason information (which is also in the same cell).
                // This means that the parsed cell value will be a bool value.  Check this using the t/f.
                bool caseBool = true;
                // Empty text shows nothing and keeps the default colours. Any other text shows
                // "Long" in green only when it parses as true, and unparsable text shows "Short"
                // in red.
                if ((cellValue == "") == false)
                {
                    bool.TryParse(cellValue, out caseBool);
                    formattedText = "Long";
                    cellAsBool = true;
                    if (!caseBool)
                    {
                        formattedText = "Short";
                        cellAsBool = false;
                    }
                }
                // A cell too narrow for "XXXXX" shows just the first letter, "L" or "S".
                if (formattedText.Length > 0 && tooWide("XXXXX", cellBounds.Width))
                {
                    formattedText = formattedText.Substring(0, 1);
                }
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                if (cellAsBool == true && caseBool)
                {
                    cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                }
                else if (cellAsBool == false && caseBool == false)
                {
                    cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                    cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                }
                cellStyle.Font = new Font(cellStyle.Font, FontStyle.Bold);
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.BuySell)
            {
                string cellValue = GetStringValue(rowIndex);
                bool cellAsBool = true;
                // Uses the same parse rule: "true" in any letter case shows "Buy", and everything
                // else, empty included, shows "Sell", with no colour change.
                bool.TryParse(cellValue, out cellAsBool);
                string formattedText = "Buy";
                if (cellAsBool == false)
                    formattedText = "Sell";
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Prof)
            {
                double cellAsDouble = GetValueAsDouble(rowIndex);
                string formattedText = "";
                if (double.IsNaN(cellAsDouble) == false)
                {
                    string leadingCharacter = "";
                    // Positive values get a "+" and green, negative values red with the minus from
                    // N0, and zero white; NaN shows an empty right-aligned cell. For example,
                    // 1234.6 shows "+1,235" with comma grouping.
                    if (cellAsDouble > 0)
                    {
                        leadingCharacter = "+";
                        cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                        cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                    }
                    else if (cellAsDouble < 0)
                    {
                        cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                        cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                    }
                    else
                    {
                        cellStyle.ForeColor = Color.White;
                        cellStyle.SelectionForeColor = Color.White;
                    }
                    formattedText = leadingCharacter + cellAsDouble.ToString("N0");
                }
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Dollars)
            {
                double cellAsDouble = GetValueAsDouble(rowIndex);
                // Shows a dollar sign and two decimals, such as "$1,234.50" for 1234.5, and an
                // empty cell for NaN.
                string formattedText = "$" + cellAsDouble.ToString("N2");
                if (double.IsNaN(cellAsDouble))
                {
                    formattedText = "";
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Percent)
            {
                double cellAsDouble = GetValueAsDouble(rowIndex);
                // The value is taken as a percentage already and not multiplied, so 12.3 shows
                // "12.30%".
                string formattedText = (cellAsDouble.ToString("N2")) + "%";
                if (double.IsNaN(cellAsDouble))
                {
                    formattedText = "";
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.Profit || _mode == Mode.ProfitPercent)
            {
                double cellAsDouble = GetValueAsDouble(rowIndex);
                string formattedText = "";
                if (double.IsNaN(cellAsDouble) == false)
                {
                    string leadingCharacter = "";
                    if (cellAsDouble > 0)
                    {
                        leadingCharacter = "+";
                        cellStyle.ForeColor = Color.FromArgb(0, 255, 0);
                        cellStyle.SelectionForeColor = Color.FromArgb(0, 255, 0);
                    }
                    else if (cellAsDouble < 0)
                    {
                        cellStyle.ForeColor = Color.FromArgb(255, 0, 0);
                        cellStyle.SelectionForeColor = Color.FromArgb(255, 0, 0);
                    }
                    else
                    {
                        cellStyle.ForeColor = Color.White;
                        cellStyle.SelectionForeColor = Color.White;
                    }
                    // Profit columns with HideProfitDigits drop the decimals. ProfitPercent always
                    // keeps two decimals and gets no "%" sign, so -3.5 shows "-3.50" in red.
                    if (_columnInfo.HideProfitDigits && _mode == Mode.Profit)
                    {
                        formattedText = leadingCharacter + cellAsDouble.ToString("N0");
                    }
                    else {
                        formattedText = leadingCharacter + cellAsDouble.ToString("N2");
                    }
                }
                cellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.TransType)
            {
                string cellValue = GetStringValue(rowIndex);
                // Sell codes ("Sell", "AS", "D") get dark red on a pale rose background, and buy
                // codes ("Buy", "AB", "A") get forest green on pale green. Other values keep their
                // colours, and the raw text is shown.
                switch (cellValue)
                {
                    case "Sell":
                    case "AS":
                    case "D":
                        cellStyle.ForeColor = Color.DarkRed;
                        cellStyle.BackColor = Color.MistyRose;
                        break;
                    case "Buy":
                    case "AB":
                    case "A":
                        cellStyle.ForeColor = Color.ForestGreen;
                        cellStyle.BackColor = Color.FromArgb(255, 179, 255, 182);
                        break;
                    default:
                        break;
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, cellValue, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.SharesTraded)
            {
                string formattedText = "";
                cellStyle.WrapMode = DataGridViewTriState.True;
                double cellAsDouble = GetValueAsDouble(rowIndex);
                if (double.IsNaN(cellAsDouble) == false)
                {
                    formattedText = cellAsDouble.ToString("#,##0");
                }
                // The sign comes from the same row's "colTransType" value, using the same sell and
                // buy codes. A sell row is prefixed with "-", so a sell row without a number shows
                // only "-".
                switch (GetStringValue(rowIndex, key: "colTransType"))
                {
                    case "Sell":
                    case "AS":
                    case "D":
                        formattedText = "-" + formattedText;
                        cellStyle.ForeColor = Color.Red;
                        break;
                    case "Buy":
                    case "AB":
                    case "A":
                        cellStyle.ForeColor = Color.ForestGreen;
                        break;
                    default:
                        break;
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedText, errorText, cellStyle, advancedBorderStyle, paintParts);
            }
            else if (_mode == Mode.SymbolPlus)
            {
                // The logo side follows a global setting, and the inner rectangle below excludes
                // the borders.
                bool logoRightAlign = !GuiEnvironment.AlignSymbolPlusIconLeft;
                string symbolName = "";
                symbolName = GetStringValue(rowIndex);
                Rectangle rect = cellBounds;

                var border = BorderWidths(advancedBorderStyle);
                rect.X += border.X;
                rect.Y += border.Y;
                rect.Height -= border.Height;
                rect.Width -= border.Width;
                                
                // The logo is reset only when both the previous and the current symbol are
                // non-empty and differ, so a paint with no symbol in between keeps a loaded logo.
                if (_lastSymbolValue != "" && symbolName != "" && _lastSymbolValue != symbolName)
                {
                    ResetCompanyLogo();
                }

                if (_symbolPlusLayout == SymbolPlusLayoutType.Off)
                {
                    cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, symbolName, errorText, cellStyle, advancedBorderStyle, paintParts);
                }
                else if(_symbolPlusLayout == SymbolPlusLayoutType.SymbolLogo)
                {
                    // The symbol text follows the logo side: it is right-aligned when the logo is
                    // on the right.
                    cellStyle.Alignment = logoRightAlign ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, symbolName, errorText, cellStyle, advancedBorderStyle, paintParts);
                    if (_symbolPlusLayout == SymbolPlusLayoutType.SymbolLogo)
                        DrawCompanyLogo(symbolName, rect, graphics, logoRightAlign);
                }
                else
                {
                    // The base paints background and border with no text; unselected cells are
                    // then filled black, and the price block and logo are drawn on top. logoShown
                    // is false only for NoLogo, and the block treats the logo as on the left when
                    // the global setting puts it there.
                    cellStyle.Alignment = DataGridViewContentAlignment.TopLeft;
                    base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, "", errorText, cellStyle, advancedBorderStyle, paintParts);
                    if ((dataGridViewElementState & DataGridViewElementStates.Selected) <= 0)
                    {
                        graphics.FillRectangle(Brushes.Black, rect);
                    }
                    if (_symbolPlusLayout != SymbolPlusLayoutType.LogoOnly)
                        ShowSymbolPriceChangeData(symbolName, rowIndex, rect, graphics, (dataGridViewElementState & DataGridViewElementStates.Selected) > 0 ? cellStyle.SelectionForeColor : cellStyle.ForeColor, (dataGridViewElementState & DataGridViewElementStates.Selected) > 0, _symbolPlusLayout == SymbolPlusLayoutType.NoLogo == false, !logoRightAlign);
                    if(_symbolPlusLayout == SymbolPlusLayoutType.Normal)
                        DrawCompanyLogo(symbolName, rect, graphics, logoRightAlign);
                    else if (_symbolPlusLayout == SymbolPlusLayoutType.LogoOnly)
                        DrawCompanyLogo(symbolName, rect, graphics, logoRightAlign);
                }
                // Remembered for the reset check on the next paint of this cell.
                _lastSymbolValue = symbolName;
            }
            else
            {
                // String and Exchange columns use the grid's formatted value; for Exchange that is
                // the short exchange name from GetFormattedValue, shown left-aligned.
                if (_mode == Mode.Exchange)
                {
                    cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                }
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, dataGridViewElementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
                return;
            }            
        }
        
        /// <summary>
        /// Writes the scaled value with two decimals, then one, then none, plus the suffix letter,
        /// and gives "..." when even the whole number does not fit. For example, 1234.567 with 'K'
        /// tries "1234.57K", "1234.6K" and "1235K".
        /// </summary>
        private string adjust(double adjusted, char symbol, int clientWidth)
        {
            string formattedValue = string.Format("{0:f2}", adjusted) + symbol;
            if (tooWide(formattedValue, clientWidth))
            {
                formattedValue = string.Format("{0:f1}", adjusted) + symbol;
            }
            if (tooWide(formattedValue, clientWidth))
            {
                formattedValue = string.Format("{0:f0}", adjusted) + symbol;
            }
            if (tooWide(formattedValue, clientWidth))
            {
                formattedValue = "...";
            }
            return formattedValue;
        }
        
        /// <summary>
        /// Turns the formatted date-time into text that fits, or returns the input unchanged when
        /// it is empty or cannot be read as a date. The full text is the time (culture long time or
        /// AlertTimeFormat) followed by the culture short date. For each recognised short-date
        /// pattern, while the text is still too wide, it tries a two-digit year, then month and day
        /// only, the time alone, the time up to its first space, hours and minutes, and finally
        /// "...". An unlisted pattern keeps the full text whatever its width.
        /// </summary>
        private string makeTimeFit(string s, int clientWidth)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            DateTime myTime = PossibleDateTime(s);
            if (DateTime.Equals(myTime, default(DateTime)))
                return s;
            string time = "";
            // check if the time format from the core is something other than local culture format
            if (GuiEnvironment.AlertTimeFormat.Equals(""))
                time = string.Format("{0:T}", myTime);
            else
                time = myTime.ToString(GuiEnvironment.AlertTimeFormat);
            string delimiter = CultureInfo.CurrentCulture.DateTimeFormat.TimeSeparator;
            string date = string.Format("{0:d}", myTime);
            // With a time of "2:05:09 PM" and ":" as the separator, strDT[0] is "2:05:09" and the
            // hours-and-minutes fallback is "2:05".
            string[] strDT = time.Split(' ');
            string[] strTime = strDT[0].Split(delimiter.ToCharArray()[0]);

            s = time + " " + date;
            DateTimeFormatInfo myDTFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            string shortDPattern = myDTFormat.ShortDatePattern;
            string dtSeparator = myDTFormat.DateSeparator;
            // try making date shorter
            if (shortDPattern == "M" + dtSeparator + "d" + dtSeparator + "yyyy")
            {
                // Each later test runs on the result of the one before, so s only gets shorter;
                // once a form fits, every following test fails and that form is kept.
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:M" + dtSeparator + "d" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:M" + dtSeparator + "d}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0] + "   ";
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            else if (shortDPattern == "MMM" + dtSeparator + "d" + dtSeparator + "yyyy")
            {
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:MMM" + dtSeparator + "d" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:MMM" + dtSeparator + "d}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:M" + dtSeparator + "d}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0] + "   ";
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            else if (shortDPattern == "d" + dtSeparator + "M" + dtSeparator + "yyyy")
            {
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "M" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "M}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0];
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            else if (shortDPattern == "d" + dtSeparator + "MMM" + dtSeparator + "yyyy")
            {
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "MMM" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "MMM}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "M}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0];
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            else if (shortDPattern == "dd" + dtSeparator + "MM" + dtSeparator + "yyyy")
            {
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "M" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "M}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0];
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            else if (shortDPattern == "dd" + dtSeparator + "MMM" + dtSeparator + "yyyy")
            {
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "MMM" + dtSeparator + "yy}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "MMM}", myTime);
                if (tooWide(s, clientWidth))
                    s = time + " " + string.Format("{0:d" + dtSeparator + "MM}", myTime);
                // then make time shorter
                if (tooWide(s, clientWidth))
                    s = time;
                if (tooWide(s, clientWidth))
                    s = strDT[0];
                if (tooWide(s, clientWidth))
                    s = strTime[0] + delimiter + strTime[1];
                if (tooWide(s, clientWidth))
                    s = "...";
            }
            return s;
        }
        // if base culture's day/month format does not match from core, then a false conversion occurs.
        // May produce incorrect date, i.e. shows current date instead of enddate.
        // so first attempt formattedvalue with correct format, otherwise fall back to original culture's format
        private DateTime PossibleDateTime(string s)
        {
            // Parsing runs in three stages. First come the alert and server-style formats in
            // dtFormat2, then the culture-ordered list in dtFormat, both parsed exactly with the
            // invariant culture and allowing white space. Last comes a loose DateTime.TryParse
            // with the current culture. When all fail the result is default(DateTime), which the
            // three fitting helpers take as "not a date" and answer with the raw text.
            DateTime returnValue;
            DateTime myTime;
            string[] dtFormat = { "" };
            string[] dtFormat2 = { "" };
            string myCultureMonthDayPattern = DTFormat.MonthDayPattern;
            myCultureMonthDayPattern = DTFormat.ShortDatePattern;
            /////// get current culture's date parameter and swap its format with the format that the server is using
            string myDTSeparator = DTFormat.DateSeparator;
            // Both start with 24-hour time and a trailing space and then get a date part; the
            // short variant uses numeric months throughout.
            string myTimeFormat = "HH:mm:ss ";
            string myShortTimeFormat = "HH:mm:ss ";
            // Day and month order comes from the culture's short date pattern, which replaces the
            // month-day pattern read just before. A pattern starting with "d" gives day-first
            // lists, one containing "MMM" gives abbreviated month names, and the rest give
            // month-first lists.
            if (myCultureMonthDayPattern.Substring(0, 1).Equals("d"))
            {
                if (myCultureMonthDayPattern.Contains("MMM"))
                {
                    myTimeFormat = myTimeFormat + "dd" + myDTSeparator + "MMM" + myDTSeparator + "yyyy";
                    myShortTimeFormat = myShortTimeFormat + "dd" + myDTSeparator + "MM" + myDTSeparator + "yyyy";
                    dtFormat = new string[] { "dd/MMM/yyy HH:mm:ss", "dd/MMM/yyyy h:mm:ss tt", "d/MMM/yyyy h:mm:ss tt", "dd/MMM/yyyy hh:mm:ss tt", "d/MMM/yyyy hh:mm:ss tt" };
                }
                else
                {
                    myTimeFormat = myTimeFormat + "dd" + myDTSeparator + "MM" + myDTSeparator + "yyyy";
                    myShortTimeFormat = myShortTimeFormat + "dd" + myDTSeparator + "MM" + myDTSeparator + "yyyy";
                    dtFormat = new string[] { "dd/MM/yyyy HH:mm:ss", "dd/MM/yyyy h:mm:ss tt", "dd/M/yyyy h:mm:ss tt", "d/M/yyyy h:mm:ss tt", "d/MM/yyyy h:mm:ss tt", "dd/MM/yyyy hh:mm:ss tt", "dd/M/yyyy hh:mm:ss tt", "d/M/yyyy hh:mm:ss tt", "d/MM/yyyy hh:mm:ss tt" };
                }
            }
            else if (myCultureMonthDayPattern.Contains("MMM"))
            {
                myTimeFormat = myTimeFormat + "MMM" + myDTSeparator + "dd" + myDTSeparator + "yyyy";
                myShortTimeFormat = myShortTimeFormat + "MM" + myDTSeparator + "dd" + myDTSeparator + "yyyy";
                dtFormat = new string[] { "MMM/dd/yyyy HH:mm:ss", "MMM/dd/yyyy h:mm:ss tt", "MMM/d/yyyy h:mm:ss tt", "MMM/dd/yyyy hh:mm:ss tt", "MMM/d/yyyy hh:mm:ss tt" };
            }
            else
            {
                myTimeFormat = myTimeFormat + "MM" + myDTSeparator + "dd" + myDTSeparator + "yyyy";
                myShortTimeFormat = myShortTimeFormat + "MM" + myDTSeparator + "dd" + myDTSeparator + "yyyy";
                dtFormat = new string[] { "MM/dd/yyyy HH:mm:ss", "MM/dd/yyyy h:mm:ss tt", "M/dd/yyyy h:mm:ss tt", "M/d/yyyy h:mm:ss tt", "MM/d/yyyy h:mm:ss tt", "MM/dd/yyyy hh:mm:ss tt", "M/dd/yyyy hh:mm:ss tt", "M/d/yyyy hh:mm:ss tt", "MM/d/yyyy hh:mm:ss tt" };
            }
            // In a custom format string "/" stands for the date separator, which the invariant
            // culture renders as "/". The lists are therefore rewritten for cultures that use
            // another separator; with "." the format "dd/MM/yyyy HH:mm:ss" becomes "dd.MM.yyyy
            // HH:mm:ss".
            if (myDTSeparator.Equals("/") == false)
            {
                // swap in the culture's date separator
                ReplaceDateSeparator(dtFormat, "/", myDTSeparator);
            }
            string alertDateTimeFormat = "hh:mm:ss tt MM" + myDTSeparator + "dd" + myDTSeparator + "yyyy";
            string alertDateTimeFormat2 = "hh:mm:ss tt dd" + myDTSeparator + "MM" + myDTSeparator + "yyyy";
            // With 24-hour time the global alert format is used only when the separator is not
            // "/", and the 12-hour day-first form is left out. Otherwise both 12-hour forms are
            // tried first, month-first then day-first, so an ambiguous text is read month-first.
            if (GuiEnvironment.ShowMilitaryTime)
            {
                if (myDTSeparator.Equals("/") == false)
                {
                    alertDateTimeFormat = GuiEnvironment.AlertDateTimeFormat.Replace("/", myDTSeparator);
                }
                dtFormat2 = new string[] { alertDateTimeFormat, myTimeFormat, myShortTimeFormat };
            }
            else
                dtFormat2 = new string[] { alertDateTimeFormat, alertDateTimeFormat2, myTimeFormat, myShortTimeFormat };
            // check if date and time value can be parsed - if not then use the server's format
            if (DateTime.TryParseExact(s, dtFormat2, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out myTime))
            {
                returnValue = myTime;
            }
            else if (DateTime.TryParseExact(s, dtFormat, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out myTime))
            {
                returnValue = myTime;
            }
            else
            {
                DateTime.TryParse(s, out myTime);
                returnValue = myTime;
            }
            return returnValue;
        }
        
        /// <summary>
        /// Rewrites the array in place, and the caller keeps using the same array.
        /// </summary>
        private void ReplaceDateSeparator(string[] array, string currentSeparator, string newSeparator)
        {
            for (int i = 0, end = array.Length - 1; i <= end; i++)
            {
                string s = array[i];
                s = s.Replace(currentSeparator, newSeparator);
                array[i] = s;
            }
            return;
        }
        
        /// <summary>
        /// Tooltip text for short-date cells: the culture short date, or the input unchanged when
        /// it is empty or not a date.
        /// </summary>
        private string getShortDate(string s)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            DateTime myTime = PossibleDateTime(s);
            if (DateTime.Equals(myTime, default(DateTime)))
                return s;
            return string.Format("{0:d}", myTime);
        }
        /// <summary>
        /// Uses the same fitting scheme as makeTimeFit with the date alone: two-digit year, then
        /// month and day, then "..." when nothing fits. A short-date pattern that is not listed
        /// returns the culture short date at any width.
        /// </summary>
        private string makeShortDateFit(string s, int clientWidth)
        {
            if (string.IsNullOrEmpty(s))
                return "";
            DateTime myTime = PossibleDateTime(s);
            if (DateTime.Equals(myTime, default(DateTime)))
                return s;
            string date = string.Format("{0:d}", myTime);
            DateTimeFormatInfo myDTFormat = CultureInfo.CurrentCulture.DateTimeFormat;
            string shortDPattern = myDTFormat.ShortDatePattern;
            string dtSeparator = myDTFormat.DateSeparator;
            // try making date shorter
            if (shortDPattern == "M" + dtSeparator + "d" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:M" + dtSeparator + "d" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:M" + dtSeparator + "d}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            else if (shortDPattern == "MMM" + dtSeparator + "d" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:MMM" + dtSeparator + "d" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:M" + dtSeparator + "d}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            else if (shortDPattern == "d" + dtSeparator + "M" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            else if (shortDPattern == "d" + dtSeparator + "MMM" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "MMM" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "MMM}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            else if (shortDPattern == "dd" + dtSeparator + "MM" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            else if (shortDPattern == "dd" + dtSeparator + "MMM" + dtSeparator + "yyyy")
            {
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "MMM" + dtSeparator + "yy}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "MMM}", myTime);
                if (tooWide(date, clientWidth))
                    date = string.Format("{0:d" + dtSeparator + "M}", myTime);
                if (tooWide(date, clientWidth))
                    date = "...";
            }
            return date;
        }
        
        /// <summary>
        /// Scales by size band and lets adjust fit the result. Any value under 1000, negatives
        /// included, becomes "..."; 2,500,000 goes to adjust(2.5, 'M'), which gives "2.50M" when
        /// that fits.
        /// </summary>
        private string getSmarterFormattedValue(string smarterFormattedValue, double cellAsDouble, int cellBoundsWidth)
        {
            if (cellAsDouble < 1000)
            {
                smarterFormattedValue = "...";
            }
            else if (cellAsDouble < 1000000)
            {
                smarterFormattedValue = adjust(cellAsDouble / 1000.0, 'K', cellBoundsWidth);
            }
            else if (cellAsDouble < 1000000000)
            {
                smarterFormattedValue = adjust(cellAsDouble / 1000000.0, 'M', cellBoundsWidth);
            }
            else
            {
                smarterFormattedValue = adjust(cellAsDouble / 1000000000.0, 'B', cellBoundsWidth);
            }
            return smarterFormattedValue;
        }
        
        /// <summary>
        /// Drops characters from the end until the rest measures under the width less 3 px, then
        /// appends "..."; the dots themselves are not measured. If no prefix fits only "..." is
        /// returned, and text that already fits comes back as it is.
        /// </summary>
        public static string makeStringFit(string s, int clientWidth)
        {
            string newString = "";
            int position = 0;
            if (tooWide(s, clientWidth))
            {
                position = 1;
                int overShoot = 3;
                while (position <= s.Length - 1)
                {
                    if (TextRenderer.MeasureText(s.Substring(0, s.Length - position), GuiEnvironment.FontSettings).Width < clientWidth - overShoot)
                        break;
                    position++;
                }
                int s_length = s.Length - position;
                newString = s.Substring(0, s_length) + "...";
            }
            else
            {
                newString = s;
            }
            return newString;
        }
        /// <summary>
        /// Measures with TextRenderer and the global font, not the cell style's font. Text exactly
        /// as wide as the cell counts as fitting.
        /// </summary>
        public static bool tooWide(string textString, int clientWidth)
        {
            return TextRenderer.MeasureText(textString, GuiEnvironment.FontSettings).Width > clientWidth;
        }
        
        /// <summary>
        /// Alpha for the %R bar, rising in steps of 51 as the value moves away from 50 in bands of
        /// 10. For example, 45 gives 51, 25 gives 153, and 95 or anything below 10 gives 255.
        /// Exactly 50, and NaN, give 0.
        /// </summary>
        public static int getAlpha(double cell)
        {
            int color = 0;
            if (cell < 50)
            {
                if (cell < 10)
                    color = 255;
                else if (cell < 20)
                    color = 204;
                else if (cell < 30)
                    color = 153;
                else if (cell < 40)
                    color = 102;
                else
                    color = 51;
            }
            else if (cell > 50)
            {
                if (cell < 60)
                    color = 51;
                else if (cell < 70)
                    color = 102;
                else if (cell < 80)
                    color = 153;
                else if (cell < 90)
                    color = 204;
                else
                    color = 255;
            }
            return color;
        }
        
        /// <summary>
        /// The grid's data source must be a BindingList&lt;RowData&gt;, or the cast throws. A row
        /// index past the list returns "" rather than null, an empty key means the cell's wire
        /// name, and a key missing from the row gives null.
        /// </summary>
        private object GetObjectValue(int rowIndex, string key = "")
        {
            var dataSource = (BindingList<RowData>)DataGridView.DataSource;
            if (rowIndex >= dataSource.Count)
            {
                // This is an update triggered when the DataGridView is trying to use a new table, and the rows have not been created yet.  Don't depend too much on this.  If the rows went away after we got this message we might run into trouble!
                return "";
            }
            var rowData = dataSource[rowIndex];
            if (key == "")
            {
                key = _wireName;
            }
            object keyValue;
            if (rowData.Data.TryGetValue (key, out keyValue))
            {
                return keyValue;
            }
            return null;
        }

        /// <summary>
        /// Uses the same row and key rules as GetObjectValue, with the value read through
        /// RowData.GetAsString and "" passed as the default argument.
        /// </summary>
        private string GetStringValue(int rowIndex, string key = "")
        {
            var dataSource = (BindingList<RowData>)DataGridView.DataSource;
            if (rowIndex >= dataSource.Count)
            {
                // This is an update triggered when the DataGridView is trying to use a new table, and the rows have not been created yet.  Don't depend too much on this.  If the rows went away after we got this message we might run into trouble!
                return "";
            }
            var rowData = dataSource[rowIndex];
            if (key == "")
            {
                key = _wireName;
            }
            return rowData.GetAsString(key, "");
        }

        /// <summary>
        /// Prefers a numeric value from GetValueAsDouble and falls back to parsing the string,
        /// returning "" until one of them yields a number. A four_digits flag of "1" on the row
        /// gives four decimals and anything else two, so 12.3456 shows as "12.3456" or "12.35".
        /// </summary>
        private string GetPriceStringValue(int rowIndex, string key = "")
        {
            var dataSource = (BindingList<RowData>)DataGridView.DataSource;
            if (rowIndex >= dataSource.Count)
            {
                // This is an update triggered when the DataGridView is trying to use a new table, and the rows have not been created yet.  Don't depend too much on this.  If the rows went away after we got this message we might run into trouble!
                return "";
            }
            var rowData = dataSource[rowIndex];
            if (key == "")
            {
                key = _wireName;
            }
            string str = rowData.GetAsString(key, "");
            double cellAsDouble = GetValueAsDouble(rowIndex, key);
            if (double.IsNaN(cellAsDouble))
            {
                if (ServerFormats.TryParse(str, out cellAsDouble) == false)
                {
                    // This will look like an empty cell until the values arrive.
                    return "";
                }
            }
            if (rowData.GetAsString("four_digits", "") == "1")
            {
                return cellAsDouble.ToString("N4");
            }
            else
            {
                return cellAsDouble.ToString("N2");
            }
        }

        /// <summary>
        /// Double, decimal, int and bool values convert directly, bool as 1 or 0. Other non-null
        /// values are parsed from their string form by ServerFormats.TryParse, and a missing value
        /// stays NaN, which callers treat as an empty cell.
        /// </summary>
        private double GetValueAsDouble(int rowIndex, string key = "")
        {
            double cellAsDoubleValue = double.NaN;
            if (key == "")
            {
                key = _wireName;
            }
            object value = GetObjectValue(rowIndex, key);
            if (value is double)
            {
                cellAsDoubleValue = (double)value;
            }
            else if (value is decimal)
            {
                cellAsDoubleValue = (double)(decimal)value;
            }
            else if (value is bool)
            {
                cellAsDoubleValue = (bool)value ? 1 : 0;
            }
            else if (value is int)
            {
                cellAsDoubleValue = (int)value;
            }
            else if (value is null == false)
            {
                ServerFormats.TryParse(GetStringValue(rowIndex, key), out cellAsDoubleValue);
            }
            return cellAsDoubleValue;
        }

        /// <summary>
        /// The grid's formatting hook; it reads the row by wire name and ignores the value
        /// argument. String, SymbolPlus and simple formatting return the raw string, and Exchange
        /// returns the short exchange name. Dates return the decoded server time written in
        /// AlertDateTimeFormat, which the date branch of Paint parses again. Other modes return ""
        /// for unparsable text, the N format for Number, and N2 or N4 by the four_digits flag
        /// otherwise.
        /// </summary>
        protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle, TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        {
            var dataSource = (BindingList<RowData>)DataGridView.DataSource;
            if (rowIndex >= dataSource.Count)
            {
                // This is an update triggered when the DataGridView is trying to use a new table, and the rows have not been created yet.  Don't depend too much on this.  If the rows went away after we got this message we might run into trouble!
                return "";
            }
            var rowData = dataSource[rowIndex];
            string str = rowData.GetAsString(_wireName, "");
            if (_mode == Mode.String || GuiEnvironment.SimpleFormatting || _mode == Mode.SymbolPlus)
            {
                return str;
            }
            else if (_mode == Mode.Exchange)
            {
                return _generalInfo.GetShortExchangeName(str);
            }
            else if (_mode == Mode.DateTime || _mode == Mode.ShortDate)
            {
                var dt = ServerFormats.DecodeServerTime(str);
                if (dt.HasValue == false)
                    return str;

                return dt.Value.ToString(GuiEnvironment.AlertDateTimeFormat);

            }
            else
            {
                if (ServerFormats.TryParse(str, out double cellAsDouble) == false)
                {
                    return "";
                }
                else if (_mode == Mode.Number)
                {
                    return cellAsDouble.ToString(_format);
                }
                else
                {
                    if (rowData.GetAsString("four_digits", "") == "1")
                    {
                        return cellAsDouble.ToString("N4");
                    }
                    else
                    {
                        return cellAsDouble.ToString("N2");
                    }
                }
            }
        }
        /// <summary>
        /// Only settings are copied, so each copy starts with no logo, generation 0, no failure
        /// flag and no last symbol.
        /// </summary>
        public override object Clone()
        {
            DataCell copy = (DataCell)base.Clone();
            copy._mode = _mode;
            copy._format = _format;
            copy._wireName = _wireName;
            copy._graphics = _graphics;
            copy._generalInfo = _generalInfo;
            copy._gradientInfo = _gradientInfo;
            copy._columnInfo = _columnInfo;
            copy._symbolPlusLayout = _symbolPlusLayout;
            copy._companyLogosWebResource = _companyLogosWebResource;
            return copy;
        }

        // Copied from Table_Control.
        public static Column GetColumn(ColumnInfo columnInfo, CyleNia.ZenbeLio.Interfaces.IConnectionMaster connectionMaster, Control threadControl, DataGridViewCell cellTemplate = null, bool isFrozen = false, Graphics graphics = null, Font font = null, SymbolPlusLayoutType symbolPlusLayoutType = SymbolPlusLayoutType.Off)
        {
            // Builds a non-sortable Column for the grid. Without a template, a new DataCell is
            // made from the column info and general info, and the default cell style takes the
            // template's alignment when it provides one. A size hint measured with the given
            // graphics and font sets the width. Otherwise Symbol+ columns get a minimum width by
            // layout (Normal 133, SymbolLogo 90, NoLogo 80, LogoOnly 40, Off 50) times the font
            // adjust factor; Normal at 1.5 gives Convert.ToInt32(199.5) = 200.
            if (cellTemplate is null)
            {
                cellTemplate = new DataCell(columnInfo, GuiEnvironment.GetGeneralInfo(connectionMaster.SendManager), symbolPlusLayoutType);
            }
            var column = new Column(columnInfo, connectionMaster, threadControl);
            column.CellTemplate = cellTemplate;
            column.DefaultCellStyle = new DataGridViewCellStyle();
            var providesAlignment = cellTemplate as IProvidesAlignment;
            if (providesAlignment is null == false)
            {
                column.DefaultCellStyle.Alignment = providesAlignment.Alignment();
            }

            if (graphics is null == false && font is null == false && columnInfo.SizeHint is null == false && columnInfo.SizeHint != "")
            {
                column.Width = (int)graphics.MeasureString(columnInfo.SizeHint, font).Width;
            }
            else
            {
                // Default some columns to columns wide enough to display all the information.
                // The original protocol data doesn't have this, but we recently started sending these pixel sizes for new columns.
                // This is a good idea because it means you can see all the data without scrolling right.

                double upscale = GuiEnvironment.GetFontAdjustFactor(GuiEnvironment.FontSettings);

                if (columnInfo.Format == "symbolplus" && symbolPlusLayoutType != SymbolPlusLayoutType.Off)
                {
                    int width = 50;
                    switch (symbolPlusLayoutType)
                    {
                        case SymbolPlusLayoutType.Normal:
                            width = Convert.ToInt32(Convert.ToDouble(133) * upscale);
                            break;
                        case SymbolPlusLayoutType.LogoOnly:
                            width = Convert.ToInt32(Convert.ToDouble(40) * upscale);
                            break;                        
                        case SymbolPlusLayoutType.NoLogo:
                            width = Convert.ToInt32(Convert.ToDouble(80) * upscale);
                            break;                        
                        case SymbolPlusLayoutType.SymbolLogo:
                            width = Convert.ToInt32(Convert.ToDouble(90) * upscale);
                            break;
                    }                    
                    column.MinimumWidth = width;
                }
                else if (columnInfo.Format == "symbolplus" && symbolPlusLayoutType == SymbolPlusLayoutType.Off)
                {
                    column.MinimumWidth = Convert.ToInt32(Convert.ToDouble(50) * upscale);
                }
            }

            if (columnInfo.TextHeader)
            {
                column.HeaderCell = new Simple3DHeader();
                column.HeaderText = columnInfo.LongDescription();
            }
            else
            {
                column.HeaderCell = new IconHeader(columnInfo, connectionMaster, threadControl, isFrozen);
            }
            column.Visible = columnInfo.DefaultVisible;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            return column;
        }

        /// <summary>
        /// Describes dt relative to ServerFormats.Now in bands, using the same bands for past and
        /// future; Ticks 0 gives "". Within the first hour the text uses TimeSpan parts, so 90
        /// seconds ago is "a min ago" and 300 seconds ago is "5 min ago". Between one and two hours
        /// the exact checks for 3600 and 3660 match only whole seconds, so 3725 seconds ago gives
        /// "one hour and 2 minutes ago".
        /// </summary>
        public static string GetRelativeTime(DateTime dt)
        {
            if (dt.Ticks == 0)
            {
                return "";
            }
            TimeSpan ts;
            double seconds;
            ts = ServerFormats.Now - dt;
            seconds = ts.TotalSeconds;
            if (seconds < 0)
            {
                seconds = Math.Abs(seconds);
                // For a future time the span is rebuilt as dt minus now, so its parts are
                // positive.
                ts = new TimeSpan(dt.Ticks - ServerFormats.Now.Ticks);
                if (seconds < 60)
                {
                    if (ts.Seconds != 1)
                        return "in " + ts.Seconds.ToString() + " sec";
                    else
                        return "in one sec";
                }
                else if (seconds < 120)
                {
                    return "in a min";
                }
                else if (seconds < 60 * 60)
                {
                    return "in " + ts.Minutes.ToString() + " min";
                }
                else if (seconds < (60 * 60 * 2))
                {
                    if (seconds == 60 * 60)
                        return "in an hour";
                    else if (seconds == 60 * 60 + 60)
                        return "in one hour and one minute";
                    else
                        return string.Format("in one hour and {0} minutes", ts.Minutes);
                }
                else if (seconds < 60 * 60 * 24)
                {
                    return "in " + ts.Hours.ToString() + " hours";
                }
                else if (seconds < 60 * 60 * 24 * 2)
                {
                    // One to two days ahead reads "tomorrow" when the span rounds to one day, and
                    // "in 2 days" otherwise.
                    TimeSpan myDateTime = dt - ServerFormats.Now;
                    if ((int)(myDateTime.TotalDays + 0.5) == 1)
                        return "tomorrow";
                    return "in " + ((int)(ts.TotalDays + 0.5)).ToString() + " days";
                }
                else if (seconds < 60 * 60 * 24 * 30)
                {
                    return "in " + ((int)(ts.TotalDays + 0.5)).ToString() + " days";
                }
                else if (seconds < 60 * 60 * 24 * 365)
                {
                    // Months are whole 30-day periods, so 364 days ahead still reads "in 12
                    // months", and 30 to 59 days reads "in one month".
                    int months = Convert.ToInt32(Math.Floor(ts.Days / 30.0));
                    if (months > 1)
                        return "in " + months.ToString() + " months";
                    else
                        return "in one month";
                }
                else
                {
                    int years = Convert.ToInt32(Math.Floor(ts.Days / 365.0));
                    if (years > 1)
                        return "in " + years.ToString() + " years";
                    else
                        return "in one year";
                }
            }
            else
            {
                if (seconds < 60)
                {
                    if (ts.Seconds != 1)
                        return ts.Seconds.ToString() + " sec ago";
                    else
                        return "one sec ago";
                }
                else if (seconds < 120)
                {
                    return "a min ago";
                }
                else if (seconds < 60 * 60)
                {
                    return ts.Minutes.ToString() + " min ago";
                }
                else if (seconds < (60 * 60 * 2))
                {
                    if (seconds == 60 * 60)
                        return "an hour ago";
                    else if (seconds == 60 * 60 + 60)
                        return "an hour and one minute ago";
                    else
                        return string.Format("one hour and {0} minutes ago", ts.Minutes);
                }
                else if (seconds < 60 * 60 * 24)
                {
                    return ts.Hours.ToString() + " hours ago";
                }
                else if (seconds < 60 * 60 * 24 * 2)
                {
                    return "yesterday";
                }
                else if (seconds < 60 * 60 * 24 * 30)
                {
                    // Between two and 29 days the whole-day part of the span is shown.
                    return ts.Days.ToString() + " days ago";
                }
                else if (seconds < 60 * 60 * 24 * 365)
                {
                    int months = Convert.ToInt32(Math.Floor(ts.Days / 30.0));
                    if (months > 1)
                        return months.ToString() + " months ago";
                    else
                        return "one month ago";
                }
                else
                {
                    int years = Convert.ToInt32(Math.Floor(ts.Days / 365.0));
                    if (years > 1)
                        return years.ToString() + " years ago";
                    else
                        return "one year ago";
                }
            }
        }
    }
}
