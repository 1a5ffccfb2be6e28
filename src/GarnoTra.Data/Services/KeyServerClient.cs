using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarnoTra.Core.Licensing;

namespace GarnoTra.Data.Services;

/// <summary>
/// Where the licence key server lives. The address comes from the build: the MSBuild property
/// <c>GarnoTraKeyServer</c> is written into this assembly's "KeyServer" metadata. A null address
/// means no server is configured, and serials are then checked locally.
/// </summary>
public sealed record KeyServerOptions(Uri? BaseAddress)
{
    /// <summary>Reads the address baked in at build time; empty or not an http(s) address = not configured.</summary>
    public static KeyServerOptions FromBuild()
    {
        var value = typeof(KeyServerOptions).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "KeyServer")?.Value?.Trim();
        return new KeyServerOptions(
            Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                ? uri
                : null);
    }
}

/// <summary>Talks to the licence key server. Both calls throw <see cref="KeyServerUnavailableException"/> when no answer comes.</summary>
public interface IKeyServerClient
{
    bool IsConfigured { get; }

    Task<KeyServerReply> ActivateAsync(string key, string machineCode, ActivationDetails details, CancellationToken ct);

    Task<KeyServerReply> ValidateAsync(string key, string machineCode, CancellationToken ct);
}

/// <summary>
/// The server's answer. A refusal carries an error code (see <see cref="KeyServerMessages"/>) and
/// the server's own text in <see cref="Message"/>; a grant may carry a signed licence.
/// </summary>
public sealed record KeyServerReply(bool Success, string? Error = null, string? License = null,
    string? CustomerName = null, string? Message = null);

/// <summary>The server could not be reached or gave no usable answer; the message is shown to the user.</summary>
public sealed class KeyServerUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// HTTP client for the key server: POSTs JSON to <c>&lt;base&gt;/activate</c> and
/// <c>&lt;base&gt;/validate</c>. A refusal may come with a non-success status; as long as the body
/// is a reply it is returned as one.
/// </summary>
public sealed class KeyServerClient : IKeyServerClient
{
    public const string UnreachableMessage =
        "The licence server could not be reached. Check the internet connection and try again.";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly KeyServerOptions _options;
    private readonly ILogger<KeyServerClient> _logger;
    // One client for the life of the program, so connections are reused.
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public KeyServerClient(KeyServerOptions options, ILogger<KeyServerClient> logger)
    {
        _options = options;
        _logger = logger;
    }

    public bool IsConfigured => _options.BaseAddress is not null;

    public Task<KeyServerReply> ActivateAsync(string key, string machineCode, ActivationDetails details, CancellationToken ct)
        => PostAsync("activate", new WireRequest(key, machineCode, details.Name, details.Email, details.ContactNo), ct);

    public Task<KeyServerReply> ValidateAsync(string key, string machineCode, CancellationToken ct)
        => PostAsync("validate", new WireRequest(key, machineCode, null, null, null), ct);

    private async Task<KeyServerReply> PostAsync(string action, WireRequest request, CancellationToken ct)
    {
        var baseAddress = _options.BaseAddress
                          ?? throw new InvalidOperationException("No licence server is configured in this build.");
        var url = new Uri(baseAddress.AbsoluteUri.TrimEnd('/') + "/" + action);
        try
        {
            using var content = new StringContent(JsonSerializer.Serialize(request, Json), Encoding.UTF8, "application/json");
            using var response = await _http.PostAsync(url, content, ct);
            var body = await response.Content.ReadAsStringAsync(ct);
            // Anything that is not a JSON object with "success" (a proxy's error page, a 500) counts
            // as no answer, so an online re-check keeps the licence and tries again later.
            var wire = Parse(body);
            if (wire?.Success is not { } success)
            {
                _logger.LogWarning("Licence server answered {Action} with status {Status} and no reply", action, (int)response.StatusCode);
                throw new KeyServerUnavailableException(UnreachableMessage);
            }

            return new KeyServerReply(success && response.IsSuccessStatusCode, wire.Error, wire.License,
                wire.CustomerName, wire.Message);
        }
        catch (HttpRequestException ex)
        {
            _logger.LogWarning(ex, "Licence server unreachable ({Action})", action);
            throw new KeyServerUnavailableException(UnreachableMessage, ex);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as a cancellation; only the caller's token is a real cancel.
            _logger.LogWarning("Licence server timed out ({Action})", action);
            throw new KeyServerUnavailableException(UnreachableMessage, ex);
        }
    }

    private static WireReply? Parse(string body)
    {
        try
        {
            return JsonSerializer.Deserialize<WireReply>(body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed record WireRequest(string Key, string MachineCode, string? Name, string? Email, string? ContactNo);

    private sealed record WireReply(bool? Success, string? Error, string? License, string? CustomerName, string? Message);
}

/// <summary>Turns the key server's error codes into sentences for the user.</summary>
public static class KeyServerMessages
{
    public static string For(KeyServerReply reply) => Code(reply.Error) switch
    {
        "invalid_key" or "unknown_key" => "This serial key is not valid. Check it against your invoice and try again.",
        "revoked" or "refunded" or "blocked" => "This serial key has been revoked. Contact your supplier.",
        "expired" => "This licence has expired. Contact your supplier to renew it.",
        "machine_limit" => "This serial key is already activated on as many computers as it allows. Contact your supplier to move it.",
        "wrong_machine" => "This serial key is activated for a different computer.",
        _ => ServerText(reply),
    };

    /// <summary>True for errors that mean the licence must be taken off this computer.</summary>
    public static bool Revokes(string? error) => Code(error) is "revoked" or "refunded" or "blocked";

    private static string Code(string? error) => (error ?? "").Trim().ToLowerInvariant();

    /// <summary>The server's own text, cleaned and kept short; a fallback naming the code when there is none.</summary>
    private static string ServerText(KeyServerReply reply)
    {
        var text = new string((reply.Message ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (text.Length > 300) text = text[..300] + "…";
        if (text.Length > 0) return text;
        return string.IsNullOrWhiteSpace(reply.Error)
            ? "The licence server refused the key."
            : $"The licence server refused the key ({reply.Error.Trim()}).";
    }
}
