namespace GarnoTra.Core.Licensing;

/// <summary>Real per-computer identity. Resolved once and cached: the platform scan can be slow on the first access.</summary>
public sealed class SystemMachineIdentity : IMachineIdentity
{
    /// <summary>
    /// Lazy's default thread-safe mode runs the hardware scan at most once, even when several
    /// threads read Code together.
    /// </summary>
    private readonly Lazy<string> _code = new(MachineIdentity.Current);

    /// <inheritdoc />
    public string Code => _code.Value;
}
