using System.Security.Cryptography;
using System.Text.Json;

namespace GarnoTra.Core.Licensing;

/// <summary>
/// Verifies GarnoTra licensing material: a signed <see cref="LicensePayload" /> token (offline, ECDSA P-256 against a public
/// key compiled into the product) or a locally stored serial activation (offline, keyed re-check of the machine binding).
/// No network call. When neither a public key nor a serial secret is configured, licensing is reported as not configured.
/// </summary>
public sealed class LicenseVerifier
{
    private readonly string? _publicKeyPem;
    private readonly string? _serialSecret;

    /// <summary>Fixed, non-identifying customer label for serial licences.</summary>
    public const string SerialCustomer = "Registered user";

    /// <param name="publicKeyPem">PEM SubjectPublicKeyInfo ECDSA P-256 public key; null or blank = no token verification.</param>
    /// <param name="serialSecret">Secret for serial keys; null or blank = no serial acceptance.</param>
    public LicenseVerifier(string? publicKeyPem, string? serialSecret = null)
    {
        // Blank strings are stored as null so the null checks below are the only test of whether a
        // key or secret is configured.
        _publicKeyPem = string.IsNullOrWhiteSpace(publicKeyPem) ? null : publicKeyPem;
        _serialSecret = string.IsNullOrWhiteSpace(serialSecret) ? null : serialSecret;
        // Importing once here makes a bad PEM throw at construction rather than on the first
        // licence check.
        if (_publicKeyPem is not null)
        {
            using var probe = ECDsa.Create();
            probe.ImportFromPem(_publicKeyPem.AsSpan());
        }
    }

    /// <summary>True when token verification, serial keys or both are baked into this build.</summary>
    public bool IsConfigured => _publicKeyPem is not null || _serialSecret is not null;

    /// <summary>True when serial keys can be accepted in this build.</summary>
    public bool AcceptsSerials => _serialSecret is not null;

    /// <summary>Produces the stored activation for a machine-locked serial licence.</summary>
    public string CreateActivationRecord(LicensePayload payload)
        => ActivationRecord.Create(payload, _serialSecret ?? throw new InvalidOperationException("Licensing is not configured."));

