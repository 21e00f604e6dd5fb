using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyleNia.TIProGUI.ChartV2
{
	/// <summary>
	/// What the user is typing for a price alert.
	///
	/// Kept apart from anything that is saved or shown on the chart. When an
	/// existing alert is edited, "OriginalState" holds the alert as it was.
	/// </summary>
	public sealed class ChartPriceAlertDraft
	{
		public ChartPriceAlertState OriginalState;

		public string Id = "";
		public string Symbol = "";
		public string PriceText = "";

		/// <summary>
		/// Empty when there is no cancel price.
		/// </summary>
		public string CancelText = "";

		/// <summary>
		/// The date and time of a chosen expiry. Ignored unless Expiry is Custom.
		/// </summary>
		public string ExpiryDateText = "";
		public string ExpiryTimeText = "";
		public bool AfterHours = true;
		public string Strategy = "";
		public string Notes = "";

		/// <summary>
		/// Which side the user reached this from. Null means the price decides.
		/// </summary>
		public bool? FromBelowChoice;

		/// <summary>
		/// Whether a move away from "Last" goes long. Null means it follows FromBelow.
		/// </summary>
		public bool? LongAfterChoice;

		/// <summary>
		/// When the alert stops being watched.
		/// </summary>
		public ChartPriceAlertExpiry Expiry;

		/// <summary>
		/// The last known price. Null when not known.
		/// </summary>
		public double? Last;

		/// <summary>
		/// Shared clocks. Both are static so they can be replaced.
		///
		/// MarketCloseToday defaults to four o'clock.
		/// </summary>
		public static Func<DateTime> Clock = delegate { return DateTime.Now; };
		public static Func<DateTime> MarketCloseToday = delegate { return DateTime.Today.AddHours(16d); };

		/// <summary>
		/// Whether this is being edited rather than made.
		/// </summary>
		public bool IsEdit { get { return !string.IsNullOrEmpty( Id ); } }

		public string CleanSymbol => ( Symbol ?? "" ).Trim().ToUpperInvariant();

		/// <summary>
		/// Reads a price in the current culture. A comma is a thousands separator,
		/// or the decimal point where that is the culture's.
		/// </summary>
		public static bool TryParsePrice( string text, out double value )
		{
			return double.TryParse( ( text ?? "" ).Trim(), NumberStyles.Number | NumberStyles.AllowCurrencySymbol, CultureInfo.CurrentCulture, out value )
				&& !double.IsNaN( value ) && !double.IsInfinity( value );
		}

		public double? Price
		{
			get
			{
				double v;
				return TryParsePrice( PriceText, out v ) ? v : (double?) null;
			}
		}

		public double? CancelPrice
		{
			get
			{
				double v;
				// A cancel price of zero or below counts as no cancel price, the same as an empty
				// box, so Problems reports it only when text was typed.
				return TryParsePrice( CancelText, out v ) && v > 0d ? v : (double?) null;
			}
		}

		public bool FromBelow
		{
			get
			{
				if( FromBelowChoice != null )
					return FromBelowChoice.Value;
				double? p = Price;
				// With no price or no last price the direction falls back to from below, so the
				// warning and sentence still have a side to use.
				return p == null || Last == null ? true : ChartPriceAlertRules.FromBelow( p.Value, Last.Value );
			}
		}

		/// <summary>
		/// Whether a move away from "Last" goes long. Defaults to FromBelow.
		/// </summary>
		public bool LongAfter
		{
			get { return LongAfterChoice ?? FromBelow; }
		}

		public DateTime? ExpiresAt
		{
			get
			{
				switch( Expiry )
				{
					case ChartPriceAlertExpiry.Close:
						return ChartPriceAlertRules.DefaultExpiry( Clock(), MarketCloseToday() );
					case ChartPriceAlertExpiry.Week:
						// One week is counted from the same default expiry as Close, not from now.
						return ChartPriceAlertRules.DefaultExpiry( Clock(), MarketCloseToday() ).AddDays( 7 );
					case ChartPriceAlertExpiry.Custom:
						DateTime d;
						return TryParseWhen( ExpiryDateText, ExpiryTimeText, out d ) ? d : (DateTime?) null;
					default:
						return null;
				}
			}
		}

		/// <summary>
		/// Reads an expiry. Blanks and what will not read are reported as a problem
		/// rather than guessed at.
		/// </summary>
		public static bool TryParseWhen( string date, string time, out DateTime when )
		{
			// The date and time are joined with one space and the whole string trimmed again, so a
			// blank date or time still reads as the other part alone, and both blank gives an
			// empty string that fails to parse.
			return DateTime.TryParse( ( ( date ?? "" ).Trim() + " " + ( time ?? "" ).Trim() ).Trim(),
				CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces, out when );
		}

		/// <summary>
		/// What is wrong with this, in an order the person may act on.
		/// </summary>
		public List<string> Problems()
		{
			List<string> result = new List<string>();
			// Blank and bad-character checks use the trimmed, upper-cased symbol, so "  aapl " is
			// accepted as "AAPL".
			if( "".Equals( CleanSymbol ) )
				result.Add( "Enter a symbol." );
			else if( CleanSymbol.IndexOfAny( new char[] { '{', '}', '"', '\\' } ) >= 0 )
				result.Add( "The symbol has a character that cannot be used." );
			if( Price == null )
			{
				if( string.IsNullOrWhiteSpace( PriceText ) )
					result.Add( "Enter the alert price." );
				else
					result.Add( "The alert price is not a number." );
			}
			else if( Price.Value <= 0d )
				result.Add( "The alert price must be more than zero." );
			if( !string.IsNullOrWhiteSpace( CancelText ) )
			{
				if( CancelPrice == null )
					result.Add( "The cancel price must be a number more than zero." );
			}
			// Expiry dates are checked only for Custom; Close and Week are worked out and cannot
			// fail.
			if( Expiry == ChartPriceAlertExpiry.Custom )
			{
				DateTime d;
				if( !TryParseWhen( ExpiryDateText, ExpiryTimeText, out d ) )
					result.Add( "Enter the expiration as a date and a time." );
				else if( d <= Clock() )
					result.Add( "That expiration has already passed." );
			}
			return result;
		}

		/// <summary>
		/// Builds the whole problem list each call, so it always matches the current text.
		/// </summary>
		public bool IsValid => Problems().Count == 0;

		/// <summary>
		/// A warning that does not stop the alert from being saved.
		/// </summary>
		public string Warning
		{
			get
			{
				// No warning is given while the price is missing or not above zero, since Problems
				// already reports that.
				if( Price == null || Price.Value <= 0d )
					return null;
				// Last.Value is read in the message, so this relies on WouldFireAtOnce returning
				// false whenever Last is null.
				if( ChartPriceAlertRules.WouldFireAtOnce( Last, Price.Value, FromBelow ) )
					return "This alert may fire at once: the price is " + ChartPriceAlertRules.Price( Last.Value ) + " now.";
				double? cancel = CancelPrice;
				// From below, the cancel must sit under the alert price; for example alert 50 and
				// cancel 52 trips this warning, while cancel 48 does not.
				if( cancel != null && ( FromBelow ? cancel.Value >= Price.Value : cancel.Value <= Price.Value ) )
					return "The cancel price should be " + ( FromBelow ? "below" : "above" ) + " the alert price, or the alert is cancelled as soon as it starts.";
				return null;
			}
		}

		/// <summary>
		/// The sentence describing the alert, or empty while the symbol or price is missing.
		/// </summary>
		public string Sentence
		{
			get
			{
				// The same guards as Problems apply, so a sentence is never built from a missing
				// or non-positive price.
				if( "".Equals( CleanSymbol ) || Price == null || Price.Value <= 0d )
					return "";
				return ChartPriceAlertRules.Sentence( CleanSymbol, Price.Value, FromBelow, ExpiresAt, CancelPrice, Clock() );
			}
		}

		/// <summary>
		/// Where nothing has been typed in.
		/// </summary>
		public ChartPriceAlertDraft()
		{
		}
	}
}
