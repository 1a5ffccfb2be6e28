/*
 * Writes an import plan into one project's data inside a single database transaction. It first
 * adds or updates the project's custom field definitions from the plan's column mapping and saves
 * an ImportBatch row. It then walks the plan's rows in chunks, updating records whose external ID
 * already exists in the project and inserting the rest, and finally stamps the project's
 * UpdatedUtc and commits. The change tracker is cleared after each save, so each chunk starts from
 * an empty context. Inserted and updated counts are logged and returned alongside the plan's
 * skipped and rejected counts.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Records;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>
/// Commits a parsed import plan: one transaction — register columns, insert the batch manifest row,
/// then upsert records in chunks (update by external ID within the project).
/// </summary>
public sealed class ImportService : IImportService
{
    /// <summary>
    /// Each commit creates and disposes its own context from this factory, so no context is shared
    /// between calls.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;
    private readonly ILogger<ImportService> _logger;
    /// <summary>
    /// Rows per save; 1,200 rows are written as chunks of 500, 500 and 200.
    /// </summary>
    private const int BatchSize = 500;

    public ImportService(IDbContextFactory<AppDbContext> factory, IClock clock, ILogger<ImportService> logger)
    {
        _factory = factory;
        _clock = clock;
        _logger = logger;
    }

    public async Task<ImportResult> CommitAsync(Guid projectId, string sourceFileName, string? worksheetName,
        ImportPlan plan, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var project = await db.Projects.FirstOrDefaultAsync(p => p.Id == projectId, ct)
                      ?? throw new NotFoundException("Project not found.");
        // Read once, so the batch, every touched record and the project all carry the same
        // timestamp.
        var now = _clock.UtcNow;
        // If anything below throws, cancellation included, the transaction is disposed without
        // commit and none of the field, batch or record writes persist.
        await using var tx = await db.Database.BeginTransactionAsync(ct);

        // Register mapped columns as field definitions (create new; update existing type/required state).
        var existingFields = await db.CustomFields.Where(f => f.ProjectId == projectId).ToListAsync(ct);
        // New fields are appended after the highest existing order; existing orders 0, 1 and 4
        // give new fields 5, 6 and so on.
        var nextOrder = existingFields.Count == 0 ? 0 : existingFields.Max(f => f.SortOrder) + 1;
        foreach (var col in plan.Mapping.Columns)
        {
            // Keys are matched ignoring case, so a column keyed "Dept" updates an existing "dept"
            // field rather than adding a second one.
            var existingField = existingFields.FirstOrDefault(f => string.Equals(f.Key, col.FieldKey, StringComparison.OrdinalIgnoreCase));
            if (existingField is null)
            {
                db.CustomFields.Add(new CustomFieldDefinition
                {
                    ProjectId = projectId,
                    Key = col.FieldKey,
                    DisplayName = Truncate(col.Header, 120),
                    DataType = col.Type,
                    IsRequired = col.Required,
                    SortOrder = nextOrder++
                });
            }
            else
            {
                // Only type and required state are overwritten; the existing key, display name and
                // sort order stay as they were.
                existingField.DataType = col.Type;
                existingField.IsRequired = col.Required;
            }
        }

        // The batch manifest row.
        var batch = new ImportBatch
        {
            ProjectId = projectId,
            SourceFileName = Truncate(Path.GetFileName(sourceFileName), 260),
            WorksheetName = worksheetName is null ? null : Truncate(worksheetName, 64),
            RowsRead = plan.RowsRead,
            RowsImported = plan.Rows.Count,
            RowsRejected = plan.RejectedRows,
            ImportedUtc = now
        };
        db.ImportBatches.Add(batch);
        // Field definitions and the batch row are saved together, before any record refers to
        // batch.Id.
        await db.SaveChangesAsync(ct);
        // Detaches the saved entities so later chunks are not slowed by a growing tracker.
        db.ChangeTracker.Clear();

        // Existing record external IDs -> ids, for update-matching.
        var idMap = (await db.Records.Where(r => r.ProjectId == projectId)
                .Select(r => new { r.Id, r.ExternalId })
                .ToListAsync(ct))
            .GroupBy(r => r.ExternalId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);

        // The idMap above folds external IDs case-insensitively; if two records share one, the
        // first returned is the one updated.
        var inserted = 0;
        var updated = 0;
        foreach (var chunk in plan.Rows.Chunk(BatchSize))
        {
            ct.ThrowIfCancellationRequested();

            // Pull the existing rows for this chunk's updates in one query.
            var updateKeys = chunk.Where(r => r.IsUpdate && idMap.ContainsKey(r.ExternalId))
                .Select(r => idMap[r.ExternalId]).ToList();
            // A chunk with no matched updates skips the query entirely.
            var existing = updateKeys.Count == 0
                ? new Dictionary<string, CardRecord>(StringComparer.OrdinalIgnoreCase)
                : (await db.Records.Where(r => updateKeys.Contains(r.Id)).ToListAsync(ct))
                    .ToDictionary(r => r.ExternalId, StringComparer.OrdinalIgnoreCase);

            foreach (var row in chunk)
            {
                // Rows flagged as updates whose external ID has no existing record fall through to
                // the insert branch.
                if (row.IsUpdate && existing.TryGetValue(row.ExternalId, out var rec))
                {
                    // Overlay the mapped fields on the existing record's fields.
                    var oldFields = RecordFields.Parse(rec.FieldsJson);
                    // The merge keeps old keys the row does not mention; old {A:1, B:2} plus row
                    // {B:3} gives {A:1, B:3}.
                    var merged = new Dictionary<string, string?>(oldFields, StringComparer.OrdinalIgnoreCase);
                    foreach (var (k, v) in row.Fields) merged[k] = v;
                    var newJson = RecordFields.Serialize(merged);
                    // If the merged fields equal the old ones and the display name is null or
                    // unchanged, changed stays false.
                    var changed = !RecordFields.ContentEquals(oldFields, merged) ||
                                  (row.DisplayName is not null && row.DisplayName != rec.DisplayName);
                    rec.FieldsJson = newJson;
                    if (row.DisplayName is not null) rec.DisplayName = row.DisplayName;
                    // Batch, timestamp and update count are applied even when nothing changed.
                    rec.ImportBatchId = batch.Id;
                    rec.UpdatedUtc = now;
                    // Only cards sent to the printer or already printed move to
                    // ReprintRequired; other print states are left as they are even when content
                    // changed.
                    if (changed && rec.PrintStatus is RecordPrintStatus.Submitted or RecordPrintStatus.Printed)
                        rec.PrintStatus = RecordPrintStatus.ReprintRequired;
                    updated++;
                }
                else
                {
                    db.Records.Add(new CardRecord
                    {
                        ProjectId = projectId,
                        ExternalId = row.ExternalId,
                        DisplayName = row.DisplayName,
                        FieldsJson = RecordFields.Serialize(row.Fields),
                        ImportBatchId = batch.Id,
                        CreatedUtc = now,
                        UpdatedUtc = now
                    });
                    inserted++;
                }
            }
            // One save per chunk; it still runs inside the open transaction.
            await db.SaveChangesAsync(ct);
            db.ChangeTracker.Clear();
        }

        // Touch the project.
        await db.Projects.Where(p => p.Id == projectId)
            .ExecuteUpdateAsync(s => s.SetProperty(p => p.UpdatedUtc, now), ct);

        // Commits only after every chunk and the project touch have succeeded.
        await tx.CommitAsync(ct);
        _logger.LogInformation(
            "Import into project {ProjectId}: read {Read}, inserted {Inserted}, updated {Updated}, skipped {Skipped}, rejected {Rejected}",
            project.Id, plan.RowsRead, inserted, updated, plan.SkippedExisting, plan.RejectedRows);
        // Skipped and rejected counts are passed through from the plan, not counted here.
        return new ImportResult(batch.Id, inserted, updated, plan.SkippedExisting, plan.RejectedRows);
    }

    /// <summary>
    /// Cuts by UTF-16 char count, so "abcdef" with max 3 becomes "abc".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
