using System;

namespace CyleNia.TIProGUI.AlertV2
{
	// The cue's timing and the place a new row takes.
	public static class AlertNewRowCues
	{
		public const AlertNewRowCue Default = AlertNewRowCue.SlideBarWash;

		/// <summary>
		/// The fade plus a little margin: 3.3 s against a 3 s fade, so a row stays tracked until
		/// its fade has finished.
		/// </summary>
		public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(3.3);
		public const double FadeSeconds = 3d;
		public const double SlideSeconds = 0.2;

		// Past this many rows at once, none are lit.
		public const int MaxBatch = 8;

		public static bool Slides(AlertNewRowCue cue)
		{
			return cue == AlertNewRowCue.SlideWash || cue == AlertNewRowCue.SlideBarWash;
		}

		public static bool LightsBatch(int count)
		{
			// Zero rows and batches over MaxBatch both light nothing; 8 rows light, 9 do not.
			return count > 0 && count <= MaxBatch;
		}

		// An unknown or blank entry from a settings file another build wrote
		// falls back to the default cue.
		public static AlertNewRowCue Parse(string saved)
		{
			AlertNewRowCue cue;
			// TryParse also accepts numbers that name no member, so IsDefined rejects those.
			return Enum.TryParse(saved, out cue) && Enum.IsDefined(typeof(AlertNewRowCue), cue)
				? cue
				: AlertNewRowCue.SlideBarWash;
		}
	}
}
