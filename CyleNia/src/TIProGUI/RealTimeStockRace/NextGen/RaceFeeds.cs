using System;
using System.Collections.Generic;
using System.Linq;
using CyleNia.MiscSupport;
using CyleNia.ZenbeLio;
using CyleNia.ZenbeLio.Interfaces;

namespace CyleNia.TIProGUI.RealTimeStockRace.NextGen
{
	using MarketData = DalneVia.Clients.MarketData;
	using Models = DalneVia.Models;

	/// <summary>
	/// Turns the race's roster into server feeds, and re-aims them when the
	/// column is switched.
	/// </summary>
	internal class RaceFeeds
	{
		public RaceFeeds(ISendManager sendManager)
		{
			_sendManager = sendManager;
			MarketData.MarketDataClient.Instance.AddCallbacks(OnTradeQuote, OnConnectionFailed);
		}

		public bool AlsoFetch(string column)
		{
			if (string.IsNullOrWhiteSpace(column)) return false;
			// A column already requested, compared after trimming, returns false and leaves the
			// running feeds alone.
			lock (_gate) { if (!_extra.Add(column.Trim())) return false; }
			// Every feed is dropped so that the next Follow treats every symbol as arriving and
			// requests the new column too.
			StopAll();      // the next Follow rebuilds each feed with the columns it missed
			return true;
		}

		private const string QuoteLabel = "next-gen-stock-race";

		/// <summary>A feed passes the bare column; so may a caller.</summary>
		private static string Bare(string column)
		{
			// Example: "c_FCP" becomes "FCP"; a column without the prefix, or null, comes back as
			// it was.
			return (column != null && column.StartsWith("c_")) ? column.Substring(2) : column;
		}

		public void Close()
		{
			StopAll();
			MarketData.MarketDataClient.Instance.RemoveCallbacks(OnTradeQuote, OnConnectionFailed);
		}

		/// <summary>A row for a runner, from its TopList feed.</summary>
		public event Action<string, RowData> Quoted;

		/// <summary>The live PRICE for the symbol, by DalneVia.Clients.MarketData:
		/// symbol, trade price, dollar change, percent change.</summary>
		public event Action<string, double, double, double> Traded;

		public void Follow(ICollection<string> symbols, string basedOn)
		{
			// Changing the based-on column restarts every feed, because each request is built
			// around that column.
			if (basedOn != _basedOn)
			{
				_basedOn = basedOn;
				StopAll();
			}

			// Drop the runners who left; everyone arriving gets a feed
			List<string> leaving;
			// The leaving list is copied under the lock, and Drop takes the lock itself, so the
			// lock is never held while a feed stops.
			lock (_gate) { leaving = _feeds.Keys.Where(s => !symbols.Contains(s)).ToList(); }
			foreach (string gone in leaving) Drop(gone);
			foreach (string arrived in symbols)
			{
				// Symbols that already have a feed keep it; only new arrivals start a request.
				lock (_gate) { if (_feeds.ContainsKey(arrived)) continue; }
				List<string> extra;
				lock (_gate) { extra = _extra.ToList(); }
				Feed feed = new Feed(arrived, _basedOn, _sendManager, extra);
				feed.Quoted += OnQuoted;
				lock (_gate) { _feeds[arrived] = feed; }
				// Start runs after the feed is in the dictionary, so trades for it already pass
				// the check in OnTradeQuote.
				feed.Start();
			}
		}

		/// <summary>One runner has left the race: stop listening for it and
		/// cancel its requests.</summary>
		public void Drop(string symbol)
		{
			if (symbol == null) return;
			Feed feed;
			// Removing it under the lock before Stop means a trade arriving meanwhile for this
			// symbol is no longer passed on.
			lock (_gate) { if (!_feeds.TryGetValue(symbol, out feed)) return; _feeds.Remove(symbol); }
			feed.Quoted -= OnQuoted;
			feed.Stop();
		}

		public void StopAll()
		{
			List<Feed> stopping;
			lock (_gate) { stopping = _feeds.Values.ToList(); _feeds.Clear(); }
			foreach (Feed feed in stopping) { feed.Quoted -= OnQuoted; feed.Stop(); }
		}

