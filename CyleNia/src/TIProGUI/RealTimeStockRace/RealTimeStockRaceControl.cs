using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleNia.TIProGUI.RealTimeStockRace
{
    /// <summary>
    /// The race track of the classic stock race: one RaceLaneControl per symbol, stacked from the
    /// top in the order the form adds them, with the countdown shown over the track at the start
    /// and a chequered finish strip along the right edge at the end.
    /// </summary>
    public class RealTimeStockRaceControl : UserControl
    {
        private const int FinishFlagWidth = 12;
        private readonly RaceStartControl _raceStart = new RaceStartControl();
        private readonly Panel _finishFlag = new Panel();
        private int _laneNumber;

        public RealTimeStockRaceControl()
        {
            DoubleBuffered = true;
            _raceStart.Visible = false;
            _finishFlag.Visible = false;
            _finishFlag.Width = FinishFlagWidth;
            _finishFlag.Dock = DockStyle.Right;
            _finishFlag.Paint += PaintFinishFlag;
            Controls.Add(_finishFlag);
            Controls.Add(_raceStart);
        }

        /// <summary>The size of the lanes; ResizeAllRaceCarLanes applies a change to lanes already on the track.</summary>
        public LaneSizeMode LaneSize { get; set; } = LaneSizeMode.Normal;

        /// <summary>Starts the lane numbers from 1 again, before the lanes are added anew.</summary>
        public void ResetLaneNumber()
        {
            _laneNumber = 0;
        }

        /// <summary>Adds a lane for the symbol at startTop, across the whole track, and returns it.</summary>
        public RaceLaneControl AddRaceLane(int startTop, string symbol, LaneSizeMode laneSize, double startBasedOn, string basedOnCode,
            string units, bool showComplimentUnits, Color symbolTextColor, int symbolWidth, bool useCompanyLogo,
            double? startBasedOnCompliment = null, string basedOnComplimentCode = null, bool biggestLoserWins = false, bool enableFastUpdates = true)
        {
            var car = new RaceCarControl(symbol, ++_laneNumber, symbolTextColor, symbolWidth, useCompanyLogo);
            var lane = new RaceLaneControl(car, symbol, laneSize, startBasedOn, basedOnCode, units, showComplimentUnits,
                startBasedOnCompliment, basedOnComplimentCode, biggestLoserWins, enableFastUpdates)
            {
                Left = 0,
                Top = startTop,
                Width = ClientSize.Width - (_finishFlag.Visible ? FinishFlagWidth : 0),
                Height = RealTimeStockRaceForm.CalculateLaneRowSize(laneSize),
                Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top,
            };
            Controls.Add(lane);
            _raceStart.BringToFront();
            return lane;
        }

        /// <summary>Gives every lane the track's lane size, keeping their order.</summary>
        public void ResizeAllRaceCarLanes()
        {
            int height = RealTimeStockRaceForm.CalculateLaneRowSize(LaneSize);
            int top = 0;
            foreach (RaceLaneControl lane in Controls.OfType<RaceLaneControl>().OrderBy(l => l.Top).ToList())
            {
                lane.Height = height;
                lane.Top = top;
                top += height;
            }
        }

        /// <summary>Takes every lane off the track, stopping their feeds.</summary>
        public void RemoveAllRaceCarLanes()
        {
            foreach (RaceLaneControl lane in Controls.OfType<RaceLaneControl>().ToList())
            {
                lane.StopTopListDataFeed();
                Controls.Remove(lane);
                lane.Dispose();
            }
            _laneNumber = 0;
        }

        public void ShowRaceStart()
        {
            _raceStart.Left = (ClientSize.Width - _raceStart.Width) / 2;
            _raceStart.Top = (ClientSize.Height - _raceStart.Height) / 2;
            _raceStart.Visible = true;
            _raceStart.BringToFront();
        }

        public void HideRaceStart()
        {
            _raceStart.Visible = false;
        }

        /// <summary>Keeps the countdown over the track while show is true; false takes it off.</summary>
        public void UpdateRaceStart(bool show)
        {
            if (show) ShowRaceStart();
            else HideRaceStart();
        }

        public void ShowFinishFlag()
        {
            _finishFlag.Visible = true;
            _finishFlag.BringToFront();
        }

        public void HideFinishFlag()
        {
            _finishFlag.Visible = false;
        }

        private static void PaintFinishFlag(object sender, PaintEventArgs e)
        {
            var panel = (Panel)sender;
            const int square = FinishFlagWidth / 2;
            for (int y = 0; y < panel.Height; y += square)
                for (int x = 0; x < panel.Width; x += square)
                    e.Graphics.FillRectangle(((x + y) / square) % 2 == 0 ? Brushes.Black : Brushes.White, x, y, square, square);
        }
    }
}
