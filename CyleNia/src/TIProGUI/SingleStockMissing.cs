using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using CefSharp;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The embedded pages' keyboard handler: the page gets every key as it is typed, none is
    /// taken for the program's own shortcuts.
    /// </summary>
    public class MyKeyboardHandler : IKeyboardHandler
    {
    }

    /// <summary>
    /// The embedded pages' request handler: the page loads what it asks for, with no requests
    /// blocked or rewritten.
    /// </summary>
    public class BrowserRequestHandler : IRequestHandler
    {
    }

    /// <summary>
    /// Shows the next dialog (a message box) centred on its owner instead of on the screen:
    /// made just before the dialog and disposed after it.
    /// </summary>
    public sealed class CenterWinDialog : IDisposable
    {
        private readonly Form _owner;
        private bool _done;

        public CenterWinDialog(Form owner)
        {
            _owner = owner;
            if (null != owner && owner.IsHandleCreated)
                owner.BeginInvoke(new MethodInvoker(Center));
        }

        /// <summary>Runs once the dialog is up: moves the first other window now open over the owner.</summary>
        private void Center()
        {
            if (_done || _owner.IsDisposed)
                return;
            Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != _owner && form.Visible && form.Modal);
            if (null == dialog)
                return;
            Rectangle area = _owner.Bounds;
            dialog.StartPosition = FormStartPosition.Manual;
            dialog.Location = new Point(area.Left + (area.Width - dialog.Width) / 2, area.Top + (area.Height - dialog.Height) / 2);
        }

        public void Dispose()
        {
            _done = true;
        }
    }
}

namespace CyleNia.ZenbeLio
{
    using System.Collections.Generic;
    using System.Xml;
    using CyleNia.TIProGUI;
    using CyleNia.XML;

    /// <summary>
    /// The stock race's settings, from the STOCK_RACE node of GuiEnvironment.GlobalSettings, e.g.
    /// &lt;STOCK_RACE URL="..." LANE_THRESHOLD="20"&gt;
    ///   &lt;SETUP NAME="Gappers" CONFIG="form=1&amp;..." CLOUD_LINK="..." /&gt;
    /// &lt;/STOCK_RACE&gt;
    /// RaceBrowserMode is the user's last choice of the browser race, kept for this run.
    /// </summary>
    public static partial class GlobalDataSettings
    {
        private static List<XmlNode> StockRaceNode
        {
            get { return XmlHelper.Node(GuiEnvironment.GlobalSettings, "STOCK_RACE"); }
        }

        /// <summary>The ready-made races the launchers offer, in the settings' order. Never null.</summary>
        public static List<RaceSetup> RaceSetups
        {
            get
            {
                List<RaceSetup> setups = new List<RaceSetup>();
                XmlNode race = XmlHelper.Select(StockRaceNode);
                if (null == race)
                    return setups;
                foreach (XmlNode node in XmlHelper.Enum(race))
                {
                    if (node.Name != "SETUP")
                        continue;
                    setups.Add(new RaceSetup
                    {
                        Name = XmlHelper.Property(node, "NAME", ""),
                        Config = XmlHelper.Property(node, "CONFIG", ""),
                        CloudLink = XmlHelper.Property(node, "CLOUD_LINK", ""),
                    });
                }
                return setups;
            }
        }

        /// <summary>The browser race's page; empty keeps the race's own address.</summary>
        public static string RaceURL
        {
            get { return XmlHelper.Property(StockRaceNode, "URL", ""); }
        }

        /// <summary>Above this many lanes the lanes jump to their places instead of gliding; 0 means no limit.</summary>
        public static int RaceLaneThreshold
        {
            get { return XmlHelper.Property(StockRaceNode, "LANE_THRESHOLD", 0); }
        }

        /// <summary>Whether the last race the user set up ran in the browser; a new race starts that way.</summary>
        public static bool RaceBrowserMode;
    }
}