		/// <summary>A trade arrived; it is passed on only for a symbol that
		/// is still in the race.</summary>
		private void OnTradeQuote(MarketData.TradeQuote quote)
		{
			if (quote == null || string.IsNullOrEmpty(quote.Symbol)) return;
			// Trades for symbols not in the race, including those under other features' labels,
			// are ignored here.
			lock (_gate) { if (!_feeds.ContainsKey(quote.Symbol)) return; }
			Action<string, double, double, double> handler = Traded;
			if (handler != null) handler(quote.Symbol, quote.TradePrice, quote.DollarChange, quote.PercentChange);
		}

		private void OnConnectionFailed(string why) { }

		private void OnQuoted(string symbol, RowData row)
		{
			Action<string, RowData> handler = Quoted;
			if (handler != null) handler(symbol, row);
		}

		/// <summary>One feed per symbol: a streaming TopList request for its
		/// row, and a trade-quote subscription for its price.</summary>
		private class Feed
		{
			public event Action<string, RowData> Quoted;

			public Feed(string symbol, string basedOn, ISendManager sendManager, List<string> extra)
			{
				_symbol = symbol;
				_basedOn = basedOn;
				_sendManager = sendManager;
				_extra = extra ?? new List<string>();
			}

			public void Start()
			{
				// Stopping first makes Start safe to call again without leaving a second request
				// or subscription behind.
				Stop();
				_listener = new Listener(_symbol);
				_listener.Received += OnReceived;
				TopListRequest request = new TopListRequest
				{
					SingleSymbol = _symbol,
					Streaming = true,
					OutsideMarketHours = true
				};
				string basedOnBare = Bare(_basedOn);
				request.AddExtraColumn("D_Symbol");
				request.AddExtraColumn("D_Name");       // print name, for the captions beside the logo
				request.AddExtraColumn("Price");
				// The based-on column is added once below, so the fixed columns skip it to avoid
				// asking for it twice.
				if ("FCD" != basedOnBare) request.AddExtraColumn("FCD");
				if ("FCP" != basedOnBare) request.AddExtraColumn("FCP");
				if (!string.IsNullOrEmpty(basedOnBare)) request.AddExtraColumn(basedOnBare);
				if ("SmartStopD" != basedOnBare) request.AddExtraColumn("SmartStopD");
				foreach (string extra in _extra)    // the comparison columns (Bare handles old "c_" entries)
				{
					string bare = Bare(extra);
					// Blank entries, and entries equal to the based-on column, are skipped.
					if (!string.IsNullOrEmpty(bare) && basedOnBare != bare) request.AddExtraColumn(bare);
				}
				_token = request.Send(_sendManager, _listener, _symbol);
				// The price too, under a label of this feature's own
				MarketData.MarketDataClient.Instance.SubscribeTradeQuote(QuoteLabel, _symbol, Models.MarketDataType.VWAP);
			}

			public void Stop()
			{
				if (_token != null) { _token.Cancel(); _token = null; }
				if (_listener != null) { _listener.Received -= OnReceived; _listener = null; }
				// Only this symbol under only this feature's label. Anything
				// else on the connection belongs to another subscriber and is
				// not touched.
				MarketData.MarketDataClient.Instance.UnSubscribeTradeQuote(QuoteLabel, new List<string> { _symbol });
			}

			private void OnReceived(string symbol, RowData row)
			{
				Action<string, RowData> handler = Quoted;
				if (handler != null) handler(symbol, row);
			}

			private readonly string _symbol;
			private readonly string _basedOn;
			private readonly ISendManager _sendManager;
			private TopListRequest.Token _token;
			private Listener _listener;
			private readonly List<string> _extra;
		}

		private class Listener : TopListRequest.Listener
		{
			public event Action<string, RowData> Received;

			public Listener(string symbol) { _symbol = symbol; }

			public void OnRowData(List<RowData> rows, DateTime? start, DateTime? end, TopListRequest.Token token)
			{
				// An empty or null batch is ignored, so the last known row for the runner stays in
				// place.
				if (rows == null || rows.Count == 0) return;
				Action<string, RowData> handler = Received;
				// Only the first row is passed on; a request for a single symbol is expected to
				// describe that one runner.
				if (handler != null) handler(_symbol, rows[0]);
			}

			public void OnMetaData(TopListRequest.Token token) { }
			public void OnDisconnect(TopListRequest.Token token) { }

			private readonly string _symbol;
		}
		private readonly Dictionary<string, Feed> _feeds = new Dictionary<string, Feed>();
		private readonly object _gate = new object();
		private readonly ISendManager _sendManager;
		private string _basedOn = "";

		// The comparison columns the server is asked for as well.
		private readonly HashSet<string> _extra = new HashSet<string>();
	}
}
