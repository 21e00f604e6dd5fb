using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
	/// <summary>the race as blocks on a floor you tilt</summary>
	/// A car is one runner's mark: a flat block in the runner's own color,
	/// standing over its lane, reaching out along the road the way the
	/// classic one's bar did. The labels ride on ordinary elements over it.
	public sealed class Race3DView : Grid
	{
		/// <summary>the floor's tilt once the turn is done</summary>
		public const double FullTilt = 40;
		/// <summary>how long the change between the two views takes</summary>
		public static readonly TimeSpan SwitchTime = TimeSpan.FromMilliseconds(650);
		/// <summary>metres between two lanes</summary>
		private const double Lane = 0.62;
		/// <summary>a block's depth across its lane</summary>
		private const double BlockDepth = 0.44;
		/// <summary>a block's full height</summary>
		private const double BlockHeight = 0.2;

		/// <summary>the faces of rising and falling blocks</summary>
		private BlockFaces _up;
		private BlockFaces _down;
		/// <summary>whether the faces were chosen yet</summary>
		private bool _painted;

		#region Public API

		private readonly Painter _painter = new Painter { ClipToBounds = true, IsHitTestVisible = false };
		private readonly PerspectiveCamera _camera = new PerspectiveCamera { FieldOfView = 22 };
		private readonly Canvas _labels = new Canvas { IsHitTestVisible = false, ClipToBounds = true };
		private readonly Dictionary<RaceRunner, Car> _cars = new Dictionary<RaceRunner, Car>();
		private RaceViewModel _model;
		private bool _running;
		private DateTime _last = DateTime.UtcNow;
		private double _left;
		private double _right;
		private double _lanes = 1;

		public event EventHandler<RaceRunner> Chosen;
		/// <summary>how much of the flat view shows - 1 all of it, 0 none</summary>
		public event Action<double> Faded;

		public Race3DView()
		{
			Visibility = Visibility.Collapsed;
			// A transparent background makes empty areas take mouse clicks. The painter and labels
			// don't hit-test.
			Background = Brushes.Transparent;
			ClipToBounds = true;
			_painter.Paint = Paint;
			Children.Add(_painter);
			Children.Add(_labels);
			MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
			{
				// Either a single click on release or a double click on press picks a runner,
				// never both.
				if(GuiEnvironment.IntegrationSupportSingleClick)
					Pick(e);
			};
			MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e)
			{
				if(2 == e.ClickCount && !GuiEnvironment.IntegrationSupportSingleClick)
					Pick(e);
			};
			Unloaded += delegate(object s, RoutedEventArgs e) { Stop(); };
			Loaded += delegate(object s, RoutedEventArgs e)
			{
				// Resumes when it is wanted or stopped part way through a turn.
				if(_wanted || 0 < _progress)
					Start();
			};
		}


		#region Public showing

		private bool _wanted;
		private double _progress;
		public bool Wanted { get { return _wanted; } }
		public double Progress { get { return _progress; } }

		/// <summary>points the view at a model</summary>
		public void Attach(RaceViewModel model)
		{
			if(model == _model)
				return;
			if(_model != null)
				_model.Runners.CollectionChanged -= RunnersChanged;
			_model = model;
			if(_model != null)
				_model.Runners.CollectionChanged += RunnersChanged;
			// A new model starts from scratch: cars removed and the camera and road reframed.
			Clear();
		}
		/// <summary>turn toward the 3D view or back to the flat one; atOnce jumps with no motion at all</summary>
		public void Show(bool on, bool atOnce = false)
		{
			_wanted = on;
			if(atOnce)
			{
				_progress = on ? 1 : 0;
				Visibility = on ? Visibility.Visible : Visibility.Collapsed;
				// Jumping on hides the flat view completely (0). Jumping off shows it fully (1).
				if(Faded != null)
					Faded(on ? 0 : 1);
				if(on)
					Start();
				else
					Stop();
				return;
			}
			if(on)
				Visibility = Visibility.Visible;
			Start();
		}

		/// <summary>a side's block faces - from the theme's bar gradient, else its flat color, else a default green or red</summary>
		public static BlockFaces Faces(System.Windows.ResourceDictionary theme, bool up)
			{ return Faces(delegate(string key) { return theme == null ? null : theme[key]; }, up); }
		private static BlockFaces Faces(System.Func<string, object> find, bool up)
		{
			System.Windows.Media.LinearGradientBrush roof = find(up ? "WinBar" : "LoseBar") as System.Windows.Media.LinearGradientBrush;
			// Needs at least two stops. The first and last give the face's two ends.
			if(roof != null && 2 <= roof.GradientStops.Count)
				return Blocks3D.Faces(roof.GradientStops[0].Color, roof.GradientStops[roof.GradientStops.Count - 1].Color);
			System.Windows.Media.SolidColorBrush flat = find(up ? "Win" : "Lose") as System.Windows.Media.SolidColorBrush;
			return Blocks3D.Faces(flat == null ? (up ? System.Windows.Media.Color.FromRgb(34, 197, 94) : System.Windows.Media.Color.FromRgb(239, 68, 68)) : flat.Color);
		}
		#endregion

		public void Repaint()
		{
			_up = Faces(TryFindResource, true);
			_down = Faces(TryFindResource, false);
			_painted = true;
			foreach(Car car in _cars.Values)
				Dress(car, true);
			// Makes Road fetch the floor brushes again. The version bump forces the next repaint.
			_floorBrushes = false;
			_version++;
		}

		private void Start()
		{
			// Only runs once loaded. The Loaded handler starts it later if it is still wanted.
			if(_running || !IsLoaded)
				return;
			_running = true;
			_last = DateTime.UtcNow;
			CompositionTarget.Rendering += Frame;
		}

		private void Stop()
		{
			if(!_running)
				return;
			_running = false;
			CompositionTarget.Rendering -= Frame;
		}

		private void Frame(object sender, EventArgs e)
		{
			// No work is done while the view is unseen. The frame time is capped, so the turn
			// resumes smoothly.
			if(AlertV2.UnseenHold.IsUnseen(this))
				return;
			var now = DateTime.UtcNow;
			// Caps the frame time at a tenth of a second, so a stalled or hidden stretch doesn't
			// jump the turn. At 650 ms one capped frame moves the progress by at most about 0.154.
			var seconds = Math.Min(0.1, (now - _last).TotalSeconds);
			_last = now;
			var from = _progress;
			var step = seconds / SwitchTime.TotalSeconds;
			// Progress moves toward 1 or 0 and stays within those two.
			_progress = _wanted ? Math.Min(1, _progress + step) : Math.Max(0, _progress - step);
			if(from != _progress && Faded != null)
				Faded(FlatShown(_progress));
			if(_model != null && 0 < ActualWidth && 0 < ActualHeight)
				Draw(seconds);
			// Once fully back in the flat view, this hides itself, reports the flat view as fully
			// shown, and stops the frames.
			if(!_wanted && 0 == _progress)
			{
				Visibility = Visibility.Collapsed;
				if(Faded != null)
					Faded(1);
				Stop();
			}
		}
		#endregion

		#region The turn

		/// <summary>how much to show the flat view at a turn's progress - it fades
		/// out early, so it reads as taken over instead of cut</summary>
		public static double FlatShown(double progress)
		{
			return Math.Max(0, 1 - progress * 3);
		}

		/// <summary>the tilt at a turn's progress - the same ease both ways</summary>
		public static double TiltAt(double progress)
		{
			return FullTilt * Blocks3D.Ease(progress);
		}

		public const double FillWide = 0.88;
		public const double FillHigh = 0.86;

		/// <summary>width from the start to the biggest move</summary>
		public const double Span = 8;
		/// <summary>the road's width this frame, eased toward its target</summary>
		private double _span;
		private bool _framed;
		private Point3D _target;
		private double _distance;
		#region Coming to a stop

		/// <summary>a block's length from a move's percent - zero where there is none</summary>
		public static double Length(double move, double biggest, double span = Span)
		{
			// Also catches a biggest move of zero or NaN, so there is no division by zero.
			if(!(biggest > 0) || double.IsNaN(move))
				return 0;
			// The length is proportional, capped at the span. For example, a move of 3 with a
			// biggest of 6 and a span of 8 gives 4.
			return Math.Min(1, Math.Abs(move) / biggest) * span;
		}
		#endregion

		public const double TagFontBand = 0.5;
		/// <summary>the tag's text size at a lane's pitch - two fifths of it, clamped</summary>
		public static double TagFont(double pitch)
		{
			// For example, a 30 px pitch gives 12, and 10 px gives 4, clamped up to 8.5. The
			// result never goes past 20.
			return Math.Max(8.5, Math.Min(20, pitch * 0.4));
		}

		/// <summary>the font a tag keeps this frame - the kept size holds until the
		/// wanted one moves past the band, so the text doesn't shimmer</summary>
		public static double KeptTagFont(double kept, double wanted)
		{
			// With a band of 0.5, a kept 12 stays when 12.4 is wanted and switches when 12.6 is.
			// NaN, a car's starting font, always takes the wanted size.
			return double.IsNaN(kept) || TagFontBand < Math.Abs(wanted - kept) ? wanted : kept;
		}

		/// <summary>a tag's place from its end's screen point, dead level across - to the left
		/// when the bar runs off that way, to its right otherwise</summary>
		public static Rect TagAt(Point tip, Size size, bool left, double gap = 6)
		{
			var x = left ? tip.X - gap - size.Width : tip.X + gap;
			return new Rect(x, tip.Y - size.Height / 2, size.Width, size.Height);
		}
		#endregion

		#region The floor

		/// <summary>where the floor's surfaces are last drawn, in its own coordinates</summary>
		private double _west;
		private double _east;
		private double _depth;
		private double _finishAt = double.NaN;
		private bool _floorBrushes;
		private Brush _roadInk;
		private Brush _lineInk;
		private Brush _startInk;
		private Brush _finishInk;
		private Size _view;

		/// <summary>the state last painted, so a frame that changes nothing skips the repaint</summary>
		private double[] _drawn;
		private int _version;

		private void Draw(double seconds)
		{
			double blend = Blocks3D.Step(seconds, 0.22);
			double post = Blocks3D.Ease(_progress);
			Sync();
			bool forward = _model.Settings != null && _model.Settings.ForwardOnly;
			var leftmost = 0.0;
			var rightmost = 0.0;
			foreach(var runner in _model.Runners)
			{
				double move = Move(runner, forward);
				if(!forward && runner.LeftVisible == Visibility.Visible)
					leftmost = Math.Max(leftmost, move);
				else
					rightmost = Math.Max(rightmost, move);
			}
			var outer = Math.Max(leftmost, rightmost);
			// At least one lane, and enough for every runner even before the lane list catches up.
			var lane = Math.Max(1, Math.Max(_model.Lanes.Count, _model.Runners.Count));
			// A fresh start (lanes at 1 and both reaches at zero, as Clear leaves them) jumps
			// straight to the targets instead of easing up from nothing.
			bool first = _lanes <= 1 && 0 == _left && 0 == _right;
			_lanes = first ? lane : _lanes + (lane - _lanes) * blend;
			// The combined reach of both sides in units of the larger one. For example, left 4 and
			// right 2 gives 1.5, so the span is divided by 1.5 and the two bars together fit the
			// road.
			var widest = outer > 0 ? (leftmost + rightmost) / outer : 1;
			var target = SpanFor(_lanes, ActualWidth / Math.Max(1, ActualHeight)) / Math.Max(1, widest);
			// the span rides the same blend as the bars, so the road doesn't snap wider
			_span = first || _span <= 0 ? target : _span + (target - _span) * blend;
			var reachLeft = Length(leftmost, outer, _span);
			var right = Length(rightmost, outer, _span);
			_left = first ? reachLeft : _left + (reachLeft - _left) * blend;
			_right = first ? right : _right + (right - _right) * blend;
			// The road only reaches west past the start when some runner is shown on the left.
			// Otherwise it keeps a small 0.2 margin.
			var west = !forward && _model.Runners.Any(delegate(RaceRunner r) { return r.LeftVisible == System.Windows.Visibility.Visible; }) ? -Math.Max(0.5, _left) - BlockHeight : -0.2;
			var east = Math.Max(0.5, _right) + BlockHeight;
			var depth = _lanes * Lane;
			Road(west, east, depth);
			// framed over the road's corners and every car's tip and label
			var corners = new List<Point3D> { new Point3D(west, 0, 0), new Point3D(east, 0, 0), new Point3D(west, 0, depth), new Point3D(east, 0, depth) };
			var panels = new List<Rect> { Rect.Empty, Rect.Empty, Rect.Empty, Rect.Empty };
			// every car's own state rides one blend across the changes too
			for(var i = 0; i < _model.Runners.Count; i++)
			{
				var runner = _model.Runners[i];
				Car car;
				if(_cars.TryGetValue(runner, out car))
				{
					bool left = !forward && runner.LeftVisible == System.Windows.Visibility.Visible;
					if(left != car.Left)
					{
						car.Left = left;
						Dress(car, false);
					}
					var reaches = Length(Move(runner, forward), outer, _span);
					// A negative lane marks a new car. It is placed in its lane at once and grows
					// from zero length instead of sliding in from lane zero.
					if(car.Lane < 0)
					{
						car.Lane = i;
						car.Length = 0;
					}
					car.Lane += (i - car.Lane) * blend;
					car.Length += (reaches - car.Length) * blend;
					var risen = runner.Leaving ? 0.0 : 1.0;
					car.Rise += (risen - car.Rise) * blend;
					// The height follows the eased turn but never drops below 2%. At progress 0 a
					// risen block stands 0.2 × 0.02 = 0.004 tall, so it still has something to
					// draw.
					car.Tall = BlockHeight * Math.Max(0.02, post) * car.Rise;
					// The bar keeps a sliver of width even at zero length, which is above the
					// 0.0001 cut in Paint, so it still shows rising out of the road.
					var span = Math.Max(0.001, car.Length);
					car.X0 = left ? -span : 0;
					car.X1 = left ? 0 : span;
					// Centres the block across its lane: (0.62 - 0.44) / 2 = 0.09 on each side.
					car.Z = car.Lane * Lane + 0.09;
					// The tip sits half a lane in (0.31) and half the block's height up.
					car.Tip = new Point3D(left ? -car.Length : car.Length, car.Tall / 2, car.Lane * Lane + 0.31);
					var size = car.Label.DesiredSize;
					corners.Add(car.Tip);
					panels.Add(TagAt(new Point(), size, left));
				}
			}
			var angle = TiltAt(_progress);
			// the camera eases toward the new frame
			Blocks3D.Frame(_camera, angle, new Size(ActualWidth, ActualHeight), corners, panels, FillWide, FillHigh, out var framed, out var distance);
			if(!_framed)
			{
				_target = framed;
				_distance = distance;
				_framed = true;
			}
			else
			{
				_target = new Point3D(_target.X + (framed.X - _target.X) * blend, _target.Y + (framed.Y - _target.Y) * blend, _target.Z + (framed.Z - _target.Z) * blend);
				_distance += (distance - _distance) * blend;
			}
			Blocks3D.Look(_camera, _target, _distance, angle);
			foreach(var car in _cars.Values)
				Place(car);
			if(Moved())
				_painter.InvalidateVisual();
		}

		private bool Moved()
		{
			var state = new List<double>();
			state.Add(ActualWidth);
			state.Add(ActualHeight);
			state.Add(_camera.Position.X);
			state.Add(_camera.Position.Y);
			state.Add(_camera.Position.Z);
			state.Add(_camera.LookDirection.Y);
			state.Add(_camera.LookDirection.Z);
			state.Add(_west);
			state.Add(_east);
			state.Add(_depth);
			// NaN never compares equal, so an unset finish line would count as a change every
			// frame. The sentinel keeps it steady.
			state.Add(double.IsNaN(_finishAt) ? -1000000000 : _finishAt);
			state.Add(_version);
			foreach(var car in DrawOrder())
			{
				state.Add(car.X0);
				state.Add(car.X1);
				state.Add(car.Z);
				state.Add(car.Tall);
				state.Add(car.Left ? 1 : 0);
			}
			// A car added or removed changes the state's length, which always forces a repaint.
			var changed = _drawn == null || _drawn.Length != state.Count;
			for(var i = 0; !changed && i < state.Count; i++)
				changed = !(Math.Abs(state[i] - _drawn[i]) < 0.00001);
			_drawn = state.ToArray();
			return changed;
		}
		#endregion

		public static double SpanFor(double lanes, double aspect)
		{
			// The road's depth as seen at full tilt. For example, 5 lanes give 5 × 0.62 × cos 40°
			// ≈ 2.37.
			var depth = Math.Max(1, lanes) * Lane * Math.Cos(FullTilt * Math.PI / 180);
			// The width follows the view's shape. Aspect 2 with depth 2.37 gives about 3.7, and
			// the result is clamped to between 2.5 and 60.
			return Math.Max(2.5, Math.Min(60, Math.Max(0.3, aspect) * depth * 0.78));
		}

		private static double Move(RaceRunner runner, bool forward)
		{
			// forward-only races count only how far a runner got; otherwise the move's size either way
			return forward ? Math.Max(0, runner.Extent) : Math.Abs(runner.Delta);
		}

		#region Drawing

		private void Road(double west, double east, double depth)
		{
			_west = west;
			_east = east;
			_depth = depth;
			// The finish line sits 0.06 inside whichever end of the road is shown. With neither
			// end shown there is no finish line.
			_finishAt = _model.FinishLeft == Visibility.Visible ? west + 0.06 : _model.FinishRight == Visibility.Visible ? east - 0.06 : double.NaN;
			if(_floorBrushes)
				return;
			_floorBrushes = true;
			_roadInk = Find("Road", Color.FromRgb(15, 21, 28));
			_lineInk = Find("Line", Color.FromRgb(21, 28, 36));
			_startInk = Find("Muted", Color.FromRgb(139, 152, 165));
			_finishInk = Find("Finish", Color.FromRgb(61, 76, 90));
			_version++;
		}

		private IEnumerable<Car> DrawOrder()
		{
			// the cars farthest from the camera along the lanes come first
			return _cars.Values.OrderByDescending(delegate(Car c) { return Math.Abs(c.Z + BlockDepth / 2 - _camera.Position.Z); });
		}

		/// <summary>the cars from the horizon's end to the camera's - the order they painted in</summary>
		public IReadOnlyList<RaceRunner> DrawnFarToNear()
		{
			return DrawOrder().Select(delegate(Car c) { return c.Runner; }).ToList();
		}

		private void Paint(DrawingContext dc)
		{
			var view = new Size(ActualWidth, ActualHeight);
			_view = view;
			// The hit shapes are rebuilt by Fill on every paint. If the paint returns early, no
			// block can be picked until the next one.
			foreach (var car in _cars.Values)
				car.Shape.Clear();
			if(_model == null || !_floorBrushes || view.Width <= 0 || view.Height <= 0 || _east <= _west)
				return;
			Fill(dc, _roadInk, null, P(_west, 0, _depth), P(_east, 0, _depth), P(_east, 0, 0), P(_west, 0, 0));
			// the lane lines at the seams
			var seams = (int)Math.Round(_depth / Lane);
			for (var i = 1; i < seams; i++)
				Fill(dc, _lineInk, null, P(_west, 0.001, i * Lane + 0.008), P(_east, 0.001, i * Lane + 0.008),
					P(_east, 0.001, i * Lane - 0.008), P(_west, 0.001, i * Lane - 0.008));
			// the start line
			Fill(dc, _startInk, null, P(-0.025, 0.003, _depth + 0.05), P(0.025, 0.003, _depth + 0.05), P(0.025, 0.003, -0.05), P(-0.025, 0.003, -0.05));
			// the finish line, a checker four columns across and fifty along
			if(!double.IsNaN(_finishAt))
			{
				var geometry = new StreamGeometry();
				using(var g = geometry.Open())
				{
					var x = _finishAt - 0.06;
					var width = 0.03;
					// The checker spans 0.12 centred on the finish, in 0.03-wide columns. Each
					// square runs a fiftieth of the road's depth.
					var run = _depth / 50;
					for(var c = 0; c < 4; c++)
						for(var s = 0; s < 50; s++)
							if(c % 2 == s % 2)
								Figure(g, P(x + c * width, 0.002, (s + 1) * run), P(x + (c + 1) * width, 0.002, (s + 1) * run),
									P(x + (c + 1) * width, 0.002, s * run), P(x + c * width, 0.002, s * run));
				}
				geometry.Freeze();
				dc.DrawGeometry(_finishInk, null, geometry);
			}
			// far to near, each block's faces that look toward the camera
			var position = _camera.Position;
			var ordered = DrawOrder();
			foreach(var car in ordered)
			{
				if((car.X1 - car.X0) < 0.0001 || car.Tall <= 0)
					continue;
				var face = car.Left ? _down : _up;
				var x0 = car.X0;
				var x1 = car.X1;
				var high = car.Tall;
				var near = car.Z;
				var far = car.Z + BlockDepth;
				// the gradient runs from the bar's root at the start line to its end
				var middle = (near + far) / 2;
				var deep = car.Left ? x1 : x0;
				var bright = car.Left ? x0 : x1;
				// Only faces turned toward the camera are drawn: the near face when the camera is
				// in front of it, and the end faces by which side of the block the camera stands
				// on.
				if(position.Z < near)
					// the near face
					Fill(dc, Blocks3D.Solid(face.Deep), car, P(x1, 0, near), P(x0, 0, near), P(x0, high, near), P(x1, high, near));
				if(position.X > x1)
					Fill(dc, Blocks3D.Solid(face.End), car, P(x1, 0, far), P(x1, 0, near), P(x1, high, near), P(x1, high, far));
				if(position.X < x0)
					Fill(dc, Blocks3D.Solid(face.End), car, P(x0, 0, near), P(x0, 0, far), P(x0, high, far), P(x0, high, near));
				if(position.Y > high)
					Fill(dc, Along(Blocks3D.Mix(face.Deep, face.Top, 0.6), face.Top, P(deep, high, middle), P(bright, high, middle)),
						car, P(x0, high, far), P(x1, high, far), P(x1, high, near), P(x0, high, near));
				if(position.Z > far)
					Fill(dc, Along(face.Deep, face.Bright, P(deep, high / 2, far), P(bright, high / 2, far)), car, P(x0, 0, far), P(x1, 0, far), P(x1, high, far), P(x0, high, far));
			}
		}

		private Point S(Point3D point)
		{
			return Blocks3D.ToScreen(_camera, point, _view);
		}

		private static Point3D P(double x, double y, double z)
		{
			return new Point3D(x, y, z);
		}

		private void Figure(StreamGeometryContext g, params Point3D[] corners)
		{
			g.BeginFigure(S(corners[0]), true, true);
			for(var i = 1; i < corners.Length; i++)
				g.LineTo(S(corners[i]), false, false);
		}

		private void Fill(DrawingContext dc, Brush brush, Car car, params Point3D[] corners)
		{
			var geometry = new StreamGeometry();
			using(var g = geometry.Open())
				Figure(g, corners);
			geometry.Freeze();
			Pen pen = null;
			if(car != null)
			{
				pen = new Pen(brush, 0.6) { LineJoin = PenLineJoin.Round };
				pen.Freeze();
				car.Shape.Add(corners.Select(S).ToArray());
			}
			dc.DrawGeometry(brush, pen, geometry);
		}

		/// <summary>a face's light, falling one way down its length - a solid color
		/// where the two ends meet on screen</summary>
		private Brush Along(Color from, Color to, Point3D start, Point3D end)
		{
			var a = S(start);
			var b = S(end);
			// Under half a pixel apart, a gradient has no direction, so a solid color is used
			// instead.
			if((a - b).Length < 0.5)
				return Blocks3D.Solid(to);
			var gradient = new LinearGradientBrush(from, to, a, b) { MappingMode = BrushMappingMode.Absolute };
			gradient.Freeze();
			return gradient;
		}

		public static bool Inside(IList<Point> shape, Point point)
		{
			bool inside = false;
			// Even-odd ray test: each edge crossed to the right of the point flips the result.
			for(int i = 0, j = shape.Count - 1; i < shape.Count; j = i++)
				if((shape[i].Y > point.Y) != (shape[j].Y > point.Y) && (point.X < (shape[j].X - shape[i].X) * (point.Y - shape[i].Y) / (shape[j].Y - shape[i].Y) + shape[i].X))
					inside = !inside;
			return inside;
		}

		private Brush Find(string key, Color fallback)
		{
			return (TryFindResource(key) as Brush) ?? Blocks3D.Solid(fallback);
		}
		#endregion

		#region Cars

		private void RunnersChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// Only a reset clears all cars. Other changes are picked up by Sync on the next frame.
			if(System.Collections.Specialized.NotifyCollectionChangedAction.Reset == e.Action)
				Clear();
		}

		private void Clear()
		{
			foreach(var car in _cars.Values.ToList())
				Remove(car);
			_left = _right = 0;
			_lanes = 1;
			_framed = false;
			_floorBrushes = false;
			_version++;
		}

		private void Sync()
		{
			foreach(var car in _cars.Values)
				car.Seen = false;
			foreach(var runner in _model.Runners)
			{
				Car car;
				if(_cars.TryGetValue(runner, out car))
					car.Seen = true;
				else
				{
					car = new Car { Runner = runner, Seen = true, Left = runner.LeftVisible == Visibility.Visible };
					Dress(car, false);
					Label(car);
					_cars[runner] = car;
				}
			}
			foreach(var car in _cars.Values.Where(delegate(Car c) { return !c.Seen; }).ToList())
				Remove(car);
		}

		private void Remove(Car car)
		{
			if(car.Label != null)
				_labels.Children.Remove(car.Label);
			_cars.Remove(car.Runner);
		}

		/// <summary>the color a car wears - its move's text follows its side</summary>
		private void Dress(Car car, bool repaint)
		{
			// The faces are chosen on first use. Repaint sets the painted flag before it dresses
			// cars, so this doesn't recurse.
			if(!_painted)
				Repaint();
			if(car.Delta != null)
				car.Delta.SetResourceReference(TextBlock.ForegroundProperty, car.Left ? "Lose" : "Win");
		}

		/// <summary>a lane's label - its symbol in ink, its move in its side's color, on a chip</summary>
		private void Label(Car car)
		{
			car.Symbol = new TextBlock { FontWeight = FontWeights.Bold, FontSize = 12.5, Margin = new Thickness(0, 0, 6, 0) };
			car.Symbol.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
			car.Delta = new TextBlock { FontWeight = FontWeights.SemiBold, FontSize = 12 };
			car.Delta.SetResourceReference(TextBlock.ForegroundProperty, car.Left ? "Lose" : "Win");
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(car.Symbol);
			panel.Children.Add(car.Delta);
			car.Label = new Border { Child = panel, CornerRadius = new CornerRadius(5), Padding = new Thickness(6, 1, 6, 2), BorderThickness = new Thickness(1) };
			car.Label.SetResourceReference(Border.BackgroundProperty, "Chip");
			car.Label.SetResourceReference(Border.BorderBrushProperty, "ChipLine");
			_labels.Children.Add(car.Label);
		}

		private void Place(Car car)
		{
			car.Symbol.Text = car.Runner.Symbol;
			car.Delta.Text = car.Runner.DeltaText;
			// Labels stay hidden until progress 0.3 and are fully shown at 0.7. At 0.5 they are
			// half opaque, scaled further by how far the car has risen.
			car.Label.Opacity = Math.Max(0, Math.Min(1, (_progress - 0.3) / 0.4)) * car.Rise;
			var size = new Size(ActualWidth, ActualHeight);
			var point = Blocks3D.ToScreen(_camera, car.Tip, size);
			// the tag takes its text's size from the lane's pitch on screen at the car's end
			var ahead = Blocks3D.ToScreen(_camera, new Point3D(car.Tip.X, 0, car.Tip.Z - 0.31), size);
			var behind = Blocks3D.ToScreen(_camera, new Point3D(car.Tip.X, 0, car.Tip.Z + 0.31), size);
			var font = car.Font = KeptTagFont(car.Font, TagFont(Math.Abs(behind.Y - ahead.Y)));
			car.Symbol.FontSize = font;
			car.Delta.FontSize = font * 0.94;
			car.Symbol.Margin = new Thickness(0, 0, font * 0.45, 0);
			car.Label.Padding = new Thickness(font * 0.45, 0, font * 0.45, 1);
			// measured right away, so the placement uses the label's current size
			car.Label.Visibility = Visibility.Visible;
			// Measured here because DesiredSize would otherwise lag a layout pass behind the font
			// just set.
			car.Label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
			var panel = TagAt(point, car.Label.DesiredSize, car.Left);
			Canvas.SetLeft(car.Label, Math.Round(panel.X));
			Canvas.SetTop(car.Label, Math.Round(panel.Y));
		}
		#endregion

		#region The picking pass

		/// <summary>where each label sits, in the view's own pixels</summary>
		public IReadOnlyDictionary<RaceRunner, Rect> Tags()
		{
			return _cars.Values.ToDictionary(delegate(Car c) { return c.Runner; }, delegate(Car c)
				{ return new Rect(Canvas.GetLeft(c.Label), Canvas.GetTop(c.Label), c.Label.DesiredSize.Width, c.Label.DesiredSize.Height); });
		}

		/// <summary>where each end stands on screen</summary>
		public IReadOnlyDictionary<RaceRunner, Point> Tips()
		{
			var size = new Size(ActualWidth, ActualHeight);
			return _cars.Values.ToDictionary(delegate(Car c) { return c.Runner; }, delegate(Car c) { return Blocks3D.ToScreen(_camera, c.Tip, size); });
		}

		/// <summary>where the middle of each block's top stands on screen</summary>
		public IReadOnlyDictionary<RaceRunner, Point> Middles()
		{
			var size = new Size(ActualWidth, ActualHeight);
			// Half the block's depth (0.44 / 2) in from its near edge.
			return _cars.Values.ToDictionary(delegate(Car c) { return c.Runner; }, delegate(Car c) { return Blocks3D.ToScreen(_camera, new Point3D((c.X0 + c.X1) / 2, c.Tall, c.Z + 0.22), size); });
		}

		private void Pick(MouseButtonEventArgs e)
		{
			var runner = RunnerAt(e.GetPosition(this));
			if(runner != null && Chosen != null)
				Chosen(this, runner);
		}

		public RaceRunner RunnerAt(Point point)
		{
			// Labels take precedence over blocks. Only those at least half opaque count, so fading
			// labels don't catch clicks.
			foreach(var car in _cars.Values)
				if(Visibility.Visible == car.Label.Visibility && car.Label.Opacity >= 0.5 &&
					(new Rect(Canvas.GetLeft(car.Label), Canvas.GetTop(car.Label), car.Label.DesiredSize.Width, car.Label.DesiredSize.Height)).Contains(point))
					return car.Runner;
			// Blocks are tested nearest first, the reverse of the paint order, so the one drawn on
			// top wins.
			foreach(var car in DrawOrder().Reverse())
				foreach(var shape in car.Shape)
					if(Inside(shape, point))
						return car.Runner;
			return null;
		}
		#endregion

		private sealed class Car
		{
			public RaceRunner Runner;
			public bool Left;
			public double Length;
			public double Rise;
			public double Tall;
			/// <summary>the bar's two ends - a zero-length one rising out of the road</summary>
			public double X0;
			public double X1;
			public double Z;
			public double Lane = -1;
			public Point3D Tip;
			public Border Label;
			public TextBlock Symbol;
			public TextBlock Delta;
			public double Font = double.NaN;
			public bool Seen;
			public readonly List<Point[]> Shape = new List<Point[]>();
		}

		private sealed class Painter : FrameworkElement
		{
			public Action<DrawingContext> Paint;
			protected override void OnRender(DrawingContext dc)
			{
				if(Paint != null)
					Paint(dc);
			}
		}

	}
}
