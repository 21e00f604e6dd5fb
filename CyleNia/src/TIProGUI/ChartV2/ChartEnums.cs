/*
 * Declares the enumerations that the chart's types and views share for chart style, trade lines,
 * PIP range and edges, alerts, volume presets, aspect, support and resistance planning, flags,
 * chips, TiWave side, sessions, panel heat and sizing edges. None sets explicit values, so each
 * member's value is its position counted from zero; inserting or reordering members changes the
 * value of every member after the change.
 */
namespace CyleNia.TIProGUI.ChartV2
{
    public enum ChartKind { Candles, Bars, Line, Area }

    public enum TradeLineKind { Entry, PendingEntry, OrderAtPrice, Target, Stop, TrailingStop, Trailing, Soft }

    public enum PipRange { ThreeDays, OneMonth, SixMonths, YearToDate, OneYear, ThreeYears, FiveYears }

    public enum PipEdges { Left, Right, Top, Bottom }

    public enum AlertDisplay { Off, Ticker, List }

    public enum VolumePreset { None, SinceTheOpen, ThisSession, LastFiveDays }

    public enum ChartAspectMode { Off, Current, Wide, Square }

    /// <summary>
    /// The studies code shows any value missing from its RsLineChoices array as Both on its radio
    /// buttons, while the stored value stays as it was.
    /// </summary>
    public enum RsLineSet { Off, Inner, Outer, Both, OverallMarket, Sector }

    public enum RsEntryMode { Green, Blue, Black }

    public enum RsLegState { Working, PartlyFilled, Filled, Canceled, Rejected }

    public enum ExitArm { None, Target, Stop }

    public enum FlagKind { Buy, FillBuy, FillSell, AiEntry, AiExit }

    public enum ChipRole { Point, EntryTag, Newest, Dollar }

    public enum TiWaveSide { Long, Short }

    public enum SessionPart { None, Pre, Post }

    public enum SessionLabelLevel { None, Icon, Full }

    public enum StockPanelHeat { None, Soon, Near }

    public enum SizingEdge { Left, Right, Top, Bottom, TopLeft, TopRight, BottomLeft, BottomRight }

    public enum ChartPriceAlertState { Working, Triggered, Expired, Invalidated }

    public enum ChartPriceAlertExpiry { Close, Week, Custom }
}
