using System;
using CyleNia.MiscSupport;

namespace EvvoTia
{
    /// <summary>
    /// One line of the Robot's messages (or Money Machine messages) grid.
    /// </summary>
    public class RobotMessage
    {
        /// <summary>The grids keep the newest messages only.</summary>
        public const int MAX_MESSAGES = 2000;

        public RobotMessage(string text, string source = "")
        {
            Text = text;
            Source = source;
            Time = ServerFormats.Now;
        }

        public DateTime Time { get; private set; }
        public string Text { get; private set; }
        public string Source { get; private set; }
        public string AccountName { get; set; } = "";

        public override string ToString()
        {
            return Time.ToString("HH:mm:ss") + " " + Source + ": " + Text;
        }
    }
}
