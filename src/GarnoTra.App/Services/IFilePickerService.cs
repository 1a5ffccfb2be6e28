namespace GarnoTra.App.Services;

/// <summary>File / folder pickers returning an absolute path, or null when the user cancels.
/// <paramref name="patterns"/> are glob patterns (for example "*.csv", "*.xlsx").</summary>
public interface IFilePickerService
{
    /// <summary>
    /// A null result means the user cancelled, so check it before touching the file system.
    /// </summary>
    Task<string?> PickFileAsync(string title, string filterName, IReadOnlyList<string> patterns);
    Task<string?> PickFolderAsync(string title);

    /// <summary>Save-file picker. <paramref name="extension"/> is the default extension without
    /// the leading dot (e.g., "csv"); <paramref name="suggestedName"/> the default file name.</summary>
    Task<string?> SaveFileAsync(string title, string suggestedName, string filterName, string extension);
}
