/*
 * Builds the whole visual tree of ModernConfigView in code. InitializeComponent assembles a
 * header, a body with a navigation column and a page area, and a footer, and calls one Build
 * method per page. Each Build method creates its controls, attaches their handlers, stores the
 * controls needed later in the internal fields above, and returns the page root. Fill, Across,
 * Rows and Columns place children into panels; Press, Choice and Typed create controls already
 * wired to a handler; ClickTemplate makes item templates that hand the bound item to a click
 * handler. The fields stay null until InitializeComponent has run, and no text or checked state is
 * set during construction, so none of the handlers fires while the tree is built.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.ModernConfig
{
    public partial class ModernConfigView : UserControl
    {
        // ============================================================
        //  Header and navigation
        // ============================================================
        internal Button btnAsk;
        internal TextBlock txtTitle;
        internal TextBlock txtSubtitle;
        /// <summary>
        /// Sits in the Auto-width first column of the body, so its width follows its content; no
        /// children are added to it here.
        /// </summary>
        internal StackPanel navPanel;

        // ============================================================
        //  Strategies page
        // ============================================================
        internal Grid pageStrategies;
        internal TextBlock txtStrategiesTitle;
        internal TextBlock txtStrategiesHint;
        internal TextBox searchStrategies;
        internal Border searchCard;
        /// <summary>
        /// An empty StackPanel at the top of searchCard.
        /// </summary>
        internal StackPanel searchCardLines;
        internal TextBlock searchCardNote;
        internal Grid searchNamePanel;
        internal TextBlock lblSearchName;
        internal TextBox txtSearchName;
        internal TextBlock txtSearchNameHint;
        internal Button btnUseSearch;
        internal Button btnSearchAsk;
        internal Border launchPreview;
        internal TextBox txtLaunchName;
        internal TextBlock txtLaunchWhat;
        internal TextBlock txtLaunchStatus;
        internal TextBlock lblLaunchRows;
        internal ItemsControl launchRows;
        internal TextBlock lblStrategies;
        internal ScrollViewer channelScroll;
        internal TextBlock txtNoChannels;
        internal ItemsControl channelShelves;

        // ============================================================
        //  Alerts page
        // ============================================================
        internal Grid pageAlerts;
        internal RadioButton alertViewChannels;
        internal RadioButton alertViewList;
        internal Grid alertPairs;
        internal ScrollViewer alertMineView;
        internal TextBlock lblAlertCards;
        internal DockPanel txtNoAlerts;
        internal CardGrid alertCards;
        internal StackPanel alertEasy;
        internal RadioButton alertDirAll;
        internal RadioButton alertDirBull;
        internal RadioButton alertDirBear;
        internal TextBox searchAlerts;
        internal TextBlock lblAlertExplore;
        internal Button btnAlertSeeAll;
        internal Button btnAlertGoalsFold;
        internal Border alertGoalSwitch;
        internal WrapPanel alertGoals;
        internal TextBlock txtAlertGoal;
        internal ScrollViewer alertCardsView;
        internal CardGrid alertGuideCards;
        internal Button btnAlertGoalMore;
        internal DockPanel txtNoAlertMatch;
        internal Button btnAlertAsk;
        internal TextBox alertAskBox;
        internal TextBlock markAlertAsk;
        internal TextBlock txtAlertAsk;
        internal Grid alertListView;
        internal TextBlock lblAlertsSelected;
        internal TextBlock lblAlertsAvailable;
        internal TextBox searchAlertsList;
        /// <summary>
        /// Both alert lists are built by RowList, so their items are Buttons routed to
        /// RowButton_Click.
        /// </summary>
        internal ListBox listAlertsSelected;
        internal ListBox listAlertsAvailable;

        // ============================================================
        //  Filters page
        // ============================================================
        internal Grid pageFilters;
        internal Grid filterToolbar;
        internal Border filterViewSwitch;
        internal RadioButton filterViewCards;
        internal RadioButton filterViewList;
        internal Grid filterPairs;
        internal ScrollViewer filterMineView;
        internal TextBlock lblFilterCards;
        internal StackPanel txtNoFilters;
        internal CardGrid filterCards;
        internal StackPanel filterEasy;
        internal TextBox searchFilters;
        internal Border filterAlertHint;
        internal TextBlock txtFilterAlertHint;
        internal ScrollViewer filterCardsView;
        internal TextBlock lblExplore;
        internal Button btnFilterSeeAll;
        internal Button btnFilterGoalsFold;
        internal Border filterGoalSwitch;
        internal WrapPanel filterGoals;
        internal TextBlock txtFilterGoal;
        internal CardGrid filterGuideCards;
        internal Button btnFilterGoalMore;
        internal TextBlock lblFilterChips;
        internal TextBlock txtNoFilterMatch;
        internal ItemsControl filterChips;
        internal Button btnFilterAsk;
        internal TextBox filterAskBox;
        internal TextBlock markFilterAsk;
        internal TextBlock txtFilterAsk;
        internal Button btnFilterEitherWay;
        internal Grid filterListView;
        internal TextBlock lblFiltersSelected;
        internal TextBlock lblFiltersAvailable;
        internal TextBox searchFiltersList;
        internal ListBox listFiltersSelected;
        internal ListBox listFiltersAvailable;

        // ============================================================
        //  Symbols page
        // ============================================================
        internal Grid pageSymbols;
        internal TextBlock txtSymbolMode;
        internal Grid symbolToolbar;
        internal TextBox searchLists;
        internal Border symbolModeSwitch;
        internal RadioButton modeAll;
        internal RadioButton modeOnly;
        internal RadioButton modeExclude;
        internal RadioButton modeSingle;
        internal TextBox txtSingleSymbol;
        internal TextBlock lblLists;
        internal ItemsControl listShelves;

        // ============================================================
        //  Exchanges page
        // ============================================================
        internal Grid pageExchanges;
        internal Border exchangeSetSwitch;
        internal RadioButton exchangeSetStandard;
        internal RadioButton exchangeSetOtc;
        internal RadioButton exchangeSetCanada;
        internal RadioButton exchangeSetCanadaOnly;
        internal RadioButton exchangeSetAll;
        internal TextBlock lblExchanges;
        internal StackPanel exchangesEmpty;
        /// <summary>
        /// Items render as CheckBoxes through ClickTemplate; CheckBox derives from ButtonBase, so
        /// each click raises ExchangeCheck_Click with the exchange item in Tag.
        /// </summary>
        internal ListBox listExchanges;

        // ============================================================
        //  Columns page
        // ============================================================
        internal Grid pageColumns;
        internal Button btnColumnsMenu;
        internal RadioButton columnsViewPreview;
        internal RadioButton columnsViewList;
        internal ScrollViewer columnsPreviewView;
        internal Button btnLook;
        internal TextBlock txtColumnsPreviewStatus;
        internal TextBlock txtColumnsPreviewTitle;
        internal Grid columnsPreviewGrid;
        internal StackPanel txtNoColumns;
        internal Button btnColumnsAsk;
        internal TextBox searchColumns;
        internal Button btnShowColumns;
        internal TextBlock txtShowColumns;
        internal StackPanel columnCatalog;
        internal TextBlock lblColumnChips;
        internal TextBlock txtNoColumnMatch;
        internal ItemsControl columnChips;
        internal Grid columnsListView;
        internal TextBlock lblColumnsSelected;
        internal TextBlock lblColumnsAvailable;
        internal TextBox searchColumnsList;
        internal ListBox listColumnsSelected;
        internal ListBox listColumnsAvailable;

        // ============================================================
        //  Sort (ranking) page
        // ============================================================
        internal Grid pageSort;
        internal Border rankBand;
        internal Path rankIcon;
        internal TextBlock txtSortCurrent;
        internal TextBlock txtRankDetail;
        internal Border rankDirectionSwitch;
        internal RadioButton sortBiggest;
        internal RadioButton sortSmallest;
        internal TextBox txtMaxRecords;
        internal ItemsControl rankCounts;
        internal Border rankHoursSwitch;
        internal RadioButton hoursMarket;
        internal RadioButton hoursExtended;
        internal Grid rankToolbar;
        internal TextBox searchSort;
        internal Border rankViewSwitch;
        internal RadioButton rankViewChannels;
        internal RadioButton rankViewAll;
        internal ScrollViewer rankScroll;
        internal TextBlock txtRankCount;
        internal TextBlock txtNoRank;
        internal ItemsControl rankShelves;
        internal ItemsControl rankAll;
        /// <summary>
        /// Shares a grid cell with rankScroll on the sort page, so the two overlap.
        /// </summary>
        internal ListBox listSortChoices;

        // ============================================================
        //  Review page
        // ============================================================
        internal Grid pageReview;
        internal ScrollViewer setupScroll;
        internal Border setupHero;
        internal Ellipse setupDiscFill;
        internal Path setupIcon;
        internal Path setupIconSolid;
        internal Border nameField;
        internal Button btnRename;
        internal TextBlock txtRename;
        /// <summary>
        /// Shares one cell with btnRename inside nameField and is drawn above it.
        /// </summary>
        internal TextBox txtWindowName;
        internal Button btnFlip;
        internal Button btnCopyAsChannel;
        internal TextBlock txtSetupLine;
        internal StackPanel setupRowsPanel;
        internal TextBlock lblSetupRows;
        internal TextBlock txtSetupStatus;
        internal ItemsControl setupRows;
        internal StackPanel overviewPanel;
        internal StackPanel overviewHead;
        internal StackPanel overviewRows;
        internal UniformGrid overviewDoors;
        internal StackPanel headSetupAlerts;
        internal TextBlock lblSetupAlerts;
        internal Button btnSetupAddAlert;
        internal CardGrid setupAlertCards;
        internal TextBlock lblSetupWatch;
        internal CardGrid setupWatchCards;
        internal StackPanel headSetupConditions;
        internal TextBlock lblSetupConditions;
        internal CardGrid setupFilterCards;
        internal TextBlock lblSetupRank;
        internal CardGrid setupRankCards;
        internal StackPanel reviewSummary;
        internal TextBox txtConfigString;

        // ============================================================
        //  Start / everything screens, loading overlay, bottom bar
        // ============================================================
        internal Grid startScreen;
        internal ScrollViewer startScroll;
        internal StackPanel startBody;
        internal Grid everythingScreen;
        internal ScrollViewer everythingScroll;
        internal StackPanel everythingBody;
        /// <summary>
        /// Added last to the page area grid, so when made visible it covers every page and screen
        /// there; it starts Collapsed.
        /// </summary>
        internal Border loadingOverlay;
        internal TextBlock txtLoading;
        internal Button btnUndo;
        internal Button btnCancel;
        internal Button btnReview;
        internal Button btnApply;
        /// <summary>
        /// The footer lays out txtCount, txtNotice and the Undo, Cancel, Review and Apply buttons
        /// left to right in one horizontal StackPanel.
        /// </summary>
        internal TextBlock txtCount;
        internal TextBlock txtNotice;

        // ============================================================
        //  Layout
        // ============================================================
        private void InitializeComponent()
        {
            btnAsk = Press(Ask_Click);
            DockPanel.SetDock(btnAsk, Dock.Right);
            var header = Fill(new DockPanel(), btnAsk,
                Fill(new StackPanel(), txtTitle = new TextBlock(), txtSubtitle = new TextBlock()));

            navPanel = new StackPanel();

            var pages = Fill(new Grid(),
                BuildStrategiesPage(),
                BuildAlertsPage(),
                BuildFiltersPage(),
                BuildSymbolsPage(),
                BuildExchangesPage(),
                BuildColumnsPage(),
                BuildSortPage(),
                BuildReviewPage(),
                startScreen = Fill(new Grid(),
                    startScroll = new ScrollViewer { Content = startBody = new StackPanel() }),
                everythingScreen = Fill(new Grid(),
                    everythingScroll = new ScrollViewer { Content = everythingBody = new StackPanel() }),
                loadingOverlay = new Border
                {
                    Child = txtLoading = new TextBlock(),
                    Visibility = Visibility.Collapsed
                });

            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(pages, 1);
            Fill(body, navPanel, pages);

            btnUndo = Press(Undo_Click, "Undo");
            btnCancel = Press(Cancel_Click, "Cancel");
            btnReview = Press(Review_Click, "Review");
            btnApply = Press(Apply_Click, "Apply");
            var footer = Across(txtCount = new TextBlock(), txtNotice = new TextBlock(),
                btnUndo, btnCancel, btnReview, btnApply);

            Content = Rows(new Grid(), 1, header, body, footer);
        }

        /// <summary>
        /// Strategies page: a stack of auto-height controls with the channel list below it.
        /// </summary>
        private Grid BuildStrategiesPage()
        {
            // One of six search boxes (strategies, alerts, filters, symbol lists, columns, sort)
            // that share Search_TextChanged, so that handler receives typing from each page's main
            // search box.
            searchStrategies = Typed(Search_TextChanged);
            // Created before searchNamePanel so it can be placed in that panel below; each
            // keystroke goes to SearchName_TextChanged.
            txtSearchName = Typed(SearchName_TextChanged);
            btnUseSearch = Press(UseSearch_Click);
            // Shares Ask_Click with the header btnAsk and with btnColumnsAsk.
            btnSearchAsk = Press(Ask_Click);
            txtLaunchName = Typed(LaunchName_TextChanged);

            // Columns gives each of the three children an equal star width, so label, name box and
            // hint each take a third of the panel.
            searchNamePanel = Columns(new Grid(),
                lblSearchName = new TextBlock(), txtSearchName, txtSearchNameHint = new TextBlock());
            // Vertical order inside the card: searchCardLines, searchCardNote, the name panel,
            // then the two buttons.
            searchCard = new Border
            {
                Child = Fill(new StackPanel(),
                    searchCardLines = new StackPanel(), searchCardNote = new TextBlock(),
                    searchNamePanel, btnUseSearch, btnSearchAsk)
            };
            // Through ClickTemplate each launch row becomes a Button whose Content and Tag are the
            // row item, and its click reaches RowButton_Click, the same handler used by setupRows
            // and every RowList box.
            launchPreview = new Border
            {
                Child = Fill(new StackPanel(),
                    txtLaunchName, txtLaunchWhat = new TextBlock(), txtLaunchStatus = new TextBlock(),
                    lblLaunchRows = new TextBlock(),
                    launchRows = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), RowButton_Click) })
            };
            // Channel shelf items likewise become Buttons routed to Channel_Click, scrolling
            // together with txtNoChannels above them.
            channelScroll = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    txtNoChannels = new TextBlock(),
                    channelShelves = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), Channel_Click) })
            };

            // With fill index 1, the stack of title, hint, search, card, preview and label in row
            // 0 keeps its natural height and channelScroll in row 1 gets the rest, so only the
            // channel list scrolls.
            pageStrategies = Rows(new Grid(), 1,
                Fill(new StackPanel(),
                    txtStrategiesTitle = new TextBlock(), txtStrategiesHint = new TextBlock(),
                    searchStrategies, searchCard, launchPreview, lblStrategies = new TextBlock()),
                channelScroll);
            // InitializeComponent puts this grid into one shared cell with the other pages and the
            // start, everything and loading layers; they overlap, and what the user sees depends
            // on their Visibility, which is set here only for the loading overlay.
            return pageStrategies;
        }

        /// <summary>
        /// Alerts page: a row of two view choices above a single cell where the card layout
        /// alertPairs and the two-list layout alertListView overlap.
        /// </summary>
        private Grid BuildAlertsPage()
        {
            // These RadioButtons have no GroupName; WPF groups radio buttons by parent, and Across
            // puts both in one StackPanel, so checking one unchecks the other and
            // AlertView_Checked runs for the newly checked one.
            alertViewChannels = Choice("Channels", AlertView_Checked);
            alertViewList = Choice("List", AlertView_Checked);
            var strategies = Press(AlertStrategies_Click, "Strategies");
            var browse = Press(BrowseAlerts_Click, "Browse alerts");
            // The three direction buttons form their own exclusive group for the same reason,
            // apart from the view pair because they sit in a different StackPanel.
            alertDirAll = Choice("All", AlertDirection_Checked);
            alertDirBull = Choice("Bullish", AlertDirection_Checked);
            alertDirBear = Choice("Bearish", AlertDirection_Checked);
            searchAlerts = Typed(Search_TextChanged);
            btnAlertSeeAll = Press(AlertSeeAll_Click);
            btnAlertGoalsFold = Press(AlertGoalsFold_Click);
            btnAlertGoalMore = Press(AlertGoalMore_Click);
            var clearSearch = Press(ClearAlertSearch_Click, "Clear search");
            btnAlertAsk = Press(AlertAsk_Click);
            searchAlertsList = Typed(SearchAlertsList_TextChanged);

            // A DockPanel whose only child is the Browse alerts button; with one child and the
            // default last-child fill, the button fills the panel.
            txtNoAlerts = Fill(new DockPanel(), browse);
            // Left column: the Strategies button, the cards label, the empty-state panel and
            // alertCards stack vertically and scroll together.
            alertMineView = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    strategies, lblAlertCards = new TextBlock(), txtNoAlerts, alertCards = new CardGrid())
            };
            txtNoAlertMatch = Fill(new DockPanel(), clearSearch);
            // Holds, in order, the guide cards, the more button, the no-match panel with its Clear
            // search button, and the ask button, box and two text blocks.
            alertCardsView = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    alertGuideCards = new CardGrid(), btnAlertGoalMore, txtNoAlertMatch, btnAlertAsk,
                    alertAskBox = new TextBox(), markAlertAsk = new TextBlock(), txtAlertAsk = new TextBlock())
            };
            // Stacks the direction row, the search box, the explore label, the see-all and fold
            // buttons, the goals wrap panel in its Border, and the goal text.
            alertEasy = Fill(new StackPanel(),
                Across(alertDirAll, alertDirBull, alertDirBear),
                searchAlerts, lblAlertExplore = new TextBlock(), btnAlertSeeAll, btnAlertGoalsFold,
                alertGoalSwitch = new Border { Child = alertGoals = new WrapPanel() },
                txtAlertGoal = new TextBlock());
            // Two equal columns: alertMineView on the left, and on the right a grid whose Auto row
            // 0 is alertEasy and whose star row 1 is alertCardsView, so only the guide area
            // stretches and scrolls.
            alertPairs = Columns(new Grid(), alertMineView, Rows(new Grid(), 1, alertEasy, alertCardsView));

            // Two equal columns; on the left the selected list is the star row under its label,
            // and on the right fill index 2 makes the available list stretch below its label and
            // search box.
            alertListView = Columns(new Grid(),
                Rows(new Grid(), 1, lblAlertsSelected = new TextBlock(), listAlertsSelected = RowList()),
                Rows(new Grid(), 2, lblAlertsAvailable = new TextBlock(), searchAlertsList,
                    listAlertsAvailable = RowList()));

            // Fill(new Grid(), ...) puts alertPairs and alertListView in the same cell, so both
            // layouts exist at once and overlap; the Channels/List pair sits in the Auto row
            // above.
            pageAlerts = Rows(new Grid(), 1,
                Across(alertViewChannels, alertViewList),
                Fill(new Grid(), alertPairs, alertListView));
            return pageAlerts;
        }

        /// <summary>
        /// Filters page, built like the alerts page: a toolbar row, then one cell where the card
        /// layout filterPairs and the list layout filterListView overlap.
        /// </summary>
        private Grid BuildFiltersPage()
        {
            // Cards and List are exclusive because Across puts them in one StackPanel, which
            // becomes the child of filterViewSwitch.
            filterViewCards = Choice("Cards", FilterView_Checked);
            filterViewList = Choice("List", FilterView_Checked);
            searchFilters = Typed(Search_TextChanged);
            // This Alerts button is reachable only through filterAlertHint; no field holds it.
            var alertHint = Press(FilterAlertHint_Click, "Alerts");
            btnFilterSeeAll = Press(FilterSeeAll_Click);
            btnFilterGoalsFold = Press(FilterGoalsFold_Click);
            btnFilterGoalMore = Press(FilterGoalMore_Click);
            btnFilterAsk = Press(FilterAsk_Click);
            btnFilterEitherWay = Press(FilterEitherWay_Click);
            searchFiltersList = Typed(SearchFiltersList_TextChanged);

            // A Grid with the view switch as its single child, so the switch fills the toolbar
            // cell.
            filterToolbar = Fill(new Grid(),
                filterViewSwitch = new Border { Child = Across(filterViewCards, filterViewList) });

            // Left column; txtNoFilters is an empty StackPanel placed between the label and
            // filterCards.
            filterMineView = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    lblFilterCards = new TextBlock(), txtNoFilters = new StackPanel(), filterCards = new CardGrid())
            };
            filterAlertHint = new Border
            {
                Child = Fill(new StackPanel(), alertHint, txtFilterAlertHint = new TextBlock())
            };
            // Order in the guide area: explore label, see-all and fold buttons, goals switch, goal
            // text, guide cards, more button, chips label, no-match text, chips, then the ask
            // button, box, mark, text and the either-way button; filterChips shares Chip_Click
            // with columnChips.
            filterCardsView = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    lblExplore = new TextBlock(), btnFilterSeeAll, btnFilterGoalsFold,
                    filterGoalSwitch = new Border { Child = filterGoals = new WrapPanel() },
                    txtFilterGoal = new TextBlock(), filterGuideCards = new CardGrid(), btnFilterGoalMore,
                    lblFilterChips = new TextBlock(), txtNoFilterMatch = new TextBlock(),
                    filterChips = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), Chip_Click) },
                    btnFilterAsk, filterAskBox = new TextBox(), markFilterAsk = new TextBlock(),
                    txtFilterAsk = new TextBlock(), btnFilterEitherWay)
            };
            // Holds only the search box and the alert hint, and becomes the Auto-height top row on
            // the right above filterCardsView.
            filterEasy = Fill(new StackPanel(), searchFilters, filterAlertHint);
            // Same split as the alerts page: two equal columns, the right one with filterEasy
            // sized to content and filterCardsView taking the rest.
            filterPairs = Columns(new Grid(), filterMineView, Rows(new Grid(), 1, filterEasy, filterCardsView));

            // Same selected/available pair of RowList boxes as the alerts and columns pages; fill
            // index 2 gives the available list the stretch row below its label and search box.
            filterListView = Columns(new Grid(),
                Rows(new Grid(), 1, lblFiltersSelected = new TextBlock(), listFiltersSelected = RowList()),
                Rows(new Grid(), 2, lblFiltersAvailable = new TextBlock(), searchFiltersList,
                    listFiltersAvailable = RowList()));

            // Toolbar in the Auto row 0, the overlapping layouts in the star row 1.
            pageFilters = Rows(new Grid(), 1,
                filterToolbar,
                Fill(new Grid(), filterPairs, filterListView));
            return pageFilters;
        }

        /// <summary>
        /// Symbols page: four stacked rows where only the list shelves stretch.
        /// </summary>
        private Grid BuildSymbolsPage()
        {
            searchLists = Typed(Search_TextChanged);
            // The four mode buttons form one exclusive group because Across gives them a shared
            // StackPanel; each newly checked one raises Mode_Checked.
            modeAll = Choice("All", Mode_Checked);
            modeOnly = Choice("Only", Mode_Checked);
            modeExclude = Choice("Exclude", Mode_Checked);
            modeSingle = Choice("Single", Mode_Checked);
            // Unlike the Typed boxes, this box reports nothing per keystroke; its value reaches
            // SingleSymbol_LostFocus only when focus leaves it.
            txtSingleSymbol = new TextBox();
            txtSingleSymbol.LostFocus += SingleSymbol_LostFocus;

            // Three equal star columns: search box, mode switch and single symbol box each get a
            // third of the toolbar width.
            symbolToolbar = Columns(new Grid(),
                searchLists,
                symbolModeSwitch = new Border { Child = Across(modeAll, modeOnly, modeExclude, modeSingle) },
                txtSingleSymbol);

            // Fill index 3 is the last of the four children, so txtSymbolMode, the toolbar and
            // lblLists keep their natural height and listShelves takes the rest; each shelf item
            // is a Button routed to ListGroup_Click.
            pageSymbols = Rows(new Grid(), 3,
                txtSymbolMode = new TextBlock(),
                symbolToolbar,
                lblLists = new TextBlock(),
                listShelves = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), ListGroup_Click) });
            return pageSymbols;
        }

        /// <summary>
        /// Exchanges page: the set switch and label in Auto rows, then one stretched cell where the
        /// empty-state panel and the exchange list overlap.
        /// </summary>
        private Grid BuildExchangesPage()
        {
            // Five exclusive set choices sharing ExchangeSet_Checked; they form one group because
            // Across gives them a single parent StackPanel.
            exchangeSetStandard = Choice("Standard", ExchangeSet_Checked);
            exchangeSetOtc = Choice("OTC", ExchangeSet_Checked);
            exchangeSetCanada = Choice("Canada", ExchangeSet_Checked);
            exchangeSetCanadaOnly = Choice("Canada only", ExchangeSet_Checked);
            exchangeSetAll = Choice("All", ExchangeSet_Checked);
            var preset = Press(ExchangePreset_Click, "Use a preset");

            exchangeSetSwitch = new Border
            {
                Child = Across(exchangeSetStandard, exchangeSetOtc, exchangeSetCanada,
                    exchangeSetCanadaOnly, exchangeSetAll)
            };

            // Fill index 2 points at the third child, the overlapping cell, so it gets the
            // remaining height.
            pageExchanges = Rows(new Grid(), 2,
                exchangeSetSwitch,
                lblExchanges = new TextBlock(),
                Fill(new Grid(),
                    exchangesEmpty = Fill(new StackPanel(), preset),
                    listExchanges = new ListBox { ItemTemplate = ClickTemplate(typeof(CheckBox), ExchangeCheck_Click) }));
            return pageExchanges;
        }

        /// <summary>
        /// Columns page: a toolbar row above one cell where the preview layout and the list layout
        /// overlap.
        /// </summary>
        private Grid BuildColumnsPage()
        {
            // Sits in the toolbar beside the Preview/List pair, but as a plain Button it is not
            // part of their exclusive group.
            btnColumnsMenu = Press(ColumnsMenu_Click);
            columnsViewPreview = Choice("Preview", ColumnsView_Checked);
            columnsViewList = Choice("List", ColumnsView_Checked);
            btnLook = Press(Look_Click);
            var addColumns = Press(ColumnsEmptyAdd_Click, "Add columns");
            // Uses Ask_Click, the same handler as the header btnAsk and btnSearchAsk.
            btnColumnsAsk = Press(Ask_Click);
            searchColumns = Typed(Search_TextChanged);
            // Press takes any object as content; here it is a TextBlock kept in txtShowColumns, so
            // the label can change without replacing the button's content.
            btnShowColumns = Press(ShowColumns_Click, txtShowColumns = new TextBlock());
            searchColumnsList = Typed(SearchColumnsList_TextChanged);

            // A StackPanel whose only child is the Add columns button.
            txtNoColumns = Fill(new StackPanel(), addColumns);
            // Everything in the preview view, including the search box, catalog and chips, scrolls
            // as one stack; columnChips shares Chip_Click with filterChips.
            columnsPreviewView = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    btnLook, txtColumnsPreviewStatus = new TextBlock(), txtColumnsPreviewTitle = new TextBlock(),
                    columnsPreviewGrid = new Grid(), txtNoColumns, btnColumnsAsk, searchColumns,
                    btnShowColumns, columnCatalog = new StackPanel(),
                    lblColumnChips = new TextBlock(), txtNoColumnMatch = new TextBlock(),
                    columnChips = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), Chip_Click) })
            };

            // Same selected/available pair as the alerts and filters pages, with the available
            // list stretching under its search box.
            columnsListView = Columns(new Grid(),
                Rows(new Grid(), 1, lblColumnsSelected = new TextBlock(), listColumnsSelected = RowList()),
                Rows(new Grid(), 2, lblColumnsAvailable = new TextBlock(), searchColumnsList,
                    listColumnsAvailable = RowList()));

            // Fill index 1 gives the overlapping layouts the height left below the toolbar.
            pageColumns = Rows(new Grid(), 1,
                Across(btnColumnsMenu, columnsViewPreview, columnsViewList),
                Fill(new Grid(), columnsPreviewView, columnsListView));
            return pageColumns;
        }

        /// <summary>
        /// Sort page: the ranking band, a toolbar, and a stretched cell where the scrolling rank
        /// view and listSortChoices overlap.
        /// </summary>
        private Grid BuildSortPage()
        {
            sortBiggest = Choice("Biggest", SortDirection_Checked);
            sortSmallest = Choice("Smallest", SortDirection_Checked);
            // As with txtSingleSymbol, the value reaches MaxRecords_LostFocus only when focus
            // leaves the box.
            txtMaxRecords = new TextBox();
            txtMaxRecords.LostFocus += MaxRecords_LostFocus;
            // Both hours buttons use OutsideHours_Click as their Checked handler; they form their
            // own exclusive pair in rankHoursSwitch, apart from sortBiggest and sortSmallest in
            // rankDirectionSwitch.
            hoursMarket = Choice("Market hours", OutsideHours_Click);
            hoursExtended = Choice("Extended hours", OutsideHours_Click);
            searchSort = Typed(Search_TextChanged);
            // Channels and All in rankViewSwitch are a third, separate exclusive pair.
            rankViewChannels = Choice("Channels", RankView_Checked);
            rankViewAll = Choice("All", RankView_Checked);
            // Built without an item template here; selection changes go to
            // SortChoices_SelectionChanged.
            listSortChoices = new ListBox();
            listSortChoices.SelectionChanged += SortChoices_SelectionChanged;

            // Vertical order in the band: icon, current sort text, detail, direction switch,
            // record limit box, count buttons routed to RankCount_Click, hours switch.
            rankBand = new Border
            {
                Child = Fill(new StackPanel(),
                    rankIcon = new Path(), txtSortCurrent = new TextBlock(), txtRankDetail = new TextBlock(),
                    rankDirectionSwitch = new Border { Child = Across(sortBiggest, sortSmallest) },
                    txtMaxRecords,
                    rankCounts = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), RankCount_Click) },
                    rankHoursSwitch = new Border { Child = Across(hoursMarket, hoursExtended) })
            };
            // Two equal columns: the search box and the view switch.
            rankToolbar = Columns(new Grid(),
                searchSort,
                rankViewSwitch = new Border { Child = Across(rankViewChannels, rankViewAll) });
            // rankShelves and rankAll get no item template here and scroll in one stack under the
            // count and empty texts.
            rankScroll = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    txtRankCount = new TextBlock(), txtNoRank = new TextBlock(),
                    rankShelves = new ItemsControl(), rankAll = new ItemsControl())
            };

            // Fill index 2 makes the third child, the overlapping cell, the stretched row.
            pageSort = Rows(new Grid(), 2,
                rankBand,
                rankToolbar,
                Fill(new Grid(), rankScroll, listSortChoices));
            return pageSort;
        }

        /// <summary>
        /// Review page: one scrolling stack holding the hero block, rows, overview, card sections,
        /// summary and config string box.
        /// </summary>
        private Grid BuildReviewPage()
        {
            // The button's content is the TextBlock kept in txtRename.
            btnRename = Press(Rename_Click, txtRename = new TextBlock());
            txtWindowName = Typed(WindowName_TextChanged);
            // Gaining and losing keyboard focus both go to WindowName_FocusChanged, so one handler
            // runs on both transitions.
            txtWindowName.GotKeyboardFocus += WindowName_FocusChanged;
            txtWindowName.LostKeyboardFocus += WindowName_FocusChanged;
            // The Grid has no row or column definitions, so btnRename and txtWindowName share one
            // cell, with the box drawn above the button.
            nameField = new Border { Child = Fill(new Grid(), btnRename, txtWindowName) };
            // Entering and leaving the Border both go to NameField_Hover.
            nameField.MouseEnter += NameField_Hover;
            nameField.MouseLeave += NameField_Hover;
            nameField.MouseLeftButtonDown += NameField_MouseDown;
            // setupGo, btnSetupAddAlert and addCondition all share SetupGo_Click.
            var setupGo = Press(SetupGo_Click, "Set up");
            btnFlip = Press(Flip_Click);
            btnCopyAsChannel = Press(CopyAsChannel_Click);
            btnSetupAddAlert = Press(SetupGo_Click);
            var addCondition = Press(SetupGo_Click, "Add");

            // The inner Grid stacks setupDiscFill, setupIcon and setupIconSolid in one cell, each
            // drawn over the previous one.
            setupHero = new Border
            {
                Child = Fill(new StackPanel(),
                    Fill(new Grid(),
                        setupDiscFill = new Ellipse(), setupIcon = new Path(), setupIconSolid = new Path()),
                    nameField, setupGo, btnFlip, btnCopyAsChannel, txtSetupLine = new TextBlock())
            };
            // Row items are Buttons routed to RowButton_Click, the handler also used by launchRows
            // and the list boxes.
            setupRowsPanel = Fill(new StackPanel(),
                lblSetupRows = new TextBlock(), txtSetupStatus = new TextBlock(),
                setupRows = new ItemsControl { ItemTemplate = ClickTemplate(typeof(Button), RowButton_Click) });
            // overviewDoors is a UniformGrid, which arranges its children in equal-size cells.
            overviewPanel = Fill(new StackPanel(),
                overviewHead = new StackPanel(), overviewRows = new StackPanel(), overviewDoors = new UniformGrid());
            // Each section head is a horizontal StackPanel with a label and its add button.
            headSetupAlerts = Across(lblSetupAlerts = new TextBlock(), btnSetupAddAlert);
            headSetupConditions = Across(lblSetupConditions = new TextBlock(), addCondition);

            // Section order in the scroll: hero, rows panel, overview, alerts head and cards,
            // watch label and cards, conditions head and filter cards, rank label and cards,
            // summary, then txtConfigString.
            setupScroll = new ScrollViewer
            {
                Content = Fill(new StackPanel(),
                    setupHero, setupRowsPanel, overviewPanel,
                    headSetupAlerts, setupAlertCards = new CardGrid(),
                    lblSetupWatch = new TextBlock(), setupWatchCards = new CardGrid(),
                    headSetupConditions, setupFilterCards = new CardGrid(),
                    lblSetupRank = new TextBlock(), setupRankCards = new CardGrid(),
                    reviewSummary = new StackPanel(), txtConfigString = new TextBox())
            };

            // Holds only setupScroll, which fills the single cell.
            pageReview = Fill(new Grid(), setupScroll);
            return pageReview;
        }

        // ============================================================
        //  Layout helpers
        // ============================================================
        private static T Fill<T>(T panel, params UIElement[] children) where T : Panel
        {
            // Children are added in argument order; in a Grid without definitions they share one
            // cell and later ones draw on top, in a StackPanel they follow one another, and in a
            // DockPanel the last one fills what is left.
            foreach (var child in children)
                panel.Children.Add(child);
            return panel;
        }

        /// <summary>
        /// Each call makes a new StackPanel, so radio buttons passed to the same call share a
        /// parent and form one exclusive group, while those from different calls do not.
        /// </summary>
        private static StackPanel Across(params UIElement[] children) =>
            Fill(new StackPanel { Orientation = Orientation.Horizontal }, children);

        /// <summary>
        /// Appends one row per child; only the row at index fill gets star height, the rest are
        /// Auto. For example, Rows(grid, 1, header, body, footer) yields Auto, Star, Auto, so body
        /// takes whatever height header and footer leave. A fill outside 0 to Length-1 leaves every
        /// row Auto.
        /// </summary>
        private static Grid Rows(Grid grid, int fill, params UIElement[] children)
        {
            for (int i = 0; i < children.Length; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition
                {
                    Height = i == fill ? new GridLength(1, GridUnitType.Star) : GridLength.Auto
                });
                // The row index equals the child's position in the arguments.
                Grid.SetRow(children[i], i);
                grid.Children.Add(children[i]);
            }
            return grid;
        }

        /// <summary>
        /// Every child gets an equal star column: two children take half the width each, three take
        /// a third each.
        /// </summary>
        private static Grid Columns(Grid grid, params UIElement[] children)
        {
            for (int i = 0; i < children.Length; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Grid.SetColumn(children[i], i);
                grid.Children.Add(children[i]);
            }
            return grid;
        }

        /// <summary>
        /// Content defaults to null, so buttons made with only a handler start empty; the handler
        /// is attached before the button is returned.
        /// </summary>
        private static Button Press(RoutedEventHandler click, object content = null)
        {
            var button = new Button { Content = content };
            button.Click += click;
            return button;
        }

        /// <summary>
        /// Checked fires only when this button becomes checked, not when another member of its
        /// group unchecks it.
        /// </summary>
        private static RadioButton Choice(string text, RoutedEventHandler chosen)
        {
            var radio = new RadioButton { Content = text };
            radio.Checked += chosen;
            return radio;
        }

        /// <summary>
        /// TextChanged fires on every change of Text, including changes made from code.
        /// </summary>
        private static TextBox Typed(TextChangedEventHandler changed)
        {
            var box = new TextBox();
            box.TextChanged += changed;
            return box;
        }

        /// <summary>
        /// Each call makes a new ListBox with its own template, all sending item clicks to
        /// RowButton_Click.
        /// </summary>
        private ListBox RowList() =>
            new ListBox { ItemTemplate = ClickTemplate(typeof(Button), RowButton_Click) };

        // Each item shows as a clickable element whose Content and Tag
        // are the item itself.
        private static DataTemplate ClickTemplate(Type type, RoutedEventHandler click)
        {
            // The factory creates one element of the given type for each item the template is
            // applied to.
            var element = new FrameworkElementFactory(type);
            // A Binding with no path binds to the DataContext, which for a generated item is the
            // item itself, so Content shows the item.
            element.SetBinding(ContentControl.ContentProperty, new Binding());
            // Tag holds the same item, so a click handler can read the item from the sender.
            element.SetBinding(FrameworkElement.TagProperty, new Binding());
            // ClickEvent is defined on ButtonBase, so this works for Button and for CheckBox
            // through ToggleButton; the handler receives the generated element as sender.
            element.AddHandler(ButtonBase.ClickEvent, click);
            return new DataTemplate { VisualTree = element };
        }
    }
}
