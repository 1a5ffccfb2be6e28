using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Photos;

namespace GarnoTra.Core.Services;

/// <summary>Commits a prepared import plan to a project.</summary>
public interface IImportService
{
    /// <summary>Resolves identifiers, writes records and values, reports duplicates, and audits the import as one entry.</summary>
    Task<ImportResult> CommitAsync(Guid projectId, string sourceFileName, string? worksheetName, ImportPlan plan, CancellationToken ct = default);
}
