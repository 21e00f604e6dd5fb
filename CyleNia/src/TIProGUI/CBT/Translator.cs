using System;
using System.Linq;

namespace CyleNia.TIProGUI.CBT
{
	/// <summary>
	/// Linear equation to translate prices from one coordinate system to another.
	/// 
	/// Given <c>x</c> returns <c>x * M + B</c>.
	/// </summary>
	public class Translator
	{
		/// <summary>
		/// For example, M = 2 and B = 10 turn 5 into 20.
		/// </summary>
		public double M { get; set; }
		public double B { get; set; }

		public double Get (double x)
		{
			return M * x + B;
		}

		/// <summary>
		/// Results come back in argument order: low, high, open, close.
		/// </summary>
		public double [] Get (double low, double high, double open, double close)
		{
			return new double [] {
				Get (low),
				Get (high),
				Get (open),
				Get (close)
			};
		}

		public double [] GetSingle (double x)
		{
			return new double [] { Get (x) };
		}

		/// <summary>
		/// Starts as the identity mapping.
		/// </summary>
		public Translator ()
		{
			M = 1;
			B = 0;
		}

		/// <summary>
		/// Randomly select new values for M and B.  This is only used in a simulated
		/// environment so the people working on the GUI can select a new scale and see
		/// what it needs to repaint.
		/// </summary>
		public void RandomScale ()
		{
			// B is 1 to 100, and M is one of 1, 2, 5 or 10.
			B = _random.Next (100) + 1;
			switch (_random.Next (4)) {
				case 0:
					M = 1;
					break;
				case 1:
					M = 2;
					break;
				case 2:
					M = 5;
					break;
				case 3:
					M = 10;
					break;
			}
		}
		private static Random _random = new Random ();
	}
}
