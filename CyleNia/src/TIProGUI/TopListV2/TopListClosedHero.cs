using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace CyleNia.TIProGUI.TopListV2
{
    /// <summary>
    /// The top list's once-per-close card for a trader who opens it after the close: it says the day just ended,
    /// that the lists show how they stood at the close, and when the next day opens.
    /// </summary>
    /// <remarks>
    /// Built on the modern floating card (<see cref="ModernCard.CardWindow"/>), opened beside the main window and freed
    /// when it closes. It follows the theme, drifts up into place once, and dismisses itself when the next day opens.
    /// </remarks>
    public sealed class TopListClosedHero : Border
    {
        /// <summary>The <see cref="CyleNia.TIProGUI.ModernCard.CardKind"/> shared by every closed hero.</summary>
        public const string CardKind = "MarketClosed";

        /// <summary>How long the card takes to arrive: lifting the few points it rises into place, and melting in.</summary>
        public static readonly TimeSpan Arrive = TimeSpan.FromMilliseconds(240);

        /// <summary>How often the open-countdown ticks.</summary>
        public static readonly TimeSpan Refresh = TimeSpan.FromSeconds(15);

        /// <summary>The card's width, for where it is opened; its height is its content.</summary>
        public const double CardWidth = 460;

        private readonly Button _ok;
        private readonly StackPanel _stack;
        /// <summary>
        /// Closes already shown in this process, keyed by close time in UTC. This is static, so it
        /// is shared by every card.
        /// </summary>
        private readonly static System.Collections.Generic.HashSet<DateTime> Shown = new System.Collections.Generic.HashSet<DateTime>();
        private readonly static object ShownLock = new object();
        private TextBlock _chipText;
        private Func<DateTime> _marketNow;
        private DateTime _openMarket;
        private DateTime _openLocal;
        private DispatcherTimer _clock;
        /// <summary>
        /// Set once the open is reached, so Expired is raised only once.
        /// </summary>
        private bool _expired;

        /// <summary>Decides, once per close, whether the card may be shown, and records it as shown if so.</summary>
        public static bool Claim(DateTime closeUtc, IClosedHeroStore store)
        {
            return Claim(closeUtc, store, DateTime.UtcNow);
        }

        /// <summary>
        /// <see cref="Claim(DateTime, IClosedHeroStore)"/> with the clock supplied, so the rule is testable.
        /// </summary>
        public static bool Claim(DateTime closeUtc, IClosedHeroStore store, DateTime nowUtc)
        {
            lock (ShownLock)
            {
                // The check and the record share one lock, so two callers cannot both claim the
                // same close.
                if (!WouldShow(closeUtc, store, nowUtc)) return false;
                Remember(closeUtc, store);
                return true;
            }
        }

        /// <summary>Whether the card would be shown for this close now, without recording it as shown.</summary>
        public static bool WouldShow(DateTime closeUtc, IClosedHeroStore store, DateTime nowUtc)
        {
            lock (ShownLock)
            {
                if (Shown.Contains(closeUtc)) return false;
                try
                {
                    var holdUntil = store?.Load();
                    // A stored mark suppresses the card only if it is at or after this close and
                    // not in the future. An older mark, or one ahead of the clock, lets the card
                    // show.
                    if (holdUntil.HasValue && holdUntil.Value <= nowUtc && holdUntil.Value >= closeUtc)
                        return false;
                }
                catch (Exception) { }
                return true;
            }
        }

        /// <summary>Records a close's card as shown so it is not shown again, in this session or any later one.</summary>
        public static void Remember(DateTime closeUtc, IClosedHeroStore store)
        {
            lock (ShownLock)
            {
                Shown.Add(closeUtc);
                // Failing to persist still leaves the in-memory mark, so the card is not repeated
                // in this session.
                try { store?.Save(closeUtc); } catch (Exception) { }
            }
        }

        /// <summary>The persisted "shown" marks. Replaceable.</summary>
        public static IClosedHeroStore Store { get; set; } = new UserClosedHeroStore();

        /// <summary>Raised when the trader dismisses the card; the host moves on.</summary>
        public event Action Dismissed;

        /// <summary>Raised when the next market day opens with the card on screen.</summary>
        public event Action Expired;

        /// <summary><paramref name="headline"/>: what just ended, e.g. "The markets are closed". <paramref name="body"/>: the close and what the lists are showing. <paramref name="opens"/>: when the next day starts, or null if unknown.</summary>
        public TopListClosedHero(string headline, string body, string opens)
        {
            Padding = new Thickness(30, 28, 30, 24);
            SetResourceReference(BackgroundProperty, "SurfaceBrush");

            // The content starts hidden and 12 points low. OnLoaded animates it in.
            _stack = new StackPanel
            {
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 12),
            };

            // The market, as a glyph.
            _stack.Children.Add(Badge());

            var label = new TextBlock { Text = "RIGHT NOW", Margin = new Thickness(0, 18, 0, 4) };
            label.SetResourceReference(FrameworkElement.StyleProperty, "Mc.SectionLabel");
            label.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
            _stack.Children.Add(label);

            var title = new TextBlock { Text = headline, FontSize = 26, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            _stack.Children.Add(title);

            var message = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), FontSize = 13 };
            message.SetResourceReference(FrameworkElement.StyleProperty, "Mc.Muted");
            _stack.Children.Add(message);

            if (!string.IsNullOrEmpty(opens))
            {
                var chip = new Border { CornerRadius = new CornerRadius(12), Padding = new Thickness(11, 4, 11, 5), Margin = new Thickness(0, 16, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
                chip.SetResourceReference(Border.BackgroundProperty, "AccentBrushSoft");
                var chipText = new TextBlock { Text = opens, FontSize = 12, FontWeight = FontWeights.SemiBold };
                chipText.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
                chip.Child = chipText;
                // This stays null when no open time is known. Tick then only checks for expiry.
                _chipText = chipText;
                _stack.Children.Add(chip);
            }

            // The dismiss button.
            _ok = new Button { Content = "Got it", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 22, 0, 0), Padding = new Thickness(18, 6, 18, 6), IsDefault = true };
            _ok.SetResourceReference(FrameworkElement.StyleProperty, "Mc.PrimaryButton");
            _ok.Click += (s, e) => Dismissed?.Invoke();
            _stack.Children.Add(_ok);

            Child = _stack;
            Loaded += OnLoaded;
            Unloaded += (s, e) => _clock?.Stop();
        }

        /// <summary>The one-liner in the chip: when the day opens, then how long until.</summary>
        public static string ChipText(DateTime openLocal, DateTime openMarket, DateTime nowMarket)
        {
            return "Opens " + TopListLastClose.DayAndTime(openLocal) + " · " + TopListLastClose.Until(nowMarket, openMarket);
        }

        /// <summary>Starts the open-countdown; the card shows the time to go. Skip it and the card still opens.</summary>
        /// <param name="marketNow">The exchange's clock.</param>
        /// <param name="openMarket">When the next day opens, in the exchange's time.</param>
        /// <param name="openLocal">When the next day opens, in local time.</param>
        public void Follow(Func<DateTime> marketNow, DateTime openMarket, DateTime openLocal)
        {
            // The current time is read at once, so a card opened after the open expires straight
            // away.
            _marketNow = marketNow ?? throw new ArgumentNullException(nameof(marketNow));
            _openMarket = openMarket;
            _openLocal = openLocal;
            Tick(marketNow());
            // The timer is reused, so calling Follow again only retargets the countdown.
            if (_clock == null)
            {
                _clock = new DispatcherTimer { Interval = Refresh };
                _clock.Tick += (s, e) =>
                {
                    try { Tick(_marketNow()); }
                    catch (Exception) { _clock.Stop(); }
                };
            }
            // Before the card is loaded, OnLoaded starts the timer instead.
            if (IsLoaded) _clock.Start();
        }

        /// <summary>Refreshes the countdown from the market's clock. Expires - raising <see cref="Expired"/> - the instant the day opens.</summary>
        public void Tick(DateTime nowMarket)
        {
            if (_marketNow == null || _expired) return;
            // The comparison uses market time on both sides, so the local time zone plays no part.
            if (nowMarket >= _openMarket)
            {
                _expired = true;
                _clock?.Stop();
                Expired?.Invoke();
                return;
            }
            if (_chipText != null) _chipText.Text = ChipText(_openLocal, _openMarket, nowMarket);
        }

        /// <summary>The chip's line as it currently reads.</summary>
        public string ChipNow => _chipText?.Text;

        /// <summary>A crescent glyph on its soft pad; both tints follow the theme.</summary>
        private static FrameworkElement Badge()
        {
            var panel = new Grid { Width = 52, Height = 52, HorizontalAlignment = HorizontalAlignment.Left };
            var pad = new Ellipse();
            pad.SetResourceReference(Shape.FillProperty, "AccentBrushSoft");
            panel.Children.Add(pad);

            // A circle with a smaller one, offset up-right, cut out of it, so only a crescent is left.
            var glyph = new Path
            {
                Data = new CombinedGeometry(GeometryCombineMode.Exclude,
                    new EllipseGeometry(new Point(12, 12), 10, 10),
                    new EllipseGeometry(new Point(17.5, 7.5), 8.5, 8.5)),
                Width = 24,
                Height = 24,
                Stretch = Stretch.None,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            glyph.SetResourceReference(Shape.FillProperty, "AccentBrush");
            panel.Children.Add(glyph);
            return panel;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Loaded -= OnLoaded;  // once: the card must not animate in again on a later load

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            _stack.BeginAnimation(OpacityProperty, new DoubleAnimation(1, new Duration(Arrive)) { EasingFunction = ease });
            ((TranslateTransform)_stack.RenderTransform).BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(0, new Duration(Arrive)) { EasingFunction = ease });

            // Focus goes to "Got it", so Return or Space dismisses the card straight away.
            Keyboard.Focus(_ok);
            if (_marketNow != null) _clock?.Start();
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Return and Space dismiss the card from anywhere in it, not only from the button.
            if (e.Key == Key.Return || e.Key == Key.Space)
            {
                Dismissed?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>The hero for the last completed day: when it closed, and when the next day opens.</summary>
        public static TopListClosedHero For(DateTime close, DateTime? open, string until)
        {
            // Non-breaking spaces keep the date and time together on the narrow card.
            var when = (close.ToString("dddd, MMM d") + " at " + close.ToString("t")).Replace(' ', '\u00A0');
            // Without an open time, the chip is left out.
            return new TopListClosedHero("The markets are closed", "You're seeing the lists as they stood at the close on " + when + ".", open.HasValue ? "Opens " + TopListLastClose.DayAndTime(open.Value) + " · " + until : null);
        }

        /// <summary>The themed dictionary the card's content resolves its brushes against. The caller releases it once the card is done.</summary>
        public static ResourceDictionary ThemeResources()
        {
            var resources = new ResourceDictionary { MergedDictionaries = { new ModernTheme.ModernControlStyles() } };
            ModernTheme.ModernThemeService.Register(resources);
            ModernTheme.ModernFontService.Register(resources);
            return resources;
        }

        /// <summary>Opens the once-per-close card beside the main window, following the current theme. Returns whether it opened.</summary>
        public static bool ShowOnce(DateTime close, DateTime? openMarket, DateTime? openLocal)
        {
            var row = GuiEnvironment.MAIN_FORM_OBJECT;
            if (row == null || row.IsDisposed || !row.IsHandleCreated || !row.Visible || row.WindowState == System.Windows.Forms.FormWindowState.Minimized) return false;
            var owner = ModernCard.CardOwner.OfForm(row);
            // The close is given in the server's time zone. It is turned into UTC so that, like
            // every shown mark, it does not depend on the local zone.
            var closeUtc = TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(close, DateTimeKind.Unspecified), CyleNia.MiscSupport.ServerFormats.CurrentTimeZone);
            // This only checks. The close is recorded after the card has opened, so a failure
            // below leaves it unclaimed.
            if (owner == null || !WouldShow(closeUtc, Store, DateTime.UtcNow)) return false;

            ResourceDictionary resources = null;
            ModernCard.CardWindow card = null;
            try
            {
                resources = ThemeResources();
                // The countdown runs only if both open times are known.
                var roll = openMarket.HasValue && openLocal.HasValue;
                Func<DateTime> marketNow = GuiEnvironment.GetNowInMarketTimeZone;
                var hero = For(close, roll ? openLocal : (DateTime?)null, roll ? TopListLastClose.Until(marketNow(), openMarket.Value) : null);
                card = new ModernCard.CardWindow(new ModernCard.CardWindowOptions
                {
                    Kind = CardKind,
                    Title = "Markets closed",
                    Card = hero,
                    Resources = resources,
                    Owner = owner,
                    PreferredUnits = new Size(CardWidth, 0),
                    FitsContent = true,
                    BesideOwner = true,
                    Palette = () => ModernTheme.ModernThemeService.Current,
                });
                hero.Dismissed += card.CloseCard;
                hero.Expired += card.CloseCard;
                var kept = resources;
                // The theme registration is released when the card closes, however it closed. That
                // is the release ThemeResources asks of its caller.
                card.CardClosed += reason => ModernTheme.ModernThemeService.Unregister(kept);
                if (roll) hero.Follow(marketNow, openMarket.Value, openLocal.Value);
                card.Open();
            }
            catch (Exception)
            {
                if (resources != null) ModernTheme.ModernThemeService.Unregister(resources);
                try { card?.Dispose(); } catch (Exception) { }
                return false;   // nothing entered Shown, so a later attempt still gets a shot at the card
            }
            Remember(closeUtc, Store);
            return true;
        }
    }
}
