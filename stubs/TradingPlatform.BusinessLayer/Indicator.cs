// Stand-in for the trading platform's API (TradingPlatform.BusinessLayer): the indicator base class and
// the chart's bars it reads. The platform's own assembly replaces it.
using System;
using System.Collections.Generic;

namespace TradingPlatform.BusinessLayer
{
    public class VolumeAnalysisItem
    {
        public double Volume { get; set; }
        public double BuyVolume { get; set; }
        public double SellVolume { get; set; }
    }

    public class VolumeAnalysisData
    {
        public VolumeAnalysisItem Total { get; set; }
    }

    public class HistoryItemBar
    {
        public DateTime TimeLeft { get; set; }
        public double Open { get; set; }
        public double High { get; set; }
        public double Low { get; set; }
        public double Close { get; set; }
        public double Volume { get; set; }
        public VolumeAnalysisData VolumeAnalysisData { get; set; }
    }

    /// <summary>A symbol's 1-minute bars in a time range, read live: bars added later that fall in the
    /// range are included. A chart is one over all time; indicators attach to it.</summary>
    public class HistoricalData : IDisposable
    {
        readonly Symbol _symbol;
        readonly DateTime _from, _to;
        readonly Dictionary<Indicator, Action<Symbol, Last>> _attached = new Dictionary<Indicator, Action<Symbol, Last>>();

        internal HistoricalData(Symbol symbol, DateTime from, DateTime to)
        {
            _symbol = symbol;
            _from = from;
            _to = to;
        }

        public int Count => _symbol.CountBetween(_from, _to);

        /// <summary>Offset 0 is the newest bar.</summary>
        public HistoryItemBar this[int offset, SeekOriginHistory origin] => _symbol.BarBetween(_from, _to, offset);

        public void Dispose()
        {
        }

        /// <summary>Host side: loads the indicator onto this chart; each trade of the symbol updates it.</summary>
        public void AddIndicator(Indicator indicator)
        {
            indicator.Symbol = _symbol;
            indicator.HistoricalData = this;
            indicator.Init();
            Action<Symbol, Last> update = (s, l) => indicator.Update(new UpdateArgs());
            _attached[indicator] = update;
            _symbol.NewLast += update;
        }

        /// <summary>Host side: removes the indicator from this chart.</summary>
        public void RemoveIndicator(Indicator indicator)
        {
            if (_attached.Remove(indicator, out Action<Symbol, Last> update)) _symbol.NewLast -= update;
            indicator.Clear();
        }
    }

    public abstract class Indicator
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public bool SeparateWindow { get; set; }
        public Symbol Symbol { get; internal set; }
        public HistoricalData HistoricalData { get; internal set; }
        public int Count => HistoricalData != null ? HistoricalData.Count : 0;

        public DateTime Time(int offset)
        {
            return HistoricalData[offset, SeekOriginHistory.End].TimeLeft;
        }

        public double GetPrice(PriceType type, int offset)
        {
            HistoryItemBar bar = HistoricalData[offset, SeekOriginHistory.End];
            switch (type)
            {
                case PriceType.Open: return bar.Open;
                case PriceType.High: return bar.High;
                case PriceType.Low: return bar.Low;
                case PriceType.Close: return bar.Close;
                default: return bar.Volume;
            }
        }

        protected virtual void OnInit()
        {
        }

        protected virtual void OnUpdate(UpdateArgs args)
        {
        }

        protected virtual void OnClear()
        {
        }

        internal void Init() => OnInit();

        internal void Update(UpdateArgs args) => OnUpdate(args);

        internal void Clear() => OnClear();
    }
}
