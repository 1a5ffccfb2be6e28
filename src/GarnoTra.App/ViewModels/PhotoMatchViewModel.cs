/*
 * Lets the user pick a photo folder and a file-name matching rule, then scans that folder on a
 * worker thread against the selected project's photo candidates and shows the matched, missing,
 * unmatched, ambiguous and invalid entries. FindAsync stores the full result in _result, and
 * ApplyAsync hands its matches to the photo service. Changing the folder, strategy, field,
 * recursive flag, the only-without-photo option or the project calls ClearResult. ClearResult
 * empties the lists and increments _scanVersion, so a scan that finishes afterwards is thrown
 * away. The copy-into-project option is read only when applying, so changing it keeps the current
 * result.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// Links a folder of photos to a project's records.
/// Scanning is read-only; nothing changes until the user reviews the match and applies it.
/// </summary>
public sealed partial class PhotoMatchViewModel : ProjectScopedPage
{
    /// <summary>
    /// Caps how many rows each list shows. The counts are read from _result, so with 800 matches
    /// the list shows 500 lines while MatchedCount and the button still say 800.
    /// </summary>
    public const int MaxListed = 500;

    private readonly IRecordService _records;
    private readonly IPhotoService _photos;
    private readonly IFilePickerService _files;
    private readonly INotificationService _notify;
    private readonly INavigator _navigator;
    private readonly ILogger<PhotoMatchViewModel> _logger;

    /// <summary>
    /// Holds the full, uncapped scan result that the counts, CanApply and ApplyAsync read. It is
    /// null until a scan succeeds and again after every ClearResult.
    /// </summary>
    private PhotoMatchResult? _result;
    // Raised by every ClearResult, so a scan that outlives a change of its inputs is dropped.
    private int _scanVersion;

    public PhotoMatchViewModel(
        IProjectService projects, ICurrentProject current,
        IRecordService records, IPhotoService photos, IFilePickerService files,
        INotificationService notify, INavigator navigator, ILogger<PhotoMatchViewModel> logger)
        : base(projects, current)
    {
        _records = records;
        _photos = photos;
        _files = files;
        _notify = notify;
        _navigator = navigator;
        _logger = logger;
        // Assigning the backing field directly skips OnStrategyChanged. Strategy must be non-null
        // before IsByField reads it, and the first option is ByRecordId.
        _strategy = Strategies[0];
    }

    public override string Title => "Match photos";
    public override string Subtitle => "Link a folder of photos to records by file name";

    /// <summary>The ways a photo file name can be linked to a record.</summary>
    public IReadOnlyList<StrategyOption> Strategies { get; } =
    [
        new(PhotoMatchStrategy.ByRecordId,   "File name = record ID",
            "EMP001.jpg is used for the record with ID EMP001."),
        new(PhotoMatchStrategy.ByPhotoColumn, "File name from the photo column",
            "Uses the photo file name imported from your spreadsheet."),
        new(PhotoMatchStrategy.ByField,      "File name = another field",
            "For example RollNo: R-17.jpg is used for the record whose RollNo is R-17."),
    ];

    public ObservableCollection<FieldOption> Fields { get; } = [];

    [ObservableProperty]
    private string? _folder;

    [ObservableProperty]
    private StrategyOption _strategy = null!;

    [ObservableProperty]
    private FieldOption? _field;

    [ObservableProperty]
    private bool _recursive;

    [ObservableProperty]
    private bool _onlyWithoutPhoto = true;

    [ObservableProperty]
    private bool _copyIntoProject = true;

    [ObservableProperty]
    private string? _message;

    public ObservableCollection<MatchLine> Matched { get; } = [];
    public ObservableCollection<string> Missing { get; } = [];
    public ObservableCollection<string> Unmatched { get; } = [];
    public ObservableCollection<MatchLine> Ambiguous { get; } = [];
    public ObservableCollection<MatchLine> Invalid { get; } = [];

    [ObservableProperty]
    private bool _hasResult;

    public bool IsByField => Strategy.Value == PhotoMatchStrategy.ByField;
    /// <summary>
    /// The ByField strategy also needs a field chosen, because its key is passed to the matcher.
    /// </summary>
    public bool CanFind => HasProject && !string.IsNullOrEmpty(Folder) && (!IsByField || Field is not null);

    public int MatchedCount => _result?.Matches.Count ?? 0;
    public int MissingCount => _result?.Missing.Count ?? 0;
    public int UnmatchedCount => _result?.UnmatchedFiles.Count ?? 0;
    public int AmbiguousCount => _result?.Ambiguous.Count ?? 0;
    public int InvalidCount => _result?.Invalid.Count ?? 0;

    public bool CanApply => MatchedCount > 0;
    /// <summary>
    /// Gives "Assign 1 photo" for one match, and for 1200 matches "Assign 1,200 photos" in a
    /// culture that groups digits with commas.
    /// </summary>
    public string ApplyText => $"Assign {MatchedCount:N0} photo{(MatchedCount == 1 ? "" : "s")}";

    private void RaiseInputs()
    {
        OnPropertyChanged(nameof(IsByField));
        OnPropertyChanged(nameof(CanFind));
    }

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // A project chosen on another page arrives here, not through OnSelectedProjectChanged.
        var previous = SelectedProject?.Id;
        await LoadProjectsAsync();
        // When the project is unchanged, only the field list is reloaded. That sets Field to null,
        // and if a field had been selected, OnFieldChanged clears any shown result.
        if (SelectedProject?.Id != previous)
            await OnProjectChangedAsync();
        else
            await LoadFieldsAsync();
    }

    protected override async Task OnProjectChangedAsync()
    {
        ClearResult();
        await LoadFieldsAsync();
        RaiseInputs();
    }

    private async Task LoadFieldsAsync()
    {
        // Fields are reloaded for every project, and the old selection is dropped because its key
        // may not exist in the new one.
        Fields.Clear();
        Field = null;
        if (SelectedProject is null) return;
        foreach (var f in await _records.GetFieldsAsync(SelectedProject.Id))
            Fields.Add(new FieldOption(f.Key, f.DisplayName));
    }

    [RelayCommand]
    private async Task ChooseFolderAsync()
    {
        var folder = await _files.PickFolderAsync("Choose the folder that contains the photos");
        if (folder is not null) Folder = folder;
    }

    [RelayCommand]
    public async Task FindAsync()
    {
        if (!CanFind || SelectedProject is null || Folder is null) return;
        Message = null;
        IsBusy = true;
        // The version is captured before any await, so a ClearResult during the scan can be
        // detected at the check below.
        var version = _scanVersion;
        try
        {
            var candidates = await _records.GetPhotoCandidatesAsync(SelectedProject.Id, OnlyWithoutPhoto);
            // Inputs are copied into locals so the worker thread uses the values in force when the
            // scan started and never reads bound properties.
            var folder = Folder;
            var recursive = Recursive;
            var strategy = Strategy.Value;
            var key = Field?.Key;
            var result = await Task.Run(() => PhotoMatcher.Match(
                candidates, PhotoMatcher.ScanFolder(folder, recursive),
                strategy, key));
            // The version differs if the inputs or the project changed while scanning. In that
            // case the stale result is discarded without touching the lists.
            if (version != _scanVersion) return;
            _result = result;
            Fill(Matched, result.Matches.Select(m => new MatchLine(m.ExternalId, Path.GetFileName(m.FilePath))));
            Fill(Missing, result.Missing.Select(m => m.ExternalId));
            Fill(Unmatched, result.UnmatchedFiles.Select(f => Path.GetFileName(f)));
            Fill(Ambiguous, result.Ambiguous.Select(a =>
                new MatchLine(a.ExternalId, string.Join(", ", a.FilePaths.Select(Path.GetFileName)))));
            Fill(Invalid, result.Invalid.Select(i =>
                new MatchLine(Path.GetFileName(i.FilePath), i.Reason)));
            HasResult = true;
            // HasResult is still set here, so the empty lists appear together with this
            // explanation.
            if (candidates.Count == 0)
                Message = OnlyWithoutPhoto ? "Every record in this project already has a photo." : "This project has no records yet.";
        }
        catch (DirectoryNotFoundException)
        {
            Message = "The folder no longer exists. Choose it again.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Photo matching failed");
            Message = "The folder could not be read. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
            // This runs after success and after failure alike, so the counts and the apply button
            // always reflect whatever _result now holds.
            RaiseCounts();
        }
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        // Nothing is applied without a stored scan that has at least one match.
        if (_result is null || SelectedProject is null || _result.Matches.Count == 0) return;
        IsBusy = true;
        try
        {
            var result = await _photos.ApplyMatchesAsync(SelectedProject.Id, _result.Matches, CopyIntoProject);
            // When some photos fail, only the first three error messages go into the notification.
            if (result.Failed == 0)
                _notify.Show("Photos assigned", $"{result.Assigned:N0} record(s) updated", NotificationKind.Success);
            else
                _notify.Show($"{result.Assigned:N0} assigned, {result.Failed:N0} failed",
                    string.Join("\n", result.Errors.Take(3)), NotificationKind.Warning);

            // Clearing the result makes ApplyAsync return early until a new scan is run, so the
            // same matches are not applied twice. Message is set afterwards because ClearResult
            // does not reset it.
            ClearResult();
            Message = $"{result.Assigned:N0} photo(s) assigned." +
                      (OnlyWithoutPhoto ? " Run again to check the remaining records." : "");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Applying photo matches failed");
            _notify.Show("Photos could not be assigned", "Check the log file for details.",
                NotificationKind.Error);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task ViewRecords() => _navigator.NavigateToAsync(PageKey.Records);

    private void ClearResult()
    {
        // Invalidates any scan still running, which FindAsync checks before storing its result.
        _scanVersion++;
        _result = null;
        HasResult = false;
        Matched.Clear();
        Missing.Clear();
        Unmatched.Clear();
        Ambiguous.Clear();
        Invalid.Clear();
        RaiseCounts();
    }

    private void RaiseCounts()
    {
        // These computed properties read _result, not observable state, so they are raised by hand
        // whenever _result changes.
        foreach (var name in new[] { nameof(MatchedCount), nameof(MissingCount), nameof(UnmatchedCount),
                                     nameof(AmbiguousCount), nameof(InvalidCount), nameof(CanApply), nameof(ApplyText) })
            OnPropertyChanged(name);
    }

    private static void Fill<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        // Takes at most MaxListed items. The target is cleared first, so a list from an earlier
        // scan never mixes with the new one.
        foreach (var item in items.Take(MaxListed)) target.Add(item);
    }

    /// <summary>
    /// The folder, strategy and field all feed CanFind or IsByField, so these three handlers also
    /// raise the input properties.
    /// </summary>
    partial void OnFolderChanged(string? value)
    {
        ClearResult();
        RaiseInputs();
    }

    partial void OnStrategyChanged(StrategyOption value)
    {
        ClearResult();
        RaiseInputs();
    }

    partial void OnFieldChanged(FieldOption? value)
    {
        ClearResult();
        RaiseInputs();
    }

    /// <summary>
    /// Recursive and OnlyWithoutPhoto change what a scan would find but not whether one can start,
    /// so they only clear the result.
    /// </summary>
    partial void OnRecursiveChanged(bool value) => ClearResult();
    partial void OnOnlyWithoutPhotoChanged(bool value) => ClearResult();
}
