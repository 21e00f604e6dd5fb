/*
 * Draws a borderless window frame as a two-row Grid: a caption bar in row 0 and the page's view,
 * shown through a ContentPresenter, in row 1. Colors are resolved through three merged
 * dictionaries in a fixed order: the theme palette in `_fallback`, then the view's own resources,
 * then `_captionColors`, so later ones win. After Loaded, the frame listens to the theme and font
 * services, and stops listening in `Detach`. The owner window uses `PartAt`/`PartAtScreen` for
 * caption hit-testing, and it drives the maximize button's look through `MaxHot`/`MaxPressed`.
 * Minimize, close and the help button handle their own clicks through mouse capture; the help
 * button opens a popup card describing the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Drawing = System.Drawing;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// The undecorated frame around one page: a 32px caption bar - icon, page title, and the caption buttons -
    /// above the page's content. `SetCaptionColors` repaints the caption band; otherwise the theme's colors apply.
    /// </summary>
    public sealed class ModernFrame : Grid
    {
        /// <summary>
        /// Sets both the bar's height and the vertical range `PartAt` treats as caption; it is also
        /// the side of the dot cutout's square.
        /// </summary>
        public const double BarHeight = 32.0;
        public const double ButtonWidth = 46.0;
        /// <summary>
        /// In a resizable, non-maximized frame, the top 5 units of the bar count as the resize
        /// edge.
        /// </summary>
        public const double ResizeBand = 5.0;
        /// <summary>
        /// Inside that band, the first and last 16 units count as the top-left and top-right
        /// corners.
        /// </summary>
        public const double CornerBand = 16.0;
        public const double HelpButtonWidth = 34.0;

        /// <summary>
        /// These are in the glyph's 24x24 drawing space, before the Viewbox scales it to 16. The
        /// dot sits at (18.75, 18.75) with radius 4.65. The cutout ring has radius 6.6, which
        /// leaves a 1.95 gap between the dot and the clipped stroke.
        /// </summary>
        private const double DotCenter = 18.75;
        private const double DotRadius = 4.65;
        private const double DotRing = DotRadius + 1.95;

        /// <summary>
        /// Builds the clip for the glyph stroke: a square minus a circle around the dot, so the
        /// stroke never runs into the dot. It is frozen so that one static instance can be shared
        /// by every frame.
        /// </summary>
        private static Geometry MakeDotCutout()
        {
            // The square runs from -4 to 28 on both axes. This covers the 24-unit canvas plus room
            // for the 1.9-wide round caps that spill past its edges, so only the hole clips
            // anything.
            var box = new RectangleGeometry(new Rect(-4, -4, ModernFrame.BarHeight, ModernFrame.BarHeight));
            var hole = new EllipseGeometry(new Point(DotCenter, DotCenter), DotRing, DotRing);
            var cut = new CombinedGeometry(GeometryCombineMode.Exclude, box, hole);
            cut.Freeze();
            return cut;
        }

        /// <summary>
        /// Receives the theme palette from `ApplyTheme` and is registered with the font service
        /// while attached. It is merged first, so it only supplies keys that the view and caption
        /// colors don't define.
        /// </summary>
        private readonly ResourceDictionary _fallback = new ResourceDictionary();
        /// <summary>
        /// Written only by `SetCaptionColors`. It is kept as the last merged dictionary so its
        /// `CaptionBrush` and `LineBrush` override every other source.
        /// </summary>
        private readonly ResourceDictionary _captionColors = new ResourceDictionary();
        private readonly Border _bar;
        private readonly Image _icon;
        private readonly Viewbox _glyph;
        private readonly Path _glyphPath;
        private readonly Ellipse _dotShape;
        private Color? _glyphDot;
        /// <summary>
        /// Loaded can fire again after Unloaded, for example when the frame is re-parented. This
        /// flag keeps the service subscriptions to one per attachment.
        /// </summary>
        private bool _attached;
        private readonly TextBlock _caption;
        private readonly Border _minimize;
        private readonly Border _maximize;
        private readonly Border _close;
        private readonly Path _maximizeGlyph;
        private readonly ContentPresenter _content;
        /// <summary>
        /// The current view's own Resources. It is merged between the two dictionaries above,
        /// passed to the palette lookup, and compared by reference in `OnOwnThemeChanged`.
        /// </summary>
        private ResourceDictionary _themeSource;
        private bool _isActive = true;
        private bool _isMaximized;
        private bool _maxHot;
        private bool _maxPressed;
        private bool _showsBar = true;
        private bool _canMinimize = true, _canMaximize = true, _canResize = true;

        private readonly StackPanel _surfing;
        private readonly Border _surfLine;
        private bool _surfed;

        private readonly Border _help;
        private readonly Border _helpFace;
        private readonly TextBlock _helpMark;
        private WindowHelpEntry _helpEntry;
        private Popup _helpCard;
        /// <summary>
        /// Recorded on the help button's press. If a card was open, or had just closed, when the
        /// press began, the release must not open a new card.
        /// </summary>
        private bool _helpPressSawCard;
        /// <summary>
        /// When the frame is narrower than this, the minimize and maximize buttons are hidden.
        /// </summary>
        public const double CompactWidth = 212.0;

        /// <summary>
        /// This is the transparent margin around the help card that gives its drop shadow room
        /// inside the popup. It is also reused as the icon's left margin.
        /// </summary>
        private const double HelpShadow = 10.0;
        private const double HelpGap = 6.0;
        /// <summary>
        /// Extra height added to the measured card face when `HelpCardScreenBounds` estimates the
        /// card's box.
        /// </summary>
        private const double HelpHeightSlack = 8.0;

        public const double IconZone = 34.0;

        public ModernFrame()
        {
            // The Auto row follows the bar: 32 units when shown, and nothing when `ShowsBar`
            // collapses it. The star row gives everything else to the view.
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            SetResourceReference(BackgroundProperty, "BgBrush");
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

            // The bitmap icon is 16x16. Its 10-unit left margin comes from `HelpShadow`.
            _icon = new Image { Width = 16, Height = 16, Margin = new Thickness(HelpShadow, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
            RenderOptions.SetBitmapScalingMode(_icon, BitmapScalingMode.HighQuality);

            // The glyph is drawn unstretched in a 24x24 box, with round caps and joins. Its stroke
            // color comes from `TextBrush` in `ShowActive`.
            _glyphPath = new Path
            {
                Width = 24, Height = 24, Stretch = Stretch.None,
                StrokeThickness = 1.9,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
            };
            // A top-left margin of 18.75 - 4.65 = 14.1 puts the dot's center at (18.75, 18.75),
            // the same center as the cutout hole. The dot is not hit-testable, so clicks pass
            // through to the bar.
            _dotShape = new Ellipse
            {
                Width = 2 * DotRadius, Height = 2 * DotRadius,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(DotCenter - DotRadius, DotCenter - DotRadius, 0, 0),
                IsHitTestVisible = false,
                Visibility = Visibility.Collapsed,
            };
            var glyphCanvas = new Grid { Width = 24, Height = 24, Children = { _glyphPath, _dotShape } };
            // The Viewbox scales the 24x24 canvas down to 16x16, a factor of 2/3. The glyph
            // therefore lines up with the bitmap icon's size, with a slightly different left
            // margin.
            _glyph = new Viewbox
            {
                Width = 16, Height = 16,
                Margin = new Thickness(11, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = glyphCanvas,
                Visibility = Visibility.Collapsed,
            };

            _caption = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontSize = 12,
            };
            _caption.SetResourceReference(TextBlock.FontFamilyProperty, "AppFontFamily");

            // The "surfing" mark is a dot and a word, both colored from theme keys. `ShowSurfed`
            // shows or hides it.
            var surfDot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
            surfDot.SetResourceReference(Shape.FillProperty, "SurfGoldBrush");
            var surfWord = new TextBlock { Text = "surfing", FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
            surfWord.SetResourceReference(TextBlock.FontFamilyProperty, "AppFontFamily");
            surfWord.SetResourceReference(TextBlock.ForegroundProperty, "SurfInkBrush");
            _surfing = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(8, 0, 12, 0),
                Visibility = Visibility.Collapsed,
                Children = { surfDot, surfWord },
            };

            _minimize = CaptionButton(MinimizeGlyph, out var minGlyph);
            _maximize = CaptionButton(MaximizeGlyph, out _maximizeGlyph);
            _close = CaptionButton(CloseGlyph, out var closeGlyph);
            // `CaptionButton`'s press handler captures the mouse. The request fires only if
            // capture is still held and the pointer is still over the button on release, so
            // dragging off the button cancels the click.
            _minimize.MouseLeftButtonUp += (s, e) =>
            {
                if (_minimize.IsMouseCaptured)
                {
                    _minimize.ReleaseMouseCapture();
                    if (_minimize.IsMouseOver) MinimizeRequested?.Invoke();
                }
            };
            _close.MouseLeftButtonUp += (s, e) =>
            {
                if (_close.IsMouseCaptured)
                {
                    _close.ReleaseMouseCapture();
                    if (_close.IsMouseOver) CloseRequested?.Invoke();
                }
            };
            // The owner window drives maximize's hover and press through MaxHot and MaxPressed.
            _maximize.IsHitTestVisible = false;

            // The help button is an 18-unit ring around a "?" mark, inside a 34-unit-wide hit
            // area. It stays collapsed until `ShowButtonSet` finds a help entry and enough width.
            _helpMark = new TextBlock { Text = "?", FontSize = 11, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _helpMark.SetResourceReference(TextBlock.FontFamilyProperty, "AppFontFamily");
            _helpFace = new Border
            {
                Width = 18, Height = 18, CornerRadius = new CornerRadius(9), BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = _helpMark,
            };
            // The transparent background makes the whole 34-unit border hit-testable, not just the
            // ring and the glyph.
            _help = new Border { Width = HelpButtonWidth, Background = Brushes.Transparent, Child = _helpFace, Visibility = Visibility.Collapsed };
            var helpName = "What is this window?";
            AutomationProperties.SetName(_help, helpName);
            AutomationProperties.SetAutomationId(_help, "WindowHelpButton");
            _help.MouseEnter += (s, e) => ShowButtons();
            _help.MouseLeave += (s, e) => ShowButtons();
            _help.LostMouseCapture += (s, e) => ShowButtons();
            // The card's state is sampled before capturing. The popup closes on this outside
            // press, because StaysOpen is false, so by release time `_helpCard` is already null.
            // Marking the event handled keeps the press from bubbling to ancestors.
            _help.MouseLeftButtonDown += (s, e) =>
            {
                _helpPressSawCard = _helpCard != null || HelpJustClosed;
                _help.CaptureMouse();
                ShowButtons();
                e.Handled = true;
            };
            // Release toggles the card only when capture is still held and the pointer is still
            // over the button.
            _help.MouseLeftButtonUp += (s, e) =>
            {
                if (!_help.IsMouseCaptured) return;
                _help.ReleaseMouseCapture();
                if (_help.IsMouseOver) ToggleHelp();
            };
            // Each child docked Right stacks to the left of the one before it. The order on screen
            // is therefore help, minimize, maximize, close, with close at the far right. `PartAt`
            // walks the buttons right-to-left in this same order.
            var chrome = new DockPanel { LastChildFill = false };
            foreach (var button in new[] { _close, _maximize, _minimize })
            {
                DockPanel.SetDock(button, Dock.Right);
                chrome.Children.Add(button);
            }
            DockPanel.SetDock(_help, Dock.Right);
            chrome.Children.Add(_help);
            // The chrome and the surfing mark dock right, and the icon and glyph dock left. The
            // caption, added last, fills what remains and trims with an ellipsis.
            var line = new DockPanel { LastChildFill = true };
            DockPanel.SetDock(chrome, Dock.Right);
            DockPanel.SetDock(_icon, Dock.Left);
            DockPanel.SetDock(_glyph, Dock.Left);
            DockPanel.SetDock(_surfing, Dock.Right);
            line.Children.Add(chrome);
            line.Children.Add(_surfing);
            line.Children.Add(_icon);
            line.Children.Add(_glyph);
            line.Children.Add(_caption);
            // The bar is 32 units tall with a 1-unit divider along its bottom. Both colors are
            // dynamic resource references, so `SetCaptionColors` and theme changes repaint it
            // without rebuilding anything.
            _bar = new Border { Height = BarHeight, BorderThickness = new Thickness(0, 0, 0, 1), Child = line };
            _bar.SetResourceReference(Border.BackgroundProperty, "CaptionBrush");
            _bar.SetResourceReference(Border.BorderBrushProperty, "LineBrush");
            Children.Add(_bar);

            // This line has no row set, so it shares row 0 with the bar and overlays the bar's
            // bottom 3 units.
            _surfLine = new Border
            {
                Height = 3, VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false, Visibility = Visibility.Collapsed,
            };
            _surfLine.SetResourceReference(Border.BackgroundProperty, "SurfGoldBrush");
            Children.Add(_surfLine);
            _content = new ContentPresenter();
            Grid.SetRow(_content, 1);
            Children.Add(_content);
            // This sets the initial merge order. The `View` setter later inserts the view's
            // resources between these two.
            Resources.MergedDictionaries.Add(_fallback);
            Resources.MergedDictionaries.Add(_captionColors);

            // Width decides compact mode and whether help fits, so the button set is re-evaluated
            // only when the width changes.
            SizeChanged += (s, e) => { if (e.WidthChanged) ShowButtonSet(); };
            // The first paint happens before any theme subscription. At this point `ApplyTheme`
            // resolves the palette with no view resources.
            ShowIcon();
            ShowActive();
            ShowButtons();
            ApplyTheme();
            // Loaded and Unloaded tie the service subscriptions to the frame's time in a visual
            // tree.
            Loaded += (s, e) => Attach();
            Unloaded += (s, e) => Detach();
        }

        /// <summary>
        /// Subscribes to both theme events, registers `_fallback` with the font service, and
        /// reapplies the theme, which may have changed while the frame was detached.
        /// </summary>
        private void Attach()
        {
            if (_attached) return;
            _attached = true;
            ModernThemeService.Changed += OnThemeChanged;
            ModernThemeService.OwnChanged += OnOwnThemeChanged;
            ModernFontService.Register(_fallback);
            ApplyTheme();
        }

        /// <summary>
        /// Unhooks the theme and font feeds.
        /// </summary>
        public void Detach()
        {
            // The popup isn't this frame's child, so nothing else would close it.
            CloseHelp();
            // `CloseHelp` runs above this guard, so a card closes even when the frame was never
            // attached.
            if (!_attached) return;
            _attached = false;
            ModernThemeService.Changed -= OnThemeChanged;
            ModernThemeService.OwnChanged -= OnOwnThemeChanged;
            ModernFontService.Unregister(_fallback);
        }

        public FrameworkElement View
        {
            get => _content.Content as FrameworkElement;
            set
            {
                // Both the old view's resources and the caption colors are removed, so the new
                // view's resources can be appended with the caption colors after them. The result
                // is [_fallback, view resources, _captionColors].
                if (_themeSource != null) Resources.MergedDictionaries.Remove(_themeSource);
                // Kept last, so the caption colors win.
                Resources.MergedDictionaries.Remove(_captionColors);
                _content.Content = value;
                // A null view, or one without resources, leaves only the fallback and caption
                // dictionaries. `ApplyTheme` then resolves the palette for a null source.
                _themeSource = value?.Resources;
                if (_themeSource != null) Resources.MergedDictionaries.Add(_themeSource);
                Resources.MergedDictionaries.Add(_captionColors);
                ApplyTheme();
            }
        }

        /// <summary>
        /// Repaints the caption band and its divider line with the given colors.
        /// </summary>
        public void SetCaptionColors(Color caption, Color line)
        {
            // Brushes are frozen before being stored. Because this dictionary is merged last,
            // these two keys override whatever the palette or view supplies.
            _captionColors["CaptionBrush"] = Frozen(caption);
            _captionColors["LineBrush"] = Frozen(line);
        }

        public bool CanMinimize
        {
            get => _canMinimize;
            set { _canMinimize = value; ShowButtonSet(); }
        }

        public bool CanMaximize
        {
            get => _canMaximize;
            set { _canMaximize = value; ShowButtonSet(); }
        }

        public bool CanResize
        {
            get => _canResize;
            // Changes no visuals and does not re-run `ShowButtonSet`. It only changes how `PartAt`
            // treats the top resize band.
            set => _canResize = value;
        }

        /// <summary>
        /// An ActualWidth of 0, before the first layout, does not count as compact, so the buttons
        /// show until the frame is measured.
        /// </summary>
        private bool Compact =>
            ActualWidth > 0 && ActualWidth < CompactWidth;

        private bool ShowsMinimize => _canMinimize && !Compact;
        private bool ShowsMaximize => _canMaximize && !Compact;

        /// <summary>
        /// The close button is never hidden here; only minimize, maximize and help depend on state.
        /// Hiding the help button also closes an open card.
        /// </summary>
        private void ShowButtonSet()
        {
            _minimize.Visibility = ShowsMinimize ? Visibility.Visible : Visibility.Collapsed;
            _maximize.Visibility = ShowsMaximize ? Visibility.Visible : Visibility.Collapsed;
            if (_help == null) return;
            var shows = ShowsHelp;
            _help.Visibility = shows ? Visibility.Visible : Visibility.Collapsed;
            if (!shows) CloseHelp();
        }

        public WindowHelpEntry Help
        {
            get => _helpEntry;
            set
            {
                // Setting the same entry again does nothing. A new entry closes any card still
                // showing the old entry's text.
                if (ReferenceEquals(_helpEntry, value)) return;
                _helpEntry = value;
                CloseHelp();
                ShowButtonSet();
            }
        }

        /// <summary>Whether the help button shows: there is a help entry, the bar is up, and the frame is wide
        /// enough.</summary>
        public bool ShowsHelp => _helpEntry != null && _showsBar && !TooNarrowForHelp;

        /// <summary>
        /// As with `Compact`, a width of 0 does not count. Once laid out, anything under 246 units
        /// hides the help button.
        /// </summary>
        private bool TooNarrowForHelp => ActualWidth > 0 && ActualWidth < 246.0;

        /// <summary>
        /// The help button's rectangle in screen space, or null when it isn't shown.
        /// </summary>
        public Drawing.Rectangle? HelpButtonScreenBounds()
        {
            if (!ShowsHelp) return null;
            return FirstRunV2.CoachScreen.Of(_help);
        }

        /// <summary>
        /// The help card's expected rectangle in screen space, joined with the open card's own box.
        /// </summary>
        public Drawing.Rectangle? HelpCardScreenBounds()
        {
            // Computes where the card would sit, even while it is closed, by measuring a throwaway
            // face and placing it under the button. When the card is open, its real box is joined
            // in. An InvalidOperationException from these screen lookups yields null.
            var button = HelpButtonScreenBounds();
            if (!button.HasValue) return null;
            try
            {
                var source = PresentationSource.FromVisual(_help);
                // M11 is the device scale along x: 1 at 96 DPI and 1.5 at 144 DPI. Without a
                // composition target, the scale is taken as 1.
                double scale = source?.CompositionTarget == null ? 1
                    : source.CompositionTarget.TransformToDevice.M11;
                var face = HelpFaceSize();
                var place = HelpCardPlaceFor(button.Value, face.Width, face.Height + HelpHeightSlack, scale);
                var card = _helpCard;
                var inner = (card != null && card.IsOpen)
                    ? FirstRunV2.CoachScreen.Of(card.Child as FrameworkElement) : null;
                return inner.HasValue ? Drawing.Rectangle.Union(place, inner.Value) : place;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// The card's rectangle in screen pixels: right-aligned to the button, one gap below it.
        /// </summary>
        public static Drawing.Rectangle HelpCardPlaceFor(Drawing.Rectangle button, double width, double height,
            double scale)
        {
            // For example, a 280-wide face at scale 1.5 gives w = 420 and gap = 9. With the
            // button's Right at 1000 and Bottom at 40, the card's rectangle starts at (580, 49)
            // and is 420 wide.
            int w = (int)Math.Round(width * scale), h = (int)Math.Round(height * scale);
            int gap = (int)Math.Round(HelpGap * scale);
            return new Drawing.Rectangle(button.Right - w, button.Bottom + gap, w, h);
        }
        public bool IsHelpOpen => _helpCard != null;

        /// <summary>
        /// Closed within the last 250 ms. This catches the case where the popup closed itself on
        /// the same press that is now being released.
        /// </summary>
        private bool HelpJustClosed => (DateTime.UtcNow - _helpClosedAt).TotalMilliseconds < 250;

        /// <summary>
        /// Closes an open card. Otherwise, it opens a new card unless the press that led here saw a
        /// card. The press flag is read and cleared first, so it only affects one toggle.
        /// </summary>
        public void ToggleHelp()
        {
            var sawCard = _helpPressSawCard;
            _helpPressSawCard = false;
            if (_helpCard != null) { CloseHelp(); return; }
            // If the press saw a card, this release only completes the close, so one click on the
            // button never closes and reopens the card.
            if (sawCard || _helpEntry == null || !ShowsHelp) return;
            var popup = BuildHelpCard(_helpEntry);
            _helpCard = popup;
            // `_helpCard` is set before repainting, so the button shows its open, accent-colored
            // look. If opening throws, the field is cleared and the look is restored.
            ShowButtons();
            try { ShowHelpPopup(popup); }
            catch (InvalidOperationException)
            {
                _helpCard = null;
                ShowButtons();
            }
        }

        private DateTime _helpClosedAt = DateTime.MinValue;

        /// <summary>
        /// The field is cleared before the popup is closed, so the `Closed` handler, which checks
        /// the reference, skips its own bookkeeping. The close time is stamped for
        /// `HelpJustClosed`.
        /// </summary>
        public void CloseHelp()
        {
            var card = _helpCard;
            if (card == null) return;
            _helpCard = null;
            _helpClosedAt = DateTime.UtcNow;
            card.IsOpen = false;
            ShowButtons();
        }

        private Popup BuildHelpCard(WindowHelpEntry entry)
        {
            var face = BuildHelpFace(entry);
            // Releasing the mouse anywhere on the card closes it.
            face.MouseLeftButtonUp += (s, e) => CloseHelp();
            // Placement is computed by `HelpCardPlacement`. StaysOpen = false lets an outside
            // click close the card. AllowsTransparency lets the rounded corners and the shadow
            // margin show the window behind.
            var popup = new Popup
            {
                PlacementTarget = _help,
                Placement = PlacementMode.Custom,
                CustomPopupPlacementCallback = HelpCardPlacement,
                StaysOpen = false,
                AllowsTransparency = true,
                PopupAnimation = PopupAnimation.Fade,
                Child = face,
            };
            // Handles the popup closing itself, such as on an outside click. The reference check
            // ignores a popup that is no longer the current card.
            popup.Closed += (s, e) =>
            {
                if (!ReferenceEquals(_helpCard, popup)) return;
                _helpCard = null;
                _helpClosedAt = DateTime.UtcNow;
                ShowButtons();
            };
            return popup;
        }

        /// <summary>
        /// Resources are looked up from the help button, so the frame's merged dictionaries apply,
        /// and each has a fixed fallback. The border prefers `AccentBrush`, then `LineBrush`, then
        /// gray.
        /// </summary>
        private Border BuildHelpFace(WindowHelpEntry entry)
        {
            var surface = Pick("SurfaceBrush", Brushes.White);
            var ink = Pick("TextBrush", Brushes.Black);
            var border = Pick("AccentBrush", Pick("LineBrush", Brushes.Gray));
            var family = _help.TryFindResource("AppFontFamily") as FontFamily;
            var name = HelpWords(entry.Name, 15, FontWeights.Bold, ink, family);
            var what = HelpWords(entry.What, 12.5, FontWeights.Normal, ink, family);
            what.Margin = new Thickness(0, 5, 0, 8);
            // This line starts with an empty TextBlock, so a bold label and the entry's text can
            // be added as separate runs.
            var doThis = HelpWords(null, 12.5, FontWeights.Normal, ink, family);
            doThis.Inlines.Add(new System.Windows.Documents.Run("What you do here:") { FontWeight = FontWeights.Bold });
            doThis.Inlines.Add(new System.Windows.Documents.Run(" " + entry.DoThis));
            // The face is 280 units wide, padding and border included. The 10-unit margin on every
            // side holds the drop shadow, so its desired width is 300.
            var card = new Border
            {
                Width = 280, Margin = new Thickness(HelpShadow),
                Padding = new Thickness(14, 12, 14, 12),
                CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1),
                Background = surface, BorderBrush = border,
                Child = new StackPanel { Children = { name, what, doThis } },
                Effect = new DropShadowEffect
                {
                    BlurRadius = 14, ShadowDepth = 3, Direction = 270, Opacity = 0.35, Color = Colors.Black,
                },
            };
            AutomationProperties.SetName(card, "About " + entry.Name);
            return card;
        }

        /// <summary>
        /// The card's resting place: its right edge on the button's, its top one gap below it.
        /// </summary>
        private static CustomPopupPlacement[] HelpCardPlacement(Size popupSize, Size targetSize, Point offset)
        {
            // The popup's box includes the 10-unit shadow margin. Adding it back on x aligns the
            // face's right edge with the button's, and subtracting it on y puts the face's top 6
            // units below the button. For a 34x32 button and a 300-wide popup, the offset is
            // (-256, 28).
            return new[] { new CustomPopupPlacement(
                new Point(targetSize.Width - popupSize.Width + HelpShadow, targetSize.Height + HelpGap - HelpShadow),
                PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>The card face's size without its shadow margin.</summary>
        private Size HelpFaceSize()
        {
            // Measures a new, unattached face with unlimited space, then removes the 10-unit
            // margin from each side. With the fixed width, this gives 300 - 20 = 280 wide; the
            // height depends on how the text wraps. Callers reach this only when `ShowsHelp` is
            // true, so the entry is non-null.
            var measure = BuildHelpFace(_helpEntry);
            measure.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size(Math.Max(0, measure.DesiredSize.Width - 2 * HelpShadow),
                Math.Max(0, measure.DesiredSize.Height - 2 * HelpShadow));
        }

        /// <summary>
        /// Any missing key, or a value that isn't a Brush, falls back to the given brush.
        /// </summary>
        private Brush Pick(string key, Brush fallback) =>
            _help.TryFindResource(key) is Brush owned ? owned : fallback;

        /// <summary>
        /// A null text leaves the TextBlock empty, so runs can be added instead. A null font keeps
        /// the inherited family.
        /// </summary>
        private static TextBlock HelpWords(string text, double size, FontWeight weight, Brush ink, FontFamily font)
        {
            var words = new TextBlock { FontSize = size, FontWeight = weight, Foreground = ink, TextWrapping = TextWrapping.Wrap };
            if (text != null) words.Text = text;
            if (font != null) words.FontFamily = font;
            return words;
        }

        /// <summary>
        /// Each glyph is drawn in the 10x10 box of its caption-button path. The 0.5 offsets center
        /// the 1-unit stroke on whole pixels. The restore glyph is two overlapping squares.
        /// </summary>
        private static readonly Geometry MinimizeGlyph = Geometry.Parse("M0,5 H10");
        private static readonly Geometry MaximizeGlyph = Geometry.Parse("M0.5,0.5 H9.5 V9.5 H0.5 Z");
        private static readonly Geometry RestoreGlyph =
            Geometry.Parse("M0.5,2.5 H7.5 V9.5 H0.5 Z M2.5,2.5 V0.5 H9.5 V7.5 H7.5");
        private static readonly Geometry CloseGlyph = Geometry.Parse("M0,0 L10,10 M10,0 L0,10");

        /// <summary>
        /// Fixed close-button fills used in every theme. `Show` pairs them with a white glyph.
        /// </summary>
        private static readonly Brush CloseHot = Frozen(Color.FromRgb(0xc4, 0x2b, 0x1c));
        private static readonly Brush ClosePressed = Frozen(Color.FromRgb(0xb2, 0x29, 0x1b));
        private static readonly Geometry DotCutout = MakeDotCutout();

        /// <summary>Whether the screen point falls on the title's own text.</summary>
        public bool IsOnTitleAtScreen(int x, int y)
        {
            // Returns false when the bar is hidden, when the caption is not in a presentation
            // source, or when it has not been laid out.
            if (!_showsBar || PresentationSource.FromVisual(_caption) == null || _caption.ActualWidth <= 0) return false;
            try
            {
                var local = _caption.PointFromScreen(new Point(x, y));
                // Horizontally, the hit must fall within the caption's laid-out width. Vertically,
                // it may fall up to 8 units above or below the text.
                return local.X >= 0 && local.X <= _caption.ActualWidth && local.Y >= -8 && local.Y <= _caption.ActualHeight + 8;
            }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Converts a screen point into the frame's coordinates and classifies it. When the frame
        /// is not connected to a presentation source, or the conversion throws, the point counts as
        /// client area.
        /// </summary>
        public FramePart PartAtScreen(int x, int y)
        {
            if (PresentationSource.FromVisual(this) == null) return FramePart.Client;
            try { return PartAt(PointFromScreen(new Point(x, y))); }
            catch (InvalidOperationException) { return FramePart.Client; }
        }

        /// <summary>
        /// Null is stored as an empty string.
        /// </summary>
        public string Title { get => _caption.Text; set => _caption.Text = value ?? ""; }

        public ImageSource Icon
        {
            get => _icon.Source;
            set { _icon.Source = value; ShowIcon(); }
        }

        /// <summary>
        /// The caption's vector icon; shown instead of <see cref="Icon"/> when set.
        /// </summary>
        public Geometry Glyph
        {
            get => _glyphPath.Data;
            set { _glyphPath.Data = value; ShowIcon(); }
        }

        /// <summary>
        /// A dot on the glyph, in the given color; null for none.
        /// </summary>
        public Color? GlyphDot
        {
            get => _glyphDot;
            set { if (_glyphDot == value) return; _glyphDot = value; ShowDot(); }
        }

        /// <summary>
        /// While a dot color is set, the glyph stroke is clipped by the shared cutout and the dot
        /// is filled with a frozen brush. Clearing the color removes both.
        /// </summary>
        private void ShowDot()
        {
            var shown = _glyphDot.HasValue;
            _dotShape.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            _dotShape.Fill = shown ? Frozen(_glyphDot.Value) : null;
            _glyphPath.Clip = shown ? DotCutout : null;
        }

        /// <summary>
        /// A vector glyph takes precedence over the bitmap icon. When neither is set, the caption
        /// gets a 12-unit left margin instead of sitting next to an icon.
        /// </summary>
        private void ShowIcon()
        {
            var shown = _glyphPath.Data != null;
            _glyph.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            _icon.Visibility = !shown && _icon.Source != null ? Visibility.Visible : Visibility.Collapsed;
            _caption.Margin = new Thickness(shown || _icon.Source != null ? 0 : 12, 0, 8, 0);
        }

        public bool ShowsBar
        {
            get => _showsBar;
            set
            {
                _showsBar = value;
                _bar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
                // The gold line is drawn over the bar, so it must hide when the bar hides. The
                // surfing mark lives inside the bar and hides along with it.
                ShowSurfed();
                ShowButtonSet();
            }
        }

        /// <summary>
        /// The page's update is running: shows the "surfing" mark and the line under the caption.
        /// </summary>
        public bool Surfed
        {
            get => _surfed;
            set { if (_surfed == value) return; _surfed = value; ShowSurfed(); }
        }

        private void ShowSurfed()
        {
            _surfing.Visibility = _surfed ? Visibility.Visible : Visibility.Collapsed;
            _surfLine.Visibility = (_surfed && _showsBar) ? Visibility.Visible : Visibility.Collapsed;
        }

        public bool IsActive { get => _isActive; set { _isActive = value; ShowActive(); } }

        /// <summary>
        /// Swaps the maximize glyph for the restore glyph while maximized.
        /// </summary>
        public bool IsMaximized
        {
            get => _isMaximized;
            // Only the glyph changes here. `PartAt` also reads `_isMaximized` to turn off the top
            // resize band.
            set { _isMaximized = value; _maximizeGlyph.Data = value ? RestoreGlyph : MaximizeGlyph; }
        }

        /// <summary>Whether the pointer is over the maximize button; set by the owner window.</summary>
        public bool MaxHot
        {
            get => _maxHot;
            set
            {
                if (_maxHot == value) return;
                _maxHot = value;
                // When the pointer leaves the button, the pressed look ends too.
                if (!value) _maxPressed = false;
                ShowButtons();
            }
        }

        /// <summary>Held from the press on the maximize control until the mouse comes up.</summary>
        public bool MaxPressed
        {
            get => _maxPressed;
            set { if (_maxPressed == value) return; _maxPressed = value; ShowButtons(); }
        }

        public event Action MinimizeRequested;
        public event Action CloseRequested;

        /// <summary>
        /// Uses the frame's current width and state. Hidden buttons are treated as absent, so their
        /// space falls to the caption.
        /// </summary>
        public FramePart PartAt(Point point) => PartAt(point, ActualWidth, _showsBar, _isMaximized, _canResize, ShowsMinimize, ShowsMaximize, ShowsHelp);

        /// <summary>
        /// Assumes a resizable frame with both buttons and no help button.
        /// </summary>
        public static FramePart PartAt(Point point, double width, bool showsBar, bool maximized) =>
            PartAt(point, width, showsBar, maximized, true, true, true, false);

        public static FramePart PartAt(
            Point point, double width, bool showsBar, bool maximized, bool canResize,
            bool canMinimize, bool canMaximize, bool hasHelp = false)
        {
            // Hidden bars and points outside the bar return Client. The order of checks below is:
            // resize band, then the buttons from right to left, then the system-menu zone, then
            // the caption.
            if (!showsBar || point.Y < 0 || point.Y >= BarHeight || point.X < 0 || point.X >= width)
                return FramePart.Client;
            if (canResize && !maximized && point.Y < ResizeBand)
            {
                if (point.X < CornerBand) return FramePart.TopLeft;
                if (point.X >= width - CornerBand) return FramePart.TopRight;
                return FramePart.Top;
            }
            // For width 400 with every button shown: close spans 354–400, maximize 308–354,
            // minimize 262–308 and help 228–262. Only maximize is reported as its own part; the
            // other buttons return Client so their own handlers get the mouse.
            double right = width - ButtonWidth;
            if (point.X >= right) return FramePart.Client;
            if (canMaximize)
            {
                right -= ButtonWidth;
                if (point.X >= right) return FramePart.MaxButton;
            }
            if (canMinimize)
            {
                right -= ButtonWidth;
                if (point.X >= right) return FramePart.Client;
            }
            if (hasHelp)
            {
                right -= HelpButtonWidth;
                if (point.X >= right) return FramePart.Client;
            }
            // The leftmost 34 units act as the system-menu zone only if the buttons haven't
            // reached into it. For width 400, x = 20 gives SysMenu and x = 100 gives Caption.
            if (point.X < HelpButtonWidth && HelpButtonWidth < right) return FramePart.SysMenu;
            return FramePart.Caption;
        }

        private void OnThemeChanged(object sender, EventArgs e) => ApplyThemeOnThread();

        /// <summary>
        /// Repaints only when the changed dictionary is this frame's own.
        /// </summary>
        private void OnOwnThemeChanged(ResourceDictionary changed)
        {
            if (ReferenceEquals(changed, _themeSource)) ApplyThemeOnThread();
        }

        /// <summary>
        /// Theme events can arrive on another thread, so the repaint is posted to the frame's
        /// dispatcher when needed.
        /// </summary>
        private void ApplyThemeOnThread()
        {
            if (Dispatcher.CheckAccess()) ApplyTheme();
            else Dispatcher.BeginInvoke(new Action(ApplyTheme));
        }

        private void ApplyTheme()
        {
            // Writes the palette for the view's resources, with its accent, into `_fallback`. The
            // buttons are then repainted, because their hover fills read `TextBrush` directly
            // instead of through a resource reference.
            ModernThemeService.PaletteFor(_themeSource).ApplyTo(_fallback, ModernThemeService.AccentFor(_themeSource));
            ShowButtons();
        }

        private void ShowActive()
        {
            // An inactive frame mutes the caption text and dims the icon and glyph to 60% opacity.
            // The glyph's stroke keeps `TextBrush` either way.
            _caption.SetResourceReference(TextBlock.ForegroundProperty, _isActive ? "TextBrush" : "TextMutedBrush");
            _icon.Opacity = _isActive ? 1 : 0.6;
            _glyphPath.SetResourceReference(Shape.StrokeProperty, "TextBrush");
            _glyph.Opacity = _isActive ? 1 : 0.6;
            ShowButtons();
        }

        private Border CaptionButton(Geometry glyph, out Path path)
        {
            path = new Path
            {
                Data = glyph, StrokeThickness = 1, Width = 10, Height = 10,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                SnapsToDevicePixels = true,
            };
            // The transparent background makes the full 46-unit button hit-testable.
            var button = new Border { Width = ButtonWidth, Background = Brushes.Transparent, Child = path };
            button.MouseEnter += (s, e) => ShowButtons();
            button.MouseLeave += (s, e) => ShowButtons();
            // The press captures the mouse, so the release is seen even off the button. Marking it
            // handled keeps the press from reaching ancestors.
            button.MouseLeftButtonDown += (s, e) =>
            {
                ((Border)s).CaptureMouse();
                ShowButtons();
                e.Handled = true;
            };
            button.LostMouseCapture += (s, e) => ShowButtons();
            return button;
        }

        private void ShowButtons()
        {
            // Returns early until the caption buttons exist.
            if (_close == null) return;
            Show(_minimize, _minimize.IsMouseOver, _minimize.IsMouseCaptured, false);
            Show(_maximize, _maxHot, _maxPressed, false);
            Show(_close, _close.IsMouseOver, _close.IsMouseCaptured, true);
            ShowHelp();
        }

        private void ShowHelp()
        {
            if (_help == null) return;
            bool open = _helpCard != null;
            bool pressed = _help.IsMouseCaptured, hot = _help.IsMouseOver;
            // The mark is muted only when the frame is inactive and the button is idle with no
            // card open. An open card switches the ring and mark to the accent color.
            string mark = hot || pressed || open || _isActive ? "TextBrush" : "TextMutedBrush";
            string face = open ? "AccentBrush" : mark;
            _helpMark.SetResourceReference(TextBlock.ForegroundProperty, face);
            _helpFace.SetResourceReference(Border.BorderBrushProperty, face);
            if (hot || pressed)
            {
                // The hover fill is the text color at alpha 28 of 255, or 46 while pressed, about
                // 11% or 18%. It falls back to gray when `TextBrush` is not a solid color.
                var ink = (Resources["TextBrush"] as SolidColorBrush)?.Color ?? Colors.Gray;
                _help.Background = Frozen(Color.FromArgb(pressed ? (byte)46 : (byte)28, ink.R, ink.G, ink.B));
            }
            else _help.Background = Brushes.Transparent;
        }

        /// <summary>
        /// Close turns to a fixed red with a white glyph when hot or pressed. Other buttons get a
        /// translucent text-colored fill. Idle buttons are transparent with a glyph colored by
        /// whether the frame is active.
        /// </summary>
        private void Show(Border button, bool hot, bool pressed, bool close)
        {
            var glyph = (Path)button.Child;
            if (close && (hot || pressed))
            {
                button.Background = pressed ? ClosePressed : CloseHot;
                glyph.Stroke = Brushes.White;
            }
            else if (hot || pressed)
            {
                var ink = (Resources["TextBrush"] as SolidColorBrush)?.Color ?? Colors.Gray;
                button.Background = Frozen(Color.FromArgb(pressed ? (byte)46 : (byte)28, ink.R, ink.G, ink.B));
                glyph.SetResourceReference(Shape.StrokeProperty, "TextBrush");
            }
            else
            {
                button.Background = Brushes.Transparent;
                glyph.SetResourceReference(Shape.StrokeProperty, _isActive ? "TextBrush" : "TextMutedBrush");
            }
        }

        /// <summary>
        /// Frozen brushes can't change afterwards, which lets the static close colors and the
        /// cutout be shared.
        /// </summary>
        private static Brush Frozen(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// A replaceable hook that opens the card; by default it sets IsOpen. `ToggleHelp` catches
        /// InvalidOperationException from it and rolls back the open state.
        /// </summary>
        public static Action<Popup> ShowHelpPopup = popup => popup.IsOpen = true;
    }
}
