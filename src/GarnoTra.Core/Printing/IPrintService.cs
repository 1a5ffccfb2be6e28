using GarnoTra.Core.Domain;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Printing;

/// <summary>Print job assembly, layout, driver dispatch, progress and status recording.</summary>
public interface IPrintService
{
    /// <summary>Read-only: resolves the template and works out what a run would actually do.</summary>
    Task<PrintPlan> PlanAsync(PrintRequest request, CancellationToken ct = default);

    /// <summary>
    /// Renders and submits the job. <paramref name="confirmBacks"/> is invoked once, before any submission,
    /// when the run writes to card backs and the user has not asked to skip it.
    /// </summary>
    Task<PrintResult> PrintAsync(PrintRequest request, Func<Task<bool>> confirmBacks, IProgress<PrintProgress>? progress = null, CancellationToken ct = default);

    /// <summary>Prints the project's test-card matrix with the given profile and records it. <paramref name="includeBack"/> adds the back face.</summary>
    Task<PrintResult> PrintTestCardAsync(Guid profileId, Guid projectId, bool includeBack = false, CancellationToken ct = default);
}
