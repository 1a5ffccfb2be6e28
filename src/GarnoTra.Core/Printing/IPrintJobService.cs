using GarnoTra.Core.Domain;

namespace GarnoTra.Core.Printing;

/// <summary>Durable history of print jobs. The audit log records "who changed what"; this records "what was sent to the printer".</summary>
public interface IPrintJobService
{
    /// <summary>Opens a job (status queued) before the first card is sent so the history survives a crash mid-run.</summary>
    Task<Guid> StartAsync(Guid projectId, Guid? templateId, string printerName, int cardsRequested, bool isTestPrint, CancellationToken ct = default);
    /// <summary>
    /// Closes the job opened by StartAsync. Submitted and failed counts are recorded separately, so
    /// a partial run keeps both numbers.
    /// </summary>
    Task FinishAsync(Guid jobId, PrintJobStatus status, int cardsSubmitted, int cardsFailed, string? error, CancellationToken ct = default);
    /// <summary>
    /// Newest jobs first; a null projectId spans every project. At most take rows are returned.
    /// </summary>
    Task<IReadOnlyList<PrintJobRow>> RecentAsync(Guid? projectId, int take = 50, CancellationToken ct = default);
}
