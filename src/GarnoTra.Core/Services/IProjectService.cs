/*
 * Declares the project operations callers run: listing and fetching summaries, then creating,
 * renaming, archiving, duplicating and deleting projects, each by Guid id.
 */
using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Services;

public interface IProjectService
{
    Task<IReadOnlyList<ProjectSummary>> ListAsync(bool includeArchived = false, CancellationToken ct = default);
    Task<ProjectSummary?> GetAsync(Guid id, CancellationToken ct = default);
    Task<ProjectSummary> CreateAsync(CreateProjectRequest request, CancellationToken ct = default);
    Task RenameAsync(Guid id, string newName, CancellationToken ct = default);
    /// <summary>
    /// One method both archives and restores a project, depending on the archived flag.
    /// </summary>
    Task SetArchivedAsync(Guid id, bool archived, CancellationToken ct = default);

    /// <summary>Copies fields (always), records and template assets when requested. Does not copy audit history.</summary>
    Task<ProjectSummary> DuplicateAsync(Guid id, string newName, bool includeRecords, CancellationToken ct = default);

    Task<string> DeleteAsync(Guid id, CancellationToken ct = default);
}
