/*
 * Two menu item types, each holding a text box reference and one extra value: a string or a time.
 */
using System;
using System.Windows.Forms;

namespace EvvoTia
{
    public class TIFMenuItem : ToolStripMenuItem
    {
        public TextBox TextBox { get; set; }

        public string TIF { get; set; }
    }

    public class TimeExitItem : ToolStripMenuItem
    {
        public TextBox TextBox { get; set; }

        public DateTime TimeStopMinutesAfterOpen { get; set; }
    }
}
