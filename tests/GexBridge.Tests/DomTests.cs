/*
 * Checks the dom lines a client receives: a first snapshot with bids highest first, and a level
 * closed by size 0. When the chart's own symbol has a shallow book, GexBridge switches to the same
 * contract on another connection, and only that contract's book and trades are sent on. The last
 * test shows the accumulated book, listed with bids lowest first, dropping the staler side of a
 * crossed top after a wait.
 */
using System.Threading;
using Xunit;

namespace GexBridge.Tests
{
    public class DomTests
    {
        [Fact]
        public void TypedLevelsReachTheClientBidsHighestFirstAndASizeZeroRemovesItsLevel()
        {
            using var host = new HostRun();
            // The bids are sent out of order (20999.5, 21000, 20999.75), so the snapshot shows the
            // sorting.
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30),
                "l2 NQZ6 bid 20999.5 7 21000 5 20999.75 6",
                "l2 NQZ6 ask 21000.25 5 21000.5 6",
                "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            using var client = new Client(8770);
            Assert.Equal("{\"type\":\"dom\",\"snap\":1,\"bids\":[[21000,5],[20999.75,6],[20999.5,7]],\"asks\":[[21000.25,5],[21000.5,6]]}",
                client.Line("dom"));
            // Size 0 closes 20999.75, so the next matching dom line holds only 21000 and 20999.5.
            host.Send("l2 NQZ6 bid 20999.75 0");
            Assert.NotNull(client.Line("\"bids\":[[21000,5],[20999.5,7]]"));
        }

        /// <summary>The chart's NQZ6 on conn1 has no book; the same contract on conn2 has three levels a side.</summary>
        static HostRun DeeperOnConn2()
        {
            var host = new HostRun();
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30),
                "symbol NQZ6 Futures id=NQZ6-2 conn=conn2 root=NQ exp=" + HostRun.Expiry(30),
                "l2 NQZ6-2 bid 21000 5 20999.75 6 20999.5 7",
                "l2 NQZ6-2 ask 21000.25 5 21000.5 6 21000.75 7",
                "chart NQZ6");
            host.Log("GexBridge deepL2 using conn=conn2 depth=6");
            return host;
        }

        [Fact]
        public void TheDeeperNqSymbolOnAnotherConnectionAloneServesTheBookAndTheTrades()
        {
            using HostRun host = DeeperOnConn2();
            using var client = new Client(8770);
            Assert.Equal("{\"type\":\"dom\",\"snap\":1,\"bids\":[[21000,5],[20999.75,6],[20999.5,7]],\"asks\":[[21000.25,5],[21000.5,6],[21000.75,7]]}",
                client.Line("dom"));
            // The conn1 bid at 20990, sent between conn2 updates, must not appear; the new conn2
            // bid 20999.25 marks the line to wait for.
            host.Send("l2 NQZ6-2 bid 21000 5 20999.75 6 20999.5 7", "l2 NQZ6-2 ask 21000.25 5 21000.5 6 21000.75 7",
                "l2 NQZ6 bid 20990 1", "l2 NQZ6-2 bid 20999.25 8");
            Assert.Equal("{\"type\":\"dom\",\"snap\":1,\"bids\":[[21000,5],[20999.75,6],[20999.5,7],[20999.25,8]],\"asks\":[[21000.25,5],[21000.5,6],[21000.75,7]]}",
                client.Line("[20999.25,8]"));
            // The first line holding vol must be the quote for NQZ6-2's trade, so the chart
            // symbol's trade was not sent before it.
            host.Send("last NQZ6 21000.5 1", "last NQZ6-2 21000.25 2");
            Assert.Equal("{\"type\":\"quote\",\"price\":21000.25,\"vol\":2}", client.Line("vol"));
        }

        [Fact]
        public void ACrossedBookServedFromTheAccumulatedLevelsLosesItsStalerTop()
        {
            using var host = new HostRun();
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30), "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            // These chart-symbol bids arrive before the switch and are still in the final book.
            host.Send("l2 NQZ6 bid 20990 1 20980 1");
            using var client = new Client(8770);
            host.Send("symbol NQZ6 Futures id=NQZ6-2 conn=conn2 root=NQ exp=" + HostRun.Expiry(30),
                "l2 NQZ6-2 bid 21000 5 20999.75 6 20999.5 7", "l2 NQZ6-2 ask 21000.25 5 21000.5 6 21000.75 7");
            // The shallow chart book makes a later pass move to NQZ6-2; the levels seen before stay accumulated.
            host.Log("GexBridge deepL2 using conn=conn2 depth=6", 15);
            host.Send("l2 NQZ6-2 bid 21000 5 20999.75 6 20999.5 7", "l2 NQZ6-2 ask 21000.25 5 21000.5 6 21000.75 7");
            // The pause makes the crossing bid 21000.5 newer than the ask 21000.25 set just before
            // it.
            Thread.Sleep(300);
            host.Send("l2 NQZ6-2 bid 21000.5 3");
            // Right after the change, the crossed book goes out as it is: bid 21000.5 above ask
            // 21000.25.
            Assert.NotNull(client.Line("[21000.5,3]],\"asks\":[[21000.25,5]"));
            Thread.Sleep(4200); // the next level-2 change prunes
            host.Send("l2 NQZ6-2 bid 21000 5");
            // After the wait, the staler ask 21000.25 is gone, while the ask 21000.5, equal to the
            // top bid, stays.
            Assert.NotNull(client.Line("{\"type\":\"dom\",\"snap\":1,\"bids\":[[20980,1],[20990,1],[20999.5,7],[20999.75,6],[21000,5],[21000.5,3]],\"asks\":[[21000.5,6],[21000.75,7]]}"));
        }
    }
}
