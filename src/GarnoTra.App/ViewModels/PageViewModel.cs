using CommunityToolkit.Mvvm.ComponentModel;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// Base class for everything shown in the shell's content area. Carries the busy/error state
/// every page needs, so each page doesn't reinvent "Loading…" and "couldn't load X" handling.
/// </summary>
public abstract partial class PageViewModel : ObservableObject
{
    public abstract string Title { get; }
    public virtual string? Subtitle => null;

    /// <summary>
    /// Set by pages while they load or save; the base class never changes it.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>Non-null while the page's data failed to load.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string? _errorMessage;

    /// <summary>
    /// An empty message counts the same as null, so setting "" clears the error display.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Called by the shell each time this page becomes the current page.</summary>
    public virtual Task OnNavigatedToAsync(object? parameter) => Task.CompletedTask;

    /// <summary>Veto leaving this page — return false to keep the user here (e.g. unsaved changes).</summary>
    public virtual Task<bool> CanLeaveAsync() => Task.FromResult(true);
}
