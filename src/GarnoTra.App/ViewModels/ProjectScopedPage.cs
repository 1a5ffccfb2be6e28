using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GarnoTra.Core.Services;
using GarnoTra.App.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// The project a project-scoped page is working with. A record so the picker can
/// bind its named members.
/// </summary>
public sealed record ProjectOption(Guid Id, string Name);

/// <summary>Base for pages that work with one project at a time (Templates, People).</summary>
public abstract partial class ProjectScopedPage : PageViewModel
{
    private readonly IProjectService _projects;
    private bool _syncing;

    /// <summary>
    /// The project picker's source. Listed unarchived: a page should not let a
    /// person work on a project the user has put away.
    /// </summary>
    public ObservableCollection<ProjectOption> Projects { get; } = new();

    protected ProjectScopedPage(IProjectService projects, ICurrentProject current)
    {
        _projects = projects;
        Current = current;
    }

    protected ICurrentProject Current { get; }

    [ObservableProperty] private ProjectOption? _selectedProject;

    public bool HasProject => SelectedProject is not null;

    /// <summary>True once listed and empty, which is the one state worth a prompt.</summary>
    public bool HasNoProjects => ProjectsLoaded && Projects.Count == 0;

    /// <summary>True once the project list has been read at least once.</summary>
    protected bool ProjectsLoaded { get; private set; }

    /// <summary>Lists projects and restores the selection, which persists across launches.</summary>
    protected async Task LoadProjectsAsync()
    {
        var projects = await _projects.ListAsync(false);

        // The flag stops OnSelectedProjectChanged from writing Current back or reloading the page
        // while the list is rebuilt; it is cleared in finally so a throwing list or handler cannot
        // leave later picks ignored.
        _syncing = true;
        try
        {
            Projects.Clear();
            foreach (var project in projects)
                Projects.Add(new ProjectOption(project.Id, project.Name));

            ProjectsLoaded = true;
            // Keeps the remembered project when it is still listed, otherwise falls back to the
            // first; with no projects the selection becomes null.
            SelectedProject = Projects.FirstOrDefault(p => p.Id == Current.Id)
                ?? Projects.FirstOrDefault();
            // Written once here because the synced change above skips its own write, so a
            // remembered project that is now archived or gone is replaced in Current.
            Current.Set(SelectedProject?.Id, SelectedProject?.Name);
        }
        finally
        {
            _syncing = false;
        }

        // Raised after the flag is cleared, since ProjectsLoaded and the collection changes above
        // do not notify these derived properties themselves.
        OnPropertyChanged(nameof(HasNoProjects));
        OnPropertyChanged(nameof(HasProject));
    }

    partial void OnSelectedProjectChanged(ProjectOption? value)
    {
        // Raised before the sync check so the page's state follows every change, including the
        // ones made while loading.
        OnPropertyChanged(nameof(HasProject));
        if (_syncing)
            return;

        Current.Set(value?.Id, value?.Name);
        // Fire-and-forget: the property setter cannot await, so failures in the reload are not
        // observed here.
        _ = OnProjectChangedAsync();
    }

    protected abstract Task OnProjectChangedAsync();
}
