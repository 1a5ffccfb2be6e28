using GarnoTra.Core.Photos;

namespace GarnoTra.Core.Services;

/// <summary>Applies photo filename matches to records and removes/replaces photos. All project-file paths are re-resolved here against the storage root.</summary>
public interface IPhotoService
{
    /// <summary>
    /// Turns a stored photo path into an absolute path under the storage root; callers must not use
    /// stored paths directly.
    /// </summary>
    string? ResolvePath(Guid projectId, string? storedPath);

    /// <summary>Commits a PreviewMatches result: assigns All + Certain, marks the rest MissingPhoto. Audited as one entry; nothing assigned when <paramref name="copyIntoProject"/> is set and a copy fails.</summary>
    Task<PhotoApplyResult> ApplyMatchesAsync(Guid projectId, IReadOnlyList<PhotoMatch> matches, bool copyIntoProject, CancellationToken ct = default);

    /// <summary>Manually assigns one file to one record regardless of the filename rules. Optionally copies it into the project's photo folder.</summary>
    Task AssignAsync(Guid recordId, string sourceFile, bool copyIntoProject, CancellationToken ct = default);

    /// <summary>
    /// Detaches the record's photo, leaving it without a photo assigned.
    /// </summary>
    Task ClearAsync(Guid recordId, CancellationToken ct = default);
}
