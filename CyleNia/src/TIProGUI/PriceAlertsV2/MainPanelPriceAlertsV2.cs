using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using CyleNia.TIProGUI.LimitAlerts;
using CyleNia.TIProGUI.ModernConfig;
using CyleNia.XML;

namespace CyleNia.TIProGUI.PriceAlertsV2
{
	#region The columns

	/// <summary>The column keys and what each one holds.</summary>
	public static class PriceAlertColumns
	{
		public const string Symbol = "Symbol";
		public const string Status = "Status";
		public const string Price = "Price";
		public const string Current = "Current";
		public const string ToGo = "ToGo";
		public const string ToGoPercent = "ToGoPercent";
		public const string Side = "Side";
		public const string Direction = "Direction";
		public const string Triggered = "Triggered";
		public const string Expires = "Expires";
		public const string Notes = "Notes";
		public const string Strategy = "Strategy";
		public const string Company = "Company";
		public const string SinceDollars = "SinceDollars";
		public const string SincePercent = "SincePercent";
		public const string VolBars = "VolBars";
		public const string Volatility = "Volatility";
		public const string RelVol = "RelVol";
		public const string TodayVolume = "TodayVolume";
		public const string ChangeDollars = "ChangeDollars";
		public const string ChangePercent = "ChangePercent";
		public const string InvalidPrice = "InvalidPrice";
		public const string AfterHours = "AfterHours";
		public const string Created = "Created";
		public const string Updated = "Updated";
		public const string Daily = "Daily";
		public const string Intraday = "Intraday";

		public static readonly IReadOnlyList<PriceAlertColumn> All = new List<PriceAlertColumn>()
		{
			Col(Symbol, "Symbol", "The stock, with its logo and company name", PriceAlertAlign.Left, true, 150.0, 170.0, null, r => r.Symbol),
			Col(Status, "Status", "Working, triggered, expired or invalidated", PriceAlertAlign.Left, true, 100.0, 100.0, null, r => (int)r.State),
			Col(Price, "Alert price", "The level the alert waits for; the arrow says which way", PriceAlertAlign.Right, true, 96.0, 100.0, null, r => r.Price, true),
			Col(Current, "Price now", "The last price", PriceAlertAlign.Right, true, 76.0, 80.0, "CurrentText", r => N(r.Current), true),
			Col(ToGo, "To go ($)", "How far the price still has to go to reach the alert; negative once it has passed", PriceAlertAlign.Right, true, 88.0, 92.0, "ToGoText", r => N(r.ToGo)),
			Col(ToGoPercent, "To go (%)", "The same, as a percent of the alert price", PriceAlertAlign.Right, true, 96.0, 100.0, "ToGoPercentText", r => N(r.ToGoPercent)),
			Col(Side, "Side", "Long or short once it triggers", PriceAlertAlign.Left, false, 60.0, 64.0, null, r => r.SideText),
			Col(Direction, "Direction", "Rises to or falls to the alert price", PriceAlertAlign.Left, false, 84.0, 92.0, "DirectionText", r => r.DirectionText),
			Col(Triggered, "Triggered", "The date and time it fired", PriceAlertAlign.Left, true, 136.0, 146.0, "TriggeredText", r => D(r.Triggered), true),
			Col(SinceDollars, "Since ($)", "What the alert has made since it fired, per share", PriceAlertAlign.Right, true, 88.0, 92.0, null, r => N(r.SinceTriggered), true),
			Col(SincePercent, "Since (%)", "The same, as a percent of the alert price", PriceAlertAlign.Right, true, 96.0, 100.0, null, r => N(r.SinceTriggeredPercent), true),
			Col(Expires, "Expires", "When it stops waiting", PriceAlertAlign.Left, true, 120.0, 124.0, "ExpiresText", r => D(r.Expires)),
			Col(Notes, "Notes", "Your notes on the alert", PriceAlertAlign.Left, true, 72.0, 220.0, "Notes", r => r.Notes),
			Col(Strategy, "Money Machine", "The Money Machine strategy that enters on it", PriceAlertAlign.Left, false, 110.0, 140.0, "StrategyTitle", r => r.StrategyTitle),
			Col(Company, "Company", "The company's name", PriceAlertAlign.Left, false, 140.0, 200.0, "Company", r => r.Company),
			Col(InvalidPrice, "Cancel price", "The price at which the alert gives up", PriceAlertAlign.Right, false, 84.0, 92.0, "InvalidText", r => N(r.InvalidPrice)),
			Col(AfterHours, "After hours", "Whether it may fire outside market hours", PriceAlertAlign.Left, false, 80.0, 88.0, "AfterHoursText", r => r.AfterHours ? 1 : 0),
			Col(Created, "Created", "The date and time the alert was made", PriceAlertAlign.Left, false, 136.0, 146.0, "CreatedText", r => r.Created, true),
			Col(Updated, "Updated", "The date and time the server last changed it", PriceAlertAlign.Left, false, 136.0, 146.0, "UpdatedText", r => r.Updated, true),
			Col(VolBars, "Bars to go", "The distance in units of the stock's volatility", PriceAlertAlign.Right, false, 80.0, 88.0, "VolatilityBarsText", r => N(r.VolatilityBars)),
			Col(Volatility, "Volatility", "The stock's volatility", PriceAlertAlign.Right, false, 76.0, 84.0, "VolatilityText", r => N(r.Volatility), true),
			Col(RelVol, "Rel. volume", "Today's volume against normal", PriceAlertAlign.Right, false, 80.0, 88.0, "RelativeVolumeText", r => N(r.RelativeVolume), true),
			Col(TodayVolume, "Volume", "Shares traded today", PriceAlertAlign.Right, false, 86.0, 96.0, "TodayVolumeText", r => r.TodayVolume == null ? null : (object)r.TodayVolume.Value, true),
			Col(ChangeDollars, "Change ($)", "The day's change from the close", PriceAlertAlign.Right, false, 80.0, 88.0, null, r => N(r.ChangeDollars), true),
			Col(ChangePercent, "Change (%)", "The day's change from the close, in percent", PriceAlertAlign.Right, false, 80.0, 88.0, null, r => N(r.ChangePercent), true),
			Col(Daily, "Daily performance", "What the alert has made on each day since it fired", PriceAlertAlign.Center, false, 110.0, 130.0, null, r => Last(r.DailyCurve), true),
			Col(Intraday, "Intraday performance", "What the alert has made minute by minute today", PriceAlertAlign.Center, false, 110.0, 130.0, null, r => Last(r.IntradayCurve), true),
		};

