/*
 * Reads and edits a project's card records, with every call that touches the database opening and
 * disposing its own context from the factory. Read methods use no-tracking queries and turn
 * records into rows whose custom fields are parsed from the stored JSON. UpdateAsync checks
 * incoming values against the project's custom field definitions, merges them into the existing
 * JSON, and moves printed or submitted cards to ReprintRequired when their data changes. Bulk
 * status changes and deletes run as single set-based statements, so tracked entities are never
 * loaded or changed.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Records;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>EF-backed implementation of <see cref="IRecordService"/>.</summary>
public sealed class RecordService : IRecordService
{
    /// <summary>Server-side cap on page size — keeps every query/response bounded and the grid live
    /// regardless of how a client (or a test) asks.</summary>
    public const int MaxPageSize = 1000;

    /// <summary>
    /// Because a new context is made for each call, the service keeps no context between calls and
    /// can be used by concurrent callers.
    /// </summary>
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;
    private readonly ILogger<RecordService> _log;

    public RecordService(IDbContextFactory<AppDbContext> factory, IClock clock, ILogger<RecordService> logger)
    {
        _factory = factory;
        _clock = clock;
        _log = logger;
    }

    public async Task<PagedResult<RecordRow>> QueryAsync(RecordQuery q, CancellationToken ct = default)
    {
        // For example, Take 0 becomes 1, Take 5000 becomes 1000, and a negative Skip becomes 0.
        var take = Math.Clamp(q.Take, 1, MaxPageSize);
        var skip = Math.Max(0, q.Skip);

        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.Records.AsNoTracking().Where(r => r.ProjectId == q.ProjectId);

        // MissingPhoto treats both null and empty PhotoPath as missing. Any value not listed here
        // leaves the query unfiltered.
        query = q.Status switch
        {
            RecordStatusFilter.Pending => query.Where(r => r.PrintStatus == RecordPrintStatus.Pending),
            RecordStatusFilter.Printed => query.Where(r => r.PrintStatus == RecordPrintStatus.Printed),
            RecordStatusFilter.Submitted => query.Where(r => r.PrintStatus == RecordPrintStatus.Submitted),
            RecordStatusFilter.ReprintRequired => query.Where(r => r.PrintStatus == RecordPrintStatus.ReprintRequired),
            RecordStatusFilter.MissingPhoto => query.Where(r => r.PhotoPath == null || r.PhotoPath == ""),
            _ => query,
        };

        if (!string.IsNullOrWhiteSpace(q.Search))
        {
            // A search of " 50%_a " is trimmed and escaped to "%50\%\_a%", so the user's % and _
            // match literally and the outer % signs make it a contains match.
            var pattern = "%" + EscapeLike(q.Search.Trim()) + "%";
            // The null check keeps records without a display name in play for the other two tests.
            // FieldsJson is matched as raw stored text, so a hit can come from anywhere in that
            // string.
            query = query.Where(r =>
                EF.Functions.Like(r.ExternalId, pattern, "\\")
                || (r.DisplayName != null && EF.Functions.Like(r.DisplayName, pattern, "\\"))
                || EF.Functions.Like(r.FieldsJson, pattern, "\\"));
        }

        // The count is taken before paging, so total covers every filtered row, not just this
        // page.
        var total = await query.CountAsync(ct);
        // Ordering by ExternalId keeps pages stable between calls; without an order, Skip/Take
        // could repeat or drop rows.
        var rows = await query.OrderBy(r => r.ExternalId).Skip(skip).Take(take).ToListAsync(ct);
        // The result carries the clamped skip and take, not the values the caller asked for.
        return new PagedResult<RecordRow>(rows.Select(ToRow).ToList(), total, skip, take);
    }

    public async Task<RecordRow?> GetAsync(Guid recordId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // A missing id gives null here, whereas UpdateAsync throws NotFoundException.
        var r = await db.Records.AsNoTracking().FirstOrDefaultAsync(x => x.Id == recordId, ct);
        return r == null ? null : ToRow(r);
    }

    public async Task<IReadOnlyList<FieldDefinitionDto>> GetFieldsAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        return await db.CustomFields.AsNoTracking()
            .Where(f => f.ProjectId == projectId)
            .OrderBy(f => f.SortOrder).ThenBy(f => f.Key)
            .Select(f => new FieldDefinitionDto(f.Key, f.DisplayName, f.DataType, f.IsRequired, f.SortOrder))
            .ToListAsync(ct);
    }

    public async Task<IReadOnlySet<string>> GetExternalIdsAsync(Guid projectId, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ids = await db.Records.AsNoTracking()
            .Where(r => r.ProjectId == projectId)
            .Select(r => r.ExternalId)
            .ToListAsync(ct);
        // The set ignores case, so ids such as "A1" and "a1" collapse into one entry and lookups
        // match either case.
        return new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
    }

    public async Task<IReadOnlyList<PhotoMatchCandidate>> GetPhotoCandidatesAsync(Guid projectId,
        bool onlyWithoutPhoto, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // the photo-matching key — the (single) Photo-typed field, if any
        string? photoKey = await db.CustomFields.AsNoTracking()
            .Where(f => f.ProjectId == projectId && f.DataType == CustomFieldType.Photo)
            .OrderBy(f => f.SortOrder).ThenBy(f => f.Key).Select(f => f.Key).FirstOrDefaultAsync(ct);

        IQueryable<CardRecord> query = db.Records.AsNoTracking().Where(r => r.ProjectId == projectId);
        if (onlyWithoutPhoto)
            query = query.Where(r => r.PhotoPath == null || r.PhotoPath == "");

        // Only three columns are loaded, and the JSON is parsed in memory afterwards.
        var rows = await query.OrderBy(r => r.ExternalId)
            .Select(r => new { r.Id, r.ExternalId, r.FieldsJson }).ToListAsync(ct);

        return rows.Select(r =>
        {
            var fields = RecordFields.Parse(r.FieldsJson);
            // photoRef is null when the project has no Photo field or the record has no value
            // under that key.
            string? photoRef = photoKey != null && fields.TryGetValue(photoKey, out var v) ? v : null;
            return new PhotoMatchCandidate(r.Id, r.ExternalId, photoRef, fields);
        }).ToList();
    }

    public async Task UpdateAsync(Guid recordId, string? displayName, IReadOnlyDictionary<string, string?> fields,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);

        // This record is tracked, because the changes made below are written by SaveChangesAsync.
        var rec = await db.Records.FirstOrDefaultAsync(x => x.Id == recordId, ct)
            ?? throw new NotFoundException("Record not found.");
        var defs = await db.CustomFields.AsNoTracking().Where(f => f.ProjectId == rec.ProjectId).ToListAsync(ct);

        // ---- validate
        var existing = RecordFields.Parse(rec.FieldsJson);
        // Keys left out of the incoming dictionary keep their stored values. Accepted values are
        // stored under the definition's own key casing.
        var merged = new Dictionary<string, string?>(existing, StringComparer.OrdinalIgnoreCase);
        foreach (var (key, raw) in fields)
        {
            // An unknown key throws before anything is saved, so a rejected update leaves the
            // record unchanged.
            var d = defs.FirstOrDefault(d => string.Equals(d.Key, key, StringComparison.OrdinalIgnoreCase))
                ?? throw new ValidationException($"Unknown field \"{key}\".");
            var value = ValueParsers.CleanText(raw);
            // A blank optional field is kept as a null entry rather than removed.
            if (value.Length == 0)
            {
                if (d.IsRequired) throw new ValidationException($"{d.DisplayName} is required.");
                merged[d.Key] = null;
                continue;
            }
            // Cleaned values over 1000 characters (MaxValueLength) are rejected before type parsing.
            if (value.Length > ImportValidator.MaxValueLength) throw new ValidationException($"{d.DisplayName} is too long.");
            // Date and Number values are replaced by the parser's output. Every other type is
            // stored as cleaned text.
            if (d.DataType == CustomFieldType.Date)
            {
                if (!ValueParsers.TryParseDate(value, DateOrder.Unknown, out var dt))
                    throw new ValidationException($"{d.DisplayName}: \"{value}\" is not a recognised date.");
                value = dt;
            }
            else if (d.DataType == CustomFieldType.Number)
            {
                if (!ValueParsers.TryParseNumber(value, out var num))
                    throw new ValidationException($"{d.DisplayName}: \"{value}\" is not a number.");
                value = num;
            }
            merged[d.Key] = value;
        }

        // ---- apply
        var newName = ValueParsers.CleanText(displayName);
        var newJson = RecordFields.Serialize(merged);
        // The stored name is cut to 256 characters, and the cut name is what is compared.
        var storedName = newName.Length > 0 ? newName[..Math.Min(newName.Length, ImportValidator.MaxNameLength)] : null;
        // Both sides are parsed dictionaries, so the comparison is done on field content rather
        // than on the JSON text.
        var dataChanged = !RecordFields.ContentEquals(existing, merged)
                          || storedName != rec.DisplayName;

        rec.FieldsJson = newJson;
        rec.DisplayName = storedName;
        // UpdatedUtc is set even when nothing changed.
        rec.UpdatedUtc = _clock.UtcNow;
        // Only Printed or Submitted cards move to ReprintRequired when their data changes. Pending
        // cards are still pending, and ReprintRequired ones are already flagged.
        if (dataChanged && rec.PrintStatus is RecordPrintStatus.Printed or RecordPrintStatus.Submitted)
            rec.PrintStatus = RecordPrintStatus.ReprintRequired;

        // Every check above runs before this single save, so a failed update writes nothing.
        await db.SaveChangesAsync(ct);
    }

    public async Task SetStatusAsync(IReadOnlyCollection<Guid> recordIds, RecordPrintStatus status,
        CancellationToken ct = default)
    {
        // An empty list returns at once, without opening a context.
        if (recordIds.Count == 0) return;
        await using var db = await _factory.CreateDbContextAsync(ct);
        var now = _clock.UtcNow;
        // Ids with no matching record are skipped. Any status may be set, with no check of the
        // current one.
        var ids = recordIds.ToList();
        await db.Records.Where(r => ids.Contains(r.Id))
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.PrintStatus, status)
                .SetProperty(r => r.UpdatedUtc, now), ct);
    }

    public async Task<int> DeleteAsync(IReadOnlyCollection<Guid> recordIds, CancellationToken ct = default)
    {
        if (recordIds.Count == 0) return 0;
        await using var db = await _factory.CreateDbContextAsync(ct);
        var ids = recordIds.ToList();
        // This is the number of rows actually removed, which can be fewer than the ids given.
        var deleted = await db.Records.Where(r => ids.Contains(r.Id)).ExecuteDeleteAsync(ct);
        _log.LogInformation("Deleted {Count} record(s)", deleted);
        return deleted;
    }

    private static RecordRow ToRow(CardRecord r) => new(
        r.Id, r.ExternalId, r.DisplayName, r.PhotoPath, r.PrintStatus, RecordFields.Parse(r.FieldsJson), r.UpdatedUtc);

    /// <summary>Escape LIKE wildcards in user input (paired with <c>EF.Functions.Like(…, "\")</c>).</summary>
    private static string EscapeLike(string s) => s.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
