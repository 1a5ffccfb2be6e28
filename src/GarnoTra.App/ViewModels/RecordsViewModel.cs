/*
 * Drives the records page: each reload queries one page of rows for the selected project, rebuilds
 * the row list with a short field preview and a photo flag, and reselects the previously selected
 * row if its id is still on that page. Search text is debounced by a timer, while filter and
 * project changes reload at once from the first page. Selecting a row fills the editor, and saves,
 * photo changes, deletes and status marks each call a service and then reload. Bulk actions act on
 * the checked rows, or on the selected row when none are checked. A version counter lets only the
 * newest reload write its results.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// The records table you actually work in: search, status filter, paging, checkbox
/// selection, an editor for the selected row, and bulk actions on the selection.
/// </summary>
public sealed partial class RecordsViewModel : ProjectScopedPage
{
    /// <summary>
    /// Rows per query and the offset step, so page index 2 skips 200 rows.
    /// </summary>
    public const int PageSize = 100;

    private readonly IRecordService _records;
    private readonly IPhotoService _photos;
    private readonly IDialogService _dialogs;
    private readonly IFilePickerService _files;
    private readonly INotificationService _notify;
    private readonly INavigator _navigator;
    private readonly ILogger<RecordsViewModel> _logger;
    /// <summary>
    /// Restarted on every search change, so it fires only after 350 ms with no further typing.
    /// </summary>
    private readonly DispatcherTimer _searchDelay;

    /// <summary>
    /// The first entry, "All records", is the default filter the constructor assigns.
    /// </summary>
    public IReadOnlyList<StatusFilterOption> StatusFilters { get; } =
    [
        new(RecordStatusFilter.All, "All records"),
        new(RecordStatusFilter.Pending, "Pending"),
        new(RecordStatusFilter.ReprintRequired, "Reprint required"),
        new(RecordStatusFilter.Submitted, "Sent to printer"),
        new(RecordStatusFilter.Printed, "Printed"),
        new(RecordStatusFilter.MissingPhoto, "Missing photo"),
    ];

    /// <summary>
    /// Holds one option per enum value, so the First lookup in LoadEditor finds a match for any row
    /// status.
    /// </summary>
    public IReadOnlyList<StatusOption> StatusOptions { get; } =
        Enum.GetValues<RecordPrintStatus>().Select(s => new StatusOption(s, RecordLabels.Status(s))).ToList();

    public ObservableCollection<RecordRowViewModel> Rows { get; } = [];
    public ObservableCollection<FieldEditViewModel> EditFields { get; } = [];

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private StatusFilterOption _statusFilter;
    [ObservableProperty] private int _pageIndex;
    [ObservableProperty] private int _total;
    [ObservableProperty] private bool _hasLoaded;

    [ObservableProperty] private RecordRowViewModel? _selected;

    [ObservableProperty] private string _editName = "";
    [ObservableProperty] private string? _editPhotoPath;
    [ObservableProperty] private StatusOption? _editStatus;
    [ObservableProperty] private string? _editError;

    [ObservableProperty] private bool _allChecked;
    /// <summary>
    /// Raised while ReloadAsync resets the header checkbox, so that reset is not copied onto every
    /// row.
    /// </summary>
    private bool _suppressAllChecked;

    private IReadOnlyList<FieldDefinitionDto> _fields = [];
    /// <summary>
    /// Incremented when each reload starts; a reload whose captured value no longer matches
    /// discards its results.
    /// </summary>
    private int _reloadVersion;

    public RecordsViewModel(
        IProjectService projects,
        ICurrentProject current,
        IRecordService records,
        IPhotoService photos,
        IDialogService dialogs,
        IFilePickerService files,
        INotificationService notify,
        INavigator navigator,
        ILogger<RecordsViewModel> logger)
        : base(projects, current)
    {
        _records = records;
        _photos = photos;
        _dialogs = dialogs;
        _files = files;
        _notify = notify;
        _navigator = navigator;
        _logger = logger;
        // Assigned to the backing field, which skips the generated setter, so no reload is
        // triggered during construction.
        _statusFilter = StatusFilters[0];
        _searchDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        _searchDelay.Tick += (_, _) =>
        {
            // Stopping first makes the timer fire once per pause instead of repeating every 350
            // ms.
            _searchDelay.Stop();
            _ = ReloadAsync(resetPage: true);
        };
    }

    public override string Title => "Records";
    public override string Subtitle => "People and their card data for the selected project";

    public bool HasSelection => Selected is not null;
    public bool HasRows => Rows.Count > 0;
    /// <summary>
    /// Zero results with an empty search and the "All" filter means the project has no records; any
    /// other zero result counts as NoMatches.
    /// </summary>
    public bool IsProjectEmpty => HasLoaded && Total == 0 && Search.Length == 0 && StatusFilter.Value == RecordStatusFilter.All;
    public bool NoMatches => HasLoaded && Total == 0 && !IsProjectEmpty;
    public int CheckedCount => Rows.Count(r => r.IsChecked);
    public bool HasChecked => CheckedCount > 0;

    /// <summary>
    /// Never below 1; for example Total 250 gives ceil(2.5) = 3 pages, and Total 0 gives 1.
    /// </summary>
    public int PageCount => Math.Max(1, (int)Math.Ceiling(Total / (double)PageSize));
    /// <summary>
    /// Shows a 1-based range capped at Total; for example Total 250 on PageIndex 2 gives "201–250
    /// of 250".
    /// </summary>
    public string PageLabel => Total == 0 ? "0 records"
        : $"{PageIndex * PageSize + 1:N0}–{Math.Min(Total, (PageIndex + 1) * PageSize):N0} of {Total:N0}";
    public bool CanPrev => PageIndex > 0;
    public bool CanNext => PageIndex + 1 < PageCount;

    public bool HasEditPhoto => EditPhotoPath is not null;

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Projects load first so SelectedProject is set before fields and records are fetched for
        // it.
        await LoadProjectsAsync();
        await LoadFieldsAndRecordsAsync();
    }

    protected override Task OnProjectChangedAsync()
    {
        // If the search was non-empty, clearing it also restarts the debounce timer, so a second
        // reload follows the immediate one.
        Search = "";
        return LoadFieldsAndRecordsAsync();
    }

    private async Task LoadFieldsAndRecordsAsync()
    {
        // Fields must be loaded before the reload, because row previews and the editor both read
        // _fields.
        _fields = SelectedProject is null
            ? []
            : await _records.GetFieldsAsync(SelectedProject.Id);
        await ReloadAsync(resetPage: true);
    }

    [RelayCommand]
    private Task Refresh() => ReloadAsync(resetPage: false);

    /// <summary>
    /// Reloads the visible page.
    /// </summary>
    public async Task ReloadAsync(bool resetPage = false)
    {
        if (resetPage)
        {
            PageIndex = 0;
        }

        // Captured before the await so a later call can be detected when the query returns.
        var version = ++_reloadVersion;
        // The selected id is remembered so the selection can survive the reload.
        var keep = Selected?.Id;

        IsBusy = true;
        ErrorMessage = null;

        try
        {
            var project = SelectedProject;
            PagedResult<RecordRow>? page = null;

            if (project is not null)
            {
                page = await _records.QueryAsync(new RecordQuery(
                    project.Id, Search, StatusFilter.Value, PageIndex * PageSize, PageSize));
            }

            // A newer reload started while this query ran, so this one leaves Rows untouched and
            // lets the newer one finish.
            if (version != _reloadVersion)
            {
                return;
            }

            Rows.Clear();
            Total = page?.Total ?? 0;

            foreach (var row in page?.Items ?? [])
            {
                // Joins up to four non-photo field values in field order, skipping blanks and
                // values equal to the external id (ignoring case) or the display name (exact
                // match). For example, values "A12", "Ann", "3B" with external id "a12" and name
                // "Ann" give "3B".
                var preview = string.Join("  ·  ", _fields
                    .Where(f => f.Type != CustomFieldType.Photo)
                    .Select(f => row.Fields.GetValueOrDefault(f.Key))
                    .Where(v => !string.IsNullOrWhiteSpace(v) && !string.Equals(v, row.ExternalId, StringComparison.OrdinalIgnoreCase) && !string.Equals(v, row.DisplayName, StringComparison.Ordinal))
                    .Take(4));

                // The project is non-null here, because rows come back only when a query ran for
                // it.
                var item = new RecordRowViewModel(row, preview, _photos.ResolvePath(project!.Id, row.PhotoPath) is not null);
                // Each row reports checkbox changes so the checked count and bulk actions stay
                // current.
                item.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(RecordRowViewModel.IsChecked))
                    {
                        RaiseCheckState();
                    }
                };
                Rows.Add(item);
            }

            HasLoaded = true;
            // Setting Selected runs LoadEditor, so the editor is rebuilt and any unsaved edits are
            // dropped.
            Selected = keep is null ? null : Rows.FirstOrDefault(r => r.Id == keep);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading records failed");
            ErrorMessage = "Could not load records. Check the log file for details.";
        }
        finally
        {
            // Only the newest reload clears the busy flag and resets the header checkbox; stale
            // ones would otherwise end the spinner too early.
            if (version == _reloadVersion)
            {
                IsBusy = false;
                _suppressAllChecked = true;
                AllChecked = false;
                _suppressAllChecked = false;
                RaiseListState();
            }
        }
    }

    private void RaiseListState()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(IsProjectEmpty));
        OnPropertyChanged(nameof(NoMatches));
        OnPropertyChanged(nameof(PageCount));
        OnPropertyChanged(nameof(PageLabel));
        OnPropertyChanged(nameof(CanPrev));
        OnPropertyChanged(nameof(CanNext));
        RaiseCheckState();
    }

    private void RaiseCheckState()
    {
        OnPropertyChanged(nameof(CheckedCount));
        OnPropertyChanged(nameof(HasChecked));
    }

    /// <summary>
    /// Each change restarts the delay, so a reload runs only once typing pauses.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        _searchDelay.Stop();
        _searchDelay.Start();
    }

    /// <summary>
    /// A filter change reloads at once and returns to the first page.
    /// </summary>
    partial void OnStatusFilterChanged(StatusFilterOption value) => _ = ReloadAsync(resetPage: true);

    [RelayCommand]
    private Task PrevPage()
    {
        if (!CanPrev)
        {
            return Task.CompletedTask;
        }

        // The index changes before the reload so the query uses the new offset; ReloadAsync
        // without a reset keeps it.
        PageIndex--;
        return ReloadAsync();
    }

    [RelayCommand]
    private Task NextPage()
    {
        if (!CanNext)
        {
            return Task.CompletedTask;
        }

        PageIndex++;
        return ReloadAsync();
    }

    [RelayCommand]
    private Task Import() => _navigator.NavigateToAsync(PageKey.Import);

    [RelayCommand]
    private Task MatchPhotos() => _navigator.NavigateToAsync(PageKey.Photos);

    /// <summary>
    /// Passes ProjectsViewModel.OpenCreateForm as the navigation parameter.
    /// </summary>
    [RelayCommand]
    private Task OpenProjects() => _navigator.NavigateToAsync(PageKey.Projects, ProjectsViewModel.OpenCreateForm);

    // ─── editor ─────────────────────────────────────────────────────────────

    partial void OnSelectedChanged(RecordRowViewModel? value) => LoadEditor(value);

    /// <summary>
    /// Rebuilds the editor from the row's loaded data: name, status, resolved photo path and one
    /// editor per project field.
    /// </summary>
    private void LoadEditor(RecordRowViewModel? row)
    {
        EditFields.Clear();
        EditError = null;
        OnPropertyChanged(nameof(HasSelection));

        if (row is null || SelectedProject is null)
        {
            // Only the photo path is cleared; EditName and EditStatus keep their last values while
            // nothing is selected.
            EditPhotoPath = null;
            return;
        }

        EditName = row.Row.DisplayName ?? "";
        EditStatus = StatusOptions.First(s => s.Value == row.Row.PrintStatus);
        EditPhotoPath = _photos.ResolvePath(SelectedProject.Id, row.Row.PhotoPath);

        foreach (var field in _fields)
        {
            // A field missing from the row starts with a null value.
            EditFields.Add(new FieldEditViewModel(
                field, row.Row.Fields.TryGetValue(field.Key, out var value) ? value : null));
        }
    }

    partial void OnEditPhotoPathChanged(string? value) => OnPropertyChanged(nameof(HasEditPhoto));

    [RelayCommand]
    private async Task SaveRecordAsync()
    {
        var row = Selected;
        if (row is null)
        {
            return;
        }

        EditError = null;
        try
        {
            // Only edited fields are sent, keyed by field key.
            var changes = EditFields.Where(f => f.IsChanged).ToDictionary(f => f.Key, f => f.Value);
            await _records.UpdateAsync(row.Id, EditName, changes);

            var status = EditStatus;
            // Status is written by a separate call, and only when it differs from the loaded row.
            if (status is not null && status.Value != row.Row.PrintStatus)
            {
                await _records.SetStatusAsync([row.Id], status.Value);
            }

            _notify.Show("Record saved", row.ExternalId, NotificationKind.Success);
            // The reload keeps the selection, so the editor is refilled with the saved values.
            await ReloadAsync();
        }
        catch (ValidationException ex)
        {
            // Validation messages are shown as they are; other errors are logged and shown as a
            // generic message.
            EditError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving record failed");
            EditError = "The record could not be saved. Check the log file for details.";
        }
    }

    [RelayCommand]
    private void RevertRecord() => LoadEditor(Selected);

    [RelayCommand]
    private async Task ChoosePhotoAsync()
    {
        var row = Selected;
        if (row is null)
        {
            return;
        }

        var path = await _files.PickFileAsync("Choose a photo", "Photos", ["*.jpg", "*.jpeg", "*.png"]);
        // A null path means the picker was cancelled, so nothing changes.
        if (path is null)
        {
            return;
        }

        try
        {
            await _photos.AssignAsync(row.Id, path, true);
            _notify.Show("Photo updated", row.ExternalId, NotificationKind.Success);
            await ReloadAsync();
        }
        catch (ValidationException ex)
        {
            _notify.Show("Photo not accepted", ex.Message, NotificationKind.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Assigning photo failed");
            _notify.Show("Photo could not be saved", "Check the log file for details.", NotificationKind.Error);
        }
    }

    [RelayCommand]
    private async Task RemovePhotoAsync()
    {
        var row = Selected;
        if (row is null || EditPhotoPath is null)
        {
            return;
        }

        // Removal needs confirmation and runs only when the editor currently shows a photo.
        if (!await _dialogs.ConfirmAsync("Remove photo", $"Remove the photo from {row.ExternalId}?", "Remove", destructive: true))
        {
            return;
        }

        try
        {
            await _photos.ClearAsync(row.Id);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Removing photo failed");
            _notify.Show("Photo could not be removed", "Check the log file for details.", NotificationKind.Error);
        }
    }

    // ─── bulk actions ───────────────────────────────────────────────────────

    private IReadOnlyList<Guid> TargetIds()
        => HasChecked
            ? Rows.Where(r => r.IsChecked).Select(r => r.Id).ToList()
            : Selected is null ? [] : [Selected.Id];

    /// <summary>
    /// Acts only on the selected row and ignores any checked rows.
    /// </summary>
    [RelayCommand]
    private Task DeleteCurrentAsync() => Selected is null ? Task.CompletedTask : DeleteIdsAsync([Selected.Id]);

    /// <summary>
    /// TargetIds returns the checked rows, or the selected row alone when none are checked.
    /// </summary>
    [RelayCommand]
    private Task DeleteAsync() => DeleteIdsAsync(TargetIds());

    [RelayCommand]
    private Task PrintChecked()
    {
        var ids = TargetIds();
        // Navigates only when there is at least one target id.
        return ids.Count == 0 ? Task.CompletedTask : _navigator.NavigateToAsync(PageKey.Printing, new PrintArgs(RecordIds: ids));
    }

    [RelayCommand]
    private Task ExportChecked()
    {
        var ids = TargetIds();
        return ids.Count == 0 ? Task.CompletedTask : _navigator.NavigateToAsync(PageKey.Export, new ExportArgs(RecordIds: ids));
    }

    private async Task DeleteIdsAsync(IReadOnlyList<Guid> ids)
    {
        if (ids.Count == 0)
        {
            return;
        }

        // For example, one id gives "this record" and three give "3 records".
        var noun = ids.Count == 1 ? "this record" : $"{ids.Count} records";
        if (!await _dialogs.ConfirmAsync("Delete records", $"Delete {noun}? This cannot be undone.", "Delete", destructive: true))
        {
            return;
        }

        try
        {
            // The notification reports the count the service returns, not the number requested.
            var deleted = await _records.DeleteAsync(ids.ToList());
            _notify.Show($"{deleted:N0} record(s) deleted", null, NotificationKind.Success);
            // The selection is cleared first so the reload does not try to reselect a deleted
            // row's id.
            Selected = null;
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Deleting records failed");
            _notify.Show("Records could not be deleted", "Check the log file for details.", NotificationKind.Error);
        }
    }

    [RelayCommand]
    private async Task MarkAsync(RecordPrintStatus status)
    {
        var ids = TargetIds();
        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            await _records.SetStatusAsync(ids.ToList(), status);
            // The label for the status is lowercased, and the count comes from the requested ids.
            _notify.Show($"{ids.Count:N0} record(s) marked {RecordLabels.Status(status).ToLowerInvariant()}", null, NotificationKind.Success);
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Marking records failed");
            _notify.Show("Records could not be marked", "Check the log file for details.", NotificationKind.Error);
        }
    }

    /// <summary>
    /// Fixed status values exposed as properties, of the type MarkAsync takes as its parameter.
    /// </summary>
    public RecordPrintStatus PendingStatus => RecordPrintStatus.Pending;
    public RecordPrintStatus ReprintStatus => RecordPrintStatus.ReprintRequired;
    public RecordPrintStatus PrintedStatus => RecordPrintStatus.Printed;

    partial void OnAllCheckedChanged(bool value)
    {
        // Set during a reload, when the new rows are already unchecked.
        if (_suppressAllChecked)
        {
            return;
        }

        foreach (var row in Rows)
        {
            row.IsChecked = value;
        }
        // Each row change also refreshes through its own handler; this final call covers an empty
        // page.
        RaiseCheckState();
    }
}
