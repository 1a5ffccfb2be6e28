using GarnoTra.Core.Domain;
using GarnoTra.Core.Templates;

namespace GarnoTra.Core.Services;

/// <summary>Template lifecycle + repository. All project-file paths are re-resolved and jailed to the project folder here.</summary>
public interface ITemplateService
{
    /// <summary>
    /// Templates of a single project only.
    /// </summary>
    Task<IReadOnlyList<TemplateSummary>> ListAsync(Guid projectId, CancellationToken ct = default);
    /// <summary>
    /// Null when the id is unknown; the loaded version is the expectedVersion to pass to SaveAsync.
    /// </summary>
    Task<LoadedTemplate?> GetAsync(Guid templateId, CancellationToken ct = default);
    Task<TemplateSummary> CreateAsync(NewTemplateRequest request, CancellationToken ct = default);

    /// <summary>Saves a new revision. <paramref name="expectedVersion"/> must be the stored version — a mismatch means another window saved first. Returns the new version.</summary>
    Task<DateTime> SaveAsync(Guid templateId, TemplateDocument document, DateTime expectedVersion, CancellationToken ct = default);

    /// <summary>
    /// Renaming leaves the document and its version unchanged.
    /// </summary>
    Task RenameAsync(Guid templateId, string newName, CancellationToken ct = default);
    /// <summary>
    /// Copies the document under a new name within the same project.
    /// </summary>
    Task<TemplateSummary> DuplicateAsync(Guid templateId, string newName, CancellationToken ct = default);
    /// <summary>
    /// Permanent removal of the template.
    /// </summary>
    Task DeleteAsync(Guid templateId, CancellationToken ct = default);

    /// <summary>Copies a picked image into the project's template asset folder and returns the project-relative path to store on a block.</summary>
    Task<string> ImportAssetAsync(Guid projectId, string sourceFile, CancellationToken ct = default);

    /// <summary>Resolves a project-relative asset path to a jailed absolute path. Throws on escape.</summary>
    string ResolveProjectFile(Guid projectId, string relativePath);
}

/// <summary>
/// Filter for record queries. All disables filtering; the other values select one status.
/// </summary>
public enum RecordStatusFilter
{
    /// <summary>
    /// No filtering; every record in the project is returned.
    /// </summary>
    All = 0,
    Pending = 1,
    Submitted = 2,
    Printed = 3,
    ReprintRequired = 4,
    /// <summary>
    /// Records still without an assigned photo after matching.
    /// </summary>
    MissingPhoto = 5,
}
