/*
 * Integration tests that drive a HostRun with text commands, wait for expected log text, then
 * check from outside which loopback ports are bound as charts open and close, and what a Client
 * receives on trades.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GexBridge.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Probes a port by binding it on loopback, where a SocketException from Start means it is
        /// taken; Stop in finally drops the probe's own bind, so the check leaves the port as it
        /// found it.
        /// </summary>
        static bool Bindable(int port)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void PrimaryListensOnItsPortSecondStaysInertOthersTakeTheNextFreeAndRemovalFreesIt()
        {
            using var host = new HostRun();
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30), "symbol YMZ6 Futures root=YM exp=" + HostRun.Expiry(30), "chart NQZ6");
            host.Log("GexBridge[NQ/PRIMARY] listening on 127.0.0.1:8770");
            host.Send("chart NQZ6");
            host.Log("GexBridge[NQ] listen FAILED (no free port) - instance inert");
            host.Send("chart YMZ6");
            host.Log("GexBridge[YM] listening on 127.0.0.1:8771");
            // The primary NQ instance still holds 8770 here, so the probe has to fail.
            Assert.False(Bindable(8770));
            host.Send("remove", "remove", "remove", "sync");
            host.Log("error: sync");
            // All three charts are removed by now, so the primary's port must be bindable again.
            Assert.True(Bindable(8770));
        }

        [Fact]
        public void TradeOnTheChartReachesTheClientAsAQuoteAndAZeroPriceSendsNothing()
        {
            using var host = new HostRun();
            host.Send("symbol NQZ6 Futures root=NQ exp=" + HostRun.Expiry(30), "chart NQZ6");
            host.Log("listening on 127.0.0.1:8770");
            using var client = new Client(8770);
            host.Send("last NQZ6 21000.25 3");
            Assert.Equal("{\"type\":\"quote\",\"price\":21000.25,\"vol\":3}", client.Line("quote"));
            Assert.Equal("{\"type\":\"quote\",\"price\":21000.25}", client.Line("quote")); // from OnUpdate
            // A zero price must yield no quote, and a wait bound of 1 lets the null confirm that
            // silence quickly.
            host.Send("last NQZ6 0 4");
            Assert.Null(client.Line("quote", 1));
        }
    }
}
