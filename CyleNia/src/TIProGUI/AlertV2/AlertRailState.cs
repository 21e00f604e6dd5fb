namespace CyleNia.TIProGUI.AlertV2
{
	// How the workspace's Alerts column lays itself out: pinned open, pinned
	// collapsed, or unpinned, where the pointer at the window's right edge
	// widens it for as long as it stays there.
	public sealed class AlertRailState
	{
		/// <summary>
		/// Also the fallback when nothing was saved; the string overload of PinFromSaved repeats
		/// this value literally, so the two must change together.
		/// </summary>
		public const AlertRailPin DefaultPin = AlertRailPin.Collapsed;

		public static AlertRailState WithDefaultPin()
		{
			AlertRailState state = new AlertRailState();
			state.Restore(DefaultPin);
			return state;
		}

		public AlertRailPin Pin { get; private set; }

		public bool Wide { get; private set; }

		// Only an unpinned rail that is not already wide opens.
		public bool CanOpen => Pin == AlertRailPin.None && !Wide;

		// Starts from whatever the user had when the workspace last went away.
		public void Restore(AlertRailPin pin)
		{
			Pin = pin;
			// Pinned open is always wide and any other restored pin starts narrow, so an unpinned
			// rail waits for the pointer.
			Wide = pin == AlertRailPin.Open;
		}

		// The pointer at the window's right edge: the strip widens there. Over
		// the pin itself the pin must stay within reach rather than run away
		// from the click.
		public bool PointerOver(double y, double pinTop, double pinBottom)
		{
			if (!CanOpen)
			{
				return false;
			}
			// The band is half-open: a pointer exactly at pinBottom counts as outside the pin and
			// widens the rail.
			if (y >= pinTop && y < pinBottom)
			{
				return false;
			}
			Wide = true;
			return true;
		}

		public bool PointerLeft()
		{
			// A pinned rail keeps its width when the pointer leaves; only an unpinned, widened
			// rail narrows.
			if (Pin != AlertRailPin.None || !Wide)
			{
				return false;
			}
			Wide = false;
			return true;
		}

		// A click on an unpinned rail pins it as it is showing: open while
		// wide, collapsed otherwise. A click on a pinned rail unpins it.
		public void PinClicked()
		{
			if (Pin == AlertRailPin.None)
			{
				Pin = Wide ? AlertRailPin.Open : AlertRailPin.Collapsed;
				return;
			}
			Pin = AlertRailPin.None;
			// Unpinning always narrows, even from pinned open, so the rail then opens only on the
			// pointer.
			Wide = false;
		}

		// Each position saved in its own flag, so whatever position another
		// user once saved still reads as itself.
		public static AlertRailPin PinFromSaved(bool keptOpen, bool keptCollapsed)
		{
			// Collapsed wins when both flags are set, so a saved file claiming both still yields
			// one position.
			if (keptCollapsed)
			{
				return AlertRailPin.Collapsed;
			}
			return keptOpen ? AlertRailPin.Open : AlertRailPin.None;
		}

		// Nothing saved at all starts from the default pin.
		public static AlertRailPin PinFromSaved(string keptOpen, string keptCollapsed)
		{
			if (keptOpen == null && keptCollapsed == null)
			{
				return AlertRailPin.Collapsed;
			}
			return PinFromSaved(IsTrue(keptOpen), IsTrue(keptCollapsed));
		}

		private static bool IsTrue(string text)
		{
			bool value;
			if (bool.TryParse(text, out value))
			{
				return value;
			}
			// Besides "true"/"false" in any case, a trimmed "1" counts as true; null, blank or
			// anything else reads false.
			return text != null && text.Trim() == "1";
		}
	}
}
