using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using Microsoft.EntityFrameworkCore;

namespace GarnoTra.Data.Services;

/// <summary>
/// EF Core-backed implementation of <see cref="IDashboardService"/>.
/// Builds a <see cref="DashboardSummary"/> snapshot using a
/// short-lived <see cref="AppDbContext"/> from the factory.
/// </summary>
public sealed class DashboardService : IDashboardService
{
    private readonly IDbContextFactory<AppDbContext> _factory;

    public DashboardService(IDbContextFactory<AppDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<DashboardSummary> GetSummaryAsync(int recentCount = 5, CancellationToken ct = default)
    {
        // Negative values would reach Take, so they are rejected up front.
        if (recentCount < 0) throw new ArgumentOutOfRangeException(nameof(recentCount));

        // The context lives only for this call and is disposed asynchronously on return.
        await using var db = await _factory.CreateDbContextAsync(ct);

        // Active project ids drive every metric below. Used as a subquery so
        // EF Core can translate "records whose project is active" into one
        // round-trip per metric.
        var activeProjects = db.Projects.AsNoTracking()
            .Where(p => !p.IsArchived);

        var activeIds = activeProjects
            .Select(p => p.Id);

        var activeRecords = db.Records.AsNoTracking()
            .Where(r => activeIds.Contains(r.ProjectId));

        var activeCount = await activeProjects.CountAsync(ct);

        // Each count is a separate query on the same context, so the totals can disagree if data
        // changes between them.
        var totalRecords = await activeRecords.CountAsync(ct);

        var totalTemplates = await db.Templates.AsNoTracking()
            .CountAsync(t => activeIds.Contains(t.ProjectId), ct);

        // Pending means never printed or in need of a reprint; cards in any other status are left out.
        var pendingPrints = await activeRecords
            .CountAsync(r => r.PrintStatus == RecordPrintStatus.Pending || r.PrintStatus == RecordPrintStatus.ReprintRequired, ct);

        // Only non-archived projects are listed, newest change first; Take(0) gives an empty list,
        // so recentCount of zero is allowed.
        var recentProjects = await ProjectService.Project(
                activeProjects
                    .OrderByDescending(p => p.UpdatedUtc))
            .Take(recentCount)
            .ToListAsync(ct);

        // Jobs are not filtered by active projects, so jobs of archived projects still appear
        // here.
        var recentJobs = await db.PrintJobs.AsNoTracking()
            .OrderByDescending(j => j.CreatedUtc)
            .Take(recentCount)
            .Select(j => new PrintJobSummary(
                j.Id,
                j.Project != null ? j.Project.Name : "(deleted project)",
                j.PrinterName,
                j.Status,
                j.CardsRequested,
                j.CardsSubmitted,
                j.CardsFailed,
                j.IsTestPrint,
                j.CreatedUtc))
            .ToListAsync(ct);

        return new DashboardSummary(
            TotalProjects: activeCount,
            TotalRecords: totalRecords,
            TotalTemplates: totalTemplates,
            PendingCards: pendingPrints,
            RecentProjects: recentProjects,
            RecentPrintJobs: recentJobs);
    }
}
