namespace GarnoTra.App.Services;

/// <summary>The active project (set when one is opened). Everything scoped lives under it:
/// records, photos, templates, print jobs.</summary>
public interface ICurrentProject
{
    Guid? Id { get; }
    string Name { get; }

    /// <summary>
    /// Id and Name are set together in one call; a null Id means no project is open.
    /// </summary>
    void Set(Guid? id, string? name);
    event EventHandler Changed;
}
