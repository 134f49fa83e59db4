// Stand-in for the trading platform's API (TradingPlatform.BusinessLayer): the plain values, parameter
// classes and enums that GexBridge uses, written from its calls. The platform's own assembly replaces it.
using System;
using System.Collections.Generic;

namespace TradingPlatform.BusinessLayer
{
    public enum SymbolType { Futures, Options, Indexes }

    public enum OptionType { Call, Put }

    public enum PriceType { Open, High, Low, Close, Volume }

    public enum SeekOriginHistory { End }

    public enum Period { MIN1 }

    public enum LoggingLevel { System }

    public enum SubscribeQuoteType { Level2 }

    public enum AggregateMethod { ByPriceLVL, None }

    public enum ImplicitOrderBookType { Implied }

    public class Last
    {
        public double Price { get; set; }
        public double Size { get; set; }
    }

    public class Quote
    {
        public double Bid { get; set; }
        public double Ask { get; set; }
    }

    public class Level2Quote
    {
        public double Price { get; set; }
        public double Size { get; set; }
        public bool Closed { get; set; }
    }

    public class DOMQuote
    {
        public List<Level2Quote> Bids { get; } = new List<Level2Quote>();
        public List<Level2Quote> Asks { get; } = new List<Level2Quote>();
    }

    public class Level2Item
    {
        public double Price { get; set; }
        public double Size { get; set; }
    }

    public class DepthOfMarketAggregatedCollections
    {
        public Level2Item[] Bids { get; set; }
        public Level2Item[] Asks { get; set; }
    }

    public class GetLevel2ItemsParameters
    {
        public int LevelsCount { get; set; }
        public AggregateMethod AggregateMethod { get; set; }
        public bool GetMBOItems { get; set; }
        public ImplicitOrderBookType ImplicitOrderBookType { get; set; }
    }

    public class OptionSerie
    {
        public string Id { get; set; }
        public DateTime ExpirationDate { get; set; }
        internal string UnderlierId { get; set; }
        internal string ConnectionId { get; set; }
    }

    public class GetOptionSeriesRequestParameters
    {
        public string UnderlierId { get; set; }
        public string ConnectionId { get; set; }
    }

    public class GetStrikesRequestParameters
    {
        public string UnderlierId { get; set; }
        public string SerieId { get; set; }
        public string ConnectionId { get; set; }
    }

    public class SearchSymbolsRequestParameters
    {
        public string FilterName { get; set; }
        public List<SymbolType> SymbolTypes { get; set; }
        public string ConnectionId { get; set; }
    }

    /// <summary>
    /// Empty in this stub, so OnUpdate gets no reason for the call; the platform's UpdateArgs
    /// reports one, such as a new bar or a new tick.
    /// </summary>
    public class UpdateArgs
    {
    }

    public interface IVolumeAnalysisIndicator
    {
        bool IsRequirePriceLevelsCalculation { get; }
        void VolumeAnalysisData_Loaded();
    }
}
