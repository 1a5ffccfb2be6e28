/*
 * Fills the dashboard page, and each navigation to it reloads the data. RefreshAsync fetches one
 * summary from the dashboard service and rebuilds the stat tiles and the recent project and print
 * job lists from it. Labels turns the domain enums into display text and status classes. The
 * remaining commands only navigate to other pages; OpenProject also sets the current project
 * first.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Text;

namespace GarnoTra.App.ViewModels;

public sealed partial class DashboardViewModel : PageViewModel
{
    private readonly IDashboardService _dashboard;
    private readonly INavigator _navigator;
    private readonly IClock _clock;
    private readonly ILogger<DashboardViewModel> _logger;
    private readonly ICurrentProject _current;

    /// <summary>
    /// Tells "not loaded yet" apart from "loaded and empty", so the empty-state flags stay false
    /// until a refresh succeeds. It never returns to false.
    /// </summary>
    [ObservableProperty]
    private bool _hasLoaded;

    public DashboardViewModel(IDashboardService dashboard, INavigator navigator, IClock clock, ICurrentProject current, ILogger<DashboardViewModel> logger)
    {
        _dashboard = dashboard;
        _navigator = navigator;
        _clock = clock;
        _current = current;
        _logger = logger;

        // Built once. Each tile holds the command generated from the matching private method
        // below, for example ImportCommand from Import().
        QuickActions = new[]
        {
            new QuickAction("New project", "Start a new set of ID cards", "Icon.Plus", NewProjectCommand),
            new QuickAction("Import Excel", "Load records from .xlsx or .csv", "Icon.Import", ImportCommand),
            new QuickAction("Design a card", "Open the card designer", "Icon.Card", DesignCommand),
            new QuickAction("Print cards", "Send cards to a printer", "Icon.Printer", PrintCommand),
        };
    }

    public override string Title => "Dashboard";

    public override string Subtitle => "Overview of your projects, records and print activity";

    public ObservableCollection<StatTile> Stats { get; } = new();

    public ObservableCollection<RecentProjectItem> RecentProjects { get; } = new();

    public ObservableCollection<RecentPrintJobItem> RecentPrintJobs { get; } = new();

    public IReadOnlyList<QuickAction> QuickActions { get; }

    /// <summary>
    /// These flags are computed and raise no change events by themselves. RefreshAsync raises them
    /// by hand in its finally block.
    /// </summary>
    public bool HasNoProjects => HasLoaded && RecentProjects.Count == 0;

    public bool HasProjects => RecentProjects.Count > 0;

    public bool HasNoPrintJobs => HasLoaded && RecentPrintJobs.Count == 0;

    public bool HasPrintJobs => RecentPrintJobs.Count > 0;

    public override Task OnNavigatedToAsync(object? parameter) => RefreshAsync();

    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // The await comes before any Clear. If this call throws, the tiles and lists keep
            // whatever an earlier refresh put there.
            var summary = await _dashboard.GetSummaryAsync(5);
            // Read once, so every relative time in this refresh is measured from the same instant.
            var now = _clock.UtcNow;

            Stats.Clear();
            Stats.Add(new StatTile("Projects", summary.TotalProjects.ToString("N0"), "active", "Icon.Folder"));
            Stats.Add(new StatTile("Records", summary.TotalRecords.ToString("N0"), "imported", "Icon.Records"));
            Stats.Add(new StatTile("Templates", summary.TotalTemplates.ToString("N0"), "card designs", "Icon.Card"));
            Stats.Add(new StatTile("Pending cards", summary.PendingCards.ToString("N0"), "not yet printed", "Icon.Clock"));

            RecentProjects.Clear();
            foreach (var p in summary.RecentProjects)
            {
                // With "N0" formatting, 1200 records and 3 templates show as "1,200 records · 3
                // templates". The group separator depends on the current culture.
                RecentProjects.Add(new RecentProjectItem(p.Id, p.Name, Labels.ProjectType(p.Type), $"{p.RecordCount:N0} records · {p.TemplateCount:N0} templates", RelativeTime.Format(p.UpdatedUtc, now)));
            }

            RecentPrintJobs.Clear();
            foreach (var j in summary.RecentPrintJobs)
            {
                // Test prints get a " (test)" suffix, for example "Completed (test)". The style
                // class comes from the status alone, so a test print looks the same as a real one.
                RecentPrintJobs.Add(new RecentPrintJobItem(
                    j.ProjectName,
                    j.PrinterName,
                    Labels.PrintStatus(j.Status) + (j.IsTestPrint ? " (test)" : ""),
                    Labels.PrintStatusClass(j.Status),
                    $"{j.CardsSubmitted:N0} / {j.CardsRequested:N0} cards",
                    RelativeTime.Format(j.CreatedUtc, now)));
            }

            // Set only when the whole refresh succeeds, after all three collections are filled.
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Dashboard refresh failed");
            // The user sees this generic text; the exception details go only to the logger.
            ErrorMessage = "Could not load dashboard data. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
            // Runs on success and on failure. Collection changes and the generated HasLoaded
            // setter do not notify these computed properties.
            OnPropertyChanged(nameof(HasNoProjects));
            OnPropertyChanged(nameof(HasProjects));
            OnPropertyChanged(nameof(HasNoPrintJobs));
            OnPropertyChanged(nameof(HasPrintJobs));
        }
    }

    /// <summary>
    /// Passes ProjectsViewModel.OpenCreateForm as the navigation parameter, unlike ViewAllProjects,
    /// which passes none.
    /// </summary>
    [RelayCommand]
    private Task NewProject() => _navigator.NavigateToAsync(PageKey.Projects, ProjectsViewModel.OpenCreateForm);

    [RelayCommand]
    private Task ViewAllProjects() => _navigator.NavigateToAsync(PageKey.Projects);

    [RelayCommand]
    private Task Import() => _navigator.NavigateToAsync(PageKey.Import);

    [RelayCommand]
    private Task Design() => _navigator.NavigateToAsync(PageKey.Designer);

    [RelayCommand]
    private Task Print() => _navigator.NavigateToAsync(PageKey.Printing);

    [RelayCommand]
    private Task OpenProject(RecentProjectItem item)
    {
        // The current project is set before navigating, so the Records page already has it when it
        // opens.
        _current.Set(item.Id, item.Name);
        return _navigator.NavigateToAsync(PageKey.Records);
    }
}

public static class Labels
{
    /// <summary>
    /// Any value not listed, including undefined enum values, shows as "Other".
    /// </summary>
    public static string ProjectType(ProjectType t) => t switch
    {
        GarnoTra.Core.Domain.ProjectType.EmployeeId => "Employee ID",
        GarnoTra.Core.Domain.ProjectType.StudentId => "Student ID",
        GarnoTra.Core.Domain.ProjectType.VisitorPass => "Visitor pass",
        GarnoTra.Core.Domain.ProjectType.MembershipCard => "Membership card",
        GarnoTra.Core.Domain.ProjectType.EventBadge => "Event badge",
        _ => "Other",
    };

    /// <summary>
    /// Unlisted statuses fall back to the enum member name, or to the number for an undefined
    /// value.
    /// </summary>
    public static string PrintStatus(PrintJobStatus s) => s switch
    {
        PrintJobStatus.Queued => "Queued",
        PrintJobStatus.Submitted => "Sent to printer",
        PrintJobStatus.Completed => "Completed",
        PrintJobStatus.PartiallyFailed => "Partly failed",
        PrintJobStatus.Failed => "Failed",
        PrintJobStatus.Cancelled => "Cancelled",
        _ => s.ToString(),
    };

    /// <summary>
    /// Queued, Submitted and any unlisted status fall through to "info".
    /// </summary>
    public static string PrintStatusClass(PrintJobStatus s) => s switch
    {
        PrintJobStatus.Completed => "success",
        PrintJobStatus.Failed or PrintJobStatus.PartiallyFailed => "error",
        PrintJobStatus.Cancelled => "neutral",
        _ => "info",
    };
}
