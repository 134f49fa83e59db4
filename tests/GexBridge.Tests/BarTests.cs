/*
 * Checks the bar history GexBridge sends a client once a chart is loaded: lines oldest first, one
 * minute apart, ended by a bars_end line. One test covers the buy and sell split, taken from
 * volume analysis when a bar has it and otherwise from whether the bar closed up or down. The
 * other covers bars served from a same-named symbol on another connection, with a bad print
 * flattened.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Xunit;

namespace GexBridge.Tests
{
    public class BarTests
    {
        /// <summary>The bar lines up to bars_end, their times checked one minute apart, oldest first, and cut out.</summary>
        static List<string> Bars(Client client)
        {
            var bars = new List<string>();
            long last = 0;
            // The 'bar' filter also matches the bars_end line, which ends the loop; the first read
            // gets a longer wait (20) because the history only follows the connection.
            for (string line = client.Line("bar", 20); line != "{\"type\":\"bars_end\"}"; line = client.Line("bar"))
            {
                Assert.NotNull(line);
                // Timestamps depend on the wall clock, so only their 60-second step is checked,
                // and they are cut from the returned lines.
                long t = long.Parse(Regex.Match(line, "\"t\":(\\d+),").Groups[1].Value);
                Assert.True(last == 0 || t == last + 60, line);
                last = t;
                bars.Add(Regex.Replace(line, "\"t\":\\d+,", ""));
            }
            return bars;
        }

        [Fact]
        public void ChartBarsGoOutOldestFirstWithTheRealSplitElseTheUpDownRule()
        {
            using var host = new HostRun();
            // The bars are two, one and zero minutes old; only the oldest carries a buy and sell
            // split (60 and 40).
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30),
                "bar NQZ6 2 21000 21010 20990 21005 100 60 40",
                "bar NQZ6 1 21005 21006 20980 20985 70",
                "bar NQZ6 0 20985 20995 20985 20990 30",
                "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            using var client = new Client(8770);
            // The second bar fell from 21005 to 20985, so all 70 count as sell; the third rose
            // from 20985 to 20990, so all 30 count as buy.
            Assert.Equal(new[]
            {
                "{\"type\":\"bar\",\"o\":21000,\"h\":21010,\"l\":20990,\"c\":21005,\"v\":100,\"bv\":60,\"sv\":40}",
                "{\"type\":\"bar\",\"o\":21005,\"h\":21006,\"l\":20980,\"c\":20985,\"v\":70,\"bv\":0,\"sv\":70}",
                "{\"type\":\"bar\",\"o\":20985,\"h\":20995,\"l\":20985,\"c\":20990,\"v\":30,\"bv\":30,\"sv\":0}"
            }, Bars(client));
        }

        [Fact]
        public void TheDeeperSymbolsHistoryIsServedWithABadPrintFlattened()
        {
            using var host = new HostRun();
            // The chart's NQZ6 on conn1 has no bars or book; NQZ6-2 on conn2 has a bid level, and
            // the log line confirms GexBridge uses conn2.
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30),
                "symbol NQZ6 Futures id=NQZ6-2 conn=conn2 root=NQ exp=" + HostRun.Expiry(30),
                "l2 NQZ6-2 bid 21000 5",
                "bar NQZ6-2 3 21000 21010 20990 21005 100",
                "bar NQZ6-2 2 21005 21010 0 21008 50",
                "bar NQZ6-2 1 21008 21020 21000 21015 80",
                "chart NQZ6");
            host.Log("GexBridge deepL2 using conn=conn2");
            using var client = new Client(8770);
            // The bar with low 0 comes out with all four prices at 21005, which is both its open
            // and the previous close, and with volume 0; these lines carry no bv or sv.
            Assert.Equal(new[]
            {
                "{\"type\":\"bar\",\"o\":21000,\"h\":21010,\"l\":20990,\"c\":21005,\"v\":100}",
                "{\"type\":\"bar\",\"o\":21005,\"h\":21005,\"l\":21005,\"c\":21005,\"v\":0}",
                "{\"type\":\"bar\",\"o\":21008,\"h\":21020,\"l\":21000,\"c\":21015,\"v\":80}"
            }, Bars(client));
        }
    }
}