		/// <summary>
		/// descending sets FirstDescending, the direction the column sorts in when first chosen.
		/// </summary>
		static PriceAlertColumn Col(string key, string header, string description, PriceAlertAlign align,
			bool isDefault, double min, double preferred, string text, Func<PriceAlertRow, object> sort, bool descending = false)
		{
			return new PriceAlertColumn()
			{
				Key = key, Header = header, Description = description, Align = align,
				Default = isDefault, Min = min, Preferred = preferred, TextProperty = text,
				SortKey = sort, FirstDescending = descending
			};
		}

		/// <summary>
		/// N, D and Last turn a missing value into null, so the sorter puts it last.
		/// </summary>
		static object N(double? v) { return v.HasValue ? (object)v.Value : null; }
		static object D(DateTime? v) { return v.HasValue ? (object)v.Value : null; }
		/// <summary>
		/// The last point of a curve is the latest result. A null or empty curve sorts as no value.
		/// </summary>
		static object Last(IReadOnlyList<double> curve) { return curve != null && curve.Count > 0 ? (object)curve[curve.Count - 1] : null; }

		/// <summary>The column with a key, or null.</summary>
		public static PriceAlertColumn Find(string key)
		{
			return All.FirstOrDefault(c => c.Key == key);
		}
	}

	/// <summary>The columns the table shows, and in what order: which are there, which are shown, and the
	/// order they are drawn in.</summary>
	public sealed class PriceAlertColumnLayout
	{
		readonly List<string> _order = new List<string>();
		readonly HashSet<string> _shown = new HashSet<string>();

		public PriceAlertColumnLayout()
		{
			Reset();
		}

