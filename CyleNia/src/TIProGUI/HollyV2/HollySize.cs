using System;
using System.Globalization;

namespace CyleNia.TIProGUI.HollyV2
{
	/// <summary>
	/// The size of each trade, in dollars or shares, translated into shares at every entry.
	/// </summary>
	public sealed class HollySize
	{
		public const double DefaultDollars = 1500.0;
		public const double DefaultShares = 100.0;

		/// <summary>
		/// The dollar size a customer starts from: the configured default when it is a usable
		/// positive number, otherwise <see cref="DefaultDollars"/>.
		/// </summary>
		public static double StartingDollars
		{
			get
			{
				double v = GuiEnvironment.HollyDefaultDollars;
				return !double.IsNaN(v) && !double.IsInfinity(v) && v > 0 ? v : DefaultDollars;
			}
		}

		public SizeMode Mode { get; set; }
		/// <summary>
		/// Every new size starts in dollars at the configured default, since Mode defaults to
		/// Dollars.
		/// </summary>
		public double Amount { get; set; } = StartingDollars;

		public HollySize() { }

		public HollySize(SizeMode mode, double amount)
		{
			Mode = mode;
			Amount = amount;
			Clamp();
		}

		public HollySize Clone()
		{
			return new HollySize(Mode, Amount);
		}

		/// <summary>Replaces an unusable amount with the mode's default; shares are whole and at least one.</summary>
		public void Clamp()
		{
			if (double.IsNaN(Amount) || double.IsInfinity(Amount) || Amount <= 0)
			{
				// An unusable amount takes the current mode's default, so switching mode first
				// matters.
				Amount = Mode == SizeMode.Shares ? DefaultShares : StartingDollars;
			}
			if (Mode == SizeMode.Shares)
			{
				// E.g. 2.4 shares becomes 2, and 0.3 becomes 1.
				Amount = Math.Max(1, Math.Round(Amount));
			}
		}

		/// <summary>Shares bought or shorted on one trade opened at this price.</summary>
		public double SharesAt(double entry)
		{
			if (Mode == SizeMode.Shares)
			{
				return Amount;
			}
			if (entry <= 0)
			{
				return 0;
			}
			// Always at least one share even when the dollar amount is below the price: $1500 at
			// $40 gives 37.
			return Math.Max(1, Math.Floor(Amount / entry));
		}

		/// <summary>What that position is worth, in dollars.</summary>
		public double NotionalAt(double entry)
		{
			// In dollar mode this is the set amount, not shares times price, so it can differ from
			// the rounded-down position.
			return Mode == SizeMode.Dollars ? Amount : Amount * entry;
		}

		/// <summary>
		/// Dollars a trade made, given the per-share move it realised.
		/// </summary>
		public double Pnl(double entry, double perShareMove)
		{
			return perShareMove * SharesAt(entry);
		}

		public static HollySize FromText(SizeMode mode, string text)
		{
			double value;
			// Thousands separators and a dollar sign are stripped; anything unparsable becomes
			// NaN, which Clamp turns into the mode's default.
			if (!double.TryParse((text ?? "").Replace(",", "").Replace("$", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
			{
				value = double.NaN;
			}
			return new HollySize(mode, value);
		}

		public static SizeMode ParseMode(string text, SizeMode fallback)
		{
			if (string.Equals(text, "Shares", StringComparison.OrdinalIgnoreCase)) return SizeMode.Shares;
			if (string.Equals(text, "Dollars", StringComparison.OrdinalIgnoreCase)) return SizeMode.Dollars;
			return fallback;
		}

		public override string ToString()
		{
			return Mode == SizeMode.Shares
				? Amount.ToString("N0", CultureInfo.InvariantCulture) + " sh"
				: "$" + Amount.ToString("N0", CultureInfo.InvariantCulture);
		}
	}
}
