using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace CyleNia.TIProGUI.ModernTheme
{
    /// <summary>
    /// Camera, projection, easing and color helpers for the 3D block scenes.
    /// </summary>
    public static class Blocks3D
    {
        /// <summary>
        /// Share of the way from the bright color toward white used for the top face; 0.14 lifts
        /// each channel 14% of its distance to 255.
        /// </summary>
        public const double TopLift = 0.14;

        // The top face is the bright color lifted toward white; the end face sits between deep and bright.
        public static BlockFaces Faces(Color deep, Color bright) =>
            new BlockFaces { Top = Mix(bright, Colors.White, TopLift), Deep = deep,
                             Bright = bright, End = Mix(deep, bright, 0.35) };

        /// <summary>
        /// The deep color is the given color at 72% brightness, so a channel of 200 becomes 144
        /// (rounded and clamped by Channel).
        /// </summary>
        public static BlockFaces Faces(Color color) => Faces(Scale(color, 0.72), color);

        /// <summary>
        /// Places the camera above the target at the given tilt, far enough away that the
        /// target's width and its tilted depth and height both fit the view, with a small margin.
        /// </summary>
        public static void Aim(PerspectiveCamera camera, Point3D target, double width, double depth, double height,
                               double tilt, double aspect)
        {
            double theta = tilt * Math.PI / 180;
            double pitch = Math.Cos(theta);
            double lift = Math.Sin(theta);
            double halfTan = Math.Tan(camera.FieldOfView * Math.PI / 360);
            // WPF's FieldOfView is horizontal, so the vertical half-tangent is the horizontal one
            // divided by the aspect; aspect is floored at 0.1 to keep a zero or tiny height from
            // dividing by zero.
            double wide = halfTan / Math.Max(0.1, aspect);
            double byWidth = width / 2 / halfTan;
            // Depth is foreshortened by the cosine of the tilt while height shows in proportion to
            // its sine; both are measured against the vertical half-extent.
            double byDepth = (depth * pitch / 2 + height * lift) / wide;

            // Use whichever dimension needs the larger distance.
            double distance = Math.Max(byWidth, byDepth) * (1.04 + 0.24 * lift);
            camera.Position = new Point3D(target.X, target.Y + distance * pitch, target.Z + distance * lift);
            camera.LookDirection = new Vector3D(0, -pitch, -lift);
            // Up is perpendicular to the look direction so the camera basis stays orthogonal at
            // every tilt.
            camera.UpDirection = new Vector3D(0, lift, -pitch);
            // The near plane scales with distance to keep depth-buffer precision roughly constant;
            // the 0.01 floor keeps it positive.
            camera.NearPlaneDistance = Math.Max(0.01, distance / 200);
            camera.FarPlaneDistance = distance * 6 + depth + width;
        }

        // Points the camera at the target from a fixed distance at the given tilt.
        public static void Look(PerspectiveCamera camera, Point3D target, double distance, double tilt)
        {
            double theta = tilt * Math.PI / 180;
            double pitch = Math.Cos(theta);
            double lift = Math.Sin(theta);
            // Distance is floored so the camera never sits on the target, which would leave
            // Project with a zero depth.
            distance = Math.Max(0.01, distance);
            camera.Position = new Point3D(target.X, target.Y + distance * pitch, target.Z + distance * lift);
            camera.LookDirection = new Vector3D(0, -pitch, -lift);
            camera.UpDirection = new Vector3D(0, lift, -pitch);
            camera.NearPlaneDistance = Math.Max(0.01, distance / 200);
            camera.FarPlaneDistance = distance * 20;
        }

        /// <summary>
        /// Projects a world point through a PerspectiveCamera the way WPF does (FieldOfView is the
        /// horizontal angle): x, y in [-1, 1], y up.
        /// </summary>
        public static Point Project(PerspectiveCamera camera, Point3D point, double aspect)
        {
            Vector3D forward = camera.LookDirection, right;
            forward.Normalize();
            // Right is forward × up in WPF's right-handed space; the up vector is then rebuilt
            // from right and forward so the three axes are orthonormal even if UpDirection is not
            // exactly perpendicular.
            right = Vector3D.CrossProduct(forward, camera.UpDirection);
            right.Normalize();
            var up = Vector3D.CrossProduct(right, forward);
            var relative = point - camera.Position;
            // Points at or behind the camera are clamped to a tiny positive depth so the division
            // stays finite; their projection is then far off-screen rather than mirrored.
            double depth = Math.Max(1e-6, Vector3D.DotProduct(relative, forward));
            double half = Math.Tan(camera.FieldOfView * Math.PI / 360);
            return new Point(Vector3D.DotProduct(relative, right) / (depth * half),
                             Vector3D.DotProduct(relative, up) / (depth * half / Math.Max(0.01, aspect)));
        }

        /// <summary>
        /// Where a world point is on a view of the given size: (0,0) at the top-left corner, (w,h)
        /// at the bottom-right — the place a 2D overlay is drawn to sit on top of a 3D scene.
        /// </summary>
        public static Point ToScreen(PerspectiveCamera camera, Point3D point, Size view)
        {
            // Height is floored at 1 so a zero-height view still gives a finite aspect.
            var p = Project(camera, point, view.Width / Math.Max(1, view.Height));
            // Projected y is up while screen y is down, hence 1 - y; e.g. (0, 0) lands in the
            // view's center.
            return new Point((p.X + 1) / 2 * view.Width, (1 - p.Y) / 2 * view.Height);
        }

        /// <summary>
        /// Fits the camera to a cloud of points, each optionally padded by a rect in screen units,
        /// so the projected cloud spans the given share of the view horizontally (wide) and
        /// vertically (high). Returns the target and distance the camera ends up at.
        /// </summary>
        public static void Frame(PerspectiveCamera camera, double tilt, Size view,
                                 System.Collections.Generic.IList<Point3D> points,
                                 System.Collections.Generic.IList<Rect> pads,
                                 double wide, double high,
                                 out Point3D target, out double distance)
        {
            target = new Point3D(0, 0, 0);
            distance = 10;
            // With nothing to fit, or a view with no area, the camera falls back to a fixed look
            // at the origin from 10 units.
            if (points == null || points.Count == 0 || view.Width <= 0 || view.Height <= 0)
            {
                Look(camera, target, distance, tilt);
                return;
            }
            // The cloud's XZ bounds give the starting target and distance.
            double minX = double.MaxValue, maxX = double.MinValue, minZ = double.MaxValue, maxZ = double.MinValue;
            foreach (var point in points)
            {
                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
            }
            target = new Point3D((minX + maxX) / 2, 0, (minZ + maxZ) / 2);
            double aspect = view.Width / view.Height;
            double halfTan = Math.Tan(camera.FieldOfView * Math.PI / 360);
            // The starting span is at least 1 so a single point, or points sharing a coordinate,
            // still yield a positive distance.
            distance = Math.Max(1, Math.Max(maxX - minX, maxZ - minZ)) / halfTan;

            // Refine a few times: measure the projected box, recenter on it, rescale the distance.
            for (int i = 0; i < 12; i++)
            {
                Look(camera, target, distance, tilt);
                double left = double.MaxValue, right = double.MinValue;
                double bottom = double.MaxValue, top = double.MinValue;
                for (int i2 = 0; i2 < points.Count; i2++)
                {
                    var projected = Project(camera, points[i2], aspect);
                    left = Math.Min(left, projected.X); right = Math.Max(right, projected.X);
                    bottom = Math.Min(bottom, projected.Y); top = Math.Max(top, projected.Y);
                    // pads may be null or shorter than points; missing entries count as no
                    // padding.
                    var pad = pads == null || i2 >= pads.Count ? Rect.Empty : pads[i2];
                    if (!pad.IsEmpty)
                    {
                        // Pads are in screen units around the point; screen y points down.
                        left = Math.Min(left, projected.X + 2 * pad.Left / view.Width);
                        right = Math.Max(right, projected.X + 2 * pad.Right / view.Width);
                        top = Math.Max(top, projected.Y - 2 * pad.Top / view.Height);
                        bottom = Math.Min(bottom, projected.Y - 2 * pad.Bottom / view.Height);
                    }
                }
                // The camera's own axes.
                Vector3D forward = camera.LookDirection;
                forward.Normalize();
                Vector3D right2 = Vector3D.CrossProduct(forward, camera.UpDirection);
                right2.Normalize();
                Vector3D up = Vector3D.CrossProduct(right2, forward);
                // Recenter on the cloud's screen center.
                double recenterX = (left + right) / 2 * distance * Math.Tan(camera.FieldOfView * Math.PI / 360);
                // The vertical offset is divided by the aspect to undo the vertical stretch
                // Project applies.
                double recenterZ = (bottom + top) / 2 * distance * Math.Tan(camera.FieldOfView * Math.PI / 360) / aspect;
                target = target + right2 * recenterX + up * recenterZ;
                // Scale the distance by how far the cloud over- or under-fills the wanted share.
                double far = Math.Max((right - left) / 2 / wide, (top - bottom) / 2 / high);
                // Each pass changes distance by a factor between 0.6 and 1.6, so a bad first guess
                // cannot overshoot or collapse it; twelve passes let it settle.
                distance = distance * Math.Max(0.6, Math.Min(1.6, far));
            }
            Look(camera, target, distance, tilt);
        }

        // Cubic ease-in-out, clamped to [0, 1].
        public static double Ease(double t)
        {
            if (t <= 0) return 0; else if (t >= 1) return 1;
            // The halves meet at t = 0.5 with value 0.5 and matching slope; e.g. Ease(0.25) =
            // 0.0625.
            return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        /// <summary>
        /// Exponential approach toward 1 for the elapsed seconds; settle sets how quickly it
        /// converges, independent of the frame rate.
        /// </summary>
        public static double Step(double seconds, double settle = 0.18)
        {
            if (seconds <= 0) return 0; 
            else return 1 - Math.Exp(-seconds * 4 / Math.Max(0.01, settle));
        }

        /// <summary>
        /// part 0 gives from and 1 gives to; values outside that range extrapolate and are clamped
        /// per channel. Alpha is dropped and the result is opaque.
        /// </summary>
        public static Color Mix(Color from, Color to, double part)
            => Color.FromRgb(Channel(from.R + (to.R - from.R) * part), Channel(from.G + (to.G - from.G) * part),
                             Channel(from.B + (to.B - from.B) * part));

        public static Color Scale(Color color, double by)
            => Color.FromRgb(Channel(color.R * by), Channel(color.G * by), Channel(color.B * by));

        /// <summary>
        /// Frozen brushes cannot be changed afterward and can be shared across threads.
        /// </summary>
        public static SolidColorBrush Solid(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        static byte Channel(double value) => (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
    }
}