		public PriceAlertColumnLayout Clone()
		{
			// The constructor fills the copy with defaults, so both sets are cleared before this
			// layout's state is copied in.
			PriceAlertColumnLayout copy = new PriceAlertColumnLayout();
			copy._order.Clear();
			copy._order.AddRange(_order);
			copy._shown.Clear();
			foreach(string key in _shown)
				copy._shown.Add(key);
			return copy;
		}

		/// <summary>Every column in its default order, with the default columns shown.</summary>
		public void Reset()
		{
			_order.Clear();
			_shown.Clear();
			foreach(PriceAlertColumn c in PriceAlertColumns.All)
			{
				_order.Add(c.Key);
				if(c.Default) _shown.Add(c.Key);
			}
		}

		/// <summary>Every column, in the order they are drawn in, whether shown or not.</summary>
		public IReadOnlyList<PriceAlertColumn> Ordered
		{
			// Keys with no matching column are skipped here. Ordered can therefore be shorter than
			// _order.
			get { return _order.Select(PriceAlertColumns.Find).Where(c => c != null).ToList(); }
		}

		/// <summary>Just the columns shown, in the order they are drawn in.</summary>
		public IReadOnlyList<PriceAlertColumn> Visible
		{
			get { return Ordered.Where(c => _shown.Contains(c.Key)).ToList(); }
		}

		public bool IsShown(string key) { return _shown.Contains(key); }

		/// <summary>Turns a column on or off. The last one shown cannot be turned off, since the table would
		/// otherwise have no columns at all.</summary>
		public void SetShown(string key, bool shown)
		{
			if(PriceAlertColumns.Find(key) == null)
				return;
			if(shown)
				_shown.Add(key);
			else
			{
				// Refuses whenever at most one column is shown, even if key is not that column. A
				// call for a column that is already hidden then does nothing either.
				if(_shown.Count <= 1)
					return;
				_shown.Remove(key);
			}
		}

		/// <summary>Moves a column up or down in the order by a number of places.</summary>
		public void Move(string key, int by)
		{
			int at = _order.IndexOf(key);
			if(at < 0)
				return;
			// The target is clamped to the list's ends. For example, Move(key, -5) on the column
			// at index 2 moves it to index 0.
			int to = Math.Max(0, Math.Min(_order.Count - 1, at + by));
			if(to == at)
				return;
			_order.RemoveAt(at);
			_order.Insert(to, key);
		}

		/// <summary>Rearranges the shown columns into <paramref name="keysInOrder"/>, leaving every other column
		/// where it is.</summary>
		public void ArrangeVisible(IReadOnlyList<string> keysInOrder)
		{
			// The slots are the places in _order that shown columns hold now. Only those places
			// are rewritten, so hidden columns keep their exact positions between them.
			List<int> slots = new List<int>();
			for(int i = 0; i < _order.Count; i++)
				if(_shown.Contains(_order[i])) slots.Add(i);
			// Keys that are hidden, unknown or repeated are dropped. Shown columns missing from
			// the list are then added in their present order, so that next always has exactly as
			// many entries as there are slots.
			List<string> next = keysInOrder.Where(k => _shown.Contains(k) && _order.Contains(k)).Distinct().ToList();
			foreach(int slot in slots)
				if(!next.Contains(_order[slot])) next.Add(_order[slot]);
			for(int i = 0; i < slots.Count; i++)
				_order[slots[i]] = next[i];
		}

		/// <summary>Keeps the columns with the layout.</summary>
		public void Save(XmlNode description)
		{
			XmlNode node = XmlHelper.NewNode(description, "COLUMNS");
			XmlHelper.SetProperty(node, "REV", LayoutRevision);
			foreach(string key in _order)
			{
				XmlElement column = XmlHelper.NewNode(node, "COLUMN");
				XmlHelper.SetProperty(column, "KEY", key);
				XmlHelper.SetProperty(column, "SHOWN", _shown.Contains(key));
			}
		}

		// A layout saved before this revision gets the Triggered column shown.
		const int LayoutRevision = 2;

