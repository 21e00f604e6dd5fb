/*
 * Plugs the performance monitor into the host program.
 */
using System.Collections.Generic;
using System.Management;
using System.Threading;
using CyleNia.Extensions;
using CyleNia.TIProGUI;

namespace TIProPerformanceMonitorExtension
{
    /// <summary>
    /// GetExtensions creates one MonitorInit for the host. Its constructor passes the host to the
    /// static Monitor, so that is done before MainInit runs. MainInit then adds a tools menu entry,
    /// registers the monitor control with the host and starts the monitor timer.
    /// </summary>
    public class MonitorInit : IMainInit
    {
        private readonly IMainProgram _mainProgram;

        public MonitorInit(IMainProgram mainProgram)
        {
            _mainProgram = mainProgram;

            Monitor.MainProgram = _mainProgram;
        }

        void IMainInit.MainInit()
        {

            _mainProgram.AddToRealToolsMenu("&Performance Monitor", () => clickEvent(GuiEnvironment.openInDockWindow, _mainProgram.MainDockPanelName, _mainProgram.MainDockPanelTitle)).Image = MonitorForm.WindowIconCache.MenuImage;
            _mainProgram.AddMonitorControl(Monitor.MonitorControl);
            Monitor.StartTimer();
        }

        public static IList<object> GetExtensions(object mainProgram)
        {
            // The cast throws InvalidCastException if the host object does not implement
            // IMainProgram.
            return new List<object>(1) { new MonitorInit((IMainProgram)mainProgram) };
        }

        /// <summary>
        /// The parameters are ignored, and the form is always shown the same way.
        /// </summary>
        private void clickEvent(bool dockPanelMode = false, string mainDockPanelName = "", string mainDockPanelTitle = "")
        {
            Monitor.ShowMonitorForm();
        }
    }
}
