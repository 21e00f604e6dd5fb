/*
 * Shows a bar of channel tiles, builds every tile and footer tool in code, and reports the user's
 * choices back through events instead of acting on them. The host feeds it data through
 * SetChannels, SetOpen, PictureArrived, SetStatus and the Settings and Placement properties. Each
 * of these updates private state, then either calls Rebuild, which recreates the whole tile tree
 * from the settings, or calls Fill to redraw existing tiles in place. Pictures are not fetched
 * here: Rebuild raises PictureWanted for each address not yet cached, and the host answers through
 * PictureArrived. SetPanel and SetView keep the panel size and the view setting consistent,
 * remembering the last shown size and the last non-icons view so they can be restored. An overlay
 * editor collects an own channel's name, target, picture and look and hands a ChannelEdit to the
 * host on Save, while methods such as Click, TileSize and PressTool let automation drive the bar
 * without a mouse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CyleNia.TIProGUI.ModernCard;
using CyleNia.TIProGUI.ModernTheme;
using Orientation = System.Windows.Controls.Orientation;
using Panel = System.Windows.Controls.Panel;

namespace CyleNia.TIProGUI.ChannelBarV2 {
    public partial class ChannelBarView : UserControl, IDisposable {
        // The size of an icon tile.
        public const double IconSize = 40;
        /// <summary>
        /// How thick the bar is when hidden in a column: PreferredWidth returns it in that case,
        /// and the footer reuses it as the size of the "My channels" glyph.
        /// </summary>
        public const double HiddenTabSize = 16;
        /// <summary>
        /// Own channels may carry this prefix on their Id. The edit, move and remove requests strip
        /// it, so the host receives the bare own id. An Id without the prefix is passed on
        /// unchanged.
        /// </summary>
        const string OwnPrefix = "own:";

        // Where the bar can be placed.
        public static readonly string[] Placements = { "left", "right", "top", "bottom", "window" };

        /// <summary>
        /// The last size shown other than Hidden. SetPanel, SetView and the Settings setter record
        /// it, and the hidden tab reopens the bar at it. It starts as Full, so a bar that begins
        /// hidden reopens at full size.
        /// </summary>
        ChannelPanelState _lastShown = ChannelPanelState.Full;
        // What the full view is, for Grow when it was last asked to shrink.
        ChannelView _lastFullView = ChannelView.Rail;
        // The channels the host says are on.
        readonly HashSet<string> _onIds = new HashSet<string>(StringComparer.Ordinal);
        // The channels whose windows are open.
        readonly HashSet<string> _openIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Own channels in the order SetChannels gave them. They are drawn after the page's
        /// channels and listed in the "My channels" menu.
        /// </summary>
        readonly List<ChannelItem> _own = new List<ChannelItem>();
        /// <summary>
        /// The page's channels as last given to SetChannels, before ShownPage takes out the ones in
        /// Settings.Hidden.
        /// </summary>
        readonly List<ChannelItem> _page = new List<ChannelItem>();
        // Fetched pictures by where they came from, so a strip redrawn on a theme
        // change does not blank out and fetch again.
        readonly Dictionary<string, BitmapSource> _pictures =
            new Dictionary<string, BitmapSource>(StringComparer.Ordinal);
        /// <summary>
        /// One Tile per channel tile on screen, cleared and refilled by every Rebuild. The add tile
        /// is not in it. Lookups by Id take the first match.
        /// </summary>
        readonly List<Tile> _tiles = new List<Tile>();
        /// <summary>
        /// Never null, because the Settings setter swaps null for a new instance. The Settings
        /// getter hands out this same object, and the menus change it in place before raising
        /// SettingsChanged.
        /// </summary>
        ChannelBarSettings _settings = new ChannelBarSettings();
        // Which own channel the channel editor is changing, or none for a new one.
        string _editingId;
        // What has just been chosen for the picture, until Save sends it.
        string _editorPicture;
        // The look chosen in the editor, which Save sends. -1 and "" mean it has
        // not been picked, and is worked out from the name as it is typed.
        int _editorHue = -1;
        /// <summary>
        /// Both of these choices also go back to -1 or "" when the picked swatch or cell is clicked
        /// a second time.
        /// </summary>
        string _editorGlyph = "";
        /// <summary>
        /// Set once by Dispose. The theme and font handlers queue their work on the dispatcher, and
        /// that work may run after Dispose, so it checks this flag first.
        /// </summary>
        bool _disposed;
        /// <summary>
        /// Attached in the constructor to the editor overlay. Its title is the editor heading plus
        /// " - Channel Bar", and its close callback is CloseEditor.
        /// </summary>
        OverlayCard _editorCard;
        // The options opened by the gear in the footer.
        Popup _footerPopup;
        /// <summary>
        /// When the footer popover last closed, in UTC. ToggleFooterPopover ignores a gear click
        /// within 250 ms of it. Starting at MinValue lets the first click through.
        /// </summary>
        DateTime _footerPopupClosedAt = DateTime.MinValue;
        /// <summary>
        /// Backs UndoAvailable. BuildTools reads it to decide whether the footer gets an undo
        /// button or chip.
        /// </summary>
        bool _undoAvailable;
        /// <summary>
        /// Null when the host offers no choice, "" when none is chosen, otherwise one of
        /// Placements. Only "top" and "bottom" make IsStrip true.
        /// </summary>
        string _placement;
        /// <summary>
        /// The editor's colour swatches, each holding its hue in Tag, so RefreshEditorLook can
        /// outline the picked one.
        /// </summary>
        readonly List<Border> _swatches = new List<Border>();
        /// <summary>
        /// The editor's icon cells, each holding its glyph name in Tag, for the same outlining and
        /// redrawing.
        /// </summary>
        readonly List<Border> _iconCells = new List<Border>();
        // Raised whenever the height the bar asks for may have changed.
        public event Action HeightMayHaveChanged;

        /// <summary>
        /// Wires the fixed XAML controls once and registers the resources with the theme and font
        /// services. The tiles are first built on Loaded, when Rebuild runs.
        /// </summary>
        public ChannelBarView() {
            InitializeComponent();
            ModernThemeService.Register(Resources);
            ModernFontService.Register(Resources);
            // On each load the services are unregistered and registered again, pairing with the
            // Unloaded handler that unregisters them. The bar is then rebuilt with the resources
            // now in reach, and the host is told the colours may differ.
            Loaded += (s, e) => {
                ModernThemeService.Unregister(Resources);
                ModernThemeService.Register(Resources);
                ModernFontService.Unregister(Resources);
                ModernFontService.Register(Resources);
                Rebuild();
                ColorsChanged?.Invoke();
            };
            Unloaded += (s, e) => {
                ModernThemeService.Unregister(Resources);
                ModernFontService.Unregister(Resources);
            };
            ModernThemeService.Changed += OnThemeChanged;
            ModernFontService.Changed += OnFontChanged;
            // Shrink steps Full to Icons and Icons to Hidden. Grow always goes back to Full.
            ShrinkButton.Click += (s, e) => Shrink();
            GrowButton.Click += (s, e) => SetPanel(ChannelPanelState.Full);
            MoreButton.Click += (s, e) => ShowMenu(MoreButton);
            UndoButton.Click += (s, e) => UndoRequested?.Invoke();
            // A click on the hidden tab reopens the bar at the last size shown, or at Full if that
            // was Hidden.
            HiddenTab.MouseLeftButtonUp += (s, e) =>
                SetPanel(_lastShown == ChannelPanelState.Hidden ? ChannelPanelState.Full : _lastShown);
            // A preview handler, so a right click outside any tile opens the full menu, while a
            // right click on a tile is left to that tile's own menu.
            PreviewMouseRightButtonUp += OnRightClick;
            EditorSave.Click += (s, e) => SaveEditor();
            EditorCancel.Click += (s, e) => CloseEditor();
            EditorChoosePicture.Click += (s, e) => ChoosePicture();
            EditorClearPicture.Click += (s, e) => {
                _editorPicture = "";
                EditorPictureName.Text = "A drawn tile, in the color of the name.";
            };
            // Typing a name hides the error and reseeds the preview, because an unpicked colour
            // and icon come from the name. Typing a target only hides the error.
            EditorName.TextChanged += (s, e) => { HideProblem(); RefreshEditorLook(); };
            EditorTarget.TextChanged += (s, e) => HideProblem();
            // The heading text is read each time the title is asked for, so it follows the switch
            // between "New channel" and "Edit channel".
            _editorCard = OverlayCard.Attach("ChannelEditor", EditorOverlay, EditorCard,
                () => EditorHeading.Text + " - Channel Bar", CloseEditor, false, null);
            // Sets the hidden tab, the buttons and the footer for the default settings before
            // anything has loaded.
            UpdateChrome();
        }

        /// <summary>
        /// A second call returns at once. Dispose closes the popover and detaches from both
        /// services. Handlers already queued on the dispatcher check _disposed when they run.
        /// </summary>
        public void Dispose() {
            if (_disposed) return;
            _disposed = true;
            CloseFooterPopover();
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.Unregister(Resources);
            ModernFontService.Changed -= OnFontChanged;
            ModernFontService.Unregister(Resources);
        }

        // The bar's own background colour, for the window that hosts it.
        public System.Drawing.Color BackgroundColor {
            get {
                // Reads BgBrush from the palette for these resources and drops its alpha. If that
                // entry is not a SolidColorBrush, a fixed dark colour is returned instead.
                return ModernThemeService.PaletteFor(Resources)["BgBrush"] is SolidColorBrush b
                    ? System.Drawing.Color.FromArgb(b.Color.R, b.Color.G, b.Color.B)
                    : System.Drawing.Color.FromArgb(5, 8, 11);
            }
        }
        /// <summary>
        /// The width the bar asks of its host. When hidden, a row gets 0 and any other arrangement
        /// gets HiddenTabSize. Row and Wrap get 0 and take what is left over. A column in Rail view
        /// uses the saved rail width if it is positive, otherwise the default width. Other column
        /// views use one column of ColumnTile.
        /// </summary>
        public double PreferredWidth {
            get {
                if (_settings.Panel == ChannelPanelState.Hidden)
                    return Arrange == ChannelArrangement.Row ? 0 : HiddenTabSize;
                if (Arrange != ChannelArrangement.Strip) return 0;      // across: width is whatever is left over
                return CurrentView == ChannelView.Rail
                    ? (_settings.RailWidth > 0 ? _settings.RailWidth : ChannelBarLook.DefaultWidthFor(ChannelView.Rail))
                    : ChannelBarLook.WidthForColumns(ColumnTile, 1);    // one column of the tiles
            }
        }
        // The tiles/icons column width, or 0 where none applies.
        public double ColumnTile {
            // With the Icons size and names shown this gives 170, without names IconSize (40). In
            // Tiles view it gives the saved TileWidth. Hidden, any arrangement but a column, and
            // Rail all give 0.
            get {
                if (_settings.Panel == ChannelPanelState.Hidden || Arrange != ChannelArrangement.Strip
                    || CurrentView == ChannelView.Rail) return 0;
                return _settings.Panel == ChannelPanelState.Icons
                    ? (_settings.ShowNames ? 170 : IconSize) : _settings.TileWidth;
            }
        }

        /// <summary>
        /// The channels on screen, in order, for the automation that checks the bar.
        /// </summary>
        public IList<string> ShownIds {
            // The order follows _tiles, which Rebuild fills in creation order: the shown page
            // channels first, then the own ones.
            get { return _tiles.Select(t => t.Item.Id).ToList(); }
        }

        /// <summary>
        /// Asks a channel's window to open, by its Id. What a click on the tile does, with
        /// no mouse involved — true when the channel is on the current page.
        /// </summary>
        public bool Click(string id) {
            // Only tiles that are built count. A hidden channel, or one not on the page, returns
            // false and raises nothing.
            Tile tile = _tiles.FirstOrDefault(t => t.Item.Id == id);
            if (tile == null) return false;
            var handler = ChannelClicked;
            if (handler != null) handler(tile.Item);
            return true;
        }

        /// <summary>
        /// A channel tile's size, for the automation that checks what the tile carries
        /// against its own width and height.
        /// </summary>
        public Size? TileSize(string id) {
            // Forces a layout pass on the frame so ActualWidth and ActualHeight are current even
            // right after a Rebuild. Returns null for an Id with no tile.
            Tile tile = _tiles.FirstOrDefault(t => t.Item.Id == id);
            if (tile == null) return null;
            tile.Frame.UpdateLayout();
            return new Size(tile.Frame.ActualWidth, tile.Frame.ActualHeight);
        }

        /// <summary>
        /// The text of a channel tile's name band, if it has one.
        /// </summary>
        public string BandName(string id) {
            Tile tile = _tiles.FirstOrDefault(t => t.Item.Id == id);
            // Null when there is no tile, when the tile has no band, or when the band's child is
            // not a TextBlock. Only art cards and own-picture cards get a band.
            return tile != null && tile.Band != null ? (tile.Band.Child as TextBlock)?.Text : null;
        }

        /// <summary>
        /// The height of a channel tile's art name band, for that same check.
        /// </summary>
        public double? BandHeight(string id) {
            Tile tile = _tiles.FirstOrDefault(t => t.Item.Id == id);
            // This is the explicit Height that MakeNameBand set, not a measured one, so it is
            // known before layout.
            return tile != null && tile.Band != null ? (double?)tile.Band.Height : null;
        }

        /// <summary>
        /// The corner radius of a channel tile's art outline, for that same check.
        /// </summary>
        public double? OutlineCorner(string id) {
            Tile tile = _tiles.FirstOrDefault(t => t.Item.Id == id);
            // Only own channels shown as plain pictures get an Outline. MakeOutline sets the same
            // radius on all four corners, so the top-left one is enough.
            return tile != null && tile.Outline != null
                ? (double?)tile.Outline.CornerRadius.TopLeft : null;
        }

        /// <summary>
        /// How much of the bar is shown: full, icons or hidden.
        /// </summary>
        public ChannelPanelState PanelState {
            // Reads the stored size directly. Unlike CurrentView, it does not take the View
            // setting into account.
            get { return _settings.Panel; }
        }

        /// <summary>
        /// What the status line says now, for the automation that watches a refresh.
        /// </summary>
        public string StatusLine {
            // Empty whenever the line is collapsed, which SetStatus does for null or empty text.
            get { return StatusText.Visibility == Visibility.Visible ? StatusText.Text : ""; }
        }

        /// <summary>
        /// When already Hidden, this asks for Hidden again, and SetPanel returns without doing
        /// anything.
        /// </summary>
        void Shrink() {
            // From the full view down to icons, and on from there to hidden.
            SetPanel(_settings.Panel == ChannelPanelState.Full ? ChannelPanelState.Icons : ChannelPanelState.Hidden);
        }

        /// <summary>
        /// Does nothing when the size is unchanged. Otherwise it remembers the outgoing size unless
        /// that is Hidden. Going to Icons stores the current View if it is not Icons, so a later
        /// Full restores it. For example, Full in Rail then SetPanel(Icons) stores Rail and sets
        /// View to Icons, and SetPanel(Full) puts View back to Rail. Going to Hidden leaves View
        /// alone.
        /// </summary>
        public void SetPanel(ChannelPanelState state) {
            if (state == _settings.Panel) return;
            if (_settings.Panel != ChannelPanelState.Hidden) _lastShown = _settings.Panel;
            _settings.Panel = state;
            if (state == ChannelPanelState.Icons) {
                if (_settings.View != ChannelView.Icons) _lastFullView = _settings.View;
                _settings.View = ChannelView.Icons;
            } else if (state == ChannelPanelState.Full && _settings.View == ChannelView.Icons) {
                _settings.View = _lastFullView;
            }
            // Rebuild runs before the events, so a handler that reads PreferredWidth or
            // CurrentView sees the new layout.
            Rebuild();
            RaiseSettingsChanged();
            RaiseViewChanged();
        }

        public event Action ViewChanged;

        void RaiseViewChanged() {
            ViewChanged?.Invoke();
        }

        void RaiseSettingsChanged() {
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Switches between the panel grid and the hidden tab, matches the tab's glyph and edge to
        /// a row or a column, and sets the tips on the shrink and grow buttons. It ends with
        /// BuildTools, so every Rebuild also rebuilds the footer.
        /// </summary>
        void UpdateChrome() {
            bool hidden = _settings.Panel == ChannelPanelState.Hidden;
            PanelGrid.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
            HiddenTab.Visibility = hidden ? Visibility.Visible : Visibility.Collapsed;
            // In a row the tab's one-pixel edge is on its bottom, in any other arrangement on its
            // right.
            bool across = Arrange == ChannelArrangement.Row;
            HiddenGlyph.Text = across ? "\uE70D" : "\uE76C";
            HiddenTab.BorderThickness = across ? new Thickness(0, 0, 0, 1) : new Thickness(0, 0, 1, 0);
            // GrowButton shows only at the Icons size. At Full there is nothing to grow to, and at
            // Hidden the whole panel grid is collapsed.
            if (_settings.Panel == ChannelPanelState.Full) {
                ShrinkButton.ToolTip = "Small icons";
                ShrinkButton.Content = "\uE76B";
                GrowButton.Visibility = Visibility.Collapsed;
            } else {
                ShrinkButton.ToolTip = "Hide the bar";
                ShrinkButton.Content = "\uE76B";
                GrowButton.ToolTip = "Full size";
                GrowButton.Visibility = hidden ? Visibility.Collapsed : Visibility.Visible;
            }
            BuildTools();
        }

        /// <summary>
        /// Where the bar sits: one of Placements, "" for none chosen, or null when the
        /// host does not offer a choice.
        /// </summary>
        public string Placement {
            get { return _placement; }
            // Normalises the value. Null stays null and "" stays "". Anything else is lowercased
            // and matched against Placements, and a name that does not match becomes null, the
            // same as no choice offered. For example "Top" becomes "top" and "middle" becomes
            // null.
            set {
                string place = value == null ? null
                    : value == "" ? "" : Placements.FirstOrDefault(p => p == value.ToLowerInvariant());
                if (_placement == place) return;
                // Only a move onto or off "top" or "bottom" changes Arrange, so only that needs a
                // full Rebuild. Any other move just rebuilds the footer, whose open popover then
                // shows the new selection.
                ChannelArrangement before = Arrange;
                _placement = place;
                if (Arrange != before) {
                    Rebuild();
                    return;
                }
                BuildTools();
            }
        }

        // A strip along the top or bottom is always one row.
        public ChannelArrangement Arrange {
            // Away from the top and bottom, the saved arrangement applies, Row included.
            get { return IsStrip ? ChannelArrangement.Row : _settings.Arrangement; }
        }

        bool IsStrip {
            // These are the placements where the bar lies across the window. Rebuild then uses a
            // vertical WrapPanel, and PreferredRowHeight reports a height.
            get { return _placement == "top" || _placement == "bottom"; }
        }

        /// <summary>
        /// Which view is on screen: icons, the rail or the tiles. Icons is the Panel
        /// size, not the View setting, so this is what the gear's choice is matched against.
        /// </summary>
        public ChannelView CurrentView {
            // For example, a Full panel with View set to Icons, which a settings file can hold, is
            // shown as Tiles. An Icons panel shows Icons whatever View says.
            get {
                if (_settings.Panel == ChannelPanelState.Icons) return ChannelView.Icons;
                return _settings.View == ChannelView.Icons ? ChannelView.Tiles : _settings.View;
            }
        }

        /// <summary>
        /// Shows a view the way the settings file would: Icons is the Panel size rather
        /// than a View.
        /// </summary>
        public void SetView(ChannelView view) {
            // Icons maps to the Icons size and every other view to Full. Unlike SetPanel, this
            // also sets _lastShown to the new size, and it reopens a hidden bar.
            var panel = view == ChannelView.Icons ? ChannelPanelState.Icons : ChannelPanelState.Full;
            // Returns early only when both the view and the size already match, so choosing the
            // current view on a hidden bar still shows it.
            if (view == _settings.View && panel == _settings.Panel) return;
            // The outgoing View is remembered for SetPanel(Full), unless it is Icons.
            if (_settings.View != ChannelView.Icons) _lastFullView = _settings.View;
            _settings.View = view;
            _settings.Panel = panel;
            _lastShown = panel;
            Rebuild();
            RaiseSettingsChanged();
            RaiseViewChanged();
        }

        /// <summary>
        /// Uses the Rec. 601 luma weights on BgBrush. A background of 40,40,40 scores 40, below
        /// 128, so it counts as dark. One of 240,240,240 scores 240, so it counts as light. A brush
        /// that is not solid, or is absent, counts as dark.
        /// </summary>
        bool IsDark() {
            // Dark unless the theme's background is light.
            if (!(ModernThemeService.PaletteFor(Resources)["BgBrush"] is SolidColorBrush bg)) return true;
            return 0.299 * bg.Color.R + 0.587 * bg.Color.G + 0.114 * bg.Color.B < 128;
        }

        // Where to fetch a tile's shaped art from.
        string ArtUrlFor(ChannelItem item) => ChannelBarLook.ArtFor(item, IsDark());

        // The colour of the ON badge and the on-mark on channels that are already open.
        Brush OnBrush() => TryFindResource("AccentBrush") as Brush
                           ?? (Brush)FindResource("GainBrush");

        /// <summary>
        /// Falls through in order: the item's Hue, then the colour ChannelBarLook gives for its
        /// Kind, then the theme's TextMutedBrush, then a fixed grey.
        /// </summary>
        Color InkOf(ChannelItem item) {
            // The channel's own colour over everything else: a picked one is the user's.
            if (item.Hue is int hue)
                return (Color)ColorConverter.ConvertFromString(ChannelOwnArt.InkHex(hue, IsDark()));
            string kind = ChannelBarLook.KindInk(item.Kind, IsDark());
            return kind != null ? (Color)ColorConverter.ConvertFromString(kind)
                : (TryFindResource("TextMutedBrush") is SolidColorBrush muted
                    ? muted.Color : Color.FromRgb(0x90, 0x98, 0xA3));
        }

        public void SetChannels(IEnumerable<ChannelItem> own, IEnumerable<ChannelItem> page,
                                IEnumerable<string> onIds) {
            // Replaces all three sets at once. A null argument empties its set, and null or empty
            // Ids are dropped from onIds. The open ids from SetOpen are kept. The full Rebuild at
            // the end also asks for any pictures not yet cached.
            _own.Clear(); _page.Clear();
            if (own != null) _own.AddRange(own);
            if (page != null) _page.AddRange(page);
            _onIds.Clear();
            if (onIds != null)
                foreach (string id in onIds) if (!string.IsNullOrEmpty(id)) _onIds.Add(id);
            Rebuild();
        }

        /// <summary>
        /// A channel's picture has arrived, by where it came from, and is filled into
        /// every tile that uses it.
        /// </summary>
        public void PictureArrived(string url, BitmapSource picture) {
            // A picture is cached even if no tile uses it now, so later rebuilds find it. The only
            // tiles refilled are those whose item names this address in any of its four picture
            // fields.
            if (string.IsNullOrEmpty(url) || picture == null) return;
            _pictures[url] = picture;
            foreach (Tile tile in _tiles.Where(t => UsesPicture(t.Item, url)).ToList())
                Fill(tile);
            // A picture changes the heights a strip is measured by.
            if (IsStrip) HeightMayHaveChanged?.Invoke();
        }

        /// <summary>
        /// Whether any of a channel's pictures comes from this address.
        /// </summary>
        static bool UsesPicture(ChannelItem item, string url)
            => item.ImageUrl == url || item.IconUrl == url || item.ArtDark == url || item.ArtLight == url;

        public void SetStatus(string text) {
            // Null is shown as empty, and empty text collapses the line, so StatusLine then reads
            // "".
            StatusText.Text = text ?? "";
            StatusText.Visibility = string.IsNullOrEmpty(text)
                ? Visibility.Collapsed : Visibility.Visible;
            // A status line that appears, goes or wraps changes how tall the bar asks to be.
            HeightMayHaveChanged?.Invoke();
        }

        #region Wiring
        /// <summary>
        /// Raised when the left button is released on a tile, and by Click. It carries the item as
        /// given, whether own or from the page.
        /// </summary>
        public event Action<ChannelItem> ChannelClicked;
        public event Action SettingsChanged;
        public event Action AddOwnRequested;
        /// <summary>
        /// Carries the own id with OwnPrefix removed, as DeleteOwnRequested and MoveOwnRequested
        /// do.
        /// </summary>
        public event Action<string> EditOwnRequested;
        public event Action RefreshRequested;
        public event Action<string> DeleteOwnRequested;
        // By how many places, up (-1) or down (1).
        public event Action<string, int> MoveOwnRequested;
        // Undo the last channel click; the host owns the history.
        public event Action UndoRequested;

        // Undo is offered only when there is something to undo.
        public bool UndoAvailable {
            get { return _undoAvailable; }
            set {
                // Runs even when the value is unchanged. It shows or hides the header UndoButton
                // and rebuilds the footer, which adds its own undo button or chip only while this
                // is true.
                _undoAvailable = value;
                UndoButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                BuildTools();
            }
        }
        /// <summary>
        /// Raised from both the "My channels" menu and the full menu. The bar does nothing else
        /// with it.
        /// </summary>
        public event Action SaveScreenRequested;
        // Asks the host to fetch a picture, which it hands back to PictureArrived.
        public event Action<string> PictureWanted;
        // Raised when the theme's colours have changed.
        public event Action ColorsChanged;
        #endregion

        #region Own channels
        // The bar does not save settings itself: this hands the editor's record to the host.
        public event Action<ChannelEdit> EditorSaved;
        #endregion

        #region Traffic
        public ChannelBarSettings Settings {
            get { return _settings; }
            set {
                // The setter works out _lastShown and _lastFullView again from the new values, so
                // the hidden tab and SetPanel(Full) restore sensibly, then rebuilds. It raises
                // neither SettingsChanged nor ViewChanged, so assigning here does not report back
                // to the caller.
                _settings = value ?? new ChannelBarSettings();
                if (_settings.Panel != ChannelPanelState.Hidden) _lastShown = _settings.Panel;
                if (_settings.View != ChannelView.Icons) _lastFullView = _settings.View;
                Rebuild();
            }
        }
        #endregion

        #region Measures
        public double PreferredRowHeight(double width) {
            // Only a strip along the top or bottom that is not hidden gets a height; everything
            // else returns 0. The whole control is measured at the given width (1000 if none) with
            // unlimited height. The tallest tile is taken, then the host's margins, a horizontal
            // scroll bar, the status line if visible, the footer and 4 are added, and the sum is
            // rounded up. For example, a tile of 80, margins 4 and 4, a scroll bar of 17, no
            // status and a footer of 30 give 139.
            if (!IsStrip || _settings.Panel == ChannelPanelState.Hidden) return 0;
            Measure(new Size(width > 0 ? width : 1000, double.PositiveInfinity));
            double tiles = 0;
            // Searches one level only: the direct children of each panel in TileHost. In a strip
            // these are the tiles and the add tile themselves, since a strip has no divider or
            // nested rows.
            foreach (UIElement child in TileHost.Children.OfType<Panel>().SelectMany(p => p.Children.OfType<UIElement>()))
                tiles = Math.Max(tiles, child.DesiredSize.Height);
            double status = StatusText.Visibility == Visibility.Visible ? StatusText.DesiredSize.Height : 0;
            return Math.Ceiling(tiles + TileHost.Margin.Top + TileHost.Margin.Bottom
                                + SystemParameters.HorizontalScrollBarHeight + status + ToolsBar.DesiredSize.Height + 4);
        }

        /// <summary>Where the bar is asked to sit: one of Placements.</summary>
        public event Action<string> PlacementRequested;

        /// <summary>
        /// The footer's elements in order, for the automation that exercises every
        /// element of the bar.
        /// </summary>
        public IList<string> ToolNames {
            // The names are the AutomationProperties set in ToolButton. ToolsPanel comes first,
            // and it is empty outside icons view, then FooterRow, each flattened through borders
            // and panels. FooterRow is listed in insertion order, not in the docked order on
            // screen.
            get { return FooterElements().Select(e => AutomationProperties.GetName(e)).ToList(); }
        }

        /// <summary>
        /// Presses the one of the bar's footer elements with this name.
        /// </summary>
        public bool PressTool(string name) {
            // Raises the Click routed event directly, so it works even when the button is
            // collapsed. Only Buttons match, and the first one with the name is pressed.
            foreach (FrameworkElement e in FooterElements()) {
                if (e is Button b && AutomationProperties.GetName(b) == name) {
                    b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The elements inside panels, followed through a Border that holds a panel.
        /// </summary>
        static IEnumerable<FrameworkElement> Flatten(FrameworkElement element) {
            // A Border is entered only when its child is a Panel, so a Button's content is never
            // searched: the button itself is returned. For example, a Border holding a StackPanel
            // of two buttons yields those two buttons.
            if (!(element is Panel p)) {
                if (element is Border b && b.Child is Panel) return Flatten(b.Child as FrameworkElement);
                return new[] { element };
            }
            return p.Children.OfType<FrameworkElement>().SelectMany(Flatten);
        }
        #endregion

        #region Strip
        /// <summary>
        /// Returns Gray when the key is absent or is not a Brush, so the controls built here never
        /// get a null brush.
        /// </summary>
        Brush Res(string name) => TryFindResource(name) as Brush ?? Brushes.Gray;

        /// <summary>
        /// A footer tool: a flat button, highlighted when selected.
        /// </summary>
        Button ToolButton(string name, string tip, UIElement content, bool selected,
                          Action click, double width = 22) {
            // Builds its own template: a Border named bd, with a 4px radius, whose background is
            // the soft accent when selected and on hover. BorderBrush and BorderThickness are
            // template-bound, so ToolChip and FooterIconButton can add an outline after creation.
            // A width of NaN lets the button size to its content.
            Button b = new Button {
                Width = width, Height = 22, Margin = new Thickness(0),
                Padding = new Thickness(0), Cursor = Cursors.Hand, Focusable = false,
                ToolTip = tip, Content = content
            };
            b.Foreground = Res(selected ? "AccentBrush" : "TextMutedBrush");
            b.Background = Brushes.Transparent;
            b.BorderThickness = new Thickness(0);
            AutomationProperties.SetName(b, name);
            Brush soft = Res("AccentBrushSoft");
            var template = new ControlTemplate(typeof(Button));
            // Named "bd" so the hover Setter below can target it by name.
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.BackgroundProperty, selected ? soft : (Brush)Brushes.Transparent);
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
            bd.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            bd.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, soft, "bd"));
            template.Triggers.Add(hover);
            b.Template = template;
            // The action takes no arguments, so callers capture whatever they need inside it.
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>A tool's icon: 24-unit vector paths ("f:" for a filled one), drawn
        /// in a 14px box.</summary>
        UIElement ToolIcon(Brush ink, params string[] parts) {
            // Each part is parsed as path geometry on a 24 by 24 canvas. An "f:" prefix is
            // stripped, and that shape is filled instead of stroked. The Viewbox scales the canvas
            // down to 14px, so a stroke of 1.75 renders at about 1.75 × 14 / 24 ≈ 1px.
            var canvas = new Canvas { Width = 24, Height = 24 };
            foreach (string p in parts) {
                bool filled = p.StartsWith("f:");
                canvas.Children.Add(new System.Windows.Shapes.Path {
                    Data = Geometry.Parse(filled ? p.Substring(2) : p),
                    Stroke = filled ? null : ink, StrokeThickness = 1.75,
                    Fill = filled ? ink : null, StrokeLineJoin = PenLineJoin.Round
                });
            }
            return new Viewbox { Width = 14, Height = 14, Child = canvas };
        }

        /// <summary>
        /// Path data for a closed rectangle drawn with relative moves, formatted in the invariant
        /// culture so decimals keep a dot whatever the user's culture. For example, Box(8, 2.5, 8,
        /// 5) gives "M8,2.5 h8 v5 h-8 z".
        /// </summary>
        static string Box(double x, double y, double w, double h)
            => string.Format(CultureInfo.InvariantCulture, "M{0},{1} h{2} v{3} h{4} z", x, y, w, h, -w);

        /// <summary>Where the bar sits: a box with the docked side filled, or a smaller
        /// box inside it for a window of its own.</summary>
        UIElement PlacementIcon(string place, Brush ink) {
            // Every placement shares the 18-unit outline. For example, "right" fills a 5-wide band
            // from x 16 to 21, the outline's right edge. Any other name, "window" included, fills
            // a smaller box near the middle.
            string bar = Box(3, 3, 18, 18);
            switch (place) {
                case "left": return ToolIcon(ink, bar, "f:" + Box(3, 3, 5, 18));
                case "right": return ToolIcon(ink, bar, "f:" + Box(16, 3, 5, 18));
                case "top": return ToolIcon(ink, bar, "f:" + Box(3, 3, 18, 5));
                case "bottom": return ToolIcon(ink, bar, "f:" + Box(3, 16, 18, 5));
                default: return ToolIcon(ink, bar, "f:" + Box(7, 8, 10, 8));    // in a window
            }
        }

        /// <summary>
        /// The icon of a view: icons, rail or tiles.
        /// </summary>
        UIElement ViewIcon(ChannelView view, Brush ink) {
            // Icons is three stacked small boxes, Rail is three squares with a line beside each,
            // and any other view is a two-by-two grid.
            if (view == ChannelView.Icons)
                return ToolIcon(ink, Box(8, 2.5, 8, 5), Box(8, 9.5, 8, 5), Box(8, 16.5, 8, 5));
            if (view == ChannelView.Rail)
                return ToolIcon(ink, Box(3, 4, 4, 4), "M10,6 L21,6",
                    Box(3, 10, 4, 4), "M10,12 L21,12", Box(3, 16, 4, 4), "M10,18 L21,18");
            return ToolIcon(ink, Box(3, 3, 7, 8), Box(14, 3, 7, 8), Box(3, 14, 7, 7), Box(14, 14, 7, 7));
        }

        /// <summary>
        /// Lays the buttons out in a row inside one outlined, rounded border with 1px padding.
        /// </summary>
        Border ToolGroup(IEnumerable<Button> buttons) {
            var stack = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (Button b in buttons) stack.Children.Add(b);
            return new Border {
                BorderBrush = Res("LineBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5), Margin = new Thickness(2, 1, 2, 1),
                Padding = new Thickness(1), Child = stack, SnapsToDevicePixels = true
            };
        }

        /// <summary>
        /// A footer chip: a text button with an outline.
        /// </summary>
        Button ToolChip(string name, string tip, Action click) {
            // Reuses ToolButton with width NaN so the chip sizes to its text. It then sets the
            // outline the template binds to and switches to the regular text colour.
            Button b = ToolButton(name, tip,
                new TextBlock { Text = name, FontSize = 11, Padding = new Thickness(8, 0, 8, 0),
                                VerticalAlignment = VerticalAlignment.Center },
                false, click, double.NaN);
            b.Margin = new Thickness(2, 1, 2, 1);
            b.BorderThickness = new Thickness(1);
            b.BorderBrush = Res("LineBrush");
            b.Foreground = Res("TextBrush");
            return b;
        }

        /// <summary>
        /// Both containers are searched because BuildTools fills only one of them: ToolsPanel in
        /// icons view, FooterRow otherwise.
        /// </summary>
        IEnumerable<FrameworkElement> FooterElements()
            => ToolsPanel.Children.OfType<FrameworkElement>()
                .Concat(FooterRow.Children.OfType<FrameworkElement>()).SelectMany(Flatten);

        static string ViewLabel(ChannelView view) {
            // The labels used in the popover. Rail is shown as "List", and Icons, through the
            // default branch, as "Compact".
            switch (view) {
                case ChannelView.Rail: return "List";
                case ChannelView.Tiles: return "Tiles";
                default: return "Compact";
            }
        }

        /// <summary>
        /// A footer-row icon: a flat 24px button showing one Segoe MDL2 glyph (the collapse
        /// caret, or the settings gear).
        /// </summary>
        Button FooterIconButton(string name, string tip, string glyph, Action click) {
            // The glyph is drawn as text in the named icon font, at width 24 rather than
            // ToolButton's default of 22, with the same outline as a chip.
            var icon = new TextBlock { Text = glyph, FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12 };
            Button b = ToolButton(name, tip, icon, false, click, 24);
            b.Margin = new Thickness(2, 1, 2, 1);
            b.BorderThickness = new Thickness(1);
            b.BorderBrush = Res("LineBrush");
            return b;
        }

        /// <summary>
        /// Fills the footer. In icons view the gear, the collapse button and, when there
        /// is something to undo, the undo button share one row. In any other view the
        /// collapse button, the gear and the undo chip sit at the right, and the
        /// "My channels" button at the left.
        /// </summary>
        void BuildTools() {
            // Both containers are cleared first, so this can run again and again: from
            // UpdateChrome, from the Placement setter and from UndoAvailable. At Hidden they stay
            // empty and the popover is closed.
            ToolsPanel.Children.Clear();
            FooterRow.Children.Clear();
            if (_settings.Panel == ChannelPanelState.Hidden) { CloseFooterPopover(); return; }
            bool icons = CurrentView == ChannelView.Icons;
            ToolsPanel.Visibility = icons ? Visibility.Visible : Visibility.Collapsed;
            FooterRow.Visibility = icons ? Visibility.Collapsed : Visibility.Visible;
            Brush ink = Res("TextMutedBrush");

            // In a row the collapse button uses the same glyph code as the hidden tab uses in a
            // row.
            bool across = Arrange == ChannelArrangement.Row;
            Button collapse = FooterIconButton("Hide channels", "Hide channels",
                across ? "\uE70D" : "\uE76B", () => SetPanel(ChannelPanelState.Hidden));
            Button options = FooterIconButton("Channel bar options",
                "How the channels look, and where the bar sits", "\uE712", ToggleFooterPopover);
            if (icons) {
                ToolsPanel.Children.Add(options);
                ToolsPanel.Children.Add(collapse);
                if (_undoAvailable) {
                    Button undo = ToolButton("Undo", "Undo the last channel", new TextBlock {
                        Text = "\uE7A7", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = 12
                    }, false, () => UndoRequested?.Invoke());
                    undo.Margin = new Thickness(2, 1, 2, 1);
                    ToolsPanel.Children.Add(undo);
                }
            } else {
                // Children docked right line up from the right edge in insertion order: collapse
                // at the far right, then the gear to its left, then the undo chip. "My channels"
                // docks left.
                DockPanel.SetDock(collapse, Dock.Right);
                FooterRow.Children.Add(collapse);
                DockPanel.SetDock(options, Dock.Right);
                FooterRow.Children.Add(options);
                if (_undoAvailable) {
                    Button undo = ToolChip("Undo", "Undo the last channel", () => UndoRequested?.Invoke());
                    DockPanel.SetDock(undo, Dock.Right);
                    FooterRow.Children.Add(undo);
                }
                var handleChip = new StackPanel {
                    Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center
                };
                UIElement handleGlyph = ToolIcon(ink, "M12,3 L2.5,8 L12,13 L21.5,8 Z",
                    "M2.5,12 L12,17 L21.5,12", "M2.5,16 L12,21 L21.5,16");
                ((Viewbox)handleGlyph).Width = ((Viewbox)handleGlyph).Height = HiddenTabSize;
                handleChip.Children.Add(handleGlyph);
                handleChip.Children.Add(new TextBlock {
                    Text = "My channels", FontSize = 12, Margin = new Thickness(8, 0, 6, 0),
                    Foreground = Res("TextBrush"), VerticalAlignment = VerticalAlignment.Center
                });
                Button mine = ToolButton("My channels", "Add a channel of your own, or change one",
                    handleChip, false, () => ShowMineMenu(ToolsBar), double.NaN);
                mine.Height = 24;
                mine.Margin = new Thickness(4, 1, 2, 1);
                DockPanel.SetDock(mine, Dock.Left);
                FooterRow.Children.Add(mine);
            }
            // An open popover gets new content, so its selected view and placement follow the new
            // state.
            if (_footerPopup != null && _footerPopup.IsOpen)
                _footerPopup.Child = BuildPopoverContent();
        }

        void ToggleFooterPopover() {
            // A click on the gear that has just closed the popover must not open it again.
            if ((DateTime.UtcNow - _footerPopupClosedAt).TotalMilliseconds < 250) return;
            // The popup is created once and then reused. With StaysOpen false, a click outside it
            // closes it, and the Closed handler records the time checked above.
            if (_footerPopup == null) {
                _footerPopup = new Popup {
                    AllowsTransparency = true, StaysOpen = false, Placement = PlacementMode.Top,
                    PlacementTarget = ToolsBar, PopupAnimation = PopupAnimation.Fade,
                    VerticalOffset = 6
                };
                _footerPopup.Closed += (s, e) => _footerPopupClosedAt = DateTime.UtcNow;
            }
            if (_footerPopup.IsOpen) { _footerPopup.IsOpen = false; return; }
            // The content is rebuilt on every open, so it always shows the current view and
            // placement.
            _footerPopup.Child = BuildPopoverContent();
            _footerPopup.IsOpen = true;
        }

        void CloseFooterPopover() {
            // Does nothing if the popup was never created or is already closed.
            if (_footerPopup != null && _footerPopup.IsOpen) _footerPopup.IsOpen = false;
        }

        /// <summary>
        /// A popover choice: the selected one is outlined on the accent's soft tint, or
        /// filled with the full accent.
        /// </summary>
        Button PopSegment(string name, string tip, UIElement content, bool selected,
                          bool filled, Action click) {
            // The views pass filled=true, so the chosen view is solid accent. The placements pass
            // filled=false, so the chosen one is outlined at 1.5 on the soft tint. Only unselected
            // segments get the hover highlight. The height is three quarters of IconSize, which is
            // 30.
            Brush soft = Res("AccentBrushSoft");
            Button b = new Button {
                Height = IconSize * 3 / 4, Padding = new Thickness(8, 0, 8, 0),
                Cursor = Cursors.Hand, Focusable = false, ToolTip = tip,
                Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0)
            };
            AutomationProperties.SetName(b, name);
            var template = new ControlTemplate(typeof(Button));
            var bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.BackgroundProperty,
                (Brush)(selected ? (filled ? Res("AccentBrush") : soft) : Brushes.Transparent));
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(5));
            bd.SetValue(Border.BorderBrushProperty, selected && !filled ? Res("AccentBrush") : (Brush)Brushes.Transparent);
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(selected && !filled ? 1.5 : 0));
            var cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            template.VisualTree = bd;
            if (!selected) {
                var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
                hover.Setters.Add(new Setter(Border.BackgroundProperty, soft, "bd"));
                template.Triggers.Add(hover);
            }
            b.Template = template;
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>
        /// Frames a row of segments. The 8px top margin sets it apart from the heading above.
        /// </summary>
        Border PopRow(Panel buttons) => new Border {
            BorderBrush = Res("LineBrush"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(7), Padding = new Thickness(2),
            Margin = new Thickness(0, 8, 0, 0), Child = buttons, SnapsToDevicePixels = true
        };

        TextBlock PopHeading(string text, double top) => new TextBlock {
            Text = text, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = Res("TextBrush"), Margin = new Thickness(2, top, 0, 0)
        };

        /// <summary>
        /// Builds a new tree on every call: when the gear opens the popover, when BuildTools
        /// refreshes an open one, and for the automation helpers.
        /// </summary>
        Border BuildPopoverContent() {
            // Which view of the channels to use and where the bar sits, in two rows,
            // then the way to the full menu.
            bool icons = CurrentView == ChannelView.Icons;
            Brush ink = Res("TextBrush"), selected = Res("AccentFgBrush");
            Brush accent = Res("AccentBrush"), mutedInk = Res("TextMutedBrush");

            var sp = new StackPanel();
            sp.Children.Add(PopHeading("Channel view", 0));
            // A single-row UniformGrid gives every view segment the same width.
            var views = new UniformGrid { Rows = 1 };
            foreach (ChannelView view in new[] { ChannelView.Tiles, ChannelView.Rail, ChannelView.Icons }) {
                ChannelView chosen = view;
                // Compares against CurrentView, so a Full panel whose View is Icons highlights
                // Tiles.
                bool isSelected = CurrentView == view;
                Brush ib = isSelected ? selected : ink;
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(ViewIcon(view, ib));
                row.Children.Add(new TextBlock { Text = ViewLabel(view), FontSize = 12, Foreground = ib,
                                                 Margin = new Thickness(6, 0, 0, 0),
                                                 VerticalAlignment = VerticalAlignment.Center });
                views.Children.Add(PopSegment("View " + view, "Channels: " + ViewLabel(view).ToLowerInvariant(), row,
                                              isSelected, true, () => SetView(chosen)));
            }
            sp.Children.Add(PopRow(views));

            // The dock row is left out when the host offers no choice (null placement) and in
            // icons view.
            if (_placement != null && !icons) {
                sp.Children.Add(PopHeading("Dock position", 14));
                var where = new UniformGrid { Rows = 1 };
                foreach (string place in Placements) {
                    string chosen = place;
                    bool isSelected = place == _placement;
                    where.Children.Add(PopSegment("Place " + place,
                        "Channels: " + (place == "window" ? "in a window" : place), PlacementIcon(place, isSelected ? accent : ink),
                        isSelected, false, () => {
                            // The popover closes first, then the host is asked. Placement changes
                            // only when the host sets it.
                            CloseFooterPopover();
                            PlacementRequested?.Invoke(chosen);
                        }));
                }
                sp.Children.Add(PopRow(where));
            }

            Button more = ToolButton("More options", "Sizes, how channels open, hidden channels and the rest",
                new TextBlock { Text = "More options...", FontSize = 12, Padding = new Thickness(8, 0, 8, 0),
                                VerticalAlignment = VerticalAlignment.Center },
                false, () => { CloseFooterPopover(); ShowMenu(ToolsBar); }, double.NaN);
            more.Foreground = mutedInk;
            more.HorizontalAlignment = HorizontalAlignment.Left;
            more.Margin = new Thickness(0, 12, 0, 0);
            sp.Children.Add(more);

            // The card is at least 256 wide, or as wide as the footer bar when that is wider.
            return new Border {
                // A floating card with a drop shadow.
                Background = Res("SurfaceBrush"),
                BorderBrush = Res("LineHoverBrush"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10), Padding = new Thickness(12),
                Margin = new Thickness(8),
                Width = Math.Max(256, ToolsBar.ActualWidth), Child = sp,
                SnapsToDevicePixels = true,
                Effect = new DropShadowEffect {
                    BlurRadius = 14, ShadowDepth = 2, Opacity = 0.45, Color = Colors.Black
                }
            };
        }

        /// <summary>The popover's own buttons, flattened the same way ToolNames does for
        /// the footer — for the automation that exercises them.</summary>
        public IList<string> PopoverToolNames
            => Flatten(BuildPopoverContent()).OfType<Button>().Select(b => AutomationProperties.GetName(b)).ToList();

        /// <summary>Presses the popover's button with this name, as PressTool does for the
        /// footer.</summary>
        public bool PressPopoverTool(string name) {
            // Presses a button in a newly built tree that is never shown, so it works whether or
            // not the popover is open. The click actions use the bar's current state, not the tree
            // they sit in.
            foreach (Button b in Flatten(BuildPopoverContent()).OfType<Button>()) {
                if (AutomationProperties.GetName(b) == name) {
                    b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The "My channels" menu: add a channel, save the current screen as one, and
        /// edit any of the own channels already there.
        /// </summary>
        void ShowMineMenu(FrameworkElement anchor) {
            // Built fresh on each open, so it lists the own channels as they are now.
            ContextMenu menu = NewMenu();
            menu.Items.Add(Entry("Add a channel of my own...",
                () => AddOwnRequested?.Invoke()));
            menu.Items.Add(Entry("Save this screen as a channel...",
                () => SaveScreenRequested?.Invoke()));
            if (_own.Count > 0) {
                menu.Items.Add(Rule());
                foreach (ChannelItem item in _own) {
                    // The own id is passed without OwnPrefix, the same as in the tile menu.
                    string id = item.Id.StartsWith(OwnPrefix) ? item.Id.Substring(OwnPrefix.Length) : item.Id;
                    menu.Items.Add(Entry("Edit " + item.Title + "...", () => EditOwnRequested?.Invoke(id)));
                }
            }
            // Opens above the anchor, whereas the full menu opens below its anchor.
            menu.PlacementTarget = anchor; menu.Placement = PlacementMode.Top; menu.IsOpen = true;
        }

        /// <summary>
        /// The page's channels with the hidden ones taken out.
        /// </summary>
        IEnumerable<ChannelItem> ShownPage() => _page.Where(i => !_settings.Hidden.Contains(i.Id));
        #endregion

        #region Tiles
        /// <summary>
        /// Where the strip has been scrolled to, for whatever is about to rearrange it.
        /// </summary>
        public Point ScrollOffset {
            // Gives both offsets, so the same value can restore a row, which scrolls sideways, or
            // a column, which scrolls down.
            get { return new Point(Scroller.HorizontalOffset, Scroller.VerticalOffset); }
        }

        /// <summary>
        /// Puts the strip back where it was, once it has been laid out.
        /// </summary>
        public void RestoreScroll(Point offset) {
            // Only stores the offset and queues an attempt. If the scroller has no extent yet, the
            // offset stays pending and the next Rebuild queues another try.
            _pendingScroll = offset;
            ScheduleScroll();
        }

        void ScheduleScroll() {
            // Queued at Loaded priority so it runs after the current layout pass. Any exception
            // from queuing is swallowed, and the offset just stays pending.
            try {
                Dispatcher.BeginInvoke(new Action(ApplyPendingScroll), System.Windows.Threading.DispatcherPriority.Loaded);
            } catch (Exception) { }
        }

        /// <summary>
        /// Forces layout. While both extents are zero it gives up for now and keeps the pending
        /// value for a later Rebuild. Otherwise it clears the pending value and clamps each axis
        /// between 0 and the scrollable range. For example, a wanted Y of 500 with a
        /// ScrollableHeight of 320 scrolls to 320.
        /// </summary>
        void ApplyPendingScroll() {
            if (_pendingScroll == null) return;
            Scroller.UpdateLayout();
            if (Scroller.ExtentHeight <= 0 && Scroller.ExtentWidth <= 0) return;
            Point want = _pendingScroll.Value;
            _pendingScroll = null;
            Scroller.ScrollToVerticalOffset(Math.Max(0, Math.Min(want.Y, Scroller.ScrollableHeight)));
            Scroller.ScrollToHorizontalOffset(Math.Max(0, Math.Min(want.X, Scroller.ScrollableWidth)));
        }
        Point? _pendingScroll;

        /// <summary>
        /// Recreates everything below TileHost from scratch: the chrome and footer, every Tile and
        /// the host panel. A strip along the top or bottom uses a vertical WrapPanel, Wrap a
        /// horizontal WrapPanel, and Row or a column a StackPanel in the matching direction.
        /// Afterwards it asks for uncached pictures and retries a pending scroll.
        /// </summary>
        void Rebuild() {
            UpdateChrome();
            _tiles.Clear();
            TileHost.Children.Clear();
            // At Hidden, _tiles stays empty, so Click, TileSize and the other lookups all miss
            // while the bar is hidden.
            if (_settings.Panel == ChannelPanelState.Hidden) return;
            bool across = Arrange == ChannelArrangement.Row;
            Panel host;
            if (IsStrip) host = new WrapPanel { Orientation = Orientation.Vertical };
            else if (Arrange == ChannelArrangement.Wrap) host = new WrapPanel { Orientation = Orientation.Horizontal };
            else host = new StackPanel { Orientation = across ? Orientation.Horizontal : Orientation.Vertical };
            // True for a column in Tiles or Icons view. Each section then becomes a horizontal
            // WrapPanel inside the vertical StackPanel, so tiles fill the column's width in rows.
            bool asColumns = !IsStrip && Arrange == ChannelArrangement.Strip && CurrentView != ChannelView.Rail;
            // A row scrolls only sideways; everything else scrolls only down.
            Scroller.HorizontalScrollBarVisibility = across ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            Scroller.VerticalScrollBarVisibility = across ? ScrollBarVisibility.Disabled : ScrollBarVisibility.Auto;
            Scroller.VerticalAlignment = IsStrip ? VerticalAlignment.Top : VerticalAlignment.Stretch;
            // Only a column in Rail view reaches the grouped branch, because Tiles and Icons take
            // the asColumns branch. Headings appear only when at least one section has a non-empty
            // one.
            bool grouped = !across && Arrange == ChannelArrangement.Strip && CurrentView != ChannelView.Icons;
            System.Collections.Generic.IList<ChannelSection> sections = ChannelBarLook.Sections(ShownPage());
            grouped = grouped && sections.Any(s => s.Heading != "");

            if (asColumns) {
                // Each section's tiles wrap in rows under its heading; icons are one section.
                IList<ChannelSection> page = CurrentView == ChannelView.Icons
                    ? new[] { new ChannelSection("", ShownPage()) } : sections;
                foreach (ChannelSection s in page) {
                    if (s.Heading != "") host.Children.Add(MakeHeading(s.Heading));
                    var row = new WrapPanel { Orientation = Orientation.Horizontal };
                    foreach (ChannelItem item in s.Items) row.Children.Add(MakeTile(item));
                    host.Children.Add(row);
                }
                // The own channels, after a divider, and the way to add one.
                host.Children.Add(MakeDivider(false));
                var icons = new WrapPanel { Orientation = Orientation.Horizontal };
                foreach (ChannelItem item in _own) icons.Children.Add(MakeTile(item));
                icons.Children.Add(MakeAddTile());
                host.Children.Add(icons);
            } else if (grouped) {
                foreach (ChannelSection section in sections) {
                    if (section.Heading != "") host.Children.Add(MakeHeading(section.Heading));
                    foreach (ChannelItem item in section.Items) host.Children.Add(MakeTile(item));
                }
            } else {
            // Wrap, Row and Rail without headings list the shown page channels flat.
            foreach (ChannelItem item in ShownPage()) host.Children.Add(MakeTile(item));
            }
            // Outside asColumns the own tiles follow in the same panel. A strip along the top or
            // bottom gets no divider, and a row gets a vertical one.
            if (!asColumns) {
                if (!IsStrip) host.Children.Add(MakeDivider(across));
                foreach (ChannelItem item in _own) host.Children.Add(MakeTile(item));
                host.Children.Add(MakeAddTile());
            }
            TileHost.Children.Add(host);
            // Each uncached address is requested once per Rebuild.
            foreach (string url in Wanted()) RequestPicture(url);
            if (_pendingScroll != null) ScheduleScroll();   // after RequestPicture, so the extent can be right
        }

        /// <summary>
        /// The small-caps heading a channel section is grouped under.
        /// </summary>
        FrameworkElement MakeHeading(string text) => new TextBlock {
            Text = text.ToUpperInvariant(),
            FontSize = 10, FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 10, 6, 2),
            Foreground = (Brush)FindResource("TextDimBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            IsHitTestVisible = false
        };

        /// <summary>Where a channel's picture comes from in the current view.</summary>
        string WantedUrl(ChannelItem item) => ChannelBarLook.PictureFor(item, CurrentView, IsDark());

        /// <summary>
        /// Every picture this render wants, skipping those already arrived.
        /// </summary>
        IEnumerable<string> Wanted() {
            // Collects the current view's picture address for each own and shown page channel,
            // skipping items with none. Duplicates are removed, cached addresses are dropped, and
            // that filter runs when Rebuild enumerates the result.
            var urls = new List<string>();
            foreach (ChannelItem item in _own.Concat(ShownPage())) {
                string url = WantedUrl(item);
                if (url != null) urls.Add(url);
            }
            return urls.Distinct().Where(url => !_pictures.ContainsKey(url));
        }

        void RequestPicture(string url) {
            // Nothing records a request as pending, so each later Rebuild asks again for any
            // address that has not yet arrived.
            PictureWanted?.Invoke(url);
        }

        FrameworkElement MakeDivider(bool row) {
            // A one-pixel line: one wide for a row and one high for a column, with the same
            // margins either way.
            var line = new Border {
                Background = (Brush)FindResource("LineBrush"),
                Margin = row ? new Thickness(6, 4, 6, 4) : new Thickness(6, 4, 6, 4)
            };
            if (row) line.Width = 1; else line.Height = 1;
            return line;
        }

        /// <summary>
        /// The way to add a channel of one's own, as its own tile at the end, drawn in
        /// the theme's colours.
        /// </summary>
        FrameworkElement MakeAddTile() {
            // Sized like the tiles of the view: an IconSize square in Icons, stretched across the
            // column and 28 high in column Rail, and TileWidth wide otherwise. It is not added to
            // _tiles, so the automation lookups and OnIds ignore it, and a right click on it opens
            // the full menu.
            bool icon = CurrentView == ChannelView.Icons;
            bool rail = CurrentView == ChannelView.Rail && Arrange == ChannelArrangement.Strip;
            var frame = new Border {
                Margin = new Thickness(4, 2, 4, 2),
                CornerRadius = new CornerRadius(icon ? 8 : 6),
                BorderThickness = new Thickness(1),
                BorderBrush = (Brush)FindResource("LineHoverBrush"),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                ToolTip = "Add a channel of your own",
                Width = icon ? IconSize : (rail ? double.NaN : _settings.TileWidth),
                Height = icon ? IconSize : 28, HorizontalAlignment = rail ? HorizontalAlignment.Stretch : HorizontalAlignment.Left
            };
            var text = new TextBlock {
                Text = icon ? "+" : "+  My channel",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = icon ? 18 : 12,
                Foreground = (Brush)FindResource("TextMutedBrush")
            };
            frame.Child = text;
            frame.MouseEnter += (s, e) => frame.Background = (Brush)FindResource("AccentBrushSoft");
            frame.MouseLeave += (s, e) => frame.Background = Brushes.Transparent;
            // Releasing the left button asks the host to add a channel, the same as the menu
            // entries.
            frame.MouseLeftButtonUp += (s, e) => AddOwnRequested?.Invoke();
            return frame;
        }

        FrameworkElement MakeTile(ChannelItem item) {
            // Creates the Tile record, wires hover shading, the click and the context menu on the
            // frame, adds it to _tiles and fills it. Fill can run again on the same Tile later to
            // redraw without recreating the frame or its handlers.
            Tile tile = new Tile { Item = item };
            tile.Face = new Grid();
            // A white overlay that the hover handlers raise to 0.14 opacity. Each fill path adds
            // it last, so it lies above every other layer.
            tile.Shade = new Rectangle { Fill = Brushes.White, Opacity = 0, IsHitTestVisible = false };
            bool rail = CurrentView == ChannelView.Rail && Arrange == ChannelArrangement.Strip;
            tile.Frame = new Border {
                Margin = new Thickness(4, 2, 4, 2),
                CornerRadius = new CornerRadius(CurrentView == ChannelView.Icons ? 8 : 4),
                ClipToBounds = true, Cursor = Cursors.Hand, HorizontalAlignment = rail ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
                Child = tile.Face, Focusable = false, BorderThickness = new Thickness(0), BorderBrush = OnBrush()
            };
            tile.Frame.MouseEnter += (s, e) => tile.Shade.Opacity = 0.14;
            tile.Frame.MouseLeave += (s, e) => tile.Shade.Opacity = 0;
            // Releasing the left button raises ChannelClicked. Right clicks go to the tile's own
            // ContextMenu, which OnRightClick leaves alone.
            tile.Frame.MouseLeftButtonUp += (s, e) => ChannelClicked?.Invoke(item);
            tile.Frame.ContextMenu = TileMenu(item);
            _tiles.Add(tile);
            Fill(tile);
            return tile.Frame;
        }

        /// <summary>
        /// What a channel shows on hover: its name alone when there is no tip and no
        /// "Opens" text, otherwise the name with those under it.
        /// </summary>
        public static object TipFor(ChannelItem item) {
            // Tip and Opens are trimmed, and null counts as empty. With both empty the bare title
            // string is returned. With only Opens set to "Notes", the panel shows the bold title
            // and then "Opens: Notes" at reduced opacity.
            string tip = (item.Tip ?? "").Trim(), opens = (item.Opens ?? "").Trim();
            if (tip == "" && opens == "") return item.Title;
            var panel = new StackPanel { MaxWidth = 320 };
            panel.Children.Add(new TextBlock {
                Text = item.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap
            });
            if (tip != "") panel.Children.Add(new TextBlock {
                Text = tip, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
            });
            if (opens != "") panel.Children.Add(new TextBlock {
                Text = "Opens: " + opens, TextWrapping = TextWrapping.Wrap, Opacity = 0.7,
                Margin = new Thickness(0, 5, 0, 0)
            });
            return panel;
        }

        /// <summary>
        /// The one place that decides what a tile looks like, working from the picture cache. It
        /// clears the face and resets Band and Outline first, so a redraw leaves nothing behind.
        /// Icons and column Rail are handed to FillIcon and FillRail; everything else becomes a
        /// card.
        /// </summary>
        void Fill(Tile tile) {
            ChannelItem item = tile.Item;
            ChannelView view = CurrentView;
            bool icon = view == ChannelView.Icons;
            bool on = IsOn(item.Id);
            // In Icons view the icon picture is preferred when the item has one; otherwise the
            // main picture is used.
            string pictureUrl = icon && !string.IsNullOrEmpty(item.IconUrl) ? item.IconUrl : item.ImageUrl;
            // A null address is swapped for "" because the dictionary cannot take a null key. A
            // miss leaves picture null.
            _pictures.TryGetValue(pictureUrl ?? "", out BitmapSource picture);
            tile.Face.Children.Clear(); tile.Face.RowDefinitions.Clear();
            tile.Band = null; tile.Outline = null;
            // A channel that is on or open gets a 2px border in the OnBrush colour MakeTile gave
            // the frame. Anything else gets none.
            tile.Frame.BorderThickness = new Thickness(on ? 2 : 0);
            tile.Frame.ToolTip = TipFor(item);
            // The frame's automation name is the channel title, so UI automation can find tiles by
            // name.
            AutomationProperties.SetName(tile.Frame, item.Title);

            if (icon) { FillIcon(tile, item, picture); return; }
            if (view == ChannelView.Rail && Arrange == ChannelArrangement.Strip) { FillRail(tile, item, picture, on); return; }

            double width = _settings.TileWidth;
            // The shaped art if it has arrived, else a drawn card for a known icon,
            // else the plain picture, else a flat block in the channel's colour.
            _pictures.TryGetValue(ArtUrlFor(item) ?? "", out BitmapSource art);
            // A drawn card is used only when no art is cached and the icon name is one
            // ChannelIconDrawing knows. In that case even a cached plain picture is not shown.
            bool drawn = art == null && ChannelIconDrawing.Has(item.IconName);
            BitmapSource shown = art ?? picture;
            // An own channel's plain picture gets rounded corners, a name band and an outline.
            bool ownCard = art == null && !drawn && shown != null && item.IsOwn;
            // Keeps the shown picture's aspect ratio at the set width, falling back to 128:73
            // without one. For example, width 128 with a 640 by 360 picture gives 72, and width 96
            // with no picture gives round(54.75) = 55.
            double height = shown != null && shown.PixelWidth > 0
                ? Math.Round(width * shown.PixelHeight / shown.PixelWidth)
                : Math.Round(width * 73d / 128d);
            // With names shown, the frame's height is left to layout so the name row below can
            // fit.
            tile.Frame.Width = width; tile.Frame.Height = _settings.ShowNames ? double.NaN : height;
            if (drawn) {
                tile.Face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                tile.Face.Children.Add(MakeDrawnTile(item, width, height));
            }
            else if (shown != null) {
                var img = new Image {
                    Source = shown, Stretch = Stretch.Uniform, Width = width, Height = height,
                    SnapsToDevicePixels = true
                };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                tile.Face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                tile.Face.Children.Add(img);
                // Art gets a name band in proportion to the card. An own channel's plain picture
                // gets rounded corners through a clip, plus a band and an outline. Any other plain
                // picture is shown bare.
                if (art != null) {
                    // The card's name, on a band anchored to the bottom of the picture.
                    tile.Band = MakeArtName(item, width, height);
                } else if (ownCard) {
                    double corner = ChannelBarLook.OwnPictureCorner(width, height);
                    img.Clip = new RectangleGeometry(
                        new Rect(0, 0, width, height), corner, corner);
                    tile.Band = MakeNameBand(item.Title, width, ChannelBarLook.OwnPictureBand(width, height),
                                             new Thickness(0), corner);
                    tile.Outline = MakeOutline(width, height, corner);
                }
                if (tile.Band != null) tile.Face.Children.Add(tile.Band);
                if (tile.Outline != null) tile.Face.Children.Add(tile.Outline);
            } else {
                // No picture yet: a block in the channel's colour, so the row keeps its
                // structure while the picture is on its way.
                Color bg = ChannelIcon.Accent(null, item.Id);
                var block = new Border { Background = new SolidColorBrush(bg), Width = width, Height = height,
                    Child = _settings.ShowNames ? null : new TextBlock {
                        Text = item.Title, Foreground = new SolidColorBrush(ChannelIcon.TextOn(bg)),
                        FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(6) } };
                tile.Face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                tile.Face.Children.Add(block);
            }
            // The ON tint and badge go above the picture but below the shade, which is added last.
            if (on) AddOnMark(tile);
            // A separate name row goes under the card only when no band already carries the name.
            if (_settings.ShowNames && tile.Band == null) {
                tile.Face.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var name = new TextBlock {
                    Text = item.Title, FontSize = 11, Margin = new Thickness(2, 3, 2, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextMutedBrush"), MaxWidth = width
                };
                Grid.SetRow(name, 1); tile.Face.Children.Add(name);
            }
            // The shade covers row 0 only, so hovering does not lighten the name row.
            Grid.SetRowSpan(tile.Shade, 1);
            tile.Face.Children.Add(tile.Shade);
        }

        /// <summary>
        /// The name band on a channel's art, sized in proportion to the card.
        /// </summary>
        Border MakeArtName(ChannelItem item, double width, double height) {
            // For example, a 128 by 73 card gives a band of round(19.62) = 20, a bottom inset of
            // round(0.82) = 1, side insets of round(1.65) = 2 and a corner of round(4.48) = 4.
            double band = Math.Round(height * 0.26875);
            double bottom = Math.Round(height * 0.01125);
            double side = Math.Round(width * 0.00511 + 1);
            double corner = Math.Round(width * 0.035);
            return MakeNameBand(item.Title, width, band, new Thickness(side, 0, side, bottom), corner);
        }

        /// <summary>
        /// A name band: light text on a dark band on the dark theme, dark text on a
        /// light band on the light one.
        /// </summary>
        Border MakeNameBand(string title, double width, double band, Thickness inset, double corner) {
            // The font size is 62% of the band, kept between 9 and 13. The left text margin is 6%
            // of the width, but at least 6. For example, a band of 20 gives round(12.4) = 12, and
            // a band of 30 gives 19, cut to 13. Only the bottom corners are rounded, to match the
            // card's own bottom corners.
            bool dark = IsDark();
            Color nameColor = (Color)ColorConverter.ConvertFromString(dark ? "#F7FAFF" : "#142033");
            Color labelBackground = (Color)ColorConverter.ConvertFromString(dark ? "#080E18" : "#F9FBFF");
            return new Border {
                Height = band, VerticalAlignment = VerticalAlignment.Bottom,
                Margin = inset, IsHitTestVisible = false,
                Background = new SolidColorBrush(labelBackground),
                CornerRadius = new CornerRadius(0, 0, corner, corner),
                Child = new TextBlock {
                    Text = title, FontSize = Math.Max(9, Math.Min(13, Math.Round(band * 0.62))),
                    FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(nameColor),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(Math.Max(6, Math.Round(width * 0.06)), 0, 6, 0),
                    TextTrimming = TextTrimming.CharacterEllipsis, IsHitTestVisible = false
                }
            };
        }

        /// <summary>
        /// A one-pixel outline around the card, with the card's own corners.
        /// </summary>
        Border MakeOutline(double width, double height, double corner) {
            // Sized to the picture and aligned to its top. It does not take hits, so clicks still
            // reach the frame.
            return new Border {
                Width = width, Height = height, VerticalAlignment = VerticalAlignment.Top,
                IsHitTestVisible = false, SnapsToDevicePixels = true,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(corner),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(
                    ChannelBarLook.ArtOutline(IsDark())))
            };
        }

        /// <summary>
        /// A drawn channel card: a tinted wash with the channel's glyph in its own
        /// colour, and the name under it when names are not shown separately.
        /// </summary>
        FrameworkElement MakeDrawnTile(ChannelItem item, double width, double height) {
            // The wash runs at 25 degrees from the ink at alpha 0x38 to fully transparent and
            // spans both rows. The glyph is 42% of the card height, at least 16. For example,
            // height 73 gives round(30.66) = 31.
            Color ink = InkOf(item);
            var card = new Grid {
                Width = width, Height = height,
                Background = (Brush)FindResource("SurfaceBrush")
            };
            card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The channel's colour fading across the whole card.
            var wash = new Rectangle {
                IsHitTestVisible = false,
                Fill = new LinearGradientBrush(
                    Color.FromArgb(0x38, ink.R, ink.G, ink.B),
                    Color.FromArgb(0, ink.R, ink.G, ink.B), 25)
            };
            Grid.SetRowSpan(wash, 2);
            card.Children.Add(wash);
            FrameworkElement glyph = ChannelIconDrawing.Build(item.IconName,
                new SolidColorBrush(ink), Math.Max(16, Math.Round(height * 0.42)));
            glyph.HorizontalAlignment = HorizontalAlignment.Center;
            glyph.VerticalAlignment = VerticalAlignment.Center;
            card.Children.Add(glyph);
            // The name sits inside the card only when ShowNames is off; when it is on, Fill adds
            // its own name row instead.
            if (!_settings.ShowNames) {
                var name = new TextBlock {
                    Text = item.Title, FontSize = 10, FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(4, 0, 4, 4),
                    TextAlignment = TextAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Foreground = (Brush)FindResource("TextBrush"),
                    IsHitTestVisible = false
                };
                Grid.SetRow(name, 1);
                card.Children.Add(name);
            }
            return card;
        }

        /// <summary>
        /// A row 34 high in three columns: the icon mark, the trimmed name, and an ON badge when
        /// the channel is on. The frame's width is left to layout, and MakeTile stretches it across
        /// the column. A cached picture is never displayed here; it only feeds the accent colour of
        /// the initials square.
        /// </summary>
        void FillRail(Tile tile, ChannelItem item, BitmapSource picture, bool on) {
            // Cleared first because Fill runs again on the same grid when pictures arrive or open
            // channels change, and Fill itself clears only rows and children.
            tile.Face.ColumnDefinitions.Clear();
            tile.Face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });       // icon
            tile.Face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // name
            tile.Face.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });           // ON
            tile.Frame.Width = double.NaN; tile.Frame.Height = 34;
            tile.Frame.Background = (Brush)FindResource("SurfaceBrush");

            // The drawn glyph for a known icon, else a coloured square with the initials.
            bool drawn = ChannelIconDrawing.Has(item.IconName);
            FrameworkElement mark;
            var iconSquare = new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(5),
                                          HorizontalAlignment = HorizontalAlignment.Center,
                                          VerticalAlignment = VerticalAlignment.Center,
                                          ClipToBounds = true };
            if (drawn) {
                Color ink = InkOf(item);
                // A faint wash of the ink at alpha 0x21 behind the glyph.
                iconSquare.Background = new SolidColorBrush(Color.FromArgb(0x21, ink.R, ink.G, ink.B));
                FrameworkElement vector = ChannelIconDrawing.Build(item.IconName,
                    new SolidColorBrush(ink), 16);
                vector.HorizontalAlignment = HorizontalAlignment.Center;
                vector.VerticalAlignment = VerticalAlignment.Center;
                iconSquare.Child = vector;
            } else {
                Color bg = ChannelIcon.Accent(picture, item.Id);
                iconSquare.Background = new SolidColorBrush(bg);
                iconSquare.Child = new TextBlock {
                    Text = ChannelIcon.Initials(item.Title), FontWeight = FontWeights.Bold, FontSize = 11,
                    Foreground = new SolidColorBrush(ChannelIcon.TextOn(bg)),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
            }
            mark = iconSquare;
            tile.Face.Children.Add(mark);
            var name = new TextBlock {
                Text = item.Title, FontSize = 12, Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = (Brush)FindResource("TextBrush")
            };
            Grid.SetColumn(name, 1); tile.Face.Children.Add(name);
            if (on) {
                var marker = new Border {
                    Background = OnBrush(), CornerRadius = new CornerRadius(2), Padding = new Thickness(4, 1, 4, 1),
                    Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center,
                    IsHitTestVisible = false, Child = new TextBlock {
                        Text = "ON", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White } };
                Grid.SetColumn(marker, 2); tile.Face.Children.Add(marker);
            }
            // The shade spans all three columns, so the whole row lightens on hover.
            Grid.SetColumnSpan(tile.Shade, 3);
            tile.Face.Children.Add(tile.Shade);
        }

        void FillIcon(Tile tile, ChannelItem item, BitmapSource picture) {
            // Names widen the icon to 170 with a name column, but only in a column arrangement. In
            // Row or Wrap it stays an IconSize square.
            bool withName = _settings.ShowNames && Arrange == ChannelArrangement.Strip;
            tile.Frame.Height = IconSize;
            tile.Frame.Width = withName ? 170 : IconSize;
            tile.Face.ColumnDefinitions.Clear();
            tile.Face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(IconSize) });
            if (withName) tile.Face.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement face;
            // True only when the cached picture is the icon picture. A main picture that Fill fell
            // back to is used only for the accent colour of the initials.
            bool shaped = picture != null && !string.IsNullOrEmpty(item.IconUrl) && _pictures.ContainsKey(item.IconUrl);
            // A known icon is drawn; otherwise the icon picture if it has arrived, or
            // the initials on the channel's colour.
            if (ChannelIconDrawing.Has(item.IconName)) {
                Color ink = InkOf(item);
                FrameworkElement vector = ChannelIconDrawing.Build(item.IconName, new SolidColorBrush(ink), 24);
                vector.HorizontalAlignment = HorizontalAlignment.Center; vector.VerticalAlignment = VerticalAlignment.Center;
                face = new Border { Width = IconSize, Height = IconSize,
                                    Background = new SolidColorBrush(Color.FromArgb(0x28, ink.R, ink.G, ink.B)),
                                    Child = vector };
            }
            else if (shaped) {
                var img = new Image { Source = picture, Stretch = Stretch.UniformToFill, Width = IconSize, Height = IconSize };
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);
                face = img;
            } else {
                Color bg = ChannelIcon.Accent(picture, item.Id);
                face = new Border {
                    Background = new SolidColorBrush(bg), Width = IconSize, Height = IconSize,
                    Child = new TextBlock { Text = ChannelIcon.Initials(item.Title), FontWeight = FontWeights.Bold, FontSize = 14,
                                            Foreground = new SolidColorBrush(ChannelIcon.TextOn(bg)),
                                            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
                };
            }
            tile.Face.Children.Add(face);
            // In icons view being on shows as a small dot at the top right, outlined in the
            // background colour, instead of the card view's tint and badge.
            if (IsOn(item.Id)) {
                var marker = new Ellipse { Width = 9, Height = 9, Fill = OnBrush(), Stroke = (Brush)FindResource("BgBrush"),
                    StrokeThickness = 1.5, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 2, 2, 0), IsHitTestVisible = false };
                tile.Face.Children.Add(marker);
            }
            if (withName) {
                tile.Frame.Background = (Brush)FindResource("SurfaceBrush");
                var name = new TextBlock {
                    Text = item.Title, Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("TextBrush")
                };
                Grid.SetColumn(name, 1); tile.Face.Children.Add(name);
            }
            // The shade also spans the name column when there is one.
            Grid.SetColumnSpan(tile.Shade, withName ? 2 : 1);
            tile.Face.Children.Add(tile.Shade);
        }
        #endregion

        #region On markers
        // True for a channel the host says is on, or whose windows are open.
        bool IsOn(string id) => _onIds.Contains(id) || _openIds.Contains(id);

        // A tint over the tile and an ON badge in its corner.
        void AddOnMark(Tile tile) {
            // Both layers are added before the shade and take no hits, so clicks still reach the
            // frame.
            Brush on = OnBrush();
            var tint = new Rectangle { Fill = on, Opacity = 0.18, IsHitTestVisible = false };
            var badge = new Border {
                Background = on, CornerRadius = new CornerRadius(2), Padding = new Thickness(4, 1, 4, 1),
                Margin = new Thickness(4), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, IsHitTestVisible = false,
                Child = new TextBlock { Text = "ON", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.White }
            };
            tile.Face.Children.Add(tint);
            tile.Face.Children.Add(badge);
        }

        public void SetOpen(IEnumerable<string> ids) {
            // Null means no open windows. The new set is compared with the old one, and nothing
            // happens when they match. On a change every tile is refilled in place, keeping the
            // frames and their handlers.
            var next = new HashSet<string>(ids ?? new string[0], StringComparer.Ordinal);
            if (next.SetEquals(_openIds)) return;
            _openIds.Clear();
            foreach (string id in next) _openIds.Add(id);
            foreach (Tile tile in _tiles.ToList()) Fill(tile);
        }

        public IList<string> OnIds {
            // Lists only channels that have a tile now; an on Id not on the page is not listed.
            get { return _tiles.Where(t => IsOn(t.Item.Id)).Select(t => t.Item.Id).ToList(); }
        }
        #endregion

        #region Gestures
        ContextMenu NewMenu() {
            ContextMenu menu = new ContextMenu();
            // Uses the theme's Mc.Menu style when it is in reach, otherwise the default look, as
            // Entry and Rule do with their own keys.
            if (TryFindResource("Mc.Menu") is Style style) menu.Style = style;
            return menu;
        }

        MenuItem Entry(string header, Action click, bool? check = null, bool enabled = true) {
            MenuItem item = new MenuItem { Header = header, IsEnabled = enabled };
            if (TryFindResource("Mc.MenuItem") is Style style) item.Style = style;
            // A check value marks the item as checked without making it checkable, so a click only
            // runs the action. The menus are built fresh each time, so the mark follows the
            // settings on the next open.
            if (check != null) { item.IsCheckable = false; item.IsChecked = check.Value; }
            item.Click += (s, e) => click?.Invoke();
            return item;
        }

        Separator Rule() {
            Separator rule = new Separator();
            if (TryFindResource("Mc.MenuSeparator") is Style style) rule.Style = style;
            return rule;
        }

        /// <summary>
        /// The full options menu: undo, the view, the arrangement, picture sizes, names,
        /// how channels open, own channels, hidden channels and refreshing the list.
        /// </summary>
        void ShowMenu(FrameworkElement anchor) {
            // Built fresh on every open from the current settings.
            ContextMenu menu = NewMenu();
            if (UndoAvailable) {
                menu.Items.Add(Entry("Undo the last channel", () => UndoRequested?.Invoke()));
                menu.Items.Add(Rule());
            }
            menu.Items.Add(Entry("Tiles", () => SetView(ChannelView.Tiles), CurrentView == ChannelView.Tiles));
            menu.Items.Add(Entry("Rail", () => SetView(ChannelView.Rail), CurrentView == ChannelView.Rail));
            menu.Items.Add(Entry("Icons", () => SetView(ChannelView.Icons), CurrentView == ChannelView.Icons));
            menu.Items.Add(Entry("Hide the bar", () => SetPanel(ChannelPanelState.Hidden)));
            menu.Items.Add(Rule());
            menu.Items.Add(Entry("One column", () => SetArrangement(ChannelArrangement.Strip), _settings.Arrangement == ChannelArrangement.Strip));
            menu.Items.Add(Entry("Wrapped rows", () => SetArrangement(ChannelArrangement.Wrap), _settings.Arrangement == ChannelArrangement.Wrap));
            menu.Items.Add(Entry("One row", () => SetArrangement(ChannelArrangement.Row), _settings.Arrangement == ChannelArrangement.Row));
            menu.Items.Add(Rule());
            // Sizes are enabled only in Tiles view. A size shows as checked when TileWidth is
            // within 1 of it, so a width of 128.4 checks "Standard pictures".
            foreach (var size in new[] { new KeyValuePair<string, double>("Small pictures", 96),
                                         new KeyValuePair<string, double>("Standard pictures", 128),
                                         new KeyValuePair<string, double>("Large pictures", 176) }) {
                double width = size.Value;
                menu.Items.Add(Entry(size.Key, () => SetTileWidth(width),
                    Math.Abs(_settings.TileWidth - width) < 1, enabled: CurrentView == ChannelView.Tiles));
            }
            // Toggled in place. ViewChanged is raised too, because names change the width a column
            // of icons asks for: 170 instead of 40.
            menu.Items.Add(Entry("Show names", () => { _settings.ShowNames = !_settings.ShowNames; Rebuild(); RaiseSettingsChanged(); RaiseViewChanged(); }, _settings.ShowNames));
            menu.Items.Add(Rule());
            menu.Items.Add(Entry("Opening a channel adds to the windows that are open",
                () => SetOpenMode(ChannelOpenMode.Add), _settings.OpenMode == ChannelOpenMode.Add));
            menu.Items.Add(Entry("Opening a channel replaces the last channel's windows",
                () => SetOpenMode(ChannelOpenMode.Replace), _settings.OpenMode == ChannelOpenMode.Replace));
            menu.Items.Add(Rule());
            menu.Items.Add(Entry("Add a channel of my own...", () => AddOwnRequested?.Invoke()));
            menu.Items.Add(Entry("Save this screen as a channel...",
                () => SaveScreenRequested?.Invoke()));
            {
                // The count is the length of Settings.Hidden. Choosing the entry clears the whole
                // list, not just one channel.
                if (_settings.Hidden.Count > 0)
                    menu.Items.Add(Entry("Show the " + _settings.Hidden.Count + " hidden channel" + (_settings.Hidden.Count == 1 ? "" : "s"), () => {
                        _settings.Hidden.Clear(); Rebuild(); RaiseSettingsChanged();
                    }));
                menu.Items.Add(Entry("Refresh the list", () => RefreshRequested?.Invoke()));
                // Opens below the anchor, which is the control itself when the menu comes from a
                // right click.
                menu.PlacementTarget = anchor; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true;
            }
        }

        /// <summary>
        /// What a tile's right-click offers: hiding a channel you do not want, and
        /// editing, moving or removing one of your own.
        /// </summary>
        ContextMenu TileMenu(ChannelItem item) {
            // Built once per tile in MakeTile, so its entries use the item as it was then.
            ContextMenu menu = NewMenu();
            if (item.IsOwn) {
                // The own id without OwnPrefix, captured once and shared by all four own-channel
                // actions.
                string id = item.Id.StartsWith(OwnPrefix) ? item.Id.Substring(OwnPrefix.Length) : item.Id;
                menu.Items.Add(Entry("Edit...", () => EditOwnRequested?.Invoke(id)));
                menu.Items.Add(Entry("Move up", () => MoveOwnRequested?.Invoke(id, -1)));
                menu.Items.Add(Entry("Move down", () => MoveOwnRequested?.Invoke(id, 1)));
                menu.Items.Add(Rule());
                menu.Items.Add(Entry("Remove", () => DeleteOwnRequested?.Invoke(id)));
            } else {
                menu.Items.Add(Entry("Hide this channel", () => {
                    // Checks for a duplicate before adding, then rebuilds so the tile disappears.
                    // SettingsChanged lets the host store the list.
                    if (!_settings.Hidden.Contains(item.Id)) _settings.Hidden.Add(item.Id);
                    Rebuild(); RaiseSettingsChanged();
                }));
            }
            return menu;
        }

        void OnRightClick(object sender, MouseButtonEventArgs e) {
            // Walks up from the clicked element until it meets a tile frame. If it finds one, the
            // tile's own ContextMenu handles the click. Otherwise the event is marked handled and
            // the full menu opens at the control.
            DependencyObject source = e.OriginalSource as DependencyObject;
            while (source != null && !(source is Border && _tiles.Any(t => t.Frame == source))) source = VisualTreeHelper.GetParent(source);
            if (source != null) return;
            e.Handled = true; ShowMenu(this);
        }

        void SetArrangement(ChannelArrangement arrangement) {
            // Does nothing for the same arrangement. Along the top or bottom the saved value still
            // changes, but Arrange stays Row.
            if (_settings.Arrangement == arrangement) return;
            _settings.Arrangement = arrangement;
            Rebuild();
            RaiseSettingsChanged();
        }

        void SetTileWidth(double width) {
            // The requested width goes through ClampTileWidth before it is stored.
            _settings.TileWidth = ChannelBarSettings.ClampTileWidth(width);
            Rebuild();
            RaiseSettingsChanged();
            RaiseViewChanged();   // so the strip's place matches the new width at once
        }

        void SetOpenMode(ChannelOpenMode mode) {
            // Only stored and reported, with no rebuild. The menu reads the mode again each time
            // it opens.
            _settings.OpenMode = mode;
            RaiseSettingsChanged();
        }
        #endregion

        #region Channels of one's own
        /// <summary>
        /// Opens the channel editor, for a new channel (no ownId) or one of your own.
        /// </summary>
        public void ShowEditor(string ownId, string title, string target, string pictureName,
                               string tagline = "", int hue = -1, string glyph = "") {
            // Resets all editor state. No picture change is recorded yet. A hue or glyph is kept
            // only if the editor offers it; otherwise it becomes -1 or "", so the name chooses.
            _editingId = ownId;
            _editorPicture = null;
            _editorHue = Array.IndexOf(ChannelOwnArt.Hues, hue) >= 0 ? hue : -1;
            _editorGlyph = ChannelOwnArt.IsGlyph(glyph) ? glyph : "";
            EditorHeading.Text = string.IsNullOrEmpty(ownId) ? "New channel" : "Edit channel";
            EditorName.Text = title ?? "";
            EditorTarget.Text = target ?? "";
            EditorTagline.Text = tagline ?? "";
            // An empty picture name shows the same drawn-tile note that the clear button sets.
            EditorPictureName.Text = string.IsNullOrEmpty(pictureName) ? "A drawn tile, in the color of the name." : pictureName;
            BuildEditorChoices();
            HideProblem();
            EditorOverlay.Visibility = Visibility.Visible;
            EditorName.Focus();
            // Focus is set at once, and again at Input priority after the overlay has been shown,
            // but only if the editor is still open then. Errors from queuing are ignored.
            try {
                Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() => {
                    if (EditorOpen) {
                        EditorName.Focus();
                        Keyboard.Focus(EditorName);
                    }
                }));
            } catch (Exception) { }
        }

        public void CloseEditor() {
            // Hides the overlay and forgets which channel was being edited. The fields keep their
            // text until ShowEditor sets them again.
            EditorOverlay.Visibility = Visibility.Collapsed;
            _editingId = null;
        }

        public bool EditorOpen {
            get { return EditorOverlay.Visibility == Visibility.Visible; }
        }

        void OnEditorScrimClick(object sender, MouseButtonEventArgs e) {
            CloseEditor();
        }

        void ChoosePicture() {
            // Uses the Windows Forms file dialog, and nothing changes on cancel. Only the path is
            // kept and shown by its file name; Save passes that path on.
            using (var dialog = new System.Windows.Forms.OpenFileDialog()) {
                dialog.Title = "Choose a picture for the channel";
                dialog.Filter = "Pictures|*.png;*.jpg;*.jpeg;*.bmp;*.gif|All files|*.*";
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                _editorPicture = dialog.FileName;
                EditorPictureName.Text = System.IO.Path.GetFileName(dialog.FileName);
            }
        }

        void HideProblem() {
            EditorProblem.Visibility = Visibility.Collapsed;
        }

        Color InkColor(int hue) {
            // The same conversion as the Hue branch of InkOf, for a hue that is not on an item.
            return (Color)ColorConverter.ConvertFromString(ChannelOwnArt.InkHex(hue, IsDark()));
        }

        // The colour swatches and icon cells of the editor; a second click on a picked
        // one lets the name choose again.
        void BuildEditorChoices() {
            // Recreates every swatch and cell, each holding its value in Tag and toggling on
            // click: clicking the picked one sets the choice back to -1 or "", so the name decides
            // again. Each click is marked handled so it does not bubble further.
            EditorColors.Children.Clear();
            EditorIcons.Children.Clear();
            _swatches.Clear();
            _iconCells.Clear();
            foreach (int hue in ChannelOwnArt.Hues) {
                int picked = hue;
                var swatch = new Border {
                    Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 6),
                    CornerRadius = new CornerRadius(11), Cursor = Cursors.Hand,
                    Background = new SolidColorBrush(InkColor(hue)), BorderThickness = new Thickness(2),
                    Tag = hue, ToolTip = "Color " + hue
                };
                swatch.MouseLeftButtonDown += (s, e) => {
                    _editorHue = _editorHue == picked ? -1 : picked;
                    RefreshEditorLook();
                    e.Handled = true;
                };
                _swatches.Add(swatch);
                EditorColors.Children.Add(swatch);
            }
            foreach (string glyph in ChannelOwnArt.GlyphNames) {
                string picked = glyph;
                var cell = new Border {
                    Width = 30, Height = 30, Margin = new Thickness(0, 0, 4, 4),
                    CornerRadius = new CornerRadius(6), Cursor = Cursors.Hand,
                    Background = Brushes.Transparent, BorderThickness = new Thickness(1),
                    Tag = glyph, ToolTip = glyph
                };
                cell.MouseLeftButtonDown += (s, e) => {
                    _editorGlyph = _editorGlyph == picked ? "" : picked;
                    RefreshEditorLook();
                    e.Handled = true;
                };
                _iconCells.Add(cell);
                EditorIcons.Children.Add(cell);
            }
            RefreshEditorLook();
        }

        // The look the channel will have: what was picked, or what the name seeds.
        void EditorLook(out int hue, out string glyph) {
            // The name always gives a seeded hue and glyph, and each is used only when nothing is
            // picked. For example, with a hue picked and no glyph picked, the preview takes the
            // picked colour and the name's glyph.
            ChannelOwnArt.Seeded(EditorName.Text, out int seededHue, out string seededGlyph);
            hue = _editorHue >= 0 ? _editorHue : seededHue;
            glyph = _editorGlyph != "" ? _editorGlyph : seededGlyph;
        }

        void RefreshEditorLook() {
            // Runs on every keystroke in the name and on every pick. Only explicit picks are
            // outlined, so an unpicked editor shows no outline while the preview still shows the
            // seeded look. Every cell is redrawn in the current ink.
            EditorLook(out int hue, out string glyph);
            Brush text = (Brush)FindResource("TextBrush");
            foreach (Border swatch in _swatches)
                swatch.BorderBrush = (int)swatch.Tag == _editorHue ? text : Brushes.Transparent;
            Brush ink = new SolidColorBrush(InkColor(hue));
            Brush line = (Brush)FindResource("LineHoverBrush");
            foreach (Border cell in _iconCells) {
                string name = (string)cell.Tag;
                cell.BorderBrush = name == _editorGlyph ? line : Brushes.Transparent;
                cell.Background = name == _editorGlyph ? (Brush)FindResource("SurfaceBrush") : Brushes.Transparent;
                cell.Child = ChannelIconDrawing.Build(ChannelOwnArt.IconNameOf(name), ink, 20);
            }
            EditorPreview.Child = ChannelIconDrawing.Build(ChannelOwnArt.IconNameOf(glyph), ink, 26);
            EditorLookHint.Text = _editorHue < 0 && _editorGlyph == ""
                ? "Not picked: the name chooses." : "Click a picked one again to let the name choose.";
        }

        void SaveEditor() {
            // Name and target are trimmed, and both are required. The first empty one is reported
            // and the editor stays open.
            string title = (EditorName.Text ?? "").Trim();
            string target = (EditorTarget.Text ?? "").Trim();
            if (title == "") {
                EditorProblem.Text = "Give the channel a name.";
                EditorProblem.Visibility = Visibility.Visible;
                return;
            }
            if (target == "") {
                EditorProblem.Text = "Say what it opens: a cloud link or code, or a web address.";
                EditorProblem.Visibility = Visibility.Visible;
                return;
            }
            // The edit carries the raw picks, -1 and "" included. Its picture path is null when no
            // picture was chosen, "" when the picture was cleared, or the chosen file.
            var edit = new ChannelEdit {
                OwnId = _editingId, Title = title, Target = target, PicturePath = _editorPicture,
                Tagline = (EditorTagline.Text ?? "").Trim(), Hue = _editorHue, Glyph = _editorGlyph
            };
            // CloseEditor clears _editingId, which is why the edit is built first.
            CloseEditor();
            EditorSaved?.Invoke(edit);
        }

        void OnThemeChanged(object sender, EventArgs e) {
            // Queued on the dispatcher, so the rebuild runs on the UI thread whichever thread
            // raised the change. It then tells the host the colours changed, unless the bar has
            // been disposed by then.
            Dispatcher.BeginInvoke(new Action(() => {
                if (_disposed) return;
                Rebuild();
                ColorsChanged?.Invoke();
            }));
        }

        void OnFontChanged(object sender, EventArgs e) {
            // Font changes only rebuild; ColorsChanged is not raised.
            Dispatcher.BeginInvoke(new Action(() => {
                if (!_disposed) Rebuild();
            }));
        }
        #endregion

        /// <summary>
        /// One tile's parts, so Fill can redraw it in place. Frame is the clickable border, Face
        /// its grid and Shade the hover overlay. Band and Outline are set only for art cards and
        /// own-picture cards.
        /// </summary>
        sealed class Tile {
            public ChannelItem Item;
            public Border Frame;
            public Grid Face;
            public Rectangle Shade;
            public Border Band;
            public Border Outline;
        }
    }
}
