namespace GarnoTra.Core.Domain;

/// <summary>A print attempt, kept for the diagnostics export. No secrets are ever stored here.</summary>
public class PrintJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid? TemplateId { get; set; }
    public required string PrinterName { get; set; }
    public PrintJobStatus Status { get; set; }
    public int CardsRequested { get; set; }
    /// <summary>
    /// Submitted and failed are counted separately from requested, so a partial job can be seen.
    /// </summary>
    public int CardsSubmitted { get; set; }
    public int CardsFailed { get; set; }
    public bool IsTestPrint { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedUtc { get; set; }
    /// <summary>
    /// Null while the job has not finished.
    /// </summary>
    public DateTime? CompletedUtc { get; set; }

    public Project? Project { get; set; }
}
