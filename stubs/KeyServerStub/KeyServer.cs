// A STAND-IN for the GarnoTra licence key server, which can't be had here. It listens on
// 127.0.0.1 and answers every POST to /activate and /validate with a refusal (success false, an
// error code and a text). It never grants a licence. The tests compile this file in as well.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GarnoTra.Stubs;

/// <summary>A tiny HTTP/1.1 server on 127.0.0.1 that refuses every activation and validation.</summary>
public sealed class KeyServerStub : IAsyncDisposable
{
    public const string ErrorCode = "stand_in";

    public const string ErrorText =
        "This is a stand-in for the licence key server; it cannot activate or validate licences.";

    private readonly TcpListener _listener;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    /// <summary>Starts listening; port 0 picks a free port (see <see cref="Port"/>).</summary>
    public KeyServerStub(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _loop = AcceptLoopAsync(_stop.Token);
    }

    public int Port { get; }

    public Uri BaseAddress => new($"http://127.0.0.1:{Port}/");

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct);
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }
            _ = Task.Run(() => ServeAsync(client, ct), ct);
        }
    }

    /// <summary>One request per connection: read it, answer, close.</summary>
    private static async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        try
        {
            var stream = client.GetStream();
            var head = await ReadHeadAsync(stream, ct);
            if (head is null) return;
            var lines = head.Split("\r\n");
            var parts = lines[0].Split(' ');
            var method = parts.Length > 1 ? parts[0] : "";
            var path = parts.Length > 1 ? parts[1].Split('?')[0].TrimEnd('/') : "";
            // The body is read and thrown away: the answer never depends on it.
            var length = lines.Skip(1)
                .Select(l => l.Split(':', 2))
                .Where(p => p.Length == 2 && p[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                .Select(p => int.TryParse(p[1].Trim(), out var n) ? Math.Clamp(n, 0, 1 << 20) : 0)
                .FirstOrDefault();
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, ct);

            var (status, json) = method != "POST"
                ? ("405 Method Not Allowed", Reply("method_not_allowed", "Only POST is answered."))
                : path.EndsWith("/activate", StringComparison.Ordinal) || path.EndsWith("/validate", StringComparison.Ordinal)
                    ? ("403 Forbidden", Reply(ErrorCode, ErrorText))
                    : ("404 Not Found", Reply("not_found", "Unknown address."));
            var payload = Encoding.UTF8.GetBytes(json);
            var response = Encoding.ASCII.GetBytes(
                $"HTTP/1.1 {status}\r\nContent-Type: application/json; charset=utf-8\r\n" +
                $"Content-Length: {payload.Length}\r\nConnection: close\r\n\r\n");
            await stream.WriteAsync(response, ct);
            await stream.WriteAsync(payload, ct);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
        }
    }

    /// <summary>The request line and headers up to the blank line; null when the client went away.</summary>
    private static async Task<string?> ReadHeadAsync(NetworkStream stream, CancellationToken ct)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (bytes.Count < 64 * 1024)
        {
            if (await stream.ReadAsync(one, ct) == 0) return null;
            bytes.Add(one[0]);
            if (bytes.Count >= 4 && bytes[^4] == '\r' && bytes[^3] == '\n' && bytes[^2] == '\r' && bytes[^1] == '\n')
                return Encoding.ASCII.GetString(bytes.ToArray(), 0, bytes.Count - 4);
        }
        return null;
    }

    private static string Reply(string error, string message) =>
        $"{{\"success\":false,\"error\":\"{error}\",\"message\":\"{message}\"}}";

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener.Stop();
        try
        {
            await _loop;
        }
        catch (OperationCanceledException)
        {
        }
        _stop.Dispose();
    }
}
