using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using CyleNia.Tests.Alerts;
using CyleNia.ServerConnection;
using CyleNia.Tests.Support;
using CyleNia.TIProGUI;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using Xunit;

namespace CyleNia.Tests.Lists
{
    /// <summary>
    /// Being in the WinForms collection means xUnit does not run this class in parallel with the
    /// other classes in that collection.
    /// </summary>
    [Collection("WinForms")]
    public class MultiStrategyConfigureAllTests
    {
        // Configure All... with both strategies chosen: the window names what it configures and
        // shows its own tabs, a minimum price typed on Window Specific Filters and an exchange
        // ticked reach both strategies on OK, and a second Configure All right after it changes
        // the price and takes the exchange off both. The server's replies come in before each new
        // window has its handle, as they can on a fast machine.
        [Fact]
        public void ConfigureAllAppliesAMinimumPriceToBothStrategies()
        {
            // The shipped settings give Add Default its filters.
            ShippedSettings.With(ConfigureAllTwice);
        }

        /// <summary>
        /// Runs inside ShippedSettings.With, so the shipped settings apply to both rounds.
        /// </summary>
        private static void ConfigureAllTwice()
        {
            XmlDocument layout = new XmlDocument();
            // COLUMN_CONFIG and each CONFIG are query strings whose & is escaped as &amp; inside
            // the attributes; the two strategies differ only in the one filter each shows and in
            // their window names.
            layout.LoadXml("<WINDOW COLUMN_CONFIG=\"&amp;show0=StrategyName&amp;show1=D_Symbol&amp;show2=Price&amp;show3=\"><STRATEGIES>"
                + "<S NAME=\"Highs\" CONFIG=\"form=1&amp;Sh_NHP=on&amp;WN=Highs\" /><S NAME=\"Lows\" CONFIG=\"form=1&amp;Sh_NLP=on&amp;WN=Lows\" />"
                + "</STRATEGIES></WINDOW>");
            using (RunningStandIn standIn = new RunningStandIn())
            using (MultiStrategy form = new MultiStrategy(new RepliesFirst(standIn.Master)))
            {
                form.Restore(layout.DocumentElement, true, false);
                form.Show();
                foreach (string price in new[] { "100", "200" })
                {
                    string title = null, tabs = null, exchange = null;
                    // A new timer for each round; every 200 ms it looks at the open forms and
                    // performs at most one user step, then returns, so each step waits for the UI
                    // to react to the one before.
                    System.Windows.Forms.Timer user = new System.Windows.Forms.Timer { Interval = 200 };
                    // The deadline is 30 seconds from the start of the round, measured on the wall
                    // clock.
                    System.DateTime until = System.DateTime.Now.AddSeconds(30);
                    user.Tick += delegate
                    {
                        if (System.DateTime.Now > until)
                        {
                            // Never ready: the window is closed so that the test fails instead of hanging.
                            user.Stop();
                            // ToList copies the forms first, because closing one changes
                            // Application.OpenForms while it is being enumerated.
                            foreach (Form open in Application.OpenForms.OfType<ConfigWindow>().ToList())
                                open.Close();
                            return;
                        }
                        // Only a visible chooser is answered; setting DialogResult on a modal form
                        // closes it, so a later tick moves on to the config window.
                        MultiConfigStrategyChooser chooser = Application.OpenForms.OfType<MultiConfigStrategyChooser>().FirstOrDefault(f => f.Visible);
                        if (chooser != null)
                        {
                            CheckedListBox list = chooser.Controls.OfType<CheckedListBox>().Single();
                            for (int i = 0; i < list.Items.Count; i++)
                                list.SetItemChecked(i, true);
                            chooser.DialogResult = DialogResult.OK;
                            return;
                        }
                        ConfigWindow window = Application.OpenForms.OfType<ConfigWindow>().FirstOrDefault(f => f.Visible);
                        // A visible pnlWait means the window is still waiting on the server, so
                        // this tick does nothing and a later one tries again.
                        if (window == null || window.Controls.Find("pnlWait", true).Single().Visible)
                            return;
                        TextBox minPrice = window.Controls.Find("MinPrice", true).OfType<TextBox>().FirstOrDefault();
                        if (minPrice == null)
                        {
                            // With no MinPrice box yet, the tick clicks Add Default and stops
                            // there, leaving it to a later tick to find the box the filters bring.
                            window.Controls.Find("btnAddDefaultFilter", true).OfType<Button>().Single().PerformClick();
                            return;
                        }
                        // The timer is stopped before acting, so no later tick can press OK a
                        // second time while this one closes the window.
                        user.Stop();
                        title = window.Text;
                        tabs = string.Join(",", ((TabControl)window.Controls.Find("tabStrategies", true).Single()).TabPages.Cast<TabPage>().Select(page => page.Name));
                        // An exchange ticked by the first Configure All and unticked by the second.
                        CheckBox exchangeBox = window.Controls.Find("tabExchange", true).Single().Controls[0].Controls.OfType<CheckBox>().First();
                        // The first round (price 100) ticks the exchange and the second unticks
                        // it; its name is kept so the configs can be searched for it.
                        exchangeBox.CheckState = price == "100" ? CheckState.Checked : CheckState.Unchecked;
                        exchange = exchangeBox.Name;
                        minPrice.Text = price;
                        window.Controls.Find("btnOK", true).OfType<Button>().Single().PerformClick();
                        if (window.Visible)
                            window.Close();
                    };
                    // The timer starts before the click, because the click opens the dialogs
                    // modally and only the timer answers them; the menu item is a private field,
                    // reached through reflection.
                    user.Start();
                    ((ToolStripMenuItem)typeof(MultiStrategy).GetField("configureAllToolStripMenuItem", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form)).PerformClick();
                    user.Stop();
                    Assert.Equal("Configuring 2 strategies", title);
                    // The tab names are joined in order, so the window must show exactly these
                    // three tabs in this order.
                    Assert.Equal("tabSearch,tabWindowsSpecificFilters,tabExchange", tabs);
                    // Only strategies with a valid config are checked.
                    Assert.All(form.MultiStrategyConfiguration.Strategies.Where(s => s.ConfigValid()), s =>
                    {
                        // Matching "&MinPrice=100&" requires the price to be a whole parameter, so
                        // 1000 would not match.
                        Assert.Contains("&MinPrice=" + price + "&", s.Config);
                        // Wrapping the config in & lets the first and last parameters match too: a
                        // config "X=on" becomes "&X=on&".
                        Assert.Equal(price == "100", ("&" + s.Config + "&").Contains("&" + exchange + "=on&"));
                    });
                }
            }
        }

