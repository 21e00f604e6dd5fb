using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ToolbarV2
{
    /// <summary>
    /// The card with the colors and the fonts. It keeps no settings of its own;
    /// it only asks the theme service and the font service. Click a color
    /// and the whole app changes at once.
    /// </summary>
    public partial class ColorsCard : System.Windows.Controls.UserControl
    {
        /// <summary>The smallest and the largest size the font control offers.</summary>
        public const double MinPoints = 7, MaxPoints = 20;

        /// <summary>Set while the card brings its controls up to date, so their events change nothing.</summary>
        private bool _syncing;
        /// <summary>
        /// Whether the list behind 'More fonts' has been filled. It is filled the first
        /// time that list is opened and then kept.
        /// </summary>
        private bool _moreFilled;

        /// <summary>
        /// The usable installed font names, found once and kept for the rest of the run.
        /// </summary>
        private static IReadOnlyList<string> _installedCache;

        /// <summary>
        /// The names given, without blanks and duplicates, keeping only those that
        /// pass the check, sorted alphabetically. A check that throws leaves the name out.
        /// </summary>
        public static IReadOnlyList<string> UsableFamilies(IEnumerable<string> names, System.Func<string, bool> hasRegularStyle)
        {
            // A null sequence gives an empty list rather than throwing.
            if (names == null) return Array.Empty<string>();
            // The order matters: blanks go first, then duplicates that differ only in case,
            // keeping the first spelling, so the check runs once per name. Sorting uses the
            // current culture, so the order follows the user's language.
            return names
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => { try { return hasRegularStyle(n); } catch (Exception) { return false; } })
                .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The quick choices of font family the card offers, when installed.
        /// </summary>
        public static readonly string[] OfferedFamilies =
        {
            "Segoe UI", "Calibri", "Arial", "Tahoma", "Verdana", "Consolas", "Microsoft Sans Serif",
        };

        /// <summary>
        /// Every usable family on the computer, for the list behind 'More fonts'.
        /// Can be replaced, for example by a test.
        /// </summary>
        public static System.Func<IReadOnlyList<string>> InstalledFamilies { get; set; } = DefaultInstalledFamilies;

        /// <summary>
        /// The installed families, as GDI+ lists them, that have a regular style;
        /// found once and then kept.
        /// </summary>
        private static IReadOnlyList<string> DefaultInstalledFamilies()
        {
            // The result is kept even when listing failed or found nothing, so the fonts are
            // listed at most once per run.
            if (_installedCache != null) return _installedCache;
            var all = new List<string>();
            try
            {
                foreach (System.Drawing.FontFamily family in System.Drawing.FontFamily.Families)
                    all.Add(family.Name);
            }
            catch (Exception ex)
            {
                ToolbarLog.Error("listing the installed fonts failed (the card offers only its quick choices)", ex);
            }
            // This is cached whether or not the listing above threw. A failure leaves an empty or
            // partial list for the rest of the run.
            _installedCache = UsableFamilies(all, HasRegularStyle);
            return _installedCache;
        }

        private static bool HasRegularStyle(string name)
        {
            // An unknown name makes the constructor throw, which counts as having no regular
            // style. The using block releases the GDI+ family at once.
            try { using (var family = new System.Drawing.FontFamily(name)) return family.IsStyleAvailable(System.Drawing.FontStyle.Regular); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// How the font is applied; null applies it through the font service.
        /// </summary>
        public Action<string, double> FontApplier { get; set; }

        /// <summary>
        /// The fonts used in this run, for going back to them; see FontMemory.
        /// </summary>
        public FontMemory Memory { get; set; } = FontMemory.Shared;

        public ColorsCard()
        {
            InitializeComponent();

            foreach (var palette in ModernPalette.All)
            {
                // Each handler holds its own palette to compare against and set.
                ModernPalette chosen = palette;
                var pill = new RadioButton
                {
                    Content = palette.Name,
                    GroupName = "ToolbarTheme",
                    Style = (Style)Resources["Mc.Pill"],
                    Tag = palette,
                    Margin = new Thickness(0, 0, 8, 6),
                };
                // Sync sets IsChecked, which raises Checked. Without the _syncing guard, bringing
                // the card up to date would set the theme again. The reference check skips setting
                // the palette already in use.
                pill.Checked += (s, e) => { if (!_syncing && !ReferenceEquals(ModernThemeService.Current, chosen)) ModernThemeService.Set(chosen); };
                ThemeRow.Children.Add(pill);
            }

            foreach (var accent in ModernAccent.All)
            {
                ModernAccent chosen = accent;
                var swatch = new RadioButton
                {
                    GroupName = "ToolbarAccent",
                    Style = (Style)Resources["Mc.Swatch"],
                    Tag = accent,
                    ToolTip = accent.Name,
                    Background = new SolidColorBrush(accent.Color),
                };
                // Only the accent changes; the palette in use is passed back unchanged.
                swatch.Checked += (s, e) => { if (!_syncing && ModernThemeService.Accent != chosen.Color) ModernThemeService.Set(ModernThemeService.Current, chosen.Color); };
                AccentRow.Children.Add(swatch);
            }

            BuildFamilies();

            SmallerButton.Click += (s, e) => Step(-1);
            LargerButton.Click += (s, e) => Step(+1);
            DefaultFontButton.Click += (s, e) => Apply(GuiEnvironment.DEFAULT_FONT, GuiEnvironment.DEFAULT_FONTSIZE);
            PreviousFontButton.Click += (s, e) => GoBackTo(Memory.Previous);
            InitialFontButton.Click += (s, e) => GoBackTo(Memory.Initial);
            MoreFontsButton.Click += (s, e) => ToggleMoreFonts();
            MoreFontsList.SelectionChanged += OnMoreFontChosen;

            // The resources are registered and the controls synced before the handlers are
            // attached, so the first Sync does not run twice.
            ModernThemeService.Register(Resources);
            Sync();
            ModernThemeService.Changed += OnChanged;
            ModernFontService.Changed += OnChanged;
            // The services' events are static, so they are detached on unload. Otherwise the
            // services would keep the card alive and keep syncing it.
            Unloaded += (s, e) => { ModernThemeService.Changed -= OnChanged; ModernFontService.Changed -= OnChanged; ModernThemeService.Unregister(Resources); };
            // Loaded again after being unloaded: register once more and bring the card up to date.
            Loaded += (s, e) => { ModernThemeService.Unregister(Resources); ModernThemeService.Register(Resources); ModernThemeService.Changed -= OnChanged; ModernThemeService.Changed += OnChanged; ModernFontService.Changed -= OnChanged; ModernFontService.Changed += OnChanged; Sync(); };
        }

        /// <summary>
        /// The quick choices that are installed, in their own order, followed by the
        /// family in use when it is not one of them and not the default.
        /// </summary>
        public static IReadOnlyList<string> FamiliesToOffer(IEnumerable<string> installed, string inUse)
        {
            // Names are compared ignoring case, and a null list counts as nothing installed.
            var present = new HashSet<string>(installed ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // The order of OfferedFamilies is kept, not the installed order.
            var offer = OfferedFamilies.Where(present.Contains).ToList();
            // For example, with "Georgia" in use and not the default, the row reads the installed
            // quick choices followed by Georgia. With the default in use, nothing is added.
            if (!string.IsNullOrEmpty(inUse) && !offer.Contains(inUse, StringComparer.OrdinalIgnoreCase) && !ModernFontService.IsDefault) offer.Add(inUse);
            return offer;
        }

        /// <summary>
        /// The next whole size in the given direction, within the range, so
        /// 16.25 goes down to 16 or up to 17, and 16 goes on to 17.
        /// </summary>
        public static double StepFrom(double points, int direction)
        {
            // The 0.0001 tolerance treats a size just off a whole number as that number. Up from
            // 16.25: Floor(16.2501)+1 = 17. Down from 16.25: Ceiling(16.2499)-1 = 16. Up from 16:
            // Floor(16.0001)+1 = 17.
            double next = direction > 0 ? Math.Floor(points + 0.0001) + 1 : Math.Ceiling(points - 0.0001) - 1;
            // The result is clamped to 7..20, so 20 up stays 20 and 7 down stays 7.
            return Math.Max(MinPoints, Math.Min(MaxPoints, next));
        }

        private void BuildFamilies()
        {
            string[] installed;
            // If WPF cannot list the fonts, every quick choice is offered as though installed.
            try { installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToArray(); }
            catch (Exception) { installed = OfferedFamilies; }
            // Sync calls this again when the family in use is missing from the row, so the old
            // pills are removed first.
            FamilyRow.Children.Clear();
            foreach (string name in FamiliesToOffer(installed, ModernFontService.Family))
            {
                string chosen = name;
                var pill = new RadioButton
                {
                    Content = name,
                    GroupName = "ToolbarFamily",
                    Style = (Style)Resources["Mc.Pill"],
                    Tag = name,
                    Margin = new Thickness(0, 0, 6, 6),
                    FontFamily = new FontFamily(name),
                };
                // While the default is in use, choosing any pill applies it, even one with the
                // default's family name, so the font leaves the default state.
                pill.Checked += (s, e) => { if (!_syncing && (ModernFontService.IsDefault || !string.Equals(ModernFontService.Family, chosen, StringComparison.OrdinalIgnoreCase))) Apply(chosen, ModernFontService.Points); };
                FamilyRow.Children.Add(pill);
            }
        }

        /// <summary>
        /// Shows or hides the list of every installed family, filling it the first
        /// time it is shown.
        /// </summary>
        private void ToggleMoreFonts()
        {
            if (MoreFontsList.Visibility == Visibility.Visible)
            {
                MoreFontsList.Visibility = Visibility.Collapsed;
                MoreFontsButton.Content = "More fonts…";
                return;
            }
            if (!_moreFilled)
            {
                // The list is filled once. A failure leaves it empty but still marked filled, so
                // it is not tried again.
                try { MoreFontsList.ItemsSource = InstalledFamilies(); }
                catch (Exception ex) { ToolbarLog.Error("listing the fonts for the card failed", ex); MoreFontsList.ItemsSource = Array.Empty<string>(); }
                _moreFilled = true;
            }
            MoreFontsList.Visibility = Visibility.Visible;
            MoreFontsButton.Content = "Fewer fonts";
            // This runs under _syncing, so selecting the family here does not apply it again
            // through OnMoreFontChosen.
            Sync(); // selects the family in use in the list
            if (MoreFontsList.SelectedItem != null) MoreFontsList.ScrollIntoView(MoreFontsList.SelectedItem);
        }

        private void OnMoreFontChosen(object sender, SelectionChangedEventArgs e)
        {
            if (_syncing) return;
            string name = MoreFontsList.SelectedItem as string;
            if (name == null) return;
            // Choosing the family already in use applies nothing, unless the default is in use.
            if (!ModernFontService.IsDefault && string.Equals(name, ModernFontService.Family, StringComparison.OrdinalIgnoreCase)) return;
            Apply(name, ModernFontService.Points);
        }

        private void Step(int direction)
        {
            // Stepping from the default starts from Segoe UI at the service's current Points.
            Apply(ModernFontService.IsDefault ? "Segoe UI" : ModernFontService.Family,
                  StepFrom(ModernFontService.Points, direction));
        }

        /// <summary>How the user is told when the font cannot be set; null shows a message box.</summary>
        public Action<string> Notify { get; set; }

        private void Apply(string family, double points)
        {
            // The font in use is taken before the change, so the memory can record what the change
            // replaced.
            FontChoice before = FontChoice.InUse();
            bool changed = false;
            try
            {
                // A FontApplier replaces the service entirely, including the reset below.
                if (FontApplier != null) FontApplier(family, points);
                else if (string.Equals(family, GuiEnvironment.DEFAULT_FONT, StringComparison.OrdinalIgnoreCase)
                      && Math.Abs(points - GuiEnvironment.DEFAULT_FONTSIZE) < 0.01) ModernFontService.Reset();
                else ModernFontService.Set(family, points);
                // This is reached only when nothing above threw.
                changed = true;
            }
            catch (Exception ex)
            {
                ToolbarLog.Error($"changing the font to {family} {points} points failed; the font stays as it was", ex);
                // A failing notification is swallowed, so no exception leaves the click handler.
                try
                {
                    string text = $"The font could not be changed to {family} ({ex.Message}). It stays as it was.";
                    if (Notify != null) Notify(text);
                    else System.Windows.MessageBox.Show(text, "CyleNia Pro", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                catch (Exception) { }
            }
            finally
            {
                // Only a change that was actually made is recorded.
                if (changed) Memory.Record(before, FontChoice.InUse());
                // Sync runs on failure as well, putting the controls back to the font that is
                // really in use.
                Sync();
            }
        }

        /// <summary>
        /// Goes back to the font 'Previous' or 'At the start' names, as a change
        /// like any other.
        /// </summary>
        private void GoBackTo(FontChoice choice)
        {
            // A null choice does nothing; it means no such font is known yet.
            if (choice == null) return;
            if (choice.IsDefault) Apply(GuiEnvironment.DEFAULT_FONT, GuiEnvironment.DEFAULT_FONTSIZE);
            else Apply(choice.Family, choice.Points);
        }

        public void Sync()
        {
            // While this is set, the controls' events change nothing. The finally block clears it
            // even if syncing throws.
            _syncing = true;
            try
            {
                foreach (RadioButton p in ThemeRow.Children) p.IsChecked = ReferenceEquals(p.Tag, ModernThemeService.Current);
                foreach (RadioButton s in AccentRow.Children) s.IsChecked = ((ModernAccent)s.Tag).Color == ModernThemeService.Accent;
                // A family in use that the row does not show yet is brought in.
                if (!ModernFontService.IsDefault && !FamilyRow.Children.OfType<RadioButton>().Any(p => string.Equals((string)p.Tag, ModernFontService.Family, StringComparison.OrdinalIgnoreCase)))
                    BuildFamilies();
                foreach (RadioButton p in FamilyRow.Children)
                    p.IsChecked = !ModernFontService.IsDefault && string.Equals((string)p.Tag, ModernFontService.Family, StringComparison.OrdinalIgnoreCase);
                if (_moreFilled)
                {
                    // ItemsSource is always set once _moreFilled is true, either to the list or to
                    // an empty array.
                    string match = ModernFontService.IsDefault ? null
                                    : ((IEnumerable<string>)MoreFontsList.ItemsSource).FirstOrDefault(n => string.Equals(n, ModernFontService.Family, StringComparison.OrdinalIgnoreCase));
                    MoreFontsList.SelectedItem = match; // null when the font in use is not in the list
                }
                // "0.##" shows 16.25 as "16.25 pt" and 16 as "16 pt".
                SizeText.Text = ModernFontService.IsDefault ? "Default" : ModernFontService.Points.ToString("0.##") + " pt";
                // While the default is in use, both size buttons stay enabled, since Step starts
                // from Segoe UI.
                SmallerButton.IsEnabled = ModernFontService.IsDefault || ModernFontService.Points > MinPoints;
                LargerButton.IsEnabled = ModernFontService.IsDefault || ModernFontService.Points < MaxPoints;
                DefaultFontButton.IsEnabled = !ModernFontService.IsDefault;
                SyncBack();
            }
            finally { _syncing = false; }
        }

        /// <summary>
        /// The two ways back to a font this run has had. The row shows only when
        /// either is known; 'At the start' shows only when it differs from 'Previous'.
        /// Each is disabled when it is the font in use.
        /// </summary>
        private void SyncBack()
        {
            FontChoice now = FontChoice.InUse();
            bool any = Memory.Previous != null || Memory.Initial != null;
            BackRow.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
            PreviousFontButton.Visibility = Memory.Previous == null ? Visibility.Collapsed : Visibility.Visible;
            if (Memory.Previous != null)
            {
                PreviousFontButton.Content = "↩ Previous: " + Memory.Previous.Describe();
                PreviousFontButton.IsEnabled = !Memory.Previous.Equals(now);
            }
            // 'At the start' shows only when it differs from 'Previous', including when there is
            // no 'Previous'.
            bool separate = Memory.Initial != null && !Memory.Initial.Equals(Memory.Previous);
            InitialFontButton.Visibility = separate ? Visibility.Visible : Visibility.Collapsed;
            if (separate)
            {
                InitialFontButton.Content = "↩ At the start: " + Memory.Initial.Describe();
                InitialFontButton.IsEnabled = !Memory.Initial.Equals(now);
            }
        }

        private void OnChanged(object sender, EventArgs e) => Sync();
    }
}
