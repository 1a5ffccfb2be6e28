
namespace GarnoTra.Core.Services;

/// <summary>
/// Moves whole projects between machines as a single .yidproj file.
/// </summary>
public interface IProjectArchiveService
{
    /// <summary>Writes a self-contained archive (manifest + db snapshot + assets) and returns the path actually written. The .yidproj extension is enforced on <paramref name="destinationFile"/>.</summary>
    Task<string> ExportAsync(Guid projectId, string destinationFile, CancellationToken ct = default);

    /// <summary>Imports an archive as a new project under <paramref name="newName"/> (falls back to the archive's own name). Audited under the new project.</summary>
    Task<ProjectSummary> ImportAsync(string archiveFile, string? newName = null, CancellationToken ct = default);
}
