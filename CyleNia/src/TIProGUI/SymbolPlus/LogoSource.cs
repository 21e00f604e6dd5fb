/*
 * Holds one symbol's logo state for data binding: the picture once loaded, and a fallback initial
 * and darkened colour computed once in the constructor. Internal fields let the provider track
 * queuing, no-logo results and retry backoff, all written under the provider's lock. Setting Image
 * raises change notices for both Image and HasImage.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using DrawingColor = System.Drawing.Color;

namespace CyleNia.TIProGUI.SymbolPlus
{
    /// <summary>
    /// One symbol's logo as the grid binds to it: the picture once it arrives, and a
    /// letter on a coloured background until then.
    /// </summary>
    public sealed class LogoSource : INotifyPropertyChanged
    {
        ImageSource _image;
        internal bool Busy;
        internal bool NoLogo;
        internal int Failures;
        internal DateTime RetryAfter;

        public string Symbol { get; }
        public string Initial { get; }
        public Brush FallbackBrush { get; }

        public ImageSource Image
        {
            get { return _image; }
            set
            {
                _image = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Image"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasImage"));
            }
        }

        public bool HasImage => _image != null;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Waits longer after each failure: 20 s, 90 s, 400 s, then 30 minutes.</summary>
        internal void Failed(DateTime utcNow)
        {
            Failures++;
            int seconds = Failures == 1 ? 20 : Failures == 2 ? 90 : Failures == 3 ? 400 : 1800;
            RetryAfter = utcNow + TimeSpan.FromSeconds(seconds);
        }

        internal bool WantsAnotherTry(DateTime utcNow)
        {
            // A source that has never failed returns false, so only retries come through here; the
            // first request is queued when the source is created.
            return !Busy && !HasImage && !NoLogo && Failures > 0 && utcNow >= RetryAfter;
        }

        public LogoSource(string symbol)
        {
            Symbol = symbol ?? "";
            // "brk" gives "B"; an empty symbol gives "?".
            Initial = Symbol.Length > 0 ? Symbol.Substring(0, 1).ToUpperInvariant() : "?";
            DrawingColor color = Symbol.Length > 0 ? CompanyLogoManager.ColorFromSymbol(Symbol) : DrawingColor.Gray;
            var brush = new SolidColorBrush(Color.FromRgb(
                (byte)(color.R * 0.7), (byte)(color.G * 0.7), (byte)(color.B * 0.7)));
            // Freezing lets the brush be created off the UI thread and shared across threads.
            brush.Freeze();
            FallbackBrush = brush;
        }
    }
}
