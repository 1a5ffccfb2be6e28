/*
 * Drives the app shell by holding the sidebar entries and a separate settings entry, tracking the
 * page on screen, and switching pages through the public NavigateToAsync, which the Navigate
 * command also calls. A navigation first maps a sub-page key to the tab it sits under. It then
 * stops with a notice if that tab is unavailable, and lets the current page veto leaving. After
 * that it resolves the new page from the service provider, highlights the matching entry, shows
 * the page and asks it to load. A load failure is logged and becomes the page's error message
 * instead of escaping to the caller.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;

namespace GarnoTra.App.ViewModels;

/// <summary>
/// Shell state: the sidebar contents, the page currently shown, and navigation between them.
/// Pages are resolved from the service provider on demand.
/// </summary>
public sealed partial class MainWindowViewModel : ObservableObject, INavigator
{
    private readonly IServiceProvider _services;
    private readonly ILogger<MainWindowViewModel> _logger;

    /// <summary>
    /// Assigned only after the availability check and the leave veto have both passed.
    /// </summary>
    [ObservableProperty] private PageViewModel? _currentPage;

    public MainWindowViewModel(
        IServiceProvider services,
        INotificationService notifications,
        ILogger<MainWindowViewModel> logger)
    {
        _services = services;
        _logger = logger;
        Notifications = notifications;

        NavItems = new ObservableCollection<NavItemViewModel>
        {
            new(PageKey.Dashboard, "Dashboard", "Icon.Dashboard"),
            new(PageKey.Projects, "Projects", "Icon.Folder"),
            new(PageKey.Records, "Records", "Icon.Records"),
            new(PageKey.Designer, "Card Designer", "Icon.Card"),
            new(PageKey.Export, "Export", "Icon.Export"),
            new(PageKey.Printing, "Print", "Icon.Printer"),
        };
        // Settings is kept out of NavItems, so the lookup and the selection loop in
        // NavigateToAsync append it back in.
        SettingsItem = new NavItemViewModel(PageKey.Settings, "Settings", "Icon.Settings");
    }

    public string AppTitle => "GarnoTra";
    /// <summary>
    /// ToString(3) yields major.minor.build, for example "1.2.0". A missing version falls back to
    /// "0.0.0".
    /// </summary>
    public string AppVersion => typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    public ObservableCollection<NavItemViewModel> NavItems { get; }
    public NavItemViewModel SettingsItem { get; }
    public INotificationService Notifications { get; }

    [RelayCommand]
    private Task Navigate(PageKey key) => NavigateToAsync(key);

    public async Task NavigateToAsync(PageKey key, object? parameter = null)
    {
        // The template editor, import and photo pages have no tab of their own,
        // so the tab they live under stays lit.
        var navKey = key is PageKey.DesignerEdit ? PageKey.Designer
            : key is PageKey.Import or PageKey.Photos ? PageKey.Records
            : key;
        // First throws if no entry has navKey. Every key handled by the switch below maps to an
        // entry, so an unknown key fails here before reaching the switch's own exception.
        var item = NavItems.Concat([SettingsItem]).First(n => n.Key == navKey);
        if (!item.IsAvailable)
        {
            Notifications.Show($"{item.Title} is not available yet",
                $"This module arrives in {item.PendingPhase}.", NotificationKind.Info);
            return;
        }

        // The veto runs before the new page is resolved or the highlight moves, so a refused
        // navigation leaves both the view and the sidebar untouched.
        if (CurrentPage is { } current && !await current.CanLeaveAsync())
        {
            return; // the page asked us to stay (unsaved changes)
        }

        // Resolved with the original key, not navKey. For example, PageKey.Photos gets
        // PhotoMatchViewModel while the Records entry is the one highlighted.
        var page = key switch
        {
            PageKey.Dashboard => _services.GetRequiredService<DashboardViewModel>() as PageViewModel,
            PageKey.Projects => _services.GetRequiredService<ProjectsViewModel>(),
            PageKey.Settings => _services.GetRequiredService<SettingsViewModel>(),
            PageKey.Records => _services.GetRequiredService<RecordsViewModel>(),
            PageKey.Import => _services.GetRequiredService<ImportViewModel>(),
            PageKey.Photos => _services.GetRequiredService<PhotoMatchViewModel>(),
            PageKey.Designer => _services.GetRequiredService<TemplatesViewModel>(),
            PageKey.DesignerEdit => _services.GetRequiredService<GarnoTra.App.ViewModels.Designer.DesignerViewModel>(),
            PageKey.Export => _services.GetRequiredService<ExportViewModel>(),
            PageKey.Printing => _services.GetRequiredService<PrintViewModel>(),
            _ => throw new ArgumentOutOfRangeException(nameof(key), key, null),
        };

        foreach (var n in NavItems.Concat([SettingsItem]))
        {
            n.IsSelected = n.Key == navKey;
        }

        // Set before loading, so the page is already on screen when OnNavigatedToAsync runs and
        // can show its own error.
        CurrentPage = page;
        _logger.LogDebug("Navigated to {Page}", key);

        try
        {
            await page.OnNavigatedToAsync(parameter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Page {Page} failed to load", key);
            // The exception is swallowed after logging. Setting ErrorMessage turns HasError true,
            // so the page shows this text rather than crashing navigation.
            page.ErrorMessage = "This page could not be loaded. Details were written to the log file.";
        }
    }

    [RelayCommand]
    private void DismissNotification(Notification n) => Notifications.Dismiss(n);
}
