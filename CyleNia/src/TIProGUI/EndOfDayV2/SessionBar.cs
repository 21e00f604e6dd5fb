using System;

namespace CyleNia.TIProGUI.EndOfDayV2
{
	/// <summary>
	/// One bar of the mover's session, in market time; Start is when the bar begins.
	/// </summary>
	public sealed class SessionBar
	{
		public DateTime Start;
		public double Open;
		public double High;
		public double Low;
		public double Close;
	}
}
