using System;
using System.Windows;
using System.Windows.Media;
using CyleNia.TIProGUI.ModernTheme;

namespace CyleNia.TIProGUI.FirstRunV2 {
	/// <summary>
	/// Elite Company's mark: a star on a round seal with a laurel for a belt. It says what has just happened, never how to
	/// do it; and it settles, so it does not keep flashing once the eye has gone to it.
	/// </summary>
	public sealed class EliteCompanyBadge : TourPicture {
		/// <summary>How long it takes to land, and from there it only glows.</summary>
		public const double SettleSeconds = 1.4;
		/// <summary>
		/// The scale <c>t</c> seconds in: an ease-out with a small overshoot that lands at 1 after 0.55 seconds.
		/// </summary>
		public static double Pop(double t) {
			// The time is clamped to 0..1 of the pop, so a negative time gives 0 and anything past
			// 0.55 seconds gives exactly 1.
			double f = Math.Max(0, Math.Min(1, t / 0.55));
			// With f-1 = u this is 1 + 2.70158u³ + 1.70158u²: at f=0 it is 1 - 2.70158 + 1.70158 =
			// 0, at f=1 it is 1, and between them it passes above 1 before it lands.
			return 1 + (2.70158 * Math.Pow(f - 1, 3)) + (1.70158 * Math.Pow(f - 1, 2));
		}

		protected override void OnRender(DrawingContext ctx) {
			double w = ActualWidth;
			double h = ActualHeight;
			if (w <= 0 || h <= 0)
				return;
			var palette = ModernThemeService.PaletteFor(Resources);
			Color gold = palette.IsLight ? Color.FromRgb(0xD9, 0x73, 0x0D) : Color.FromRgb(0xFF, 0x8A, 0x00); // the brand orange
			Color seal = ColorOf("SurfaceBrush", Colors.White);
			Color ink = palette.IsLight ? Colors.White : Color.FromRgb(0x0B, 0x11, 0x1D);
			// Once settled, f stays at SettleSeconds, so the glow holds at its resting 0.25 and
			// never goes back to the pulse.
			double f = Moving ? Math.Min(Seconds, SettleSeconds) : SettleSeconds;
			double scale = Moving ? Pop(f) : 1;
			// The glow runs from 0.7 at the start down to 0.25 at SettleSeconds, for example 0.475
			// at 0.7 seconds.
			double glow = Moving ? 0.25 + (0.45 * (1 - (f / SettleSeconds))) : 0.25;
			// The drawing is laid out on a 120 by 120 grid and scaled to fit the smaller side, so
			// at 240 by 180 it is drawn at 1.5.
			double m = Math.Min(w, h) / 120;

			// These three pushes centre the 120 grid on the control and scale it about its middle,
			// so the pop grows out from the centre and not from a corner.
			ctx.PushTransform(new TranslateTransform(w / 2, h / 2));
			ctx.PushTransform(new ScaleTransform(m * scale, m * scale));
			ctx.PushTransform(new TranslateTransform(-60, -60));
			ctx.DrawEllipse(new SolidColorBrush(Alpha(gold, glow * 0.5)), null, new Point(60, 56), 56, 56);
			ctx.DrawEllipse(null, new Pen(new SolidColorBrush(gold), 4), new Point(60, 56), 48, 48);
			ctx.DrawEllipse(new SolidColorBrush(seal), new Pen(new SolidColorBrush(Alpha(gold, 0.35)), 1), new Point(60, 56), 41, 41);
			// The star, at the heart of the seal, with two laurel strokes underneath it for a belt.
			ctx.PushTransform(new TranslateTransform(0, -4));
			ctx.DrawGeometry(new SolidColorBrush(gold), null, Star);
			Pen laurel = new Pen(new SolidColorBrush(Alpha(gold, 0.8)), 3) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
			ctx.DrawGeometry(null, laurel, Geometry.Parse("M28 66c4 10 12 17 22 21M92 66c-4 10-12 17-22 21"));
			// This pops the star's lift only; the rule and its name are drawn back in the unlifted
			// grid.
			ctx.Pop();
			// A small name beneath the seal, on a rule.
			Rect rule = new Rect(14, 92, 92, 20);
			ctx.DrawRoundedRectangle(new SolidColorBrush(gold), null, rule, 4, 4);
			var name = Text("ELITE COMPANY", 9.5, ink, true, false);
			ctx.DrawText(name, new Point(rule.X + ((rule.Width - name.Width) / 2), rule.Y + ((rule.Height - name.Height) / 2)));
			// There is one Pop for each of the three pushes above; any push added later needs its
			// own Pop, or it stays on the drawing context.
			ctx.Pop();
			ctx.Pop();
			ctx.Pop();
		}

		private static readonly Geometry Star = Geometry.Parse("M60 26l9.5 19.3 21.3 3.1-15.4 15 3.6 21.2L60 74.6 41 84.6l3.6-21.2-15.4-15 21.3-3.1z");
	}
}
