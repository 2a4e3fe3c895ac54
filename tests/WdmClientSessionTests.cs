/*
 * Runs the client against a local device server. The test lists the single reader, attaches it and
 * watches the state lines. It then shows that a second session on the same bus is refused while
 * the first holds it, and stops the first session. It also checks the accepted bus id format, and
 * that malformed device list replies from a raw TCP peer raise IOException.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace UsbFriends
{
    public class WdmClientSessionTests
    {
        [Fact]
        public async Task ListsAttachesAndReleasesTheReader()
        {
            using (var device = new UsbipDevice())
            {
                List<DeviceRow> rows = WdmClientSession.List(device.Port);
                DeviceRow reader = Assert.Single(rows);
                Assert.Equal("058F:9540", reader.UsbId);
                Assert.True(WdmClientSession.ValidBus(reader.BusId));
                Assert.Equal("127.0.0.1", reader.Host);
                Assert.Equal(device.Port, reader.TcpPort);
                Assert.True(reader.CanAttach);

                var session = new WdmClientSession();
                var states = new List<string>();
                var port = new TaskCompletionSource<bool>();
                // The callback may run on another thread, hence the lock; the first "STATE PORT "
                // line completes the wait.
                Task run = session.RunAsync(device.Port, reader.BusId, line => { lock (states) states.Add(line); if (line.StartsWith("STATE PORT ")) port.TrySetResult(true); });
                // The session task and a 30-second delay race the port signal, so a session that
                // fails or hangs fails the assertion instead of blocking.
                Assert.Same(port.Task, await Task.WhenAny(port.Task, run, Task.Delay(30000)));
                // Exactly these two lines, in this order, come before the port is reported.
                Assert.Equal(new[] { "STATE STARTING", "STATE PORT 1" }, states);

                var second = new WdmClientSession();
                // The second import of a bus already held is refused with the same text ErrorText
                // gives for "IMPORT".
                var refused = await Assert.ThrowsAsync<System.InvalidOperationException>(() => second.RunAsync(device.Port, reader.BusId, line => { }));
                Assert.Equal(WdmClientSession.ErrorText("IMPORT"), refused.Message);

                // StopAsync reports success, and only then does the first run finish.
                Assert.True(await session.StopAsync());
                await run;
            }
        }

        [Fact]
        public void AcceptsOnlyUsbipBusIds()
        {
            // The bus number has at most three digits, and the port chain after the dash has one
            // to six dot-separated numbers.
            foreach (string good in new[] { "1-1", "3-2.4.1", "127-12.1.2.3.4.5" })
                Assert.True(WdmClientSession.ValidBus(good));
            // Seven levels, four bus digits, a trailing dot or newline, letters and null are all
            // refused.
            foreach (string bad in new[] { "1", "1-", "1-1.", "1234-1", "1-1.1.1.1.1.1.1", "1-1\n", "a-1", null })
                Assert.False(WdmClientSession.ValidBus(bad));
        }

        [Fact]
        public async Task RefusesABrokenDeviceList()
        {
            // A peer that answers with the wrong reply code, and one that stops after announcing a device.
            foreach (byte[] reply in new[] { new byte[] { 1, 0x11, 0, 3, 0, 0, 0, 0, 0, 0, 0, 1 }, new byte[] { 1, 0x11, 0, 5, 0, 0, 0, 0, 0, 0, 0, 1, 0 } })
            {
                // Port 0 lets the system pick a free port, read back through LocalEndpoint.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Task answer = listener.AcceptTcpClientAsync().ContinueWith(accepted =>
                {
                    using (TcpClient client = accepted.Result)
                    {
                        // The 8-byte request is consumed before the canned reply is sent and the
                        // connection closes.
                        client.GetStream().Read(new byte[8], 0, 8);
                        client.GetStream().Write(reply, 0, reply.Length);
                    }
                });
                Assert.Throws<IOException>(() => WdmClientSession.List(((IPEndPoint)listener.LocalEndpoint).Port));
                // Awaiting the peer task surfaces any failure on the server side before the
                // listener stops.
                await answer;
                listener.Stop();
            }
        }
    }
}
