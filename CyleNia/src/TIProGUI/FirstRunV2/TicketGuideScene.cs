using System;
using System.Drawing;
using System.Windows.Forms;
using CyleNia.TIProGUI.ChartV2;

namespace CyleNia.TIProGUI.FirstRunV2 {
    /// <summary>
    /// What a ticket guide tick reads on the actual screen: whether the main window is still
    /// in front, whether the order ticket is showing, both places to open one — the ticket tab and
    /// a chart's Trade button — and whether the chart's own ticket is open.
    /// </summary>
    public interface ITicketGuideScene {
        /// <summary>
        /// False when the window is gone, hidden or minimized, or another program is in front.
        /// </summary>
        bool InView { get; }

        /// <summary>Null while nothing can answer this.</summary>
        bool? TicketShowing { get; }

        /// <summary>
        /// Empty while nothing can place the tab.
        /// </summary>
        Rectangle TicketTab();

        /// <summary>False while there is no chart.</summary>
        bool HasChart { get; }

        /// <summary>Empty while there is no chart or its Trade button cannot be seen.</summary>
        Rectangle TradeTab();

        /// <summary>
        /// Whether the chart's own ticket drawer is open; false while there is no chart.
        /// </summary>
        bool TradeTicketOpen { get; }

        /// <summary>
        /// The work area of the screen the target is on, for keeping the guide inside it.
        /// </summary>
        Rectangle WorkAreaOf(Rectangle target);
    }

    /// <summary>The ticket guide's scene on the user's desktop.</summary>
    public sealed class TicketGuideScene : ITicketGuideScene {
        private readonly Form _owner;
        private readonly ChartWindowV2 _chart;

        public TicketGuideScene(Form owner, ChartWindowV2 chart) {
            _owner = owner;
            _chart = chart;
        }

        /// <summary>
        /// The owner window is still there, shown, not minimized, and this program is in front.
        /// </summary>
        public bool InView {
            get {
                try {
                    return null != _owner && !_owner.IsDisposed && _owner.Visible &&
                        FormWindowState.Minimized != _owner.WindowState && GuideScreen.OwnProgramIsInFront();
                } catch (Exception ex) {
                    ex.ToString();
                    return false;
                }
            }
        }

        public bool? TicketShowing {
            get {
                // Null when no handler is registered, which Start and the sequence both read as
                // unknown.
                return GuiEnvironment.BrokeragePlusV2TicketShowing == null ? (bool?)null : GuiEnvironment.BrokeragePlusV2TicketShowing();
            }
        }

        public Rectangle TicketTab() {
            return GuiEnvironment.BrokeragePlusV2TicketTab == null ? Rectangle.Empty : GuiEnvironment.BrokeragePlusV2TicketTab();
        }

        private ChartV2View ChartView {
            // A disposed chart reads as no chart, so the guide finishes rather than pointing at a
            // closed window.
            get { return null != _chart && !_chart.IsDisposed ? _chart.View : null; }
        }

        public bool HasChart { get { return null != ChartView; } }

        public Rectangle TradeTab() {
            ChartV2View view = ChartView;
            return null == view ? Rectangle.Empty : GuideScreen.VisibleBoundsOf(view.TradeButton);
        }

        public bool TradeTicketOpen {
            get {
                ChartV2View view = ChartView;
                return null != view && null != view.TicketDrawer && view.TicketDrawer.IsOpen;
            }
        }

        public Rectangle WorkAreaOf(Rectangle target) {
            try {
                return Screen.FromRectangle(target).WorkingArea;
            } catch (Exception ex) {
                ex.ToString();
                // Falls back to the primary screen when the target's screen cannot be found.
                return Screen.PrimaryScreen.WorkingArea;
            }
        }
    }
}
