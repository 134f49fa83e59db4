// Stand-in for the trading platform's API (TradingPlatform.BusinessLayer): Core.Instance holds the
// platform's symbols and answers the look-ups GexBridge makes. The platform's own assembly replaces it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TradingPlatform.BusinessLayer
{
    public class Loggers
    {
        public void Log(string message, LoggingLevel level, string connectionId)
        {
            Console.WriteLine(message);
        }
    }

    public class Core
    {
        public static Core Instance { get; } = new Core();

        readonly List<Symbol> _symbols = new List<Symbol>();

        public Loggers Loggers { get; } = new Loggers();

        /// <summary>Every symbol the platform holds, as a snapshot.</summary>
        public Symbol[] Symbols
        {
            get
            {
                lock (_symbols) return _symbols.ToArray();
            }
        }

        /// <summary>Host side: the platform learns of a symbol.</summary>
        public void AddSymbol(Symbol symbol)
        {
            lock (_symbols) _symbols.Add(symbol);
        }

        public IList<OptionSerie> GetOptionSeries(Symbol underlier)
        {
            return GetOptionSeries(new GetOptionSeriesRequestParameters { UnderlierId = underlier.Id, ConnectionId = underlier.ConnectionId });
        }

        /// <summary>One serie per distinct expiry among the options of the underlier.</summary>
        public IList<OptionSerie> GetOptionSeries(GetOptionSeriesRequestParameters request)
        {
            return OptionsOf(request.UnderlierId, request.ConnectionId)
                .Select(o => o.ExpirationDate.Date).Distinct().OrderBy(d => d)
                .Select(d => new OptionSerie
                {
                    Id = SerieId(request.UnderlierId, d),
                    ExpirationDate = d,
                    UnderlierId = request.UnderlierId,
                    ConnectionId = request.ConnectionId
                })
                .ToList();
        }

        public IList<Symbol> GetStrikes(OptionSerie serie)
        {
            return GetStrikes(new GetStrikesRequestParameters { UnderlierId = serie.UnderlierId, SerieId = serie.Id, ConnectionId = serie.ConnectionId });
        }

        /// <summary>The option symbols of the serie.</summary>
        public IList<Symbol> GetStrikes(GetStrikesRequestParameters request)
        {
            return OptionsOf(request.UnderlierId, request.ConnectionId)
                .Where(o => SerieId(request.UnderlierId, o.ExpirationDate.Date) == request.SerieId)
                .ToList();
        }

        /// <summary>Symbols whose name holds the filter (case and a leading '/' ignored), of the listed
        /// types when some are listed, on the connection when one is given.</summary>
        public IList<Symbol> SearchSymbols(SearchSymbolsRequestParameters request)
        {
            string filter = (request.FilterName ?? "").TrimStart('/');
            return Symbols.Where(s => (s.Name ?? "").TrimStart('/').Contains(filter, StringComparison.OrdinalIgnoreCase)
                    && (request.SymbolTypes == null || request.SymbolTypes.Count == 0 || request.SymbolTypes.Contains(s.SymbolType))
                    && (request.ConnectionId == null || s.ConnectionId == request.ConnectionId))
                .ToList();
        }

        IEnumerable<Symbol> OptionsOf(string underlierId, string connectionId)
        {
            return Symbols.Where(s => s.SymbolType == SymbolType.Options && s.Underlier != null && s.Underlier.Id == underlierId
                && (connectionId == null || s.ConnectionId == connectionId));
        }

        static string SerieId(string underlierId, DateTime expiry)
        {
            return underlierId + "/" + expiry.ToString("yyyy-MM-dd");
        }
    }
}