    /// <param name="text">Serial key or token pasted by the customer.</param>
    /// <param name="machineCode">This computer's code (see <see cref="MachineIdentity" />).</param>
    /// <param name="today">Current date (UTC) used for expiry checks.</param>
    public LicenseCheck Check(string text, string machineCode, DateOnly today)
    {
        // Order matters: serial keys are recognised first, then stored activations, and only then
        // is the text treated as a signed token, so serials and activations still work in a build
        // with no public key.
        if (SerialKey.LooksLikeSerial(text))
            return CheckSerial(text, today);

        if (ActivationRecord.TryParse(text, out var json, out var mac))
            return CheckActivation(json, mac, machineCode, today);

        // Serial and activation paths have already been tried, so reaching here without a public
        // key means nothing else can accept the text.
        if (_publicKeyPem is null)
            return new LicenseCheck(LicenseState.NotConfigured, null, "Licensing is not configured in this build.");

        if (!LicenseToken.TryParse(text, out var canonical, out var signature))
            return new LicenseCheck(LicenseState.Malformed, null, "This is not a GarnoTra licence key. Check that the whole key was copied.");

        LicensePayload payload;
        // A fresh key object per call, disposed after verification, so the verifier holds no
        // native key between checks.
        using (var ecdsa = ECDsa.Create())
        {
            ecdsa.ImportFromPem(_publicKeyPem.AsSpan());
            bool valid;
            try
            {
                // The signature covers the exact token bytes, which are parsed only after they
                // verify, so unsigned JSON never reaches the payload checks.
                valid = ecdsa.VerifyData(canonical, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException)
            {
                // A signature that cannot be decoded is reported as a bad signature, not as a
                // crash.
                valid = false;
            }

            if (!valid)
                return new LicenseCheck(LicenseState.BadSignature, null, "This licence key is not valid (it was changed or not issued for this product).");
        }

        try
        {
            payload = LicensePayload.FromJsonBytes(canonical);
        }
        catch (JsonException)
        {
            return new LicenseCheck(LicenseState.Malformed, null, "The licence key could not be read.");
        }

        return CheckPayload(payload, machineCode, today);
    }

    private LicenseCheck CheckActivation(byte[] json, byte[] mac, string machineCode, DateOnly today)
    {
        if (_serialSecret is null)
            return new LicenseCheck(LicenseState.NotConfigured, null, "Licensing is not configured in this build.");

        // The keyed check runs before parsing, so an edited activation is rejected without reading
        // its JSON.
        if (!ActivationRecord.Verify(_serialSecret, json, mac))
            return new LicenseCheck(LicenseState.BadSignature, null,
                "The stored activation is not valid. Activate the serial key again.");

        LicensePayload payload;
        try
        {
            payload = LicensePayload.FromJsonBytes(json);
        }
        catch (JsonException)
        {
            return new LicenseCheck(LicenseState.Malformed, null, "The stored activation could not be read. Activate the serial key again.");
        }

        // A signed activation without a machine code would unlock any computer, so it is treated
        // as invalid even though its keyed check passed.
        if (string.IsNullOrWhiteSpace(payload.Machine))
            return new LicenseCheck(LicenseState.BadSignature, null,
                "The stored activation is not valid. Activate the serial key again.");

        return CheckPayload(payload, machineCode, today);
    }

    private static LicenseCheck CheckPayload(LicensePayload payload, string machineCode, DateOnly today)
    {
        // Checks run in order version, product, machine, expiry; the first failure is the one
        // reported, and the payload is returned with it for display.
        if (payload.V > LicensePayload.CurrentVersion)
            return new LicenseCheck(LicenseState.UnsupportedVersion, payload, "This licence needs a newer version of GarnoTra.");

        if (!string.Equals(payload.Product, LicensePayload.ProductName, StringComparison.OrdinalIgnoreCase))
            return new LicenseCheck(LicenseState.WrongProduct, payload, $"This licence is for {payload.Product}, not {LicensePayload.ProductName}.");

        // Codes are compared after normalising, so "k7m2-abcd" and "K7M2ABCD" match; a blank
        // Machine skips the check.
        if (!string.IsNullOrWhiteSpace(payload.Machine) && MachineIdentity.Normalize(payload.Machine) != MachineIdentity.Normalize(machineCode))
            return new LicenseCheck(LicenseState.WrongMachine, payload,
                $"This licence is for another computer (machine code {payload.Machine}). This computer's code is {machineCode}.");

        // Expires is the last valid day, so a licence expiring today is still valid and fails only
        // from the next day.
        if (payload.Expires is { } expires && today > expires)
            return new LicenseCheck(LicenseState.Expired, payload, $"This licence expired on {expires:dd MMM yyyy}.");

        var term = payload.Expires is { } e ? $"valid until {e:dd MMM yyyy}" : "perpetual";
        return new LicenseCheck(LicenseState.Valid, payload, $"Licensed to {payload.Customer} — {payload.Edition}, {term}.");
    }

    private LicenseCheck CheckSerial(string text, DateOnly today)
    {
        if (_serialSecret is null)
            return new LicenseCheck(LicenseState.NotConfigured, null, "Serial keys are not set up in this build.");

        var state = SerialKey.Check(_serialSecret, text, out var info);
        // A null info is treated as invalid even when the state would otherwise pass, so the
        // payload built below never dereferences null.
        if (state is SerialState.Malformed or SerialState.Invalid || info is null)
            return new LicenseCheck(LicenseState.BadSignature, null,
                "This serial key is not valid. Check it was typed correctly (letters A–Z without I and O, digits 2–9).");

        var payload = new LicensePayload
        {
            Id = info.Id,
            Customer = SerialCustomer,
            Edition = info.Edition.ToString(),
            Issued = SerialKey.Epoch,
            Expires = info.Expires,
            Product = state == SerialState.Valid ? LicensePayload.ProductName : $"product {info.Product}"
        };

        if (state == SerialState.WrongProduct)
            return new LicenseCheck(LicenseState.WrongProduct, payload, "This serial key is for another product.");

        if (info.Expires is { } expires && today > expires)
            return new LicenseCheck(LicenseState.Expired, payload, $"This serial key expired on {expires:dd MMM yyyy}.");

        var term = info.Expires is { } e ? $"valid until {e:dd MMM yyyy}" : "perpetual";
        return new LicenseCheck(LicenseState.Valid, payload, $"Serial {SerialKey.Format(SerialKey.Normalize(text))} — {info.Edition}, {term}.");
    }
}
