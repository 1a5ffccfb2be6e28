namespace GarnoTra.App.Services;

/// <summary>Opens a folder in the OS file manager (the path must exist). Returns false on failure.</summary>
public interface ISystemShell
{
    /// <summary>
    /// Make sure the folder exists before calling.
    /// </summary>
    bool OpenFolder(string path);
}
