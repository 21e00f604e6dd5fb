using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace CyleNia.TIProGUI.AssistantV2.Holly
{
    // One Holly's picture: a single image with the animation layered over it
    //   Blonde - HollyBlonde.jpg with the glow layer and its halo fading on a slow breath, the whole picture drifting a few percent larger and settling back
    //   Video  - the 121-frame sheet played as a rapid viewbox animation
    // Pictures are decoded off the calling thread, then added and animated on the dispatcher. If a picture is missing or fails to load,
    // the panel stays empty inside an unchanged shell.
    public sealed class HollyHero : Border, IDisposable
    {
        public HollyHeroKind Kind { get; }
        public event Action Ready;

        private readonly Grid _content = new Grid();
        private Image _base;
        private Image _halo;
        private Image _glow;
        private Rectangle _sheet;
        private ImageBrush _sheetBrush;
        private readonly ScaleTransform _zoom = new ScaleTransform(1, 1);
        private BitmapSource _faceSource;
        private bool _loaded, _wantsToPlay, _playing, _disposed;

        public HollyHero(HollyHeroKind kind)
        {
            Kind = kind;

            CornerRadius = new CornerRadius(8);
            BorderThickness = new Thickness(1);
            ClipToBounds = false;
            SetResourceReference(BorderBrushProperty, "AccentBrushBorder");
            SetResourceReference(BackgroundProperty, "InsetBrush");

            // The zoom lives on its own child rather than on the border, so the border and its clip stay still while the layers scale.
            _content.RenderTransformOrigin = new Point(0.5, 0.5);
            // Centring the origin makes the zoom grow outward from the middle rather than from the
            // top-left corner.
            _content.RenderTransform = _zoom;

            // A rounded clip around the zoomed content, rebuilt whenever its size changes.
            Grid clip = new Grid();
            clip.Children.Add(_content);
            Child = clip;
            // Radius 7 sits inside the border's 8 radius minus its 1 px thickness.
            clip.SizeChanged += (s, e) => clip.Clip = new RectangleGeometry(new Rect(0, 0, clip.ActualWidth, clip.ActualHeight), 7, 7);
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            string[] names = kind == HollyHeroKind.Blonde
                ? new[] { "HollyBlonde.jpg", "HollyBlondeHalo.png", "HollyBlondeGlow.png" }
                : new[] { "HollyVideo.jpg" };
            // The Dispatcher read inside the continuation belongs to this element, so OnPictures
            // always runs on the thread that created the hero. The continuation runs even when
            // loading faults, and OnPictures checks for that.
            Task.Run(() => names.Select(HollyAssets.Load).ToArray())
                .ContinueWith(t => Dispatcher.BeginInvoke(new Action(() => OnPictures(t))), TaskScheduler.Default);
        }

        public bool IsReady => _loaded;
        public bool IsPlaying => _playing;

        private void OnPictures(Task<BitmapSource[]> task)
        {
            // A dispose before the pictures arrive drops them. The _loaded check makes a second
            // delivery a no-op.
            if (_disposed || _loaded)
                return;
            BitmapSource[] pictures = task.IsFaulted || task.IsCanceled ? null : task.Result;
            // If any picture of the set is missing, nothing is shown. Layers are never added
            // partially.
            if (pictures == null || pictures.Any(p => p == null))
                return;

            if (Kind == HollyHeroKind.Blonde)
            {
                _base = MakeImage(pictures[0], 1);
                // Halo and glow start transparent. They stay invisible until Start or ShowAt sets
                // them.
                _halo = MakeImage(pictures[1], 0);
                _glow = MakeImage(pictures[2], 0);
                // Child order is the draw order: base, then halo, then glow on top.
                _content.Children.Add(_base);
                _content.Children.Add(_halo);
                _content.Children.Add(_glow);
                _faceSource = pictures[0];
            }
            else
            {
                _sheetBrush = new ImageBrush(pictures[0])
                {
                    Stretch = Stretch.UniformToFill,
                    ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
                    Viewbox = HollyFrames.Viewbox(0)
                };
                _sheet = new Rectangle { Fill = _sheetBrush };
                _content.Children.Add(_sheet);
                _faceSource = pictures[0];
            }
            _loaded = true;
            Ready?.Invoke();
            // Start called before loading only records the wish. Playback begins here once the
            // layers exist.
            if (_wantsToPlay)
                Start();
        }

        private static Image MakeImage(System.Windows.Media.ImageSource source, double opacity)
        {
            Image image = new Image { Source = source, Stretch = Stretch.UniformToFill, Opacity = opacity, SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        public void Start()
        {
            // The intent is recorded even when the call returns early, so a later load still
            // starts playback.
            _wantsToPlay = true;
            // Start checks _disposed but Stop does not need to: after Dispose nothing plays, and
            // _playing stays false.
            if (!_loaded || _playing || _disposed)
                return;
            _playing = true;

            if (Kind == HollyHeroKind.Blonde)
            {
                // The glow layers swell on one shared 4.2 second breath (the two curves are offset so the halo trails the core), and the whole picture
                // drifts ever so slightly larger: a sine ease in and out, one settling loop every nine seconds independent of the breath.
                // The animations are the same curves HollyGlow exposes for the off-screen test render.
                _glow.BeginAnimation(OpacityProperty, Curve(HollyGlow.Glow));
                _halo.BeginAnimation(OpacityProperty, Curve(HollyGlow.Halo));
                // With AutoReverse one full cycle is 18 seconds: 9 seconds out to 1.035 and 9
                // seconds back.
                DoubleAnimation zoom = new DoubleAnimation(1, HollyGlow.ZoomMax, TimeSpan.FromSeconds(HollyGlow.ZoomSeconds))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Timeline.SetDesiredFrameRate(zoom, 30);
                // The same timeline drives both axes, so the scale stays uniform.
                _zoom.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                _zoom.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
            }
            else
            {
                RectAnimationUsingKeyFrames frames = new RectAnimationUsingKeyFrames();
                frames.Duration = TimeSpan.FromSeconds(HollyFrames.LoopSeconds);
                frames.RepeatBehavior = RepeatBehavior.Forever;
                for (int i = 0; i < HollyFrames.Count; i++)
                    frames.KeyFrames.Add(new DiscreteRectKeyFrame(HollyFrames.Viewbox(i), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i / (double)HollyFrames.FramesPerSecond))));
                Timeline.SetDesiredFrameRate(frames, HollyFrames.FramesPerSecond);
                _sheetBrush.BeginAnimation(ImageBrush.ViewboxProperty, frames);
            }
        }

        public void Stop()
        {
            _wantsToPlay = false;
            if (!_playing)
                return;
            _playing = false;
            if (Kind == HollyHeroKind.Blonde)
            {
                // Hand each timeline's value back as plain state before letting it go, so stopping mid-swell does not jump to the end it was heading toward.
                double glow = _glow.Opacity, halo = _halo.Opacity, zoom = _zoom.ScaleX;
                _glow.BeginAnimation(OpacityProperty, null);
                _halo.BeginAnimation(OpacityProperty, null);
                _zoom.BeginAnimation(ScaleTransform.ScaleXProperty, null);
                _zoom.BeginAnimation(ScaleTransform.ScaleYProperty, null);
                _glow.Opacity = glow;
                _halo.Opacity = halo;
                _zoom.ScaleX = _zoom.ScaleY = zoom;
            }
            else
            {
                Rect viewbox = _sheetBrush.Viewbox;
                _sheetBrush.BeginAnimation(ImageBrush.ViewboxProperty, null);
                // Holds the frame that was showing, so the brush keeps it instead of reverting to
                // its base viewbox.
                _sheetBrush.Viewbox = viewbox;
            }
        }

        // The off-screen test hook: put the animation at an exact moment (seconds since the scene began) without moving the clock,
        // so a script can render one frozen pose, then another, and compare the glow or the zoom between them.
        public void ShowAt(double seconds)
        {
            // Stop clears any running timelines first; otherwise the animated values would hide
            // the local values set below.
            Stop();
            if (!_loaded)
                return;
            if (Kind == HollyHeroKind.Blonde)
            {
                double b = seconds % HollyGlow.Period;
                _glow.Opacity = HollyGlow.Glow(b);
                _halo.Opacity = HollyGlow.Halo(b);
                // u runs from 0 to 2 over 18 seconds. The mirrored value and the cosine reproduce
                // the AutoReverse sine ease-in-out.
                double u = (seconds % (HollyGlow.ZoomSeconds * 2)) / HollyGlow.ZoomSeconds;
                double eased = 0.5 - 0.5 * Math.Cos(Math.PI * (u <= 1 ? u : 2 - u));
                // At 4.5 seconds, u is 0.5 and eased is 0.5, so the scale is 1.0175. At 9 seconds
                // the scale reaches 1.035.
                _zoom.ScaleX = _zoom.ScaleY = 1 + (HollyGlow.ZoomMax - 1) * eased;
            }
            else
            {
                _sheetBrush.Viewbox = HollyFrames.Viewbox(HollyFrames.FrameAt(seconds));
            }
        }

        public double GlowOpacity => _glow?.Opacity ?? 0;
        public double HaloOpacity => _halo?.Opacity ?? 0;
        public Rect SheetViewbox => _sheetBrush?.Viewbox ?? Rect.Empty;

        // A brush filled with the same crop of the same picture, for the voice button.
        public Brush CreateFaceBrush() => FaceBrush(Kind, _faceSource);

        /// <summary>
        /// This loads through the shared cache, so it gives the same decoded picture the hero uses
        /// while that one is alive.
        /// </summary>
        public static BitmapSource FaceSource(HollyHeroKind kind) => HollyAssets.Load(kind == HollyHeroKind.Blonde ? "HollyBlonde.jpg" : "HollyVideo.jpg");

        // The shared face crop, as fractions of the picture.
        public static Brush FaceBrush(HollyHeroKind kind, BitmapSource source)
        {
            if (source == null)
                return null;
            Rect viewbox = kind == HollyHeroKind.Blonde
                ? new Rect(260 / 702d, 60 / 528d, 130 / 297d, 390 / 528d)
                : new Rect(33 / 1441d, 7 / 891d, 64 / 1441d, 64 / 891d);
            ImageBrush brush = new ImageBrush(source) { Stretch = Stretch.UniformToFill, ViewboxUnits = BrushMappingMode.RelativeToBoundingBox, Viewbox = viewbox };
            // Freezing lets the brush be shared across elements and threads.
            brush.Freeze();
            return brush;
        }

        private static DoubleAnimationUsingKeyFrames Curve(Func<double, double> value)
        {
            DoubleAnimationUsingKeyFrames animation = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromSeconds(HollyGlow.Period), RepeatBehavior = RepeatBehavior.Forever };
            // The keyframes are spaced 0.1 seconds apart, 43 in all. The +0.05 margin absorbs
            // floating-point drift in t, so the last key still lands near 4.2.
            for (double t = 0; t < HollyGlow.Period + 0.05; t += 0.1)
            {
                // Clamping pins the final key exactly on the period, so the loop ends where the
                // next one begins.
                double at = Math.Min(t, HollyGlow.Period);
                animation.KeyFrames.Add(new LinearDoubleKeyFrame(value(at), KeyTime.FromTimeSpan(TimeSpan.FromSeconds(at))));
            }
            Timeline.SetDesiredFrameRate(animation, 30);
            return animation;
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Stopping before the flag is set leaves the current pose frozen in place.
            Stop();
            _disposed = true;
        }
    }

    // Scales a height (12 when none is given) by the factor passed as the parameter, rounded to the nearest half.
    public sealed class ScaleConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a boxed double, including null, is treated as height 12.
            double height = value is double d ? d : 12;
            double factor = 1;
            if (parameter != null)
                double.TryParse(System.Convert.ToString(parameter, System.Globalization.CultureInfo.InvariantCulture),
                    System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out factor);
            // Rounding to the nearest half: height 12 with factor 1.3 gives 15.6, which becomes
            // 15.5.
            return Math.Round(height * factor * 2) / 2;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
    }
}
