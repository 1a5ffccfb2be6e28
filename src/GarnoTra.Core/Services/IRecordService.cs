using GarnoTra.Core.Domain;
using GarnoTra.Core.Photos;

namespace GarnoTra.Core.Services;

/// <summary>Record querying, inline editing, status changes and deletion. All queries are project-scoped.</summary>
public interface IRecordService
{
    /// <summary>
    /// Paged and filtered by RecordStatusFilter within the query's project.
    /// </summary>
    Task<PagedResult<RecordRow>> QueryAsync(RecordQuery query, CancellationToken ct = default);
    /// <summary>
    /// Null when the record id is unknown.
    /// </summary>
    Task<RecordRow?> GetAsync(Guid recordId, CancellationToken ct = default);
    /// <summary>
    /// Field definitions, which determine the keys accepted by UpdateAsync.
    /// </summary>
    Task<IReadOnlyList<FieldDefinitionDto>> GetFieldsAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>External ids already in the project; empty when none.</summary>
    Task<IReadOnlySet<string>> GetExternalIdsAsync(Guid projectId, CancellationToken ct = default);

    /// <summary>Record ids + names for one project, for <see cref="PhotoMatcher"/>. No field values — a candidate is all the matcher needs.</summary>
    Task<IReadOnlyList<PhotoMatchCandidate>> GetPhotoCandidatesAsync(Guid projectId, bool onlyWithoutPhoto, CancellationToken ct = default);

    /// <summary>Updates the display name and the supplied field values. Parameterized; names and values are stored as-is.</summary>
    Task UpdateAsync(Guid recordId, string displayName, IReadOnlyDictionary<string, string?> fields, CancellationToken ct = default);

    /// <summary>
    /// Applies one status to every listed record in a single call, whether from a manual reset or
    /// after printing.
    /// </summary>
    Task SetStatusAsync(IReadOnlyCollection<Guid> recordIds, RecordPrintStatus status, CancellationToken ct = default);

    /// <summary>Permanently deletes records and their values (cascade). Photos on disk are left for <see cref="IPhotoService"/> to clean up.</summary>
    Task<int> DeleteAsync(IReadOnlyCollection<Guid> recordIds, CancellationToken ct = default);
}
