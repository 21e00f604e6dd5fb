using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyleNia.TIProGUI.AlertV2
{
    /// <summary>
    /// The icon in an Icon column. A short row gets the wide 40 x 20 scene, a tall row
    /// the square 36 x 36 one, each on an inset plate with rounded corners. Without a
    /// scene the icon's raster image is shown at its own size.
    /// </summary>
    public sealed class AlertIconPlate : Border
    {
        public const double WideWidth = 40;
        public const double WideHeight = 20;
        public const double SquareSize = 36;
        /// <summary>
        /// A row of exactly 40 already counts as tall.
        /// </summary>
        public const double TallRow = 40;

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(AlertIconSource), typeof(AlertIconPlate),
            new PropertyMetadata(null, (d, e) => ((AlertIconPlate)d).OnIconChanged((AlertIconSource)e.OldValue, (AlertIconSource)e.NewValue)));

        /// <summary>
        /// Which shape of icon to show. Inherited, so it can be set once on a container
        /// and reach every plate below it.
        /// </summary>
        public static readonly DependencyProperty ShapeProperty = DependencyProperty.RegisterAttached(
            "Shape", typeof(AlertIconShape), typeof(AlertIconPlate),
            new FrameworkPropertyMetadata(AlertIconShape.Wide, FrameworkPropertyMetadataOptions.Inherits,
                (d, e) => (d as AlertIconPlate)?.Refresh()));

        /// <summary>
        /// Rows of at least <see cref="TallRow"/> get the square icon; shorter ones the wide icon.
        /// </summary>
        public static AlertIconShape ShapeFor(double rowHeight)
        {
            return rowHeight >= TallRow ? AlertIconShape.Square : AlertIconShape.Wide;
        }

        public static AlertIconShape GetShape(DependencyObject element)
        {
            return (AlertIconShape)element.GetValue(ShapeProperty);
        }

        public static void SetShape(DependencyObject element, AlertIconShape value)
        {
            element.SetValue(ShapeProperty, value);
        }

        private readonly Image _image = new Image
        {
            Stretch = Stretch.None,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        public AlertIconPlate()
        {
            Child = _image;
            // Keeps the plate's edges on whole device pixels.
            SnapsToDevicePixels = true;
            Refresh();
        }

        public AlertIconSource Icon
        {
            get { return (AlertIconSource)GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        /// <summary>The image currently shown.</summary>
        public ImageSource Shown => _image.Source;

        /// <summary>True when a scene, wide or square, is shown on the plate.</summary>
        public bool IsVector { get; private set; }

        /// <summary>True when the square scene is shown.</summary>
        public bool IsSquare { get; private set; }

        private void OnIconChanged(AlertIconSource old, AlertIconSource icon)
        {
            if (old != null)
            {
                // The weak event manager lets the icon hold no strong reference to the plate. An
                // empty name listens to every property.
                PropertyChangedEventManager.RemoveHandler(old, OnIconPropertyChanged, string.Empty);
            }
            if (icon != null)
            {
                PropertyChangedEventManager.AddHandler(icon, OnIconPropertyChanged, string.Empty);
            }
            Refresh();
        }

        private void OnIconPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Refresh();
        }

        private void Refresh()
        {
            var icon = Icon;
            // Ask for the square scene where it is wanted and not there yet.
            var square = GetShape(this) == AlertIconShape.Square;
            if (icon != null && square && icon.Square == null)
            {
                // Refresh runs again when the icon reports a property change, so the square scene
                // can appear once it is set.
                icon.WantSquare();
            }
            ImageSource scene = null;
            var square_scene = false;
            if (icon != null)
            {
                if (square && icon.Square != null)
                {
                    scene = icon.Square;
                    square_scene = true;
                }
                else if (icon.Wide != null)
                {
                    scene = icon.Wide;
                }
                else if (icon.Square != null)
                {
                    // Without a wide scene the square one is shown, whatever the shape.
                    scene = icon.Square;
                    square_scene = true;
                }
            }
            var vector = scene != null;
            if (vector)
            {
                // A resource reference follows later changes of the InsetBrush resource.
                SetResourceReference(Border.BackgroundProperty, "InsetBrush");
                CornerRadius = new CornerRadius(square_scene ? 4 : 3);
                Width = square_scene ? SquareSize : WideWidth;
                Height = square_scene ? SquareSize : WideHeight;
                // Uniform fits the scene to the plate without distorting it.
                _image.Stretch = Stretch.Uniform;
                _image.Source = scene;
                IsVector = true;
                IsSquare = square_scene;
                return;
            }
            ClearValue(Border.BackgroundProperty);
            // Clearing the sizes lets the plate fit the raster image at its own size.
            ClearValue(WidthProperty);
            ClearValue(HeightProperty);
            CornerRadius = new CornerRadius(0);
            _image.Stretch = Stretch.None;
            // Nearest-neighbour scaling keeps the raster's pixels sharp if the image is scaled.
            RenderOptions.SetBitmapScalingMode(_image, BitmapScalingMode.NearestNeighbor);
            _image.Source = icon?.Image;
            IsVector = false;
            IsSquare = false;
        }
    }
}
