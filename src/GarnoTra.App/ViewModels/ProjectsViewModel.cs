/*
 * Lists projects and runs the page's create, archive, rename, duplicate, backup, restore and
 * delete actions through the injected services. LoadAsync asks the project service for either
 * archived or unarchived projects into _all, and ApplyFilter copies the rows matching the search
 * text into Rows, then raises change notices for the derived labels. Rename, duplicate, backup,
 * restore and delete run inside RunAsync, which turns failures into notifications and reloads
 * afterwards unless told not to. The current-project service is updated when a project is opened,
 * or when the current one is renamed or deleted.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>Project list with search, archive filter and create/rename/duplicate/backup/restore actions.</summary>
public sealed partial class ProjectsViewModel : PageViewModel
{
    /// <summary>
    /// Navigation parameter that makes OnNavigatedToAsync open the create form once the list has
    /// loaded.
    /// </summary>
    public const string OpenCreateForm = "create";

    private readonly IProjectService _projects;
    private readonly IProjectArchiveService _archives;
    private readonly IDialogService _dialogs;
    private readonly IFilePickerService _files;
    private readonly ICurrentProject _current;
    private readonly INavigator _navigator;
    private readonly INotificationService _notify;
    private readonly IClock _clock;
    private readonly ILogger<ProjectsViewModel> _logger;

    /// <summary>
    /// One option per ProjectType value in enum order; TypeOptions[0] serves as the default type
    /// for a new project.
    /// </summary>
    public IReadOnlyList<ProjectTypeOption> TypeOptions { get; } = Enum.GetValues<ProjectType>()
        .Select(t => new ProjectTypeOption(t, Labels.ProjectType(t))).ToList();

    /// <summary>
    /// Replaced as a whole on each load. IsEmpty, NoMatches and CountLabel read this list, so they
    /// describe every loaded project, not only the rows that pass the search.
    /// </summary>
    private List<ProjectRowViewModel> _all = new();

    /// <summary>Rows after the search box filter (same instances as <see cref="_all"/>).</summary>
    public ObservableCollection<ProjectRowViewModel> Rows { get; } = new();

    /// <summary>
    /// Changing it refilters the rows already loaded, without another service call.
    /// </summary>
    [ObservableProperty] private string _searchText = "";

    /// <summary>
    /// Changing it triggers a fresh load, because the archive filter is applied by the service, not
    /// in memory.
    /// </summary>
    [ObservableProperty] private bool _showArchived;

    // Create dialog.
    [ObservableProperty] private bool _isCreateOpen;

    /// <summary>
    /// Raising CanExecuteChanged here lets the Create command enable as soon as the name stops
    /// being blank.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string _newName = "";

    [ObservableProperty] private ProjectTypeOption _newType;

    [ObservableProperty] private string _newDescription = "";

    /// <summary>
    /// Shown inside the create form; cleared when the form opens, when it is cancelled and at the
    /// start of each attempt.
    /// </summary>
    [ObservableProperty] private string? _createError;

    [ObservableProperty] private bool _hasLoaded;

    public ProjectsViewModel(
        IProjectService projects,
        INotificationService notify,
        IClock clock,
        IProjectArchiveService archives,
        IDialogService dialogs,
        IFilePickerService files,
        ICurrentProject current,
        INavigator navigator,
        ILogger<ProjectsViewModel> logger)
    {
        _projects = projects;
        _archives = archives;
        _dialogs = dialogs;
        _files = files;
        _current = current;
        _navigator = navigator;
        _notify = notify;
        _clock = clock;
        _logger = logger;
        // Gives the type picker a value before OpenCreate first runs.
        _newType = TypeOptions[0];
    }

    public override string Title => "Projects";

    public override string Subtitle => "Each project keeps its own records, templates and settings";

    /// <summary>
    /// The HasLoaded gate keeps the empty-state prompt hidden until the first load finishes.
    /// </summary>
    public bool IsEmpty => HasLoaded && _all.Count == 0;

    /// <summary>
    /// With 3 projects loaded and a search matching none, this is true while IsEmpty stays false.
    /// </summary>
    public bool NoMatches => HasLoaded && _all.Count > 0 && Rows.Count == 0;

    /// <summary>
    /// N0 adds group separators, so 1200 gives "1,200 projects" in an English culture; 0 gives "0
    /// projects".
    /// </summary>
    public string CountLabel => _all.Count == 1 ? "1 project" : $"{_all.Count:N0} projects";

    public string EmptyTitle => ShowArchived ? "No projects" : "No active projects";

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        await LoadAsync();
        if (Equals(parameter, OpenCreateForm)) OpenCreate();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Read once, so every row in this load is built with the same moment.
            var now = _clock.UtcNow;
            // The filter as it was when this load began; compared with ShowArchived after the
            // await.
            var archived = ShowArchived;
            var loaded = await _projects.ListAsync(archived);
            // A load for a filter that has since been toggled again leaves the list to the newer one.
            if (archived != ShowArchived) return;
            _all = loaded.Select(p => new ProjectRowViewModel(p, now) { Parent = this }).ToList();
            HasLoaded = true;
            ApplyFilter();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading projects failed");
            ErrorMessage = "Could not load projects. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSearchTextChanged(string value) => ApplyFilter();

    partial void OnShowArchivedChanged(bool value)
    {
        OnPropertyChanged(nameof(EmptyTitle));
        // Not awaited; if the filter flips again before this load returns, the check in LoadAsync
        // drops the older result.
        _ = LoadAsync();
    }

    private void ApplyFilter()
    {
        // Trimming makes a search of only spaces an empty term, which shows every row.
        var term = SearchText.Trim();
        Rows.Clear();
        // A row matches on its name or its type label, ignoring case under the current culture.
        foreach (var row in _all.Where(r =>
                     term.Length == 0 || r.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                     r.TypeLabel.Contains(term, StringComparison.CurrentCultureIgnoreCase)))
            Rows.Add(row);

        // Rows raises its own change events, but these derived properties need explicit notices.
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(CountLabel));
    }

    [RelayCommand]
    private void OpenCreate()
    {
        NewName = "";
        NewDescription = "";
        NewType = TypeOptions[0];
        CreateError = null;
        IsCreateOpen = true;
    }

    [RelayCommand]
    private void CancelCreate()
    {
        IsCreateOpen = false;
        CreateError = null;
    }

    /// <summary>
    /// A name of only whitespace keeps the command disabled.
    /// </summary>
    private bool CanCreate() => !string.IsNullOrWhiteSpace(NewName);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        CreateError = null;
        try
        {
            // The form closes only after the service succeeds; a ValidationException leaves it
            // open with the message shown in it.
            var created = await _projects.CreateAsync(new CreateProjectRequest(NewName, NewType.Value, NewDescription));
            IsCreateOpen = false;
            _notify.Show("Project created", created.Name, NotificationKind.Success);
            await LoadAsync();
        }
        catch (ValidationException ex)
        {
            CreateError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating project failed");
            CreateError = "The project could not be created. Check the log file for details.";
        }
    }

    [RelayCommand]
    private async Task ToggleArchiveAsync(ProjectRowViewModel row)
    {
        try
        {
            // Flips the row's state: an archived row is restored, an active one archived.
            var archive = !row.IsArchived;
            await _projects.SetArchivedAsync(row.Id, archive);
            _notify.Show(archive ? "Project archived" : "Project restored", row.Name, NotificationKind.Success);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Archive toggle failed for {ProjectId}", row.Id);
            // Only a NotFoundException's message reaches the user; other failures show the title
            // with no detail.
            _notify.Show("Could not update project", ex is NotFoundException ? ex.Message : null, NotificationKind.Error);
        }
    }

    // Making a project current first means Records (which opens next) shows its data, not the
    // previous project's.
    [RelayCommand]
    private Task OpenRecords(ProjectRowViewModel row)
    {
        _current.Set(row.Id, row.Name);
        return _navigator.NavigateToAsync(PageKey.Records);
    }

    [RelayCommand]
    private async Task RenameAsync(ProjectRowViewModel row)
    {
        var name = await _dialogs.PromptAsync("Rename project", "New name", initialValue: row.Name, okText: "Rename");
        // Cancel returns null. A name equal to the current one after trimming makes no call, so
        // "Alpha " for "Alpha" changes nothing; otherwise the untrimmed text goes to the service.
        if (name is null || name.Trim() == row.Name) return;

        await RunAsync("Could not rename the project", async () =>
        {
            await _projects.RenameAsync(row.Id, name);
            // Keep the app bar in step when the renamed project is the one being worked on.
            if (_current.Id == row.Id) _current.Set(row.Id, name.Trim());
            _notify.Show("Project renamed", name.Trim(), NotificationKind.Success);
        });
    }

    [RelayCommand]
    private async Task DuplicateAsync(ProjectRowViewModel row)
    {
        var name = await _dialogs.PromptAsync("Duplicate project", "Name for the copy",
            initialValue: row.Name + " (copy)", okText: "Next");
        if (name is null) return;

        var choice = await _dialogs.ChooseAsync("Duplicate project",
            "Copy the records and photos too, or only the fields and card designs?",
            new[] { "Cancel", "Designs only", "Records and designs" });
        // Index 0 is Cancel and anything lower also aborts; 1 copies designs only, 2 copies
        // records too.
        if (choice <= 0) return;

        await RunAsync("Could not duplicate the project", async () =>
        {
            var copy = await _projects.DuplicateAsync(row.Id, name, includeRecords: choice == 2);
            _notify.Show("Project duplicated", copy.Name, NotificationKind.Success);
        });
    }

    [RelayCommand]
    private async Task BackupAsync(ProjectRowViewModel row)
    {
        // The default name is the cleaned project name, a dash and the local date as yyyyMMdd,
        // with the .yidproj extension.
        var defaultName = $"{SafeFileName(row.Name)}-{_clock.UtcNow.ToLocalTime():yyyyMMdd}.yidproj";
        var path = await _files.SaveFileAsync("Save project backup", defaultName,
            "GarnoTra project backup", "yidproj");
        if (path is null) return;

        await RunAsync("Could not create the backup", async () =>
        {
            // A backup chosen over an existing file replaces it only once the new one is
            // complete, so a failed export keeps the old backup.
            var written = await _archives.ExportAsync(row.Id, path);
            _notify.Show("Backup saved", written, NotificationKind.Success);
        }, reload: false);
    }

    [RelayCommand]
    private async Task RestoreBackupAsync()
    {
        // A null path means the picker was cancelled.
        var path = await _files.PickFileAsync("Restore a project backup", "GarnoTra project backup", ["*.yidproj"]);
        if (path is null) return;

        await RunAsync("Could not restore the backup", async () =>
        {
            var restored = await _archives.ImportAsync(path, newName: null);
            _notify.Show("Project restored", $"{restored.Name} — {restored.RecordCount:N0} records", NotificationKind.Success);
        });
    }

    [RelayCommand]
    private async Task DeleteAsync(ProjectRowViewModel row)
    {
        // The count shown comes from the row as last loaded.
        var warning =
            $"Permanently delete \"{row.Name}\" with its {row.Records} records, templates and copied photos?\n\n" +
            "A backup is saved to the Backups folder first, so it can be restored later.";
        if (!await _dialogs.ConfirmAsync("Delete project", warning, "Delete project", destructive: true)) return;

        await RunAsync("Could not delete the project", async () =>
        {
            await _projects.DeleteAsync(row.Id);
            // Clears the current project when it is the one deleted, so other pages stop pointing
            // at it.
            if (_current.Id == row.Id) _current.Set(null, null);
            _notify.Show("Project deleted", "A backup was saved to the Backups folder.", NotificationKind.Success);
        });
    }

    /// <summary>
    /// Runs <paramref name="action"/> and reports failures as a notification. A
    /// [ValidationException] from a service is shown with its message as a warning; anything
    /// unexpected is logged and shown plainly, without stack traces.
    /// </summary>
    private async Task RunAsync(string failureTitle, Func<Task> action, bool reload = true)
    {
        try
        {
            await action();
            // The reload sits inside the try, but LoadAsync catches its own errors and shows them
            // through ErrorMessage, not as a notification under this title.
            if (reload) await LoadAsync();
        }
        catch (ValidationException ex)
        {
            // Validation failures show the service's message as a warning and are not logged.
            _notify.Show(failureTitle, ex.Message, NotificationKind.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Action} failed", failureTitle);
            _notify.Show(failureTitle, "Details were written to the log file.", NotificationKind.Error);
        }
    }

    private static string SafeFileName(string name)
    {
        // The explicit list adds the characters that are reserved on Windows, since the platform's
        // invalid set can be smaller elsewhere; the HashSet removes duplicates.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }).ToHashSet();
        var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Replacement runs before trimming, so "???" becomes "___" and is kept; only an empty or
        // all-space name falls back to "project".
        return cleaned.Length == 0 ? "project" : cleaned;
    }
}
