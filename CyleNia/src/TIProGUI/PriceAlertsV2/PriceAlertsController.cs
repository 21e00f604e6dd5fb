using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI;
using CyleNia.TIProGUI.LimitAlerts;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    /// <summary>
    /// Runs the Price Alerts v2 window: looks after the alert server and the live quotes, and hands
    /// the work to the view. The view owns the windows and the book while this keeps them fed.
    /// </summary>
    public sealed class PriceAlertsController : IDisposable
    {
        private readonly PriceAlertsV2View _view;
        private readonly IPriceAlertServer _server;
        private readonly IPriceQuoteFeed _feed;
        private readonly IPriceAlertNotifications _notifications;

        private bool _disposed;
        private bool _wasConnected;
        private bool _started;

        readonly System.Windows.Threading.DispatcherTimer _timer = new System.Windows.Threading.DispatcherTimer {
            Interval = TimeSpan.FromSeconds(1) };
        readonly HashSet<string> _followed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public PriceAlertsController(PriceAlertsV2View view, IPriceAlertServer server, IPriceQuoteFeed feed,
            IPriceAlertNotifications notifications = null)
        {
            _view = view;
            _server = server;
            _feed = feed;
            _notifications = notifications;
            _view.Notifications = notifications;
            _view.SaveRequested += OnSave;
            _view.DeleteConfirmed += OnDelete;
            _view.RearmConfirmed += OnRearm;
            _view.QuoteWanted += OnQuoteWanted;
            _server.MessageProcessed += OnMessage;
            _feed.Quote += OnQuote;
            _timer.Tick += delegate { Tick(); };
        }

        /// <summary>
        /// Raised when an alert has just fired, it passes the view's filter and it may be announced
        /// now, so the host can announce it.
        /// </summary>
        public event Action<PriceAlertRow> AlertFired;

        /// <summary>
        /// Raised when a new alert has been sent, with its after market hours choice and the strategy
        /// it was stamped with, so the host can keep them as the defaults.
        /// </summary>
        public event Action<bool, string> ChoicesMade;

        /// <summary>
        /// Raised by the Learn more button of the locked view shown to a demo login.
        /// </summary>
        public event Action LearnMore;

        /// <summary>
        /// Starts the upkeep timer and pulls the whole list once. Kept apart from the constructor so a
        /// host can build the window and not show it yet.
        /// </summary>
        public void Start()
        {
            // Start runs once; later calls do nothing, so the timer and the first resync are not
            // repeated.
            if (_started)
            {
                return;
            }
            _started = true;
            _timer.Start();
            // Tick runs before Resync so that the server hook, limit and lock state are set before
            // the first full pull.
            Tick();
            Resync(true);
        }

        /// <summary>One pass of upkeep, run by the timer and called once to start things off.</summary>
        public void Tick()
        {
            // Timer ticks queued before Dispose stopped the timer are ignored.
            if (_disposed)
            {
                return;
            }
            _server.Poll();
            _view.MaxAlerts = _server.MaxAlerts;
            // A demo login returns before ClearLocked and the connection check, so the locked view
            // stays and no reconnect resync happens while in demo.
            if (_server.IsDemo)
            {
                _view.SetStatus("");
                _view.SetLocked("Price alerts need a subscription",
                    "A demo login has no price alerts. A subscription keeps them on the server, so they follow you from window to window and tell you the moment one fires.",
                    "Learn more",
                    delegate { if (LearnMore != null) LearnMore(); });
                return;
            }
            _view.ClearLocked();
            _view.SetStatus(_server.Connected ? "Live" : "Connecting…");
            // Only the step from disconnected to connected resyncs. Without the _wasConnected
            // check, every one-second tick would pull the whole list.
            if (_server.Connected && !_wasConnected)
            {
                // Back on the server: whatever was missed while down is on it now, so pull it in.
                Resync(true);
            }
            // Updated after the check above, so the reconnect resync runs once for each time the
            // connection comes back.
            _wasConnected = _server.Connected;
        }

        private void Resync(bool quiet)
        {
            _view.Sync(_server.Alerts(), quiet);
            foreach (string symbol in _view.Book.Symbols)
            {
                Follow(symbol);
            }
        }

        /// <summary>
        /// Asks the feed for a stock the first time it is seen, and puts any quote the feed already
        /// has into the view.
        /// </summary>
        private void Follow(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
            {
                return;
            }
            // Asks the feed only once per symbol, ignoring case. A cached quote is still applied
            // on every call.
            if (_followed.Add(symbol))
            {
                _feed.Follow(symbol);
            }
            PriceQuote quote = _feed.Current(symbol);
            if (quote != null)
            {
                _view.ApplyQuote(symbol, quote);
            }
        }

        private void OnMessage(string type, string id)
        {
            if (_disposed)
            {
                return;
            }
            // Status messages, and anything that arrives before the window is started, only resync
            // quietly.
            bool quiet = type == "status" || !_started;
            _view.Sync(_server.Alerts(), quiet);
            foreach (string symbol in _view.Book.Symbols)
            {
                Follow(symbol);
            }
            if (quiet)
            {
                return;
            }
            if (type == "alert")
            {
                PriceAlertRow row = _view.Book.Find(id);
                if (row == null)
                {
                    return;
                }
                // An alert already cued as fired is not flashed again.
                if (row.Cue != "Fired")
                {
                    _view.Flash(row, true);
                }
                // Both the view's filter and the server's market hours rule must pass. Outside
                // market hours only alerts marked AfterHours are announced.
                if (_view.Filter.Matches(row) && _server.MayAnnounce(row.Alert))
                {
                    if (AlertFired != null)
                    {
                        AlertFired(row);
                    }
                }
            }
        }

        private void OnQuote(string symbol, PriceQuote quote)
        {
            if (_disposed)
            {
                return;
            }
            _view.ApplyQuote(symbol, quote);
        }

        /// <summary>
        /// Offers the view the feed's current quote for a stock, when the feed has one on hand,
        /// following the stock first if it is new.
        /// </summary>
        private void OnQuoteWanted(string symbol)
        {
            if (_disposed || string.IsNullOrEmpty(symbol))
            {
                return;
            }
            // Same once-only follow as Follow, but the quote is offered to the view, not applied.
            if (_followed.Add(symbol))
            {
                _feed.Follow(symbol);
            }
            PriceQuote quote = _feed.Current(symbol);
            if (quote != null)
            {
                _view.OfferQuote(symbol, quote);
            }
        }

        private void OnSave(PriceAlertSave save)
        {
            if (!_server.Connected)
            {
                _view.FailSave(save,
                    "The alert could not be sent: there is no connection to the alert server yet. Try again in a moment.");
                return;
            }
            // Only new alerts count against the limit; edits are sent even when the list is full.
            if (save.IsNew && _server.Alerts().Count >= _server.MaxAlerts)
            {
                // At the limit: ask before deleting the oldest alert to make room for the new one.
                LimitAlert left = _server.OldestAlert();
                _view.ConfirmMakeRoom(
                    left == null ? "" : Describe(left),
                    delegate
                    {
                        if (left != null)
                        {
                            // The delete is sent before the new alert, so the server has room for
                            // it by the time the new alert arrives.
                            _server.Delete(left.Id);
                        }
                        Send(save);
                    });
                return;
            }
            Send(save);
        }

        private void Send(PriceAlertSave save)
        {
            try
            {
                // A save with no draft sends a null choice, which SendAlert turns into a default
                // choice.
                SendAlert(save.Alert, save.Draft == null ? null : save.Draft.Notify);
                if (save.IsNew)
                {
                    // What was picked for this one becomes the starting point for the next one.
                    _view.DefaultAfterHours = save.Draft.AfterHours;
                    _view.DefaultStrategy = save.Draft.Strategy ?? "";
                    if (ChoicesMade != null)
                    {
                        ChoicesMade(save.Draft.AfterHours, save.Draft.Strategy ?? "");
                    }
                }
                // Follows the symbol of a saved alert right away, so its price can show before the
                // next resync.
                Follow(save.Alert.Symbol);
                _view.CompleteSave(save);
            }
            catch (Exception e)
            {
                _view.FailSave(save, "The alert could not be sent: " + e.Message);
            }
        }

        /// <summary>
        /// Sends an alert through the notification layer, with its notification choice or a default
        /// one, or straight to the server when there is no notification layer.
        /// </summary>
        private void SendAlert(LimitAlert alert, PriceAlertNotifyChoice choice)
        {
            if (_notifications == null)
            {
                _server.Send(alert);
                return;
            }
            _notifications.Send(alert, choice ?? new PriceAlertNotifyChoice());
        }

        private void OnDelete(IList<PriceAlertRow> rows)
        {
            if (_disposed)
            {
                return;
            }
            try
            {
                // The first failed delete stops the loop, so the rows before it are deleted and
                // the rest are not.
                foreach (PriceAlertRow row in rows)
                {
                    _server.Delete(row.Id);
                }
                _view.ShowToast(rows.Count == 1
                    ? "Deleting the price alert…"
                    : "Deleting " + rows.Count + " price alerts…");
            }
            catch (Exception e)
            {
                _view.ShowToast("Could not delete: " + e.Message);
            }
        }

        private void OnRearm(IList<PriceAlertRow> rows, RearmExpiry expiry)
        {
            if (_disposed)
            {
                return;
            }
            if (!_server.Connected)
            {
                _view.ShowToast("Could not put the alerts back to work: there is no connection to the alert server yet.");
                return;
            }
            try
            {
                // Now and the close are read once, so every rearmed alert in one batch gets the
                // same expiry times.
                DateTime now = PriceAlertDraft.Clock();
                DateTime close = PriceAlertDraft.MarketCloseToday();
                int done = 0;
                // Rows that cannot be rearmed are skipped silently, so the count in the toast can
                // be smaller than the selection, and can be zero.
                foreach (PriceAlertRow row in rows.Where(PriceAlertRearm.CanRearm))
                {
                    SendAlert(PriceAlertRearm.Build(row.Alert, expiry, now, close),
                        _notifications == null ? null : _notifications.ChoiceFor(row.Id));
                    done++;
                }
                _view.ShowToast(done == 1
                    ? "Put the alert back to work"
                    : "Put " + done + " alerts back to work");
            }
            catch (Exception e)
            {
                _view.ShowToast("Could not put the alerts back to work: " + e.Message);
            }
        }

        public static string Describe(LimitAlert alert)
        {
            // For example, symbol "X", a long alert and price 12.5 give "X " + lower-cased
            // direction + " $" + the formatted price.
            return alert.Symbol + " " +
                PriceAlertText.Direction(alert.IsLong).ToLowerInvariant() + " $" + PriceAlertText.Price(alert.Price);
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _timer.Stop();
            // Clears the view's notifications only if they are still the ones this controller set,
            // so a layer put there by someone else is left alone.
            if (ReferenceEquals(_view.Notifications, _notifications))
            {
                _view.Notifications = null;
            }
            _view.SaveRequested -= OnSave;
            _view.DeleteConfirmed -= OnDelete;
            _view.RearmConfirmed -= OnRearm;
            _view.QuoteWanted -= OnQuoteWanted;
            _server.MessageProcessed -= OnMessage;
            _feed.Quote -= OnQuote;
        }
    }

    /// <summary>
    /// The alert server as the rest of the GUI already runs it: the shared limit alerts manager and
    /// its list of alerts.
    /// </summary>
    public sealed class GuiPriceAlertServer : IPriceAlertServer, IDisposable
    {
        private readonly IConnectionMaster _connectionMaster;
        private LimitAlertsManager _hooked;

        public GuiPriceAlertServer(IConnectionMaster connectionMaster)
        {
            _connectionMaster = connectionMaster;
            // Hooks the manager that exists at construction, if any; a manager that shows up later
            // is picked up by the controller's ticks.
            Poll();
        }

        public event Action<string, string> MessageProcessed;

        public bool Connected
        {
            // Connected only means the shared manager exists, and Send and Delete throw when it is
            // missing.
            get { return GuiEnvironment.LimitAlertsMessageManager != null; }
        }
        public bool IsDemo
        {
            get { return _connectionMaster != null && _connectionMaster.LoginManager != null && _connectionMaster.LoginManager.IsDemo; }
        }
        public int MaxAlerts
        {
            get { return GuiEnvironment.MaxLimitAlerts; }
        }

        public IList<LimitAlert> Alerts()
        {
            return GuiEnvironment.LimitAlerts.ToList();
        }

        public LimitAlert OldestAlert()
        {
            GuiEnvironment.UpdateOldestLimitAlertForDeletion();
            LimitAlert left = GuiEnvironment.oldestLimitAlertForDeletion;
            // An oldest alert with no id cannot be deleted, so it is treated as none.
            return left != null && !string.IsNullOrEmpty(left.Id) ? left : null;
        }

        public bool MayAnnounce(LimitAlert alert)
        {
            DateTime now = ServerFormats.Now;
            // Both ends of the window are exclusive: a quote stamped exactly at open or close
            // counts as outside market hours.
            return (now > GuiEnvironment.GetMarketOpenLocalTime() && now < GuiEnvironment.GetMarketCloseLocalTime())
                || alert.AfterHours;
        }

        public void Send(LimitAlert alert)
        {
            LimitAlertsManager manager = GuiEnvironment.LimitAlertsMessageManager;
            if (manager == null)
            {
                throw new InvalidOperationException("there is no connection to the alert server");
            }
            manager.CreateNewLimitAlert(alert);
        }

        public void Delete(string id)
        {
            LimitAlertsManager manager = GuiEnvironment.LimitAlertsMessageManager;
            if (manager == null)
            {
                throw new InvalidOperationException("there is no connection to the alert server");
            }
            manager.DeleteAlert(id);
        }

        public void Poll()
        {
            LimitAlertsManager manager = GuiEnvironment.LimitAlertsMessageManager;
            // Runs every tick, so it only rehooks when the shared manager object changes; a
            // replaced manager gets its handler moved over and never gets a second subscription.
            if (ReferenceEquals(manager, _hooked))
            {
                return;
            }
            if (_hooked != null)
            {
                _hooked.MessageProcessed -= OnProcessed;
            }
            _hooked = manager;
            if (_hooked != null)
            {
                _hooked.MessageProcessed += OnProcessed;
            }
        }

        private void OnProcessed(string type, System.Xml.XmlNode message)
        {
            var handler = MessageProcessed;
            if (handler != null)
            {
                // A missing type or message becomes an empty string, so handlers never get null.
                handler(type ?? "", message == null ? "" : CyleNia.XML.XmlHelper.Property(message, "ID", ""));
            }
        }

        public void Dispose()
        {
            if (_hooked != null)
            {
                _hooked.MessageProcessed -= OnProcessed;
            }
            _hooked = null;
        }
    }

    /// <summary>
    /// Prices for the watch list, from the same cached feed the rest of the screen uses. It starts
    /// cold, so a symbol gets a request and then shows up on a later pass.
    /// </summary>
    public sealed class GuiQuoteFeed : IPriceQuoteFeed, IDisposable
    {
        public GuiQuoteFeed()
        {
            QuoteFeedManager feed = GuiEnvironment.QuoteFeedManager;
            if (feed != null)
            {
                feed.QuoteFeedDataReceived += OnData;
            }
        }

        public event Action<string, PriceQuote> Quote;

        public void Follow(string symbol)
        {
            QuoteFeedManager feed = GuiEnvironment.QuoteFeedManager;
            if (feed != null)
            {
                feed.AddQuoteFeed(symbol);
            }
        }

        public PriceQuote Current(string symbol)
        {
            QuoteFeedManager feed = GuiEnvironment.QuoteFeedManager;
            // Null when there is no feed manager or no cached row yet; the feed starts cold.
            RowData row = feed == null ? null : feed.GetCurrentValues(symbol);
            return row == null ? null : Convert(row);
        }

        public static PriceQuote Convert(RowData data)
        {
            // The price and company name with their usual fallbacks, and the intraday change fields.
            return new PriceQuote
            {
                Price = CyleNia.ZenbeLio.CommonAlertFields.GetPrice(data, 0),
                Company = CyleNia.ZenbeLio.CommonAlertFields.GetCompanyName(data, ""),
                ChangeDollars = data.GetAsDouble("c_FCD"),
                ChangePercent = data.GetAsDouble("c_FCP"),
                RelativeVolume = data.GetAsDouble("c_RV"),
                Volatility = data.GetAsDouble("c_VWV"),
                TodayVolume = data.GetAsInt("c_TV")
            };
        }

        void OnData(string symbol, RowData data)
        {
            var handler = Quote;
            if (handler != null)
            {
                handler(symbol, Convert(data));
            }
        }

        public void Dispose()
        {
            QuoteFeedManager feed = GuiEnvironment.QuoteFeedManager;
            if (feed != null)
            {
                feed.QuoteFeedDataReceived -= OnData;
            }
        }
    }

    /// <summary>
    /// Helpers for the response when an alert fires: whether the window pops up, how that choice is
    /// kept in the settings, and how the window is brought forward.
    /// </summary>
    public static class PriceAlertsPopUp
    {
        /// <summary>
        /// The XML key that records whether the window's response was ever chosen.
        /// </summary>
        public const string ChosenKey = "SHOW_WINDOW_CHOSEN";

        /// <summary>
        /// The response a blank host starts with, for the callers that have no settings to seed one
        /// from.
        /// </summary>
        public static Actions NewActions(System.Windows.Forms.Form owner)
        {
            // Both flags start on, so a host with no saved settings shows the window when an alert
            // fires.
            return new Actions(owner) { HideShowAlert = true, ShowWindow = true };
        }

        /// <summary>
        /// Reads the response back. When it was never chosen, the window is shown as before.
        /// </summary>
        public static bool Load(Actions actions, System.Xml.XmlNode description)
        {
            actions.Load(description);
            bool chosen = CyleNia.XML.XmlHelper.Property(description, ChosenKey, false);
            // The window is forced to show only when no choice was ever recorded, so a saved
            // "don't show" is kept only once the chosen key exists.
            if (!chosen)
            {
                actions.ShowWindow = true;
            }
            return chosen;
        }

        /// <summary>
        /// Saves the response. When it was chosen the chosen key is written too; otherwise the
        /// window is saved as not shown and the response is left as it was.
        /// </summary>
        public static void Save(Actions actions, System.Xml.XmlNode description, bool chosen)
        {
            if (chosen)
            {
                actions.Save(description);
                CyleNia.XML.XmlHelper.SetProperty(description, ChosenKey, true);
                return;
            }
            bool front = actions.ShowWindow;
            actions.ShowWindow = false;
            // ShowWindow is put back even if saving throws, so an unchosen response saves the
            // window as not shown without changing the live setting.
            try { actions.Save(description); } finally { actions.ShowWindow = front; }
        }

        /// <summary>
        /// Whether a fired alert brings the window forward: when it is docked, or when popping up is
        /// turned on.
        /// </summary>
        public static bool ComesForward(bool docked, bool popUp)
        {
            // A docked window always comes forward, whatever the pop up setting says.
            return docked || popUp;
        }

        /// <summary>
        /// Brings a window back from being minimised, shows it and puts it in front.
        /// </summary>
        public static void ComeForward(System.Windows.Forms.Form window)
        {
            if (window == null || window.IsDisposed)
            {
                return;
            }
            // Restores a minimised window first, since showing it while minimised would leave it
            // hidden.
            if (window.WindowState == System.Windows.Forms.FormWindowState.Minimized)
            {
                window.WindowState = System.Windows.Forms.FormWindowState.Normal;
            }
            window.Visible = true;
            window.Show();
            window.BringToFront();
        }

        /// <summary>
        /// The idle state's line about what happens when an alert fires, which depends on whether
        /// the window is docked.
        /// </summary>
        public static string IdleSummary(bool docked)
        {
            return docked
                ? "Play a sound or the spoken alert when an alert fires"
                : "Play a sound or voice, or pop this window up, when an alert fires";
        }
    }
}
