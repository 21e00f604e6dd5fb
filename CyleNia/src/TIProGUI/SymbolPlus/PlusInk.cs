using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using CyleNia.TIProGUI.TopListV2;

namespace CyleNia.TIProGUI.SymbolPlus
{
	/// <summary>Picks a readable gain, loss or plain text brush for a tile background. Returning null keeps the default foreground.</summary>
	public static class PlusInk
	{
		/// <summary>The inherited tile background the text sits on.</summary>
		public static readonly DependencyProperty BackdropProperty =
			DependencyProperty.RegisterAttached("Backdrop", typeof(Brush), typeof(PlusInk), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));
		public static readonly DependencyProperty GainProperty =
			DependencyProperty.RegisterAttached("Gain", typeof(Brush), typeof(PlusInk), new PropertyMetadata(null));
		public static readonly DependencyProperty LossProperty =
			DependencyProperty.RegisterAttached("Loss", typeof(Brush), typeof(PlusInk), new PropertyMetadata(null));
		public static readonly DependencyProperty PlainProperty =
			DependencyProperty.RegisterAttached("Plain", typeof(Brush), typeof(PlusInk), new PropertyMetadata(null));
		public static readonly DependencyProperty SurfaceProperty =
			DependencyProperty.RegisterAttached("Surface", typeof(Brush), typeof(PlusInk), new PropertyMetadata(null));

		/// <summary>
		/// Below 3:1 a color counts as unreadable and gets adjusted; once adjusted it must reach
		/// Reads, 4.5:1.
		/// </summary>
		public const double Unreadable = 3.0;
		public const double Reads = 4.5;
		public const double PlainReads = 3.0;
		private const int Steps = 40;
		/// <summary>Frozen brushes made for adjusted colors.</summary>
		private static readonly Dictionary<Color, SolidColorBrush> Made = new Dictionary<Color, SolidColorBrush>();

		public static Brush GetBackdrop(DependencyObject element) { return (Brush)element.GetValue(BackdropProperty); }
		public static Brush GetGain(DependencyObject element) { return (Brush)element.GetValue(GainProperty); }
		public static Brush GetLoss(DependencyObject element) { return (Brush)element.GetValue(LossProperty); }
		public static Brush GetPlain(DependencyObject element) { return (Brush)element.GetValue(PlainProperty); }
		public static Brush GetSurface(DependencyObject element) { return (Brush)element.GetValue(SurfaceProperty); }
		public static void SetBackdrop(DependencyObject element, Brush value) { element.SetValue(BackdropProperty, value); }
		public static void SetGain(DependencyObject element, Brush value) { element.SetValue(GainProperty, value); }
		public static void SetLoss(DependencyObject element, Brush value) { element.SetValue(LossProperty, value); }
		public static void SetPlain(DependencyObject element, Brush value) { element.SetValue(PlainProperty, value); }
		public static void SetSurface(DependencyObject element, Brush value) { element.SetValue(SurfaceProperty, value); }

		/// <summary>One sRGB channel in linear light, for the WCAG 2.x relative luminance.</summary>
		private static double Linear(byte channel)
		{
			double c = channel / 255.0;
			// 0.03928 is the WCAG 2.x threshold; for example a channel of 255 gives 1.0 and 0
			// gives 0.
			return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
		}

		public static double Luminance(Color c) { return 0.2126 * Linear(c.R) + 0.7152 * Linear(c.G) + 0.0722 * Linear(c.B); }

		/// <summary>WCAG 2.x contrast: Unreadable is below 3:1, real text means 4.5:1.</summary>
		public static double Contrast(Color a, Color b)
		{
			double hi = Luminance(a), lo = Luminance(b);
			// The result runs from 1 for identical colors up to 21 for black against white.
			return (Math.Max(hi, lo) + 0.05) / (Math.Min(hi, lo) + 0.05);
		}

		/// <summary>One translucent brush over one opaque one.</summary>
		public static Color Over(Color top, Color under)
		{
			// Alpha scales the top color; at A=128 roughly half of each channel comes from each
			// side. The result is opaque.
			double alpha = top.A / 255.0;
			return Color.FromRgb(
				(byte)Math.Round(under.R * (1 - alpha) + top.R * alpha),
				(byte)Math.Round(under.G * (1 - alpha) + top.G * alpha),
				(byte)Math.Round(under.B * (1 - alpha) + top.B * alpha));
		}

