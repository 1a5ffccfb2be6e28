/*
 * Keeps a database record of each print run. Starting a run inserts a queued job row and returns
 * its id. The caller passes that id to finish, which writes the outcome counts, the error text and
 * the completion time. Recent runs are read back newest first for display. Each method opens and
 * disposes its own context from the factory.
 */
using Microsoft.EntityFrameworkCore;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;

namespace GarnoTra.Data.Services;

/// <summary>
/// Persists print jobs as <see cref="PrintJob"/> rows. Every call
/// creates its own context and disposes it, so it is safe across background threads.
/// </summary>
public sealed class PrintJobService : IPrintJobService
{
    private readonly IDbContextFactory<AppDbContext> _factory;
    private readonly IClock _clock;

    public PrintJobService(IDbContextFactory<AppDbContext> factory, IClock clock)
    {
        _factory = factory;
        _clock = clock;
    }

    public async Task<Guid> StartAsync(Guid projectId, Guid? templateId, string printerName,
        int cardsRequested, bool isTestPrint, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        // Printer names over 256 characters are cut to their first 256 characters, so a
        // 300-character name keeps only its first 256.
        var job = new PrintJob
        {
            ProjectId = projectId,
            TemplateId = templateId,
            PrinterName = printerName.Length > 256 ? printerName[..256] : printerName,
            Status = PrintJobStatus.Queued,
            CardsRequested = cardsRequested,
            IsTestPrint = isTestPrint,
            CreatedUtc = _clock.UtcNow,
        };
        db.PrintJobs.Add(job);
        await db.SaveChangesAsync(ct);
        return job.Id;
    }

    public async Task FinishAsync(Guid jobId, PrintJobStatus status, int cardsSubmitted,
        int cardsFailed, string? error, CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var job = await db.PrintJobs.FirstOrDefaultAsync(j => j.Id == jobId, ct);
        // An unknown job id is ignored without an error, and nothing is saved.
        if (job == null) return;
        job.Status = status;
        job.CardsSubmitted = cardsSubmitted;
        job.CardsFailed = cardsFailed;
        // A null error stays null, because the comparison against null is false. A 2500-character
        // message is cut to its first 2000 characters.
        job.ErrorMessage = error?.Length > 2000 ? error[..2000] : error;
        job.CompletedUtc = _clock.UtcNow;
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<PrintJobRow>> RecentAsync(Guid? projectId, int take = 50,
        CancellationToken ct = default)
    {
        await using var db = await _factory.CreateDbContextAsync(ct);
        var query = db.PrintJobs.AsNoTracking();
        // A null project id lists jobs from every project.
        if (projectId is { } pid) query = query.Where(j => j.ProjectId == pid);
        // The take value is clamped, so 0 becomes 1 and 1000 becomes 500. When the job's project
        // is null, the row shows a placeholder name instead.
        return await query.OrderByDescending(j => j.CreatedUtc)
            .Take(Math.Clamp(take, 1, 500))
            .Select(j => new PrintJobRow(j.Id, j.ProjectId, j.Project != null ? j.Project.Name : "(deleted project)",
                j.PrinterName, j.Status, j.CardsRequested, j.CardsSubmitted, j.CardsFailed,
                j.IsTestPrint, j.ErrorMessage, j.CreatedUtc, j.CompletedUtc))
            .ToListAsync(ct);
    }
}
