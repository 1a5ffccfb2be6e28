using Microsoft.Extensions.Logging;
using GarnoTra.Core.Audit;
using GarnoTra.Core.Data;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Storage;
using AuditLogger = GarnoTra.Core.Audit.AuditLog;

namespace GarnoTra.Core.Services;

/// <summary>Commits a prepared import plan to a project.</summary>
public interface IImportService
{
    /// <summary>Resolves identifiers, writes records and values, reports duplicates, and audits the import as one entry.</summary>
    Task<ImportResult> CommitAsync(Guid projectId, string sourceFileName, string? worksheetName, ImportPlan plan, CancellationToken ct = default);
}
