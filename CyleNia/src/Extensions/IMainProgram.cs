using System;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.Extensions
{
    /// <summary>
    /// What the main program offers an extension. The program hands itself to each extension
    /// DLL's static GetExtensions(object); the Brokerage Plus window hands itself to the broker
    /// plug-ins' GetBrokerExtensions(object) the same way.
    /// </summary>
    public interface IMainProgram
    {
        /// <summary>
        /// Adds an item that opens a window to the main menu's New menu (the menu of windows),
        /// and returns it so the caller can give it an image.
        /// </summary>
        ToolStripMenuItem AddToToolsMenu(string text, Action action);

        /// <summary>
        /// Adds an item to the main menu's Tools menu.
        /// </summary>
        ToolStripItem AddToRealToolsMenu(string text, Action action);

        /// <summary>
        /// Puts the Brokerage Plus panel on the toolbar: one action opens Brokerage Plus, the
        /// other connects to simulated trading.
        /// </summary>
        void AddPanelToToolBar(Action showBrokerage, Action connectSimulated);

        /// <summary>
        /// Shows a small status control on the main window's status strip.
        /// </summary>
        void AddMonitorControl(Control control);

        /// <summary>
        /// The program's name, also the name of its folder under the common application data.
        /// </summary>
        string AppNameInternal { get; }

        /// <summary>
        /// The default connection to the data server.
        /// </summary>
        IConnectionMaster ConnectionMaster { get; }

        /// <summary>
        /// The dock that windows opened from an extension's menu go into.
        /// </summary>
        string MainDockPanelName { get; }
        string MainDockPanelTitle { get; }
    }
}
