namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>Where the application's palette and accent names are kept between runs.</summary>
    public interface IThemeStore
    {
        string Load();
        string LoadAccent();
        void Save(string paletteName);
        void SaveAccent(string accentName);
    }

    /// <summary>Where the application's up/down choice is kept between runs, as text.</summary>
    public interface IUpDownStore
    {
        string LoadUpDown();
        void SaveUpDown(string choice);
    }
}
