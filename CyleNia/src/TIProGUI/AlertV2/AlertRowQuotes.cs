using System;
using System.Collections.Generic;
using System.Globalization;
using DalneVia.Clients.MarketData;
using DalneVia.Models;
using MarketClient = DalneVia.Clients.MarketData.MarketDataClient;

namespace CyleNia.TIProGUI.AlertV2
{
	// The ticks the feed hands over: the price, the change in dollars and in
	// percent, and whether a real close exists to change against.
	public sealed class LiveQuote
	{
		public LiveQuote(double price, double dollarChange, double percentChange, bool hasChange)
		{
			Price = price;
			DollarChange = dollarChange;
			PercentChange = percentChange;
			HasChange = hasChange;
		}

		public double Price { get; }

		public double DollarChange { get; }

		public double PercentChange { get; }

		public bool HasChange { get; }
	}

	public sealed class MarketDataGridQuotes : IGridQuoteSource
	{
		/// <summary>
		/// A per-instance source name, so unsubscribing or dropping this source leaves other
		/// subscribers of the same symbols alone.
		/// </summary>
		private readonly string _source =
			"grid-quotes-" + Guid.NewGuid().ToString("N");
		// The full set of symbols subscribed so far.
		private readonly HashSet<string> _subscribed =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, LiveQuote> _latest =
			new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
		private readonly object _gate = new object();
		private bool _hooked;
		private bool _disposed;

		public void Want(IReadOnlyList<string> symbols)
		{
			if (_disposed || !MarketClient.Created)
			{
				return;
			}
			List<string> remove, add;
			lock (_gate)
			{
				CyleNia.TIProGUI.WatchlistV2.WatchlistQuoteFeed.Changes(symbols, _subscribed, out remove, out add);
				foreach (string symbol in remove)
				{
					_subscribed.Remove(symbol);
					// A dropped symbol's quote goes too, so Latest never hands back a price for a
					// symbol no longer followed.
					_latest.Remove(symbol);
				}
				foreach (string symbol in add)
				{
					_subscribed.Add(symbol);
				}
			}
			// The feed calls run outside the lock so a callback arriving on another thread cannot
			// block behind them.
			if (remove.Count > 0)
			{
				MarketClient.Instance.UnSubscribeTradeQuote(_source, remove);
			}
			foreach (string symbol in add)
			{
				MarketClient.Instance.SubscribeTradeQuote(_source, symbol, MarketDataType.NON_COM);
			}
			// Callbacks are hooked once, only after the first symbol is wanted, and stay hooked
			// until Dispose.
			if (!_hooked && _subscribed.Count > 0)
			{
				_hooked = true;
				MarketClient.Instance.AddCallbacks(OnTradeQuote, OnConnection);
			}
		}

		public Dictionary<string, LiveQuote> Latest()
		{
			lock (_gate)
			{
				// A copy, so the caller can read it while feed ticks keep writing under the lock.
				return new Dictionary<string, LiveQuote>(_latest, StringComparer.OrdinalIgnoreCase);
			}
		}

		public void Stop()
		{
			List<string> remove;
			lock (_gate)
			{
				remove = new List<string>(_subscribed);
				_subscribed.Clear();
				_latest.Clear();
			}
			// Stop leaves the callbacks hooked, so a later Want can subscribe again without
			// re-hooking.
			if (remove.Count > 0 && MarketClient.Created)
			{
				MarketClient.Instance.UnSubscribeTradeQuote(_source, remove);
			}
		}

		private void OnTradeQuote(DalneVia.Clients.MarketData.TradeQuote quote)
		{
			if (_disposed || quote == null || string.IsNullOrEmpty(quote.Symbol))
			{
				return;
			}
			double price = (double)quote.TradePrice;
			// Ticks without a usable positive price are dropped and the previous quote is kept.
			if (double.IsNaN(price) || price <= 0.0)
			{
				return;
			}
			// A zero previous close means the change figures have nothing to measure against, so
			// their cells are left as they are.
			bool hasChange = quote.PreviousClosePrice != 0m;
			LiveQuote live = new LiveQuote(
				price,
				(double)quote.DollarChange,
				(double)quote.PercentChange,
				hasChange);
			lock (_gate)
			{
				// A tick past the unsubscribe completing is one packet at most —
				// the symbol left the set, its line should leave with it.
				if (!_subscribed.Contains(quote.Symbol))
				{
					return;
				}
				_latest[quote.Symbol] = live;
			}
		}

		private void OnConnection(string message)
		{
			// Nothing for the grid: a tick landing later carries the cells
			// back.
		}

