namespace GarnoTra.Core;

/// <summary>
/// Every folder and file under the one data folder: the database, one folder per project (with
/// Photos/ and Assets/), backups, logs and exports.
/// </summary>
public sealed class AppPaths(string root)
{
    public string Root { get; } = Path.GetFullPath(root);

    public string DatabaseFile => Path.Combine(Root, "garnotra.db");
    public string ProjectsDir => Path.Combine(Root, "Projects");
    public string BackupsDir => Path.Combine(Root, "Backups");
    public string LogsDir => Path.Combine(Root, "Logs");
    public string ExportsDir => Path.Combine(Root, "Exports");

    public string ProjectDir(Guid projectId) => Path.Combine(ProjectsDir, projectId.ToString("N"));

    /// <summary>Creates the data folder and its fixed sub-folders; throws when it can't be written.</summary>
    public void EnsureCreated()
    {
        foreach (var dir in new[] { Root, ProjectsDir, BackupsDir, LogsDir, ExportsDir })
            Directory.CreateDirectory(dir);
    }
}
