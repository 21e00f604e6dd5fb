/*
 * Shows an earnings-date filter as a WPF calendar whose weekday cells are colored from the Min and
 * Max text boxes of the hosting container, with a slider mirroring each box. The constructor tags
 * each weekday cell with its offset in weekdays from today, and setContainer hooks the container's
 * text boxes, loads the two icons and paints the grid. Each text change moves its slider and
 * repaints; each slider move writes its value back into the box, guarded by a flag so the two
 * don't feed each other. TIRanges turns Min and Max into one or two SimpleRange intervals, and
 * WhatToShow samples each cell's day at three points to pick its pre-market, market-hours and
 * post-market colors.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Forms;
using System.Windows.Interop;
using Rectangle = System.Windows.Shapes.Rectangle;
using Label = System.Windows.Controls.Label;
using Grid = System.Windows.Controls.Grid;

namespace CyleNia.TIProGUI.CBT
{
    /// <summary>
    /// Interaction logic for EarningsDate.xaml
    /// </summary>
    public partial class EarningsDate
    {
        /// <summary>
        /// Sliders keep this fixed proportion of the calendar grid's height when resizeWPFElements
        /// enlarges it.
        /// </summary>
        private const double SLIDER_HEIGHT_RATIO = 0.7347826086956522;
        /// <summary>
        /// Height of mainGrid below which resizeWPFElements leaves mainGrid and the whole control
        /// at their designed size.
        /// </summary>
        private const double MAIN_GRID_DEFAULT_HEIGHT = 481d;
        /// <summary>
        /// Extra height the outer control keeps above mainGrid's height when it grows.
        /// </summary>
        private const double GAP = 56d;
        /// <summary>
        /// Set only by setContainer; the text-change, slider and calendar handlers all read it, so
        /// setContainer has to run before any of them fire.
        /// </summary>
        private IContainer _container;
        /// <summary>
        /// True while one side of the slider/text-box pair is writing to the other, so the echoed
        /// change is ignored instead of being written back again.
        /// </summary>
        private bool _internalTrackBarChange = false;

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates; the WPF copy made from it
        /// doesn't release that handle.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Min and Max are reassigned from the container on every updateCalendar call.
        /// </summary>
        TIRanges tiRanges = new TIRanges();
        /// <summary>
        /// Only the tagged weekday cells, in the order their tags were assigned; updateCalendar
        /// repaints exactly these.
        /// </summary>
        List<Rectangle> _refGrid = new List<Rectangle>();

        public EarningsDate()
        {
            
            // Starting tag for the first tagged cell, chosen so tag 0 falls in today's column.
            // Tagged cells run five to a row, so with Monday's -25 the 26th cell, row 6 column 1,
            // gets 0; each later weekday starts one lower to move 0 one column right, and Friday,
            // Saturday and Sunday all start at -29, putting 0 in column 5 of that row.
            int count;
            DayOfWeek today = DateTime.Today.DayOfWeek;
            switch (today)
            {
                case DayOfWeek.Saturday:
                    count = -29;
                    break;
                case DayOfWeek.Sunday:
                    count = -29;
                    break;
                case DayOfWeek.Monday:
                    count = -25;
                    break;
                case DayOfWeek.Tuesday:
                    count = -25-1;
                    break;
                case DayOfWeek.Wednesday:
                    count = -25 - 2;
                    break;
                case DayOfWeek.Thursday:
                    count = -25 - 3;
                    break;
                case DayOfWeek.Friday:
                    count =-(29);
                    break;
                default:
                    throw new Exception("Unknown day!");
            }
            // Must run before the loops below, which read calendarGrid's row and column
            // definitions.
            InitializeComponent();

            for (int row = 0; row < calendarGrid.RowDefinitions.Count; row++)
            {
                for(int column = 0; column <calendarGrid.ColumnDefinitions.Count; column++)
                {

                    Rectangle rect = new Rectangle();
                    rect.Stroke = System.Windows.Media.Brushes.Silver;
                    bool isToday = false;
                    // Row 0 and columns 0 and 6 get a border but no tag, so they are never
                    // recolored; every other cell takes the next consecutive tag.
                    if (row != 0 && column != 0 && column != 6)
                    {
                        rect.Tag = count;
                        isToday = count == 0;
                        _refGrid.Add(rect);
                        count++;
                    }

                    Grid.SetColumn(rect, column);
                    Grid.SetRow(rect, row);
                    calendarGrid.Children.Add(rect);
                    // The label is added after the rectangle in the same cell, so it draws on top
                    // of the fill.
                    if (isToday==true)
                    {
                        Label todaysDate = new Label();
                        todaysDate.Content = "Today";
                        todaysDate.FontWeight = FontWeights.Black;
                        todaysDate.VerticalAlignment = VerticalAlignment.Stretch;
                        todaysDate.VerticalContentAlignment = VerticalAlignment.Stretch;
                        Grid.SetColumn(todaysDate, column);
                        Grid.SetRow(todaysDate, row);
                        calendarGrid.Children.Add(todaysDate);
                    }
                }
            }
        }

        /// <summary>
        /// Convert from the term that GDI+ uses to the term that WPF uses.
        /// </summary>
        /// <param name="img">The image to convert.</param>
        /// <returns>The same image in the new form.  Or, null.</returns>
        private BitmapSource ToWpfImage(Bitmap img)
        {
            if (null == img)
            {
                return null;
            }
            // The copy goes through a GDI handle, which the finally block deletes even if the
            // conversion throws; the lock keeps other code that locks the same bitmap out during
            // the copy.
            lock (img)
            {
                IntPtr hBitmap = img.GetHbitmap();
                try
                {
                    return Imaging.CreateBitmapSourceFromHBitmap(
                        hBitmap,
                        IntPtr.Zero,
                        Int32Rect.Empty,
                        BitmapSizeOptions.FromEmptyOptions());
                }
                finally
                {
                    DeleteObject(hBitmap);
                }
            }
        }

        public void setContainer(IContainer container)
        {
            _container = container;
            _container.MinTextBox.TextChanged += new System.EventHandler(this.MinTextBox_TextChanged);
            _container.MaxTextBox.TextChanged += new System.EventHandler(this.MaxTextBox_TextChanged);
            // A null bitmap from the cache leaves the image empty, since ToWpfImage returns null
            // for it.
            minPictureBox.Source = ToWpfImage(container.ConnectionMaster.ImageCacheManager.GetFilter("MinEarningD", false));
            maxPictureBox.Source = ToWpfImage(container.ConnectionMaster.ImageCacheManager.GetFilter("MaxEarningD", false));
            updateCalendar();
        }

        /// <summary>
        /// Grows the calendar and sliders to ratio times height only when height exceeds the
        /// default tab height; smaller sizes change nothing. Example: height 600 with ratio 0.9
        /// gives a 540 calendar, so mainGrid becomes 481 + (540 - 481) = 540 and the control 596; a
        /// calendar of 481 or less leaves mainGrid unchanged.
        /// </summary>
        public void resizeWPFElements(int height, double ratio, int defaultTabSheetHeight)
        {
            if (height > defaultTabSheetHeight)
            {
                calendarGrid.Height = ratio * height;
                maxSlider.Height = calendarGrid.Height * SLIDER_HEIGHT_RATIO;
                minSlider.Height = calendarGrid.Height * SLIDER_HEIGHT_RATIO;

                if (calendarGrid.Height > MAIN_GRID_DEFAULT_HEIGHT)
                {
                    mainGrid.Height = MAIN_GRID_DEFAULT_HEIGHT + (calendarGrid.Height - MAIN_GRID_DEFAULT_HEIGHT);
                    wpfUserControl.Height = mainGrid.Height + GAP;
                }
            }
        }

        /// <summary>
        /// The calendar repaints even when the change was echoed from a slider, since only
        /// updateTrackBar checks the flag.
        /// </summary>
        private void MaxTextBox_TextChanged(object sender, EventArgs e)
        {
            updateTrackBar(maxSlider, _container.MaxValue);
            updateCalendar();
        }

        private void MinTextBox_TextChanged(object sender, EventArgs e)
        {
            updateTrackBar(minSlider, _container.MinValue);
            updateCalendar();
        }

        private void minSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            trackBarScroll(_container.MinTextBox, minSlider);
        }

        private void maxSlider_ValueChanged(object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            trackBarScroll(_container.MaxTextBox, maxSlider);
        }

        /// <summary>
        /// Setting Text raises the box's TextChanged; if that runs back into updateTrackBar before
        /// the flag is cleared, it returns at once instead of moving the slider again.
        /// </summary>
        public void trackBarScroll(TextBox textBox, System.Windows.Controls.Slider trackBar)
        {
            if (_internalTrackBarChange)
            {
                return;
            }
            _internalTrackBarChange = true;

            textBox.Text = trackBar.Value.ToString();
            _internalTrackBarChange = false;
        }

        /// <summary>
        /// A null value, from an empty or unparseable box, leaves the slider where it is. Otherwise
        /// the value is rounded and clamped: if the slider spans 0 to 30, 3.6 moves it to 4 and 45
        /// moves it to 30.
        /// </summary>
        private void updateTrackBar(System.Windows.Controls.Slider trackBar, double? value)
        {
            if (_internalTrackBarChange)
            {
                return;
            }
            _internalTrackBarChange = true;
            if (value != null)
            {
                double temp = Math.Round(value.Value);
                if (temp > trackBar.Maximum)
                {
                    trackBar.Value = trackBar.Maximum;
                }
                else if (temp < trackBar.Minimum)
                {
                    trackBar.Value = trackBar.Minimum;
                }
                else
                {
                    trackBar.Value = temp;
                }
            }

            _internalTrackBarChange = false;
        }

        /// <summary>
        /// One solid color when all three parts match; otherwise a top-to-bottom gradient split
        /// into thirds, with stops one hundredth apart so each boundary is a hard edge, not a
        /// blend. Example: white pre-market and one color for the rest gives stops white at 0 and
        /// .33, that color at .34 and 1.
        /// </summary>
        private void drawRectangle(Rectangle rect, DayColors dayColors)
        {
            if (dayColors.MarketHours==dayColors.PreMarket && dayColors.MarketHours == dayColors.PostMarket)
            {
                rect.Fill = new SolidColorBrush(dayColors.MarketHours);
                return;
            }
            LinearGradientBrush brush = new LinearGradientBrush();
            brush.StartPoint = new System.Windows.Point(.5, 0);
            brush.EndPoint = new System.Windows.Point(.5, 1);


            brush.GradientStops.Add(new GradientStop(dayColors.PreMarket, 0));
            if (dayColors.MarketHours != dayColors.PreMarket)
            {
                brush.GradientStops.Add(new GradientStop(dayColors.PreMarket, .33));
                brush.GradientStops.Add(new GradientStop(dayColors.MarketHours, .34));
            }
            if(dayColors.MarketHours != dayColors.PostMarket)
            {
                brush.GradientStops.Add(new GradientStop(dayColors.MarketHours, .66));
                brush.GradientStops.Add(new GradientStop(dayColors.PostMarket, .67));
            }
            brush.GradientStops.Add(new GradientStop(dayColors.PostMarket, 1));
            rect.Fill = brush;
        }

        /// <summary>
        /// Each Min or Max assignment rebuilds the ranges, so after the second one they match both
        /// current values.
        /// </summary>
        private void updateCalendar()
        {
            double? min = null;
            double? max = null;
            min = _container.MinValue;
            max = _container.MaxValue;
            tiRanges.Min = min;
            tiRanges.Max = max;
            foreach (Rectangle rect in _refGrid)
            {
                // Tags were set as ints in the constructor; this cast relies on that type.
                int number = (int)rect.Tag;
                DayColors thisDay = tiRanges.WhatToShow(number);
                drawRectangle(rect, thisDay);
            }
        }
    }
    ///<summary>
    ///A single range of values with the color used to show it.</summary>    
    ///
    public class SimpleRange
    {
        /// <summary>
        /// Value to replace max if no high limit is wanted
        /// </summary>
        private const double BIG_VALUE = 1000000.0;

        /// <summary>
        /// Value to replace min if no lower limit is wanted
        /// </summary>
        private const double SMALL_VALUE = -1000000.00;

        /// <summary>
        /// The lower limit of the range.
        /// </summary>
        public double Min;

        /// <summary>
        /// The higher limit of the range.
        /// </summary>
        public double Max;
        /// <summary>
        /// Color that TIRanges.GetColor returns for values inside this range.
        /// </summary>
        public System.Windows.Media.Color Color;

        public void NoMax()
        {
            Max = BIG_VALUE;
        }

        public void NoMin()
        {
            Min = SMALL_VALUE;
        }

        /// <summary>
        /// Tests if value is included the range
        /// </summary>
        /// <param name="value">the value in question</param>
        /// <returns>true if value is in the range</returns>
        public bool Included(double value)
        {
            // Both ends are inclusive, so a value equal to Min or Max counts as inside.
            return value >= Min && value <= Max;
        }

        /// <summary>
        /// Initializes the range to include everything.
        /// </summary>
        public SimpleRange()
        {
            // With both sentinels the range covers -1000000 to 1000000, so a bound left unset
            // accepts any day sample in that span.
            NoMin();
            NoMax();
        }
    } // SimpleRange

    /// <summary>
    /// Holds a set of max and min ranges.
    /// </summary>
    public class TIRanges
    {
        /// <summary>
        /// The value for min to have
        /// </summary>
        private double? _min;

        /// <summary>
        /// The value for max to have
        /// </summary>
        private double? _max;

        /// <summary>
        /// Min and Max colors mark ranges bounded on one side only, BetweenColor a range bounded on
        /// both sides or on neither, and NotIncludedColor anything outside every range.
        /// </summary>
        public System.Windows.Media.Color MinColor = System.Windows.Media.Color.FromRgb(0, 192, 192);
        public System.Windows.Media.Color MaxColor = System.Windows.Media.Color.FromRgb(158, 0, 192);
        public System.Windows.Media.Color BetweenColor = System.Windows.Media.Color.FromRgb(79, 96, 192);
        public System.Windows.Media.Color NotIncludedColor = System.Windows.Media.Colors.White;

        /// <summary>
        /// Holds one range, or two when max is below min; rebuilt on every Min or Max change.
        /// </summary>
        private List<SimpleRange> _simpleRanges = new List<SimpleRange>();

        /// <summary>
        /// Creates a set holding one range that includes everything.
        /// </summary>
        public TIRanges()
        {
            Rebuild();
        }

        /// <summary>
        /// Returns the color of the first range that includes the value.
        /// </summary>
        /// <param name="value">a value to check for</param>
        private System.Windows.Media.Color GetColor(double value)
        {
            //Go through all simpleRanges in list.
            //If inside one of them then return.
            foreach (SimpleRange simpleRange in _simpleRanges)
            {
                // The first matching range wins; the ranges Rebuild creates don't overlap.
                if (simpleRange.Included(value))
                {
                    return simpleRange.Color;
                }
            }
            //else if not included in any of the ranges return the not included color.
            return NotIncludedColor;
        }

        /// <summary>
        /// Rebuild the list of simple ranges.
        /// This is called whenever the min or max changes so that the
        /// list of ranges matches the current values.
        /// </summary>
        private void Rebuild()
        {
            // Neither bound gives one range covering everything; one bound gives a range open on
            // the other side; max below min gives two ranges and leaves the values between them
            // white; otherwise one closed range. Example: min 5 and max -3 give values up to -3 in
            // MaxColor and from 5 up in MinColor, so day 0's sample 0.5 is white.
            _simpleRanges.Clear();
            if (_min == null && _max == null)
            {
                SimpleRange wholeRange = new SimpleRange();
                wholeRange.Color = BetweenColor;
                _simpleRanges.Add(wholeRange);
            }
            else if (_min == null)
            {
                SimpleRange lowerRange = new SimpleRange();
                lowerRange.Max = (double)_max;
                lowerRange.Color = MaxColor;
                _simpleRanges.Add(lowerRange);
            }
            else if (_max == null)
            {
                SimpleRange upperRange = new SimpleRange();
                upperRange.Min = (double)_min;
                upperRange.Color = MinColor;
                _simpleRanges.Add(upperRange);
            }
            else if (_max < _min)
            {
                SimpleRange lowerRange = new SimpleRange();
                lowerRange.Max = (double)_max;
                lowerRange.Color = MaxColor;
                _simpleRanges.Add(lowerRange);

                SimpleRange upperRange = new SimpleRange();
                upperRange.Min = (double)_min;
                upperRange.Color = MinColor;
                _simpleRanges.Add(upperRange);
            }
            else
            {
                SimpleRange midRange = new SimpleRange();
                midRange.Min = (double)_min;
                midRange.Max = (double)_max;
                midRange.Color = BetweenColor;
                _simpleRanges.Add(midRange);
            }
        }

        /// <summary> 
        /// A method to call getColor three times with little offsets
        /// to determine colors for each third of the day.
        ///</summary>
        public DayColors WhatToShow(int dayNumber)
        {
            // Samples a quarter, half and three quarters into the day, so a fractional bound can
            // split a cell. Example: with Min -2.5 alone, day -3 samples -2.75, -2.5 and -2.25,
            // giving white pre-market and MinColor for the other two thirds.
            DayColors retVal = new DayColors();
            retVal.PreMarket = GetColor(dayNumber + 0.25);
            retVal.MarketHours = GetColor(dayNumber + 0.5);
            retVal.PostMarket = GetColor(dayNumber + 0.75);
            return retVal;
        }

        /// <summary>
        /// Gets and sets the min for the range.
        /// </summary>
        public double? Min
        {
            get
            {
                return _min;
            }
            // Setting either bound rebuilds the ranges at once; null removes that bound.
            set
            {
                _min = value;
                Rebuild();
            }
        } // Min

        /// <summary>
        /// Gets and sets the max for the range.
        /// </summary>
        public double? Max
        {
            get
            {
                return _max;
            }
            set
            {
                _max = value;
                Rebuild();
            }
        } // Max
    } // TIRanges
}
