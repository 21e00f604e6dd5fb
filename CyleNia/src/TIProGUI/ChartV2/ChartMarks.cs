using System.Windows;

namespace CyleNia.TIProGUI.ChartV2
{
    /// <summary>A planned stop or target price shown on the price axis.</summary>
    public sealed class PlannedTick
    {
        public double Price;
        public bool IsStop;
        public string Text;
    }

    /// <summary>A tick of the time axis at a slot; major ticks start a day.</summary>
    public sealed class TimeTick
    {
        public double Slot;
        public bool IsMajor;
        public string Label;
    }

    /// <summary>
    /// What the RS plan does after a fill change of its buy and short legs (see
    /// RsTradePlan.Decide): cancel the other working leg, protect a filled leg with its exits,
    /// and whether both filled or the pair is done.
    /// </summary>
    public struct RsOcoAction
    {
        public bool ProtectBuy;
        public bool ProtectShort;
        public bool CancelBuy;
        public bool CancelShort;
        public bool BothFilled;
        public bool Done;
    }

    /// <summary>A TI Wave buy or sell marker at a bar.</summary>
    public sealed class TiWaveFlag
    {
        public int Index;
        public bool Buy;
    }

    /// <summary>A bar where the TI Wave turns blue or back.</summary>
    public sealed class TiWaveFlip
    {
        public int Index;
        public bool Blue;
    }

    /// <summary>A session label as drawn, kept so the next one can avoid its box.</summary>
    public sealed class SessionLabelDrawn
    {
        public SessionPart Part;
        public int Day;
        public SessionLabelLevel Level;
        public Rect Box;
    }

    /// <summary>How far the 3D board moves a box across and up per step of depth.</summary>
    public sealed class BoxDepth
    {
        public double Across;
        public double Up;
    }
}
