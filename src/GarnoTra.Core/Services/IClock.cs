namespace GarnoTra.Core.Services;

/// <summary>Injectable clock so the service layer is deterministic in tests (same rationale as the audit log's explicit timestamps).</summary>
public interface IClock
{
    /// <summary>
    /// Always UTC, so stored timestamps compare without time-zone conversion.
    /// </summary>
    DateTime UtcNow { get; }
}
