// Stand-in for the rental server behind wss://tunnel.example/usb-friends/v1/, which can't be had
// here. It grants one-hour leases to the access codes it is started with and relays the guest's
// data channel to the exported reader (stubs/UsbipDevice.cs) on a loopback port.
// dotnet run --project stubs/RentalServer -- --cert tunnel.pem --key tunnel.key --code <code>
//   [--code <code>] [--port 443] [--lease 3600]
using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UsbFriends;

string certificate = null, key = null;
int port = 443, leaseSeconds = 3600;
var leases = new Dictionary<string, DateTime?>(StringComparer.Ordinal);
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--cert": certificate = args[i + 1]; break;
        case "--key": key = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--lease": leaseSeconds = Math.Min(3600, int.Parse(args[i + 1])); break;
        case "--code": leases[args[i + 1]] = null; break;
        default: throw new ArgumentException("Unknown option " + args[i]);
    }
}
if (certificate == null || key == null || leases.Count == 0 || leases.Keys.Any(code => code.Length != 43))
    throw new ArgumentException("Usage: --cert <pem> --key <pem> --code <43-character code> [--code ...] [--port 443] [--lease 3600]");

using var device = new UsbipDevice();
var gate = new object();
Session holder = null;

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port,
    listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(certificate, key))));
var app = builder.Build();
app.UseWebSockets();

app.Map("/usb-friends/v1/open", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    string message = await ReceiveText(socket, context.RequestAborted) ?? "";
    string code = message.StartsWith("OPEN2 ", StringComparison.Ordinal) ? message.Substring(6) : "";
    Session session = null;
    string reply;
    lock (gate)
    {
        DateTime now = DateTime.UtcNow;
        if (!leases.TryGetValue(code, out DateTime? ends)) reply = "DENIED";
        else if (ends <= now) reply = "EXPIRED";
        else if (holder != null && holder.Code != code) reply = "BUSY " + Seconds(holder.EndsUtc - now);
        else
        {
            // The lease runs from the code's first open, so a reopen within it keeps the end time.
            ends ??= now.AddSeconds(leaseSeconds);
            leases[code] = ends;
            holder?.End.Cancel();
            holder = session = new Session(code, Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)), ends.Value);
            reply = "SESSION " + session.Ticket + " " + Seconds(ends.Value - now);
        }
    }
    await socket.SendAsync(Encoding.ASCII.GetBytes(reply), WebSocketMessageType.Text, true, context.RequestAborted);
    if (session == null) return;
    session.End.CancelAfter(TimeSpan.FromTicks(Math.Max(0, (session.EndsUtc - DateTime.UtcNow).Ticks)));
    // Silent until the lease ends, a new open replaces the session, or the guest closes the socket.
    var ended = new TaskCompletionSource();
    using (session.End.Token.Register(() => ended.TrySetResult()))
    {
        try { await Task.WhenAny(socket.ReceiveAsync(new byte[128], context.RequestAborted), ended.Task); }
        catch (Exception) { }
    }
    lock (gate) if (holder == session) holder = null;
    session.End.Cancel();
    if (socket.State == WebSocketState.Open)
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "lease ended", CancellationToken.None);
});

app.Map("/usb-friends/v1/data", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    string ticket = await ReceiveText(socket, context.RequestAborted);
    Session session;
    lock (gate) session = holder != null && holder.Ticket == ticket ? holder : null;
    if (session == null) return;
    using var relay = CancellationTokenSource.CreateLinkedTokenSource(session.End.Token, context.RequestAborted);
    using var reader = new TcpClient();
    await reader.ConnectAsync(IPAddress.Loopback, device.Port);
    NetworkStream stream = reader.GetStream();
    await socket.SendAsync(Encoding.ASCII.GetBytes("READY"), WebSocketMessageType.Text, true, relay.Token);
    Task upload = Task.Run(async () =>
    {
        byte[] buffer = new byte[32768];
        for (WebSocketReceiveResult frame; (frame = await socket.ReceiveAsync(buffer, relay.Token)).MessageType == WebSocketMessageType.Binary;)
            await stream.WriteAsync(buffer.AsMemory(0, frame.Count), relay.Token);
    });
    Task download = Task.Run(async () =>
    {
        byte[] buffer = new byte[32768];
        for (int count; (count = await stream.ReadAsync(buffer, relay.Token)) > 0;)
            await socket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, relay.Token);
    });
    // When the reader ends first, a close frame after its last data frame, and waiting for the
    // guest's side to end, keep Kestrel from dropping frames still queued at dispose.
    if (await Task.WhenAny(upload, download) == download && download.IsCompletedSuccessfully)
    {
        try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "device closed", relay.Token); await upload; }
        catch (Exception) { }
    }
    relay.Cancel();
    reader.Close();
    try { await Task.WhenAll(upload, download); } catch (Exception) { }
});

app.Run();

// Rounded up, so a lease with 0.2 s left still reads as 1 second.
static int Seconds(TimeSpan left) => (int)Math.Min(3600, Math.Ceiling(left.TotalSeconds));

static async Task<string> ReceiveText(WebSocket socket, CancellationToken token)
{
    byte[] buffer = new byte[128];
    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, token);
    return result.MessageType == WebSocketMessageType.Text && result.EndOfMessage ? Encoding.ASCII.GetString(buffer, 0, result.Count) : null;
}

sealed record Session(string Code, string Ticket, DateTime EndsUtc)
{
    public CancellationTokenSource End { get; } = new CancellationTokenSource();
}
