using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using WinFormsIntegration = System.Windows.Forms.Integration;
using WpfMedia = System.Windows.Media;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio.Interfaces;
using CyleNia.TIProGUI.ModernTheme;
using CyleNia.TIProGUI.DockV2;
using CyleNia.TIProGUI.AlertV2;
using CyleNia.TIProGUI.ChartV2.Drawings;
using CyleNia.TIProGUI.IdeaSurfV2;
using CyleNia.TIProGUI.SingleStockV2;
using CyleNia.TIProGUI.ToolbarV2;
using CyleNia.XML;

namespace CyleNia.TIProGUI.ChartV2;

/// <summary>
/// One Chart v2 window. Docked or floating, and this sees either way: layout, link
/// channels, and sending a symbol by another window all work the same.
/// </summary>
public sealed class ChartWindowV2 : DockableWindowV2, IAcceptSymbolLinking, ISymbolLinkingChannel, IThreeDWindow
{
    public const string FORM_TYPE = "CHART_WINDOW_V2";

    private readonly IConnectionMaster _connectionMaster;
    private readonly ChartV2View _view;
    /// <summary>
    /// Where the compact row folding was put on screen last time this window put it there,
    /// or where this window picked it up when it did. What the user does apart afterwards is
    /// kept for the next window; only a change made in the menu reaches the window around.
    /// </summary>
    private bool _compactSeen;
    /// <summary>Same for the compact rows.</summary>
    private bool _rowsSeen;
    private string? _fileNameSaved;
    private string _linkChannel = SymbolLinkChannels.DefaultLinkChannel;
    private bool _linkEnabled = true;
    /// <summary>The fold points last put on screen, and last picked up; what is compared for them.</summary>
    private string _foldsSeen = "";

    internal ChartV2View View => _view;

    ThreeDState IThreeDWindow.ThreeDNow =>
        _view.Compact ? ThreeDState.None : _view.Chart3D ? ThreeDState.Solid : ThreeDState.Flat;

    void IThreeDWindow.SetThreeD(bool on)
    {
        // A compact chart does not take the 3D switch.
        if (((IThreeDWindow)this).ThreeDNow != ThreeDState.None)
        {
            _view.Chart3D = on;
        }
    }

    public ChartWindowV2(IConnectionMaster connectionMaster, string symbol)
        : this(connectionMaster, StartingPoint(symbol))
    {
    }

    /// <summary>
    /// The window a saved or saved-as-default layout wrote down. Every knob goes its
    /// own way on a null, so an old layout still opens the window it was, just one
    /// knob at a time.
    /// </summary>
    public ChartWindowV2(IConnectionMaster connectionMaster, ChartV2Defaults start)
    {
        _connectionMaster = connectionMaster;
        Name = "ChartWindowV2";
        ClientSize = ScaledDefaultClientSize;
        MinimumSize = FloatingMinimumSize;
        BackColor = Color.FromArgb(5, 8, 11);

        // The handle has to exist before the link icon is set and before BeginInvoke is called
        // from linking callbacks.
        if (!IsHandleCreated) // force the handle now so linking works
        {
            CreateHandle();
        }

        Text = TitleFor(start.Symbol);
        ShowLinkIcon();
        ModernThemeService.Changed += OnThemeChanged;

        _view = new ChartV2View(
            new ServerChartDataSource(connectionMaster, this),
            ChartV2Environment.Drawings,
            start,
            new TiqIndicatorLibraryProvider());
        // These start as the view's opening state, so the first RememberDefaults call counts only
        // later changes as this window's own.
        _compactSeen = _view.Compact;
        _rowsSeen = _view.CompactRows;
        _foldsSeen = _view.MoreFoldsText;
        _view.SymbolChanged += symbol =>
        {
            Text = TitleFor(symbol);
            RememberDefaults();
        };
        // Every state change rewrites the last-used defaults, so the next new window opens the way
        // this one was last left.
        _view.StateChanged += RememberDefaults;
        _view.Services = BuildServices();
        // A symbol the user picks inside the view goes out on this window's channel as well as
        // onto the chart.
        _view.UserSymbolHandler = symbol => SendSymbolToChannel(symbol);
        // A chip leaves when its window closes (RemoveForm) and when it asks for the
        // removal; either way a chart holding it takes it off too.
        SurfedWindows.ChipChanged += OnSurfChipChanged;

        Controls.Add(new WinFormsIntegration.ElementHost
        {
            Dock = DockStyle.Fill,
            Child = _view,
        });

        // Snap to grid follows the app setting; an aspect ratio lock (the window menu)
        // drops it, and it comes back when unlocked.
        SetSnapToGrid(GuiEnvironment.SnapToGrid);
    }

