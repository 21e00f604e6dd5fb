using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CyleNia.Logging;
using CyleNia.MiscSupport;
using CyleNia.ServerConnection;
using CyleNia.XML;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// The start: settings from the data folder, the connection to the data server, the login,
    /// the main window, the extensions, the window types' layout rules, the saved layout, and
    /// the layout saved again on exit.
    ///
    /// The steps that need the layout manager or the WPF login window are partial methods
    /// written in Program.Layout.cs and Program.Login.cs. Nothing here touches a WPF type, so
    /// the program starts where WPF is missing (Mono); the login window is reached only when
    /// there is no saved login or the server refuses it.
    /// </summary>
    public static partial class Program
    {
        public const string DEFAULT_LAYOUT_FILE = "DEFAULT_LAYOUT.LTI";
        /// <summary>Command-line switch naming the data folder: -data &lt;folder&gt;.</summary>
        public const string DATA_SWITCH = "-data";
        public const int DEFAULT_SERVER_PORT = 8747;

        private static IConnectionMaster _connection;
        private static MainForm _mainForm;
        private static bool _askingForLogin;
        /// <summary>A refusal not yet offered to the user: the login window waits for the main window.</summary>
        private static AccountStatus? _refusal;

        [STAThread]
        public static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string programDirectory = AppDomain.CurrentDomain.BaseDirectory;
            string dataDirectory = DataDirectoryFrom(args) ?? GuiEnvironment.DefaultDataDirectory();
            GuiEnvironment.LoadSettings(programDirectory, dataDirectory);
            TILogger.DataFolder = dataDirectory;
            TILogger.Information("Starting " + GuiEnvironment.GetProgramVersionId() + ", data folder " + dataDirectory, "Program.Main");
            OptionsV2.OptionsWorld.Apply();
            ReadMarketHours();
            ChartGlobalSettings.Initialize();
            // The embedded browser (CEF) cannot run under Mono: disabled there, every part that asks
            // BrowserManager for a browser gets none and shows its own classic form.
            BrowserManager.CefSharpDisabled = Type.GetType("Mono.Runtime") != null;
            BrowserManager.InitializeChromium();
            StartMarketData();
            ShellStep("The while-away recap", BeginWhileAway);

            using (ConnectionMaster connection = Connect())
            {
                _connection = connection;
                GuiEnvironment.AddConnectionMaster("", connection);
                connection.LoginManager.AccountStatusUpdate += OnAccountStatusUpdate;
                if (!LogInAtLaunch())
                {
                    TILogger.Information("No login to try; the program quits.", "Program.Main");
                    return 1;
                }

                _mainForm = new MainForm();
                RegisterLayouts();
                RegisterWelcomeWindows();
                ExtensionLoader.Load(Directory.GetFiles(programDirectory, "*.dll"), _mainForm);
                ShellStep("The v2 toolbar", AttachToolbar);
                string layoutFile = Path.Combine(dataDirectory, DEFAULT_LAYOUT_FILE);
                bool hasLayout = File.Exists(layoutFile);
                _mainForm.Shown += delegate
                {
                    RestoreLayout(layoutFile);
                    OfferLogin();
                    ShellStep("The first-run welcome", () => OfferFirstRun(hasLayout));
                };
                _mainForm.FormClosing += (sender, e) => OnMainFormClosing(e, layoutFile);
                Application.Run(_mainForm);
            }
            if (!BrowserManager.CefSharpDisabled)
                BrowserManager.CloseChromium();
            TILogger.Information("Stopped.", "Program.Main");
            return 0;
        }

        private static string DataDirectoryFrom(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++)
                if (string.Equals(args[i], DATA_SWITCH, StringComparison.OrdinalIgnoreCase))
                    return Path.GetFullPath(args[i + 1]);
            return null;
        }

        /// <summary>
        /// The market's hours from the market-data service, when the settings name one
        /// (MARKET_DATA/SERVICE_ENDPOINT); otherwise, or when it does not answer, the usual US
        /// hours stay.
        /// </summary>
        private static void ReadMarketHours()
        {
            if (XmlHelper.Text(XmlHelper.Node(XmlHelper.Node(GuiEnvironment.GlobalSettings, "MARKET_DATA"), "SERVICE_ENDPOINT"), "") == "")
                return;
            try
            {
                MarketHoursSettingsModel.Initialize();
            }
            catch (Exception e)
            {
                TILogger.Warning("The market hours could not be read: " + e.Message, "Program.ReadMarketHours");
            }
        }

        /// <summary>
        /// The market-data client (live prices for races, watchlists, charts and the brokers), when
        /// the app config names its server and key (MARKET_DATA: SERVER, TARGET_GROUP, API_KEY).
        /// </summary>
        private static void StartMarketData()
        {
            var marketData = XmlHelper.Node(GuiEnvironment.AppConfig, "MARKET_DATA");
            string server = XmlHelper.Property(marketData, "SERVER", "");
            string apiKey = XmlHelper.Property(marketData, "API_KEY", "");
            if (server == "" || apiKey == "")
                return;
            DalneVia.Clients.MarketData.MarketDataClient.Create(server, XmlHelper.Property(marketData, "TARGET_GROUP", ""), apiKey, 0, 0, false, false);
        }

        /// <summary>
        /// The connection to the data server named by the SERVER node of the app config
        /// (HOST and PORT).
        /// </summary>
        private static ConnectionMaster Connect()
        {
            string host = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SERVER"), "HOST", "localhost");
            int port = XmlHelper.Property(XmlHelper.Node(GuiEnvironment.AppConfig, "SERVER"), "PORT", DEFAULT_SERVER_PORT);
            TILogger.Information("Data server " + host + ":" + port, "Program.Connect");
            return new ConnectionMaster(new TcpIpConnection(host, port));
        }

        /// <summary>
        /// Hands the saved login to the connection, or asks for one when none is saved.
        /// False when there is nothing to log in with, and the program quits.
        /// </summary>
        private static bool LogInAtLaunch()
        {
            SavedLogin saved = SavedLogin.Read(GuiEnvironment.DataDirectory);
            if (null != saved && saved.CanLogIn)
            {
                _connection.LoginManager.Username = saved.UserName;
                _connection.LoginManager.Password = saved.Password;
                return true;
            }
            bool gotLogin = false;
            AskForLogin(true, false, "", ref gotLogin);
            return gotLogin;
        }

        /// <summary>
        /// The account's paid features as the server says with each status (none unless good),
        /// told to the open windows.
        /// A refused login forgets the saved password and asks again over the main window, at
        /// once when it is up, else when it is shown.
        /// </summary>
        private static void OnAccountStatusUpdate(LoginManager source, AccountStatusArgs args)
        {
            GuiEnvironment.LogMessage("Account status: " + args.accountStatus);
            LayoutManager.OddsMakerAvailable = args.oddsmakerAvailable != 0;
            LayoutManager.OddsMakerTrials = args.oddsmakerAvailable;
            GuiEnvironment.Authorizations = args.authorizations;
            if (args.accountStatus == AccountStatus.Good)
            {
                // Who is signed in, for the web services and the broker plug-ins.
                TIUserSession.UserName = source.Username;
                TIUserSession.Password = source.Password;
            }
            MainForm mainForm = _mainForm;
            bool mainFormUp = null != mainForm && !mainForm.IsDisposed && mainForm.IsHandleCreated;
            if (mainFormUp)
                mainForm.BeginInvoke((Action)TellOpenWindows);
            if (args.accountStatus != AccountStatus.BadUserName && args.accountStatus != AccountStatus.BadPassword)
                return;
            SavedLogin.Forget(GuiEnvironment.DataDirectory);
            _refusal = args.accountStatus;
            if (mainFormUp)
                mainForm.BeginInvoke((Action)OfferLogin);
        }

        /// <summary>
        /// On the main window's thread: each open window that shows or locks parts by the account
        /// looks at it again.
        /// </summary>
        private static void TellOpenWindows()
        {
            foreach (IAccountStatusChanged window in Application.OpenForms.OfType<IAccountStatusChanged>().ToList())
                window.onAccountStatusChanged();
        }

        /// <summary>
        /// On the main window's thread: the login window for the refusal not yet offered, once.
        /// </summary>
        private static void OfferLogin()
        {
            AccountStatus? refusal = _refusal;
            _refusal = null;
            if (null == refusal || _askingForLogin)
                return;
            _askingForLogin = true;
            try
            {
                bool gotLogin = false;
                AskForLogin(false, true, refusal.Value.English(), ref gotLogin);
            }
            finally
            {
                _askingForLogin = false;
            }
        }

        /// <summary>The Welcome screen's window types, by layout type; it opens them as the New menu does.</summary>
        private static readonly string[,] WelcomeWindowTypes =
        {
            { "alert", "ALERT_WINDOW_V2" }, { "toplist", "TOP_LIST_WINDOW_V2" }, { "multistrategy", "MULTI_STRATEGY_WINDOW_V2" },
            { "comparecount", "COMPARE_COUNT_WINDOW_V2" }, { "marketexplorer", "MARKET_EXPLORER_WINDOW_V2" }, { "singlestock", "SINGLE_STOCK_WINDOW_V2" },
            { "chart", "CHART_WINDOW_V2" }, { "watchlist", "WATCHLIST_WINDOW_V2" }, { "pricealerts", "PRICE_ALERTS_WINDOW_V2" },
            { "symbollists", "SYMBOL_LIST_EDITOR_WINDOW_V2" }, { "oddsmaker", "ODDSMAKER_WINDOW_V2" }, { "formula", "FORMULA_EDITOR_V2" },
            { "assistant", "AI_ASSISTANT_WINDOW_V2" }
        };

        /// <summary>A window type whose layout rule could not be registered stays off the Welcome screen.</summary>
        private static void RegisterWelcomeWindows()
        {
            for (int i = 0; i < WelcomeWindowTypes.GetLength(0); i++)
            {
                string formType = WelcomeWindowTypes[i, 1];
                if (LayoutManager.Instance().RestoreRuleTypes.Contains(formType))
                    WelcomeV2.WelcomeWindows.Register(WelcomeWindowTypes[i, 0], () => _mainForm.OpenNew(formType));
            }
        }

        /// <summary>
        /// Shows the login window. gotLogin is set when the user handed over a login; atLaunch
        /// tells whether cancelling quits the program.
        /// </summary>
        static partial void AskForLogin(bool atLaunch, bool displayError, string errorMessage, ref bool gotLogin);

        /// <summary>Every window type's RegisterLayout(), and the layout folder.</summary>
        static partial void RegisterLayouts();

        static partial void RestoreLayout(string fileName);

        static partial void SaveLayout(string fileName);
    }
}
