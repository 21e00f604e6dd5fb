using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChannelBarV2;
using CyleNia.TIProGUI.DockV2;
using CyleNia.TIProGUI.EndOfDayV2;
using CyleNia.TIProGUI.EocV2;
using CyleNia.TIProGUI.ExitDialogV2;
using CyleNia.TIProGUI.FirstRunV2;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.LayoutConversion;
using CyleNia.TIProGUI.PerformanceMonitorV2;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.TIProGUI.TopListV2;
using CyleNia.TIProGUI.WelcomeV2;
using CyleNia.XML;
using CyleNia.ZenbeLio.Configuration;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The v2 shell's steps in the start: the day's streak and the while-away clock, the v2
    /// parts' hooks (the Welcome screen, the dock's Add menu, the layout conversion card, the
    /// performance monitor, the end-of-day card), the toolbar laid over the main window when the
    /// choice says so, the first-run welcome, the while-away recap and the streak greeting, and
    /// the exit card when the main window closes. They are WPF, so each is kept in a method of its own that is only compiled
    /// when it runs; where WPF is missing (Mono) the step is logged and left out.
    /// </summary>
    public static partial class Program
    {
        private static void ShellStep(string name, Action step)
        {
            try
            {
                step();
            }
            catch (Exception e)
            {
                TILogger.Warning(name + " left out: " + e.Message, "Program.Shell");
            }
        }

        /// <summary>
        /// Counts today in the streak of days the program was opened (the exit card's streak, and
        /// whether this is the day's first run), and stamps the clock the while-away recap
        /// measures from, early in the start.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BeginWhileAway()
        {
            DayStreak.RecordToday();
            WhileAwayRecap.Begin(GuiEnvironment.DataDirectory);
        }

        /// <summary>
        /// Once the main window and the extensions are there: the v2 parts' hooks, each a step of
        /// its own, then the toolbar.
        /// </summary>
        private static void AttachToolbar()
        {
            ShellStep("The Welcome screen's host hooks", SetWelcomeHooks);
            ShellStep("The v2 dock's Add menu", FillDockAddMenu);
            ShellStep("The layout conversion card", () => LayoutV2Option.Converted += OnLayoutConverted);
            ShellStep("The performance monitor", () => PerformanceMonitorService.Start(_connection));
            ShellStep("The end-of-day card", StartEndOfDay);
            ShellStep("The v2 toolbar", AttachToolbarOverMenuBar);
        }

        /// <summary>
        /// The toolbar over the menu bar: the environment, then the TOOLBAR_V2 node of the
        /// configuration, then the choice saved from the Tools menu decide (ToolbarV2Host.Attach).
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AttachToolbarOverMenuBar()
        {
            System.Xml.XmlNode startup = XmlHelper.Node(GuiEnvironment.XmlConfig, "TOOLBAR_V2").FirstOrDefault();
            ToolbarV2Host.Attach(_mainForm, _mainForm.MenuStrip, _mainForm.ToolsMenu, new UserToolbarChoice(), ToolbarStartup.From(startup));
        }

        /// <summary>
        /// The first-run welcome, for a user with no first-run record yet, its steps opening the
        /// program's own windows; then, once the layout is open, the while-away recap, the day's
        /// streak greeting and the end-of-day card's morning list.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void OfferFirstRun(bool hasLayout)
        {
            FirstRunHost host = new FirstRunHost
            {
                Owner = _mainForm, Connection = _connection, DataDirectory = GuiEnvironment.DataDirectory,
                OpenHollySignals = () => _mainForm.OpenNew("AI_TRADES_WINDOW_V2"),
                OpenAssistant = () => _mainForm.OpenNew("AI_ASSISTANT_WINDOW_V2"),
                OpenIdeaSurfing = () => SurfWindowCard.OpenIdeaSurfing(_mainForm),
                OpenChannelBar = () => ChannelBarWindowV2.Open()
            };
            FirstRunFlow.Offer(host, hasLayout, true);
            ShellStep("The while-away recap", () => WhileAwayRecap.ShowOnce(host));
            ShellStep("The streak greeting", ShowStreakGreeting);
            ShellStep("The end-of-day card", () => EndOfDay.Instance?.LayoutOpened());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ShowStreakGreeting()
        {
            StreakGreetingWindow.ShowOnce(_mainForm);
        }

        /// <summary>
        /// The Welcome screen's buttons: a configure button opens the program's config window on
        /// the named config, then the window of that kind; Load from Cloud is the File menu's.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SetWelcomeHooks()
        {
            WelcomeWindowV2.ConfigureAndOpen = ConfigureAndOpen;
            WelcomeWindowV2.HostCommand = command => { if (command == "load-cloud") _mainForm.LoadFromCloud(); };
            WelcomeWindowV2.HostCommandAvailable = command => command == "load-cloud";
        }

        private static void ConfigureAndOpen(ConfigurationType kind, string config)
        {
            ConfigWindowWrapper window = ConfigWindowWrapper.DefaultFactory(kind, _connection);
            window.InitialConfig = config;
            window.ShowIt();
            if (window.Canceled)
                return;
            string made = window.Strategy.MakeConfigString();
            if (kind == ConfigurationType.TOP_LIST)
                new TopListWindowV2(_connection, made).Show();
            else
                new AlertWindowV2(_connection, made).Show();
        }

        /// <summary>
        /// The v2 dock's Add menu: the confirmed Premium RBI and GBI windows and the channel bar,
        /// each added to the dock it was asked from.
        /// </summary>
        private static void FillDockAddMenu()
        {
            EocMenu.RegisterInDockMenu(kind => dock => AddToDock(new EocWindowV2(_connection, kind), dock));
            DockAddMenu.AddChannelBar = dock => AddToDock(new ChannelBarWindowV2(), dock);
        }

        private static void AddToDock(Form window, MainDockForm dock)
        {
            LayoutManager.Instance().DockPanelFormFocused = dock;
            LayoutManager.AddFormToDockPanelForm(window, window.Text, dock.Name, dock.Text, "");
        }

        /// <summary>A layout converted to v2 shows its report, unless the card was told not to show again.</summary>
        private static void OnLayoutConverted(LayoutConversionReport report)
        {
            if (GuiEnvironment.ShowLayoutConversionSummary)
                LayoutConversionCardWindow.ShowReport(report, _mainForm);
        }

        /// <summary>
        /// The end-of-day mover card: from the day the data folder was made, it watches for the
        /// close; a symbol tagged on it opens as a top list on a later day.
        /// </summary>
        private static void StartEndOfDay()
        {
            new EndOfDay(_connection, _mainForm, config => new TopListWindowV2(_connection, config).Show())
                .Start(Directory.GetCreationTime(GuiEnvironment.DataDirectory));
        }

        /// <summary>
        /// The exit card: Yes saves the layout for next time, No keeps the one saved before,
        /// Cancel keeps the program open.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static DialogResult AskOnExit()
        {
            return ExitDialogWindow.Ask(_mainForm);
        }

        /// <summary>
        /// On closing the main window: the exit card's answer, or, where the card cannot be
        /// shown, the layout is saved.
        /// </summary>
        private static void OnMainFormClosing(FormClosingEventArgs e, string layoutFile)
        {
            DialogResult answer = DialogResult.Yes;
            ShellStep("The exit card", () => answer = AskOnExit());
            if (answer == DialogResult.Cancel)
                e.Cancel = true;
            else if (answer == DialogResult.Yes)
                SaveLayout(layoutFile);
        }
    }
}
