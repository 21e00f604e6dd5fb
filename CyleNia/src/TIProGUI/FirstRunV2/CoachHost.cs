namespace CyleNia.TIProGUI.FirstRunV2
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using CyleNia.TIProGUI.AlertV2;
    using CyleNia.TIProGUI.AssistantV2;
    using CyleNia.TIProGUI.TopListV2;

    /// <summary>
    /// Everything the Coach can be asked to open or do, rather than words for.
    /// </summary>
    public sealed class CoachHost
    {
        /// <summary>
        /// The form the tour belongs to.
        /// </summary>
        public Form Owner
        {
            get;
            set;
        }

        /// <summary>
        /// Opens Top List.
        /// </summary>
        public Func<TopListWindowV2> OpenTopList
        {
            get;
            set;
        }

        /// <summary>
        /// Opens Alerts, optionally on a given screen area.
        /// </summary>
        public Func<Rectangle?, AlertWindowV2> OpenAlerts
        {
            get;
            set;
        }

        /// <summary>
        /// Opens a chart, given the form it belongs with.
        /// </summary>
        public Func<string, Form, Form> OpenChart
        {
            get;
            set;
        }

        /// <summary>
        /// Opens the Assistant, optionally on a given screen area.
        /// </summary>
        public Func<Rectangle?, AssistantWindowV2> OpenAssistant
        {
            get;
            set;
        }

        /// <summary>
        /// The Assistant button's rectangle, or null when there is none to point at.
        /// </summary>
        public Func<Rectangle?> AssistantButtonBounds
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the windows float on their own rather than sit in the layout.
        /// </summary>
        public bool WindowsFloat
        {
            get;
            set;
        }

        /// <summary>
        /// Begins the tour again from its first stop.
        /// </summary>
        public Action Replay
        {
            get;
            set;
        }

        /// <summary>
        /// Opens the Channel Bar.
        /// </summary>
        public Action OpenChannelBar
        {
            get;
            set;
        }

        /// <summary>
        /// The Channel Bar's rectangle once it is open, or null while it is not.
        /// </summary>
        public Func<Rectangle?> ChannelBarBounds
        {
            get;
            set;
        }

        /// <summary>
        /// Opens the Alerts menu.
        /// </summary>
        public Func<bool> OpenAlertMenu
        {
            get;
            set;
        }

        /// <summary>
        /// Closes the Alerts menu opened by OpenAlertMenu.
        /// </summary>
        public Action CloseAlertMenu
        {
            get;
            set;
        }

        /// <summary>
        /// The Alerts menu row's rectangle, or null while it is not shown.
        /// </summary>
        public Func<Rectangle?> AlertMenuRowBounds
        {
            get;
            set;
        }

        /// <summary>
        /// As the Alerts menu members above, for the channel menu.
        /// </summary>
        public Func<bool> OpenChannelMenu
        {
            get;
            set;
        }

        public Action CloseChannelMenu
        {
            get;
            set;
        }

        public Func<Rectangle?> ChannelMenuRowBounds
        {
            get;
            set;
        }

        /// <summary>
        /// Called when the tour ends before its last stop.
        /// </summary>
        public Action EndedEarly
        {
            get;
            set;
        }
    }
}
