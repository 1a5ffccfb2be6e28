/*
 * Plain records that carry one export job: what to render and where, optional record and status
 * filtering, sides, resolution, file naming, PDF layout and printer sheet settings. ExportProgress
 * and ExportIssue hold the running count and per-record problems as the job runs.
 */
using GarnoTra.Core.Services;

namespace GarnoTra.Core.Export;

/// <summary>Printer sheet layout: paper size, margins, gaps, crop marks and mirrored backs.</summary>
public sealed record SheetOptions(
    PaperKind Paper = PaperKind.A4,
    double MarginMm = 10,
    double GapMm = 4,
    bool CropMarks = true,
    bool MirrorBacks = true)
{
    public static SheetOptions Default { get; } = new();

    /// <summary>
    /// Only Letter gets its own size; every other PaperKind falls back to A4 dimensions in
    /// millimetres.
    /// </summary>
    public (double Width, double Height) PaperSizeMm => Paper == PaperKind.Letter
        ? (215.9, 279.4)
        : (210.0, 297.0);
}

public sealed record ExportRequest(
    Guid ProjectId,
    Guid TemplateId,
    ExportFormat Format,
    string OutputFolder,
    IReadOnlyList<Guid>? RecordIds = null,
    RecordStatusFilter StatusFilter = RecordStatusFilter.All,
    ExportSides Sides = ExportSides.Front,
    int Dpi = 300,
    string FileNamePattern = "{{ID}}",
    PdfLayout PdfLayout = PdfLayout.CardPerPage,
    SheetOptions? Sheet = null,
    string? PdfFileName = null)
{
    /// <summary>
    /// The record does not clamp Dpi to these bounds itself; the default of 300 lies inside them.
    /// </summary>
    public const int MinDpi = 150;
    public const int MaxDpi = 1200;
}

public sealed record ExportProgress(int Done, int Total, string Current);

public sealed record ExportIssue(string Record, string Side, string? Element, string Message)
{
    public override string ToString()
        => $"{Record} · {Side}{(Element is null ? "" : " · " + Element)}: {Message}";
}
