using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Services;
using GarnoTra.Import;

namespace GarnoTra.App.ViewModels;

/// <summary>
///     Imports people from a spreadsheet — the whole flow on one page, step by step
///     (<see cref="ImportStep" />).
/// </summary>
/// <remarks>
///     <para>
///         The heavy lifting is all in the Core/Import libraries: reading the file,
///         deciding which row is the header, deciding what each column means, and
///         checking every row. This class just drives the screens.
///     </para>
///     <para>
///         The source is opened when the file is chosen and used until the user
///         finishes, goes back to the first screen, or leaves. The mapping is checked
///         before any row is.
///     </para>
/// </remarks>
public sealed partial class ImportViewModel : ProjectScopedPage, IDisposable
{
    /// <summary>How many sheet rows to show when previewing a header, or a column layout.</summary>
    public const int PreviewRowCount = 30;

    /// <summary>How many problem rows are shown on the review screen.</summary>
    public const int MaxIssuesShown = 500;

    private readonly IFilePickerService _files;

    private readonly IImportService _import;
    private readonly INavigator _navigator;
    private readonly INotificationService _notify;
    private readonly ILogger<ImportViewModel> _logger;
    private readonly IRecordService _records;

    private ITabularSource? _source;
    private ImportPlan? _plan;
    private IReadOnlyList<IReadOnlyList<string>> _preview = Array.Empty<IReadOnlyList<string>>();

