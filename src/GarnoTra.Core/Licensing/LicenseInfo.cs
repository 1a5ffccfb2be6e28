namespace GarnoTra.Core.Licensing;

/// <summary>Result of a licence check on a pasted key, to be shown to the user.</summary>
/// <param name="State">What the check found.</param>
/// <param name="Payload">Decoded payload (populated when the JSON could be read, even if the check still failed).</param>
/// <param name="Message">Short human-readable explanation in plain English.</param>
public sealed record LicenseCheck(LicenseState State, LicensePayload? Payload, string Message)
{
    /// <summary>True only when the key grants usable entitlement.</summary>
    public bool IsValid => State == LicenseState.Valid;
}

/// <summary>Persisted and current licence info shown in the UI, exports and audit log.</summary>
/// <param name="State">Current licence state; <see cref="LicenseState.None" /> means evaluation mode.</param>
/// <param name="Payload">Entitlement when <paramref name="State" /> is Valid; otherwise null.</param>
/// <param name="Message">Short explanation suitable for About / Settings.</param>
/// <param name="MachineCode">This computer's machine code (always present so a customer can quote it when requesting a licence).</param>
public sealed record LicenseInfo(LicenseState State, LicensePayload? Payload, string Message, string MachineCode)
{
    /// <summary>Fixed audit tag written to <c>watermarkText</c> and exported <c>licence.watermark</c> while unlicensed.</summary>
    public const string WatermarkText = "EVALUATION";

    /// <summary>True when a signed, this-machine, unexpired licence is installed.</summary>
    public bool IsLicensed => State == LicenseState.Valid;

    /// <summary>True when exported cards and reports must carry the evaluation watermark (any non-licensed state).</summary>
    public bool Watermark => !IsLicensed;

    /// <summary>True when the licence entitles <paramref name="feature" /> (an empty feature list grants all features).</summary>
    public bool HasFeature(string feature)
        => IsLicensed && (Payload!.Features.Count == 0 || Payload.Features.Contains(feature, StringComparer.OrdinalIgnoreCase));

    /// <summary>Evaluation / no-key state for the given machine.</summary>
    public static LicenseInfo Evaluation(string machineCode)
        => new(LicenseState.None, null, "Evaluation mode — exported cards carry an EVALUATION watermark.", machineCode);
}
