using System;
using System.Windows.Forms;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// One day cell of the trade calendar (CalendarLayout). It remembers which day it shows, so the
    /// mouse and double-click handlers can tell the listeners which day was picked.
    /// </summary>
    public class DayOfWeekLabel : Label
    {
        public DateTime Day { get; private set; }

        public DayOfWeekLabel(DateTime day)
        {
            Day = day;
        }
    }
}