		/// <summary>Moves a color the fraction t of the way toward another, keeping its alpha.</summary>
		private static Color Mix(Color from, Color to, double t)
		{
			return Color.FromArgb(from.A, (byte)Math.Round(from.R + (to.R - from.R) * t),
				(byte)Math.Round(from.G + (to.G - from.G) * t), (byte)Math.Round(from.B + (to.B - from.B) * t));
		}

		/// <summary>The nearest same-hue color, moved toward black or white, that reads against the background.</summary>
		public static Color Readable(Color preferred, Color background)
		{
			// A color already at 3:1 is kept unchanged, even though a newly adjusted one must
			// reach 4.5:1.
			if (Contrast(preferred, background) >= Unreadable) return preferred;
			bool found = false;
			double bestT = double.MaxValue;
			Color best = preferred;
			foreach (Color target in new[] { Colors.Black, Colors.White })
			{
				// Steps of 1/40 try 2.5%, 5% and so on up to pure black or white, and each
				// direction stops at its first hit.
				for (int step = 1; step <= Steps; step++)
				{
					double t = step / (double)Steps;
					Color candidate = Mix(preferred, target, t);
					if (Contrast(candidate, background) >= Reads)
					{
						// Of the two directions the smaller move wins, so the hue changes as
						// little as possible.
						if (t < bestT) { bestT = t; best = candidate; found = true; }
						break;
					}
				}
			}
			if (found) return best;
			// Neither direction got there before full strength, so compare the extremes and take the stronger.
			return Contrast(Colors.Black, background) >= Contrast(Colors.White, background) ? Colors.Black : Colors.White;
		}

		/// <summary>Brushes repeat across refreshes; frozen solids are cheap to keep.</summary>
		internal static SolidColorBrush BrushOf(Color color)
		{
			lock (Made)
			{
				SolidColorBrush made;
				if (!Made.TryGetValue(color, out made))
				{
					// The palette is fixed, so this bounds a run over arbitrary colors.
					if (Made.Count > 256) Made.Clear();
					made = new SolidColorBrush(color);
					// Frozen brushes can be shared across threads and do not track changes.
					made.Freeze();
					Made[color] = made;
				}
				return made;
			}
		}

		public static Brush For(ChangeDirection direction, Brush backdrop, Brush gain, Brush loss, Brush plain, Brush surface)
		{
			bool unreadable = direction != ChangeDirection.Up && direction != ChangeDirection.Down;
			Brush preferred = direction == ChangeDirection.Down ? loss
				: direction == ChangeDirection.Up ? gain
				: plain;
			var brush = preferred as SolidColorBrush;
			var tile = backdrop as SolidColorBrush;
			// Gradients and other brushes cannot be measured, so they pass through unchanged.
			if (brush == null || tile == null) return preferred;
			Color background = tile.Color;
			// A translucent tile is flattened over the opaque surface color, with the surface
			// alpha ignored, before contrast is measured.
			if (background.A < 255)
			{
				var backing = surface as SolidColorBrush;
				// With no solid surface the real background is unknown, so the preferred brush is
				// kept as it is.
				if (backing == null) return preferred;
				background = Over(background, Color.FromRgb(backing.Color.R, backing.Color.G, backing.Color.B));
			}
			if (unreadable)
				// Plain text is never recolored; where it cannot read, fall back to the default foreground.
				return Contrast(brush.Color, background) >= Unreadable ? preferred : null;
			Color ink = Readable(brush.Color, background);
			// Returning the original brush when nothing changed avoids creating an identical new
			// brush.
			return ink == brush.Color ? preferred : (Brush)BrushOf(ink);
		}
	}

	/// <summary>Binds a change direction, the backdrop and the gain, loss, plain and surface brushes to PlusInk.For.</summary>
	public sealed class PlusInkConverter : IMultiValueConverter
	{
		public static readonly PlusInkConverter Instance = new PlusInkConverter();

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (values == null || values.Length < 5) return DependencyProperty.UnsetValue;
			// A missing or wrong-typed direction becomes 0, which is handled as neither Up nor
			// Down.
			ChangeDirection direction = values[0] is ChangeDirection ? (ChangeDirection)values[0] : 0;
			// The surface value is optional, and a null result maps to UnsetValue so the binding
			// falls back to its default.
			return PlusInk.For(direction, values[1] as Brush, values[2] as Brush, values[3] as Brush, values[4] as Brush, values.Length > 5 ? values[5] as Brush : null) ?? DependencyProperty.UnsetValue;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