    /// <summary>
    /// Where a new Chart v2 window opens: the last one used again, unless a bag has
    /// been saved as the default. The bag keeps every knob a chart has, so new
    /// windows start the way the last one was used.
    /// </summary>
    public static ChartV2Defaults StartingPoint(string symbol)
    {
        ChartV2Defaults fromLastUsed = ChartV2Environment.LoadDefaults();
        // Colours are dropped from the last-used bag before anything else; the saved default below
        // is layered over it as it stands.
        DropOwnColors(fromLastUsed);
        ChartV2Defaults? saved = ChartV2Environment.LoadSavedDefault();
        if (saved != null)
        {
            // Only what the save actually wrote down: an older saved file still opens
            // a new window the way the last one was used, just one setting short.
            if (saved.Has("minutes"))
            {
                fromLastUsed.Minutes = saved.Minutes;
            }

            // An old saved file says "extended" once; a new-style one has both halves.
            if (saved.Has("pre") || saved.Has("extended"))
            {
                fromLastUsed.Pre = saved.Pre;
                fromLastUsed.Post = saved.Post;
            }

            if (saved.Has("candleStyle"))
            {
                fromLastUsed.CandleStyle = saved.CandleStyle;
            }

            if (saved.Has("indicators"))
            {
                fromLastUsed.Indicators = saved.Indicators;
            }

            if (saved.Has("tiWave"))
            {
                fromLastUsed.TiWave = saved.TiWave;
            }

            if (saved.Has("volumeHorizontal"))
            {
                fromLastUsed.VolumeHorizontal = saved.VolumeHorizontal;
            }

            if (saved.Has("pip"))
            {
                fromLastUsed.Pip = saved.Pip;
            }

            if (saved.Has("alertStrip"))
            {
                fromLastUsed.Alerts = saved.Alerts;
            }

            if (saved.Has("trades"))
            {
                fromLastUsed.Trades = saved.Trades;
            }

            if (saved.Has("stockPanel"))
            {
                fromLastUsed.StockPanel = saved.StockPanel;
            }

            if (saved.Has("timeframes"))
            {
                fromLastUsed.Timeframes = saved.Timeframes;
            }

            if (saved.Has("drawingTools"))
            {
                fromLastUsed.DrawingTools = saved.DrawingTools;
            }

            if (saved.Has("watermark"))
            {
                fromLastUsed.Watermark = saved.Watermark;
            }

            if (saved.Has("changeLabel"))
            {
                fromLastUsed.ChangeLabel = saved.ChangeLabel;
            }

            // Older bags do not know the crosshair, the zoom pad, or the lookup;
            // they take theirs from the last window used.
            if (saved.Has("crosshair"))
            {
                fromLastUsed.Crosshair = saved.Crosshair;
            }

            if (saved.Has("zoomPad"))
            {
                fromLastUsed.ZoomPad = saved.ZoomPad;
            }

            if (saved.Has("symbolLookup"))
            {
                fromLastUsed.SymbolLookup = saved.SymbolLookup;
            }

            if (saved.Has("earnings"))
            {
                fromLastUsed.Earnings = saved.Earnings;
            }

            if (saved.Has("volume"))
            {
                fromLastUsed.Volume = saved.Volume;
            }

            if (saved.Has("studies"))
            {
                fromLastUsed.Studies = saved.Studies;
            }

            // The folding of the window itself: an older file takes what the
            // window it is chosen for already does.
            if (saved.Has("compact"))
            {
                fromLastUsed.Compact = saved.Compact;
            }

            if (saved.Has("compactRows"))
            {
                fromLastUsed.CompactRows = saved.CompactRows;
            }

            if (saved.Has("moreFolds"))
            {
                fromLastUsed.MoreFolds = saved.MoreFolds;
            }
        }

        // A saved file is a starting point, not a standing order: any control a new window
        // has is back with its boards, whatever the bag or the file wrote down.
        fromLastUsed.Studies = ChartStudyState.ForANewChart(fromLastUsed.Studies);

        // Whatever the caller names (ctrl-D, a copy under a new symbol) is the symbol.
        if (!string.IsNullOrWhiteSpace(symbol))
        {
            fromLastUsed.Symbol = symbol.Trim().ToUpperInvariant();
        }

        return fromLastUsed;
    }

    /// <summary>
    /// Candle colors are not a window setting any longer: a bag saved by a window
    /// that still had its own colors sheds them, whatever the file or the caller
    /// had written down.
    /// </summary>
    public static void DropOwnColors(ChartV2Defaults defaults)
    {
        defaults.CandleStyle = CandleStyle.WithoutColors(defaults.CandleStyle);
        defaults.Indicators = Indicators.IndicatorSet.WithoutColors(defaults.Indicators);
        defaults.TiWave = TiWaveSettings.WithoutColors(defaults.TiWave);
        defaults.VolumeHorizontal =
            VolumeHorizontalSettings.WithoutColors(defaults.VolumeHorizontal);
    }

    private static string TitleFor(string? symbol) =>
        string.IsNullOrEmpty(symbol) ? "Chart v2" : $"{symbol} - Chart v2";

    /// <summary>
    /// What a new Chart v2 window opens with: the knobs behind the gear menu and
    /// the candle colors, written down and handed to the next one. After a restart
    /// it is these same knobs with the window's compact sizing layered over them:
    /// the statics are the folding last in use, and what the user then does apart
    /// stays for the next window, unless the menu asked for the other folding.
    /// </summary>
    private void RememberDefaults()
    {
        ChartV2Defaults defaults = CurrentDefaults();
        DropOwnColors(defaults);
        ChartV2Defaults? saved = null;
        // A folding that differs from the one last seen was changed on this window, through the
        // menu, so it becomes the folding saved for the next window.
        if (defaults.Compact != _compactSeen || defaults.CompactRows != _rowsSeen)
        {
            // The menu put this folding on the window, or this window started it
            // last time: it is the folding in use, seen on the next window too.
            _compactSeen = defaults.Compact;
            _rowsSeen = defaults.CompactRows;
        }
        else
        {
            // An unchanged folding keeps what the stored defaults already hold, so a plain state
            // change here does not overwrite a folding another window saved.
            saved = ChartV2Environment.LoadDefaults();
            defaults.Compact = saved.Compact;
            defaults.CompactRows = saved.CompactRows;
        }

        // Fold points follow the same rule as the folding: a change made here is saved, otherwise
        // the stored value stays.
        if (defaults.MoreFolds != _foldsSeen)
        {
            // The menu changed the fold points; the next window sees it.
            _foldsSeen = defaults.MoreFolds;
        }
        else
        {
            // This loads the stored defaults at most once; it is reused when the folding branch
            // above already read them.
            saved ??= ChartV2Environment.LoadDefaults();
            defaults.MoreFolds = saved.MoreFolds;
        }

        ChartV2Environment.SaveDefaults(defaults);
    }

    private ChartV2Defaults CurrentDefaults() => new()
    {
        Symbol = _view.Symbol,
        // The window as it stands, not any layout it was opened under.
        Minutes = _view.LayoutMinutes,
        Pre = _view.Pre,
        Post = _view.Post,
        CandleStyle = _view.CandleStyle.Save(),
        Indicators = _view.IndicatorsJson,
        TiWave = _view.TiWaveJson,
        VolumeHorizontal = _view.VolumeHorizontalDefaultJson,
        Pip = _view.PipJson,
        Alerts = _view.AlertsJson,
        Trades = _view.TradeFlagsJson,
        StockPanel = _view.StockPanelJson,
        Timeframes = _view.TimeframesText,
        DrawingTools = _view.ShowDrawingTools,
        Watermark = _view.ShowWatermark,
        ChangeLabel = _view.ShowChangeLabel,
        Crosshair = _view.ShowCrosshair,
        ZoomPad = _view.ShowZoomPad,
        SymbolLookup = _view.SymbolLookupOn,
        Earnings = _view.ShowEarnings,
        Volume = _view.ShowVolume,
        Studies = _view.StudiesText,
        Compact = _view.Compact,
        CompactRows = _view.CompactRows,
        MoreFolds = _view.MoreFoldsText,
    };

