namespace GarnoTra.Core.Licensing;

/// <summary>
/// The installed licence: evaluation until a valid one is activated.
/// </summary>
public interface ILicenseService
{
    /// <summary>The state last found; evaluation before the first refresh.</summary>
    LicenseInfo Current { get; }

    /// <summary>This computer's code, for the customer to quote when requesting a licence.</summary>
    string MachineCode { get; }

    /// <summary>True when serial keys are activated through a key server.</summary>
    bool OnlineActivation { get; }

    /// <summary>Raised whenever <see cref="Current"/> changes.</summary>
    event EventHandler? Changed;

    /// <summary>Reads the stored licence again and re-checks it.</summary>
    Task<LicenseInfo> RefreshAsync(CancellationToken ct = default);

    /// <summary>Activates a key without registration details; throws ValidationException when it is refused.</summary>
    Task<LicenseInfo> ActivateAsync(string keyText, string? registeredTo = null, CancellationToken ct = default);

    /// <summary>Activates a key for the person in <paramref name="details"/>; throws ValidationException when it is refused.</summary>
    Task<LicenseInfo> ActivateAsync(string keyText, ActivationDetails details, CancellationToken ct = default);

    /// <summary>Re-validates an online activation with the key server; never throws for an unreachable server.</summary>
    Task CheckOnlineAsync(CancellationToken ct = default);

    /// <summary>Removes the installed licence, returning to evaluation mode.</summary>
    Task RemoveAsync(CancellationToken ct = default);

    /// <summary>Applies a registration file left by an installer; true when a licence was installed.</summary>
    Task<bool> ActivateFromRegistrationFileAsync(string path, CancellationToken ct = default);
}
