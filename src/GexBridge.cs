/*
 * Runs as a chart indicator that opens a loopback TCP listener and streams newline-delimited JSON
 * objects to every connected client: trade prices, depth-of-market snapshots, one-minute bars with
 * a buy/sell split, option quotes and trades, cross-market prices and a periodic symbol census.
 * OnInit derives the futures root from the chart symbol, binds a port and starts timers. Primary
 * instances also attach level-2 and trade handlers and look for a deeper book. Platform event
 * handlers update shared state such as the accumulated book, the option quote cache and the last
 * price. Thread-pool timers read that state and send through BroadcastRaw. OnClear sets the closed
 * flag first and then detaches every handler recorded in the symbol maps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TradingPlatform.BusinessLayer;

namespace GexBridge
{
    /// <summary>
    /// The indicator lifecycle (OnInit, OnUpdate, OnClear) and the volume-analysis interface share
    /// one object, so every field below is touched both by platform event threads and by the timer
    /// callbacks started in OnInit.
    /// </summary>
    public class GexBridge : Indicator, IVolumeAnalysisIndicator
    {
        private int _port;           // bound port (8770/8780/8790 for NQ/ES/GC, 8771-8778 otherwise)
        private volatile bool _closed; // set by OnClear; hook, tape and update paths check it and return at once
        /// <summary>
        /// Roots that HookCross watches on NQ-family instances. Entries starting with '$' match on
        /// exact core name with no type or expiry test (see IsCrossMatch); the others must be live
        /// futures.
        /// </summary>
        static readonly string[] CrossWant = { "ES", "YM", "RTY", "ZN", "6E", "GC", "CL", "VX", "$TICK", "$ADD" };
        /// <summary>
        /// ChartRoot uses these letters to strip the month code before the year digits, and
        /// IsCrossMatch uses them to validate a dated contract name.
        /// </summary>
        static readonly string MonthCodes = "FGHJKMNQUVXZ";  // futures month codes
        /// <summary>
        /// HookOptionsCore, HarvestDerivatives and RequestChain stop adding symbols at this count,
        /// and SendOpts stops emitting lines at it.
        /// </summary>
        const int MaxOpts = 1500;                             // cap on hooked option symbols
        const double OPT_BAND = 0.15;                        // keep only strikes within ±15% of spot
        /// <summary>
        /// Both bar paths in SendBarsCore use this window. In the cached depth-symbol path the
        /// split is added only when the chart looks like a live one-minute series.
        /// </summary>
        const int FlowBars = 150;                            // newest bars that carry a buy/sell volume split
        /// <summary>
        /// Stays null when OnInit could not bind any port; the method then returns before any
        /// handler or timer exists, so the instance sends nothing.
        /// </summary>
        TcpListener _listener;
        /// <summary>
        /// _domTimer fires every 50 ms and _barTimer every 15 s; both are created only on primary
        /// instances.
        /// </summary>
        Timer _domTimer, _barTimer;
        volatile bool _vaReady;
        /// <summary>
        /// Latest raw DOMQuote delivered to OnLevel2. SendDom falls back to it only when neither
        /// the aggregated nor the accumulated book has at least as many levels.
        /// </summary>
        volatile DOMQuote _book;
        /// <summary>
        /// ES or MES future whose trades OnEsLast forwards; HookEs sets it, and only NQ-family
        /// instances call HookEs.
        /// </summary>
        Symbol _es;
        Timer _crossTimer;
        /// <summary>
        /// Set to 1 while HookCross runs. It is swapped with Interlocked, so the first call from
        /// OnInit and the 2-minute timer never run the body together.
        /// </summary>
        int _inCross;
        // Accumulated DOM book: every level ever seen (bids+asks) is retained and updated/removed per OnLevel2
        // event; it is served as the DOM source whenever the aggregated depth collections are shallower.
        readonly object _accLock = new object();
        /// <summary>
        /// Keys are prices in ascending order, so the best bid is the last key and the best ask is
        /// the first key of _accAsk; values are sizes. All access goes through _accLock.
        /// </summary>
        readonly SortedDictionary<double, double> _accBid = new SortedDictionary<double, double>();
        readonly SortedDictionary<double, double> _accAsk = new SortedDictionary<double, double>();
        // Ghost-level pruning: every level is timestamped at its last OnLevel2 update; every few seconds we drop
        // levels that are BOTH far from the mid (>2.5% away) AND not reaffirmed recently (>10 min).
        readonly Dictionary<double, long> _accBidTs = new Dictionary<double, long>();
        /// <summary>
        /// Both timestamp maps hold Unix milliseconds. A key enters or leaves a timestamp map
        /// together with the same key in its size map, in both OnLevel2 and PruneGhosts.
        /// </summary>
        readonly Dictionary<double, long> _accAskTs = new Dictionary<double, long>();
        // Crossed-book quarantine: while the best bid sits ABOVE the best ask, the staler side of the crossed
        // top-of-book is dropped (when both are equally fresh, the one farther from the last trade price),
        // so every consumer reads a clean spread. Runs at the start of each prune.
        readonly List<double> _pruneScratch = new List<double>();   // reused across prunes to avoid per-call allocation
        /// <summary>
        /// Unix ms of the last PruneGhosts run; OnLevel2 prunes at most once every 4 s.
        /// </summary>
        long _lastPrune;

        public int BridgePort = 8770; // base port; non-primary instances bind the first free port in BridgePort+1..+8
        string _root = "NQ";          // futures root this chart instance serves (derived from the chart symbol)
        volatile float _lastPxF;      // last trade price (float) for ghost classification and the strike band
        /// <summary>
        /// Counts only SendDom ticks that found a connected client, and sets the diagnostic cadence
        /// there.
        /// </summary>
        int _diagTick;
        /// <summary>
        /// Connected sockets, at most 16 (enforced in OnAccept). Every access takes this list's
        /// lock, and BroadcastRaw writes while holding it.
        /// </summary>
        readonly List<TcpClient> _clients = new List<TcpClient>();
        Timer _esTimer, _probeTimer, _optHookTimer, _optSendTimer;
        readonly Dictionary<string, Symbol> _cross = new Dictionary<string, Symbol>();     // root -> Symbol
        /// <summary>
        /// Reverse of _cross (symbol Id to root), so OnCrossLast can tell which root a trade
        /// belongs to. Both maps change together under the _cross lock.
        /// </summary>
        readonly Dictionary<string, string> _crossBySymId = new Dictionary<string, string>();
        /// <summary>
        /// Unix ms of the last 'x' message per root, used for OnCrossLast's 300 ms throttle and
        /// guarded by the _cross lock.
        /// </summary>
        readonly Dictionary<string, long> _xLastMs = new Dictionary<string, long>();
        /// <summary>
        /// Last CROSS summary line written to the log. HookCross logs again only when the line
        /// changes, and SendProbe embeds it in the probe message.
        /// </summary>
        string _crossLastLog = "";

        Symbol _ul;                                       // nearest-expiry futures underlier with option series (drives the chain)
        /// <summary>
        /// The underlier scan runs at most every 5 min while _ul is null. After the first hook,
        /// chain requests run at most every 2 min.
        /// </summary>
        long _lastUlScanMs, _lastChainMs;
        bool _chainLogged;
        string _candLast = "";                            // last logged futures-candidate list
        readonly Dictionary<string, Symbol> _opts = new Dictionary<string, Symbol>(); // derivative symbol Id -> Symbol
        readonly Dictionary<string, double[]> _optQ = new Dictionary<string, double[]>(); // OnOptQuote cache: Id->[bid,ask]; OnOptLast reads it
        readonly object _optsLock = new object();         // coherence: hook paths + OnClear both mutate _opts
        int _inHook;                                      // re-entrancy guard for HookOptions
        int _inBars;                                      // SendBars/SendBarsCore re-entrancy guard (see SendBars)
        bool _strikeDiag;                                 // one-shot STRIKE shape diagnostic
        bool _apiDiag;                                    // one-shot raw-API strike-discovery diagnostic
        bool _derivDiag;                                  // one-shot AvailableDerivatives diagnostic
        Symbol _depthSym;   // the symbol carrying the deepest L2 book
        bool _enumLogged;   // log first SYMCENSUS sweep so we see root/type/conn of every symbol
        bool _l2logged;
        readonly HashSet<string> _taped = new HashSet<string>();   // symbol Ids already carrying the per-trade
                                                                   // tape handler (OnOptLast)
        readonly Dictionary<string, long> _subStampMs = new Dictionary<string, long>(); // symbol Id -> last forced L2 subscribe
        Symbol _hbSym;                                    // symbol whose 1-minute history is cached in _hb
        /// <summary>
        /// _lastHistFetchMs limits history downloads to one per minute. OnLast stamps _lastTradeMs.
        /// _lastReapMs holds a TickCount64 value that limits ReapDeadClientsLocked to one pass
        /// every 2 s.
        /// </summary>
        long _lastHistFetchMs, _lastTradeMs, _lastReapMs;
        /// <summary>
        /// One-minute bars of the depth symbol, sorted by time and trimmed to the last 3 days. 3 ×
        /// 1440 = 4320 bars fit within the initial capacity.
        /// </summary>
        readonly List<BarL> _hb = new List<BarL>(6000);
        /// <summary>
        /// Bar times in messages are whole seconds since this instant.
        /// </summary>
        static readonly DateTime _epochUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // One listener port per product family: NQ/MNQ -> 8770, ES/MES -> 8780, GC/MGC -> 8790.
        static int AssetPort(string root)
        {
            // Only an exact root matches. NQ and MNQ share 8770, so a second primary instance of
            // the same family fails to bind and stays inert.
            if (root == "NQ" || root == "MNQ") return 8770;
            if (root == "ES" || root == "MES") return 8780;
            if (root == "GC" || root == "MGC") return 8790;
            return 0; // everything else is a secondary instance
        }
        /// <summary>
        /// Primary instances attach the chart's L2 and trade handlers and run the DOM and bar
        /// timers. Secondary ones serve only option data and probes.
        /// </summary>
        bool Primary => AssetPort(_root) > 0;

        /// <summary>True when this instance serves the NQ family.</summary>
        bool IsNq => _root == "NQ" || _root == "MNQ";

        /// <summary>Band gate for hooking — a strike outside ±OPT_BAND of the last trade price is not hooked.
        /// Unknown spot or strike passes.</summary>
        private bool InBand(Symbol sym)
        {
            try
            {
                // Example: spot 20000 gives a band of 0.15 × 20000 = 3000, so strikes from 17000
                // to 23000 are hooked and 16900 is not. Until OnLast has stored a price, every
                // strike passes.
                double spot = _lastPxF;
                if (spot <= 0) return true;
                double strike = sym.StrikePrice;
                if (strike <= 0) return true;
                return Math.Abs(strike - spot) <= OPT_BAND * spot;
            }
            catch
            {
                // A symbol whose StrikePrice throws is hooked rather than skipped.
                return true;
            }
        }

        /// <summary>
        /// Classify reads only the per-bar totals of the volume analysis data.
        /// </summary>
        public bool IsRequirePriceLevelsCalculation => false;

        public void VolumeAnalysisData_Loaded()
        {
            _vaReady = true;
        }

        public GexBridge()
        {
            Name = "GEX Bridge";
            Description = "Streams live price + DOM to the Python GEX app (localhost:8770).";
            SeparateWindow = false;
        }

        private static void LogLine(string message)
        {
            Core.Instance.Loggers.Log(message, LoggingLevel.System, null);
        }

        protected override void OnInit()
        {
            // The root comes from the chart symbol name. It decides the port, the primary role,
            // and which option and futures names match later.
            _root = ChartRoot();
            int assetPort = AssetPort(_root);
            // Example: an ES chart gives assetPort 8780 and the one-port range 8780..8780. A CL
            // chart gives 0, so with the default BridgePort the ports 8771..8778 are tried in
            // order.
            int lastPort = assetPort > 0 ? assetPort : BridgePort + 8;
            for (int port = assetPort > 0 ? assetPort : BridgePort + 1; port <= lastPort; port++)
            {
                try
                {
                    _listener = new TcpListener(IPAddress.Loopback, port);
                    _listener.Start();
                    // Accepting starts here, and OnAccept re-arms itself after every connection.
                    _listener.BeginAcceptTcpClient(OnAccept, null);
                    _port = port;
                    LogLine("GexBridge[" + _root + (Primary ? "/PRIMARY" : "") + "] listening on 127.0.0.1:" + port);
                    break;
                }
                catch
                {
                    // The half-started listener is stopped so a failed bind leaves no socket open
                    // before the next port is tried.
                    try { _listener?.Stop(); } catch { }
                    _listener = null;
                }
                // A primary instance tries only its family port; if that bind fails, no other port
                // is tried.
                if (Primary) break;
            }
            if (_listener == null)
            {
                LogLine("GexBridge[" + _root + "] listen FAILED (no free port) - instance inert");
                return;
            }
            if (Primary)
            {
                try
                {
                    // Symbol is the indicator's chart symbol here. ForceDeepLevel2 may later move
                    // this handler and OnLast to a symbol with a deeper book.
                    Symbol.NewLevel2 += OnLevel2;
                    LogLine("GexBridge L2-SUBSCRIBED (v4 ES+tape build)");
                }
                catch (Exception ex)
                {
                    LogLine("GexBridge L2 subscribe FAILED: " + ex.Message);
                }
            }
            if (Primary)
            {
                try { Symbol.NewLast += OnLast; }
                catch (Exception ex) { LogLine("GexBridge NewLast FAILED: " + ex.Message); }
            }
            // Runs after both chart handlers are attached, because on a switch it detaches them
            // from DepthSymbol and attaches them to the chosen symbol.
            if (Primary) ForceDeepLevel2();
            if (IsNq)
            {
                try { HookEs(); }
                catch (Exception ex) { LogLine("GexBridge ES hook FAILED: " + ex.Message); }
            }
            if (IsNq)
            {
                try { HookCross(); }
                catch (Exception ex) { LogLine("GexBridge CROSS hook FAILED: " + ex.Message); }
            }
            if (IsNq)
                _crossTimer = new Timer(_ => { try { HookCross(); } catch { } }, null, 120000, 120000);
            if (Primary)
                _domTimer = new Timer(_ => SendDom(), null, 500, 50);
            if (Primary)
                _barTimer = new Timer(_ => SendBars(), null, 1000, 15000);
            if (IsNq)
            {
                _esTimer = new Timer(_ =>
                {
                    try
                    {
                        // Rehooks when no ES is held, or when the held one is on a different
                        // connection than the chart. HookEs returns early if it picks the same
                        // symbol again.
                        if (_es == null || (Symbol != null && _es.ConnectionId != Symbol.ConnectionId))
                            HookEs();
                    }
                    catch { }
                }, null, 300000, 300000);
            }
            // The probe runs after 1 min and then every 10 min. Option hooking runs every 20 s,
            // and option quote snapshots every 5 s starting after 2 min. These three timers run on
            // secondary instances too.
            _probeTimer = new Timer(_ => SendProbe(), null, 60000, 600000);
            _optHookTimer = new Timer(_ => { try { HookOptions(); } catch { } }, null, 20000, 20000);
            _optSendTimer = new Timer(_ => { try { SendOpts(); } catch { } }, null, 120000, 5000);
        }

        private void MaybeTape(Symbol s)
        {
            if (_closed) return;
            // Adds at most one OnOptLast handler per symbol Id. WantTape depends on the
            // underlier's current price, so an option skipped now can gain a tape handler on a
            // later scan that meets it again.
            if (s == null || _taped.Contains(s.Id) || !WantTape(s)) return;
            try
            {
                s.NewLast += OnOptLast;
                _taped.Add(s.Id);
            }
            catch { }
        }

        private void HookOptions()
        {
            // Only one pass runs at a time: a timer tick that finds a pass still running returns
            // at once. OnClear also waits on this flag before detaching option handlers.
            if (Interlocked.CompareExchange(ref _inHook, 1, 0) != 0) return;
            try
            {
                HookOptionsCore();
            }
            finally
            {
                _inHook = 0;
            }
        }

        private void HookOptionsCore()
        {
            if (_closed) return;
            // There are three stages: hook cached option symbols of this root, find an underlier
            // if none is held yet, then request its chain. Each 20 s tick rescans the whole symbol
            // cache.
            DateTime today = DateTime.UtcNow.Date;
            int added = 0;
            foreach (Symbol sym in Core.Instance.Symbols)
            {
                try
                {
                    if (sym == null || sym.SymbolType != SymbolType.Options) continue;
                    // The name is uppercased and its leading '.' and '/' characters stripped
                    // before the prefix test, so '/NQ…' and '.NQ…' both match root NQ.
                    if (!(sym.Name ?? "").ToUpperInvariant().TrimStart('.', '/').StartsWith(_root)) continue;
                    if (sym.ExpirationDate == default(DateTime)) continue;
                    double days = (sym.ExpirationDate.Date - today).TotalDays;
                    // Keeps expiries from today through 60 days out, measured on UTC dates; an
                    // option 61 days from expiry is skipped.
                    if (days < 0 || days > 60) continue;
                    // An already-hooked symbol gets only the tape check, which may pass now if the
                    // underlier has moved.
                    if (_opts.ContainsKey(sym.Id))
                    {
                        MaybeTape(sym);
                        continue;
                    }
                    // Once MaxOpts symbols are hooked, no more are added. Already-hooked ones met
                    // before that are checked for tape above.
                    if (_opts.Count >= MaxOpts) break;
                    if (!InBand(sym)) continue;
                    // The quote handler is attached before the Id is registered in _opts; OnClear
                    // detaches handlers from every symbol it finds in _opts.
                    sym.NewQuote += OnOptQuote;
                    MaybeTape(sym);
                    lock (_optsLock) _opts[sym.Id] = sym;
                    added++;
                }
                catch { }
            }
            if (added > 0)
                LogLine("GexBridge OPT hooked +" + added + " (total " + _opts.Count + ")");

            long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // The underlier is the futures contract of this root with at least one option series
            // and the nearest expiry not yet past. The scan runs at most every 5 min and stops
            // once _ul is set, since _ul is only assigned here.
            if (_ul == null && Symbol != null && now - _lastUlScanMs >= 300000)
            {
                _lastUlScanMs = now;
                Symbol best = null;
                DateTime bestExp = DateTime.MaxValue;
                var seen = new StringBuilder();
                foreach (Symbol fut in Core.Instance.Symbols)
                {
                    try
                    {
                        if (fut == null || fut.SymbolType != SymbolType.Futures) continue;
                        if (!(fut.Name ?? "").ToUpperInvariant().TrimStart('.', '/').StartsWith(_root)) continue;
                        DateTime exp = fut.ExpirationDate;
                        int series = 0;
                        try
                        {
                            // A failing series request counts as zero series, so that contract
                            // cannot become the underlier.
                            IList<OptionSerie> list = Core.Instance.GetOptionSeries(new GetOptionSeriesRequestParameters { UnderlierId = fut.Id, ConnectionId = fut.ConnectionId });
                            if (list != null) series = list.Count;
                        }
                        catch { }
                        seen.Append(fut.Name).Append("[exp=").Append(exp == default(DateTime) ? "?" : exp.ToString("yyyyMMdd")).Append(",ser=").Append(series).Append("] ");
                        // Example: March and June contracts both have series and March is not
                        // past; March wins because its expiry is below bestExp.
                        if (series > 0 && exp != default(DateTime) && exp.Date >= today && exp < bestExp)
                        {
                            best = fut;
                            bestExp = exp;
                        }
                    }
                    catch { }
                }
                string cands = seen.ToString();
                // The candidate list is logged only when it differs from the last one logged, so
                // repeated scans do not repeat it.
                if (cands != _candLast)
                {
                    _candLast = cands;
                    try { LogLine("GexBridge " + _root + " futures candidates: " + (cands.Length > 0 ? cands : "(none in cache yet)")); } catch { }
                }
                if (best != null)
                {
                    _ul = best;
                    try { LogLine("GexBridge " + _root + " underlier = " + _ul.Name + " (exp=" + bestExp.ToString("yyyyMMdd") + ", conn=" + _ul.ConnectionId + ") -> requesting NQ option chain"); } catch { }
                }
            }
            // The chain request runs on every tick while nothing is hooked (every 20 s), then at
            // most every 2 min.
            if (_ul != null && (_opts.Count == 0 || now - _lastChainMs >= 120000))
            {
                _lastChainMs = now;
                try { RequestChain(); }
                catch (Exception ex) { LogLine("GexBridge chain req: " + ex.Message); }
            }
        }

        private int HarvestDerivatives()
        {
            // AvailableDerivatives is looked up by reflection, so an underlier without that
            // property yields zero. Every element passes through ResolveStrikeSymbols. Unlike
            // HookOptionsCore, there is no root-name test, and an option with no expiration date
            // is kept.
            int hooked = 0;
            try
            {
                PropertyInfo prop = _ul.GetType().GetProperty("AvailableDerivatives");
                object derivs = prop != null ? prop.GetValue(_ul) : null;
                if (derivs is IEnumerable items)
                {
                    DateTime today = DateTime.UtcNow.Date;
                    foreach (object item in items)
                    {
                        foreach (Symbol opt in ResolveStrikeSymbols(item))
                        {
                            try
                            {
                                if (opt == null || opt.SymbolType != SymbolType.Options) continue;
                                if (_opts.ContainsKey(opt.Id))
                                {
                                    MaybeTape(opt);
                                    continue;
                                }
                                if (opt.ExpirationDate != default(DateTime))
                                {
                                    double days = (opt.ExpirationDate.Date - today).TotalDays;
                                    if (days < 0 || days > 60) continue;
                                }
                                // When this pass has hooked something, returning here at the cap
                                // still gives RequestChain a positive count, and RequestChain then
                                // skips the series path.
                                if (_opts.Count >= MaxOpts) return hooked;
                                if (!InBand(opt)) continue;
                                opt.NewQuote += OnOptQuote;
                                MaybeTape(opt);
                                lock (_optsLock) _opts[opt.Id] = opt;
                                hooked++;
                            }
                            catch { }
                        }
                    }
                }
                // The diagnostic runs once per instance, on the first harvest, whatever that
                // harvest found.
                if (!_derivDiag)
                {
                    _derivDiag = true;
                    string kind = derivs == null ? "null" : derivs.GetType().FullName;
                    LogLine("GexBridge DERIV AvailableDerivatives=" + kind + " hooked=" + hooked);
                }
            }
            catch (Exception ex)
            {
                LogLine("GexBridge deriv: " + ex.Message);
            }
            return hooked;
        }

        private void RequestChain()
        {
            DateTime today = DateTime.UtcNow.Date;
            // Derivatives are tried first. Any hooked option ends the request here, and the series
            // path below runs only when the harvest yields none.
            int harvested = HarvestDerivatives();
            if (harvested > 0)
            {
                LogLine("GexBridge chain via DERIVATIVES: hooked " + harvested + " (total " + _opts.Count + ")");
                return;
            }
            // The overload taking the symbol is tried first; the request-parameter overload runs
            // only when it returns null.
            IList<OptionSerie> found = Core.Instance.GetOptionSeries(_ul)
                ?? Core.Instance.GetOptionSeries(new GetOptionSeriesRequestParameters { UnderlierId = _ul.Id, ConnectionId = _ul.ConnectionId });
            if (found == null)
            {
                LogLine("GexBridge chain: no series");
                return;
            }
            List<OptionSerie> series = found.ToList();
            // Sorting puts the nearest expiry first, so the 12-series cap keeps the closest ones.
            // A failed sort leaves the returned order.
            try { series.Sort((a, b) => a.ExpirationDate.CompareTo(b.ExpirationDate)); } catch { }
            int hooked = 0;
            int used = 0;
            foreach (OptionSerie serie in series)
            {
                try
                {
                    if (serie == null || serie.ExpirationDate == default(DateTime)) continue;
                    double days = (serie.ExpirationDate.Date - today).TotalDays;
                    if (days < 0 || days > 60) continue;
                    // used counts only series that passed the date filter, so the 13th such series
                    // ends the loop.
                    if (++used > 12) break;
                    IList<Symbol> strikes = Core.Instance.GetStrikes(serie);
                    // Logged once per instance: the strike list's type, its count (-1 when null or
                    // unreadable) and the serie's property names and types.
                    if (!_apiDiag)
                    {
                        _apiDiag = true;
                        int count = -1;
                        try { if (strikes != null) count = strikes.Count; } catch { }
                        string kind = strikes == null ? "null" : strikes.GetType().FullName;
                        string props = "";
                        foreach (PropertyInfo p in serie.GetType().GetProperties())
                            props = props + p.Name + ":" + p.PropertyType.Name + " ";
                        LogLine("GexBridge APIDIAG strikes=" + kind + " count=" + count + " || SERIE props: " + props);
                    }
                    // Strikes from three sources are pooled: GetStrikes by serie, GetStrikes by
                    // request parameters, and collection properties found by reflection.
                    // Duplicates only reach the tape check, because their Id is already in _opts.
                    var candidates = new List<object>();
                    if (strikes != null)
                        foreach (Symbol st in strikes) candidates.Add(st);
                    try
                    {
                        IList<Symbol> more = Core.Instance.GetStrikes(new GetStrikesRequestParameters { UnderlierId = _ul.Id, SerieId = serie.Id, ConnectionId = _ul.ConnectionId });
                        if (more != null)
                            foreach (Symbol st in more) candidates.Add(st);
                    }
                    catch { }
                    candidates.AddRange(StrikesFromSerie(serie));
                    foreach (object cand in candidates)
                    {
                        try
                        {
                            if (!_strikeDiag && cand != null)
                            {
                                _strikeDiag = true;
                                string kind = cand.GetType().FullName;
                                string props = "";
                                foreach (PropertyInfo p in cand.GetType().GetProperties())
                                    props = props + p.Name + ":" + p.PropertyType.Name + " ";
                                LogLine("GexBridge STRIKE shape: " + kind + " | " + props);
                            }
                            foreach (Symbol opt in ResolveStrikeSymbols(cand))
                            {
                                if (opt == null) continue;
                                if (_opts.ContainsKey(opt.Id))
                                {
                                    MaybeTape(opt);
                                    continue;
                                }
                                // Reaching the cap returns before the summary log below.
                                if (_opts.Count >= MaxOpts) return;
                                if (!InBand(opt)) continue;
                                opt.NewQuote += OnOptQuote;
                                MaybeTape(opt);
                                lock (_optsLock) _opts[opt.Id] = opt;
                                hooked++;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // The summary is logged whenever something was hooked, and once even when nothing was.
            if (hooked > 0 || !_chainLogged)
            {
                _chainLogged = true;
                LogLine("GexBridge chain REQUESTED: " + used + " series, hooked " + hooked + " strikes");
            }
        }

        private IEnumerable<Symbol> ResolveStrikeSymbols(object st)
        {
            // A Symbol is returned as is. Otherwise the result collects any Symbol values of the
            // single-leg properties and any Symbol items of the collection properties listed
            // below. The same symbol can appear more than once, and callers dedupe through _opts.
            // A null argument throws at GetType, and both callers run this inside a try.
            var result = new List<Symbol>();
            if (st is Symbol direct)
            {
                result.Add(direct);
                return result;
            }
            Type type = st.GetType();
            foreach (string name in new[] { "Call", "Put", "CallSymbol", "PutSymbol" })
            {
                try
                {
                    PropertyInfo prop = type.GetProperty(name);
                    if (prop != null && prop.GetValue(st) is Symbol sym)
                        result.Add(sym);
                }
                catch { }
            }
            foreach (string name in new[] { "Symbols", "OptionSymbols", "Options" })
            {
                try
                {
                    PropertyInfo prop = type.GetProperty(name);
                    if (prop != null && prop.GetValue(st) is IEnumerable list)
                    {
                        foreach (object item in list)
                            if (item is Symbol sym) result.Add(sym);
                    }
                }
                catch { }
            }
            return result;
        }

        private IEnumerable<object> StrikesFromSerie(object serie)
        {
            // Returns the raw non-null elements of any of these collection properties, whatever
            // their type; RequestChain passes each one through ResolveStrikeSymbols.
            var result = new List<object>();
            if (serie == null) return result;
            Type type = serie.GetType();
            foreach (string name in new[] { "Strikes", "StrikePrices", "Options", "OptionStrikes" })
            {
                try
                {
                    PropertyInfo prop = type.GetProperty(name);
                    if (prop != null && prop.GetValue(serie) is IEnumerable list)
                    {
                        foreach (object item in list)
                            if (item != null) result.Add(item);
                    }
                }
                catch { }
            }
            return result;
        }

        private void OnOptQuote(Symbol s, Quote q)
        {
            try
            {
                if (q == null || s == null) return;
                // Each quote stores a fresh two-element array (bid at 0, ask at 1) that is never
                // changed afterwards, so a reader holding the array never sees bid and ask from
                // different quotes.
                lock (_optQ) _optQ[s.Id] = new[] { q.Bid, q.Ask };
            }
            catch { }
        }

        private bool WantTape(Symbol sym)
        {
            try
            {
                // Tape handlers are limited to strikes within 5% of the underlier's last price, a
                // narrower band than InBand's 15%. Underlier 20000 admits 19000 to 21000. No
                // underlier, no price or no strike means no tape.
                if (_ul == null) return false;
                double spot = _ul.Last;
                if (!(spot > 0)) return false;
                double strike = 0;
                try { strike = sym.StrikePrice; } catch { }
                if (!(strike > 0)) return false;
                return Math.Abs(strike - spot) / spot <= 0.05;
            }
            catch
            {
                return false;
            }
        }

        private void OnOptLast(Symbol s, Last last)
        {
            try
            {
                // Zero or negative trades are dropped, and nothing is built while no client is
                // connected.
                if (last == null || s == null || last.Price <= 0 || last.Size <= 0 || NoClients) return;
                if (!OptMeta(s, out double strike, out string cp, out string exp)) return;
                double bid = 0, ask = 0;
                lock (_optQ)
                {
                    if (_optQ.TryGetValue(s.Id, out double[] q))
                    {
                        bid = q[0];
                        ask = q[1];
                    }
                }
                // The negated tests also turn NaN into 0, so the message never carries NaN.
                if (!(bid > 0)) bid = 0;
                if (!(ask > 0)) ask = 0;
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Secondary instances tag trades 'opttrade2', which keeps their trades apart from
                // the primary's in the stream.
                Broadcast("{\"type\":\"opttrade" + (Primary ? "" : "2") + "\",\"exp\":\"" + exp + "\",\"k\":" + strike.ToString(inv)
                    + ",\"cp\":\"" + cp + "\",\"px\":" + last.Price.ToString(inv) + ",\"sz\":" + last.Size.ToString(inv)
                    + ",\"bid\":" + bid.ToString(inv) + ",\"ask\":" + ask.ToString(inv) + "}");
            }
            catch { }
        }

        private static bool OptMeta(Symbol s, out double strike, out string cp, out string exp)
        {
            // Defaults to a call with an empty expiry. The expiry comes from ExpirationDate, and a
            // missing date prints as 0001-01-01. Strike and side come from the symbol's
            // properties; the name is parsed only when the strike is not positive.
            strike = 0;
            cp = "C";
            exp = "";
            try
            {
                exp = s.ExpirationDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                try { strike = s.StrikePrice; } catch { }
                try { cp = s.OptionType == OptionType.Put ? "P" : "C"; } catch { }
                if (strike > 0) return true;
                // Fallback parse: spaces are removed, then the name is scanned right to left from
                // index Length-9 down to 1 for a 'C' or 'P' followed by eight characters that
                // parse as a positive number of thousandths. A name ending 'P18250000' gives raw
                // 18250000, strike 18250 and side P. Index 0 is never tested.
                string name = (s.Name ?? "").Replace(" ", "");
                for (int i = name.Length - 9; i > 0; i--)
                {
                    if ((name[i] == 'C' || name[i] == 'P') && name.Length - i - 1 >= 8
                        && long.TryParse(name.Substring(i + 1, 8), out long raw) && raw > 0)
                    {
                        strike = raw / 1000d;
                        cp = name[i].ToString();
                        return true;
                    }
                }
            }
            catch { }
            // False when neither way found a positive strike; callers then skip the symbol.
            return strike > 0;
        }

        private void SendOpts()
        {
            // Works from a copy of the quote cache, so OnOptQuote is not blocked while the JSON is
            // built. Only Ids present in both the cache and _opts are sent. Quotes without a
            // positive ask are skipped, but a zero bid is still sent.
            if (_opts.Count == 0 || NoClients) return;
            Dictionary<string, double[]> quotes;
            lock (_optQ) quotes = new Dictionary<string, double[]>(_optQ);
            if (quotes.Count == 0) return;
            CultureInfo inv = CultureInfo.InvariantCulture;
            double under = 0;
            try { under = _ul != null ? _ul.Last : 0; } catch { }
            var sb = new StringBuilder();
            int sent = 0;
            foreach (KeyValuePair<string, double[]> kv in quotes)
            {
                Symbol opt;
                lock (_optsLock)
                {
                    if (!_opts.TryGetValue(kv.Key, out opt)) continue;
                }
                if (!OptMeta(opt, out double strike, out string cp, out string exp)) continue;
                double bid = kv.Value[0];
                double ask = kv.Value[1];
                if (!(ask > 0)) continue;
                double oi = 0;
                try { oi = opt.OpenInterest; } catch { }
                sb.Append("{\"type\":\"opt\",\"exp\":\"").Append(exp).Append("\",\"k\":").Append(strike.ToString(inv))
                  .Append(",\"cp\":\"").Append(cp).Append("\",\"bid\":").Append(bid.ToString(inv))
                  .Append(",\"ask\":").Append(ask.ToString(inv));
                // oi and u are optional fields, present only when positive.
                if (oi > 0) sb.Append(",\"oi\":").Append(oi.ToString(inv));
                if (under > 0) sb.Append(",\"u\":").Append(under.ToString(inv));
                sb.Append("}\n");
                if (++sent >= MaxOpts) break;
            }
            // All lines go out in one write, each ending in a newline.
            if (sent > 0) BroadcastRaw(sb.ToString());
        }

        private void SendProbe()
        {
            try
            {
                // Census of the whole symbol cache: totals of symbols and of options, plus option
                // counts grouped by the first four characters of the name (shorter names are used
                // whole).
                int symbols = 0;
                int options = 0;
                var roots = new Dictionary<string, int>();
                foreach (Symbol sym in Core.Instance.Symbols)
                {
                    try
                    {
                        if (sym == null) continue;
                        symbols++;
                        if (sym.SymbolType != SymbolType.Options) continue;
                        options++;
                        string name = sym.Name ?? "?";
                        string prefix = name.Length > 4 ? name.Substring(0, 4) : name;
                        roots[prefix] = roots.TryGetValue(prefix, out int n) ? n + 1 : 1;
                    }
                    catch { }
                }
                var sb = new StringBuilder();
                // Double quotes are stripped from embedded text so the message stays valid JSON.
                sb.Append("{\"type\":\"probe\",\"symbols\":").Append(symbols).Append(",\"options\":").Append(options)
                  .Append(",\"cross\":\"").Append(_crossLastLog.Replace("GexBridge CROSS: ", "").Replace("\"", ""))
                  .Append("\",\"es\":\"").Append(_es != null ? _es.Name : "none").Append("\",\"roots\":{");
                int i = 0;
                foreach (KeyValuePair<string, int> kv in roots)
                {
                    // Only the first ten groups in dictionary enumeration order are reported.
                    if (i++ >= 10) break;
                    if (i > 1) sb.Append(',');
                    sb.Append('"').Append(kv.Key.Replace("\"", "")).Append("\":").Append(kv.Value);
                }
                sb.Append("}}");
                Broadcast(sb.ToString());
            }
            catch (Exception ex)
            {
                LogLine("GexBridge probe: " + ex.Message);
            }
        }

        private void HookEs()
        {
            // Collects non-option symbols whose core name starts with ES or MES, excluding the
            // chart symbol and skipping expired ones; an unknown expiry passes. Every match,
            // expired or not, appears in the not-found log.
            DateTime today = DateTime.UtcNow.Date;
            var candidates = new List<Symbol>();
            var seen = new StringBuilder();
            foreach (Symbol sym in Core.Instance.Symbols)
            {
                try
                {
                    if (sym == null || Symbol == null || sym.Id == Symbol.Id) continue;
                    string core = CoreName(sym);
                    if (!core.StartsWith("ES") && !core.StartsWith("MES")) continue;
                    if (sym.SymbolType == SymbolType.Options) continue;
                    bool sameConn = sym.ConnectionId == Symbol.ConnectionId;
                    seen.Append(core).Append('[').Append(sym.SymbolType).Append(',').Append(sameConn ? "sameconn" : "otherconn").Append("] ");
                    if (sym.ExpirationDate != default(DateTime) && sym.ExpirationDate < today) continue;
                    candidates.Add(sym);
                }
                catch { }
            }
            // Ranking: the chart's connection beats other connections, then names starting 'ES'
            // beat 'MES', then the earlier known expiry wins. Example: ESM5 on another connection
            // loses to MESM5 on the chart's connection.
            Symbol pick = null;
            foreach (Symbol cand in candidates)
            {
                if (pick == null)
                {
                    pick = cand;
                    continue;
                }
                bool candSame = cand.ConnectionId == Symbol.ConnectionId;
                bool pickSame = pick.ConnectionId == Symbol.ConnectionId;
                if (candSame != pickSame)
                {
                    if (candSame) pick = cand;
                    continue;
                }
                bool candEs = (cand.Name ?? "").ToUpperInvariant().StartsWith("ES");
                bool pickEs = (pick.Name ?? "").ToUpperInvariant().StartsWith("ES");
                if (candEs != pickEs)
                {
                    if (candEs) pick = cand;
                    continue;
                }
                if (cand.ExpirationDate != default(DateTime) && pick.ExpirationDate != default(DateTime) && cand.ExpirationDate < pick.ExpirationDate)
                    pick = cand;
            }
            if (pick == null)
            {
                LogLine("GexBridge ES not found. ES-ish in cache: " + (seen.Length > 0 ? seen.ToString() : "(none)"));
                return;
            }
            // When the pick is the symbol already hooked, nothing changes, so repeated timer calls
            // do not stack handlers.
            if (_es != null && _es.Id == pick.Id) return;
            // The old handler comes off before the new one goes on, so only one ES feed reaches
            // clients.
            if (_es != null)
            {
                try { _es.NewLast -= OnEsLast; } catch { }
            }
            _es = pick;
            _es.NewLast += OnEsLast;
            bool same = Symbol != null && pick.ConnectionId == Symbol.ConnectionId;
            LogLine("GexBridge ES hooked: " + pick.Name + (same ? " (same connection)" : " (OTHER connection — delayed risk)"));
        }

        private void HookCross()
        {
            if (_closed) return;
            if (Interlocked.Exchange(ref _inCross, 1) == 1) return;
            try
            {
                // For each root, a symbol on the chart's connection is final. A symbol on another
                // connection is replaced only by a same-connection match. An empty slot takes any
                // match.
                DateTime today = DateTime.UtcNow.Date;
                foreach (string root in CrossWant)
                {
                    Symbol current;
                    lock (_cross) _cross.TryGetValue(root, out current);
                    bool currentSame = current != null && Symbol != null && current.ConnectionId == Symbol.ConnectionId;
                    // A symbol already on the chart's connection is kept. Others get upgraded only
                    // to a same-connection match (the foundSame check below). Search is tried only
                    // when nothing is held at all.
                    if (current != null && currentSame) continue;
                    // The cache is searched first. A platform search happens only when nothing is
                    // held for this root.
                    Symbol found = FindCrossInCache(root, today);
                    if (found == null && current == null)
                    {
                        try { found = SearchCross(root, today); }
                        catch (Exception ex) { LogLine("GexBridge CROSS search " + root + " failed: " + ex.Message); }
                    }
                    // Skips when nothing was found or the found symbol is already held.
                    if (found == null || (current != null && found.Id == current.Id)) continue;
                    bool foundSame = Symbol != null && found.ConnectionId == Symbol.ConnectionId;
                    if (current != null && !foundSame) continue;
                    try
                    {
                        if (current != null)
                        {
                            try { current.NewLast -= OnCrossLast; } catch { }
                        }
                        // Both maps change under one lock, so OnCrossLast never finds a root
                        // without its matching symbol Id entry.
                        lock (_cross)
                        {
                            if (current != null) _crossBySymId.Remove(current.Id);
                            _cross[root] = found;
                            _crossBySymId[found.Id] = root;
                        }
                        found.NewLast += OnCrossLast;
                        // OnClear may have emptied the map during a slow search; the handler then
                        // comes off again.
                        if (_closed)
                        {
                            found.NewLast -= OnCrossLast;
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        LogLine("GexBridge CROSS sub " + root + " failed: " + ex.Message);
                    }
                }
                // Lists every wanted root with its symbol name, or '?' when none is held; the line
                // is logged only when it changes.
                var sb = new StringBuilder("GexBridge CROSS: ");
                foreach (string root in CrossWant)
                {
                    sb.Append(root).Append('=');
                    Symbol sym;
                    bool has;
                    lock (_cross) has = _cross.TryGetValue(root, out sym);
                    sb.Append(has && sym != null ? sym.Name : "?").Append(' ');
                }
                string line = sb.ToString();
                if (line != _crossLastLog)
                {
                    _crossLastLog = line;
                    LogLine(line);
                }
            }
            finally
            {
                // Released in finally, so an exception cannot leave HookCross locked out for later
                // timer ticks.
                Interlocked.Exchange(ref _inCross, 0);
            }
        }

        private Symbol FindCrossInCache(string root, DateTime today)
        {
            // Linear scan of the symbol cache that keeps the best match by BetterCross; returns
            // null when none match.
            Symbol best = null;
            foreach (Symbol sym in Core.Instance.Symbols)
            {
                try
                {
                    if (sym == null) continue;
                    if (!IsCrossMatch(sym, root, today)) continue;
                    best = BetterCross(best, sym, root);
                }
                catch { }
            }
            return best;
        }

        private Symbol SearchCross(string root, DateTime today)
        {
            // Tries the root and then '/' plus the root as name filters, limited to the chart's
            // connection and, except for '$' roots, to futures. The first filter that yields a
            // match ends the search.
            Symbol best = null;
            int raw = 0;
            foreach (string filter in new[] { root, "/" + root })
            {
                var req = new SearchSymbolsRequestParameters { FilterName = filter };
                if (!root.StartsWith("$"))
                    req.SymbolTypes = new List<SymbolType> { SymbolType.Futures };
                try
                {
                    if (Symbol != null) req.ConnectionId = Symbol.ConnectionId;
                }
                catch { }
                IList<Symbol> results = Core.Instance.SearchSymbols(req);
                if (results == null) continue;
                var sample = new StringBuilder();
                foreach (Symbol sym in results)
                {
                    try
                    {
                        if (sym == null) continue;
                        raw++;
                        // raw counts across both filters, so only the first five results overall
                        // go into the sample that is logged when nothing matched.
                        if (raw <= 5) sample.Append(sym.Name).Append('[').Append(sym.SymbolType).Append("] ");
                        if (!IsCrossMatch(sym, root, today)) continue;
                        best = BetterCross(best, sym, root);
                    }
                    catch { }
                }
                if (best == null && sample.Length > 0)
                    LogLine("GexBridge CROSS raw " + root + ": " + sample);
                if (best != null) break;
            }
            LogLine("GexBridge CROSS search " + root + ": " + raw + " raw, best=" + (best != null ? best.Name : "none"));
            return best;
        }

        private static string CoreName(Symbol s)
        {
            // Uppercases the name, removes leading slashes and cuts everything from the first ':';
            // '/esm5:abc' gives 'ESM5'.
            string name = (s.Name ?? "").ToUpperInvariant().TrimStart('/');
            int colon = name.IndexOf(':');
            return colon < 0 ? name : name.Substring(0, colon);
        }

        private string ChartRoot()
        {
            try
            {
                // Trailing digits are stripped, then one month letter if at least two characters
                // remain. 'NQM5' gives 'NQ', 'MNQZ24' gives 'MNQ', and a bare 'NQ' stays as is. An
                // all-digit name leaves nothing and yields '?'.
                string name = CoreName(Symbol);
                int end = name.Length;
                while (end > 0 && char.IsDigit(name[end - 1])) end--;
                if (end < name.Length && end >= 2 && MonthCodes.IndexOf(name[end - 1]) >= 0) end--;
                if (end >= 1) return name.Substring(0, end);
            }
            catch { }
            return "?";
        }

        private bool IsCrossMatch(Symbol s, string root, DateTime today)
        {
            // '$' roots match only on exact core name. Futures roots must be unexpired, contain no
            // '=' or '+' in the full name, and be either the exact root or root + month code + one
            // or two digits. For ES, 'ESM5' and 'ESZ25' match, while 'ESM' (too short) and 'ESMAR'
            // (letters after the code) do not.
            if (root.StartsWith("$")) return CoreName(s) == root;
            if (s.SymbolType != SymbolType.Futures) return false;
            if (s.ExpirationDate != default(DateTime) && s.ExpirationDate < today) return false;
            string upper = (s.Name ?? "").ToUpperInvariant();
            if (upper.Contains("=") || upper.Contains("+")) return false;
            string core = CoreName(s);
            if (core == root) return true;
            if (!core.StartsWith(root)) return false;
            if (core.Length < root.Length + 2 || core.Length > root.Length + 3) return false;
            if (MonthCodes.IndexOf(core[root.Length]) < 0) return false;
            for (int i = root.Length + 1; i < core.Length; i++)
                if (!char.IsDigit(core[i])) return false;
            return true;
        }

        private Symbol BetterCross(Symbol best, Symbol s, string root)
        {
            // Ranks the chart's connection first, then the exact root name over a dated contract,
            // then the earlier expiry when both are known. Ties keep the current best, so the
            // first match seen wins.
            if (best == null) return s;
            bool sSame = Symbol != null && s.ConnectionId == Symbol.ConnectionId;
            bool bestSame = Symbol != null && best.ConnectionId == Symbol.ConnectionId;
            if (sSame != bestSame) return sSame ? s : best;
            bool sExact = CoreName(s) == root;
            bool bestExact = CoreName(best) == root;
            if (sExact != bestExact) return sExact ? s : best;
            if (s.ExpirationDate != default(DateTime) && best.ExpirationDate != default(DateTime) && s.ExpirationDate < best.ExpirationDate)
                return s;
            return best;
        }

        private void OnCrossLast(Symbol symbol, Last last)
        {
            try
            {
                if (last == null || last.Price <= 0 || symbol == null || NoClients) return;
                string root;
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                lock (_cross)
                {
                    // Trades from a symbol that is no longer mapped, because it was replaced or
                    // cleared, are dropped.
                    if (!_crossBySymId.TryGetValue(symbol.Id, out root)) return;
                    _xLastMs.TryGetValue(root, out long prev);
                    // Sends at most one 'x' per root every 300 ms; the first trade passes because
                    // prev defaults to 0. t is Unix seconds with one decimal.
                    if (now - prev < 300) return;
                    _xLastMs[root] = now;
                }
                Broadcast("{\"type\":\"x\",\"s\":\"" + root + "\",\"px\":" + last.Price.ToString(CultureInfo.InvariantCulture)
                    + ",\"t\":" + (now / 1000d).ToString("F1", CultureInfo.InvariantCulture) + "}");
            }
            catch { }
        }

        private void OnLast(Symbol symbol, Last last)
        {
            if (!Primary) return;
            try
            {
                if (last == null || last.Price <= 0) return;
                // Stored even with no clients, because InBand, PruneGhosts and EnsureDepthHist
                // read these values.
                _lastPxF = (float)last.Price;
                _lastTradeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                if (NoClients) return;
                Broadcast("{\"type\":\"quote\",\"price\":" + last.Price.ToString(CultureInfo.InvariantCulture)
                    + ",\"vol\":" + last.Size.ToString(CultureInfo.InvariantCulture) + "}");
            }
            catch { }
        }

        private void OnEsLast(Symbol symbol, Last last)
        {
            try
            {
                if (last == null || last.Price <= 0 || NoClients) return;
                // Same shape as the chart's 'quote' line, tagged 'es'.
                Broadcast("{\"type\":\"es\",\"price\":" + last.Price.ToString(CultureInfo.InvariantCulture)
                    + ",\"vol\":" + last.Size.ToString(CultureInfo.InvariantCulture) + "}");
            }
            catch { }
        }

        private void OnAccept(IAsyncResult ar)
        {
            try
            {
                TcpClient client = _listener.EndAcceptTcpClient(ar);
                // A 2 s send timeout makes a stalled reader's write throw in BroadcastRaw, which
                // then drops that client. NoDelay sends each small line without coalescing delay.
                client.SendTimeout = 2000;
                client.NoDelay = true;
                lock (_clients)
                {
                    ReapDeadClientsLocked();
                    // Capped at 16: the oldest connection, at the front of the list, is closed to
                    // make room.
                    while (_clients.Count >= 16)
                    {
                        try { _clients[0].Close(); } catch { }
                        _clients.RemoveAt(0);
                    }
                    _clients.Add(client);
                }
            }
            catch { }
            // Re-armed after success and failure alike. After OnClear stops the listener, both
            // calls throw and are swallowed.
            try { _listener.BeginAcceptTcpClient(OnAccept, null); } catch { }
        }

        protected override void OnUpdate(UpdateArgs args)
        {
            if (!Primary || _closed) return;
            try
            {
                if (NoClients) return;
                // The price comes from the depth symbol when it has one, else from the chart
                // symbol. Unlike OnLast, this quote carries no volume.
                Symbol depth = DepthSymbol;
                double px = depth != null ? depth.Last : 0;
                if (!(px > 0) && Symbol != null) px = Symbol.Last;
                if (px > 0)
                    Broadcast("{\"type\":\"quote\",\"price\":" + px.ToString(CultureInfo.InvariantCulture) + "}");
            }
            catch { }
        }

        private void ForceDeepLevel2()
        {
            try
            {
                if (Symbol == null)
                {
                    LogLine("GexBridge deepL2: no symbol");
                    return;
                }
                // Requests L2 on the chart symbol (SubDue allows this at most once per 10 min per
                // symbol) and takes its aggregated level count as the baseline.
                InvokeSub(Symbol);
                Symbol best = Symbol;
                int bestDepth = AggCount(Symbol);
                string chartRoot = Symbol.Root;
                try
                {
                    foreach (Symbol s in Core.Instance.Symbols)
                    {
                        if (s == null || ReferenceEquals(s, Symbol)) continue;
                        if (!_enumLogged)
                            LogLine("GexBridge SYMCENSUS name=" + s.Name + " root=" + s.Root + " type=" + s.SymbolType + " conn=" + s.ConnectionId);
                        // A candidate is subscribed and measured only when both its root and the
                        // chart's root end in 'NQ', so NQ and MNQ are interchangeable here. For
                        // other products the chart symbol stays the depth source.
                        if (NormRoot(s.Root).EndsWith("NQ") && NormRoot(chartRoot).EndsWith("NQ"))
                        {
                            InvokeSub(s);
                            int depth = AggCount(s);
                            LogLine("GexBridge deepL2 cand " + s.Name + " root=" + s.Root + " conn=" + s.ConnectionId + " depth=" + depth);
                            // Only a strictly greater count wins, so ties keep the chart symbol.
                            if (depth > bestDepth)
                            {
                                bestDepth = depth;
                                best = s;
                            }
                        }
                    }
                    // Set only after a complete sweep, so an interrupted census is logged again
                    // next time.
                    _enumLogged = true;
                }
                catch (Exception ex)
                {
                    LogLine("GexBridge deepL2 scan err: " + ex.Message);
                }
                // Handlers move from the symbol in use (the chart symbol at first) to the deeper
                // one, so trades are not broadcast twice and one book feeds the accumulated levels.
                if (!ReferenceEquals(best, DepthSymbol))
                {
                    try { DepthSymbol.NewLevel2 -= OnLevel2; } catch { }
                    try { DepthSymbol.NewLast -= OnLast; } catch { }
                    try { best.NewLevel2 += OnLevel2; } catch { }
                    try { best.NewLast += OnLast; } catch { }
                }
                _depthSym = best;
                LogLine("GexBridge deepL2 using conn=" + (_depthSym != null ? _depthSym.ConnectionId : "?") + " depth=" + bestDepth);
            }
            catch (Exception ex)
            {
                LogLine("GexBridge deepL2 err: " + ex.Message);
            }
        }

        private static string NormRoot(string r)
        {
            // Null or empty gives an empty string; otherwise the Root property is treated like
            // CoreName treats the name.
            if (string.IsNullOrEmpty(r)) return "";
            string root = r.TrimStart('/');
            int colon = root.IndexOf(':');
            if (colon >= 0) root = root.Substring(0, colon);
            return root.ToUpperInvariant();
        }

        private bool SubDue(Symbol s)
        {
            try
            {
                // TickCount64 gives monotonic milliseconds, so the 600000 ms (10 min) window does
                // not depend on the wall clock. The stamp is written before the subscribe is
                // attempted, so a failed attempt still waits the full window.
                long now = Environment.TickCount64;
                lock (_subStampMs)
                {
                    if (_subStampMs.TryGetValue(s.Id, out long stamp) && now - stamp < 600000) return false;
                    _subStampMs[s.Id] = now;
                }
                return true;
            }
            catch
            {
                // If tracking throws, the subscribe goes ahead.
                return true;
            }
        }

        private void InvokeSub(Symbol s)
        {
            try
            {
                if (s == null || !SubDue(s)) return;
                // Looks up an instance method named SubscribeAction on Symbol, public or not, and
                // calls it with the Level2 quote type. If the method is absent nothing happens,
                // and failures are swallowed.
                MethodInfo subscribe = typeof(Symbol).GetMethod("SubscribeAction", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (subscribe != null)
                    subscribe.Invoke(s, new object[] { SubscribeQuoteType.Level2 });
            }
            catch { }
        }

        private int AggCount(Symbol s)
        {
            try
            {
                // Sums bid and ask levels, requesting up to 1000 levels. Returns 0 when there is
                // no book and -1 when the call throws, so a throwing symbol ranks below any real
                // book in ForceDeepLevel2.
                DepthOfMarket dom = s != null ? s.DepthOfMarket : null;
                if (dom == null) return 0;
                DepthOfMarketAggregatedCollections agg = dom.GetDepthOfMarketAggregatedCollections(new GetLevel2ItemsParameters { LevelsCount = 1000 });
                if (agg == null) return 0;
                return (agg.Bids != null ? agg.Bids.Length : 0) + (agg.Asks != null ? agg.Asks.Length : 0);
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// The symbol whose book and trades feed the stream: the deeper symbol once ForceDeepLevel2
        /// has chosen one, else the chart symbol.
        /// </summary>
        private Symbol DepthSymbol => _depthSym ?? Symbol;

        private void OnLevel2(Symbol symbol, Level2Quote level2, DOMQuote dom)
        {
            if (dom != null)
            {
                // The raw snapshot is kept as SendDom's last-resort source.
                _book = dom;
                lock (_accLock)
                {
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    if (dom.Bids != null)
                    {
                        foreach (Level2Quote q in dom.Bids)
                        {
                            // A closed or empty level deletes its price from both maps; any other
                            // level updates the size and restamps it. A bid at 18000 with size 5,
                            // then size 0, leaves no 18000 key.
                            if (q.Closed || q.Size <= 0)
                            {
                                _accBid.Remove(q.Price);
                                _accBidTs.Remove(q.Price);
                            }
                            else
                            {
                                _accBid[q.Price] = q.Size;
                                _accBidTs[q.Price] = now;
                            }
                        }
                    }
                    if (dom.Asks != null)
                    {
                        foreach (Level2Quote q in dom.Asks)
                        {
                            if (q.Closed || q.Size <= 0)
                            {
                                _accAsk.Remove(q.Price);
                                _accAskTs.Remove(q.Price);
                            }
                            else
                            {
                                _accAsk[q.Price] = q.Size;
                                _accAskTs[q.Price] = now;
                            }
                        }
                    }
                    // Pruning runs inside the lock and only when L2 events arrive, at most every 4
                    // s; with no events nothing is pruned.
                    if (now - _lastPrune > 4000)
                    {
                        _lastPrune = now;
                        PruneGhosts(now);
                    }
                }
            }
            if (!_l2logged)
            {
                _l2logged = true;
                int bids = dom != null && dom.Bids != null ? dom.Bids.Count : 0;
                int asks = dom != null && dom.Asks != null ? dom.Asks.Count : 0;
                LogLine("GexBridge L2-EVENT first: bids=" + bids + " asks=" + asks);
            }
        }

        private void PruneGhosts(long nowMs)
        {
            try
            {
                // The caller holds _accLock.
                int guard = 0;
                while (_accBid.Count > 0 && _accAsk.Count > 0 && guard++ < 64)
                {
                    // The best bid is the highest key and the best ask the lowest; the top is
                    // crossed when bid > ask. Each iteration removes one side's top, at most 64
                    // times per prune.
                    double bestBid = _accBid.Keys.Last();
                    double bestAsk = _accAsk.Keys.First();
                    if (bestBid <= bestAsk) break;
                    _accBidTs.TryGetValue(bestBid, out long bidTs);
                    _accAskTs.TryGetValue(bestAsk, out long askTs);
                    // Example: bid 18010 and ask 18005 stamped 40 ms apart, last 18006. The bid is
                    // 4 away and the ask 1, so the bid goes. With stamps 1 s apart, the older side
                    // goes instead; a missing stamp reads 0 and counts as oldest.
                    bool dropBid = Math.Abs(bidTs - askTs) < 100 && _lastPxF > 0
                        ? Math.Abs(bestBid - _lastPxF) >= Math.Abs(bestAsk - _lastPxF)
                        : bidTs <= askTs;
                    if (dropBid)
                    {
                        _accBid.Remove(bestBid);
                        _accBidTs.Remove(bestBid);
                    }
                    else
                    {
                        _accAsk.Remove(bestAsk);
                        _accAskTs.Remove(bestAsk);
                    }
                }
                if (_accBid.Count > 0 && _accAsk.Count > 0)
                {
                    // Example: mid 20000 gives a band of 500, so a bid below 19500 or an ask above
                    // 20500 not refreshed for over 600000 ms (10 min) is dropped.
                    double mid = 0.5 * (_accBid.Keys.Last() + _accAsk.Keys.First());
                    double band = mid * 0.025;
                    // Prices are collected first and removed afterwards, because a dictionary
                    // cannot change while it is being enumerated.
                    List<double> stale = _pruneScratch;
                    stale.Clear();
                    foreach (KeyValuePair<double, long> kv in _accBidTs)
                        if (mid - kv.Key > band && nowMs - kv.Value > 600000) stale.Add(kv.Key);
                    foreach (double price in stale)
                    {
                        _accBid.Remove(price);
                        _accBidTs.Remove(price);
                    }
                    stale.Clear();
                    foreach (KeyValuePair<double, long> kv in _accAskTs)
                        if (kv.Key - mid > band && nowMs - kv.Value > 600000) stale.Add(kv.Key);
                    foreach (double price in stale)
                    {
                        _accAsk.Remove(price);
                        _accAskTs.Remove(price);
                    }
                    stale.Clear();
                }
            }
            catch { }
        }

        private void SendDom()
        {
            try
            {
                lock (_clients)
                {
                    if (_clients.Count == 0) return;
                }
                _diagTick++;
                // Diagnostics run every 100 ticks (about 5 s at 50 ms) for the first 2400 ticks
                // (about 2 min), then every 6000 ticks (about 5 min). Ticks count only while
                // clients are connected.
                if (_diagTick % (_diagTick <= 2400 ? 100 : 6000) == 0)
                {
                    // A thin book of fewer than 6 levels triggers a new depth search; SubDue still
                    // limits actual resubscribes to once per 10 min per symbol.
                    if (AggCount(DepthSymbol) < 6) ForceDeepLevel2();
                    DepthOfMarket diagDom = DepthSymbol != null ? DepthSymbol.DepthOfMarket : null;
                    int Cnt(GetLevel2ItemsParameters lp)
                    {
                        try
                        {
                            if (diagDom == null) return -1;
                            DepthOfMarketAggregatedCollections c = diagDom.GetDepthOfMarketAggregatedCollections(lp);
                            if (c == null) return 0;
                            return (c.Bids != null ? c.Bids.Length : 0) + (c.Asks != null ? c.Asks.Length : 0);
                        }
                        catch (Exception ex)
                        {
                            LogLine("GexBridge DIAG err: " + ex.Message);
                            return -2;
                        }
                    }
                    // Logs level counts for six parameter variants, with -1 for no book and -2 on
                    // error, next to the accumulated book's size and the largest level size in
                    // each source.
                    int def = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000 });
                    int byPrice = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.ByPriceLVL });
                    int byPriceMbo = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.ByPriceLVL, GetMBOItems = true });
                    int none = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.None });
                    int implied = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.ByPriceLVL, ImplicitOrderBookType = ImplicitOrderBookType.Implied });
                    int mbo = Cnt(new GetLevel2ItemsParameters { LevelsCount = 1000, GetMBOItems = true });
                    int accBids, accAsks;
                    lock (_accLock)
                    {
                        accBids = _accBid.Count;
                        accAsks = _accAsk.Count;
                    }
                    double accMax = 0;
                    lock (_accLock)
                    {
                        foreach (double size in _accBid.Values) if (size > accMax) accMax = size;
                        foreach (double size in _accAsk.Values) if (size > accMax) accMax = size;
                    }
                    double aggMax = 0;
                    try
                    {
                        DepthOfMarketAggregatedCollections diagAgg = BestAgg(diagDom);
                        if (diagAgg != null)
                        {
                            if (diagAgg.Bids != null)
                                foreach (Level2Item item in diagAgg.Bids) if (item.Size > aggMax) aggMax = item.Size;
                            if (diagAgg.Asks != null)
                                foreach (Level2Item item in diagAgg.Asks) if (item.Size > aggMax) aggMax = item.Size;
                        }
                    }
                    catch { }
                    LogLine("GexBridge DEPTHDIAG2 def=" + def + " byPrice=" + byPrice + " byPriceMBO=" + byPriceMbo + " none=" + none
                        + " implied=" + implied + " mbo=" + mbo + " acc=" + accBids + "/" + accAsks
                        + " maxSz agg=" + aggMax.ToString("F0", CultureInfo.InvariantCulture) + " acc=" + accMax.ToString("F0", CultureInfo.InvariantCulture));
                }

                DepthOfMarket depth = DepthSymbol != null ? DepthSymbol.DepthOfMarket : null;
                IList<Level2Item> aggBids = null;
                IList<Level2Item> aggAsks = null;
                DepthOfMarketAggregatedCollections agg = BestAgg(depth);
                if (agg != null)
                {
                    aggBids = agg.Bids;
                    aggAsks = agg.Asks;
                }
                int aggCount = (aggBids != null ? aggBids.Count : 0) + (aggAsks != null ? aggAsks.Count : 0);
                int accCount;
                lock (_accLock) accCount = _accBid.Count + _accAsk.Count;
                DOMQuote book = _book;
                int bookCount = (book != null && book.Bids != null ? book.Bids.Count : 0) + (book != null && book.Asks != null ? book.Asks.Count : 0);

                // Source choice: the aggregated levels when non-empty and at least as deep as both
                // others; otherwise the accumulated book when it is at least as deep as the raw
                // one; otherwise the raw DOMQuote. Counts 40, 120 and 20 select the accumulated
                // book. Nothing is sent when all three are empty.
                if (aggCount > 0 && aggCount >= accCount && aggCount >= bookCount)
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"type\":\"dom\",\"snap\":1,\"bids\":[");
                    AppendLevels(sb, aggBids);
                    sb.Append("],\"asks\":[");
                    AppendLevels(sb, aggAsks);
                    sb.Append("]}");
                    Broadcast(sb.ToString());
                }
                else if (accCount > 0 && accCount >= bookCount)
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"type\":\"dom\",\"snap\":1,\"bids\":[");
                    // Both sides are written under one lock, so the snapshot reflects a single
                    // book state.
                    lock (_accLock)
                    {
                        // Bids keep the tail, the highest 1000 prices nearest the spread. Asks
                        // keep the first 1000, which are the lowest.
                        AppendDict(sb, _accBid, true);
                        sb.Append("],\"asks\":[");
                        AppendDict(sb, _accAsk, false);
                    }
                    sb.Append("]}");
                    Broadcast(sb.ToString());
                }
                else if (bookCount > 0)
                {
                    var sb = new StringBuilder();
                    sb.Append("{\"type\":\"dom\",\"snap\":1,\"bids\":[");
                    AppendL2(sb, book.Bids);
                    sb.Append("],\"asks\":[");
                    AppendL2(sb, book.Asks);
                    sb.Append("]}");
                    Broadcast(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                LogLine("GexBridge DOM: " + ex.Message);
            }
        }

        private void AppendL2(StringBuilder sb, List<Level2Quote> levels)
        {
            if (levels == null) return;
            // Writes up to 1000 levels as [price,size] pairs in the list's own order.
            int n = Math.Min(levels.Count, 1000);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('[').Append(levels[i].Price.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(levels[i].Size.ToString(CultureInfo.InvariantCulture)).Append(']');
            }
        }

        private void AppendLevels(StringBuilder sb, IList<Level2Item> levels)
        {
            if (levels == null) return;
            // Same [price,size] format as AppendL2, for aggregated items.
            int n = Math.Min(levels.Count, 1000);
            for (int i = 0; i < n; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('[').Append(levels[i].Price.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(levels[i].Size.ToString(CultureInfo.InvariantCulture)).Append(']');
            }
        }

        private DepthOfMarketAggregatedCollections BestAgg(DepthOfMarket d)
        {
            if (d == null) return null;
            // Tries five request variants and keeps whichever returns the most levels. A throwing
            // variant is skipped, and on a tie the earlier result stays, even a null one.
            GetLevel2ItemsParameters[] variants =
            {
                new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.ByPriceLVL },
                new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.ByPriceLVL, GetMBOItems = true },
                new GetLevel2ItemsParameters { LevelsCount = 1000, GetMBOItems = true },
                new GetLevel2ItemsParameters { LevelsCount = 1000, AggregateMethod = AggregateMethod.None },
                new GetLevel2ItemsParameters { LevelsCount = 1000 }
            };
            DepthOfMarketAggregatedCollections best = null;
            int bestCount = -1;
            foreach (GetLevel2ItemsParameters p in variants)
            {
                try
                {
                    DepthOfMarketAggregatedCollections c = d.GetDepthOfMarketAggregatedCollections(p);
                    int count = c == null ? 0 : (c.Bids != null ? c.Bids.Length : 0) + (c.Asks != null ? c.Asks.Length : 0);
                    if (count > bestCount)
                    {
                        bestCount = count;
                        best = c;
                    }
                }
                catch { }
            }
            return best;
        }

        private void AppendDict(StringBuilder sb, SortedDictionary<double, double> book, bool keepTail = false)
        {
            if (book == null) return;
            int written = 0;
            // keepTail skips the first Count-1000 entries, so 1500 bids skip the 500 lowest.
            // Without it, the first 1000 in ascending order are written.
            int skip = keepTail ? Math.Max(0, book.Count - 1000) : 0;
            int index = 0;
            foreach (KeyValuePair<double, double> kv in book)
            {
                if (index++ < skip) continue;
                if (written >= 1000) return;
                if (written > 0) sb.Append(',');
                sb.Append('[').Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(',')
                  .Append(kv.Value.ToString(CultureInfo.InvariantCulture)).Append(']');
                written++;
            }
        }

        private (double buy, double sell) Classify(int offset)
        {
            // offset counts bars back from the newest chart bar, where 0 is the newest.
            try
            {
                if (HistoricalData != null && offset < HistoricalData.Count)
                {
                    if (HistoricalData[offset, SeekOriginHistory.End] is HistoryItemBar bar)
                    {
                        VolumeAnalysisData va = bar.VolumeAnalysisData;
                        // The volume analysis totals are used when the bar has volume and at least
                        // one side of the split is positive.
                        if (va != null && va.Total != null && va.Total.Volume > 0)
                        {
                            double buy = va.Total.BuyVolume;
                            double sell = va.Total.SellVolume;
                            if (buy > 0 || sell > 0) return (buy, sell);
                        }
                        // Otherwise the whole volume goes to one side by bar direction: close ≥
                        // open counts as buying, so O 100, C 100, V 50 gives (50, 0).
                        return bar.Close >= bar.Open ? (bar.Volume, 0d) : (0d, bar.Volume);
                    }
                }
            }
            catch { }
            // Fallback when history is missing, the offset is out of range, or reading throws.
            double close = GetPrice(PriceType.Close, offset);
            double open = GetPrice(PriceType.Open, offset);
            double volume = GetPrice(PriceType.Volume, offset);
            return close >= open ? (volume, 0d) : (0d, volume);
        }

        private static void CopyBars(HistoricalData hd, List<BarL> into)
        {
            if (hd == null) return;
            // Index i counts from the end, so bars are appended newest first and callers sort by T
            // afterwards. T is the bar's open time in whole Unix seconds, and non-bar items are
            // skipped.
            for (int i = 0; i < hd.Count; i++)
            {
                if (hd[i, SeekOriginHistory.End] is HistoryItemBar bar)
                {
                    into.Add(new BarL
                    {
                        T = (long)(bar.TimeLeft.ToUniversalTime() - _epochUtc).TotalSeconds,
                        O = bar.Open,
                        H = bar.High,
                        L = bar.Low,
                        C = bar.Close,
                        V = bar.Volume
                    });
                }
            }
        }

        private void EnsureDepthHist()
        {
            try
            {
                // Only a depth symbol that differs from the chart symbol gets its own cache.
                // Otherwise the cache is cleared, and SendBarsCore sends the chart's own bars.
                Symbol depth = _depthSym;
                if (depth == null || ReferenceEquals(depth, Symbol))
                {
                    if (_hb.Count > 0) _hb.Clear();
                    _hbSym = null;
                    return;
                }
                long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // A full reload of 3 days of one-minute bars happens on a symbol change or an
                // empty cache. An empty result for the same symbol is retried at most once a
                // minute.
                if (_hbSym == null || _hbSym.Id != depth.Id || _hb.Count == 0)
                {
                    if (_hbSym != null && _hbSym.Id == depth.Id && now - _lastHistFetchMs < 60000) return;
                    HistoricalData full = depth.GetHistory(Period.MIN1, DateTime.UtcNow.AddDays(-3), DateTime.UtcNow);
                    _hb.Clear();
                    CopyBars(full, _hb);
                    try { full?.Dispose(); } catch { }
                    _hb.Sort((a, b) => a.T.CompareTo(b.T));
                    _hbSym = depth;
                    _lastHistFetchMs = now;
                    LogLine("GexBridge depthHist FULL " + depth.Name + " bars=" + _hb.Count);
                    return;
                }
                long lastT = _hb[_hb.Count - 1].T;
                // An incremental refresh needs a trade after the newest cached minute has ended: a
                // bar at T covers T to T+60 s, so _lastTradeMs must pass (T+60)×1000. It also runs
                // at most once a minute.
                if (_lastTradeMs <= (lastT + 60) * 1000) return;
                if (now - _lastHistFetchMs < 60000) return;
                _lastHistFetchMs = now;
                long cutoff = DateTimeOffset.UtcNow.AddDays(-3).ToUnixTimeSeconds();
                // The refetch starts two minutes before the newest bar so recent bars are
                // refreshed. For example, lastT 600 fetches from 480, and cached bars from the
                // first fresh T onward are replaced.
                DateTime from = DateTimeOffset.FromUnixTimeSeconds(Math.Max(cutoff, lastT - 120)).UtcDateTime;
                HistoricalData tail = depth.GetHistory(Period.MIN1, from, DateTime.UtcNow);
                var fresh = new List<BarL>();
                CopyBars(tail, fresh);
                try { tail?.Dispose(); } catch { }
                if (fresh.Count > 0)
                {
                    fresh.Sort((a, b) => a.T.CompareTo(b.T));
                    long firstT = fresh[0].T;
                    int keep = _hb.Count;
                    while (keep > 0 && _hb[keep - 1].T >= firstT) keep--;
                    _hb.RemoveRange(keep, _hb.Count - keep);
                    _hb.AddRange(fresh);
                }
                int drop = 0;
                while (drop < _hb.Count && _hb[drop].T < cutoff) drop++;
                if (drop > 0) _hb.RemoveRange(0, drop);
            }
            catch (Exception ex)
            {
                LogLine("GexBridge depthHist err: " + ex.Message);
            }
        }

        private void SendBars()
        {
            // Keeps a slow pass from overlapping the next 15 s tick.
            if (Interlocked.CompareExchange(ref _inBars, 1, 0) != 0) return;
            try
            {
                SendBarsCore();
            }
            finally
            {
                _inBars = 0;
            }
        }

        private void SendBarsCore()
        {
            try
            {
                lock (_clients)
                {
                    if (_clients.Count == 0) return;
                }
                // Cached depth-symbol bars are sent when there are at least two; otherwise the
                // chart's own bars are sent.
                EnsureDepthHist();
                CultureInfo inv = CultureInfo.InvariantCulture;
                if (_hb.Count > 1)
                {
                    // The median close (the upper middle for even counts) sets a ±30% sanity band;
                    // a median of 20000 gives 14000 to 26000.
                    double median = 0;
                    var closes = new List<double>();
                    foreach (BarL bar in _hb)
                        if (bar.C > 0) closes.Add(bar.C);
                    if (closes.Count > 0)
                    {
                        closes.Sort();
                        median = closes[closes.Count / 2];
                    }
                    double lo = median * 0.7;
                    double hi = median * 1.3;
                    bool liveMinute = false;
                    try
                    {
                        // Order flow is attached only when the chart looks like a live one-minute
                        // series: more than two bars, the newest two 60 s apart within 1 s, and
                        // the newest no older than 3 minutes.
                        liveMinute = Count > 2 && Math.Abs((Time(0) - Time(1)).TotalSeconds - 60) < 1
                            && (DateTime.UtcNow - Time(0).ToUniversalTime()).TotalMinutes <= 3;
                    }
                    catch { }
                    // At most the newest 40000 bars are sent, oldest first.
                    int start = Math.Max(0, _hb.Count - 40000);
                    var sb = new StringBuilder();
                    double prevClose = median;
                    for (int i = start; i < _hb.Count; i++)
                    {
                        BarL bar = _hb[i];
                        double o = bar.O, h = bar.H, l = bar.L, c = bar.C, v = bar.V;
                        // A bar with a non-positive price, or any price outside the band, is
                        // flattened to the previous sent close with zero volume. The first bar
                        // falls back to the median.
                        if (median > 0 && (o <= 0 || h <= 0 || l <= 0 || c <= 0 || l < lo || h > hi || o < lo || o > hi || c < lo || c > hi))
                        {
                            o = h = l = c = prevClose;
                            v = 0;
                        }
                        prevClose = c;
                        sb.Append("{\"type\":\"bar\",\"t\":").Append(bar.T.ToString(inv))
                          .Append(",\"o\":").Append(o.ToString(inv)).Append(",\"h\":").Append(h.ToString(inv))
                          .Append(",\"l\":").Append(l.ToString(inv)).Append(",\"c\":").Append(c.ToString(inv))
                          .Append(",\"v\":").Append(v.ToString(inv));
                        if (i >= _hb.Count - FlowBars && liveMinute)
                        {
                            try
                            {
                                // Maps the cached bar to a chart offset in minutes from the newest
                                // chart bar; a newest chart bar at 10:05 and a cached bar at 10:02
                                // give offset 3. Bars outside the chart's range get no split.
                                int offset = (int)Math.Round((Time(0).ToUniversalTime() - _epochUtc.AddSeconds(bar.T)).TotalMinutes);
                                if (offset >= 0 && offset < Count)
                                {
                                    var (buy, sell) = Classify(offset);
                                    if (buy > 0 || sell > 0)
                                        sb.Append(",\"bv\":").Append(buy.ToString(inv)).Append(",\"sv\":").Append(sell.ToString(inv));
                                }
                            }
                            catch { }
                        }
                        sb.Append("}\n");
                    }
                    sb.Append("{\"type\":\"bars_end\"}\n");
                    BroadcastRaw(sb.ToString());
                    return;
                }
                // Fallback path: chart bars, oldest first (i runs down to 0, the newest). The
                // newest FlowBars bars always carry bv and sv, zero or not.
                int n = Math.Min(Count, 40000);
                if (n < 2) return;
                var chart = new StringBuilder();
                for (int i = n - 1; i >= 0; i--)
                {
                    double t = (Time(i).ToUniversalTime() - _epochUtc).TotalSeconds;
                    chart.Append("{\"type\":\"bar\",\"t\":").Append(((long)t).ToString(inv))
                         .Append(",\"o\":").Append(GetPrice(PriceType.Open, i).ToString(inv))
                         .Append(",\"h\":").Append(GetPrice(PriceType.High, i).ToString(inv))
                         .Append(",\"l\":").Append(GetPrice(PriceType.Low, i).ToString(inv))
                         .Append(",\"c\":").Append(GetPrice(PriceType.Close, i).ToString(inv))
                         .Append(",\"v\":").Append(GetPrice(PriceType.Volume, i).ToString(inv));
                    if (i < FlowBars)
                    {
                        var (buy, sell) = Classify(i);
                        chart.Append(",\"bv\":").Append(buy.ToString(inv)).Append(",\"sv\":").Append(sell.ToString(inv));
                    }
                    chart.Append("}\n");
                }
                chart.Append("{\"type\":\"bars_end\"}\n");
                BroadcastRaw(chart.ToString());
            }
            catch (Exception ex)
            {
                LogLine("GexBridge bars: " + ex.Message);
            }
        }

        private void Broadcast(string line)
        {
            // One message per line; callers pass a single JSON object.
            BroadcastRaw(line + "\n");
        }

        private bool NoClients
        {
            get
            {
                // A cheap check that event handlers use to skip building messages nobody would
                // receive.
                lock (_clients) return _clients.Count == 0;
            }
        }

        private void ReapDeadClientsLocked()
        {
            // The caller must hold the _clients lock. Runs at most every 2 s.
            long now = Environment.TickCount64;
            if (now - _lastReapMs < 2000) return;
            _lastReapMs = now;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _clients.Count - 1; i >= 0; i--)
            {
                bool dead;
                try
                {
                    Socket sock = _clients[i].Client;
                    // A socket that is readable with no bytes pending has been closed by the peer
                    // or has errored; a socket that throws here is also treated as dead.
                    dead = sock == null || (sock.Poll(0, SelectMode.SelectRead) && sock.Available == 0);
                }
                catch
                {
                    dead = true;
                }
                if (dead)
                {
                    try { _clients[i].Close(); } catch { }
                    _clients.RemoveAt(i);
                }
            }
        }

        private void BroadcastRaw(string data)
        {
            // ASCII encoding turns any non-ASCII character, for example in a symbol name, into
            // '?'.
            byte[] bytes = Encoding.ASCII.GetBytes(data);
            // Writes run in sequence under the lock. A client whose write throws, including on the
            // 2 s send timeout, is closed and removed.
            lock (_clients)
            {
                ReapDeadClientsLocked();
                for (int i = _clients.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        _clients[i].GetStream().Write(bytes, 0, bytes.Length);
                    }
                    catch
                    {
                        try { _clients[i].Close(); } catch { }
                        _clients.RemoveAt(i);
                    }
                }
            }
        }

        protected override void OnClear()
        {
            try
            {
                // Chart-symbol handlers come off first; the depth symbol's handlers, if it
                // differs, come off further down.
                if (Symbol != null) Symbol.NewLevel2 -= OnLevel2;
            }
            catch { }
            try
            {
                if (Symbol != null) Symbol.NewLast -= OnLast;
            }
            catch { }
            try
            {
                if (_es != null) _es.NewLast -= OnEsLast;
            }
            catch { }
            // From here every hook path returns early. The option timers are disposed before the
            // wait on _inHook, so their callbacks are no longer scheduled.
            _closed = true;
            try { _optHookTimer?.Dispose(); } catch { }
            try { _optSendTimer?.Dispose(); } catch { }
            // Waits up to 200 × 10 ms = 2 s for a running option pass to finish before its
            // handlers are detached.
            for (int i = 0; i < 200 && Interlocked.CompareExchange(ref _inHook, 0, 0) != 0; i++)
            {
                try { Thread.Sleep(10); } catch { }
            }
            try
            {
                lock (_cross)
                {
                    foreach (KeyValuePair<string, Symbol> kv in _cross)
                    {
                        try
                        {
                            if (kv.Value != null) kv.Value.NewLast -= OnCrossLast;
                        }
                        catch { }
                    }
                    _cross.Clear();
                    _crossBySymId.Clear();
                }
            }
            catch { }
            try
            {
                lock (_optsLock)
                {
                    int n = 0;
                    foreach (Symbol opt in _opts.Values)
                    {
                        try { opt.NewQuote -= OnOptQuote; } catch { }
                        try { opt.NewLast -= OnOptLast; } catch { }
                        // Sleeps 1 ms after every 64 detachments ((++n & 63) == 0), spreading the
                        // work over large option sets.
                        if ((++n & 63) == 0)
                        {
                            try { Thread.Sleep(1); } catch { }
                        }
                    }
                    _opts.Clear();
                }
                _taped.Clear();
                lock (_optQ) _optQ.Clear();
            }
            catch { }
            try
            {
                // The depth symbol is detached only when it differs from the chart symbol, whose
                // handlers already came off above.
                if (_depthSym != null && !ReferenceEquals(_depthSym, Symbol))
                {
                    try { _depthSym.NewLevel2 -= OnLevel2; } catch { }
                    try { _depthSym.NewLast -= OnLast; } catch { }
                }
                _depthSym = null;
                _hb.Clear();
                _hbSym = null;
            }
            catch { }
            // The remaining timers stop, then the listener, and finally every client socket is
            // closed and the list emptied under its lock.
            try { _domTimer?.Dispose(); } catch { }
            try { _barTimer?.Dispose(); } catch { }
            try { _esTimer?.Dispose(); } catch { }
            try { _crossTimer?.Dispose(); } catch { }
            try { _probeTimer?.Dispose(); } catch { }
            try { _optHookTimer?.Dispose(); } catch { }
            try { _optSendTimer?.Dispose(); } catch { }
            try { _listener?.Stop(); } catch { }
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                {
                    try { client.Close(); } catch { }
                }
                _clients.Clear();
            }
        }

        private struct BarL
        {
            /// <summary>
            /// T is the bar's open time in Unix seconds; O, H, L, C and V are open, high, low,
            /// close and volume.
            /// </summary>
            public long T;
            public double O;
            public double H;
            public double L;
            public double C;
            public double V;
        }
    }
}
