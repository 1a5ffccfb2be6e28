namespace GarnoTra.App.ViewModels;

/// <summary>The stages of the import wizard, in order.</summary>
public enum ImportStep
{
    /// <summary>
    /// Declaration order is the wizard order, so add any new step in sequence.
    /// </summary>
    File,
    Sheet,
    Mapping,
    Review,
    Done,
}
