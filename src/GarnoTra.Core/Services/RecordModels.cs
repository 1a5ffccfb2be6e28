/*
 * Immutable records that carry project records between the service layer and its callers, covering
 * query and paging inputs, paged results, field definitions and photo assignment outcomes.
 */
using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Services;

public sealed record RecordRow(
    Guid Id,
    string ExternalId,
    string DisplayName,
    string? PhotoPath,
    RecordPrintStatus PrintStatus,
    IReadOnlyDictionary<string, string?> Fields,
    DateTime UpdatedUtc);

/// <summary>
/// The defaults mean a query given only a project id describes the first 100 records (Skip 0, Take
/// 100) with no search text and the All status filter.
/// </summary>
public sealed record RecordQuery(
    Guid ProjectId,
    string? Search = null,
    RecordStatusFilter Status = RecordStatusFilter.All,
    int Skip = 0,
    int Take = 100);

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Total,
    int Skip,
    int Take);

public sealed record FieldDefinitionDto(
    string Key,
    string DisplayName,
    CustomFieldType Type,
    bool IsRequired,
    int SortOrder);

public sealed record PhotoApplyResult(
    int Assigned,
    int Failed,
    IReadOnlyList<string> Errors);
