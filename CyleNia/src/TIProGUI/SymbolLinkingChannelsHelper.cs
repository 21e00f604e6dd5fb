using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.ZenbeLio;

namespace CyleNia.TIProGUI
{
    public static class SymbolLinkingChannelsHelper
    {
        public static  void SetFormIcon(Form form, string iconPrefix, string linkChannel)
        {
            // Default and dock channels use fixed BLUE and PINK icon names; other channels use
            // their own name, e.g. prefix "chart" and channel "red" give
            // "Resources/CHART_RED.ico".
            if (linkChannel == SymbolLinkChannels.DefaultLinkChannel)
            {
                linkChannel = "BLUE";
            }
            else if (linkChannel == SymbolLinkChannels.DockWindowChannel)
            {
                linkChannel = "PINK";
            }

            // The path is relative, so it resolves against the current working directory.
            var iconsPath = "Resources/" + iconPrefix.ToUpper() + "_" + linkChannel.ToUpper() + ".ico";

            // With no matching file every icon is left unchanged.
            if (System.IO.File.Exists(iconsPath))
            {
                form.Icon = new Icon(iconsPath);

                // A docked form's host document and the main window's channel icon are refreshed
                // as well.
                var windowDocumentDock = form.ParentForm as WindowDocumentDock;
                if (windowDocumentDock != null)
                {
                    windowDocumentDock.Icon = new Icon(iconsPath);
                    windowDocumentDock.DockHandler.Pane.Refresh();

                    var mainDockForm = windowDocumentDock.ParentForm as MainDockForm;
                    if (mainDockForm != null)
                    {
                        mainDockForm.SetLinkChannelIcon();
                    }
                }
            }
        }

        /// <summary>
        /// As SetFormIcon, for a window in a dock of its own link colour: on the dock's channel the
        /// icon takes that colour's name instead of the fixed PINK.
        /// </summary>
        public static void SetFormIcon(Form form, string iconPrefix, string linkChannel, string dockColorName)
        {
            if (linkChannel == SymbolLinkChannels.DockWindowChannel && !string.IsNullOrEmpty(dockColorName))
                linkChannel = dockColorName;
            SetFormIcon(form, iconPrefix, linkChannel);
        }

        /// <summary>Shows an icon already drawn (the chart v2 title icon) on the form and its dock host.</summary>
        public static void SetFormIcon(Form form, Icon icon)
        {
            form.Icon = icon;
            var windowDocumentDock = form.ParentForm as WindowDocumentDock;
            if (windowDocumentDock != null)
            {
                windowDocumentDock.Icon = icon;
                windowDocumentDock.DockHandler.Pane.Refresh();
                (windowDocumentDock.ParentForm as MainDockForm)?.SetLinkChannelIcon();
            }
        }
    }
}