    protected override Size DefaultClientSize => new(1100, 640);

    /// <summary>The one link color the window keeps, here as the dock-customize menu owns it.</summary>
    protected override string LinkChannel
    {
        get => _linkChannel;
        set => SetLinkChannel(value);
    }

    /// <summary>Redraws the link icon in the new theme.</summary>
    private void OnThemeChanged(object? sender, EventArgs e)
    {
        // Late, after the handle is gone; the posted repaint must not reach through
        // a disposed form ("Cannot access a disposed object").
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke((Action)ShowLinkIcon);
        }
        else
        {
            ShowLinkIcon();
        }
    }

    /// <summary>A chip in the window was taken down somewhere: its X, an eject, or closing it.</summary>
    private void OnSurfChipChanged()
    {
        if (IsDisposed || Disposing)
        {
            return;
        }

        if (InvokeRequired)
        {
            BeginInvoke((Action)_view.ClearSurfedFrom);
        }
        else
        {
            _view.ClearSurfedFrom();
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // The static events are unhooked here, so the shared services do not keep calling into a
        // closed window.
        ModernThemeService.Changed -= OnThemeChanged;
        SurfedWindows.ChipChanged -= OnSurfChipChanged;
        _view.Dispose();
        base.OnFormClosed(e);
    }

    /// <summary>
    /// A linked symbol change drives the chart. The headline says where the trade came from,
    /// when the row that sent the symbol knows: Surf's chip, the Scanner's tab title.
    /// </summary>
    public void ChangeSymbol(string symbol, RowData? rowData, string sourceWindow)
    {
        // With linking off, symbols from other windows are ignored; blank symbols are always
        // ignored.
        if (!_linkEnabled || string.IsNullOrWhiteSpace(symbol))
        {
            return;
        }

        // Link callbacks can arrive off the UI thread; the view is only ever touched on the form's
        // thread.
        if (InvokeRequired)
        {
            BeginInvoke((MethodInvoker)(() =>
            {
                _view.SetSymbol(symbol);
                _view.SetLinkedTrade(ChartLinkedTradeReader.FromRow(rowData));
                _view.SetLinkedAlert(ChartLinkedAlertReader.FromRow(rowData, symbol, _connectionMaster.SendManager));
                ShowSurfedFrom(sourceWindow);
            }));
        }
        else
        {
            _view.SetSymbol(symbol);
            _view.SetLinkedTrade(ChartLinkedTradeReader.FromRow(rowData));
            _view.SetLinkedAlert(ChartLinkedAlertReader.FromRow(rowData, symbol, _connectionMaster.SendManager));
            ShowSurfedFrom(sourceWindow);
        }
    }

    /// <summary>A linked symbol says where it came from; a change without that knows it not and leaves the window as it stands.</summary>
    private void ShowSurfedFrom(string sourceWindow)
    {
        if (!string.IsNullOrWhiteSpace(sourceWindow))
        {
            _view.ShowSurfedFrom(sourceWindow);
        }
    }

    public string? CurrentSymbol() => _view.Symbol;

    // ---- linking ----

    string IAcceptSymbolLinking.LinkChannel
    {
        get => _linkChannel;
        set => SetLinkChannel(value);
    }

    bool IAcceptSymbolLinking.LinkEnabled
    {
        get => _linkEnabled;
        set { _linkEnabled = value; ShowLinkIcon(); }
    }

    void ISymbolLinkingChannel.SetLinkChannel(string linkChannel) => SetLinkChannel(linkChannel);

    string ISymbolLinkingChannel.GetLinkChannel() => _linkChannel;

    private void SetLinkChannel(string? linkChannel)
    {
        // A null or empty channel falls back to the default channel, so the window always has a
        // channel.
        _linkChannel = string.IsNullOrEmpty(linkChannel)
            ? SymbolLinkChannels.DefaultLinkChannel
            : linkChannel;
        ShowLinkIcon();
    }

    /// <summary>
    /// Shows the channel plainly, letter and linked state, instead of making you open a
    /// dialog to check what a tab is tied to.
    /// </summary>
    private void ShowLinkIcon()
    {
        SymbolLinkingChannelsHelper.SetFormIcon(this,
            ChartTitleIcon.For(_linkChannel, _linkEnabled,
                DockLinkColors.ColorFor(CurrentDock?.DockLinkColorName)));
        RefreshFrameIcon();
    }

    public override void RefreshLinkColor()
    {
        ShowLinkIcon();
        base.RefreshLinkColor();
    }

    /// <summary>One place for a new symbol on this chart's channel: the globe, a poked row,
    /// a picked ticker.</summary>
    private bool SendSymbolToChannel(string symbol)
    {
        // Returning false tells the view the symbol was not sent, when linking is off or the
        // symbol is blank.
        if (!_linkEnabled || string.IsNullOrWhiteSpace(symbol))
        {
            return false;
        }

        GuiEnvironment.RecordExternalLinkingUseCase(
            new RowData { Data = { ["SYMBOL"] = symbol } },
            "Chart", _connectionMaster.SendManager);
        string exchange = "";
        // Exchange lookup is best effort: a failed lookup sends the symbol with an empty exchange.
        try
        {
            CyleNia.ZenbeLio.SymbolDetailsCacheManager.Info? details = _connectionMaster.SymbolDetailsCacheManager.Request(symbol);
            exchange = details == null ? "" : details.Exchange;
        }
        catch (Exception)
        {
        }

        GuiEnvironment.sendSymbolToExternalConnector(
            symbol, exchange, "", this, null, false, "", false, _linkChannel,
            GuiEnvironment.GetDockWindowID(this));

        // The view changes only when the symbol differs, ignoring case, so sending the symbol
        // already shown causes no reload.
        if (!string.Equals(_view.Symbol, symbol, StringComparison.OrdinalIgnoreCase))
        {
            _view.SetSymbol(symbol);
        }

        return true;
    }

    public override WindowIconCache WindowIconCache => ChartIcon;

    /// <summary>The chart glyph behind the channel letter on the frame.</summary>
    protected override WpfMedia.Geometry? FrameGlyph => ModernIcons.Get("Mc.Icon.Chart");

    private static readonly WindowIconCache ChartIcon = new("CHARTS");

    public override void SaveLayout(XmlNode? parent)
    {
        XmlNode node = LayoutManager.SaveBase(parent, this, FORM_TYPE, ActualSize, null);

        // Secondary data (CONNECTION/SYMBOL/MINUTES/...) joins what SaveBase
        // wrote already.
        node.SetProperty("CONNECTION", GuiEnvironment.ConnectionName(_connectionMaster));
        node.SetProperty("SYMBOL", _view.Symbol);
        // The timeframe the window has, not one a layout is being changed for.
        node.SetProperty("MINUTES", _view.LayoutMinutes.ToString());
        // LIVE_FRAME is written only when it is non-zero; on restore a missing key reads as 0.
        if (_view.LayoutLiveFrame != 0)
        {
            // Nothing is written at the 0 default, and an older file never has this key.
            node.SetProperty("LIVE_FRAME", _view.LayoutLiveFrame.ToString());
        }

        // EXTENDED is still written next to the two halves it was split into, for readers that
        // know only EXTENDED.
        node.SetProperty("EXTENDED", _view.Extended.ToString());
        // The two halves of the extended hours toggle: older files have only
        // EXTENDED, which became both of these.
        node.SetProperty("PRE_MARKET", _view.Pre.ToString());
        node.SetProperty("POST_MARKET", _view.Post.ToString());
        node.SetProperty("CANDLE_STYLE", _view.CandleStyle.Save());
        node.SetProperty("INDICATORS", _view.IndicatorsJson);
        node.SetProperty("TI_WAVE", _view.TiWaveJson);
        node.SetProperty("VOLUME_HORIZONTAL", _view.VolumeHorizontalJson);
        node.SetProperty("PIP", _view.PipJson);
        node.SetProperty("ALERT_STRIP", _view.AlertsJson);
        node.SetProperty("TRADE_FLAGS", _view.TradeFlagsJson);
        node.SetProperty("STOCK_PANEL", _view.StockPanelJson);
        node.SetProperty("TIMEFRAMES", _view.TimeframesText);
        node.SetProperty("DRAWING_TOOLS", _view.ShowDrawingTools.ToString());
        node.SetProperty("WATERMARK", _view.ShowWatermark.ToString());
        node.SetProperty("CHANGE_LABEL", _view.ShowChangeLabel.ToString());
        node.SetProperty("EARNINGS", _view.ShowEarnings.ToString());
        node.SetProperty("VOLUME", _view.ShowVolume.ToString());
        node.SetProperty("STUDIES", _view.StudiesText);
        // The on-screen line of the folding: the menu toggle when a menu chose it,
        // else what the user last did apart.
        node.SetProperty("COMPACT", _view.Compact.ToString());
        node.SetProperty("COMPACT_ROWS", _view.CompactRows.ToString());
        node.SetProperty("MORE_FOLDS", _view.MoreFoldsText);
        node.SetProperty("MAGNET", _view.Magnet.ToString());
        node.SetProperty("KEEP_DRAWING", _view.KeepDrawing.ToString());
        node.SetProperty("GRID_LINES", _view.ShowGrid.ToString());
        node.SetProperty("CROSS_HAIRS", _view.ShowCrosshair.ToString());
        node.SetProperty("ZOOM_PAD", _view.ShowZoomPad.ToString());
        node.SetProperty("SYMBOL_LOOKUP", _view.SymbolLookupOn.ToString());
        node.SetProperty("LINK_CHANNEL", _linkChannel);
        node.SetProperty("LINK_ENABLED", _linkEnabled.ToString());
        // The window's own dark or light, only once it has broken with the app's.
        if (_view.OwnThemeName is { } scheme)
        {
            node.SetProperty("OWN_THEME", scheme);
        }

        if (_view.OwnAccentName is { } accent)
        {
            node.SetProperty("OWN_ACCENT", accent);
        }
    }

    public void Restore(XmlNode description, bool ignorePosition, bool cascadePosition,
        bool dockPanelMode = false, string mainDockPanelName = "",
        string mainDockPanelTitle = "", string dockPanelID = "")
    {
        LayoutManager.RestoreBase(description, this, ignorePosition, cascadePosition, null, false,
            dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID);
        // A missing or unreadable MAGNET value falls back to Off instead of failing the restore.
        MagnetMode magnet = Enum.TryParse(
            description.Property("MAGNET", MagnetMode.Off.ToString()), out MagnetMode m)
            ? m
            : MagnetMode.Off;
        _view.Magnet = magnet;
        _view.KeepDrawing = description.Property("KEEP_DRAWING", false);
        _view.ShowGrid = description.Property("GRID_LINES", true);
        _view.ShowCrosshair = description.Property("CROSS_HAIRS", true);
        _view.ShowZoomPad = description.Property("ZOOM_PAD", true);
        _view.SymbolLookupOn = description.Property("SYMBOL_LOOKUP", false);
        // A window saved with its own dark or light scheme opens that way; null puts it back
        // on the app's.
        _view.SetOwnTheme(description.Property("OWN_THEME", (string?)null), description.Property("OWN_ACCENT", (string?)null));
        _linkEnabled = description.Property("LINK_ENABLED", true);
        // The saved channel goes through SetLinkChannel, so an empty value still ends on the
        // default channel.
        SetLinkChannel(description.Property("LINK_CHANNEL", _linkChannel));

        KeepLinkChannelToDockState();
    }

    public static void RegisterLayout()
    {
        LayoutManager.Instance().AddRestoreRule(
            FORM_TYPE,
            (description, ignorePosition, cascadePosition, dockPanelMode, mainDockPanelName, mainDockPanelTitle, dockPanelID) =>
            {
                IConnectionMaster? connectionMaster =
                    GuiEnvironment.FindConnectionMaster(description.Property("CONNECTION", ""));
                // A layout whose connection cannot be found opens no window at all.
                if (connectionMaster == null)
                {
                    return;
                }

                ChartV2Defaults start = new()
                {
                    Symbol = description.Property("SYMBOL", "SPY"),
                    Minutes = description.Property("MINUTES", 5),
                    LiveFrame = description.Property("LIVE_FRAME", 0),
                    // A layout before the two toggles became two: EXTENDED alone
                    // is what both of them meant then.
                    Pre = description.Property("PRE_MARKET", description.Property("EXTENDED", true)),
                    Post = description.Property("POST_MARKET", description.Property("EXTENDED", true)),
                    CandleStyle = description.Property("CANDLE_STYLE", ""),
                    Indicators = description.Property("INDICATORS", ""),
                    TiWave = description.Property("TI_WAVE", ""),
                    VolumeHorizontal = description.Property("VOLUME_HORIZONTAL", ""),
                    Pip = description.Property("PIP", ""),
                    Alerts = description.Property("ALERT_STRIP", ""),
                    Trades = description.Property("TRADE_FLAGS", ""),
                    StockPanel = StockPanelState.SavedOrFolded(description.Property("STOCK_PANEL", (string?)null)),
                    Timeframes = description.Property("TIMEFRAMES", ""),
                    DrawingTools = description.Property("DRAWING_TOOLS", true),
                    Watermark = description.Property("WATERMARK", true),
                    ChangeLabel = description.Property("CHANGE_LABEL", true),
                    Earnings = description.Property("EARNINGS", true),
                    Volume = description.Property("VOLUME", true),
                    Studies = description.Property("STUDIES", ""),
                    Compact = description.Property("COMPACT", false),
                    CompactRows = description.Property("COMPACT_ROWS", false),
                    MoreFolds = description.Property("MORE_FOLDS", ""),
                };

                // The constructor builds the view from the start bag; Restore then applies the
                // keys that bag does not carry.
                ChartWindowV2 window = new(connectionMaster, start);
                window.Restore(
                    description,
                    ignorePosition,
                    cascadePosition,
                    dockPanelMode,
                    mainDockPanelName,
                    mainDockPanelTitle,
                    dockPanelID);
                // The flag is used up once: only the first window restored after a main menu click
                // is placed by SetWindowOpeningPosition.
                if (GuiEnvironment.CLICKED_MAIN_FORM_MENU)
                {
                    GuiEnvironment.CLICKED_MAIN_FORM_MENU = false;
                    GuiEnvironment.SetWindowOpeningPosition(window, null);
                }
            }
        );
    }

    // ---- the hamburger menu: the other windows, done a Chart v2 way ----

    private ChartWindowServices BuildServices() => new()
    {
        // The same copy the toolkit's ctrl-D sends.
        Duplicate = () => Guarded("copy the window", () =>
            LayoutManager.Instance().Duplicate(this, false, "", "", "")),
        SaveAs = () => Guarded("save the window", SaveAs),
        SaveAsDefault = () => Guarded("save the default", SaveAsDefault),
        ForgetSavedDefault = () => Guarded("forget the default", () =>
        {
            ChartV2Environment.ForgetSavedDefault();
            _view.Say("New Chart v2 windows start from the last one used again");
        }),
        HasSavedDefault = () => ChartV2Environment.HasSavedDefault,
        LinkState = LinkStateNow,
        SetLinkEnabled = enabled =>
        {
            _linkEnabled = enabled;
            ShowLinkIcon();
        },
        SetLinkChannel = SetLinkChannel,
        SendToChart = symbol => Guarded("open a chart", () => SendToChart(symbol)),
        SendToSingleStock = symbol => Guarded("open the single stock window", () => SendToSingleStock(symbol)),
        SendToX = symbol => Guarded("send to X", () => SendToX(symbol)),
        SendToWeb = symbol => Guarded("open the web page", () => SendToWeb(symbol)),
        SymbolLists = SymbolListsNow,
        AddToSymbolList = (id, symbol) => Guarded("add to the list", () => AddToSymbolList(id, symbol)),
        ClearRecentLists = () => Guarded("clear the recent lists", ClearRecentLists),
        ManageSymbolLists = () => Guarded("open the symbol lists", ManageSymbolLists),
        // Only when the Assistant supports the Chart tab; the Off build leaves it out of the menu.
        ReadChart = CyleNia.TIProGUI.AssistantV2.AssistantController.ChartReadOffered
            ? () => Guarded("read the chart", () =>
            {
                // The spinner is stopped here and the exception is thrown again, so Guarded still
                // shows the message.
                try { ReadChart(); }
                catch (Exception)
                {
                    // Do not leave the button spinning.
                    _view.ReadingChart = false;
                    throw;
                }
            })
            : null,
        AspectState = AspectStateNow,
        SetAspect = mode => Guarded("lock the aspect ratio", () => ApplyAspect(mode)),
    };

    /// <summary>
    /// The menu needs only the dock's own machinery; a bug there must not take the
    /// whole window down with it, so it says so instead.
    /// </summary>
    private void Guarded(string what, Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            // Every menu action ends here on failure; the message is shown in the view and the
            // window stays open.
            _view.Say($"Could not {what}: {ex.Message}");
        }
    }

    /// <summary>
    /// Save As: the layout file dialog, aimed at the layout directory, offering the
    /// name last saved under (quoted).
    /// </summary>
    private void SaveAs()
    {
        LayoutManager layouts = LayoutManager.Instance();
        using SaveFileDialog dialog = new();
        if (layouts.Directory != null)
        {
            dialog.InitialDirectory = layouts.Directory;
        }

        dialog.Filter = "Window files (*.WTI)|*.WTI";
        dialog.DefaultExt = "WTI";
        dialog.FileName = FileNameMethod.QuoteFileName(
            _fileNameSaved ?? "Chart v2 - " + _view.Symbol);
        // Anything but OK leaves the layout unsaved and keeps the remembered file name as it was.
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        layouts.SaveOne(this, dialog.FileName);
        // Only the file name is kept, without its folder; the dialog offers it again next time in
        // the layout directory.
        _fileNameSaved = Path.GetFileName(dialog.FileName);
        _view.Say($"Saved {_fileNameSaved}");
    }

    private void SaveAsDefault()
    {
        ChartV2Environment.SaveSavedDefault(CurrentDefaults());
        _view.Say("Saved as the default for new Chart v2 windows");
    }

    /// <summary>
    /// Where this window stands now: who it listens to, and every other window it
    /// could listen to, in the same colors the dropdown uses.
    /// </summary>
    private ChartLinkState LinkStateNow()
    {
        ChartLinkState state = new() { Enabled = _linkEnabled, Channel = _linkChannel };
        // An empty dock window ID means the window is not docked.
        bool undocked = string.IsNullOrEmpty(GuiEnvironment.GetDockWindowID(this));
        foreach (KeyValuePair<string, System.Drawing.Color> channel in SymbolLinkChannels.Channels)
        {
            if (channel.Key == SymbolLinkChannels.DockWindowChannel && undocked)
            {
                // Offering the dock window channel needs a dock to read from.
                continue;
            }

            state.Choices.Add(new ChartLinkChoice
            {
                Name = channel.Key,
                Color = WpfMedia.Color.FromRgb(channel.Value.R, channel.Value.G, channel.Value.B),
            });
        }

        // The default channel is always offered, first.
        if (!state.Choices.Any(c => c.Name == SymbolLinkChannels.DefaultLinkChannel))
        {
            WpfMedia.Color defaultColor = SymbolLinkChannels.Channels.TryGetValue(
                    "Blue", out System.Drawing.Color dc)
                ? WpfMedia.Color.FromRgb(dc.R, dc.G, dc.B)
                : WpfMedia.Color.FromRgb(59, 130, 246);
            state.Choices.Insert(0, new ChartLinkChoice
            {
                Name = SymbolLinkChannels.DefaultLinkChannel,
                Color = defaultColor,
            });
        }

        return state;
    }

    /// <summary>
    /// A new Chart v2 window with this one's symbol in it, wherever it came from:
    /// the custom code the toolkit left behind when one was wired, else a plain
    /// window next to this one.
    /// </summary>
    private void SendToChart(string symbol)
    {
        // When custom send-to-chart code is set, it replaces the new-window path entirely.
        if (GuiEnvironment.CustomSendToChartCode != null)
        {
            GuiEnvironment.CustomSendToChartCode(symbol);
        }
        else
        {
            ChartWindowV2 window = new(_connectionMaster, symbol);
            GuiEnvironment.SetWindowOpeningPosition(window, this);
            window.Show();
        }
    }

    private void SendToSingleStock(string symbol)
    {
        if (GuiEnvironment.CustomSendToSingleStockCode != null)
        {
            GuiEnvironment.CustomSendToSingleStockCode(symbol);
        }
        else
        {
            SingleStockWindowV2.OpenNewSingleStockWindow(symbol, this, false, "", "", "");
        }
    }

    private void SendToX(string symbol)
    {
        makeSendToContextMenu.sendToTwitter(
            new RowData { Data = { ["SYMBOL"] = symbol } },
            "CHART", "CHART");
    }

    private void SendToWeb(string symbol)
    {
        WebLink web = WebLink.GetInstance();
        web.updateSymbol(symbol);
        web.SetLinkChannel(_linkChannel);
        web.Show();
        // Only a minimised or maximised page is restored and brought to the front; one already
        // normal is left where it is.
        if (web.WindowState != FormWindowState.Normal)
        {
            web.WindowState = FormWindowState.Normal;
            web.BringToFront();
        }

        GuiEnvironment.SetWindowOpeningPosition(web, this);
        web.navigate();
    }

    private static int MostRecentLists =>
        GuiEnvironment.XmlConfig.Node("SEND_TO_DYNAMIC").Node("MAX_RECENT_SYMBOL_LISTS")
            .Property("VALUE", 20);

    private ChartSymbolLists SymbolListsNow()
    {
        SymbolListsCacheManager manager = GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster);
        ChartSymbolLists lists = new();
        int maximum = MostRecentLists;
        // The loop runs over a copy, because entries are removed from the list while it is walked.
        foreach (int recent in GuiEnvironment.RecentSymbolLists.ToList())
        {
            string name = manager.GetListName(recent, "");
            if (name.Equals(""))
            {
                // The list is gone from the server: forget it.
                GuiEnvironment.RecentSymbolLists.Remove(recent);
            }
            else if (lists.Recent.Count >= maximum)
            {
                GuiEnvironment.RecentSymbolLists.Remove(recent);
            }
            else
            {
                lists.Recent.Add(new ChartSymbolList { Id = recent, Name = name });
            }
        }

        foreach (SymbolListsCacheManager.SymbolListInfo info in manager.GetSymbolLists())
        {
            lists.All.Add(new ChartSymbolList { Id = info.Id, Name = info.Name });
        }

        return lists;
    }

    private void AddToSymbolList(int id, string symbol)
    {
        GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster).AddSymbol(id, symbol);
        // Newest first, once, same cap.
        GuiEnvironment.RecentSymbolLists.Remove(id);
        if (GuiEnvironment.RecentSymbolLists.Count >= MostRecentLists)
        {
            GuiEnvironment.RecentSymbolLists.RemoveAt(GuiEnvironment.RecentSymbolLists.Count - 1);
        }

        GuiEnvironment.RecentSymbolLists.Insert(0, id);
        _view.Say($"Added {symbol} to {GuiEnvironment.GetSymbolListsCacheManager(_connectionMaster).GetListName(id, "")}");
    }

    private void ClearRecentLists()
    {
        // SendToDynamic's dialog: same words, same yes/no, same caption.
        List<XmlNode> phrases = GuiEnvironment.XmlConfig.Node("SEND_TO_DYNAMIC").Node("PHRASES");
        string question = XmlHelper.PropertyForCulture(
            phrases.Node("CLEAR_RECENT_SYMBOL_LISTS_Q"), "TEXT",
            "Clear the recent symbol lists?");
        string caption = XmlHelper.PropertyForCulture(
                phrases.Node("CLEAR_RECENT_SYMBOL_LISTS_CAPTION"), "TEXT", "Clear Recent List");
        if (MessageBox.Show(this, question, caption,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            GuiEnvironment.RecentSymbolLists.Clear();
        }
    }

    private void ManageSymbolLists()
    {
        // SendToDynamic: restore, center, show, straighten its font, bring it in front.
        GuiEnvironment.symbolListForm.WindowState = FormWindowState.Normal;
        GuiEnvironment.SetWindowOpeningPosition(GuiEnvironment.symbolListForm, this);
        GuiEnvironment.symbolListForm.Visible = true;
        GuiEnvironment.symbolListForm.selectTheFont();
        GuiEnvironment.symbolListForm.BringToFront();
    }

    // ---- the aspect ratio lock ----

    /// <summary>
    /// While the lock is on, every resize the user makes keeps the ratio: dragging a
    /// corner moves together, dragging an edge moves the one across from it.
    /// </summary>
    private ChartAspectMode _aspectMode = ChartAspectMode.Off;

    /// <summary>The shape the window keeps while the lock is on: width / height.</summary>
    public double AspectRatio => _aspectRatio;

    public ChartAspectMode AspectMode => _aspectMode;

    /// <summary>Offered only in development mode.</summary>
    private ChartAspectState AspectStateNow() => new()
    {
        Available = GuiEnvironment.DevelopmentMode,
        // A docked window keeps its host's size; the lock means nothing there.
        Enabled = !IsDocked && WindowState == FormWindowState.Normal,
        Mode = _aspectMode,
    };

    /// <summary>
    /// Width / height, what the lock keeps through every resize while it is on.
    /// 1 for the square lock.
    /// </summary>
    private double _aspectRatio = 1.0;

    /// <summary>
    /// Locks the window to its current shape or to a square, and keeps grid
    /// locking off while it is on: which grid lines a resize snaps to is not a
    /// question with an aspect ratio in the picture.
    /// </summary>
    public void ApplyAspect(ChartAspectMode mode)
    {
        // A lock asked for after the window is gone does nothing.
        if (IsDisposed || Disposing)
        {
            return;
        }

        _aspectMode = mode;
        if (mode == ChartAspectMode.Off)
        {
            // Unlocking puts snap-to-grid back to the app setting, not to what it was before the
            // lock.
            SetSnapToGrid(GuiEnvironment.SnapToGrid);
            _view.Say("Aspect ratio unlocked");
            return;
        }

        // Grid snapping is turned off before the resize below, so it cannot fight the locked
        // shape.
        SetSnapToGrid(false);
        if (mode == ChartAspectMode.Square)
        {
            // The square side that fits the window as it stands, with the
            // minimum size the way a resize keeps it.
            int side = AspectRatioMath.SquareSide(
                Width, Height,
                MinimumSize.Width, MinimumSize.Height);
            _aspectRatio = 1.0;
            Size = new Size(side, side);
            _view.Say($"Aspect ratio locked at 1:1 ({Width} x {Height})");
        }
        else
        {
            // The ratio is the window's shape now; a 1100 x 640 window locks at about 1.719:1.
            _aspectRatio = AspectRatioMath.RatioOf(Width, Height);
            _view.Say($"Aspect ratio locked at {_aspectRatio.ToString("0.###", CultureInfo.CurrentCulture)}:1 ({Width} x {Height})");
        }
    }

    /// <summary>
    /// Where the aspect lock meets the resize. Windows says which edge is being
    /// dragged and where the rectangle wants to land; the rectangle comes back
    /// with the same shape, and the edge the user is not dragging stays where
    /// it was.
    /// </summary>
    private const int WM_SIZING = 0x0214;

    protected override void WndProc(ref Message m)
    {
        // Only a locked window rewrites WM_SIZING, and only when lParam points at a rectangle;
        // with the lock off every message goes straight to the base handler.
        if (m.Msg == WM_SIZING && _aspectMode != ChartAspectMode.Off && m.LParam != IntPtr.Zero)
        {
            // The base handler runs first, so the rectangle is rewritten after it; the ratio lock
            // has the last say on where the frame lands.
            base.WndProc(ref m);
            try
            {
                // lParam holds the drag rectangle in screen coordinates as left, top, right,
                // bottom; NativeRect keeps that field order so the marshal reads and writes it as
                // is.
                NativeRect rectangle = (NativeRect)Marshal.PtrToStructure(m.LParam, typeof(NativeRect))!;
                AspectBox adjusted = AspectRatioMath.Keep(
                    new AspectBox(rectangle.Left, rectangle.Top, rectangle.Right, rectangle.Bottom),
                    (SizingEdge)(int)m.WParam, _aspectRatio,
                    MinimumSize.Width, MinimumSize.Height);
                rectangle.Left = adjusted.Left;
                rectangle.Top = adjusted.Top;
                rectangle.Right = adjusted.Right;
                rectangle.Bottom = adjusted.Bottom;
                // The adjusted rectangle is written back into the same memory Windows passed in,
                // which is how the new frame reaches the resize.
                Marshal.StructureToPtr(rectangle, m.LParam, false);
                // Returning TRUE tells Windows the rectangle was changed.
                m.Result = new IntPtr(1);
            }
            catch (Exception)
            {
                // A resize must not fail over the lock: the frame is left as the
                // user drew it, and the next drag tries again.
            }

            // The base handler already ran above, so this return keeps it from running a second
            // time for the same message.
            return;
        }

        base.WndProc(ref m);
    }

    private struct NativeRect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    // ---- AI Assistant: reading the chart ----

    /// <summary>
    /// The lookalike is not on the gather path: it is one Stocks Like This page, and
    /// this window fetches it while the briefing gathers (a failed one leaves the
    /// sentence out, it never holds the briefing back past the wait below).
    /// </summary>
    public const int LookalikeWaitMilliseconds = 6000;

    /// <summary>
    /// Gathers the chart briefing and hands it to the AI Assistant's Chart tab.
    /// The button spins until the Assistant has it.
    /// </summary>
    private void ReadChart()
    {
        string symbol = _view.Symbol;
        // A second read while one is running is ignored, and so is a read with no symbol.
        if (_view.ReadingChart || string.IsNullOrEmpty(symbol))
        {
            return;
        }

        _view.ReadingChart = true;
        GuiEnvironment.RecordUseCase("ChartV2.ReadChart", _connectionMaster.SendManager);
        _view.Say($"Reading {symbol} for the AI Assistant…");
        bool premium = CyleNia.TIProGUI.EndOfDayV2.EodRules.IsPremium(
            LayoutManager.OddsMakerAvailable, LayoutManager.OddsMakerTrials);
        // The lookalike fetch starts before the briefing gathers, so the two run side by side.
        Task<BriefingLookalike?> lookalike = FetchLookalike(symbol, LookalikeMoment());
        _view.GatherBriefing(premium, input =>
        {
            // A null briefing, or a window already closed, stops the spinner and sends nothing.
            if (input == null || IsDisposed)
            {
                _view.ReadingChart = false;
                return;
            }

            void SendToAssistant(BriefingLookalike? look)
            {
                if (IsDisposed)
                {
                    return;
                }

                input.Lookalike = look;
                string question = ChartBriefing.DefaultQuestion(symbol);
                string context = ChartBriefing.Build(input);
                // The message sent to the Assistant is built with a limit of 10000.
                string message = ChartBriefing.Message(question, context, 10000);
                Task send;
                try
                {
                    send = AssistantWindowFor().ReadChart(question, message, symbol, input.Minutes, context);
                }
                catch (Exception ex)
                {
                    _view.ReadingChart = false;
                    _view.Say("Could not open the AI Assistant: " + ex.Message);
                    return;
                }

                // The spinner stops once the send task ends, whether it succeeded or failed, and
                // always back on the UI thread.
                _ = send.ContinueWith(t =>
                {
                    try
                    {
                        if (!IsDisposed && IsHandleCreated)
                        {
                            BeginInvoke((Action)(() => _view.ReadingChart = false));
                        }
                    }
                    catch (InvalidOperationException)
                    {
                        // Closed between the check above and the Begin: no spinner left to stop.
                    }
                }, TaskScheduler.Default);
            }

            // The lookalike is not worth the whole briefing: wait a few seconds for it, then
            // the briefing goes without it.
            _ = Task.WhenAny(lookalike, Task.Delay(LookalikeWaitMilliseconds)).ContinueWith(t =>
            {
                // A faulted, cancelled or still-running fetch counts as no lookalike, so reading
                // Result never blocks or throws here.
                BriefingLookalike? look = lookalike.Status == TaskStatus.RanToCompletion ? lookalike.Result : null;
                if (IsDisposed || !IsHandleCreated)
                {
                    return;
                }

                BeginInvoke((Action)(() => SendToAssistant(look)));
            }, TaskScheduler.Default);
        });
    }

    /// <summary>
    /// Which Stocks Like This moment the lookalike reads: the end of the chart's last
    /// intraday bar, else now.
    /// </summary>
    private double LookalikeMoment()
    {
        double now = ChartBar.ToTimeT(DateTime.UtcNow);
        ChartBar? last = _view.Canvas.Bars.Count > 0 ? _view.Canvas.Bars[_view.Canvas.Bars.Count - 1] : null;
        // For an intraday chart the moment is the end of the last bar, its start plus Minutes
        // times 60 seconds; a 5-minute bar at T ends at T + 300. Otherwise the moment is now.
        return ChartBriefing.LookalikeStart(
            last.HasValue && ChartBriefing.IsIntraday(_view.Minutes) ? last.Value.TimeT + _view.Minutes * 60 : now,
            now, 15);
    }

    /// <summary>
    /// The Stocks Like This page for <paramref name="symbol"/> as of <paramref name="timeT"/>,
    /// parsed. Null when the page has no profile (a login page, no rows for those minutes)
    /// or the page could not be had: the briefing says nothing rather than wait for it.
    /// </summary>
    private static Task<BriefingLookalike?> FetchLookalike(string symbol, double timeT) =>
        Task.Run(() =>
        {
            string url = OddsMakerV2.OmStocksLikeThis.Url(symbol, timeT, 15);
            try
            {
                // TLS 1.2 is added to the process-wide protocols, not set in place of them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var request = (HttpWebRequest)WebRequest.Create(url);
                // The HTTP timeouts match the briefing wait, so a fetch that outlasts the wait
                // also ends.
                request.Timeout = LookalikeWaitMilliseconds;
                request.ReadWriteTimeout = LookalikeWaitMilliseconds;
                request.UserAgent = "TI Pro Chart";
                string html;
                using (WebResponse response = request.GetResponse())
                using (var reader = new StreamReader(response.GetResponseStream()!, Encoding.UTF8))
                {
                    html = reader.ReadToEnd();
                }

                if (!ChartBriefing.IsStocksLikeThisProfile(html))
                {
                    CyleNia.Logging.TILogger.Warning(
                        "Read this chart: the Stocks Like This page had no profile for " + symbol +
                        " (" + (ChartBriefing.IsLoginPage(html) ? "a login page" : "no data for those minutes") +
                        "); the briefing goes without it. " + url,
                        "ChartV2.ReadChart", "", null);
                    return null;
                }

                // The profile's window is 15 minutes, ending 900 seconds after timeT.
                return ChartBriefing.FromStocksLikeThis(OddsMakerV2.OmStocksLikeThis.Parse(html), 15, timeT + 15 * 60);
            }
            catch (Exception ex)
            {
                CyleNia.Logging.TILogger.Warning(
                    "Read this chart: the Stocks Like This page could not be had for " + symbol + ": " +
                    ex.Message + " " + url,
                    "ChartV2.ReadChart", "", null);
                return null;
            }
        });

    /// <summary>
    /// One Assistant window is the Assistant. A Chart's read opens it on the Chart
    /// tab; with one already open, the tab switches in front of it instead of a
    /// second window opening behind it.
    /// </summary>
    private AssistantV2.AssistantWindowV2 AssistantWindowFor()
    {
        AssistantV2.AssistantWindowV2? existing =
            Application.OpenForms.OfType<AssistantV2.AssistantWindowV2>().FirstOrDefault(f => !f.IsDisposed);
        if (existing == null)
        {
            existing = new AssistantV2.AssistantWindowV2(_connectionMaster);
            GuiEnvironment.SetWindowOpeningPosition(existing, this);
            existing.Show();
        }
        else
        {
            // A minimised Assistant is restored first, since Show and BringToFront alone leave it
            // minimised.
            if (existing.WindowState == FormWindowState.Minimized)
            {
                existing.WindowState = FormWindowState.Normal;
            }

            existing.Show();
            existing.BringToFront();
            existing.Activate();
        }

        return existing;
    }
}