		/// <summary>Reads the columns back. Columns this build has not heard of are dropped, and the ones it has
		/// but the saved layout has not are put at the end; a layout with no column shown is ignored.</summary>
		public void Load(XmlNode description)
		{
			XmlNode node = XmlHelper.Node(description, "COLUMNS");
			if(node == null)
				return;
			List<string> order = new List<string>();
			HashSet<string> shown = new HashSet<string>();
			foreach(XmlNode item in XmlHelper.Enum(node))
			{
				string key = XmlHelper.Property(item, "KEY", "");
				// Unknown keys and repeated keys are skipped, so the first mention of a column
				// decides where it goes.
				if(PriceAlertColumns.Find(key) == null || order.Contains(key))
					continue;
				order.Add(key);
				if(XmlHelper.Property(item, "SHOWN", true))
					shown.Add(key);
			}
			if(order.Count == 0)
				return;
			// Known columns the saved layout lacks go at the end, shown only if they are shown by
			// default.
			foreach(PriceAlertColumn c in PriceAlertColumns.All)
			{
				if(order.Contains(c.Key))
					continue;
				order.Add(c.Key);
				if(c.Default) shown.Add(c.Key);
			}
			// A layout saved with no REV counts as revision 1. Such a layout gets Triggered turned
			// on even if it was saved hidden.
			if(XmlHelper.Property(node, "REV", 1) < LayoutRevision && order.Contains(PriceAlertColumns.Triggered))
				shown.Add(PriceAlertColumns.Triggered);
			// If no column ends up shown, the current layout is left as it is instead of loading a
			// table with no columns. The same happens when no known column was read.
			if(shown.Count == 0)
				return;
			_order.Clear();
			_order.AddRange(order);
			_shown.Clear();
			foreach(string key in shown)
				_shown.Add(key);
		}
	}
	#endregion

	#region The filter

	/// <summary>What the Show button and the search box keep back: a set of statuses and a search text.</summary>
	public sealed class PriceAlertFilter
	{
		readonly HashSet<PriceAlertState> _states = new HashSet<PriceAlertState>();

		/// <summary>What is typed in the search box.</summary>
		public string Text { get; set; } = "";

		/// <summary>The statuses shown, as chosen with the Show button; empty is all of them.</summary>
		public IReadOnlyCollection<PriceAlertState> States { get { return _states; } }

		public bool IsActive { get { return _states.Count > 0 || !string.IsNullOrWhiteSpace(Text); } }

		public bool Has(PriceAlertState state) { return _states.Contains(state); }

		public void Set(PriceAlertState state, bool on)
		{
			if(on)
				_states.Add(state);
			else
				_states.Remove(state);
		}

		public void Clear() { _states.Clear(); }

		/// <summary>Whether a row is kept: its status must be one of those chosen, and the search box's text must
		/// match the symbol, the company or the notes, one way or the other.</summary>
		public bool Matches(PriceAlertRow row)
		{
			// An empty status set keeps every status.
			if(_states.Count > 0 && !_states.Contains(row.State))
				return false;
			// A blank search keeps every row that passed the status check.
			string text = (Text ?? "").Trim();
			if(text.Length == 0)
				return true;
			return ClassicSearch.MatchesOrContains(text, new string[] { row.Symbol, row.Company, row.Notes });
		}

		/// <summary>How many alerts there are of each status, so the Show button can say what it would keep.</summary>
		public static Dictionary<PriceAlertState, int> Counts(IEnumerable<PriceAlertRow> rows)
		{
			Dictionary<PriceAlertState, int> counts = new Dictionary<PriceAlertState, int>();
			// Every status starts at 0, so the Show button can read a count even for statuses no
			// alert has.
			foreach(PriceAlertState state in Enum.GetValues(typeof(PriceAlertState)))
				counts[state] = 0;
			foreach(PriceAlertRow row in rows)
				counts[row.State]++;
			return counts;
		}

		/// <summary>Keeps the statuses with the rest of the view.</summary>
		public void Save(XmlNode description)
		{
			XmlNode node = XmlHelper.NewNode(description, "STATUS_FILTERS");
			foreach(PriceAlertState state in _states)
				XmlHelper.SetProperty(XmlHelper.NewNode(node, "STATUS_FILTER"), "STATUS", state.ToString().ToUpperInvariant());
		}

		/// <summary>Reads the statuses back.</summary>
		public void Load(XmlNode description)
		{
			_states.Clear();
			XmlNode node = XmlHelper.Node(description, "STATUS_FILTERS");
			if(node == null)
				return;
			foreach(XmlNode item in XmlHelper.Enum(node))
				_states.Add(PriceAlertText.StateOf(XmlHelper.Property(item, "STATUS", "")));
		}
	}

