namespace GarnoTra.App.ViewModels;

/// <summary>Drives page navigation from anywhere (a view-model or the shell). Children talk to this
/// rather than holding a reference to the concrete <see cref="MainWindowViewModel"/>.</summary>
public interface INavigator
{
    /// <summary>
    /// The parameter is specific to each page and may be null; the target page decides how to read
    /// it.
    /// </summary>
    Task NavigateToAsync(PageKey key, object? parameter = null);
}
