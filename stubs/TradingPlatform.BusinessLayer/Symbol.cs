// Stand-in for the trading platform's API (TradingPlatform.BusinessLayer): a symbol with its last trade,
// its level-2 book and its 1-minute bars; the host delivers market data through it. The platform's own
// assembly replaces it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradingPlatform.BusinessLayer
{
    public class Symbol
    {
        readonly List<HistoryItemBar> _bars = new List<HistoryItemBar>();

        public string Id { get; set; }
        public string Name { get; set; }
        public string Root { get; set; }
        public SymbolType SymbolType { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string ConnectionId { get; set; }
        public double StrikePrice { get; set; }
        public OptionType OptionType { get; set; }
        public double OpenInterest { get; set; }
        /// <summary>Host side: the future an option is written on.</summary>
        public Symbol Underlier { get; set; }
        public double Last { get; private set; }
        public DepthOfMarket DepthOfMarket { get; } = new DepthOfMarket();

        public event Action<Symbol, Last> NewLast;
        public event Action<Symbol, Quote> NewQuote;
        public event Action<Symbol, Level2Quote, DOMQuote> NewLevel2;

        /// <summary>The symbol's bars that fall in [from, to].</summary>
        public HistoricalData GetHistory(Period period, DateTime from, DateTime to)
        {
            return new HistoricalData(this, from, to);
        }

        /// <summary>Host side: a trade.</summary>
        public void AddTrade(double price, double size)
        {
            Last = price;
            NewLast?.Invoke(this, new Last { Price = price, Size = size });
        }

        /// <summary>Host side: a quote.</summary>
        public void AddQuote(double bid, double ask)
        {
            NewQuote?.Invoke(this, new Quote { Bid = bid, Ask = ask });
        }

        /// <summary>Host side: level-2 changes of one side; a size of 0 closes the level.</summary>
        public void AddLevel2(bool bid, IEnumerable<(double Price, double Size)> changes)
        {
            var dom = new DOMQuote();
            foreach ((double price, double size) in changes)
            {
                DepthOfMarket.Set(bid, price, size);
                (bid ? dom.Bids : dom.Asks).Add(new Level2Quote { Price = price, Size = size, Closed = size <= 0 });
            }
            List<Level2Quote> changed = bid ? dom.Bids : dom.Asks;
            if (changed.Count > 0) NewLevel2?.Invoke(this, changed[changed.Count - 1], dom);
        }

        /// <summary>Host side: a 1-minute bar; one with the same time is replaced.</summary>
        public void AddBar(HistoryItemBar bar)
        {
            lock (_bars)
            {
                _bars.RemoveAll(b => b.TimeLeft == bar.TimeLeft);
                int at = _bars.FindIndex(b => b.TimeLeft > bar.TimeLeft);
                _bars.Insert(at < 0 ? _bars.Count : at, bar);
            }
        }

        internal int CountBetween(DateTime from, DateTime to)
        {
            lock (_bars) return Bound(to, true) - Bound(from, false);
        }

        /// <summary>The bar at the offset back from the newest of those in [from, to].</summary>
        internal HistoryItemBar BarBetween(DateTime from, DateTime to, int offset)
        {
            lock (_bars)
            {
                int first = Bound(from, false), end = Bound(to, true);
                if (offset < 0 || offset >= end - first) throw new ArgumentOutOfRangeException(nameof(offset));
                return _bars[end - 1 - offset];
            }
        }

        /// <summary>Index of the first bar later than the time (after) or not earlier than it; bars are sorted.</summary>
        int Bound(DateTime time, bool after)
        {
            int lo = 0, hi = _bars.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (_bars[mid].TimeLeft < time || (after && _bars[mid].TimeLeft == time)) lo = mid + 1;
                else hi = mid;
            }
            return lo;
        }
    }

    public class DepthOfMarket
    {
        readonly SortedDictionary<double, double> _bids = new SortedDictionary<double, double>();
        readonly SortedDictionary<double, double> _asks = new SortedDictionary<double, double>();

        /// <summary>The current book, bids highest first, asks lowest first, at most LevelsCount a side.
        /// One level a price, so every aggregation variant gives the same book.</summary>
        public DepthOfMarketAggregatedCollections GetDepthOfMarketAggregatedCollections(GetLevel2ItemsParameters parameters)
        {
            lock (_bids)
            {
                return new DepthOfMarketAggregatedCollections
                {
                    Bids = _bids.Reverse().Take(parameters.LevelsCount).Select(kv => new Level2Item { Price = kv.Key, Size = kv.Value }).ToArray(),
                    Asks = _asks.Take(parameters.LevelsCount).Select(kv => new Level2Item { Price = kv.Key, Size = kv.Value }).ToArray()
                };
            }
        }

        internal void Set(bool bid, double price, double size)
        {
            lock (_bids)
            {
                SortedDictionary<double, double> side = bid ? _bids : _asks;
                if (size > 0) side[price] = size;
                else side.Remove(price);
            }
        }
    }
}
