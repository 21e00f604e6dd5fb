using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.TIProSpeechManager;

namespace CyleNia.TIProGUI
{
	/// <summary>
	/// One installed OneCore voice. Handle is the runtime's own voice object.
	/// </summary>
	public sealed class OneCoreVoiceInfo
	{
		public string DisplayName;
		public bool IsMale;
		public string Language;
		public object Handle;
	}

	/// <summary>
	/// The voice to speak with: an English voice that is not a Desktop one, preferably Zira for a female
	/// voice or David or Mark for a male one, otherwise the first of the asked-for gender.
	/// </summary>
	public static class OneCoreVoiceChoice
	{
		public static IReadOnlyList<string> Preferred(VoiceGender gender)
		{
			return gender == VoiceGender.Male ? new[] { "David", "Mark" } : new[] { "Zira" };
		}

		/// <summary>
		/// The voice, or null if there is not one there to take.
		/// </summary>
		public static OneCoreVoiceInfo Pick(IEnumerable<OneCoreVoiceInfo> voices, VoiceGender gender)
		{
			if (voices == null)
				return null;
			var english = voices
				.Where(v => v != null && !Has(v.DisplayName, "Desktop") && (v.Language ?? "").StartsWith("en", StringComparison.OrdinalIgnoreCase))
				.ToList();
			// Names are tried in order, so David beats Mark. A name matches anywhere in the
			// display name, ignoring case.
			foreach (var name in Preferred(gender))
			{
				var found = english.FirstOrDefault(v => Has(v.DisplayName, name));
				if (found != null)
					return found;
			}
			var wantMale = gender == VoiceGender.Male;
			// This is null when no English voice of that gender exists, even if the other gender
			// has one.
			return english.FirstOrDefault(v => v.IsMale == wantMale);
		}

		private static bool Has(string text, string part)
		{
			return text != null && text.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
		}
	}
}