		public void Dispose()
		{
			if (_disposed)
			{
				return;
			}
			// Set before Stop so a tick arriving meanwhile is ignored by OnTradeQuote.
			_disposed = true;
			// After disposal no callback may edit the grid.
			Stop();
			if (_hooked && MarketClient.Created)
			{
				MarketClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnection);
				_hooked = false;
			}
			if (MarketClient.Created)
			{
				MarketClient.Instance.UnsubscribeSource(_source);
			}
		}
	}

	// Lays live quotes into the Price/FCD/FCP cells of alert rows, one beat
	// at a time, and keeps the feed only while such a column is showing.
	public sealed class GridQuoteOverlay : IDisposable
	{
		public const int BeatMs = 1000;

		// At most this many rows are followed at once.
		public const int MaxFollowed = 60;

		public const string PriceCode = "Price";
		public const string DollarChangeCode = "FCD";
		public const string PercentChangeCode = "FCP";

		private readonly Func<IGridQuoteSource> _make;
		private IGridQuoteSource _source;
		// The quotes as this overlay last laid them into the cells; a quote
		// that is still the same object is not laid again.
		private Dictionary<string, LiveQuote> _known =
			new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);

		public GridQuoteOverlay(Func<IGridQuoteSource> make)
		{
			_make = make;
		}

		// Takes the feed's current quotes as already laid.
		public void NoteSnapshot()
		{
			_known = _source == null
				? new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase)
				: _source.Latest();
		}

		// Stops the feed and forgets what was laid.
		public void Release()
		{
			_source?.Stop();
			_known = new Dictionary<string, LiveQuote>(StringComparer.OrdinalIgnoreCase);
		}

		// One step: follow the snapshot's rows, and lay whatever the feed
		// changed into the cells. Returns how many rows were updated.
		public int Beat(IList<AlertRowV2> rows, IList<CyleNia.ZenbeLio.ColumnInfo> columns,
			bool on, Func<CyleNia.ZenbeLio.ColumnInfo, CyleNia.MiscSupport.RowData, string> format)
		{
			if (!on || rows == null || columns == null || format == null || !Moves(columns))
			{
				// Turning off, or a layout with no feed column, stops the subscription and forgets
				// laid quotes, so the next start lays everything afresh.
				Release();
				return 0;
			}
			List<AlertRowV2> followed = new List<AlertRowV2>();
			List<string> symbols = new List<string>();
			foreach (AlertRowV2 row in rows)
			{
				// Only the first 60 usable rows are followed; rows past that keep whatever their
				// cells hold.
				if (followed.Count == MaxFollowed)
				{
					break;
				}
				if (row == null || string.IsNullOrEmpty(row.Symbol)
					|| row.Source == null)
				{
					continue;
				}
				followed.Add(row);
				symbols.Add(row.Symbol);
			}
			if (symbols.Count == 0)
			{
				Release();
				return 0;
			}
			if (_source == null)
			{
				// Created lazily, so no feed exists until some row actually needs one.
				_source = _make();
			}
			_source.Want(symbols);
			Dictionary<string, LiveQuote> latest = _source.Latest();
			// Symbols whose quote was first laid during this beat, so later rows sharing the
			// symbol are laid as well.
			HashSet<string> fresh = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			int laid = 0;
			foreach (AlertRowV2 row in followed)
			{
				LiveQuote quote;
				if (!latest.TryGetValue(row.Symbol, out quote))
				{
					continue;
				}
				LiveQuote last;
				// Each tick makes a new LiveQuote, so the same object means no tick since last
				// time; the row is skipped.
				if (!fresh.Contains(row.Symbol)
					&& _known.TryGetValue(row.Symbol, out last) && ReferenceEquals(last, quote))
				{
					continue;
				}
				// Recorded before laying, so a quote that changes no cell is not tried again on
				// the next beat.
				_known[row.Symbol] = quote;
				fresh.Add(row.Symbol);
				AlertRowV2 next = Lay(row, columns, quote, format);
				if (next != null && row.Update(next))
				{
					laid++;
				}
			}
			return laid;
		}

		// Whether any column in the item answers to one the feed carries — a
		// layout this overlay cannot do anything for never starts one.
		public static bool Moves(IList<CyleNia.ZenbeLio.ColumnInfo> columns)
		{
			return System.Linq.Enumerable.Any(columns,
				c => c != null && (c.InternalCode == PriceCode
					|| c.InternalCode == DollarChangeCode
					|| c.InternalCode == PercentChangeCode));
		}

		public static AlertRowV2 Lay(AlertRowV2 row, IList<CyleNia.ZenbeLio.ColumnInfo> columns,
			LiveQuote quote, Func<CyleNia.ZenbeLio.ColumnInfo, CyleNia.MiscSupport.RowData, string> format)
		{
			if (row == null || row.Cells == null || row.Source == null || quote == null
				|| row.Cells.Length != columns.Count)
			{
				return null;
			}
			// A fresh data and fresh cells, so nothing shares the live row's
			// dictionary.
			var source = new CyleNia.MiscSupport.RowData();
			foreach (var entry in row.Source.Data)
			{
				source.Data[entry.Key] = entry.Value;
			}
			string[] cells = (string[])row.Cells.Clone();
			bool changed = false;
			for (int i = 0; i < columns.Count; i++)
			{
				CyleNia.ZenbeLio.ColumnInfo column = columns[i];
				if (column == null || string.IsNullOrEmpty(column.WireName))
				{
					continue;
				}
				double value;
				switch (column.InternalCode)
				{
					case PriceCode:
						value = quote.Price;
						break;
					case DollarChangeCode:
						if (!quote.HasChange)
						{
							continue;
						}
						value = quote.DollarChange;
						break;
					case PercentChangeCode:
						if (!quote.HasChange)
						{
							continue;
						}
						value = quote.PercentChange;
						break;
					default:
						continue;
				}
				if (double.IsNaN(value) || double.IsInfinity(value))
				{
					continue;
				}
				// Wire precision, not a two-decimal display, so a small move
				// is still a move.
				source.Data[column.WireName] = value.ToString("0.########",
					CultureInfo.InvariantCulture);
				string text = format(column, source);
				if (!string.Equals(text, cells[i], StringComparison.Ordinal))
				{
					cells[i] = text;
					changed = true;
				}
			}
			if (!changed)
			{
				// Null tells Beat nothing changed, so the row is not updated or counted.
				return null;
			}
			return new AlertRowV2
			{
				Cells = cells,
				Source = source,
				Direction = row.Direction,
				Sequence = row.Sequence,
				Exchange = row.Exchange
			};
		}

		public void Dispose()
		{
			_source?.Dispose();
			_source = null;
		}
	}
}
