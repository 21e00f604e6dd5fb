using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;

namespace CyleNia.TIProGUI.EndOfDayV2
{
	/// <summary>The low of the run, and the high it was the low of.</summary>
	public sealed class MoveStart
	{
		public DateTime At;
		public double Price;
		public DateTime HighAt;
		public double High;
	}

	/// <summary>One of the mover's own alerts.</summary>
	public sealed class EodAlert
	{
		public DateTime At;
		public double Price;
		public bool Bullish;
		public string Name = "";
	}

	/// <summary>
	/// Everything one card says about one stock.
	/// </summary>
	public sealed class EodMover
	{
		public DateTime SessionDay;
		public DateTime Open;
		public DateTime Close;
		public double Price;
		public double UpFromOpen;
		public string Symbol = "";
		public string CompanyName = "";
		public MoveStart Start;
		public List<SessionBar> Bars = new List<SessionBar>();
		public List<EodAlert> Alerts = new List<EodAlert>();
		public List<string> LookAlikes = new List<string>();

		/// <summary>
		/// The alerts from fifteen minutes before the run began to five minutes after its high,
		/// or over the whole session when there is no start, oldest first, at most the given number.
		/// </summary>
		public List<EodAlert> Caught(int most)
		{
			// Without a start the window is the whole session, open to close.
			DateTime from = Start == null ? Open : Start.At.AddMinutes(-15);
			DateTime to = Start == null ? Close : Start.HighAt.AddMinutes(5);
			// Both ends are inclusive, and the oldest alerts win when more than the limit fall
			// inside.
			return Alerts.Where(a => a.At >= from && a.At <= to).OrderBy(a => a.At).Take(most).ToList();
		}

		/// <summary>
		/// The mover's own values, by code.
		/// </summary>
		public Dictionary<string, double> Fingerprint = new Dictionary<string, double>();

		/// <summary>The same-stock screen built from the fingerprint.</summary>
		public string ProfileConfig;

		/// <summary>When the look-alike list was taken.</summary>
		public DateTime LookAlikesAt;
	}

	/// <summary>
	/// The recap's user settings.
	/// </summary>
	public sealed class EodSettings : ApplicationSettingsBase
	{
		/// <summary>
		/// All settings are user scoped, so each Windows user keeps their own values.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("True")]
		public bool Enabled { get { return (bool)this["Enabled"]; } set { this["Enabled"] = value; } }

		/// <summary>
		/// Day stamps are stored as yyyy-MM-dd text; an empty or unparsable value reads back as
		/// null.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("")]
		public string FirstSeenDay { get { return (string)this["FirstSeenDay"]; } set { this["FirstSeenDay"] = value; } }

		[UserScopedSetting, DefaultSettingValue("")]
		public string LastShownDay { get { return (string)this["LastShownDay"]; } set { this["LastShownDay"] = value; } }

		/// <summary>
		/// The saved profile, as JSON.
		/// </summary>
		[UserScopedSetting, DefaultSettingValue("")]
		public string Profile { get { return (string)this["Profile"]; } set { this["Profile"] = value; } }

		/// <summary>Whether the previous version's settings still have to be imported.</summary>
		[UserScopedSetting, DefaultSettingValue("True")]
		public bool UpgradePending { get { return (bool)this["UpgradePending"]; } set { this["UpgradePending"] = value; } }
	}

	/// <summary>One morning's list, kept so the next morning can be judged against it.</summary>
	public sealed class EodProfile
	{
		/// <summary>The mover the profile was measured on.</summary>
		public string Symbol = "";
		/// <summary>The day the list was cut on.</summary>
		public string Day = "";
		public string Config = "";
		/// <summary>How many stocks the list found.</summary>
		public int Found;
		/// <summary>Whether the list has been opened.</summary>
		public bool Opened;
	}

	/// <summary>
	/// Reads and writes the recap's settings. A failed read gives the default, and a failed
	/// write is ignored.
	/// </summary>
	public static class EodStore
	{
		public static bool Enabled
		{
			get { return Read(s => s.Enabled, true); }
			set { Write(s => s.Enabled = value); }
		}

		public static DateTime? FirstSeen
		{
			get { return ParseDay(Read(s => s.FirstSeenDay, "")); }
		}

		public static DateTime? LastShown
		{
			get { return ParseDay(Read(s => s.LastShownDay, "")); }
		}

		public static void MarkShown(DateTime day)
		{
			Write(s => s.LastShownDay = FormatDay(day));
		}

		/// <summary>
		/// Records the first day the program ran: today, or the data folder's creation day when
		/// that is earlier. It only ever moves the stamp earlier, or sets it.
		/// </summary>
		public static void RecordFirstSeen(DateTime today, DateTime? dataFolderMade)
		{
			try
			{
				EodSettings settings = Open();
				// An unparsable stored stamp counts as absent, so it is overwritten with the
				// candidate.
				DateTime? earliest = ParseDay(settings.FirstSeenDay);
				DateTime candidate = today.Date;
				if (dataFolderMade.HasValue && dataFolderMade.Value.Date < candidate)
				{
					// Creation dates from before 2001 are not taken as real.
					if (dataFolderMade.Value.Year > 2000)
					{
						candidate = dataFolderMade.Value.Date;
					}
				}
				// The stamp is only ever moved earlier, so a later run cannot make an established
				// customer look new again.
				if (earliest.HasValue && earliest.Value <= candidate)
				{
					return;
				}
				settings.FirstSeenDay = FormatDay(candidate);
				settings.Save();
			}
			catch (Exception e)
			{
				// Any settings failure leaves the stamp as it was.
				e.ToString();
			}
		}

		public static EodProfile Profile
		{
			get
			{
				string text = Read(s => s.Profile, "");
				if (string.IsNullOrWhiteSpace(text))
				{
					return null;
				}
				try
				{
					return JsonConvert.DeserializeObject<EodProfile>(text);
				}
				catch (Exception e)
				{
					e.ToString();
					return null;
				}
			}
			set
			{
				// Null clears the profile by storing an empty string, which the getter reads back
				// as null.
				Write(s => s.Profile = value == null ? "" : JsonConvert.SerializeObject(value));
			}
		}

		private static T Read<T>(Func<EodSettings, T> read, T otherwise)
		{
			try
			{
				return read(Open());
			}
			catch (Exception e)
			{
				e.ToString();
				return otherwise;
			}
		}

		private static void Write(Action<EodSettings> write)
		{
			try
			{
				EodSettings settings = Open();
				write(settings);
				settings.Save();
			}
			catch (Exception e)
			{
				e.ToString();
			}
		}

		private static EodSettings Open()
		{
			EodSettings settings = new EodSettings();
			// Open runs on every read and write, so the one-time import has to clear its flag and
			// save before any value is used.
			if (settings.UpgradePending)
			{
				// Import the previous version's values once, then clear the flag.
				settings.Upgrade();
				settings.UpgradePending = false;
				settings.Save();
			}
			return settings;
		}

		public static DateTime? ParseDay(string text)
		{
			DateTime day;
			// Exact yyyy-MM-dd in the invariant culture, so the stamps survive changes to the
			// regional settings.
			return DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture,
				DateTimeStyles.None, out day) ? (DateTime?)day : null;
		}

		public static string FormatDay(DateTime day)
		{
			return day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}
	}
}
