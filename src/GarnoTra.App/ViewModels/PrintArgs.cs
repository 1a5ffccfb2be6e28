namespace GarnoTra.App.ViewModels;

/// <summary>Values passed from the Records screen when it opens the Bulk print screen.</summary>
public sealed record PrintArgs(Guid? TemplateId = null, IReadOnlyList<Guid>? RecordIds = null);