	/// <summary>Sorts the rows by a column, the column's way first and a stable order after, with empty values
	/// always last, so the table does not jump about when a price changes.</summary>
	public sealed class PriceAlertSorter : IComparer
	{
		public PriceAlertSorter(PriceAlertColumn column, bool descending)
		{
			Column = column;
			Descending = descending;
		}

		public PriceAlertColumn Column { get; }
		public bool Descending { get; }

		public int Compare(object x, object y)
		{
			PriceAlertRow a = (PriceAlertRow)x, b = (PriceAlertRow)y;
			object va = Column.SortKey(a), vb = Column.SortKey(b);
			int c;
			if(va == null || vb == null)
			{
				// When only one side has no value, the one with a value comes first, and this
				// happens before Descending is applied. So empty values stay at the bottom in both
				// directions.
				if(va != null || vb != null)
					return va != null ? -1 : 1;
				c = 0;
			}
			else if(va is string && vb is string)
				c = string.Compare((string)va, (string)vb, StringComparison.OrdinalIgnoreCase);
			else
				c = ((IComparable)va).CompareTo(vb);
			if(Descending) c = -c;
			// Ties fall back to Sequence in reverse, so the newer of two equal rows comes first,
			// and that tie-break is not flipped by Descending. Rows with equal values keep their
			// places between refreshes.
			return c != 0 ? c : b.Sequence.CompareTo(a.Sequence);
		}
	}
	#endregion

	#region The dialog

	/// <summary>
	/// What the dialog is editing, as text until it is saved, so a half-finished box can be shown as it is.
	/// </summary>
	public sealed class PriceAlertDraft
	{
		public string Id = "";
		public string Symbol = "";
		public string PriceText = "";
		public string InvalidText = "";
		public string ExpiryDateText = "";
		public string ExpiryTimeText = "";
		public bool AfterHours = true;
		public string Strategy = "";
		public string Notes = "";
		public PriceAlertNotifyChoice Notify = new PriceAlertNotifyChoice();
		public DateTime? Created, Updated;
		public PriceAlertState OriginalState;

		/// <summary>null is worked out from where the price stands.</summary>
		public bool? FromBelowChoice;

		/// <summary>null is the same as <see cref="FromBelow"/>.</summary>
		public bool? LongAfterChoice;

		public ExpiryChoice Expiry;
		public double? Current;

		/// <summary>True when editing an existing alert, which is recognised by its id.</summary>
		public bool IsEdit { get { return !string.IsNullOrEmpty(Id); } }

		public static bool TryParsePrice(string text, out double value)
		{
			return double.TryParse((text ?? "").Trim(), System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite
				| System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowTrailingSign
				| System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowThousands
				| System.Globalization.NumberStyles.AllowCurrencySymbol, System.Globalization.CultureInfo.CurrentCulture, out value)
				&& !double.IsNaN(value) && !double.IsInfinity(value);
		}

		public string CleanSymbol { get { return (Symbol ?? "").Trim().ToUpperInvariant(); } }
		/// <summary>
		/// Price and InvalidPrice re-parse their text on every read; null means the text is blank
		/// or not a finite number.
		/// </summary>
		public double? Price { get { double v; return TryParsePrice(PriceText, out v) ? (double?)v : null; } }

		public double? InvalidPrice { get { double v; return TryParsePrice(InvalidText, out v) ? (double?)v : null; } }

		/// <summary>True when the alert price is above the current price, or either is unknown.</summary>
		public bool FromBelow
		{
			get
			{
				if(FromBelowChoice != null)
					return FromBelowChoice.Value;
				// An unknown price or current price counts as from below. Equal prices count as
				// from above, since the test is strict.
				return !Price.HasValue || !Current.HasValue || Price.Value > Current.Value;
			}
		}

		/// <summary>The chosen value, or <see cref="FromBelow"/> when none was chosen.</summary>
		public bool LongAfter { get { return LongAfterChoice ?? FromBelow; } }

