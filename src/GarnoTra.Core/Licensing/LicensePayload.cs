using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarnoTra.Core.Licensing;

/// <summary>
/// Licence entitlement payload. Serialised as camelCase JSON with absent nulls omitted; the JSON text bytes are what gets
/// signed, the token is those bytes (exact, not canonicalised) followed by the signature.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>Product name the signature pins this chain to (cross-product signature-reuse guard).</summary>
    public const string ProductName = "GarnoTra";

    /// <summary>Payload version understood by this build.</summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// Case-insensitive reading accepts payloads whose property names differ only in case. Writing
    /// omits nulls, so an optional field being absent or null gives the same bytes on output.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false
    };

    /// <summary>Licence payload version; rejected above <see cref="CurrentVersion" />.</summary>
    public int V { get; init; } = CurrentVersion;

    /// <summary>Unique licence identifier (audit trail only).</summary>
    public required string Id { get; init; }

    /// <summary>Must equal "GarnoTra".</summary>
    public string Product { get; init; } = ProductName;

    /// <summary>Customer or organisation name shown by Help → About.</summary>
    public required string Customer { get; init; }

    /// <summary>Optional contact address (audit trail only).</summary>
    public string? Email { get; init; }

    /// <summary>Who performed the activation; optional, shown in Help → About for serial licences.</summary>
    public string? ActivatedBy { get; init; }

    /// <summary>Licence tier, e.g. "Standard" or "Pro".</summary>
    public string Edition { get; init; } = "Standard";

    /// <summary>Entitled features (e.g. "pdf", "batch"); empty means no feature gating yet.</summary>
    public IReadOnlyList<string> Features { get; init; } = Array.Empty<string>();

    /// <summary>Machine code (see <see cref="MachineIdentity" />) the licence is locked to; null or blank = any computer.</summary>
    public string? Machine { get; init; }

    /// <summary>UTC issue date.</summary>
    public DateOnly Issued { get; init; }

    /// <summary>UTC expiry date (last valid day); null = perpetual.</summary>
    public DateOnly? Expires { get; init; }

    /// <summary>Serialises to the exact JSON bytes that get signed.</summary>
    public byte[] ToJsonBytes() => JsonSerializer.SerializeToUtf8Bytes(this, Json);

    /// <summary>Parses payload JSON, rejecting malformed input with <see cref="JsonException" />.</summary>
    public static LicensePayload FromJsonBytes(byte[] json)
        => JsonSerializer.Deserialize<LicensePayload>(json, Json) ?? throw new JsonException("Empty licence payload.");
}