    public ImportViewModel(
        IProjectService projects,
        ICurrentProject current,
        IRecordService records,
        IImportService import,
        IFilePickerService files,
        INotificationService notify,
        INavigator navigator,
        ILogger<ImportViewModel> logger)
        : base(projects, current)
    {
        _records = records;
        _import = import;
        _files = files;
        _notify = notify;
        _navigator = navigator;
        _logger = logger;

        _duplicates = DuplicateOptions[0];
        _selectedDateOrder = DateOrderOptions[0];

        // Keep the Has… flags in step with their collections.
        MappingErrors.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasMappingErrors));
        Issues.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasIssues));
        Sheets.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasManySheets));
    }

    public override string Title => "Import records";
    public override string Subtitle => "Bring people in from an Excel (.xlsx) or CSV file";

    /// <summary>The types a field can be, for the per-column dropdown.</summary>
    public IReadOnlyList<FieldTypeOption> FieldTypes { get; } = new[]
    {
        new FieldTypeOption(CustomFieldType.Text, "Text"),
        new FieldTypeOption(CustomFieldType.Number, "Number"),
        new FieldTypeOption(CustomFieldType.Date, "Date"),
        new FieldTypeOption(CustomFieldType.Photo, "Photo file name")
    };

    /// <summary>What to do with rows whose ID already exists in this project.</summary>
    public IReadOnlyList<DuplicateOption> DuplicateOptions { get; } =
    [
        new(DuplicatePolicy.Skip, "Skip them (keep existing records)"),
        new(DuplicatePolicy.Update, "Update existing records with the new values"),
        new(DuplicatePolicy.Reject, "Report them as errors")
    ];

    /// <summary>Day-first or month-first, for dates stored as text.</summary>
    public IReadOnlyList<DateOrderOption> DateOrderOptions { get; } =
    [
        new(DateOrder.DayFirst, "Day first — 03/04/2026 is 3 April"),
        new(DateOrder.MonthFirst, "Month first — 03/04/2026 is 4 March")
    ];

    /// <summary>Sheets in the chosen file, in workbook order.</summary>
    public ObservableCollection<SheetInfo> Sheets { get; } = [];

    /// <summary>The first rows of the chosen sheet.</summary>
    public ObservableCollection<PreviewRow> PreviewRows { get; } = [];

    /// <summary>One row per column of the chosen header row, for the mapping screen.</summary>
    public ObservableCollection<MappingColumnViewModel> Columns { get; } = [];

    /// <summary>Columns that can be the ID column — every column of the layout.</summary>
    public ObservableCollection<ColumnOption> IdOptions { get; } = [];

    /// <summary>Columns that can be the name or photo column — every column, plus "(none)".</summary>
    public ObservableCollection<ColumnOption> OptionalOptions { get; } = [];

    /// <summary>Problems found while validating the mapping itself — shown above the rows.</summary>
    public ObservableCollection<string> MappingErrors { get; } = [];

    /// <summary>Problem rows found during the dry run, for the review grid.</summary>
    public ObservableCollection<IssueItem> Issues { get; } = [];

    public bool IsFileStep => Step == ImportStep.File;
    public bool IsSheetStep => Step == ImportStep.Sheet;
    public bool IsMappingStep => Step == ImportStep.Mapping;
    public bool IsReviewStep => Step == ImportStep.Review;
    public bool IsDoneStep => Step == ImportStep.Done;
    public bool HasManySheets => Sheets.Count > 1;
    public bool HasMappingErrors => MappingErrors.Count > 0;
    public bool HasIssues => Issues.Count > 0;

    /// <summary>1-based, for the step indicator.</summary>
    public int StepNumber => (int)Step + 1;

    /// <summary>File name for the heading, without the folder.</summary>
    public string FileName => FilePath is null ? "" : Path.GetFileName(FilePath);

    public int RowsRead => _plan?.RowsRead ?? 0;
    public int NewCount => _plan?.NewCount ?? 0;
    public int UpdateCount => _plan?.UpdateCount ?? 0;
    public int SkippedCount => _plan?.SkippedExisting ?? 0;
    public int RejectedCount => _plan?.RejectedRows ?? 0;
    public int BlankCount => _plan?.BlankRows ?? 0;
    public int ToWriteCount => _plan?.Rows.Count ?? 0;
    public bool CanImport => ToWriteCount > 0;

    public string IssuesTitle => _plan is null
        ? ""
        : _plan.Issues.Count <= MaxIssuesShown
            ? $"Problems ({_plan.Issues.Count:N0})"
            : $"Problems (first {MaxIssuesShown:N0} of {_plan.Issues.Count:N0})";

    public string ImportButtonText => $"Import {ToWriteCount:N0} record{(ToWriteCount == 1 ? "" : "s")}";

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // A project chosen on another page arrives here, not through OnSelectedProjectChanged.
        var previous = SelectedProject?.Id;
        await LoadProjectsAsync();
        if (SelectedProject?.Id != previous)
        {
            await OnProjectChangedAsync();
        }

        if (Step == ImportStep.Done)
        {
            // Coming back to import again after finishing.
            Reset();
        }
    }

    protected override Task OnProjectChangedAsync()
    {
        // The duplicate check reads the selected project's IDs, so a file
        // is only useful against the project it was chosen under.
        if (Step != ImportStep.File)
        {
            Reset();
        }

        return Task.CompletedTask;
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFileStep), nameof(IsSheetStep), nameof(IsMappingStep),
        nameof(IsReviewStep), nameof(IsDoneStep), nameof(StepNumber))]
    private ImportStep _step = ImportStep.File;

    /// <summary>The chosen file, for the heading (the short name is derived from it).</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(FileName))]
    private string? _filePath;

    [ObservableProperty] private string? _fileError;

    /// <summary>The chosen sheet, once one has been picked.</summary>
    [ObservableProperty] private SheetInfo? _selectedSheet;

    /// <summary>The previewed row the sheet's headings are in (the user can override the guess).</summary>
    [ObservableProperty] private PreviewRow? _headerRow;

    /// <summary>The ID column (for the mapping screen).</summary>
    [ObservableProperty] private ColumnOption? _idColumn;

    /// <summary>The name column, or "(none)" (for the mapping screen).</summary>
    [ObservableProperty] private ColumnOption? _nameColumn;

    /// <summary>The photo column, or "(none)" (for the mapping screen).</summary>
    [ObservableProperty] private ColumnOption? _photoColumn;

    [ObservableProperty] private DuplicateOption _duplicates;

    [ObservableProperty] private DateOrderOption _selectedDateOrder;

    [ObservableProperty] private string _busyText = "";

    /// <summary>Result of the finished import.</summary>
    [ObservableProperty] private ImportResult? _result;

    partial void OnSelectedSheetChanged(SheetInfo? value)
    {
        if (value is not null && Step == ImportStep.Sheet)
        {
            _ = LoadPreviewSafeAsync();
        }
    }

    partial void OnIdColumnChanged(ColumnOption? oldValue, ColumnOption? newValue)
    {
        if (oldValue is not null)
        {
            var previous = Columns.FirstOrDefault(c => c.Index == oldValue.Index);
            if (previous is not null)
            {
                previous.Required = false;
            }
        }

        if (newValue is not null)
        {
            var column = Columns.FirstOrDefault(c => c.Index == newValue.Index);
            if (column is not null)
            {
                column.Include = true;
                column.Required = true;
            }
        }
    }

    partial void OnPhotoColumnChanged(ColumnOption? value)
    {
        // Only a pick made on the mapping screen; the guess has already typed its column.
        var column = Step == ImportStep.Mapping ? Columns.FirstOrDefault(c => c.Index == value?.Index) : null;
        if (column is not null)
        {
            column.Include = true;
            column.Type = FieldTypes.First(t => t.Value == CustomFieldType.Photo);
        }
    }

    /// <summary>Pick the file to import from.</summary>
    [RelayCommand]
    private async Task ChooseFileAsync()
    {
        var path = await _files.PickFileAsync(
            "Choose an Excel or CSV file",
            "Spreadsheets",
            ["*.xlsx", "*.xlsm", "*.csv", "*.txt"]);
        if (path is not null)
        {
            await OpenFileAsync(path);
        }
    }

    /// <summary>Opens a chosen file. Also the entry point for dropping one on the window.</summary>
    public async Task OpenFileAsync(string path)
    {
        if (SelectedProject is null)
        {
            FileError = "Choose a project first.";
            return;
        }

        FileError = null;
        CloseSource();

        await RunBusyAsync("Opening file…", async () =>
        {
            try
            {
                // Opening reads the whole file; keep it off the UI thread,
                // then move back to the UI to publish the result.
                var (source, sheets) = await Task.Run(() =>
                {
                    ITabularSource opened = TabularSource.Open(path);
                    return (opened, opened.Sheets.ToList());
                });

                _source = source;
                FilePath = path;
                Sheets.Clear();
                foreach (var sheet in sheets)
                {
                    Sheets.Add(sheet);
                }

                if (Sheets.Count == 0)
                {
                    FileError = "This file has no visible worksheets.";
                    CloseSource();
                    return;
                }

                SelectedSheet = Sheets.FirstOrDefault(s => s.RowCount > 0) ?? Sheets[0];
                Step = ImportStep.Sheet;
                await LoadPreviewAsync();
            }
            catch (ImportFileException ex)
            {
                // Say what's wrong with the file, not something generic.
                FileError = ex.Message;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Opening import file failed");
                FileError = "The file could not be read. It may be open in another program or damaged.";
            }
        });
    }

    /// <summary>Reads the first rows of the chosen sheet and guesses the header row.</summary>
    private async Task LoadPreviewAsync()
    {
        if (_source is null || SelectedSheet is null)
        {
            return;
        }

        var sheet = SelectedSheet.Name;
        var src = _source;
        var preview = await Task.Run(() => TabularSource.Preview(src, sheet, PreviewRowCount));
        // A sheet or file chosen while this one was read wins; its own preview follows.
        if (src != _source || sheet != SelectedSheet?.Name)
        {
            return;
        }

        _preview = preview;

        PreviewRows.Clear();
        for (var i = 0; i < _preview.Count; i++)
        {
            PreviewRows.Add(new PreviewRow(i + 1, _preview[i]));
        }

        var suggested = ColumnDetection.SuggestHeaderRow(_preview);
        HeaderRow = PreviewRows.Count > suggested ? PreviewRows[suggested] : PreviewRows.FirstOrDefault();
    }

    /// <summary>A preview started by picking another sheet; a failure is shown, not lost.</summary>
    private async Task LoadPreviewSafeAsync()
    {
        try
        {
            await LoadPreviewAsync();
        }
        catch (ImportFileException ex)
        {
            FileError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Reading the sheet preview failed");
            FileError = "The sheet could not be read. It may be damaged.";
        }
    }

    /// <summary>Guesses what each column means and moves to the mapping screen.</summary>
    [RelayCommand]
    private async Task ContinueToMappingAsync()
    {
        if (HeaderRow is null || _preview.Count == 0)
        {
            FileError = "This sheet is empty.";
            return;
        }

        var headerIndex = HeaderRow.RowNumber - 1;
        var cols = ColumnDetection.DetectColumns(_preview, headerIndex);
        if (cols.Count == 0)
        {
            FileError = "No columns were found in the chosen header row.";
            return;
        }

        // The project's existing fields, so matching columns keep their types.
        var fields = await _records.GetFieldsAsync(SelectedProject!.Id);
        var known = fields.ToDictionary(f => f.Key, f => f.Type, StringComparer.OrdinalIgnoreCase);

        var (id, name, photo, suggestions) = ColumnDetection.Suggest(cols, known);

        Columns.Clear();
        IdOptions.Clear();
        OptionalOptions.Clear();
        OptionalOptions.Add(new ColumnOption(-1, "(none)"));
        foreach (var column in cols)
        {
            var row = new MappingColumnViewModel(column, suggestions.First(m => m.Index == column.Index),
                FieldTypes);
            row.PropertyChanged += (_, _) => MappingErrors.Clear();
            Columns.Add(row);

            var option = new ColumnOption(column.Index, $"{row.ColumnLetter} — {column.Header}");
            IdOptions.Add(option);
            OptionalOptions.Add(option);
        }

        IdColumn = id is { } i ? IdOptions.First(o => o.Index == i) : null;
        NameColumn = OptionalOptions.FirstOrDefault(o => o.Index == (name ?? -1));
        PhotoColumn = OptionalOptions.FirstOrDefault(o => o.Index == (photo ?? -1));
        MappingErrors.Clear();
        FileError = null;
        Step = ImportStep.Mapping;
    }

    /// <summary>
    ///     Checks the mapping screen and builds the mapping the pipeline uses, or shows
    ///     the problems and returns null.
    /// </summary>
    public ImportMapping? BuildMapping()
    {
        MappingErrors.Clear();
        if (IdColumn is null)
        {
            MappingErrors.Add("Choose the column that holds each person's unique ID.");
        }

        // Every role the user picked must also be ticked to be read, or the import
        // would end with that role missing its data.
        int?[] roles = [IdColumn?.Index, NameColumn?.Index, PhotoColumn?.Index];
        foreach (var role in roles.Where(r => r is >= 0))
        {
            var column = Columns.FirstOrDefault(c => c.Index == role);
            if (column is not null)
            {
                column.Include = true;
            }
        }

        if (MappingErrors.Count > 0)
        {
            return null;
        }

        var mapping = new ImportMapping
        {
            HeaderRowIndex = HeaderRow!.RowNumber - 1,
            IdColumn = IdColumn!.Index,
            NameColumn = NameColumn is { Index: >= 0 } name ? name.Index : null,
            PhotoColumn = PhotoColumn is { Index: >= 0 } photo ? photo.Index : null,
            Columns = Columns
                .Where(c => c.Include)
                .Select(c => new ColumnMapping(
                    c.Index,
                    c.Header,
                    (c.FieldKey ?? "").Trim(),
                    c.Type!.Value,
                    c.Required))
                .ToList(),
            Duplicates = Duplicates!.Value,
            DateOrder = SelectedDateOrder!.Value
        };

        foreach (var problem in ImportValidator.ValidateMapping(mapping))
        {
            MappingErrors.Add(problem);
        }

        return MappingErrors.Count == 0 ? mapping : null;
    }

    /// <summary>Checks the mapping screen and, if it is good, checks every row.</summary>
    [RelayCommand]
    private async Task ValidateAsync()
    {
        var mapping = BuildMapping();
        if (mapping is null || _source is null || SelectedSheet is null || SelectedProject is null)
        {
            return;
        }

        await RunBusyAsync("Checking every row…", async () =>
        {
            try
            {
                // One read of the project's IDs replaces a lookup for every row.
                IReadOnlySet<string> existing =
                    await _records.GetExternalIdsAsync(SelectedProject.Id);

                var src = _source;
                var sheet = SelectedSheet.Name;
                var header = mapping.HeaderRowIndex;
                var plan = await Task.Run(() => ImportValidator.Validate(
                    src.ReadRows(sheet).Skip(header + 1),
                    firstDataRowNumber: header + 2,
                    mapping,
                    existing));

                _plan = plan;
                Issues.Clear();
                foreach (var issue in plan.Issues.OrderBy(i => i.SourceRow).Take(MaxIssuesShown))
                {
                    Issues.Add(new IssueItem(
                        Row: $"Row {issue.SourceRow}",
                        Column: issue.Column ?? "",
                        IsError: issue.Severity == IssueSeverity.Error,
                        Message: issue.Message));
                }

                RaisePlanProperties();
                Step = ImportStep.Review;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Import validation failed");
                MappingErrors.Add("The file could not be checked. It may have changed or been moved — choose it again.");
            }
        });
    }

    private void RaisePlanProperties()
    {
        foreach (var name in new[]
                 {
                     nameof(RowsRead), nameof(NewCount), nameof(UpdateCount), nameof(SkippedCount),
                     nameof(RejectedCount), nameof(BlankCount), nameof(ToWriteCount), nameof(CanImport),
                     nameof(IssuesTitle), nameof(HasIssues), nameof(ImportButtonText)
                 })
        {
            OnPropertyChanged(name);
        }
    }

    /// <summary>Writes the valid rows to the selected project.</summary>
    [RelayCommand]
    private async Task ImportNowAsync()
    {
        if (_plan is null || SelectedProject is null || !CanImport)
        {
            return;
        }

        await RunBusyAsync($"Importing {ToWriteCount:N0} records…", async () =>
        {
            try
            {
                Result = await _import.CommitAsync(SelectedProject.Id, FileName, SelectedSheet?.Name, _plan);
                _notify.Show(
                    "Import complete",
                    $"{Result.Inserted:N0} added, {Result.Updated:N0} updated",
                    NotificationKind.Success);
                CloseSource();
                Step = ImportStep.Done;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Import commit failed");
                _notify.Show(
                    "Import failed",
                    "Nothing was saved. Check the log file for details.",
                    NotificationKind.Error);
            }
        });
    }

    /// <summary>Steps backwards one screen, clearing that screen's problems.</summary>
    [RelayCommand]
    private void Back()
    {
        MappingErrors.Clear();
        FileError = null;
        Step = Step switch
        {
            ImportStep.Sheet => ImportStep.File,
            ImportStep.Mapping => ImportStep.Sheet,
            ImportStep.Review => ImportStep.Mapping,
            _ => Step
        };

        if (Step == ImportStep.File)
        {
            CloseSource();
        }
    }

    /// <summary>Throw away the file and begin again from the "choose a file" screen.</summary>
    [RelayCommand]
    private void StartOver() => Reset();

    [RelayCommand]
    private Task ViewRecords() => _navigator.NavigateToAsync(PageKey.Records);

    [RelayCommand]
    private Task MatchPhotos() => _navigator.NavigateToAsync(PageKey.Photos);

    private void Reset()
    {
        CloseSource();
        _plan = null;
        _preview = Array.Empty<IReadOnlyList<string>>();
        FilePath = null;
        FileError = null;
        Result = null;
        Sheets.Clear();
        PreviewRows.Clear();
        Columns.Clear();
        Issues.Clear();
        MappingErrors.Clear();
        HeaderRow = null;
        Step = ImportStep.File;
        RaisePlanProperties();
    }

    private async Task RunBusyAsync(string text, Func<Task> work)
    {
        BusyText = text;
        IsBusy = true;
        try
        {
            await work();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void CloseSource()
    {
        _source?.Dispose();
        _source = null;
    }

    /// <summary>
    ///     Closes the open file, so it is never left open when the page goes away
    ///     (on Windows an open workbook cannot be renamed or deleted).
    /// </summary>
    public void Dispose() => CloseSource();
}
