/*
 * Watches the end of the trading day on a one-minute timer and shows the day's biggest mover as a
 * card. Each tick first checks whether a saved profile is due to open. If a card may be offered,
 * the tick then starts an EodMoverFinder for today's market date, with a limited number of tries.
 * Once a mover for today is held and it is time, the tick shows the card. The card's callbacks
 * record use cases, and for premium users they save a profile that a later tick or LayoutOpened
 * opens as a list. _cardUp is shared by Tick, OnClosing and Preview so that only one card is up at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.Journey;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.EndOfDayV2
{
    /// <summary>
    /// The watch over the end of the day.
    ///
    /// After the close, the app finds the day's biggest mover and shows it as a
    /// card, counting what people do with it. A symbol tagged from the card is
    /// opened as a list on a later day.
    /// </summary>
    public sealed class EndOfDay
    {
        /// <summary>
        /// Set by the constructor, so it holds the instance built last.
        /// </summary>
        public static EndOfDay Instance { get; private set; }

        /// <summary>The card was shown.</summary>
        public static readonly string UseShown = JourneyUseCase.Name(JourneyKind.Card, "EodMover", JourneyEvent.Shown);

        /// <summary>Somebody tagged the symbol on the card.</summary>
        public static readonly string UseTagged = JourneyUseCase.Name(JourneyKind.Card, "EodMover", JourneyEvent.Clicked);

        /// <summary>Somebody dismissed the card.</summary>
        public static readonly string UseDismissed = JourneyUseCase.Name(JourneyKind.Card, "EodMover", JourneyEvent.Dismissed);

        /// <summary>Somebody opened the pricing page from the card.</summary>
        public static readonly string UseUpgradeClicked = JourneyUseCase.Name(JourneyKind.Card, "EodMoverUpgrade", JourneyEvent.Clicked);

        /// <summary>The list for a symbol tagged on an earlier day was opened.</summary>
        public static readonly string UseOpenedNextDay = JourneyUseCase.Name(JourneyKind.Msg, "SltMorning", JourneyEvent.Shown);

        /// <summary>
        /// At most this many finder runs per market date.
        /// </summary>
        private const int MostTries = 3;
        /// <summary>
        /// Wait between tries, measured on the local clock. For example, with a first try at 16:05,
        /// the second comes no earlier than 16:15 and the third no earlier than 16:25, and then no
        /// more that day.
        /// </summary>
        private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(10);

        private readonly IConnectionMaster _connection;
        private readonly Control _owner;
        private readonly Action<string> _openTopList;
        /// <summary>
        /// Fires every 60,000 ms, but only after Start.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 1000 * 60 };

        /// <summary>
        /// Not null while a gather runs, which stops Gather from starting a second one.
        /// </summary>
        private EodMoverFinder _finder;
        /// <summary>
        /// The last mover found. It is kept across days, so callers compare its SessionDay with the
        /// current date before using it.
        /// </summary>
        private EodMover _ready;
        /// <summary>
        /// The market date that _tries counts for. A new date resets the count.
        /// </summary>
        private DateTime? _triedDay;
        private int _tries;
        private DateTime _lastTry;
        /// <summary>
        /// True from ShowCard until the card window closes.
        /// </summary>
        private bool _cardUp;
        /// <summary>
        /// Set once the morning list has been asked for, so it is asked for at most once per
        /// instance.
        /// </summary>
        private bool _morningAsked;

        /// <param name="openTopList">Opens a top list from its config.</param>
        public EndOfDay(IConnectionMaster connection, Control owner, Action<string> openTopList)
        {
            _connection = connection;
            _owner = owner;
            _openTopList = openTopList;
            _timer.Tick += (s, e) => Tick();
            Instance = this;
        }

        /// <summary>
        /// Records the first day seen and starts watching.
        /// </summary>
        public void Start(DateTime? dataFolderMade)
        {
            // Done before the timer starts so that Offer can already see a first-seen day.
            EodStore.RecordFirstSeen(DateTime.Today, dataFolderMade);
            _timer.Start();
        }

        /// <summary>
        /// The main layout has just opened. If a profile was asked for and is now
        /// due, the app opens it.
        /// </summary>
        public void LayoutOpened()
        {
            Safely("LayoutOpened", OpenMorningListIfDue);
        }

        /// <summary>Whether the person is premium, by the same answer as Odds Maker.</summary>
        public bool IsPremium
        {
            get { return EodRules.IsPremium(LayoutManager.OddsMakerAvailable, LayoutManager.OddsMakerTrials); }
        }

        private TopListLastClose.Calendar Calendar => TopListLastClose.Calendar.Application();

        private bool Offer(DateTime now)
        {
            // Whether a card may be offered now, given the setting, the first day seen and the day
            // last shown.
            return EodRules.ShouldOffer(now, Calendar, EodStore.Enabled, EodStore.FirstSeen, EodStore.LastShown);
        }

        private void Tick()
        {
            Safely("Tick", () =>
            {
                // Runs on every tick, even when no card may be offered.
                OpenMorningListIfDue();

                var now = GuiEnvironment.GetNowInMarketTimeZone();
                if (!Offer(now))
                    return;

                // The card needs a mover for today's market date. Gathering ends this tick, so the
                // card can show on a later tick at the soonest.
                if (_ready == null || _ready.SessionDay != now.Date)
                {
                    Gather(now);
                    return;
                }

                if (EodRules.TimeForOpenCard(now, Calendar) && !_cardUp)
                {
                    var form = _owner as Form;
                    // No card while the window is minimized.
                    if (form == null || form.WindowState != FormWindowState.Minimized)
                        ShowCard(_ready, IsPremium, false, true);
                }
            });
        }

        private void Gather(DateTime now)
        {
            // Only one finder at a time, and none without a login manager.
            if (_finder != null || _connection?.LoginManager == null)
                return;

            if (_triedDay != now.Date)
            {
                _triedDay = now.Date;
                _tries = 0;
            }
            // A try is refused once three are spent, or when a later try comes under ten minutes
            // after the last.
            if (_tries >= MostTries || (_tries > 0 && DateTime.Now - _lastTry < RetryAfter))
                return;

            // The try is counted before the finder starts, so a run that finds nothing still uses
            // one up.
            _tries++;
            _lastTry = DateTime.Now;
            // A null mover keeps the old _ready, so later ticks try again within the limits.
            _finder = new EodMoverFinder(_connection, _owner, mover =>
            {
                _finder = null;
                if (mover != null)
                    _ready = mover;
            });
            _finder.Start();
        }

        /// <summary>The window is closing. One last card, if there is a day to show.</summary>
        public void OnClosing(IWin32Window owner)
        {
            Safely("OnClosing", () =>
            {
                // Stops any gather in progress as the window closes.
                _finder?.Dispose();
                _finder = null;

                var now = GuiEnvironment.GetNowInMarketTimeZone();
                // The last card only comes for today's mover, with no card already up and offering
                // allowed.
                if (_cardUp || _ready == null || _ready.SessionDay != now.Date || !Offer(now))
                    return;
                // closing=true makes ShowCard open the card as a modal dialog on the given owner.
                ShowCard(_ready, IsPremium, true, true, owner);
            });
        }

        /// <summary>
        /// Shows the card for the last close regardless of the time. Use is counted
        /// only when premium is not forced.
        /// </summary>
        public void Preview(bool? forcePremium)
        {
            Safely("Preview", () =>
            {
                // No second preview while a card is up or a preview finder is running.
                if (_cardUp || _previewFinder != null)
                    return;

                var now = GuiEnvironment.GetNowInMarketTimeZone();
                bool premium = forcePremium ?? IsPremium;
                // Use is counted only when premium comes from IsPremium.
                bool record = forcePremium == null;
                // The day of the last close, or MinValue when there is none. A held mover is
                // reused only when its day matches.
                var day = TopListLastClose.LastClose(now, Calendar)?.Date ?? DateTime.MinValue;

                if (_ready != null && _ready.SessionDay == day)
                {
                    ShowCard(_ready, premium, false, record);
                    return;
                }
                // Kept apart from _finder, so a preview can run alongside a gather.
                _previewFinder = new EodMoverFinder(_connection, _owner, mover =>
                {
                    _previewFinder = null;
                    if (mover == null)
                        EodNote.ShowNote(_owner, "Today's biggest mover",
                            "It isn't ready yet. Try again in a minute.");
                    else
                    {
                        // Kept, so ticks for the same day reuse it without gathering.
                        _ready = mover;
                        ShowCard(mover, premium, false, record);
                    }
                });
                _previewFinder.Start();
            });
        }

        private EodMoverFinder _previewFinder;

        private void ShowCard(EodMover mover, bool premium, bool closing, bool record,
            IWin32Window modalOwner = null)
        {
            _cardUp = true;
            var now = GuiEnvironment.GetNowInMarketTimeZone().Date;
            // A card counts as shown today only when use is being recorded and the mover is
            // today's.
            if (record && mover.SessionDay == now)
                EodStore.MarkShown(now);

            // Every use case goes through here, so a preview with forced premium sends nothing.
            Action<string> use = name =>
            {
                if (record)
                    GuiEnvironment.RecordUseCase(name, _connection.SendManager);
            };
            use(UseShown);
            SupportUploadLogger.Log("EndOfDay - the card for " + mover.Symbol
                + " (" + (premium ? "Premium" : "Standard") + (closing ? ", closing" : "") + ")");

            var card = new EodCardWindow(mover, premium, closing);
            card.Tagged = () =>
            {
                use(UseTagged);
                // Only premium saves a profile. A new one replaces any profile saved earlier.
                if (premium)
                    EodStore.Profile = new EodProfile
                    {
                        Symbol = mover.Symbol,
                        Day = EodStore.FormatDay(mover.SessionDay),
                        Config = mover.ProfileConfig,
                        Found = mover.LookAlikes.Count
                    };
            };
            card.Dismissed = () => use(UseDismissed);
            card.UpgradeClicked = () =>
            {
                use(UseUpgradeClicked);
                try { System.Diagnostics.Process.Start(GuiEnvironment.PricingLink); }
                catch (Exception error) { SupportUploadLogger.LogError("EndOfDay - the upgrade page could not be opened", error); }
            };
            // Opening the list straight away is offered only on a premium card that is not the
            // closing one.
            if (premium && !closing)
                card.OpenNow = () =>
                {
                    var pending = EodStore.Profile;
                    // Marks the saved profile opened when it is for this symbol, so the morning
                    // check will not open it again.
                    if (pending != null && pending.Symbol == mover.Symbol)
                    {
                        pending.Opened = true;
                        EodStore.Profile = pending;
                    }
                    _openTopList?.Invoke(mover.ProfileConfig);
                };
            // Frees the guard so a later card can show.
            card.Closed += (s, e) => _cardUp = false;

            if (closing)
                ModernWindowHost.ShowDialog(card, modalOwner ?? _owner);
            else
                ModernWindowHost.Show(card, _owner);
        }

        /// <summary>
        /// Once the saved profile is due, opens its list, then asks for a live copy of
        /// 25 rows and shows a note with how many other symbols it found, or with none
        /// if no answer comes within ten seconds.
        /// </summary>
        private void OpenMorningListIfDue()
        {
            if (_morningAsked)
                return;
            var profile = EodStore.Profile;
            if (profile == null || profile.Opened || string.IsNullOrEmpty(profile.Config))
                return;

            var day = EodStore.ParseDay(profile.Day);
            if (day == null || !EodRules.MorningListDue(day.Value, GuiEnvironment.GetNowInMarketTimeZone(), Calendar))
                return;

            if (!IsPremium || _connection?.TopListManager == null)
                return;

            // The flags are set and saved before the list opens, so a failure further on does not
            // reopen it on every tick.
            _morningAsked = true;
            profile.Opened = true;
            EodStore.Profile = profile;

            _openTopList?.Invoke(profile.Config);
            GuiEnvironment.RecordUseCase(UseOpenedNextDay, _connection.SendManager);

            // A separate live-market-hours copy of the config, limited to 25 rows, used only to
            // count symbols.
            var live = _connection.TopListManager.GetTopList(
                new TopListTimeFrame { Kind = TimeFrameKind.LiveMarketHours, Count = 25 }.ApplyTo(profile.Config), false);
            // Whichever comes first, data or the ten-second wait, shows the note. Later calls do
            // nothing.
            bool answered = false;
            var wait = new Timer { Interval = 10_000 };
            Action<int> note = count =>
            {
                if (answered)
                    return;
                answered = true;
                wait.Stop();
                wait.Dispose();
                // Stops the live list and disposes the timer once the note is decided.
                live.Stop();
                var today = GuiEnvironment.GetNowInMarketTimeZone().Date;
                EodNote.ShowNote(_owner, EodRules.ProfileName(profile.Symbol) + " is ready",
                    EodRules.MorningLine(count, profile.Symbol, day.Value, today, Calendar));
            };
            // Rows are handled on the owner's thread. Null rows count as empty, and the count is
            // what EodRules.Others returns for the row symbols and the profile's symbol.
            live.TopListData += (rows, start, end, sender) =>
                MiscHelper.BeginInvokeIfRequired(_owner, new MethodInvoker(() => Safely("morning list",
                    () => note(EodRules.Others((rows ?? new List<RowData>()).Select(r => CommonAlertFields.GetSymbol(r, "")), profile.Symbol).Count))));
            // With no data after ten seconds, the note shows zero.
            wait.Tick += (s, e) => Safely("morning list", () => note(0));
            wait.Start();
            live.Start();
        }

        private static void Safely(string what, Action action)
        {
            // Any error is logged under "EndOfDay." plus the name and goes no further.
            try { action(); }
            catch (Exception error) { SupportUploadLogger.LogError("EndOfDay." + what, error); }
        }
    }
}
