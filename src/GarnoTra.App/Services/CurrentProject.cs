namespace GarnoTra.App.Services;

/// <summary>The project the pages share; a null Id means none is open.</summary>
public sealed class CurrentProject : ICurrentProject
{
    public Guid? Id { get; private set; }
    public string Name { get; private set; } = "";

    public event EventHandler? Changed;

    public void Set(Guid? id, string? name)
    {
        // Callers that know only the id pass a null name; the name is then kept when the id stays.
        var newName = id is null ? "" : name ?? (id == Id ? Name : "");
        if (id == Id && newName == Name)
            return;
        Id = id;
        Name = newName;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