        // The program's connection, except that a strategy's config request returns only once its
        // reply has been handled.
        private sealed class RepliesFirst : IConnectionMaster, ISendManager
        {
            private readonly IConnectionMaster _master;
            public RepliesFirst(IConnectionMaster master) { _master = master; }

            /// <summary>
            /// Every message passes straight through except an edit_config_new that has a callback.
            /// For that message the callback is wrapped to set an event after it runs, and the
            /// calling thread blocks until the event is set.
            /// </summary>
            public void SendMessage(Dictionary<string, byte[]> message, TalkWithServer.Response response = null, bool streaming = false, object clientId = null, TalkWithServer.CancelToken token = null)
            {
                if (null == response || DataModel.FakeServer.Field(message, "command") != "edit_config_new")
                {
                    _master.SendManager.SendMessage(message, response, streaming, clientId, token);
                    return;
                }
                ManualResetEvent replied = new ManualResetEvent(false);
                _master.SendManager.SendMessage(message, (body, id) => { response(body, id); replied.Set(); }, streaming, clientId, token);
                // WaitOne's result is ignored, so after 5000 ms the call returns whether or not
                // the reply came.
                replied.WaitOne(5000);
            }
            public void CancelMessage(TalkWithServer.CancelToken token) { _master.SendManager.CancelMessage(token); }
            public bool isDemo() { return _master.SendManager.isDemo(); }
            public System.Action<string> IsTheGuiAliveAction { get { return _master.SendManager.IsTheGuiAliveAction; } set { _master.SendManager.IsTheGuiAliveAction = value; } }

            /// <summary>
            /// Returns itself, so all sends through this master go through the SendMessage above;
            /// every other manager is the wrapped master's own.
            /// </summary>
            public ISendManager SendManager { get { return this; } }
            public ILoginManager LoginManager { get { return _master.LoginManager; } }
            public PingManager PingManager { get { return _master.PingManager; } }
            public ListManager ListManager { get { return _master.ListManager; } }
            public StreamingAlertsManager StreamingAlertsManager { get { return _master.StreamingAlertsManager; } }
            public HistoryManager HistoryManager { get { return _master.HistoryManager; } }
            public TopListManager TopListManager { get { return _master.TopListManager; } }
            public OddsMakerManager OddsMakerManager { get { return _master.OddsMakerManager; } }
            public ImageCacheManager ImageCacheManager { get { return _master.ImageCacheManager; } }
            public CompanyProfileManager CompanyProfileManager { get { return _master.CompanyProfileManager; } }
            public SymbolDetailsCacheManager SymbolDetailsCacheManager { get { return _master.SymbolDetailsCacheManager; } }
            public InsidersManager InsidersManager { get { return _master.InsidersManager; } }
            public TraditionalAlertsManager TraditionalAlertsManager { get { return _master.TraditionalAlertsManager; } }
            public ConnectionBase ConnectionBase { get { return _master.ConnectionBase; } }
        }
    }
}
