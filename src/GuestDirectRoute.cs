/*
 * Runs a loopback-only HTTP CONNECT proxy that forwards one fixed authority to a fixed IPv4
 * address, dialing out through the single physical Wi-Fi or Ethernet adapter chosen at
 * construction. The constructor picks the adapter, generates a random Basic credential, starts the
 * listener and begins the accept loop, and callers then hand Proxy to their HTTP client. Each
 * accepted client is checked for the exact CONNECT line and credential, then piped both ways to an
 * upstream socket pinned to that adapter's interface index. Client and upstream sockets share one
 * tracked set, guarded by gate, which Dispose closes in one pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UsbFriends
{
    /// <summary>A loopback HTTP proxy that dials the published server, bound by interface
    /// index to the LAN adapter so the connection stays off the tunnelled route.</summary>
    internal sealed class GuestDirectRoute : IDisposable
    {
        private const string Authority = "tunnel.example:443";
        /// <summary>
        /// Socket option number used with SocketOptionLevel.IP to pin outgoing IPv4 traffic to an
        /// interface index (IP_UNICAST_IF on Windows).
        /// </summary>
        private const int UnicastIf = 31;                       // IPPROTO_IP
        /// <summary>
        /// This address is dialed directly, and Authority is only compared against the request line
        /// and never resolved.
        /// </summary>
        private static readonly IPAddress PublishedAddress = IPAddress.Parse("203.0.113.10");
        private readonly TcpListener listener;
        private readonly object gate = new object();
        /// <summary>
        /// Holds both accepted clients and upstream sockets, so the cap of 20 in Track counts both
        /// kinds.
        /// </summary>
        private readonly HashSet<TcpClient> connections = new HashSet<TcpClient>();
        private readonly int index;
        private readonly string authorization;
        private bool closed;

        internal GuestDirectRoute()
        {
            // Runs first so that a missing or ambiguous adapter throws before any listener is
            // opened.
            index = PhysicalInterface();
            byte[] raw = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(raw);
            // Each instance gets a fresh 32-byte random password, and requests without it get 407.
            string password = Convert.ToBase64String(raw);
            // ServeAsync compares header values against this exact string, so the user name here
            // must stay equal to the one in Proxy.Credentials.
            authorization = "Basic " + Convert.ToBase64String(
                Encoding.ASCII.GetBytes("UsbFriends:" + password));

            // Port 0 lets the system choose a free loopback port, which is read back below for the
            // proxy URL.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.ExclusiveAddressUse = true;
            listener.Start(8);
            Proxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, false)
            { Credentials = new NetworkCredential("UsbFriends", password) };
            // Not awaited: the loop runs until the listener fails or is stopped, then calls
            // Dispose.
            AcceptAsync();
        }

        public WebProxy Proxy { get; private set; }

        private static int PhysicalInterface()
        {
            // Collects the interface indexes that WMI marks as hardware adapters, with a 3-second
            // query timeout.
            HashSet<int> hardware = new HashSet<int>();
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                @"root\StandardCimv2", "SELECT InterfaceIndex FROM MSFT_NetAdapter WHERE HardwareInterface = TRUE"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(3);
                using (ManagementObjectCollection rows = searcher.Get())
                    foreach (ManagementBaseObject row in rows)
                        using (row)
                            hardware.Add(Convert.ToInt32(row["InterfaceIndex"]));
            }
            List<int> matches = new List<int>();
            foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (network.OperationalStatus != OperationalStatus.Up ||
                    !network.Supports(NetworkInterfaceComponent.IPv4)) continue;
                if (network.NetworkInterfaceType != NetworkInterfaceType.Wireless80211 &&
                    network.NetworkInterfaceType != NetworkInterfaceType.Ethernet &&
                    network.NetworkInterfaceType != NetworkInterfaceType.GigabitEthernet &&
                    network.NetworkInterfaceType != NetworkInterfaceType.FastEthernetT) continue;
                IPInterfaceProperties properties = network.GetIPProperties();
                int value = properties.GetIPv4Properties().Index;
                // A candidate needs a hardware index and an IPv4 gateway other than 0.0.0.0.
                if (hardware.Contains(value) && properties.GatewayAddresses.Any(
                        g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                    matches.Add(value);
            }
            // Zero or several matches both throw: for example, Wi-Fi and Ethernet both up with
            // gateways gives 2 matches, which fails instead of picking one.
            if (matches.Count != 1)
                throw new InvalidOperationException(
                    "Прямому подключению нужен один активный адаптер Wi-Fi или Ethernet со шлюзом IPv4.");
            return matches[0];
        }

        private bool Track(TcpClient peer)
        {
            lock (gate)
            {
                // Refuses new sockets after Dispose or once 20 are held, and on false the caller
                // must close the socket itself.
                if (closed || connections.Count >= 20) return false;
                return connections.Add(peer);
            }
        }

        private void Drop(TcpClient peer)
        {
            lock (gate) connections.Remove(peer);
            // A socket may be closed twice, by Dispose and by a finally block, and closing an
            // already closed TcpClient does nothing.
            peer.Close();
        }

        private async void AcceptAsync()
        {
            try
            {
                while (true)
                {
                    // Listener.Stop from Dispose makes this throw, ending the loop, and the
                    // catch's Dispose then returns at once because closed is set.
                    TcpClient peer = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    if (!Track(peer)) { peer.Close(); continue; }
                    // Not awaited, so the loop accepts the next client while this one is served.
                    ServeAsync(peer);
                }
            }
            catch (Exception) { Dispose(); }
        }

        private async void ServeAsync(TcpClient peer)
        {
            TcpClient upstream = null;
            try
            {
                peer.NoDelay = true;
                NetworkStream input = peer.GetStream();
                // If the header, upstream connect and 200 reply take longer than 9 seconds, the
                // timer closes the client and the pending operation throws into the catch.
                using (CancellationTokenSource header = new CancellationTokenSource(9000))
                using (header.Token.Register(peer.Close))
                {
                    string[] request = await ReadHeaderAsync(input).ConfigureAwait(false);
                    // Only an exact CONNECT line for Authority with HTTP/1.1 or 1.0 passes, and
                    // the empty array from a rejected header also gets 403.
                    if (request.Length == 0 || request[0] != "CONNECT " + Authority + " HTTP/1.1" &&
                        request[0] != "CONNECT " + Authority + " HTTP/1.0")
                    {
                        await ReplyAsync(input, "403 Forbidden\r\nContent-Length: 0\r\nConnection: close").ConfigureAwait(false);
                        return;
                    }
                    // Only header lines after the request line are searched for a matching
                    // Proxy-Authorization.
                    if (!request.Skip(1).Any(IsAuthorized))
                    {
                        await ReplyAsync(input, "407 Proxy Authentication Required\r\n" +
                            "Proxy-Authenticate: Basic realm=\"UsbFriends\"\r\nContent-Length: 0\r\nConnection: close").ConfigureAwait(false);
                        return;
                    }
                    upstream = await ConnectAsync().ConfigureAwait(false);
                    await ReplyAsync(input, "200 Connection Established").ConfigureAwait(false);
                }
                NetworkStream remote = upstream.GetStream();
                Task upload = input.CopyToAsync(remote, 32768);
                Task download = remote.CopyToAsync(input, 32768);
                // When either direction ends, closing both sockets stops the other copy, and
                // WhenAll then waits for it with any exception landing in the empty catch.
                await Task.WhenAny(upload, download).ConfigureAwait(false);
                peer.Close();
                upstream.Close();
                await Task.WhenAll(upload, download).ConfigureAwait(false);
            }
            catch (Exception) { }
            finally
            {
                // Runs on every exit, including the 403 and 407 returns, freeing the tracked
                // slots.
                Drop(peer);
                if (upstream != null) Drop(upstream);
            }
        }

        private bool IsAuthorized(string line) =>
            line.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase) &&
            line.Substring("Proxy-Authorization:".Length).Trim() == authorization;

        private static async Task<string[]> ReadHeaderAsync(NetworkStream input)
        {
            byte[] data = new byte[4096];
            int count = 0;
            while (count < data.Length)
            {
                int read = await input.ReadAsync(data, count, data.Length - count).ConfigureAwait(false);
                if (read == 0) return new string[0];
                // Rescans the last 3 old bytes so a terminator split across reads is still found:
                // if the first read ends in \r\n\r at count 10, the next scan starts at index 7.
                int start = Math.Max(0, count - 3);
                count += read;
                for (int i = start; i + 3 < count; i++)
                    if (data[i] == '\r' && data[i + 1] == '\n' && data[i + 2] == '\r' && data[i + 3] == '\n')
                        return i + 4 == count ? Encoding.ASCII.GetString(data, 0, i).Split(new[] { "\r\n" }, StringSplitOptions.None)
                            : new string[0];
            }
            // A header that fills all 4096 bytes without a blank line is rejected.
            return new string[0];
        }

        private static Task ReplyAsync(NetworkStream stream, string statusAndHeaders)
        {
            byte[] bytes = Encoding.ASCII.GetBytes("HTTP/1.1 " + statusAndHeaders + "\r\n\r\n");
            return stream.WriteAsync(bytes, 0, bytes.Length);
        }

        private async Task<TcpClient> ConnectAsync()
        {
            TcpClient remote = new TcpClient(AddressFamily.InterNetwork);
            if (!Track(remote)) { remote.Close(); throw new IOException("Прямое подключение завершено."); }
            try
            {
                remote.NoDelay = true;
                // The index goes in network byte order, as this option expects for IPv4.
                remote.Client.SetSocketOption(SocketOptionLevel.IP,
                    (SocketOptionName)UnicastIf, IPAddress.HostToNetworkOrder(index));
                using (CancellationTokenSource timeout = new CancellationTokenSource(3500))
                using (timeout.Token.Register(remote.Close))
                {
                    await remote.ConnectAsync(PublishedAddress, 443).ConfigureAwait(false);
                    // Treats a connect that completed just as the timer fired as a timeout.
                    timeout.Token.ThrowIfCancellationRequested();
                }
                return remote;
            }
            catch
            {
                // Untracks and closes the socket before the error reaches ServeAsync, whose
                // upstream variable stays null.
                Drop(remote);
                throw;
            }
        }

        public void Dispose()
        {
            TcpClient[] active;
            lock (gate)
            {
                // Second and later calls return here.
                if (closed) return;
                closed = true;
                active = connections.ToArray();
                connections.Clear();
            }
            listener.Stop();
            // Closing outside the lock makes pending reads and copies in ServeAsync fail, and its
            // finally then drops the already removed sockets.
            foreach (TcpClient peer in active) peer.Close();
        }
    }
}