		/// <summary>End of the regular trading day, five minutes before close.</summary>
		public static DateTime DefaultExpiry(DateTime now, DateTime marketCloseToday)
		{
			DateTime expiry = marketCloseToday.AddMinutes(-5);
			// Once today's cutoff has passed, the next weekday's cutoff is used. For example,
			// Friday at 16:00 with a 16:00 close gives Monday at 15:55.
			if(now > expiry)
			{
				if(now.DayOfWeek == DayOfWeek.Friday) expiry = expiry.AddDays(3);
				else if(now.DayOfWeek == DayOfWeek.Saturday) expiry = expiry.AddDays(2);
				else expiry = expiry.AddDays(1);
			}
			// This also moves a weekend cutoff forward when now is a Saturday or Sunday before
			// close time. For example, Sunday with today's cutoff still ahead becomes Monday.
			while(expiry.DayOfWeek == DayOfWeek.Saturday || expiry.DayOfWeek == DayOfWeek.Sunday)
				expiry = expiry.AddDays(1);
			return expiry;
		}

		/// <summary>
		/// Clock and MarketCloseToday are static and can be replaced, which changes expiries and
		/// checks for every draft.
		/// </summary>
		public static Func<DateTime> Clock = () => PriceAlertRow.Clock();
		public static Func<DateTime> MarketCloseToday = () => GuiEnvironment.GetMarketCloseLocalTime();

		public DateTime? ExpiresAt
		{
			get
			{
				switch(Expiry)
				{
					case ExpiryChoice.Close:
						return DefaultExpiry(Clock(), MarketCloseToday());
					case ExpiryChoice.Week:
						// Week is seven calendar days after the next cutoff, so it can fall on a
						// weekend.
						DateTime close = DefaultExpiry(Clock(), MarketCloseToday());
						return close.AddDays(7);
					case ExpiryChoice.Custom:
						DateTime custom;
						return TryParseWhen(ExpiryDateText, ExpiryTimeText, out custom) ? (DateTime?)custom : null;
				}
				return null;
			}
		}

		public static bool TryParseWhen(string date, string time, out DateTime when)
		{
			// The date and time are joined with a space, so either may be empty. The current
			// culture reads them, so saved text must be written in the same culture.
			return DateTime.TryParse(((date ?? "").Trim() + " " + (time ?? "").Trim()).Trim(),
				System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out when);
		}

		/// <summary>Everything wrong with the settings, as messages for the user.</summary>
		public List<string> Problems()
		{
			List<string> problems = new List<string>();
			if(CleanSymbol.Length == 0)
				problems.Add("Enter a symbol.");
			else if(CleanSymbol.IndexOfAny(new char[]{ '{', '}', '"', '\\' }) >= 0)
				problems.Add("The symbol has a character that cannot be used.");
			// Parsing failures are told apart from blank text so the message can say which one it
			// is.
			if(Price == null)
				problems.Add(string.IsNullOrWhiteSpace(PriceText) ? "Enter the alert price." : "The alert price is not a number.");
			else if(Price.Value <= 0)
				problems.Add("The alert price must be more than zero.");
			// The cancel price is optional; it is checked only when something was typed.
			if(!string.IsNullOrWhiteSpace(InvalidText))
			{
				if(InvalidPrice == null)
					problems.Add("The cancel price is not a number.");
				else if(InvalidPrice.Value <= 0)
					problems.Add("The cancel price must be more than zero.");
			}
			if(Expiry == ExpiryChoice.Custom)
			{
				DateTime when;
				if(!TryParseWhen(ExpiryDateText, ExpiryTimeText, out when))
					problems.Add("Enter the expiration as a date and a time, for example " + SampleWhen() + ".");
				else if(when <= Clock())
					problems.Add("That expiration has already passed.");
			}
			problems.AddRange(Notify.Problems());
			return problems;
		}

		/// <summary>True when there are no problems.</summary>
		public bool IsValid { get { return Problems().Count == 0; } }

		/// <summary>A date and a time in the current locale, so the example fits wherever it is shown.</summary>
		static string SampleWhen()
		{
			// A fixed date and time, so the example is the same every time; only its format
			// changes with the locale.
			DateTime sample = new DateTime(2026, 10, 9, 15, 55, 0);
			return sample.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + " and " + sample.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
		}

