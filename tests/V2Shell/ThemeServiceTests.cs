// Needs WPF (ResourceDictionary, System.Windows.Media.Color): it compiles only where the tests
// project references WPF and defines WPF_TESTS, and it runs only where WPF runs (not under Mono).
#if WPF_TESTS
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;
using Xunit;

namespace CyleNia.Tests.V2Shell
{
    public class ThemeServiceTests
    {
        // A window with a palette of its own keeps it when the application's changes, still follows
        // the application's accent, and follows the application again once its own is cleared.
        [Fact]
        public void AWindowsOwnPaletteOutlivesAnApplicationChangeUntilItIsCleared()
        {
            ModernPalette before = ModernThemeService.Current;
            Color beforeAccent = ModernThemeService.Accent;
            ModernPalette other = before == ModernPalette.Light ? ModernPalette.Dark : ModernPalette.Light;
            ResourceDictionary own = new ResourceDictionary();
            ResourceDictionary shared = new ResourceDictionary();
            ModernThemeService.Register(own);
            ModernThemeService.Register(shared);
            try
            {
                ModernThemeService.SetOwn(own, ModernPalette.Classic, null);
                Assert.True(ModernThemeService.HasOwn(own));
                Assert.False(ModernThemeService.HasOwn(shared));

                ModernThemeService.SetForThisRun(other, ModernAccent.Rose.Color);
                Assert.Same(other, ModernThemeService.PaletteFor(shared));
                Assert.Same(ModernPalette.Classic, ModernThemeService.PaletteFor(own));
                Assert.Equal(ModernAccent.Rose.Color, ModernThemeService.AccentFor(own));

                ModernThemeService.ClearOwn(own);
                Assert.False(ModernThemeService.HasOwn(own));
                Assert.Same(other, ModernThemeService.PaletteFor(own));
            }
            finally
            {
                ModernThemeService.SetForThisRun(before, beforeAccent);
                ModernThemeService.Unregister(own);
                ModernThemeService.Unregister(shared);
            }
        }
    }
}
#endif
