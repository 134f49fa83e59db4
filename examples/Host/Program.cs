// The example: plays the trading platform's part for GexBridge on the stand-in API in stubs/. It reads
// commands from standard input (see README.md), opens charts with GexBridge loaded, and delivers the
// market data it is given. At the end of its input it removes the indicators and exits.
using System;
using System.Collections.Generic;
using System.Globalization;
using TradingPlatform.BusinessLayer;

namespace Host
{
    public static class Program
    {
        /// <summary>
        /// Every chart with its indicator, in load order; Remove always takes the newest, so at end
        /// of input the indicators are cleared last-loaded first.
        /// </summary>
        static readonly List<(HistoricalData Chart, Indicator Indicator)> Loaded = new List<(HistoricalData, Indicator)>();

        public static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                // After trimming, blank lines and lines starting with # are skipped, so scripts
                // can carry comments.
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try
                {
                    Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
                }
                catch (Exception ex)
                {
                    // Any failure, such as a missing word (IndexOutOfRangeException), a bad number
                    // or an unknown symbol, is reported, and reading goes on with the next line.
                    Console.WriteLine("error: " + line + " (" + ex.Message + ")");
                }
            }
            while (Loaded.Count > 0) Remove();
        }

        static void Run(string[] w)
        {
            switch (w[0])
            {
                case "symbol":
                    AddSymbol(w);
                    break;
                case "chart":
                    HistoricalData chart = Find(w[1]).GetHistory(Period.MIN1, DateTime.MinValue, DateTime.MaxValue);
                    var indicator = new GexBridge.GexBridge();
                    // The pair is recorded before AddIndicator, so if the indicator's
                    // initialisation throws, the pair is still removed, and its Clear still runs,
                    // by a later remove or at end of input.
                    Loaded.Add((chart, indicator));
                    chart.AddIndicator(indicator);
                    break;
                case "remove":
                    if (Loaded.Count == 0) throw new InvalidOperationException("no indicator loaded");
                    Remove();
                    break;
                case "last":
                    Find(w[1]).AddTrade(Num(w[2]), Num(w[3]));
                    break;
                case "quote":
                    Find(w[1]).AddQuote(Num(w[2]), Num(w[3]));
                    break;
                case "l2":
                    Symbol symbol = Find(w[1]);
                    if (w[2] != "bid" && w[2] != "ask") throw new FormatException("side must be bid or ask");
                    // At least one PRICE SIZE pair, and only whole pairs: 'l2 NQZ6 bid 21000 5
                    // 20999.75 6' has seven words, and (7 - 3) % 2 is 0.
                    if (w.Length < 5 || (w.Length - 3) % 2 != 0) throw new FormatException("PRICE SIZE pairs expected");
                    var changes = new List<(double, double)>();
                    for (int i = 3; i < w.Length; i += 2) changes.Add((Num(w[i]), Num(w[i + 1])));
                    symbol.AddLevel2(w[2] == "bid", changes);
                    break;
                case "bar":
                    AddBar(w);
                    break;
                default:
                    throw new FormatException("unknown command");
            }
        }

        static void AddSymbol(string[] w)
        {
            // Name, Id and Root all start as the second word, and the connection starts as conn1;
            // KEY=VALUE words override them, and a repeated key keeps its last value. Two symbols
            // with the same name need distinct id= values, since Find takes the first match.
            var symbol = new Symbol { Name = w[1], Id = w[1], Root = w[1], ConnectionId = "conn1", SymbolType = Enum.Parse<SymbolType>(w[2], true) };
            for (int i = 3; i < w.Length; i++)
            {
                string[] kv = w[i].Split('=', 2);
                string value = kv.Length == 2 ? kv[1] : throw new FormatException("KEY=VALUE expected: " + w[i]);
                switch (kv[0])
                {
                    case "id": symbol.Id = value; break;
                    case "conn": symbol.ConnectionId = value; break;
                    case "root": symbol.Root = value; break;
                    case "exp": symbol.ExpirationDate = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture); break;
                    case "strike": symbol.StrikePrice = Num(value); break;
                    case "cp": symbol.OptionType = value == "C" ? OptionType.Call : value == "P" ? OptionType.Put : throw new FormatException("cp must be C or P"); break;
                    // The underlier must already have been added, because it is looked up by Id
                    // here.
                    case "under": symbol.Underlier = Find(value); break;
                    case "oi": symbol.OpenInterest = Num(value); break;
                    default: throw new FormatException("unknown key " + kv[0]);
                }
            }
            Core.Instance.AddSymbol(symbol);
        }

        static void AddBar(string[] w)
        {
            DateTime now = DateTime.UtcNow;
            // Bars are placed by their age in minutes back from the current UTC minute: at
            // 14:37:22 UTC, 'bar NQZ6 2 ...' gets TimeLeft 14:35:00.
            var minute = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
            var bar = new HistoryItemBar
            {
                TimeLeft = minute.AddMinutes(-int.Parse(w[2], CultureInfo.InvariantCulture)),
                Open = Num(w[3]),
                High = Num(w[4]),
                Low = Num(w[5]),
                Close = Num(w[6]),
                Volume = Num(w[7])
            };
            // Words nine and ten give the buy and sell volumes; the total volume is copied from
            // the bar.
            if (w.Length > 8)
                bar.VolumeAnalysisData = new VolumeAnalysisData { Total = new VolumeAnalysisItem { Volume = bar.Volume, BuyVolume = Num(w[8]), SellVolume = Num(w[9]) } };
            Find(w[1]).AddBar(bar);
        }

        static void Remove()
        {
            (HistoricalData chart, Indicator indicator) = Loaded[Loaded.Count - 1];
            // The pair is taken off the list before RemoveIndicator, so a remove command whose
            // Clear throws cannot leave the pair behind to be removed again.
            Loaded.RemoveAt(Loaded.Count - 1);
            chart.RemoveIndicator(indicator);
        }

        static Symbol Find(string id)
        {
            // Matches by Id, not by name, in a snapshot of the platform's symbols.
            return Array.Find(Core.Instance.Symbols, s => s.Id == id) ?? throw new ArgumentException("unknown symbol " + id);
        }

        static double Num(string text)
        {
            // Parses with the invariant culture and NumberStyles.Float: '21000.25', '-3' and '1e3'
            // parse, and '1,000' throws.
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
