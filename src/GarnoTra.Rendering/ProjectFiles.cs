using GarnoTra.Core.Services;

namespace GarnoTra.Rendering;

/// <summary>Turns the project-relative file paths a template stores into local paths for the renderer.</summary>
public static class ProjectFiles
{
    /// <summary>
    /// A resolver for <see cref="RenderContext.ResolveFile"/>: the jailed absolute path, or
    /// <c>null</c> for a blank path or one the template service refuses (an escape from the
    /// project folder, an unknown project).
    /// </summary>
    public static Func<string, string?> Resolver(ITemplateService templates, Guid projectId) => path =>
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return templates.ResolveProjectFile(projectId, path); }
        catch (Exception) { return null; }
    };
}
