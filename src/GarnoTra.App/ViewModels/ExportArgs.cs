namespace GarnoTra.App.ViewModels;

/// <summary>Job-submission args: which template and which records.</summary>
public sealed record ExportArgs(Guid? TemplateId = null, IReadOnlyList<Guid>? RecordIds = null);
