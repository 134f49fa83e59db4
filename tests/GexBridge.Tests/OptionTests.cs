/*
 * Tests option output for an NQ chain: ChainHooked loads the future and five options, trades the
 * future at 21000 and waits for the chain request, then each test connects a Client on 8770 and
 * checks opttrade or opt JSON lines.
 */
using System.Collections.Generic;
using Xunit;

namespace GexBridge.Tests
{
    public class OptionTests
    {
        /// <summary>An NQ chart traded at 21000 with options on its chain: in the band, out of it (25000), beyond
        /// 60 days, and one whose strike is only in its name. They are hooked 20 s after loading.</summary>
        static HostRun ChainHooked()
        {
            var host = new HostRun();
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30),
                "symbol Q3AZ6C21000 Options exp=" + HostRun.Expiry(20) + " strike=21000 cp=C under=NQZ6 oi=150",
                "symbol Q3AZ6P20900 Options exp=" + HostRun.Expiry(20) + " strike=20900 cp=P under=NQZ6",
                "symbol Q3AZ6C25000 Options exp=" + HostRun.Expiry(20) + " strike=25000 cp=C under=NQZ6",
                "symbol Q3AH7C21000 Options exp=" + HostRun.Expiry(90) + " strike=21000 cp=C under=NQZ6",
                "symbol Q3AZ6P20500000 Options exp=" + HostRun.Expiry(20) + " under=NQZ6",
                "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            host.Send("last NQZ6 21000 1");
            // 30 leaves margin over the 20 s hook delay described above.
            host.Log("GexBridge chain REQUESTED", 30);
            return host;
        }

        [Fact]
        public void ATradeOfAHookedOptionGoesOutAsAnOpttradeLineWithItsLastQuote()
        {
            using HostRun host = ChainHooked();
            using var client = new Client(8770);
            // The earlier quote supplies the bid 100 and ask 110 that the opttrade line carries
            // beside px 105 and sz 2.
            host.Send("quote Q3AZ6C21000 100 110", "last Q3AZ6C21000 105 2");
            Assert.Equal("{\"type\":\"opttrade\",\"exp\":\"" + HostRun.Expiry(20) + "\",\"k\":21000,\"cp\":\"C\",\"px\":105,\"sz\":2,\"bid\":100,\"ask\":110}",
                client.Line("opttrade"));
        }

        [Fact]
        public void QuotedOptionsInTheBandAndWithin60DaysGoOutAsOptLinesAfterTwoMinutes()
        {
            using HostRun host = ChainHooked();
            using var client = new Client(8770);
            host.Send("quote Q3AZ6C21000 100 110", "quote Q3AZ6P20900 10 0", "quote Q3AZ6C25000 1 2",
                "quote Q3AH7C21000 200 210", "quote Q3AZ6P20500000 50 55");
            // The first opt line may take up to 120, then the loop drains lines arriving within 2
            // of each other until none comes; a set ignores order and repeats.
            var lines = new HashSet<string> { client.Line("\"opt\"", 120) };
            for (string line; (line = client.Line("\"opt\"", 2)) != null;) lines.Add(line);
            string exp = HostRun.Expiry(20);
            // Only C21000, with oi 150, and the name-only strike 20500000 (as k 20500) qualify,
            // with u 21000; P20900 (ask 0), C25000 and 90-day H7 are absent.
            Assert.Equal(new HashSet<string>
            {
                "{\"type\":\"opt\",\"exp\":\"" + exp + "\",\"k\":21000,\"cp\":\"C\",\"bid\":100,\"ask\":110,\"oi\":150,\"u\":21000}",
                "{\"type\":\"opt\",\"exp\":\"" + exp + "\",\"k\":20500,\"cp\":\"P\",\"bid\":50,\"ask\":55,\"u\":21000}"
            }, lines);
        }
    }
}
