namespace GarnoTra.Core.Services;
   
/// <summary>
/// Aggregated overview for the start screen.
/// </summary>
public interface IDashboardService
{
    /// <summary>Requires <paramref name="recentCount"/> of at least 1.</summary>
    Task<DashboardSummary> GetSummaryAsync(int recentCount = 5, CancellationToken ct = default);
}
