using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Services;

namespace GarnoTra.Core.Printing;

/// <summary>One row of the print-job history.</summary>
public sealed record PrintJobRow(Guid Id, Guid ProjectId, string ProjectName, string PrinterName,
    PrintJobStatus Status, int CardsRequested, int CardsSubmitted, int CardsFailed, bool IsTestPrint,
    string? ErrorMessage, DateTime CreatedUtc, DateTime? CompletedUtc);

/// <summary>A request to print records.</summary>
public sealed record PrintRequest(Guid ProjectId, Guid TemplateId, Guid ProfileId,
    IReadOnlyList<Guid>? RecordIds = null, RecordStatusFilter StatusFilter = RecordStatusFilter.All,
    ExportSides Sides = ExportSides.Front, bool MarkSubmitted = true);

/// <summary>What a print run is about to do.</summary>
public sealed record PrintPlan(int Records, int Cards, TwoSidedMode Mode, string PrinterName, int Dpi,
    bool HasTestPrint);

/// <summary>Progress reported while printing.</summary>
public sealed record PrintProgress(int Done, int Total, string Stage);
