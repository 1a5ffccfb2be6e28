/*
 * Drives the print page: printer profiles with an add/edit form, template, record-scope and side
 * choices, a live record count, and a print run with progress, result, issues and job history.
 * Navigation loads projects, then profiles, then templates and scopes. Setting those selections
 * fires change handlers that recount records and call RaiseState to refresh derived text and
 * command enablement. PrintAsync builds a PrintRequest from the current selections and gives the
 * print service a callback that asks the user to turn the cards over between passes. It keeps the
 * submitted record ids so MarkPrinted can set them to printed later, and a CancellationTokenSource
 * held only during a run lets Cancel and CanLeaveAsync stop it.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Core.Text;

namespace GarnoTra.App.ViewModels;

/// <summary>Prints templated cards to the card printer and shows the print history.</summary>
public sealed partial class PrintViewModel : ProjectScopedPage
{
    private readonly ITemplateService _templates;
    private readonly IRecordService _records;
    private readonly IPrintService _print;
    private readonly IPrinterProfileService _profiles;
    private readonly IPrintJobService _jobs;
    private readonly ICardPrinter _printer;
    private readonly IDialogService _dialogs;
    private readonly INotificationService _notify;
    private readonly ILicenseService _license;
    private readonly IClock _clock;
    private readonly ILogger<PrintViewModel> _logger;
    /// <summary>
    /// Template id passed in by navigation; LoadAsync prefers it over the earlier selection, and a
    /// project change clears it.
    /// </summary>
    private Guid? _wantedTemplate;
    /// <summary>
    /// Record ids passed in by navigation, or null when none or an empty list was given; the
    /// "Selected records" scope is offered only while this is non-null.
    /// </summary>
    private IReadOnlyList<Guid>? _selectedIds;
    /// <summary>
    /// Set only while PrintAsync runs and null otherwise, so Cancel and CanLeaveAsync do nothing
    /// when no run is active.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Bumped by every RefreshCountAsync call so only the newest call writes RecordCount. For
    /// example, switching scope to Pending (version 1) and then All (version 2): if query 1
    /// finishes last, 1 != 2 and its count is dropped.
    /// </summary>
    private int _countVersion;

    public PrintViewModel(
        IProjectService projects, ICurrentProject current,
        ITemplateService templates, IRecordService records,
        IPrintService print, IPrinterProfileService profiles, IPrintJobService jobs, ICardPrinter printer,
        IDialogService dialogs, INotificationService notify, ILicenseService license, IClock clock,
        ILogger<PrintViewModel> logger)
        : base(projects, current)
    {
        _templates = templates;
        _records = records;
        _print = print;
        _profiles = profiles;
        _jobs = jobs;
        _printer = printer;
        _dialogs = dialogs;
        _notify = notify;
        _license = license;
        _clock = clock;
        _logger = logger;
        // Sets the backing field directly so the form has a DPI before AddPrinter runs; this
        // raises no change notification.
        _formDpi = DpiOptions[0];
    }

    public override string Title => "Print";
    public override string Subtitle => "Print cards on your card printer";

    public bool IsPrintingAvailable => _printer.IsAvailable;
    public bool IsPrintingUnavailable => !_printer.IsAvailable;
    public string UnavailableReason => _printer.UnavailableReason;
    /// <summary>
    /// Reads the license's watermark flag on each access, so it follows the current license.
    /// </summary>
    public bool IsEvaluation => _license.Current.Watermark;

    // ----------------------------------------------------------- printers

    public ObservableCollection<PrinterProfileDto> Profiles { get; } = new();
    public ObservableCollection<string> InstalledPrinters { get; } = new();

    [ObservableProperty] private PrinterProfileDto? _selectedProfile;

    public bool HasProfiles => Profiles.Count > 0;
    /// <summary>
    /// Requires printing to be available, so the "no printers yet" state is not shown when printer
    /// support itself is missing.
    /// </summary>
    public bool HasNoProfiles => IsPrintingAvailable && Profiles.Count == 0;

    public string ProfileInfo
    {
        get
        {
            var p = SelectedProfile;
            if (p is null) return "";
            var verified = p.DuplexVerified ? " · two-sided printing verified" : "";
            // With a test print recorded, the result reads like "Name · 300 DPI · offset … · last
            // test print …", with the duplex suffix only when verified.
            var tested = p.LastTestPrintUtc is { } t
                ? " · last test print " + RelativeTime.Format(t, _clock.UtcNow)
                : "";
            return $"{p.SystemPrinterName} · {p.Dpi} DPI · offset {p.Calibration}" + verified + tested;
        }
    }

    /// <summary>
    /// PrintAsync uses the same condition to offer a test card before a real run.
    /// </summary>
    public bool NeedsTestPrint => SelectedProfile is { } p && p.LastTestPrintUtc is null;

    private async Task LoadProfilesAsync(Guid? select = null)
    {
        // Taken before Clear so a reload keeps the current profile; an explicit id wins, which
        // SavePrinterAsync uses to select the profile it just saved.
        var keep = select ?? SelectedProfile?.Id;
        Profiles.Clear();
        foreach (var p in await _profiles.ListAsync())
            Profiles.Add(p);

        // Falls back from the kept id to the default profile, then to the first, and is null when
        // the list is empty.
        SelectedProfile = Profiles.FirstOrDefault(p => p.Id == keep)
                          ?? Profiles.FirstOrDefault(p => p.IsDefault)
                          ?? Profiles.FirstOrDefault();

        // These count-based flags are not raised by collection changes, so they are raised by hand
        // after the list is rebuilt.
        OnPropertyChanged(nameof(HasProfiles));
        OnPropertyChanged(nameof(HasNoProfiles));
        RaiseState();
    }

    partial void OnSelectedProfileChanged(PrinterProfileDto? value) => RaiseState();

    // ----------------------------------------------------------- printer setup form

    public IReadOnlyList<Option<int>> DpiOptions { get; } = new[]
    {
        new Option<int>(300, "300 DPI (Zebra ZC300)"),
        new Option<int>(600, "600 DPI"),
    };

    /// <summary>
    /// Form state for the setup panel; EditingId null means a new profile is being added.
    /// </summary>
    [ObservableProperty] private bool _isSetupOpen;
    [ObservableProperty] private Guid? _editingId;
    [ObservableProperty] private string? _formPrinter;
    [ObservableProperty] private string _formName = "";
    [ObservableProperty] private Option<int>? _formDpi;
    [ObservableProperty] private decimal _formOffsetX;
    [ObservableProperty] private decimal _formOffsetY;
    [ObservableProperty] private bool _formDuplex;
    [ObservableProperty] private bool _formDefault;
    [ObservableProperty] private string? _formError;

    public string SetupTitle => EditingId is null ? "Add a printer" : "Edit printer";
    public bool HasFormError => !string.IsNullOrEmpty(FormError);

    partial void OnEditingIdChanged(Guid? value) => OnPropertyChanged(nameof(SetupTitle));

    partial void OnFormPrinterChanged(string? value)
    {
        // Overwrites FormName only when it is blank or still equals an installed printer's name,
        // so an auto-filled name follows the printer choice while a typed name is kept. For
        // example, "Printer A" becomes "Printer B" on reselection, but "Front desk" stays.
        if (value is not null && (string.IsNullOrWhiteSpace(FormName) || InstalledPrinters.Contains(FormName)))
            FormName = value;
    }

    partial void OnFormErrorChanged(string? value) => OnPropertyChanged(nameof(HasFormError));

    private void LoadInstalledPrinters()
    {
        InstalledPrinters.Clear();
        foreach (var name in _printer.InstalledPrinters())
            InstalledPrinters.Add(name);
    }

    [RelayCommand]
    private void AddPrinter()
    {
        // The installed list is re-read each time the form opens, so newly installed printers
        // appear.
        LoadInstalledPrinters();
        EditingId = null;
        FormError = null;
        // Prefers an installed printer whose name contains the first model string, then one
        // containing the brand string, then any printer; the result is null when none is
        // installed.
        FormPrinter = InstalledPrinters.FirstOrDefault(p => p.Contains("ZC300", StringComparison.OrdinalIgnoreCase))
                      ?? InstalledPrinters.FirstOrDefault(p => p.Contains("Zebra", StringComparison.OrdinalIgnoreCase))
                      ?? InstalledPrinters.FirstOrDefault();
        // Set explicitly because the change handler does not run when FormPrinter keeps its value,
        // and it gives "" when no printer exists.
        FormName = FormPrinter ?? "";
        FormDpi = DpiOptions[0];
        FormOffsetX = 0;
        FormOffsetY = 0;
        FormDuplex = false;
        // The first profile ever added is proposed as the default.
        FormDefault = Profiles.Count == 0;
        IsSetupOpen = true;
    }

    [RelayCommand]
    private void EditPrinter()
    {
        var p = SelectedProfile;
        if (p is null) return;

        LoadInstalledPrinters();
        // Adds the profile's printer even when it is no longer installed, so the picker can still
        // show the current value.
        if (!InstalledPrinters.Contains(p.SystemPrinterName))
            InstalledPrinters.Add(p.SystemPrinterName);

        EditingId = p.Id;
        FormError = null;
        FormPrinter = p.SystemPrinterName;
        FormName = p.Name;
        // A stored DPI that matches no option falls back to the first option.
        FormDpi = DpiOptions.FirstOrDefault(d => d.Value == p.Dpi) ?? DpiOptions[0];
        FormOffsetX = (decimal)p.OffsetXMm;
        FormOffsetY = (decimal)p.OffsetYMm;
        FormDuplex = p.DuplexVerified;
        FormDefault = p.IsDefault;
        IsSetupOpen = true;
    }

    [RelayCommand]
    private void CancelSetup() => IsSetupOpen = false;

    [RelayCommand]
    private async Task SavePrinterAsync()
    {
        FormError = null;
        try
        {
            // Offsets are edited as decimal and converted back to double for the stored profile.
            var input = new PrinterProfileInput(
                FormName,
                FormPrinter ?? "",
                FormDpi!.Value,
                FormDuplex,
                (double)FormOffsetX,
                (double)FormOffsetY,
                FormDefault);
            var saved = await _profiles.SaveAsync(EditingId, input);
            IsSetupOpen = false;
            // Reloads and selects the saved profile by its returned id.
            await LoadProfilesAsync(saved.Id);
            _notify.Show("Printer saved", saved.Name, NotificationKind.Success);
        }
        catch (ValidationException ex)
        {
            // Validation messages are shown on the form as they are; any other failure is logged
            // and replaced by a generic message.
            FormError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving printer failed");
            FormError = "The printer could not be saved. Details were written to the log file.";
        }
    }

    [RelayCommand]
    private async Task DeletePrinterAsync()
    {
        var p = SelectedProfile;
        if (p is null) return;
        var ok = await _dialogs.ConfirmAsync(
            "Remove printer",
            $"Remove \"{p.Name}\" and its calibration from GarnoTra? (The printer itself stays installed in Windows.)",
            "Remove", destructive: true);
        if (!ok) return;
        await _profiles.DeleteAsync(p.Id);
        // Reloads without an id; the deleted id is no longer found, so the selection falls to the
        // default or first profile.
        await LoadProfilesAsync();
    }

    // ----------------------------------------------------------- test print

    [ObservableProperty] private bool _testIncludesBack;

    /// <summary>
    /// Enablement follows CanTestPrint, which RaiseState re-notifies. PrintAsync also calls this
    /// method directly when the user asks for a test card first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestPrint))]
    private async Task TestPrintAsync()
    {
        var profile = SelectedProfile;
        var project = SelectedProject;
        if (profile is null || project is null) return;

        ErrorMessage = null;
        IsPrinting = true;
        ProgressText = "Sending the test card…";
        try
        {
            var result = await _print.PrintTestCardAsync(profile.Id, project.Id,
                includeBack: TestIncludesBack && profile.DuplexVerified);
            // A null Error means the test card was sent; otherwise the service's message is shown.
            if (result.Error is null)
                _notify.Show("Test card sent", "Measure it: the box should be 1 mm from every edge. Correct the offset in Edit printer if needed.",
                    NotificationKind.Success);
            else
                ErrorMessage = result.Error;
        }
        catch (ExportValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Test print failed");
            ErrorMessage = "The test card could not be printed. Details were written to the log file.";
        }
        finally
        {
            IsPrinting = false;
            await LoadProfilesAsync();     // refresh "last test print"
            // Reloading history makes the new test job appear in the list.
            await LoadHistoryAsync();
        }
    }

    // ----------------------------------------------------------- template / records / sides

    public ObservableCollection<TemplateSummary> Templates { get; } = new();
    public ObservableCollection<Option<RecordScope>> Scopes { get; } = new();
    public ObservableCollection<Option<ExportSides>> SideOptions { get; } = new();

    public bool HasTemplates => Templates.Count > 0;
    /// <summary>
    /// Requires HasLoaded so the "no templates" state does not flash before the first load
    /// finishes.
    /// </summary>
    public bool HasNoTemplates => HasLoaded && HasProject && Templates.Count == 0;
    public bool HasBackSide => SelectedTemplate?.HasBack == true;

    [ObservableProperty] private TemplateSummary? _selectedTemplate;
    [ObservableProperty] private Option<RecordScope>? _selectedScope;
    [ObservableProperty] private Option<ExportSides>? _selectedSides;
    [ObservableProperty] private int _recordCount;

    public string Summary
    {
        get
        {
            var printer = SelectedProfile;
            // Reports the first missing prerequisite in the order printer, template, records,
            // before describing the run.
            if (printer is null) return "Add a printer to start.";
            var template = SelectedTemplate;
            if (template is null) return "Choose a template.";
            if (RecordCount == 0) return "No records to print.";

            // For example, RecordCount 1234 gives "1,234 cards" under an en-US culture.
            var cards = RecordCount == 1 ? "1 card" : $"{RecordCount:N0} cards";
            // Counts as two-sided only when "Front and back" is chosen and the template actually
            // has a back.
            var sides = SelectedSides?.Value == ExportSides.Both && template.HasBack;
            var mode = !sides ? "" : printer.DuplexVerified ? ", both sides in one pass" : ", fronts first — then you turn the cards over and put them back for the backs";
            return $"{cards} on {printer.Name}{mode}.";
        }
    }

    public bool CanPrint =>
        !IsPrinting && IsPrintingAvailable && SelectedProfile is not null && SelectedTemplate is not null && RecordCount > 0;

    public bool CanTestPrint =>
        !IsPrinting && IsPrintingAvailable && SelectedProfile is not null && HasProject;

    partial void OnSelectedTemplateChanged(TemplateSummary? value)
    {
        // Read before Clear, because clearing the bound list can reset the selected side.
        var previous = SelectedSides?.Value ?? ExportSides.Front;
        SideOptions.Clear();
        SideOptions.Add(new Option<ExportSides>(ExportSides.Front, "Front"));
        if (value?.HasBack == true)
        {
            SideOptions.Add(new Option<ExportSides>(ExportSides.Back, "Back"));
            SideOptions.Add(new Option<ExportSides>(ExportSides.Both, "Front and back"));
        }
        // Keeps the earlier side if it is still offered, otherwise uses Front; for example, Both
        // on a template without a back becomes Front.
        SelectedSides = SideOptions.FirstOrDefault(o => o.Value == previous) ?? SideOptions[0];
        OnPropertyChanged(nameof(HasBackSide));
        RaiseState();
    }

    /// <summary>
    /// Fire-and-forget through the safe wrapper, so a failed count is logged instead of being left
    /// unobserved.
    /// </summary>
    partial void OnSelectedScopeChanged(Option<RecordScope>? value) => _ = RefreshCountSafeAsync();
    partial void OnSelectedSidesChanged(Option<ExportSides>? value) => RaiseState();
    partial void OnRecordCountChanged(int value) => RaiseState();

    // ----------------------------------------------------------- run

    [ObservableProperty] private int _progressDone;
    /// <summary>
    /// Starts at 1 and is kept at least 1 below, so the progress bar never has a zero maximum.
    /// </summary>
    [ObservableProperty] private int _progressTotal = 1;
    [ObservableProperty] private string _progressText = "";
    [ObservableProperty] private string? _resultTitle;
    [ObservableProperty] private string? _resultDetail;
    [ObservableProperty] private bool _resultOk;
    [ObservableProperty] private int _issueCount;
    [ObservableProperty] private bool _hasLoaded;
    [ObservableProperty] private bool _isPrinting;
    /// <summary>
    /// Record ids from the last run; an empty list disables MarkPrinted.
    /// </summary>
    private IReadOnlyList<Guid> _lastSubmitted = Array.Empty<Guid>();

    public ObservableCollection<string> Issues { get; } = new();
    public ObservableCollection<PrintJobItem> History { get; } = new();

    public bool HasResult => ResultTitle is not null;
    public bool HasIssues => IssueCount > 0;
    public bool CanMarkPrinted => _lastSubmitted.Count > 0;
    public bool HasHistory => History.Count > 0;

    partial void OnIsPrintingChanged(bool value) => RaiseState();
    partial void OnResultTitleChanged(string? value) => OnPropertyChanged(nameof(HasResult));
    partial void OnIssueCountChanged(int value) => OnPropertyChanged(nameof(HasIssues));

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        if (parameter is PrintArgs args)
        {
            _wantedTemplate = args.TemplateId;
            // An empty id list is treated as no selection.
            _selectedIds = args.RecordIds is { Count: > 0 } ? args.RecordIds : null;
        }

        // Order matters: LoadAsync reads SelectedProject and the summary needs profiles, so both
        // are loaded first.
        await LoadProjectsAsync();
        await LoadProfilesAsync();
        await LoadAsync();
    }

    protected override Task OnProjectChangedAsync()
    {
        // Navigation arguments belong to the previous project, so they are dropped before
        // reloading.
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
            Scopes.Clear();

            var project = SelectedProject;
            if (project is not null)
            {
                foreach (var t in await _templates.ListAsync(project.Id))
                    Templates.Add(t);

                // Added first when ids exist so Scopes[0] selects it by default; otherwise Pending
                // is the default.
                if (_selectedIds is not null)
                    Scopes.Add(new Option<RecordScope>(RecordScope.Selected, $"Selected records ({_selectedIds.Count:N0})"));
                Scopes.Add(new Option<RecordScope>(RecordScope.Pending, "Pending records (not printed yet)"));
                Scopes.Add(new Option<RecordScope>(RecordScope.All, "All records"));
                // This setter starts a fire-and-forget recount; the awaited RefreshCountAsync
                // below bumps the version again, so its count is the one that sticks.
                SelectedScope = Scopes[0];

                // Prefers the navigated template, then the earlier selection, then the first
                // template.
                SelectedTemplate = Templates.FirstOrDefault(t => t.Id == _wantedTemplate)
                                   ?? Templates.FirstOrDefault(t => t.Id == previous)
                                   ?? Templates.FirstOrDefault();
            }

            // Set even when no project is selected, so the empty states can show.
            HasLoaded = true;
            await RefreshCountAsync();
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the print page failed");
            ErrorMessage = "Could not load the print page. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(HasTemplates));
            OnPropertyChanged(nameof(HasNoTemplates));
        }
    }

    private async Task LoadHistoryAsync()
    {
        History.Clear();
        var now = _clock.UtcNow;
        // Asks for at most 20 recent jobs, passing a null project id when none is selected.
        foreach (var job in await _jobs.RecentAsync(SelectedProject?.Id, 20))
        {
            History.Add(new PrintJobItem(
                RelativeTime.Format(job.CreatedUtc, now),
                job.PrinterName,
                $"{job.CardsSubmitted:N0} / {job.CardsRequested:N0} cards",
                Labels.PrintStatus(job.Status) + (job.IsTestPrint ? " (test)" : ""),
                Labels.PrintStatusClass(job.Status),
                job.IsTestPrint,
                job.ErrorMessage));
        }
        OnPropertyChanged(nameof(HasHistory));
    }

    private async Task RefreshCountAsync()
    {
        var version = ++_countVersion;
        var project = SelectedProject;
        var scope = SelectedScope;
        int count;
        if (project is null || scope is null)
            count = 0;
        else if (scope.Value == RecordScope.Selected)
            count = _selectedIds?.Count ?? 0;
        else
        {
            var filter = scope.Value == RecordScope.Pending ? RecordStatusFilter.Pending : RecordStatusFilter.All;
            // A page of size 1 is enough here, because only the Total is read.
            count = (await _records.QueryAsync(new RecordQuery(project.Id, null, filter, 0, 1))).Total;
        }
        if (version == _countVersion)
            RecordCount = count;
    }

    private async Task RefreshCountSafeAsync()
    {
        try { await RefreshCountAsync(); }
        catch (Exception ex) { _logger.LogError(ex, "Counting records failed"); }
    }

    /// <summary>
    /// These properties are computed from several fields and are not tracked automatically, so
    /// every relevant change funnels through here.
    /// </summary>
    private void RaiseState()
    {
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(CanPrint));
        OnPropertyChanged(nameof(CanTestPrint));
        OnPropertyChanged(nameof(ProfileInfo));
        OnPropertyChanged(nameof(NeedsTestPrint));
        PrintCommand.NotifyCanExecuteChanged();
        TestPrintCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand(CanExecute = nameof(CanPrint))]
    private async Task PrintAsync()
    {
        var project = SelectedProject;
        var template = SelectedTemplate;
        var profile = SelectedProfile;
        var scope = SelectedScope;
        if (project is null || template is null || profile is null || scope is null) return;

        // No test card for this printer yet → offer one first.
        if (profile.LastTestPrintUtc is null)
        {
            // Index 1 runs a test card and stops without printing; index 2 continues; Cancel or
            // anything else aborts.
            var choice = await _dialogs.ChooseAsync(
                "No test print yet",
                $"\"{profile.Name}\" has not printed a test card yet. A test card shows whether the position needs correcting before you use real cards.",
                new[] { "Cancel", "Print test card first", "Print anyway" });
            if (choice == 1) { await TestPrintAsync(); return; }
            if (choice != 2) return;
        }

        // Clears the previous run's result, issues and submitted ids before starting.
        ErrorMessage = null;
        ResultTitle = null;
        ResultDetail = null;
        Issues.Clear();
        IssueCount = 0;
        _lastSubmitted = Array.Empty<Guid>();
        OnPropertyChanged(nameof(CanMarkPrinted));

        ProgressDone = 0;
        // An estimate from RecordCount; progress reports replace it with the service's total of
        // card sides.
        ProgressTotal = Math.Max(1, RecordCount);
        ProgressText = "Preparing…";

        // Ids are passed only for the Selected scope, and the Pending filter only for the Pending
        // scope; Selected and All both pass All.
        var request = new PrintRequest(
            project.Id,
            template.Id,
            profile.Id,
            scope.Value == RecordScope.Selected ? _selectedIds : null,
            scope.Value == RecordScope.Pending ? RecordStatusFilter.Pending : RecordStatusFilter.All,
            SelectedSides?.Value ?? ExportSides.Front,
            true);

        // Progress<T> runs the handler on the synchronization context captured here, so the bound
        // properties are updated on the UI thread.
        var progress = new Progress<PrintProgress>(p =>
        {
            ProgressTotal = Math.Max(1, p.Total);
            ProgressDone = p.Done;
            // Reads like "<stage>: 3 of 10 card sides".
            ProgressText = $"{p.Stage}: {p.Done:N0} of {p.Total:N0} card sides";
        });

        // Disposed when the method ends, which is after the finally block has already cleared
        // _cts.
        using var cts = new CancellationTokenSource();
        _cts = cts;
        IsPrinting = true;
        try
        {
            // ConfirmBacksAsync is handed over as the callback between the front and back passes.
            var result = await _print.PrintAsync(request, ConfirmBacksAsync, progress, cts.Token);
            ShowResult(result);
        }
        catch (ExportValidationException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Printing failed");
            ErrorMessage = "Printing failed. Details were written to the log file.";
        }
        finally
        {
            _cts = null;
            IsPrinting = false;
            await LoadHistoryAsync();
            // Statuses change after a run, so the pending count is refreshed.
            await RefreshCountSafeAsync();
        }
    }

    /// <summary>
    /// Returns true only for "Print backs" at index 1; Stop or any other result stops the run.
    /// </summary>
    private async Task<bool> ConfirmBacksAsync()
    {
        var choice = await _dialogs.ChooseAsync(
            "Turn the cards over",
            "The fronts are printed. Take the cards from the output hopper, turn them over (keep the same order and the same top edge) and put them back in the card feeder. Then print the backs.",
            new[] { "Stop", "Print backs" });
        return choice == 1;
    }

    private void ShowResult(PrintResult r)
    {
        // Lists at most 300 issues, while IssueCount keeps the full number.
        foreach (var issue in r.Issues.Take(300))
            Issues.Add(issue.ToString());
        IssueCount = r.Issues.Count;
        _lastSubmitted = r.SubmittedRecordIds;
        OnPropertyChanged(nameof(CanMarkPrinted));

        ResultOk = r.Success;
        var cards = r.CardsSent == 1 ? "1 card side" : $"{r.CardsSent:N0} card sides";
        if (r.Cancelled)
        {
            ResultTitle = "Printing stopped";
            ResultDetail = $"{cards} were sent before stopping. {r.SubmittedRecordIds.Count:N0} record(s) were completed and marked \"Sent to printer\".";
        }
        else if (r.Error is not null)
        {
            ResultTitle = "Printing failed";
            ResultDetail = $"{r.Error} {cards} were sent before the problem.";
        }
        else
        {
            ResultTitle = $"Sent {cards} to the printer";
            ResultDetail = $"{r.SubmittedRecordIds.Count:N0} record(s) are now marked \"Sent to printer\". Check the cards, then mark them printed.";
        }
        if (r.Watermarked)
            ResultDetail += " Evaluation copy: cards carry the EVALUATION watermark.";

        // Any unsuccessful result, whether cancelled or failed, is shown as a warning.
        _notify.Show(ResultTitle, null, r.Success ? NotificationKind.Success : NotificationKind.Warning);
    }

    [RelayCommand]
    private async Task MarkPrintedAsync()
    {
        if (_lastSubmitted.Count == 0) return;
        // Passes a copy of the ids; the list is emptied afterwards so the same records cannot be
        // marked twice.
        await _records.SetStatusAsync(_lastSubmitted.ToList(), RecordPrintStatus.Printed);
        _notify.Show($"{_lastSubmitted.Count:N0} record(s) marked printed", null, NotificationKind.Success);
        _lastSubmitted = Array.Empty<Guid>();
        OnPropertyChanged(nameof(CanMarkPrinted));
        // Recounting refreshes the pending count after the status change.
        await RefreshCountSafeAsync();
    }

    [RelayCommand]
    private void Cancel() => _cts?.Cancel();

    public override async Task<bool> CanLeaveAsync()
    {
        // Leaving is always allowed when no run is active.
        if (!IsPrinting) return true;
        var leave = await _dialogs.ChooseAsync(
            "Printing in progress",
            "Cards are still being sent to the printer. Stop after the current batch and leave this page?",
            new[] { "Keep printing", "Stop printing" }, destructiveIndex: 1);
        // Only "Stop printing" (index 1) cancels the run and allows leaving; the method requests
        // cancellation without waiting for the run to end.
        if (leave != 1) return false;
        _cts?.Cancel();
        return true;
    }
}
