/*
 * Describe an import as data: a column mapping for a sheet, the rows parsed under it, a plan
 * holding those rows with their issues and tallies, and a record of batch counts. The plan's new,
 * update, error and warning counts are recomputed on each read by scanning Rows or Issues, so they
 * follow the lists the plan was built with.
 */
using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Import;

/// <summary>The operator's reviewed mapping of source columns onto fields.</summary>
public sealed record ColumnMapping(
    int Index,
    string Header,
    string FieldKey,
    CustomFieldType Type = CustomFieldType.Text,
    bool Required = false);

public sealed class ImportMapping
{
    public required int HeaderRowIndex { get; init; }
    /// <summary>Which column is the mandatory record identity.</summary>
    public required int IdColumn { get; init; }
    /// <summary>
    /// Null means no column supplies the display name or the photo file.
    /// </summary>
    public int? NameColumn { get; init; }
    public int? PhotoColumn { get; init; }
    public required IReadOnlyList<ColumnMapping> Columns { get; init; }

    public DuplicatePolicy Duplicates { get; init; }
    public DateOrder DateOrder { get; init; }
}

/// <summary>One parsed row, keyed by declared field key.</summary>
public sealed class ImportRow
{
    public required int SourceRow { get; init; }
    public required string ExternalId { get; init; }
    public string? DisplayName { get; init; }
    public string? PhotoFile { get; init; }
    public required IReadOnlyDictionary<string, string> Fields { get; init; }
    /// <summary>True when the ID already exists.</summary>
    public bool IsUpdate { get; init; }
}

public sealed class ImportPlan
{
    public required IReadOnlyList<ImportRow> Rows { get; init; }
    public required IReadOnlyList<ImportIssue> Issues { get; init; }
    public required ImportMapping Mapping { get; init; }

    public int RowsRead { get; init; }
    public int BlankRows { get; init; }
    public int RejectedRows { get; init; }
    public int SkippedExisting { get; init; }

    /// <summary>
    /// Rows with IsUpdate false count as new and the rest as updates; three rows with one update
    /// give NewCount 2 and UpdateCount 1.
    /// </summary>
    public int NewCount => Rows.Count(r => !r.IsUpdate);
    public int UpdateCount => Rows.Count(r => r.IsUpdate);
    public int ErrorCount => Issues.Count(i => i.Severity == IssueSeverity.Error);
    public int WarningCount => Issues.Count(i => i.Severity == IssueSeverity.Warning);
}

public sealed record ImportResult(Guid BatchId, int Inserted, int Updated, int Skipped, int Rejected);
