/*
 * Redeems a session code with a remote WebSocket service, then bridges local loopback TCP
 * connections to that service. OpenWithTimerAsync sends the code over an "open" control socket,
 * parses the reply into a ticket and lease length, and starts a loopback listener; each accepted
 * client gets its own "data" WebSocket that is authenticated with the ticket and then pumped in
 * both directions. The listener, the client and socket lists and the closed/started flags are
 * guarded by gate. Dispose runs once and tears everything down, whether the caller, the end of the
 * control socket, a failed accept or a failed setup starts it. CheckEndpointAsync is a separate
 * static HTTPS probe of the server.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace UsbFriends {
    internal sealed class GuestTunnel : IDisposable {
        /// <summary>
        /// Raised by ReadOpenResponse for a "BUSY n" reply, carrying n as the seconds to wait.
        /// </summary>
        internal sealed class BusyException : InvalidOperationException {
            internal int RemainingSeconds { get; private set; }
            internal BusyException(int seconds) : base("Sigma занята. Попробуйте подключиться позже.") { RemainingSeconds = seconds; }
        }
        /// <summary>
        /// Raised only when the control socket fails to connect, which happens before SendTextAsync
        /// has sent the code.
        /// </summary>
        internal sealed class PreActivationTransportException : InvalidOperationException {
            internal PreActivationTransportException(Exception cause) : base("Не удалось установить связь с сервером аренды. Код ещё не отправлен.", cause) {
            }
        }
        private const string BaseUrl = "wss://tunnel.example/usb-friends/v1/";
        private readonly object gate = new object();
        /// <summary>
        /// Cancelled by Dispose; every long wait is linked to this token so that closing the tunnel
        /// unblocks it.
        /// </summary>
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        /// <summary>
        /// Tracked so Dispose can close live clients; AcceptClientsAsync uses the count to cap them
        /// at four.
        /// </summary>
        private readonly List<TcpClient> clients = new List<TcpClient>();
        /// <summary>
        /// Every WebSocket is added here before connecting, so Dispose can abort one that is still
        /// mid-handshake.
        /// </summary>
        private readonly List<ClientWebSocket> sockets = new List<ClientWebSocket>();
        private readonly bool direct;
        private GuestDirectRoute route;
        private TcpListener listener;
        /// <summary>
        /// Set by the first open attempt and never cleared, so an instance can be opened only once,
        /// even after a failure.
        /// </summary>
        private bool started;
        private bool closed;
        private string ticket;
        private int port;
        /// <summary>
        /// Set from the lease seconds in the server's reply once the listener is running.
        /// </summary>
        internal DateTime? LeaseEndsUtc { get; private set; }

        public int Port { get { lock(gate) return port; } }
        public bool IsOpen { get { lock(gate) return !closed && listener != null; } }
        public GuestTunnel() : this(false) {
        }
        public GuestTunnel(bool direct) { this.direct = direct; }
        /// <summary>
        /// Creates the direct route on the thread pool and awaits it. The stop registration cancels
        /// the await if Dispose runs first. If the tunnel closed while the route was being built,
        /// the new route is disposed instead of stored.
        /// </summary>
        private async Task PrepareRouteAsync() {
            if (!direct) return;
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (stop.Token.Register(() => ready.TrySetCanceled()))
            {
                ThreadPool.QueueUserWorkItem(_ => {
                    try {
                        stop.Token.ThrowIfCancellationRequested();
                        var newRoute = new GuestDirectRoute();
                        lock(gate) { if (closed) { newRoute.Dispose(); return; } route = newRoute; }
                        ready.TrySetResult(true);
                    }
                    catch (Exception ex) { ready.TrySetException(ex); }
                });
                await ready.Task.ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends a HEAD request to the data path over HTTPS on port 443 with a 9-second limit,
        /// using the direct route's proxy when one is built. Only 400, 403 or 405 count as success;
        /// any other status, 200 included, is an error. On timeout the request is aborted and the
        /// tunnel is disposed, which also cancels route preparation.
        /// </summary>
        internal static async Task<string> CheckEndpointAsync(bool direct) {
            using (var tunnel = new GuestTunnel(direct))
            using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(9)))
            {
                try {
                    // A one-element array lets the validation lambda set the flag with
                    // Interlocked.
                    var verifiedTls = new int[1];
                    var uri = new UriBuilder(BaseUrl + "data");
                    uri.Scheme = Uri.UriSchemeHttps; uri.Port = 443;
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri.Uri);
                    request.Method = "HEAD"; request.AllowAutoRedirect = false; request.KeepAlive = false;
                    // A unique connection group keeps the request off any pooled connection, so
                    // the certificate callback runs for this probe.
                    request.ConnectionGroupName = Guid.NewGuid().ToString("N");
                    request.ServerCertificateValidationCallback = (sender, cert, chain, errors) => {
                        bool ok = cert != null && errors == System.Net.Security.SslPolicyErrors.None;
                        if (ok) Interlocked.Exchange(ref verifiedTls[0], 1);
                        return ok;
                    };
                    using (timeout.Token.Register(request.Abort))
                    using (timeout.Token.Register(tunnel.Dispose))
                    {
                        await tunnel.PrepareRouteAsync().ConfigureAwait(false);
                        if (tunnel.route != null) request.Proxy = tunnel.route.Proxy;
                        HttpWebResponse response;
                        // A WebException that carries a response, such as a 403, still provides
                        // the status code; only one without a response is rethrown.
                        try { response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false); }
                        catch (WebException ex) { response = ex.Response as HttpWebResponse; if (response == null) throw; }
                        using (response)
                        {
                            // CompareExchange(0, 0) is an atomic read: the response is rejected
                            // unless the callback saw a certificate with no policy errors.
                            if (Interlocked.CompareExchange(ref verifiedTls[0], 0, 0) == 0)
                                throw new InvalidOperationException("Ответ получен до подтверждения сертификата сервера. Проверьте сетевое подключение.");
                            int code = (int)response.StatusCode;
                            if (code == 400 || code == 403 || code == 405)
                                return "Защищённая связь с сервером установлена (HTTP " + code + ").";
                            throw new InvalidOperationException("Сервер ответил HTTP " + code + ". Проверьте адрес и состояние службы.");
                        }
                    }
                }
                catch (OperationCanceledException ex) { throw new InvalidOperationException("Истекло время ожидания при проверке сервера.", ex); }
                catch (WebException ex) {
                    // Aborting the request on timeout surfaces as a WebException, so the timeout
                    // token decides which message is used.
                    string reason = timeout.IsCancellationRequested ? "Истекло время ожидания" : "Не удалось подтвердить защищённое подключение";
                    throw new InvalidOperationException(reason + " при проверке сервера.", ex);
                }
            }
        }
        internal static bool ValidCode(string code) {
            // \A and \z anchor the whole string, so a trailing newline fails where $ would accept
            // it.
            return code != null && Regex.IsMatch(code, @"\A[A-Za-z0-9_-]{43}\z");
        }
        internal Task OpenWithTimerAsync(string code) {
            return OpenCoreAsync(code);
        }
        /// <summary>
        /// In the timed form the last space-separated token must be 1 to 4 digits and no more than
        /// 3600. "BUSY 120" throws BusyException(120). "SESSION &lt;43 chars&gt; 600" returns the
        /// code and sets remaining to 600. A lease of 0 is rejected. The untimed form needs exactly
        /// "SESSION " plus 43 characters, and Substring(8) drops that 8-character prefix. An empty
        /// answer splits to [""], fails the digit check and reaches the generic error.
        /// </summary>
        internal static string ReadOpenResponse(string answer, bool timed, out int remaining) {
            remaining = 0;
            if (timed) {
                string[] p = answer.Split(' ');
                string lease = p[p.Length - 1];
                if (Regex.IsMatch(lease, @"\A[0-9]{1,4}\z") && int.TryParse(lease, NumberStyles.None, CultureInfo.InvariantCulture, out remaining) && remaining <= 3600) {
                    if (p.Length == 2 && p[0] == "BUSY") throw new BusyException(remaining);
                    if (p.Length == 3 && p[0] == "SESSION" && remaining > 0 && ValidCode(p[1])) return p[1];
                }
            }
            else if (Regex.IsMatch(answer, @"\ASESSION [A-Za-z0-9_-]{43}\z")) return answer.Substring(8);
            throw new InvalidOperationException("Код недействителен, срок аренды истёк или владелец не смог открыть доступ к считывателю.");
        }
        /// <summary>
        /// The whole setup has 110 seconds and the control connect has 9. On failure the tunnel is
        /// disposed and the error mapped: InvalidOperationException subtypes such as BusyException
        /// and PreActivationTransportException pass through unchanged, cancellation becomes a
        /// timeout message and anything else a connectivity message.
        /// </summary>
        private async Task OpenCoreAsync(string code) {
            if (!ValidCode(code)) throw new InvalidOperationException("Введите код сеанса целиком.");
            lock(gate) { if (closed || started) throw new InvalidOperationException("Откройте новый сеанс."); started = true; }
            try {
                await PrepareRouteAsync().ConfigureAwait(false);
                using (var setup = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    setup.CancelAfter(TimeSpan.FromSeconds(110));
                    ClientWebSocket control;
                    using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(setup.Token))
                    {
                        attempt.CancelAfter(TimeSpan.FromSeconds(9));
                        try { control = await ConnectAsync("open", attempt.Token).ConfigureAwait(false); }
                        catch(Exception ex)
                        {
                            // If Dispose caused the failure, this throws
                            // OperationCanceledException, which is reported as a closed session
                            // rather than a transport failure.
                            stop.Token.ThrowIfCancellationRequested();
                            throw new PreActivationTransportException(ex);
                        }
                    }
                    await SendTextAsync(control, "OPEN2 " + code, setup.Token).ConfigureAwait(false);
                    string answer = await ReceiveTextAsync(control, setup.Token).ConfigureAwait(false); int remaining;
                    string newTicket = ReadOpenResponse(answer, true, out remaining);
                    lock(gate)
                    {
                        // Dispose during the exchange wins; no listener is opened after close.
                        if (closed) throw new OperationCanceledException();
                        listener = Listen(); port = ((IPEndPoint)listener.LocalEndpoint).Port; ticket = newTicket;
                        LeaseEndsUtc = DateTime.UtcNow.AddSeconds(remaining);
                    }
                    // Both run unobserved. The control socket stays open for the session, and its
                    // closing disposes the tunnel.
                    ObserveControlAsync(control); AcceptClientsAsync();
                }
            }
            catch(InvalidOperationException) { Dispose(); throw; }
            catch(OperationCanceledException) { Dispose(); throw new InvalidOperationException("Время ожидания сеанса истекло или соединение было закрыто."); }
            catch(Exception) { Dispose(); throw new InvalidOperationException("Сервер сеансов недоступен. Проверьте интернет и запросите состояние у владельца."); }
        }
        /// <summary>
        /// The first attempt asks the OS for any port and keeps it only if it is 40000 or higher.
        /// Later attempts pick 40000 + (random ushort % 25536), giving 40000 to 65535; for example
        /// 30000 % 25536 = 4464, so 44464. After 16 misses it throws.
        /// </summary>
        private static TcpListener Listen() {
            using (var random = RandomNumberGenerator.Create()) {
                byte[] bytes = new byte[2];
                for (int attempt = 0; attempt < 16; attempt++) {
                    random.GetBytes(bytes);
                    int candidate = attempt == 0 ? 0 : 40000 + BitConverter.ToUInt16(bytes, 0) % 25536;
                    var result = new TcpListener(IPAddress.Loopback, candidate);
                    result.ExclusiveAddressUse = true;
                    try { result.Start(4); if (((IPEndPoint)result.LocalEndpoint).Port >= 40000) return result; }
                    catch(SocketException) { }
                    result.Stop();
                }
            }
            throw new InvalidOperationException("Не удалось открыть локальный порт для сеанса.");
        }
        /// <summary>
        /// The socket is registered under the lock before connecting, and refused if the tunnel is
        /// already closed; on failure CloseSocket removes and aborts it.
        /// </summary>
        private async Task<ClientWebSocket> ConnectAsync(string path, CancellationToken token) {
            var socket = new ClientWebSocket();
            lock(gate) { if (closed) { socket.Dispose(); throw new OperationCanceledException(); } if (route != null) socket.Options.Proxy = route.Proxy; sockets.Add(socket); }
            try { socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(15); await socket.ConnectAsync(new Uri(BaseUrl + path), token).ConfigureAwait(false); return socket; }
            catch { CloseSocket(socket); throw; }
        }
        private static Task SendTextAsync(ClientWebSocket socket, string text, CancellationToken token) {
            return socket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(text)), WebSocketMessageType.Text, true, token);
        }
        /// <summary>
        /// Returns one text message of up to 120 bytes. It returns "" for a non-text message such
        /// as a close, or for a message that fills 120 bytes without ending.
        /// </summary>
        private static async Task<string> ReceiveTextAsync(ClientWebSocket socket, CancellationToken token) {
            var bytes = new byte[120]; int count = 0;
            while (count < bytes.Length) {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(bytes, count, bytes.Length - count), token).ConfigureAwait(false);
                if (result.MessageType != WebSocketMessageType.Text) break;
                count += result.Count;
                if (result.EndOfMessage) return Encoding.ASCII.GetString(bytes, 0, count);
            }
            return "";
        }
        /// <summary>
        /// Any completion disposes the tunnel: an incoming message, a close, an error or the stop
        /// token.
        /// </summary>
        private async void ObserveControlAsync(ClientWebSocket control) {
            try { await control.ReceiveAsync(new ArraySegment<byte>(new byte[128]), stop.Token).ConfigureAwait(false); } catch(Exception) { }
            finally { Dispose(); }
        }
        /// <summary>
        /// Dispose stops the listener, so the pending accept throws and the loop exits through
        /// Dispose, which is then a no-op. A fifth concurrent client is closed at once. The ticket
        /// is copied under the lock because Dispose clears it.
        /// </summary>
        private async void AcceptClientsAsync() {
            try {
                while (true) {
                    TcpListener currentListener;
                    lock(gate) { if (closed) break; currentListener = listener; }
                    TcpClient client = await currentListener.AcceptTcpClientAsync().ConfigureAwait(false);
                    string key; lock(gate) { if (closed || clients.Count >= 4) { client.Close(); continue; } clients.Add(client); key = ticket; }
                    ServeClientAsync(client, key);
                }
            }
            catch(Exception) { Dispose(); }
        }
        /// <summary>
        /// The handshake (connect, send the ticket, expect exactly "READY") must finish within 12
        /// seconds, or the client is dropped. Once either direction ends, closing the TCP client
        /// and aborting the socket unblocks the other, so WhenAll can finish. The finally block
        /// always unregisters the client.
        /// </summary>
        private async void ServeClientAsync(TcpClient client, string key) {
            ClientWebSocket socket = null;
            try {
                NetworkStream stream = client.GetStream(); client.NoDelay = true;
                using (var attempt = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                {
                    attempt.CancelAfter(TimeSpan.FromSeconds(12));
                    socket = await ConnectAsync("data", attempt.Token).ConfigureAwait(false);
                    await SendTextAsync(socket, key, attempt.Token).ConfigureAwait(false);
                    if (await ReceiveTextAsync(socket, attempt.Token).ConfigureAwait(false) != "READY") return;
                }
                Task upload = UploadAsync(stream, socket, stop.Token), download = DownloadAsync(stream, socket, stop.Token);
                await Task.WhenAny(upload, download).ConfigureAwait(false);
                client.Close(); socket.Abort(); await Task.WhenAll(upload, download).ConfigureAwait(false);
            }
            catch(Exception) { }
            finally { if (socket != null) CloseSocket(socket); lock(gate) clients.Remove(client); client.Close(); }
        }
        /// <summary>
        /// Each TCP read becomes one binary message; a read of 0 means the local client closed.
        /// </summary>
        private static async Task UploadAsync(NetworkStream stream, ClientWebSocket socket, CancellationToken token) {
            byte[] bytes = new byte[32768]; int count;
            while ((count = await stream.ReadAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false)) > 0)
                await socket.SendAsync(new ArraySegment<byte>(bytes, 0, count), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
        }
        /// <summary>
        /// Any non-binary message, such as a close, ends the loop; received data is written as it
        /// arrives.
        /// </summary>
        private static async Task DownloadAsync(NetworkStream stream, ClientWebSocket socket, CancellationToken token) {
            byte[] bytes = new byte[32768];
            while (true) {
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(bytes), token).ConfigureAwait(false);
                if (result.MessageType != WebSocketMessageType.Binary) break;
                await stream.WriteAsync(bytes, 0, result.Count, token).ConfigureAwait(false);
            }
        }
        /// <summary>
        /// Only the caller that removes the socket from the list aborts it, so Dispose and
        /// per-client cleanup never both dispose the same socket.
        /// </summary>
        private void CloseSocket(ClientWebSocket socket) { lock(gate) if (!sockets.Remove(socket)) return; socket.Abort(); socket.Dispose(); }
        public void Dispose() {
            TcpClient[] tcpClients; ClientWebSocket[] sockets;
            // The lists are snapshotted and cleared under the lock, while the slower closing runs
            // outside it.
            lock(gate) { if (closed) return; closed = true; ticket = null; if (listener != null) listener.Stop(); tcpClients = clients.ToArray(); sockets = this.sockets.ToArray(); clients.Clear(); this.sockets.Clear(); }
            stop.Cancel(); if (route != null) route.Dispose(); foreach(TcpClient c in tcpClients) c.Close();
            // An ObjectDisposedException from a socket already torn down is ignored, so the
            // remaining sockets are still closed.
            foreach(ClientWebSocket s in sockets) { try { s.Abort(); s.Dispose(); } catch(ObjectDisposedException) { } }
        }
    }
}
