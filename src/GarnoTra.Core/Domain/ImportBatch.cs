namespace GarnoTra.Core.Domain;

/// <summary>One file import. Lets a bad import be undone as a whole.</summary>
public class ImportBatch
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public required string SourceFileName { get; set; }
    public string? WorksheetName { get; set; }
    /// <summary>
    /// Read should equal imported plus rejected.
    /// </summary>
    public int RowsRead { get; set; }
    public int RowsImported { get; set; }
    public int RowsRejected { get; set; }
    public DateTime ImportedUtc { get; set; }
}
