/*
 * Declares the enums price alerts use: state, alignment, notification channels, view and column
 * modes, and sparkline baseline.
 */
using System;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
    public enum PriceAlertState
    {
        Working,
        Triggered,
        Expired,
        Invalidated
    }

    public enum PriceAlertAlign
    {
        Left,
        Right,
        Center
    }

    /// <summary>
    /// The values are powers of two, so Email | Text equals 3 and means both channels, while None
    /// is 0.
    /// </summary>
    [Flags]
    public enum PriceAlertChannels
    {
        None = 0,
        Email = 1,
        Text = 2
    }

    public enum PriceAlertViewMode
    {
        Grid,

        Matrix
    }

    public enum PriceAlertColumnMode
    {
        Auto,

        Manual
    }

    public enum SparklineBaseline
    {
        Zero,
        Range
    }
}
