using System;

namespace CyleNia.TIProGUI.ChartV2.Indicators
{
    /// <summary>How an indicator series is drawn.</summary>
    public enum IndicatorKind { Line, Bar, Arrow, Diamond, Bump, Background, StatusOnly }

    /// <summary>How an indicator series is coloured.</summary>
    public enum IndicatorColorMode { Fixed, UpDown, Gradient, SingleColor }

    /// <summary>Gives the indicator library, which may have to be fetched first.</summary>
    public interface IIndicatorLibraryProvider
    {
        void Get(Action<IndicatorLibrary> ready, Action<string> failed);
    }
}
