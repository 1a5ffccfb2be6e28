namespace GarnoTra.Core.Domain;

/// <summary>A staff member / student — one printable card.</summary>
public class CardRecord
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }

    /// <summary>The registrar's identifier (SAP number, employee number). Not a database key.</summary>
    public required string ExternalId { get; set; }

    public string? DisplayName { get; set; }

    /// <summary>JSON object keyed by <see cref="CustomFieldDefinition.Key"/>. Kept as text so field
    /// schemas can change without column migrations.</summary>
    public string FieldsJson { get; set; } = "{}";

    /// <summary>Path of the record's assigned photo inside the project folder, relative.</summary>
    public string? PhotoPath { get; set; }

    /// <summary>
    /// One status per record.
    /// </summary>
    public RecordPrintStatus PrintStatus { get; set; }
    /// <summary>
    /// Null for records not created by an import; lets one import be removed as a group.
    /// </summary>
    public Guid? ImportBatchId { get; set; }
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
}
