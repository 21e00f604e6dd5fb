using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleNia.TIProGUI
{
    public enum HolidayCountry { US }

    /// <summary>One exchange holiday: closed all day, or closing early.</summary>
    public class Holiday
    {
        public DateTime Day { get; set; }
        public HolidayCountry Country { get; set; }
        public bool HalfDay { get; set; }
        public bool Closed { get; set; }
    }

    public delegate void HolidaysReceivedHandler(List<Holiday> holidays);

    /// <summary>
    /// The exchange holiday calendar the windows share. The calendar is worked out from the
    /// exchange's rules (GuiEnvironment's market clock), so it is known at once.
    /// </summary>
    public class HolidayManager
    {
        private static readonly HolidayManager _instance = new HolidayManager();

        public static HolidayManager Instance()
        {
            return _instance;
        }

        /// <summary>Raised when a calendar arrives after windows have asked; this one is known from the start.</summary>
        public event HolidaysReceivedHandler HolidaysReceived;

        public bool IsMarketClosed(DateTime day)
        {
            return GuiEnvironment.IsMarketHoliday(day.Date);
        }

        public bool IsHalfDay(DateTime day)
        {
            return GuiEnvironment.IsHalfDay(day.Date);
        }

        /// <summary>Last year's, this year's and next year's holidays, in date order.</summary>
        public List<Holiday> Holidays
        {
            get
            {
                int year = GuiEnvironment.GetNowInMarketTimeZone().Year;
                List<Holiday> result = new List<Holiday>();
                for (DateTime day = new DateTime(year - 1, 1, 1); day.Year <= year + 1; day = day.AddDays(1))
                {
                    bool closed = GuiEnvironment.IsMarketHoliday(day);
                    bool halfDay = GuiEnvironment.IsHalfDay(day);
                    if (closed || halfDay)
                        result.Add(new Holiday { Day = day, Country = HolidayCountry.US, Closed = closed, HalfDay = halfDay });
                }
                return result;
            }
        }
    }
}
