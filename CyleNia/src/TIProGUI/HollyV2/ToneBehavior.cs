/*
 * Maps a Tone to brush resource keys and attaches them to text and borders through three attached
 * properties. Ink colours the foreground of a TextBlock or Control. Plate gives a Border a soft
 * background, a line-coloured border and matching ink for its TextBlock child. Solid, when not
 * Flat, overrides the plate with a full fill and white text. Plate and Solid each read the other's
 * current value, so they can be set in either order. Resource references are used, so the colours
 * follow whatever the resource dictionaries hold at run time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNia.TIProGUI.HollyV2
{
    public static class ToneBehavior
    {
        /// <summary>
        /// Defaults to Flat, and the callback runs only when the value changes, so an element that
        /// never sets Ink keeps its own foreground.
        /// </summary>
        public static readonly DependencyProperty InkProperty = DependencyProperty.RegisterAttached(
            "Ink", typeof(TIProGUI.HollyV2.Tone), typeof(ToneBehavior),
            new PropertyMetadata(Tone.Flat, OnInkChanged));

        public static readonly DependencyProperty PlateProperty = DependencyProperty.RegisterAttached(
            "Plate", typeof(TIProGUI.HollyV2.Tone), typeof(ToneBehavior),
            new PropertyMetadata(Tone.Flat, OnPlateChanged));

        /// <summary>
        /// Flat means no solid fill; any other tone replaces the plate's background and border and
        /// turns the child text white.
        /// </summary>
        public static readonly DependencyProperty SolidProperty = DependencyProperty.RegisterAttached(
            "Solid", typeof(TIProGUI.HollyV2.Tone), typeof(ToneBehavior),
            new PropertyMetadata(Tone.Flat, OnSolidChanged));

        public static TIProGUI.HollyV2.Tone GetInk(DependencyObject o) { return (TIProGUI.HollyV2.Tone)o.GetValue(InkProperty); }
        public static void SetInk(DependencyObject o, TIProGUI.HollyV2.Tone value) { o.SetValue(InkProperty, value); }
        public static TIProGUI.HollyV2.Tone GetPlate(DependencyObject o) { return (TIProGUI.HollyV2.Tone)o.GetValue(PlateProperty); }
        public static void SetPlate(DependencyObject o, TIProGUI.HollyV2.Tone value) { o.SetValue(PlateProperty, value); }
        public static TIProGUI.HollyV2.Tone GetSolid(DependencyObject o) { return (TIProGUI.HollyV2.Tone)o.GetValue(SolidProperty); }
        public static void SetSolid(DependencyObject o, TIProGUI.HollyV2.Tone value) { o.SetValue(SolidProperty, value); }

        // A verdict reads in a COLOR (gain green / loss red / open amber).
        public static string InkKey(TIProGUI.HollyV2.Tone tone)
        {
            // Flat and any unlisted tone fall to the muted text brush.
            switch (tone)
            {
                case Tone.Gain: return "GainBrush";
                case Tone.Loss: return "LossBrush";
                case Tone.Amber: return "HollyAmberBrush";
                case Tone.Blue: return "HollyBlueBrush";
                default: return "TextMutedBrush";
            }
        }

        public static string SoftKey(TIProGUI.HollyV2.Tone tone)
        {
            switch (tone)
            {
                case Tone.Gain: return "GainSoftBrush";
                case Tone.Loss: return "LossSoftBrush";
                case Tone.Amber: return "HollyAmberSoftBrush";
                case Tone.Blue: return "HollyBlueSoftBrush";
                default: return "FlatSoftBrush";
            }
        }

        /// <summary>
        /// Gain, loss and blue lines reuse the ink brush; only amber has its own line brush.
        /// </summary>
        public static string LineKey(TIProGUI.HollyV2.Tone tone)
        {
            switch (tone)
            {
                case Tone.Gain: return "GainBrush";
                case Tone.Loss: return "LossBrush";
                case Tone.Amber: return "HollyAmberLineBrush";
                case Tone.Blue: return "HollyBlueBrush";
                default: return "LineBrush";
            }
        }

        static void OnInkChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // TextBlock is tested first because it is not a Control; any other element type is
            // left untouched.
            string key = InkKey((TIProGUI.HollyV2.Tone)e.NewValue);
            var tb = d as TextBlock;
            if (tb != null)
            {
                tb.SetResourceReference(TextBlock.ForegroundProperty, key);
                return;
            }
            var cc = d as Control;
            if (cc != null) cc.SetResourceReference(Control.ForegroundProperty, key);
        }

        static void OnPlateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var border = d as Border;
            if (border == null) return;
            var tone = (TIProGUI.HollyV2.Tone)e.NewValue;
            // While a solid fill is active, the plate leaves the background and border alone and
            // only the text ink is recomputed.
            if (GetSolid(border) == TIProGUI.HollyV2.Tone.Flat)
            {
                border.SetResourceReference(Border.BackgroundProperty, SoftKey(tone));
                border.SetResourceReference(Border.BorderBrushProperty, LineKey(tone));
            }
            ApplyInk(border);
        }

        static void OnSolidChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var border = d as Border;
            if (border == null) return;
            var tone = (TIProGUI.HollyV2.Tone)e.NewValue;
            // Gain and loss fill with their full brush; Flat restores the plate colours; other tones use their ink colour.
            string key = tone == TIProGUI.HollyV2.Tone.Loss ? "LossBrush" : tone == TIProGUI.HollyV2.Tone.Gain ? "GainBrush" : InkKey(tone);
            bool flat = tone == TIProGUI.HollyV2.Tone.Flat;
            // Example: Plate Gain with Solid changed from Loss to Flat gives a GainSoftBrush
            // background and a GainBrush border again.
            border.SetResourceReference(Border.BackgroundProperty, flat ? SoftKey(GetPlate(border)) : key);
            border.SetResourceReference(Border.BorderBrushProperty, flat ? LineKey(GetPlate(border)) : key);
            ApplyInk(border);
        }

        static void ApplyInk(Border border)
        {
            var text = border.Child as TextBlock;
            if (text == null)
            {
                // Set before the child exists — apply once the plate has loaded.
                border.Loaded -= OnPlateLoaded;
                // Removing the handler before adding it keeps a single handler however often this
                // runs before load.
                border.Loaded += OnPlateLoaded;
                return;
            }
            // White is assigned directly rather than through a resource reference, which replaces
            // any earlier reference on the text.
            if (GetSolid(border) != TIProGUI.HollyV2.Tone.Flat) { text.Foreground = Brushes.White; return; }
            text.SetResourceReference(TextBlock.ForegroundProperty, InkKey(GetPlate(border)));
        }

        static void OnPlateLoaded(object sender, RoutedEventArgs e)
        {
            var border = (Border)sender;
            // The handler is detached so it runs once; if the child is still not a TextBlock,
            // nothing is retried.
            border.Loaded -= OnPlateLoaded;
            if (border.Child is TextBlock) ApplyInk(border);
        }
    }
}
