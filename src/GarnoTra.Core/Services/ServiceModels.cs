using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Services;

public sealed record ProjectSummary(
    Guid Id,
    string Name,
    ProjectType Type,
    string? Description,
    int RecordCount,
    int TemplateCount,
    int PendingCount,
    bool IsArchived,
    DateTime UpdatedUtc);

public sealed record CreateProjectRequest(string Name, ProjectType Type, string? Description);

public sealed record PrintJobSummary(
    Guid Id,
    string ProjectName,
    string PrinterName,
    PrintJobStatus Status,
    int CardsRequested,
    int CardsSubmitted,
    int CardsFailed,
    bool IsTestPrint,
    DateTime CreatedUtc);

public sealed record DashboardSummary(
    int TotalProjects,
    int TotalRecords,
    int TotalTemplates,
    int PendingCards,
    IReadOnlyList<ProjectSummary> RecentProjects,
    IReadOnlyList<PrintJobSummary> RecentPrintJobs);

public sealed record TemplateSummary(
    Guid Id,
    Guid ProjectId,
    string Name,
    double WidthMm,
    double HeightMm,
    CardOrientation Orientation,
    bool HasBack,
    int ElementCount,
    DateTime UpdatedUtc);

/// <summary>A template with its document; Version is what SaveAsync expects back.</summary>
public sealed record LoadedTemplate(TemplateSummary Summary, TemplateDocument Document, DateTime Version);

public sealed record NewTemplateRequest(
    Guid ProjectId,
    string Name,
    double WidthMm,
    double HeightMm,
    CardOrientation Orientation,
    bool HasBack);

/// <summary>Input the service refuses; the message is shown to the person as it is.</summary>
public sealed class ValidationException(string message) : Exception(message);

/// <summary>The project, record or template asked for no longer exists.</summary>
public sealed class NotFoundException(string message) : Exception(message);

/// <summary>Someone else saved first; the caller's copy is stale.</summary>
public sealed class ConcurrencyException(string message) : Exception(message);

public static class ProjectRules
{
    public const int MaxNameLength = 120;

    /// <summary>The trimmed name; ValidationException when it is blank or too long.</summary>
    public static string NormalizeName(string? name)
    {
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0)
            throw new ValidationException("Enter a project name.");
        if (trimmed.Length > MaxNameLength)
            throw new ValidationException($"The project name is too long ({MaxNameLength} characters at most).");
        return trimmed;
    }
}