		/// <summary>A warning about settings that are allowed but probably not meant: an alert that may fire at
		/// once, or a cancel price on the wrong side of the alert price.</summary>
		public string Warning
		{
			get
			{
				if(Price == null || Price.Value <= 0)
					return null;
				if(PriceAlertText.WouldTriggerAtOnce(Current, Price.Value, FromBelow))
					return "This alert may fire at once: the price is " + PriceAlertText.Price(Current.Value) + " now.";
				if(InvalidPrice != null && InvalidPrice.Value > 0)
				{
					// A from-below alert needs its cancel price below the alert price, and a
					// from-above one above it. Otherwise it warns; this is not an error.
					if(FromBelow ? InvalidPrice.Value >= Price.Value : InvalidPrice.Value <= Price.Value)
						return "The cancel price should be " + (FromBelow ? "below" : "above") + " the alert price, or the alert is cancelled as soon as it starts.";
				}
				return null;
			}
		}

		/// <summary>The sentence with the settings as they stand.</summary>
		public string Sentence
		{
			get
			{
				if(CleanSymbol.Length == 0 || Price == null || Price.Value <= 0)
					return "";
				return PriceAlertText.Sentence(CleanSymbol, Price.Value, FromBelow, ExpiresAt,
					InvalidPrice > 0 ? InvalidPrice : null, Clock());
			}
		}

		public LimitAlert ToLimitAlert()
		{
			LimitAlert alert = new LimitAlert()
			{
				Id = Id ?? "",
				Symbol = CleanSymbol,
				Price = Math.Round(Price ?? 0, 4),
				InvalidPrice = InvalidPrice > 0 ? (double?)Math.Round(InvalidPrice.Value, 4) : null,
				IsLong = FromBelow,
				LongAfter = LongAfter,
				Expires = ExpiresAt,
				AfterHours = AfterHours,
				Notes = Notes ?? "",
				MoneyMachineStrategy = Strategy ?? ""
			};
			// Created and Updated are copied only when present. A new alert leaves them to
			// LimitAlert's defaults.
			if(Created != null) alert.Created = Created.Value;
			if(Updated != null) alert.Updated = Updated.Value;
			return alert;
		}

		public static PriceAlertDraft ForNew(string symbol, bool afterHours, string lastStrategy)
		{
			return new PriceAlertDraft { Symbol = symbol ?? "", AfterHours = afterHours, Strategy = lastStrategy ?? "" };
		}

		public static PriceAlertDraft FromAlert(LimitAlert alert)
		{
			PriceAlertDraft d = new PriceAlertDraft
			{
				Id = alert.Id,
				Created = alert.Created,
				Updated = alert.Updated,
				OriginalState = PriceAlertText.StateOf(alert.Status),
				Symbol = alert.Symbol,
				PriceText = alert.Price.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture),
				InvalidText = alert.InvalidPrice == null ? "" : alert.InvalidPrice.Value.ToString("0.####", System.Globalization.CultureInfo.CurrentCulture),
				FromBelowChoice = alert.IsLong,
				LongAfterChoice = alert.LongAfter,
				AfterHours = alert.AfterHours,
				Strategy = alert.MoneyMachineStrategy ?? "",
				Notes = alert.Notes ?? ""
			};
			// A saved expiry always reopens as Custom with its date and time as text. An alert
			// with no expiry keeps Expiry at None.
			if(alert.Expires != null)
			{
				d.Expiry = ExpiryChoice.Custom;
				d.ExpiryDateText = alert.Expires.Value.ToString("d", System.Globalization.CultureInfo.CurrentCulture);
				d.ExpiryTimeText = alert.Expires.Value.ToString("t", System.Globalization.CultureInfo.CurrentCulture);
			}
			return d;
		}

		/// <summary>A price a percent away from the current one, rounded to cents, or to four places under a dollar.</summary>
		public static double Preset(double current, double percent)
		{
			// For example, Preset(50, 2) gives 51.00 and Preset(0.5, -10) gives 0.45. Four places
			// are used under a dollar.
			return Math.Round(current * (1.0 + percent / 100.0), current < 1 ? 4 : 2);
		}
	}
	#endregion
}
