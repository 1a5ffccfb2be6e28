using Microsoft.Extensions.Logging;
using SkiaSharp;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Export;

/// <summary>
/// Exports a project's cards as individual files or as a print PDF, with progress reporting and
/// cancellation; the writing runs on a thread pool thread.
/// One card failing to render does not stop the batch; it is listed as an issue instead.
/// </summary>
public sealed class ExportService(
    IRecordService records,
    ITemplateService templates,
    IPhotoService photos,
    ILogger<ExportService> logger,
    ILicenseService license) : IExportService
{
    private readonly IRecordService _records = records;
    private readonly ITemplateService _templates = templates;
    private readonly IPhotoService _photos = photos;
    private readonly ILogger<ExportService> _logger = logger;
    private readonly ILicenseService _license = license;

    /// <summary>Decoded images to keep between cards.</summary>
    private const int CacheEntries = 24;

    public async Task<ExportResult> ExportAsync(
        ExportRequest request, IProgress<ExportProgress>? progress = null, CancellationToken ct = default)
    {
        LoadedTemplate template = await _templates.GetAsync(request.TemplateId, ct).ConfigureAwait(false)
            ?? throw new ExportValidationException("The template no longer exists.");
        TemplateDocument doc = template.Document;
        IReadOnlyList<CardFace> faces = Faces(request.Sides, doc);
        var grid = request.Format == ExportFormat.Pdf && request.PdfLayout == PdfLayout.Sheets
            ? SheetLayout.Compute(doc.WidthMm, doc.HeightMm, request.Sheet ?? SheetOptions.Default)
            : null;
        List<RecordRow> rows = await LoadRecordsAsync(request, ct).ConfigureAwait(false);
        // The chosen folder (the page's default one under Exports, too) need not exist yet.
        Directory.CreateDirectory(request.OutputFolder);

        var job = new Job(request, template.Summary.Name, doc, faces, grid, rows,
            request.OutputFolder, progress, ct) with
        {
            Watermark = _license.Current.Watermark ? LicenseInfo.WatermarkText : null,
        };
        // Rendering and writing are synchronous, so they are moved off the caller's thread. If the
        // token is already cancelled, Task.Run does not start them at all.
        return await Task.Run(() => request.Format == ExportFormat.Png ? WritePngs(job) : WritePdf(job), ct).ConfigureAwait(false);
    }

    /// <summary>Which faces the export covers.</summary>
    private static IReadOnlyList<CardFace> Faces(ExportSides sides, TemplateDocument doc) => sides switch
    {
        ExportSides.Back when !doc.HasBack => throw new ExportValidationException("This template has no back side."),
        ExportSides.Front => [CardFace.Front],
        ExportSides.Back => [CardFace.Back],
        _ => doc.HasBack ? [CardFace.Front, CardFace.Back] : [CardFace.Front],
    };

    private Task<List<RecordRow>> LoadRecordsAsync(ExportRequest request, CancellationToken ct)
        => CardSource.LoadAsync(_records, request.ProjectId, request.RecordIds, request.StatusFilter, ct);

    // --- output: one PNG per card ---------------------------------------------------------------

    private ExportResult WritePngs(Job job)
    {
        var names = new UniqueFileNames(job.Folder);
        using ImageCache images = CreateImageCache(job);
        int dpi = job.Request.Dpi;
        for (int i = 0; i < job.Rows.Count; i++)
        {
            if (job.Ct.IsCancellationRequested) return job.Result(cancelled: true);
            RecordRow row = job.Rows[i];

            foreach (CardFace face in job.Faces)
            {
                // A fresh context is created per face, so the issues collected by AddIssues belong
                // to that face only and are not reported twice.
                RenderContext context = Context(job, row, images);
                try
                {
                    SKBitmap bitmap = CardImageExporter.RenderBitmap(job.Doc, face, dpi, context);
                    try
                    {
                        byte[] png = PngDpi.SetDpi(CardImageExporter.EncodePng(bitmap), dpi);
                        string name = FileNaming.Expand(job.Request.FileNamePattern, context.Record, Fallback(row));
                        // A suffix is added only when both faces are exported, so single-face
                        // exports keep the bare pattern name.
                        if (job.Faces.Count > 1)
                            name += face == CardFace.Front ? "_front" : "_back";
                        // Next resolves collisions both with earlier cards of this batch and with
                        // files already in the folder.
                        string destination = names.Next(name, ".png");
                        WriteNew(destination, png);
                        job.Files.Add(destination);
                        job.Cards++;
                    }
                    finally { bitmap.Dispose(); }
                }
                // Rendering arbitrary element content can certainly fail; one bad card must not
                // lose the rest of the batch.
                catch (Exception ex) when (ex is not IOException and not UnauthorizedAccessException)
                {
                    _logger.LogWarning(ex, "Card {Index} could not be exported", i + 1);
                    job.Issues.Add(new ExportIssue(Label(row), SideLabel(face), null,
                        "could not be exported: " + ex.Message));
                }
                // Render issues are collected even when the card failed, so partial warnings still
                // appear alongside the failure entry.
                AddIssues(job, row, context);
            }
            // Progress is reported once per record after all its faces, whether or not they
            // succeeded.
            job.Progress?.Report(new ExportProgress(i + 1, job.Rows.Count, Label(row)));
        }
        return job.Result(cancelled: false);
    }

    // --- output: PDF ----------------------------------------------------------------------------

    private ExportResult WritePdf(Job job)
    {
        var names = new UniqueFileNames(job.Folder);
        string? baseName = job.Request.PdfFileName;
        // A trailing .pdf is stripped, in any case, so that Next does not produce a name ending in
        // ".pdf.pdf".
        if (baseName is not null && baseName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            baseName = baseName[..^4];
        // A blank or missing name falls back to the template name, and Sanitize falls back to
        // "cards" if that is also unusable.
        string name = FileNaming.Sanitize(string.IsNullOrWhiteSpace(baseName) ? job.TemplateName : baseName, "cards");
        string destination = names.Next(name, ".pdf");
        // The PDF is built under a .part name, so a half-written document never carries the final
        // .pdf name.
        string partial = destination + ".part";

        // Images are decoded once and shared across the cards of the whole document.
        using ImageCache images = CreateImageCache(job);
        try
        {
            bool cancelled;
            using (var stream = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var pdf = new PdfCardWriter(stream, new PdfWriterOptions(job.TemplateName,
                AlignDpi: job.Request.Dpi, JpegQuality: 92)))
            {
                // Sheet mode is chosen only when a grid was computed, which happens only for PDF
                // requests in the Sheets layout; otherwise each card gets its own page.
                cancelled = job.Grid is { } grid ? WriteSheets(job, pdf, grid, images) : WriteCardPages(job, pdf, images);
                // A cancelled export throws away the partial file without finishing it.
                if (!cancelled)
                    pdf.Close();
            }
            if (cancelled)
            {
                TryDelete(partial);
                // Cards rendered before the cancel point count as zero, because the .part file
                // holding them is deleted unopened.
                job.Cards = 0;   // nothing was written
                return job.Result(cancelled: true);
            }
            // The move is non-overwriting. If a file appeared at the destination after
            // UniqueFileNames picked the name, this throws and the catch removes the .part file
            // rather than replacing someone's file.
            File.Move(partial, destination, overwrite: false);
            job.Files.Add(destination);
            return job.Result(cancelled: false);
        }
        catch
        {
            // Any failure, including one raised in the middle of rendering, removes the partial
            // file before rethrowing.
            TryDelete(partial);
            throw;
        }
    }

    /// <summary>One full-size page per card (per face); the grid arrangement is off.</summary>
    private bool WriteCardPages(Job job, PdfCardWriter pdf, ImageCache images)
    {
        for (int i = 0; i < job.Rows.Count; i++)
        {
            if (job.Ct.IsCancellationRequested) return true;
            RecordRow row = job.Rows[i];
            foreach (CardFace face in job.Faces)
            {
                RenderContext context = Context(job, row, images);
                pdf.AddCardPage(job.Doc, face, context);
                job.Cards++;
                AddIssues(job, row, context);
            }
            job.Progress?.Report(new ExportProgress(i + 1, job.Rows.Count, Label(row)));
        }
        return false;
    }

    /// <summary>
    /// Lays cards onto pages of the cut sheet, <c>PerSheet</c> to a page, in record order.
    /// </summary>
    private bool WriteSheets(Job job, PdfCardWriter pdf, SheetGrid grid, ImageCache images)
    {
        bool mirror = (job.Request.Sheet ?? SheetOptions.Default).MirrorBacks;
        // Each pass takes up to PerSheet records. With 10 rows and PerSheet 8, the slices are rows
        // 0-7 and then rows 8-9, so the last sheet is partly filled.
        for (int first = 0; first < job.Rows.Count; first += grid.PerSheet)
        {
            List<RecordRow> slice = job.Rows.Skip(first).Take(grid.PerSheet).ToList();

            // The back page of a sheet comes right after its front page, so the printed stack
            // reads front, back, front...
            foreach (CardFace face in job.Faces)
            {
                // Cancellation is checked per face, not per card, so a sheet page already started
                // is always completed. The unfinished document is still discarded.
                if (job.Ct.IsCancellationRequested) return true;

                var cards = new List<SheetCard>(slice.Count);
                for (int i = 0; i < slice.Count; i++)
                    cards.Add(new SheetCard(i, job.Doc, face, Context(job, slice[i], images)));

                // Only back pages are mirrored, and only when the sheet options ask for it. This
                // lets a back line up with its front when the sheet is flipped.
                pdf.AddSheetPage(grid, cards, mirrored: face == CardFace.Back && mirror);
                job.Cards += cards.Count;
                for (int i = 0; i < slice.Count; i++)
                    AddIssues(job, slice[i], cards[i].Context);
            }

            // first + slice.Count never exceeds Rows.Count, so the Min is only a bound on the
            // reported count. For the example above, progress reports 8 and then 10.
            int printed = Math.Min(first + slice.Count, job.Rows.Count);
            job.Progress?.Report(new ExportProgress(printed, job.Rows.Count, Label(slice[^1])));
        }
        return false;
    }

    // --- shared ---------------------------------------------------------------------------------

    /// <summary>
    /// One card's render context. Photos are shared through the batch's image cache.
    /// </summary>
    private RenderContext Context(Job job, RecordRow row, ImageCache images) => new()
    {
        Record = new PlaceholderContext(row.Fields, row.ExternalId, row.DisplayName),
        PhotoPath = _photos.ResolvePath(job.Request.ProjectId, row.PhotoPath),
        ResolveFile = ProjectFiles.Resolver(_templates, job.Request.ProjectId),
        PixelsPerMm = RenderContext.PixelsPerMmFromDpi(job.Request.Dpi),
        Images = images,
        Watermark = job.Watermark,
        DesignMode = false,
        RoundCorners = false,
    };

    /// <summary>An image cache sized for this batch's output resolution.</summary>
    private static ImageCache CreateImageCache(Job job)
    {
        // This is the card's longest side in output pixels. At 300 dpi an 85.6 mm card gives
        // ceil(85.6 / 25.4 × 300) = 1012 px. The cache keeps at least 256 px so that very low dpi
        // exports still cache usable images.
        int px = (int)Math.Ceiling(Math.Max(job.Doc.WidthMm, job.Doc.HeightMm) / 25.4 * job.Request.Dpi);
        return new ImageCache(CacheEntries, Math.Max(256, px));
    }

    /// <summary>Folds a context's render issues into the export's issue list.</summary>
    private static void AddIssues(Job job, RecordRow row, RenderContext ctx)
    {
        foreach (RenderIssue issue in ctx.Issues)
            job.Issues.Add(new ExportIssue(Label(row), SideLabel(issue.Face), issue.ElementName, issue.Message));
    }

    private static string Label(RecordRow row) => string.IsNullOrWhiteSpace(row.DisplayName)
        ? row.ExternalId
        : $"{row.ExternalId} ({row.DisplayName})";

    /// <summary>Fallback leaf name for a card whose pattern expanded to nothing.</summary>
    private static string Fallback(RecordRow row) => FileNaming.Sanitize(row.ExternalId, "card");

    private static string SideLabel(CardFace face) => face == CardFace.Front ? "Front" : "Back";

    /// <summary>
    /// Writes to a <c>.part</c> file first, then moves it into place without overwriting.
    /// </summary>
    private static void WriteNew(string path, byte[] bytes)
    {
        string partial = path + ".part";
        // WriteAllBytes replaces any stale .part left at this path. The final path itself is never
        // overwritten.
        File.WriteAllBytes(partial, bytes);
        try
        {
            File.Move(partial, path, overwrite: false);
        }
        catch
        {
            TryDelete(partial);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* a stray .part file */ }
    }

    /// <summary>The resolved run parameters, established once before the worker loop.</summary>
    private sealed record Job(
        ExportRequest Request,
        string TemplateName,
        TemplateDocument Doc,
        IReadOnlyList<CardFace> Faces,
        SheetGrid? Grid,
        IReadOnlyList<RecordRow> Rows,
        string Folder,
        IProgress<ExportProgress>? Progress,
        CancellationToken Ct)
    {
        public List<string> Files { get; } = [];
        public List<ExportIssue> Issues { get; } = [];
        public int Cards { get; set; }

        /// <summary>The watermark on trial output; null otherwise.</summary>
        public string? Watermark { get; init; }

        /// <summary>
        /// Trial output is flagged from whether a watermark was set, not from a fresh look at the
        /// licence.
        /// </summary>
        public ExportResult Result(bool cancelled) => new(Folder, Files, Cards, Issues, cancelled, Watermark is not null);
    }
}
