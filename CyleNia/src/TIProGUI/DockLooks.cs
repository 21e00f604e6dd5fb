using System;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// Turns the window look into the text stored in the layout file, and back.
	/// </summary>
	public static class DockLooks
	{
		/// <summary>The property name in the layout file.</summary>
		public const string LayoutProperty = "LOOK";
		private const string ModernText = "MODERN";
		private const string ClassicText = "CLASSIC";

		/// <summary>The text to write in the layout file for a look.</summary>
		public static string ToLayoutText(DockLook look)
		{
			// Every look other than Modern is written as CLASSIC, so it reads back as Classic.
			return look == DockLook.Modern ? ModernText : ClassicText;
		}

		/// <summary>
		/// The look named in the layout file. Anything that is not the word Classic, including nothing at all,
		/// is the modern look.
		/// </summary>
		public static DockLook FromLayoutText(string text)
		{
			// Case is ignored, so a hand-edited "classic" still counts.
			return String.Equals(text, ClassicText, StringComparison.OrdinalIgnoreCase) ? DockLook.Classic
				: DockLook.Modern;
		}
	}
}
