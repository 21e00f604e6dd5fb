using System.Linq;
using System.Windows.Forms;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.HollyV2;

namespace CyleNia.TIProGUI.Messaging.Holly
{
    public static class HollyMessageSource
    {
        /// <summary>
        /// Register the Holly source: its kinds, its promotion copy, the listener fed from the server,
        /// the check for its own window on screen, and its settings card.
        /// </summary>
        public static void Register(IConnectionMaster connection, System.Windows.Forms.Control ui)
        {
            var source = new MessageSource
            {
                Id = HollyMessageRules.SourceId,
                Kinds = HollyMessageRules.Kinds,
                Always = new[] { MessagePlan.Premium },
                PromoTag = HollyMessageRules.PromoTag,
                DefaultCta = HollyMessageRules.DefaultCta,
                Listen = context => new HollyMessageListener(context, new ServerTodayFeed(connection, ui, new GuiHollyClock()), HollyWindowsOnScreen.SizeInUse, OpenOn),
                OwnWindowOnScreen = HollyWindowsOnScreen.AnySeen,
                OpenSettings = context => MessageCenter.ShowSettingsCard(HollyMessageSettingsCard.Make(context, () => MessageCenter.ShowSettingsCard(null)))
            };
            MessageRegistry.Register(source);
        }

        /// <summary>
        /// Raise the AI Trades window these messages came from, opening one when none is open, and
        /// select the message's trade in it when there is one.
        /// </summary>
        public static void OpenOn(string tradeId)
        {
            // The first open AI Trades window is reused, even one that is hidden or minimized,
            // before any new one is opened.
            var w = HollyWindowsOnScreen.Open().FirstOrDefault();
            // When no window is open, one is opened through the OpenSignals hook if it is set, and
            // the list is read again to find it.
            if (w == null && HollyWindows.OpenSignals != null) { HollyWindows.OpenSignals(); w = HollyWindowsOnScreen.Open().FirstOrDefault(); }
            if (w == null) return;
            HollyWindowsOnScreen.BringForward(w);
            // An empty trade id, as with grouped or P/L messages, only raises the window without
            // selecting a trade.
            if (!string.IsNullOrEmpty(tradeId)) w.View.Select(tradeId, true);
        }
    }

    /// <summary>
    /// Whether a Holly window is currently on screen: the question is "would the reader see the
    /// message", not "does a window exist".
    /// </summary>
    public static class HollyWindowsOnScreen
    {
        /// <summary>Every live Holly window in this process, shown or not.</summary>
        public static System.Collections.Generic.List<AiTradesWindowV2> Open()
        {
            // OpenForms can still list forms being torn down, so disposed ones are left out.
            return System.Windows.Forms.Application.OpenForms.OfType<AiTradesWindowV2>().Where(w => !w.IsDisposed).ToList();
        }

        /// <summary>Some window the reader could be looking at right now.</summary>
        public static bool AnySeen()
        {
            return Open().Any(Seen);
        }

        /// <summary>One window seen: visible, its dock panel not hidden, that panel the tab that is showing, and its form visible and not minimized.</summary>
        public static bool Seen(AiTradesWindowV2 w)
        {
            if (w == null || w.IsDisposed || !w.Visible) return false;
            var dock = w.ParentForm as WindowDocumentDock;
            // A window that is not docked counts as seen unless it is minimized.
            if (dock == null) return w.WindowState != FormWindowState.Minimized;
            if (dock.IsDisposed || dock.DockHandler.IsHidden) return false;
            // In a pane with tabs, only the active tab is on screen; a window behind another tab
            // is not seen.
            if (dock.DockHandler.Pane != null && dock.DockHandler.Pane.ActiveContent != dock) return false;
            // The dock panel's form is either the main window or a floating window; if it is
            // hidden or minimized, the message would go unseen.
            Form floated = dock.DockHandler.DockPanel == null ? null : dock.DockHandler.DockPanel.FindForm();
            return floated == null || (floated.Visible && floated.WindowState != FormWindowState.Minimized);
        }

        /// <summary>The size of the window already open, else a default size.</summary>
        public static HollySize SizeInUse()
        {
            var w = Open().FirstOrDefault();
            // The size is cloned so the listener does not share the open window's settings object.
            return w != null ? w.View.Choices.Size.Clone() : new HollySize();
        }

        /// <summary>
        /// Bring one window to the reader: restore it from minimized, show it, and activate its dock content.
        /// </summary>
        public static void BringForward(AiTradesWindowV2 w)
        {
            // Restore first; showing or activating a minimized form leaves it minimized on the
            // taskbar.
            if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
            w.Visible = true;
            w.Show();
            w.BringToFront();
            var dock = w.ParentForm as WindowDocumentDock;
            // Activating the dock content switches its pane to this tab, so a window behind
            // another tab comes to the front.
            if (dock != null && !dock.IsDisposed) dock.DockHandler.Activate();
        }
    }
}
