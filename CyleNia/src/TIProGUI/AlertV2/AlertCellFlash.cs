using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace CyleNia.TIProGUI.AlertV2 {
    /// <summary>A figure on the alert screens flashes in the colour of the way it has gone and fades back: the gain colour for a figure gone up, the loss colour for one gone down.

    /// A cell watches its row's <see cref="AlertRowV2.Moves"/> and flashes when they say its column moved.</summary>
    public static class AlertCellFlash {
        public static readonly TimeSpan Fade = TimeSpan.FromMilliseconds(600);

        /// <summary>The alpha a flash starts from.</summary>
        public const byte StartAlpha = 0x6E;

        /// <summary>Whether flashing is on; inherited down the tree.</summary>
        public static readonly DependencyProperty EnabledProperty =
            DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(AlertCellFlash), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

        /// <summary>Which column a cell is, so one handler serves every figure a screen shows; -1 for none.</summary>
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached(
            "Column", typeof(int), typeof(AlertCellFlash), new PropertyMetadata(-1, OnColumnChanged));

        /// <summary>The colour of a figure gone up. Where this is not a solid colour there is no flash.</summary>
        public static readonly DependencyProperty GainProperty =
            DependencyProperty.RegisterAttached("Gain", typeof(Brush), typeof(AlertCellFlash), new PropertyMetadata(null));

        /// <summary>See <see cref="GainProperty"/>.</summary>
        public static readonly DependencyProperty LossProperty =
            DependencyProperty.RegisterAttached("Loss", typeof(Brush), typeof(AlertCellFlash), new PropertyMetadata(null));

        private static readonly DependencyProperty WatchedProperty =
            DependencyProperty.RegisterAttached("Watched", typeof(Watcher), typeof(AlertCellFlash));

        public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);
        public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

        public static void SetColumn(DependencyObject element, int value) => element.SetValue(ColumnProperty, value);
        public static int GetColumn(DependencyObject element) => (int)element.GetValue(ColumnProperty);

        public static void SetGain(DependencyObject element, Brush value) => element.SetValue(GainProperty, value);
        public static Brush GetGain(DependencyObject element) => (Brush)element.GetValue(GainProperty);

        public static void SetLoss(DependencyObject element, Brush value) => element.SetValue(LossProperty, value);
        public static Brush GetLoss(DependencyObject element) => (Brush)element.GetValue(LossProperty);

        /// <summary>Adds the column and the two colours, taken from the GainBrush and LossBrush resources, to a cell style.</summary>
        public static void AddTo(Style style, int column) {
            style.Setters.Add(new Setter(ColumnProperty, column));
            style.Setters.Add(new Setter(GainProperty, new DynamicResourceExtension("GainBrush")));
            style.Setters.Add(new Setter(LossProperty, new DynamicResourceExtension("LossBrush")));
        }

        private static void OnColumnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            if (!(d is TextBlock text))
                return;
            // A cell is watched only once.
            if (text.GetValue(WatchedProperty) != null)
                return;
            // The watcher is held on the cell, so it and its handler live as long as the cell
            // does.
            Watcher watcher = new Watcher(text);
            text.SetValue(WatchedProperty, watcher);
            // Cells are recycled, so the row is followed through DataContext rather than captured
            // once.
            text.DataContextChanged += watcher.OnDataContextChanged;
            watcher.Watch(text.DataContext as AlertRowV2);
        }

        /// <summary>Starts a flash in the gain or loss colour, or does nothing when that is not a solid colour.</summary>
        private static void Start(TextBlock text, bool up) {
            if (!((up ? GetGain(text) : GetLoss(text)) is SolidColorBrush gain))
                return;
            // The brush comes from a shared cache, so cells of one colour flashing together share
            // one fade.
            text.Background = FlashBrushes.ForThisThread.Get(gain.Color);
        }

        /// <summary>Follows its cell's row and flashes the cell when the row's moves change for its column.</summary>
        private sealed class Watcher {
            private readonly TextBlock _text;
            private AlertRowV2 _row;

            public Watcher(TextBlock text) => _text = text;

            /// <summary>A recycled cell drops its flash and follows its new row.</summary>
            public void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
                // Without this a recycled cell would keep fading the previous row's flash.
                _text.ClearValue(TextBlock.BackgroundProperty);
                Watch(e.NewValue as AlertRowV2);
            }

            public void Watch(AlertRowV2 row) {
                if (ReferenceEquals(row, _row))
                    return;
                if (_row != null)
                    PropertyChangedEventManager.RemoveHandler(_row, OnRowChanged, nameof(AlertRowV2.Moves));
                _row = row;
                if (_row != null)
                    PropertyChangedEventManager.AddHandler(_row, OnRowChanged, nameof(AlertRowV2.Moves));
            }

            private void OnRowChanged(object sender, PropertyChangedEventArgs e) {
                // A late event from a row this cell no longer shows is ignored.
                if (!ReferenceEquals(sender, _row) || !GetEnabled(_text))
                    return;
                sbyte[] moves = _row.Moves;
                int column = GetColumn(_text);
                // A column outside the moves array, or with no move, gives no flash.
                if (moves == null || column < 0 || column >= moves.Length || moves[column] == CellMoves.Same)
                    return;
                Start(_text, moves[column] == CellMoves.Up);
            }
        }
    }

    /// <summary>Fading brushes shared per colour, so cells of one colour that start flashing within <see cref="Together"/> of each other share one fade rather than one apiece.</summary>
    public sealed class FlashBrushes {
        public static readonly TimeSpan Together = TimeSpan.FromMilliseconds(16);

        /// <summary>The frame rate a fade runs at.</summary>
        public const int FrameRate = 20;

        /// <summary>
        /// WPF brushes belong to the thread that made them, so each UI thread keeps its own cache.
        /// </summary>
        [ThreadStatic]
        private static FlashBrushes _forThisThread;

        private readonly Func<long> _now;
        private readonly long _together;
        private readonly Dictionary<int, KeyValuePair<long, SolidColorBrush>> _started = new Dictionary<int, KeyValuePair<long, SolidColorBrush>>();

        public static FlashBrushes ForThisThread => _forThisThread ?? (_forThisThread = new FlashBrushes(() => System.Diagnostics.Stopwatch.GetTimestamp(), System.Diagnostics.Stopwatch.Frequency));

        public FlashBrushes(Func<long> now, long ticksPerSecond) {
            _now = now;
            // With the Stopwatch frequency this converts 16 ms into timestamp ticks; at 10,000,000
            // ticks a second that is 160,000.
            _together = (long)(Together.TotalSeconds * ticksPerSecond);
        }

        /// <summary>The brush fading from the given colour: the one started within <see cref="Together"/>, or a new one.</summary>
        public SolidColorBrush Get(Color color) {
            long now = _now();
            // The key leaves out alpha, so colours differing only in alpha share one entry.
            int key = (color.R << 16) | (color.G << 8) | color.B;
            SolidColorBrush brush;
            // Past the window a fresh brush starts; a brush still in use elsewhere keeps its own
            // fade.
            if (_started.TryGetValue(key, out var started) && now - started.Key <= _together) {
                brush = started.Value;
            } else {
                brush = new SolidColorBrush(Color.FromArgb(AlertCellFlash.StartAlpha, color.R, color.G, color.B));
                // The animation's start value is taken from the brush's current colour, so it
                // fades from StartAlpha to zero.
                brush.BeginAnimation(SolidColorBrush.ColorProperty, Fade(color));
                _started[key] = new KeyValuePair<long, SolidColorBrush>(now, brush);
            }
            return brush;
        }

        /// <summary>One colour down to fully transparent: RGB held the whole way, only the alpha moves.</summary>
        public static ColorAnimation Fade(Color color) {
            ColorAnimation animation = new ColorAnimation(Color.FromArgb(0, color.R, color.G, color.B), new Duration(AlertCellFlash.Fade)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
            Timeline.SetDesiredFrameRate(animation, FrameRate);
            return animation;
        }
    }
}
