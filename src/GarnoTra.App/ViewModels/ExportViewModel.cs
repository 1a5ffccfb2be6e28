/*
 * Backs an export page: it loads the current project's templates, record field keys and record
 * scopes, keeps a record count and a plain summary up to date as options change, then hands an
 * ExportRequest to the export service and shows progress, the result and any warnings. LoadAsync
 * fills the collections and picks the selections. The generated change hooks then call
 * RaiseSummary, which refreshes the derived text and the export command's enabled state. Record
 * counts carry a version number, so a slow earlier count cannot overwrite a later one. While an
 * export runs, its CancellationTokenSource is held in _cts so that Cancel and CanLeaveAsync can
 * stop it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;

namespace GarnoTra.App.ViewModels;

/// <summary>Turns the saved records into shareable files.</summary>
public sealed partial class ExportViewModel : ProjectScopedPage
{
    private readonly ITemplateService _templates;
    private readonly IRecordService _records;
    private readonly IExportService _export;
    private readonly IFilePickerService _files;
    private readonly ISystemShell _shell;
    private readonly IDialogService _dialogs;
    private readonly INotificationService _notify;
    private readonly AppPaths _paths;
    private readonly ILogger<ExportViewModel> _logger;
    private readonly ILicenseService _license;

    /// <summary>
    /// Template id passed in by navigation; LoadAsync prefers it when choosing SelectedTemplate. It
    /// is cleared when the project changes.
    /// </summary>
    private Guid? _wantedTemplate;
    /// <summary>
    /// Record ids passed in by navigation, or null when none or an empty list was given. While it
    /// is null, the "Selected records" scope is not offered.
    /// </summary>
    private IReadOnlyList<Guid>? _selectedIds;
    /// <summary>
    /// Set only for the duration of ExportAsync, so Cancel and CanLeaveAsync have nothing to cancel
    /// while no export runs.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Incremented at the start of every count; a finished count is applied only if its number
    /// still matches.
    /// </summary>
    private int _countVersion;
    /// <summary>
    /// The default folder most recently assigned, so LoadAsync can tell its own default apart from
    /// a folder the user picked.
    /// </summary>
    private string? _defaultFolder;

    public ExportViewModel(
        IProjectService projects,
        ICurrentProject current,
        ITemplateService templates,
        IRecordService records,
        IExportService export,
        IFilePickerService files,
        ISystemShell shell,
        IDialogService dialogs,
        INotificationService notify,
        AppPaths paths,
        ILicenseService license,
        ILogger<ExportViewModel> logger)
        : base(projects, current)
    {
        _templates = templates;
        _records = records;
        _export = export;
        _files = files;
        _shell = shell;
        _dialogs = dialogs;
        _notify = notify;
        _paths = paths;
        _logger = logger;
        _license = license;

        // The first entries become the starting choices: 300 DPI, one card per page, A4. These
        // three are never null, so BuildSheetOptions, IsSheet and Summary read .Value without null
        // checks.
        _selectedDpi = DpiOptions[0];
        _selectedLayout = Layouts[0];
        _selectedPaper = Papers[0];
    }

    public override string Title => "Export";
    public override string Subtitle => "Save cards as PNG images or a print-ready PDF";

    public ObservableCollection<TemplateSummary> Templates { get; } = new();
    public ObservableCollection<Option<RecordScope>> Scopes { get; } = new();
    public ObservableCollection<Option<ExportSides>> SideOptions { get; } = new();
    public ObservableCollection<string> FieldKeys { get; } = new();

    public IReadOnlyList<Option<int>> DpiOptions { get; } = new[]
    {
        new Option<int>(300, "300 DPI — Zebra ZC300 and most card printers"),
        new Option<int>(600, "600 DPI — high-resolution printers"),
    };

    public IReadOnlyList<Option<PdfLayout>> Layouts { get; } = new[]
    {
        new Option<PdfLayout>(PdfLayout.CardPerPage, "One card per page (card-sized pages)"),
        new Option<PdfLayout>(PdfLayout.Sheets, "Several cards per sheet, with cut marks"),
    };

    public IReadOnlyList<Option<PaperKind>> Papers { get; } = new[]
    {
        new Option<PaperKind>(PaperKind.A4, "A4 (210 × 297 mm)"),
        new Option<PaperKind>(PaperKind.Letter, "Letter (8.5 × 11 in)"),
    };

    [ObservableProperty]
    private TemplateSummary? _selectedTemplate;

    [ObservableProperty]
    private Option<RecordScope>? _selectedScope;

    [ObservableProperty]
    private Option<ExportSides>? _selectedSides;

    [ObservableProperty]
    private Option<int> _selectedDpi;

    [ObservableProperty]
    private Option<PdfLayout> _selectedLayout;

    [ObservableProperty]
    private Option<PaperKind> _selectedPaper;

    [ObservableProperty]
    private bool _isPdf = true;

    [ObservableProperty]
    private bool _cropMarks = true;

    [ObservableProperty]
    private bool _mirrorBacks = true;

    [ObservableProperty]
    private string _fileNamePattern = "{{ID}}";

    [ObservableProperty]
    private string _pdfFileName = "";

    [ObservableProperty]
    private string _outputFolder = "";

    [ObservableProperty]
    private int _recordCount;

    [ObservableProperty]
    private bool _hasLoaded;

    [ObservableProperty]
    private bool _isExporting;

    [ObservableProperty]
    private int _progressDone;

    [ObservableProperty]
    private int _progressTotal = 1;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private ExportResult? _lastResult;

    [ObservableProperty]
    private string? _resultTitle;

    [ObservableProperty]
    private string? _resultDetail;

    public ObservableCollection<string> Issues { get; } = new();

    [ObservableProperty]
    private int _issueCount;

    /// <summary>
    /// Read from the license on every access; no change notification is raised for it here.
    /// </summary>
    public bool IsEvaluation => _license.Current.Watermark;

    /// <summary>
    /// The inverse view of IsPdf, for a second radio button. Setting it writes IsPdf, whose change
    /// hook raises IsPng.
    /// </summary>
    public bool IsPng
    {
        get => !IsPdf;
        set => IsPdf = !value;
    }

    /// <summary>
    /// True only when PDF output is chosen and the layout is Sheets; with PNG output the layout
    /// choice is ignored.
    /// </summary>
    public bool IsSheet => IsPdf && SelectedLayout.Value == PdfLayout.Sheets;

    public bool HasBackSide => SelectedTemplate?.HasBack == true;

    public bool HasTemplates => Templates.Count > 0;

    /// <summary>
    /// Waits for HasLoaded, so the "no templates" state does not flash before the first load
    /// finishes.
    /// </summary>
    public bool HasNoTemplates => HasLoaded && HasProject && Templates.Count == 0;

    public bool HasResult => ResultTitle is not null;

    public bool HasIssues => IssueCount > 0;

    /// <summary>
    /// Issues holds at most 300 entries while IssueCount keeps the full total. For example, 420
    /// warnings give "420 warnings (first 300 shown)", and 1 warning gives "1 warning".
    /// </summary>
    public string IssuesHeader => IssueCount <= Issues.Count
        ? $"{IssueCount:N0} warning{(IssueCount == 1 ? "" : "s")}"
        : $"{IssueCount:N0} warnings (first {Issues.Count:N0} shown)";

    /// <summary>Why the file-name pattern cannot be used, or null when it is fine.</summary>
    public string? PatternProblem
        => IsPng ? FileNaming.Validate(FileNamePattern, FieldKeys) : null;

    /// <summary>
    /// PatternProblem is only computed for PNG output, so in PDF mode this is always false.
    /// </summary>
    public bool HasPatternProblem => PatternProblem is not null;

    /// <summary>How many cards fit on one sheet for the chosen template and settings.</summary>
    public string? SheetInfo
    {
        get
        {
            // Gives no sheet text outside sheet mode or without a template, so the view can hide
            // the line.
            if (!IsSheet || SelectedTemplate is not { } t)
            {
                return null;
            }
            try
            {
                // When SheetLayout.Compute rejects the card and paper combination with an
                // ExportValidationException, its message is shown in place of the grid
                // description.
                var grid = SheetLayout.Compute(t.WidthMm, t.HeightMm, BuildSheetOptions());
                return $"{grid.PerSheet} cards per page ({grid.Columns} × {grid.Rows}, " +
                       $"{(grid.Landscape ? "landscape" : "portrait")} paper).";
            }
            catch (ExportValidationException ex)
            {
                return ex.Message;
            }
        }
    }

    /// <summary>A plain sentence saying what will be written.</summary>
    public string Summary
    {
        get
        {
            if (SelectedTemplate is not { } t)
            {
                return "Choose a template.";
            }
            if (RecordCount == 0)
            {
                return "No records to export.";
            }
            // Counts two sides only when "Front and back" is chosen and the template really has a
            // back.
            var sides = SelectedSides?.Value == ExportSides.Both && t.HasBack ? 2 : 1;
            var total = RecordCount * sides;
            var records = RecordCount == 1 ? "1 record" : $"{RecordCount:N0} records";

            if (IsPng)
            {
                return $"{records} → {total:N0} PNG file{(total == 1 ? "" : "s")} at {SelectedDpi.Value} DPI.";
            }
            if (!IsSheet)
            {
                return $"{records} → one PDF with {total:N0} card-sized page{(total == 1 ? "" : "s")}.";
            }
            try
            {
                var grid = SheetLayout.Compute(t.WidthMm, t.HeightMm, BuildSheetOptions());
                // Fronts and backs each fill their own sheets. For example, 25 records at 8 per
                // sheet with both sides give ceil(25 / 8) = 4 sheets, times 2 = 8 pages.
                var sheets = (int)Math.Ceiling(RecordCount / (double)grid.PerSheet) * sides;
                return $"{records} → one PDF with {sheets:N0} {SelectedPaper.Value} " +
                       $"page{(sheets == 1 ? "" : "s")}.";
            }
            catch (ExportValidationException)
            {
                return "The card does not fit on this paper.";
            }
        }
    }

    /// <summary>
    /// Raised through RaiseSummary whenever one of its inputs changes, and used as the CanExecute
    /// of ExportCommand.
    /// </summary>
    public bool CanExport => !IsExporting && SelectedTemplate is not null &&
                             RecordCount > 0 && !string.IsNullOrWhiteSpace(OutputFolder);

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        if (parameter is ExportArgs args)
        {
            _wantedTemplate = args.TemplateId;
            // An empty id list is stored as null, so the Selected scope is not offered for zero
            // records.
            _selectedIds = args.RecordIds is { Count: > 0 } ids ? ids : null;
            if (args.TemplateId is { } tid)
            {
                var loaded = await _templates.GetAsync(tid);
                // When the requested template belongs to another project, that project is made
                // current first, so the later loads list that project's templates and the wanted
                // template can be found.
                if (loaded is not null && Current.Id != loaded.Summary.ProjectId)
                {
                    Current.Set(loaded.Summary.ProjectId, null);
                }
            }
        }
        // LoadAsync reads SelectedProject, so the project list has to be loaded first.
        await LoadProjectsAsync();
        await LoadAsync();
    }

    protected override Task OnProjectChangedAsync()
    {
        // Ids and the wanted template belong to the previous project, so they are dropped before
        // reloading for the new one.
        _selectedIds = null;
        _wantedTemplate = null;
        return LoadAsync();
    }

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        // Read before the list is cleared, since clearing a bound list can reset the selection.
        var previous = SelectedTemplate?.Id;
        try
        {
            Templates.Clear();
            FieldKeys.Clear();
            Scopes.Clear();

            if (SelectedProject is { } p)
            {
                foreach (var t in await _templates.ListAsync(p.Id))
                {
                    Templates.Add(t);
                }

                // "ID" and "Name" are always offered first. A record field whose key matches one
                // already listed, ignoring case, is skipped, so "id" does not appear twice.
                FieldKeys.Add("ID");
                FieldKeys.Add("Name");
                foreach (var field in await _records.GetFieldsAsync(p.Id))
                {
                    if (!FieldKeys.Contains(field.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        FieldKeys.Add(field.Key);
                    }
                }

                // When present, the Selected scope is added first, so Scopes[0] makes it the
                // default.
                if (_selectedIds is { } selected)
                {
                    Scopes.Add(new Option<RecordScope>(RecordScope.Selected,
                        $"Selected records ({selected.Count:N0})"));
                }
                Scopes.Add(new Option<RecordScope>(RecordScope.All, "All records"));
                Scopes.Add(new Option<RecordScope>(RecordScope.Pending, "Pending records only"));
                SelectedScope = Scopes[0];

                // Preference order: the template asked for by navigation, then the one selected
                // before the reload, then the first in the list. The result is null when the
                // project has no templates.
                SelectedTemplate = Templates.FirstOrDefault(t => t.Id == _wantedTemplate)
                                   ?? Templates.FirstOrDefault(t => t.Id == previous)
                                   ?? Templates.FirstOrDefault();

                // A blank or relative folder, or the default of the project shown before, is
                // replaced by a per-project default under the exports directory. A full path the
                // user chose is kept across reloads.
                if (string.IsNullOrWhiteSpace(OutputFolder) || !Path.IsPathFullyQualified(OutputFolder)
                    || OutputFolder == _defaultFolder)
                {
                    OutputFolder = _defaultFolder = DefaultFolder(p.Name);
                }
            }
            else
            {
                SelectedTemplate = null;
                SelectedScope = null;
            }
            // Set before the count, so HasNoTemplates can turn true even when counting fails.
            HasLoaded = true;
            // Awaited here, unlike the hook-started count, so a failure lands in the catch below
            // and is reported in ErrorMessage.
            await RefreshCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the export page failed");
            ErrorMessage = "Could not load templates and records. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
            // These are raised in finally, so the empty state and pattern check are refreshed
            // after a failed load as well.
            OnPropertyChanged(nameof(HasTemplates));
            OnPropertyChanged(nameof(HasNoTemplates));
            OnPropertyChanged(nameof(PatternProblem));
            OnPropertyChanged(nameof(HasPatternProblem));
        }
    }

    partial void OnSelectedTemplateChanged(TemplateSummary? value)
    {
        // Keeps the previous side choice if the new template still offers it. For example, "Front
        // and back" falls back to Front when the new template has no back.
        var previous = SelectedSides?.Value ?? ExportSides.Front;
        SideOptions.Clear();
        SideOptions.Add(new Option<ExportSides>(ExportSides.Front, "Front"));
        if (value?.HasBack == true)
        {
            SideOptions.Add(new Option<ExportSides>(ExportSides.Back, "Back"));
            SideOptions.Add(new Option<ExportSides>(ExportSides.Both, "Front and back"));
        }
        SelectedSides = SideOptions.FirstOrDefault(o => o.Value == previous) ?? SideOptions[0];
        // The PDF file name is reset to the template name each time a template is chosen,
        // replacing any name typed earlier.
        PdfFileName = value?.Name ?? "";
        OnPropertyChanged(nameof(HasBackSide));
        RaiseSummary();
    }

    /// <summary>
    /// The count runs unawaited, so the Safe wrapper logs its exceptions instead of leaving them
    /// unobserved.
    /// </summary>
    partial void OnSelectedScopeChanged(Option<RecordScope>? value) => _ = RefreshCountSafeAsync();

    partial void OnSelectedSidesChanged(Option<ExportSides>? value) => RaiseSummary();

    partial void OnSelectedDpiChanged(Option<int> value) => RaiseSummary();

    partial void OnSelectedLayoutChanged(Option<PdfLayout> value)
    {
        OnPropertyChanged(nameof(IsSheet));
        RaiseSummary();
    }

    partial void OnSelectedPaperChanged(Option<PaperKind> value) => RaiseSummary();

    partial void OnIsPdfChanged(bool value)
    {
        OnPropertyChanged(nameof(IsPng));
        OnPropertyChanged(nameof(IsSheet));
        OnPropertyChanged(nameof(PatternProblem));
        OnPropertyChanged(nameof(HasPatternProblem));
        RaiseSummary();
    }

    partial void OnCropMarksChanged(bool value) => RaiseSummary();

    partial void OnFileNamePatternChanged(string value)
    {
        OnPropertyChanged(nameof(PatternProblem));
        OnPropertyChanged(nameof(HasPatternProblem));
    }

    partial void OnOutputFolderChanged(string value) => RaiseSummary();

    partial void OnRecordCountChanged(int value) => RaiseSummary();

    partial void OnIsExportingChanged(bool value) => RaiseSummary();

    partial void OnResultTitleChanged(string? value) => OnPropertyChanged(nameof(HasResult));

    partial void OnIssueCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasIssues));
        OnPropertyChanged(nameof(IssuesHeader));
    }

    // ---------------------------------------------------------------------
    // Counting and folders
    // ---------------------------------------------------------------------

    private string DefaultFolder(string projectName)
        => Path.Combine(_paths.ExportsDir, FileNaming.Sanitize(projectName, "Project"));

    private async Task RefreshCountAsync()
    {
        // Claims a new version before any await, so later calls supersede this one.
        var version = ++_countVersion;
        int count;
        if (SelectedProject is null || SelectedScope is null)
        {
            count = 0;
        }
        else if (SelectedScope.Value == RecordScope.Selected)
        {
            count = _selectedIds?.Count ?? 0;
        }
        else
        {
            var status = SelectedScope.Value == RecordScope.Pending
                ? RecordStatusFilter.Pending
                : RecordStatusFilter.All;
            // Only Total is used, so a single row is requested.
            count = (await _records.QueryAsync(new RecordQuery(SelectedProject.Id, Status: status, Take: 1))).Total;
        }

        // If another refresh started while this one awaited, this result is stale and is dropped.
        if (version == _countVersion)
        {
            RecordCount = count;
        }
    }

    private async Task RefreshCountSafeAsync()
    {
        try
        {
            await RefreshCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Counting records failed");
        }
    }

    private void RaiseSummary()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(SheetInfo));
        OnPropertyChanged(nameof(CanExport));
        // The generated command caches CanExecute, so it must be told to re-query CanExport.
        ExportCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Built fresh from the current paper, crop mark and mirror settings. SheetInfo, Summary and
    /// the export request all use it, so the preview matches what is sent.
    /// </summary>
    private SheetOptions BuildSheetOptions()
        => new(SelectedPaper.Value, 10d, 4d, CropMarks, MirrorBacks);

    // ---------------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------------

    [RelayCommand]
    private void InsertField(string key) => FileNamePattern += Placeholders.Token(key);

    [RelayCommand]
    private async Task BrowseFolderAsync()
    {
        // A dismissed picker returns null, and the current folder is kept.
        var chosen = await _files.PickFolderAsync("Export cards to folder");
        if (chosen is not null)
        {
            OutputFolder = chosen;
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        // After an export, opens the folder that export actually wrote to, which can differ from
        // the folder now typed in.
        var folder = LastResult?.OutputFolder ?? OutputFolder;
        if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
        {
            _shell.OpenFolder(folder);
        }
    }

    [RelayCommand(CanExecute = nameof(CanExport))]
    private async Task ExportAsync()
    {
        // Guards against a command invoked with a selection missing; CanExport alone does not
        // check the project or scope.
        if (SelectedProject is not { } p || SelectedTemplate is not { } template || SelectedScope is not { } scope)
        {
            return;
        }

        // Clears the previous run's result, warnings and errors before starting, so stale output
        // is not shown alongside the new run.
        ErrorMessage = null;
        ResultTitle = null;
        ResultDetail = null;
        LastResult = null;
        Issues.Clear();
        IssueCount = 0;
        ProgressDone = 0;
        // Kept at least 1 so the progress range is never zero-wide. The service's reports replace
        // this estimate.
        ProgressTotal = Math.Max(1, RecordCount);
        ProgressText = "Preparing…";

        // Ids are sent only for the Selected scope. The folder is trimmed, and a blank PDF file
        // name is sent as null.
        var request = new ExportRequest(
            p.Id,
            template.Id,
            IsPdf ? ExportFormat.Pdf : ExportFormat.Png,
            OutputFolder.Trim(),
            scope.Value == RecordScope.Selected ? _selectedIds : null,
            StatusFilter: scope.Value == RecordScope.Pending ? RecordStatusFilter.Pending : RecordStatusFilter.All,
            Sides: SelectedSides?.Value ?? ExportSides.Front,
            Dpi: SelectedDpi.Value,
            FileNamePattern: FileNamePattern,
            PdfLayout: SelectedLayout.Value,
            Sheet: BuildSheetOptions(),
            PdfFileName: string.IsNullOrWhiteSpace(PdfFileName) ? null : PdfFileName.Trim());

        // Progress<T> posts each report to the synchronization context captured at construction,
        // so these property sets run on the thread that started the export.
        var progress = new Progress<ExportProgress>(update =>
        {
            ProgressTotal = Math.Max(1, update.Total);
            ProgressDone = update.Done;
            ProgressText = $"{update.Done:N0} of {update.Total:N0}";
        });

        // Disposed when the method returns. The finally block clears _cts first, so Cancel never
        // touches a disposed source.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        IsExporting = true;
        try
        {
            // The service may return a result marked Cancelled instead of throwing; ShowResult
            // handles both that and a normal finish.
            var result = await _export.ExportAsync(request, progress, cts.Token);
            ShowResult(result);
        }
        catch (ExportValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (NotFoundException)
        {
            // The template list is reloaded so that the deleted template disappears from the
            // choices. The message is set after it, since the reload clears ErrorMessage.
            await LoadAsync();
            // Set after the reload, because LoadAsync clears ErrorMessage.
            ErrorMessage = "The template no longer exists.";
        }
        catch (OperationCanceledException)
        {
            // A cancel while the records are still being read throws instead of returning a result.
            ShowResult(new ExportResult(request.OutputFolder, [], 0, [], Cancelled: true, IsEvaluation));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // File-system failures show the system message to the user. Any other exception only
            // points to the log.
            _logger.LogError(ex, "Export could not write files");
            ErrorMessage = $"The files could not be written: {ex.Message}";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Export failed");
            ErrorMessage = "The export failed. Details were written to the log file.";
        }
        finally
        {
            _cts = null;
            IsExporting = false;
        }
    }

    private void ShowResult(ExportResult result)
    {
        LastResult = result;
        // Caps the shown warnings at 300, while IssueCount below keeps the full total for
        // IssuesHeader.
        const int MaxShown = 300;
        foreach (var issue in result.Issues.Take(MaxShown))
        {
            Issues.Add(issue.ToString());
        }
        IssueCount = result.Issues.Count;

        if (result.Cancelled)
        {
            ResultTitle = "Export cancelled";
            // Reports whether files written before the cancel remain in the folder.
            ResultDetail = result.Files.Count == 0
                ? "No files were kept."
                : $"{result.Files.Count:N0} file(s) written before cancelling are in {result.OutputFolder}.";
            _notify.Show("Export cancelled", null, NotificationKind.Warning);
            return;
        }

        // CardCount counts card sides rather than records, matching the wording.
        var what = result.CardCount == 1 ? "1 card side" : $"{result.CardCount:N0} card sides";
        ResultTitle = $"Exported {what}";
        ResultDetail = result.Files.Count == 1
            ? $"Saved {Path.GetFileName(result.Files[0])} in {result.OutputFolder}."
            : $"Saved {result.Files.Count:N0} files in {result.OutputFolder}.";
        // A clean run gives a success notice with no detail line; any warnings turn it into a
        // warning notice that points to this page.
        _notify.Show(ResultTitle,
            result.Issues.Count == 0 ? null : $"{result.Issues.Count:N0} warning(s) — see the export page.",
            result.Issues.Count == 0 ? NotificationKind.Success : NotificationKind.Warning);
    }

    /// <summary>
    /// Does nothing when no export is running, since _cts is null then.
    /// </summary>
    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    public override async Task<bool> CanLeaveAsync()
    {
        if (!IsExporting)
        {
            return true;
        }
        var answer = await _dialogs.ChooseAsync(
            "Export in progress",
            "Cards are still being exported. Stop the export and leave this page?",
            new[] { "Keep exporting", "Stop export" }, destructiveIndex: 1);
        // Any answer other than index 1, "Stop export", keeps the user on the page.
        if (answer != 1)
        {
            return false;
        }
        // Only requests cancellation; the page is left without waiting for the export to stop.
        _cts?.Cancel();
        return true;
    }
}
