using Microsoft.Extensions.Logging;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Printing;

/// <summary>
/// Turns records into printer pages: resolve the saved record list, load the template, render
/// each card side to a PNG and submit the pages to the printer in batches, one spooler job per
/// batch. Source photos are cached across batches.
/// </summary>
public sealed class PrintService(
    IRecordService                   records,
    ITemplateService                 templates,
    IPhotoService                    photos,
    IPrinterProfileService           profiles,
    IPrintJobService                 jobs,
    ICardPrinter                     printer,
    ILicenseService                  license,
    IClock                           clock,
    ILogger<PrintService>            logger) : IPrintService
{
    /// <summary>Cards rasterised per batch — one spooler job each, short enough to report
    /// progress on and to survive a cancel exactly at a card boundary.</summary>
    public const int BatchSize = 10;

    /// <summary>Source photos kept decoded across a run: big enough for two panels of one card
    /// plus neighbours in a batch to decode each file once.</summary>
    private const int CacheEntries = 24;

    public async Task<PrintPlan> PlanAsync(PrintRequest request, CancellationToken ct = default)
    {
        // The same preparation a run does, so the plan and the run cannot disagree.
        var p = await PrepareAsync(request, ct);
        return new PrintPlan(p.Rows.Count, p.Cards, p.Mode, p.Profile.SystemPrinterName, p.Profile.Dpi,
                             p.Profile.LastTestPrintUtc is not null);
    }

    public async Task<PrintResult> PrintAsync(PrintRequest request,
                                              Func<Task<bool>> confirmBacks,
                                              IProgress<PrintProgress>? progress = null,
                                              CancellationToken ct = default)
    {
        // Validation runs before the job record is started, so a missing printer, a wrong project
        // or an empty selection leaves no job behind.
        var p = await PrepareAsync(request, ct);

        var jobId = await jobs.StartAsync(request.ProjectId, request.TemplateId,
                                          p.Profile.SystemPrinterName, p.Cards, isTestPrint: false, ct);

        // Passes of panels: a manual duplex split prints every front first, then, once the
        // operator has turned the pile and confirmed, every back. All other modes print the
        // sides in one interleaved pass.
        var passes = p.Mode switch
        {
            TwoSidedMode.TwoPass             => new[] { new[] { CardFace.Front }, new[] { CardFace.Back } },
            _                                => new[] { p.Faces.ToArray() }
        };

        // The same watermark reaches every rendered side and is reported back in the result.
        string? watermark = license.Current.Watermark ? "EVALUATION" : null;

        using var images = CreateImageCache(p.Doc, p.Profile.Dpi);

        var issues     = new List<ExportIssue>();
        var completed  = new List<Guid>();
        int sent = 0, failed = 0, done = 0;
        string? error  = null;
        bool cancelled = false;

        for (var pass = 0; pass < passes.Length && error is null && !cancelled; pass++)
        {
            // Backs need the operator to confirm. Declining counts as a cancel: the fronts already
            // sent stay counted as sent, and every unsent back is counted failed when the job is
            // finished.
            if (pass > 0 && !await confirmBacks())
            {
                cancelled = true;
                break;
            }

            var faces  = passes[pass];
            // A single pass is labelled plain "Printing". Two passes are labelled fronts then
            // backs.
            var stage  = passes.Length == 1 ? "Printing" : pass == 0 ? "Printing fronts" : "Printing backs";
            var last   = pass == passes.Length - 1;

            for (var start = 0; start < p.Rows.Count; start += BatchSize)
            {
                // Cancellation is checked only between batches, so a batch that has started always
                // renders and submits in full.
                if (ct.IsCancellationRequested) { cancelled = true; break; }

                var batch      = p.Rows.Skip(start).Take(BatchSize).ToList();
                // Copied into a local so the document name uses this batch's numbers. For example,
                // start 10 with 10 rows is labelled "11–20 of N".
                var batchStart = start;

                List<PrintPage> pages;
                PrintSubmitResult result;
                try
                {
                    // Rendering is CPU-bound and runs off the caller's thread. It ignores the
                    // token so that it never abandons a half-built batch.
                    var (rendered, batchIssues) = await Task.Run(
                        () => RenderBatch(p, batch, faces, request.ProjectId, images, watermark),
                        CancellationToken.None);
                    issues.AddRange(batchIssues);
                    pages = rendered;

                    // One job per batch keeps front order matched to back order (the spool
                    // preserves submission order) and lets cancel stop at a card boundary.
                    // CancellationToken.None: once pages are rendered the job must reach
                    // the printer.
                    var docName = $"GarnoTra — {p.TemplateName} " +
                                  $"({batchStart + 1}–{batchStart + batch.Count} of {p.Rows.Count})";
                    result  = await Task.Run(
                        () => printer.Submit(new PrintSubmission(p.Profile.SystemPrinterName, docName,
                                                                 pages, p.Profile.Calibration)),
                        CancellationToken.None);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Print batch failed");
                    pages = [];
                    // When a batch throws, every side in it counts as failed and as done, even if
                    // rendering finished. This keeps the done count in step for the later Cards -
                    // done arithmetic.
                    failed += batch.Count * faces.Length;
                    done   += batch.Count * faces.Length;
                    error   = "Printing failed: " + ex.Message;
                    break;
                }

                if (result.Submitted)
                {
                    sent += pages.Count;
                    // Only the last pass marks cards complete. In a manual duplex split, a card is
                    // not complete after its front pass; it is recorded only once its back has
                    // also been sent.
                    if (last)
                        completed.AddRange(batch.Select(r => r.Id));   // marked once per card, not per face
                }
                else
                {
                    failed += pages.Count;
                    error   = result.Error ?? "The printer did not accept the job.";
                }

                done += pages.Count;
                // Progress is reported in card sides against Cards, which covers every pass. In a
                // two-pass split it reaches half the total after the fronts.
                progress?.Report(new PrintProgress(done, p.Cards, stage));

                if (error is not null) break;
            }
        }

        // Uses CancellationToken.None so that cards already at the printer get their status
        // recorded even when the run was cancelled.
        if (request.MarkSubmitted && completed.Count > 0)
            await records.SetStatusAsync(completed, RecordPrintStatus.Submitted, CancellationToken.None);

        // Cancel outranks an error, so a confirm refusal after a failed batch still reads as
        // Cancelled. Otherwise any error with at least one side sent is PartiallyFailed rather than
        // Failed.
        var status = cancelled     ? PrintJobStatus.Cancelled
                   : error is null ? PrintJobStatus.Completed
                   : sent == 0     ? PrintJobStatus.Failed
                   :                 PrintJobStatus.PartiallyFailed;

        // Card sides never attempted after a cancel count as failed.
        await jobs.FinishAsync(jobId, status, sent,
                               failed + (cancelled ? p.Cards - done : 0), error, CancellationToken.None);

        logger.LogInformation("Print job {Job}: {Sent} card sides sent, {Failed} failed, status {Status}",
                              jobId, sent, failed, status);

        return new PrintResult(jobId, p.Rows.Count, sent, failed, cancelled, error,
                               issues, completed, watermark is not null);
    }

    private async Task<Prepared> PrepareAsync(PrintRequest request, CancellationToken ct)
    {
        if (!printer.IsAvailable)
            throw new ExportValidationException(printer.UnavailableReason ?? "Printing is not available.");

        var profile = await GetProfileAsync(request.ProfileId, ct);
        var loaded  = await templates.GetAsync(request.TemplateId, ct)
                      ?? throw new ExportValidationException("The template no longer exists.");
        // Stops a template from another project being printed against this project's records and
        // photos.
        if (loaded.Summary.ProjectId != request.ProjectId)
            throw new ExportValidationException("The template belongs to a different project.");
        var doc     = loaded.Document;

        // Asking for both sides on a template without a back quietly falls through to printing
        // fronts only. Only a back-only request is rejected.
        var sides = request.Sides switch
        {
            ExportSides.Back => doc.HasBack
                ? (TwoSidedMode.SingleSide, new[] { CardFace.Back })            // back side only
                : throw new ExportValidationException("This template has no back side."),
            ExportSides.Both when doc.HasBack =>
                (profile.DuplexVerified ? TwoSidedMode.Duplex : TwoSidedMode.TwoPass,
                 new[] { CardFace.Front, CardFace.Back }),
            _ => (TwoSidedMode.SingleSide, new[] { CardFace.Front })
        };

        var rows = await CardSource.LoadAsync(records, request.ProjectId, request.RecordIds,
                                              request.StatusFilter, ct);
        // An empty selection is rejected here, so the batch loop always has at least one row.
        if (rows.Count == 0)
            throw new ExportValidationException("There are no records to print.");

        return new Prepared(profile, loaded.Summary.Name, doc, sides.Item1, sides.Item2, rows);
    }

    private async Task<PrinterProfileDto> GetProfileAsync(Guid id, CancellationToken ct)
    {
        // A missing profile becomes a validation message that points the user to choosing a
        // printer.
        return await profiles.GetAsync(id, ct)
               ?? throw new ExportValidationException("Choose a printer first (Print → Printers).");
    }

    // -- one-off test page ---------------------------------------------------

    public async Task<PrintResult> PrintTestCardAsync(Guid profileId, Guid projectId,
                                                      bool includeBack = false,
                                                      CancellationToken ct = default)
    {
        if (!printer.IsAvailable)
            throw new ExportValidationException(printer.UnavailableReason ?? "Printing is not available.");

        var profile = await GetProfileAsync(profileId, ct);
        int faces   = includeBack ? 2 : 1;

        var pages = await Task.Run(() =>
        {
            var list = new List<PrintPage>(faces);
            for (var f = 0; f < faces; f++)
            {
                // Each test side is its own calibration document rendered as a front. The back is
                // told apart only by its title.
                var doc = CalibrationCard.Create(f == 0 ? "GarnoTra printer test" : "GarnoTra printer test — BACK");
                var context = new RenderContext
                {
                    Record = CalibrationCard.Values(profile.SystemPrinterName, profile.Dpi,
                                                    profile.Calibration.ToString(), clock.UtcNow.ToLocalTime()),
                    PixelsPerMm = RenderContext.PixelsPerMmFromDpi(profile.Dpi)
                };
                list.Add(new PrintPage(CardImageExporter.RenderPng(doc, CardFace.Front, profile.Dpi, context),
                                       doc.WidthMm, doc.HeightMm, profile.Dpi));
            }
            return list;
        }, CancellationToken.None);

        // A test page has no template, and its card count is the number of faces. The job starts
        // once the pages are rendered, so a render failure leaves no job open.
        var jobId   = await jobs.StartAsync(projectId, null, profile.SystemPrinterName, faces, isTestPrint: true, ct);

        PrintSubmitResult result;
        try
        {
            result = await Task.Run(() => printer.Submit(new PrintSubmission(
                profile.SystemPrinterName, "GarnoTra test card", pages, profile.Calibration)),
                CancellationToken.None);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Test print failed");
            // A submit exception becomes an ordinary failed result, so the job is still finished
            // and logged.
            result = new PrintSubmitResult(false, "Printing failed: " + ex.Message, 0, []);
        }

        await jobs.FinishAsync(jobId, result.Submitted ? PrintJobStatus.Completed : PrintJobStatus.Failed,
                               result.Submitted ? pages.Count : 0, result.Submitted ? 0 : pages.Count,
                               result.Error, CancellationToken.None);
        logger.LogInformation("Test print on profile {Profile}: {State}",
                              profileId, result.Submitted ? "sent" : "failed");

        // A test card reports zero records, no issues and no watermark.
        return new PrintResult(jobId, 0, result.Submitted ? pages.Count : 0, result.Submitted ? 0 : pages.Count,
                               false, result.Error, [], [], false);
    }

    // -- batching ------------------------------------------------------------

    private sealed record Prepared(PrinterProfileDto Profile, string TemplateName, TemplateDocument Doc,
                                   TwoSidedMode Mode, IReadOnlyList<CardFace> Faces, List<RecordRow> Rows)
    {
        /// <summary>
        /// Counts card sides, not records. For example, 12 records printed on both sides give 24.
        /// </summary>
        public int Cards => Rows.Count * Faces.Count;
    }

    private (List<PrintPage> Pages, List<ExportIssue> Issues) RenderBatch(
        Prepared p, List<RecordRow> batch, CardFace[] faces, Guid projectId, ImageCache images,
        string? watermark)
    {
        var pages   = new List<PrintPage>(batch.Count * faces.Length);
        var issues  = new List<ExportIssue>();
        int dpi     = p.Profile.Dpi;

        foreach (var row in batch)
            foreach (var face in faces)
            {
                var context = new RenderContext
                {
                    Record      = new PlaceholderContext(row.Fields, row.ExternalId, row.DisplayName),
                    PhotoPath   = photos.ResolvePath(projectId, row.PhotoPath),
                    ResolveFile = ProjectFiles.Resolver(templates, projectId),
                    PixelsPerMm = RenderContext.PixelsPerMmFromDpi(dpi),
                    Images      = images,
                    Watermark   = watermark
                };
                pages.Add(new PrintPage(CardImageExporter.RenderPng(p.Doc, face, dpi, context),
                                        p.Doc.WidthMm, p.Doc.HeightMm, dpi));
                // Issues carry the record label and side so that each problem can be traced to a
                // card.
                issues.AddRange(context.Issues.Select(i => new ExportIssue(CardSource.Label(row),
                    face == CardFace.Front ? "Front" : "Back", i.ElementName, i.Message)));
            }

        return (pages, issues);
    }

    private static ImageCache CreateImageCache(TemplateDocument doc, int dpi)
    {
        // Cap an entry at the larger panel side in pixels at the print DPI (at least 256):
        // large enough for a panel photo or logo, smaller than a full-resolution camera frame.
        int maxSide = (int)Math.Ceiling(Math.Max(doc.WidthMm, doc.HeightMm) / 25.4 * dpi);
        return new ImageCache(CacheEntries, Math.Max(256, maxSide));
    }
}
