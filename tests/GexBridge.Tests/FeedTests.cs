/*
 * Checks how GexBridge, loaded on an NQ chart, picks and forwards other instruments. ES trades go
 * out as es lines, and cross-market trades as x lines, at most one per root in 300 ms. Other tests
 * cover which contract is chosen for each root and the probe line that counts symbols about a
 * minute after loading. Choices are read from the host's log, and trades from the client's lines.
 */
using Xunit;

namespace GexBridge.Tests
{
    public class FeedTests
    {
        static HostRun NqChartWith(params string[] symbols)
        {
            var host = new HostRun();
            host.Send(symbols);
            // The extra symbols are added before the chart, so they exist when the indicator
            // loads.
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30), "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            return host;
        }

        [Fact]
        public void AnEsTradeGoesOutAsAnEsLine()
        {
            using HostRun host = NqChartWith("symbol ESZ6 Futures exp=" + HostRun.Expiry(30));
            using var client = new Client(8770);
            host.Send("last ESZ6 6000.5 4");
            Assert.Equal("{\"type\":\"es\",\"price\":6000.5,\"vol\":4}", client.Line("\"es\""));
        }

        [Fact]
        public void EsIsChosenOverMesOnTheSameConnectionFirstAndNeverExpired()
        {
            using HostRun host = NqChartWith(
                "symbol ESZ6 Futures conn=conn2 exp=" + HostRun.Expiry(10),
                "symbol MESZ6 Futures exp=" + HostRun.Expiry(10),
                "symbol ESU6 Futures exp=" + HostRun.Expiry(-5),
                "symbol ESH7 Futures exp=" + HostRun.Expiry(90));
            // ESH7 is chosen: ESZ6 is nearer but on conn2, MESZ6 is on the same connection but is
            // not ES, and ESU6's expiry is in the past.
            host.Log("GexBridge ES hooked: ESH7 (same connection)");
        }

        [Fact]
        public void ACrossTradeGoesOutAsAnXLineAtMostOneARootIn300Ms()
        {
            using HostRun host = NqChartWith("symbol YMZ6 Futures exp=" + HostRun.Expiry(30));
            using var client = new Client(8770);
            // Of two YM trades in a row, only the first goes out, and a short wait for a second x
            // line gives null.
            host.Send("last YMZ6 44000 1", "last YMZ6 44001 1");
            Assert.Matches("^\\{\"type\":\"x\",\"s\":\"YM\",\"px\":44000,\"t\":\\d+\\.\\d\\}$", client.Line("\"x\""));
            Assert.Null(client.Line("\"x\"", 1));
        }

        [Fact]
        public void TheCrossSymbolIsOnTheSameConnectionThenTheExactNameThenTheNearestAndNeverExpiredOrASpread()
        {
            using HostRun host = NqChartWith(
                "symbol YMZ6=YMH7 Futures exp=" + HostRun.Expiry(5),
                "symbol YMZ6+YMH7 Futures exp=" + HostRun.Expiry(5),
                "symbol YMU6 Futures exp=" + HostRun.Expiry(-5),
                "symbol YMZ6 Futures id=YMZ6-2 conn=conn2 exp=" + HostRun.Expiry(10),
                "symbol YMH7 Futures exp=" + HostRun.Expiry(90),
                "symbol YMM7 Futures exp=" + HostRun.Expiry(180),
                "symbol RTYZ6 Futures exp=" + HostRun.Expiry(10),
                "symbol RTY Futures exp=" + HostRun.Expiry(90),
                "symbol $TICK Indexes");
            // YMH7 beats the spreads (names holding = or +), the expired YMU6, YMZ6 on conn2 and
            // the later YMM7. RTY wins by exact name over the nearer RTYZ6, and roots with no
            // symbol show ?.
            host.Log("GexBridge CROSS: ES=? YM=YMH7 RTY=RTY ZN=? 6E=? GC=? CL=? VX=? $TICK=$TICK $ADD=? ");
        }

        [Fact]
        public void TheProbeLineCountsTheSymbolsAMinuteAfterLoading()
        {
            using HostRun host = NqChartWith(
                "symbol ESZ6 Futures exp=" + HostRun.Expiry(30),
                "symbol YMZ6 Futures exp=" + HostRun.Expiry(30),
                "symbol $TICK Indexes",
                "symbol NQZ6C21000 Options exp=" + HostRun.Expiry(30),
                "symbol NQZ6P21000 Options exp=" + HostRun.Expiry(30),
                "symbol ESZ6C6000 Options exp=" + HostRun.Expiry(30));
            using var client = new Client(8770);
            // Seven symbols, counting NQZ6, three of them options; roots counts the two NQZ6
            // options and the one ESZ6 option, and the wait of 70 outlasts the minute.
            Assert.Equal("{\"type\":\"probe\",\"symbols\":7,\"options\":3,\"cross\":\"ES=ESZ6 YM=YMZ6 RTY=? ZN=? 6E=? GC=? CL=? VX=? $TICK=$TICK $ADD=? \","
                + "\"es\":\"ESZ6\",\"roots\":{\"NQZ6\":2,\"ESZ6\":1}}", client.Line("probe", 70));
        }
    }
}
