/*
 * Defines ChartAlert, a plain record of one alert with a text Id built from its fields. It also
 * holds the ChartV2View partial's surf-chip styling and the static tables the view indexes into.
 * ApplySurfChip decides from the step, the surf origin and the current look whether the chip
 * shows, then sets its shape for either a pill or a dot. The name, hint and value arrays are
 * parallel and are read by the same index, so their lengths and orders must stay matched.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using CyleNia.MiscSupport;
using CyleNia.TIProGUI.ChartV2.Host;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.ChartV2
{
    public sealed class ChartAlert
    {
        public string Symbol = "";
        public string Code = "";
        public long TimeT;
        public string Name = "";
        public double Price;
        public string Description = "";
        public object Icon;
        public AlertDirection Direction;
        public string TimeText = "";
        public string ShortTime = "";
        /// <summary>
        /// Symbol, Name and the time texts are left out, so alerts that match on code, time,
        /// description and price share an Id. Price uses round-trip format with invariant culture,
        /// so the text does not change with locale; Code "X", TimeT 100, Description "up", Price
        /// 12.5 gives "X|100|up|12.5".
        /// </summary>
        public string Id => Code + "|" + TimeT + "|" + Description + "|" +
            Price.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }
    public partial class ChartV2View : UserControl, IDisposable
    {
        /// <summary>
        /// Pill shows the text on a washed, bordered background, Dot hides the text and background,
        /// and None keeps the chip collapsed.
        /// </summary>
        internal enum SurfChipLook { Pill, Dot, None }
        public static double ExitConfirmSeconds = 8.0;
        /// <summary>
        /// The chip shows only when step is 0, _surfedFrom is non-empty and the look is not None;
        /// step 1, an empty origin or None each collapse it and return before any styling.
        /// </summary>
        private void ApplySurfChip(int step)
        {
            var look = SurfChipLookNow;
            bool gateAdmits = step == 0;
            bool show = _surfedFrom.Length > 0 && gateAdmits && look != SurfChipLook.None;
            SurfChip.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show)
                return;
            bool dot = look == SurfChipLook.Dot;
            SurfChipText.Visibility = dot ? Visibility.Collapsed : Visibility.Visible;
            SurfChipText.MaxWidth = WholePx(SurfChipTextMaxWidth);
            // SetResourceReference binds the pill background to the "SurfWashBrush" resource by
            // key, so a theme change repaints it without calling this again.
            if (dot) SurfChip.Background = Brushes.Transparent;
            else SurfChip.SetResourceReference(Border.BackgroundProperty, "SurfWashBrush");
            SurfChip.BorderThickness = new Thickness(dot ? 0 : 1);
            SurfChip.Padding = dot ? new Thickness(WholePx(4)) : new Thickness(WholePx(10), WholePx(3), WholePx(PadBottomGap), WholePx(3));
            // The dot sits 8 pixels from its left neighbour and the pill 12, both before WholePx
            // rounding.
            SurfChip.Margin = new Thickness(WholePx(dot ? 8 : 12), 0, 0, 0);
        }
        // Bar length in minutes for each timeframe; 0 is the daily chart.
        private static readonly int[] Timeframes =
            { 1, 2, 3, 5, 10, 15, 30, 60, 0, 10080, 43200 };
        private static readonly TimeSpan PrefetchFreshFor = TimeSpan.FromMinutes(5);
        // A null color means the theme's own background.
        private static readonly KeyValuePair<string, string>[] BackgroundChoices =
        {
            new KeyValuePair<string, string>("The theme's", null),
            new KeyValuePair<string, string>("Black", "#000000"),
            new KeyValuePair<string, string>("Navy", "#0B1426"),
            new KeyValuePair<string, string>("Slate", "#1E2430"),
            new KeyValuePair<string, string>("Cream", "#FBF7EC"),
            new KeyValuePair<string, string>("White", "#FFFFFF"),
        };
        private static readonly string[] StockDockNames = { "Top", "Bottom", "Left", "Right" };
        private static readonly Brush TiWaveGain = ChartTheme.Frozen(Color.FromRgb(34, 197, 94));
        private static readonly Brush TiWaveLoss = ChartTheme.Frozen(Color.FromRgb(239, 68, 68));
        /// <summary>
        /// Matches Timeframes by index, both with 11 entries: index 8 is "Daily" for 0, and index 9
        /// is "Weekly" for 10080 minutes, which is 7 × 1440.
        /// </summary>
        private static readonly string[] TimeframeNames =
        {
            "One Minute", "Two Minute", "Three Minute", "Five Minute", "Ten Minute", "Fifteen Minute",
            "Thirty Minute", "Sixty Minute", "Daily", "Weekly", "Monthly"
        };
        public static readonly string[] BriefingCodes =
            { "SmartStopD", "Float", "SFloat", "EarningD", "MCap", "R5D", "RY", "UpJan1P", "U20DP" };
        /// <summary>
        /// RsLineChoices, RsLineNames and RsLineHints have three entries each and pair by index, so
        /// Inner shows as "RS 2" with the second hint.
        /// </summary>
        private static readonly RsLineSet[] RsLineChoices = { RsLineSet.Outer, RsLineSet.Inner, RsLineSet.Both };
        private static readonly string[] RsLineNames = { "Outer", "RS 2", "Both" };
        private static readonly string[] RsLineHints =
        {
            "Outer: where the highs and lows on screen cluster",
            "RS 2: narrower lines the price keeps coming back to, sized by relative volume",
            "Both pairs at once"
        };
        /// <summary>
        /// The three hints run in the order none, scrolling strip, then list.
        /// </summary>
        private static readonly string[] AlertModeHints =
        {
            "No alerts.",
            "The symbol's alerts scroll along the bottom of the window.",
            "The symbol's alerts, newest first, in a list under the chart."
        };
        /// <summary>
        /// SessionNames and SessionHints have four entries each, paired by index.
        /// </summary>
        private static readonly string[] SessionNames = { "Regular", "Pre", "Post", "Pre + Post" };
        private static readonly string[] SessionHints =
        {
            "Regular hours only.",
            "Regular hours and the pre-market (shaded orange).",
            "Regular hours and after hours (shaded lavender).",
            "Regular hours with the pre-market and after hours."
        };
        private static readonly ModernPalette[] ThemesInOrder = ModernPalette.PickerOrder;
        /// <summary>
        /// Sixteen ascending sizes that skip 19, 23, 25 and 27 to 29.
        /// </summary>
        private static readonly int[] FontPixelSizes = { 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 20, 21, 22, 24, 26, 30 };
        // The toolbar items in the order they drop off as the window narrows.
        private static readonly ToolbarItem[] ToolbarDropOrder =
        {
            ToolbarItem.Read, ToolbarItem.TradeRs, ToolbarItem.Rs, ToolbarItem.Trend, ToolbarItem.Vwap,
            ToolbarItem.Poc, ToolbarItem.Ai, ToolbarItem.Alerts, ToolbarItem.Draw, ToolbarItem.Pip,
            ToolbarItem.ThreeD, ToolbarItem.Wheel, ToolbarItem.Sessions, ToolbarItem.Tabs,
            ToolbarItem.Indicators, ToolbarItem.Candles
        };
        /// <summary>
        /// With 16 entries here, each ToolbarItem member appears exactly once, so ToolbarSteps is
        /// 16.
        /// </summary>
        private static readonly int ToolbarSteps = ToolbarDropOrder.Length;
        /// <summary>
        /// Static, so one calendar is shared by every view.
        /// </summary>
        private static readonly SessionCalendar MarketClock = SessionCalendar.UsEquities(true);
        /// <summary>
        /// Three widths in falling order, from 160 down to 70.
        /// </summary>
        private static readonly double[] SurfChipFallbackWidths = { 160, 110, 70 };

        /// <summary>
        /// Wraps a bare window handle as a WinForms IWin32Window, so it can be passed where
        /// WinForms calls take an owner window.
        /// </summary>
        private sealed class WindowOwner : System.Windows.Forms.IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        private sealed class SwapMemory
        {
            public int MainMinutes;
            public long MainFirstTimeT;
            public bool MainFollowing;
        }

        /// <summary>
        /// One collapsible section: Open is its current state and DefaultOpen its starting one, and
        /// Summary is a delegate, so its text is worked out when called rather than stored.
        /// </summary>
        private sealed class MoreFold
        {
            public string Key;
            public Button Header;
            public FrameworkElement Body;
            public bool DefaultOpen;
            public bool Open;
            public Func<string> Summary;
            public TextBlock Name;
            public TextBlock Chevron;
            public TextBlock SummaryText;
        }

        /// <summary>
        /// The declared order differs from ToolbarDropOrder, which alone sets the order in which
        /// items drop off.
        /// </summary>
        private enum ToolbarItem
        {
            Read,
            ThreeD,
            TradeRs,
            Rs,
            Trend,
            Vwap,
            Poc,
            Ai,
            Alerts,
            Draw,
            Pip,
            Sessions,
            Tabs,
            Indicators,
            Candles,
            Wheel,
        }
    }
}
