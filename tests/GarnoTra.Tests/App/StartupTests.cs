/*
 * Checks the composition root: that --data-dir chooses the data folder, that the container
 * resolves every page view model, that a started program's dashboard counts data created through
 * the services, and that an unusable data folder ends in an error outcome with a crash log and no
 * shell.
 */
using GarnoTra.App;
using GarnoTra.App.ViewModels;
using GarnoTra.App.ViewModels.Designer;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

public sealed class StartupTests
{
    [Fact]
    public void DataDirArgumentChoosesTheDataFolder()
    {
        using var dir = new TempDir();
        var paths = CompositionRoot.ResolvePaths(["--data-dir", dir.Path]);
        // Compared with the full path, as the resolved root is absolute.
        Assert.Equal(Path.GetFullPath(dir.Path), paths.Root);
    }

    [Fact]
    public void ContainerResolvesEveryPage()
    {
        using var dir = new TempDir();
        // Builds the container directly without StartAsync. Resolving each page fails fast on any
        // missing registration.
        using var services = CompositionRoot.BuildServices(new AppPaths(dir.Path));

        Type[] pages =
        [
            typeof(DashboardViewModel), typeof(ProjectsViewModel), typeof(RecordsViewModel), typeof(ImportViewModel),
            typeof(PhotoMatchViewModel), typeof(TemplatesViewModel), typeof(DesignerViewModel), typeof(ExportViewModel),
            typeof(PrintViewModel), typeof(SettingsViewModel),
        ];
        foreach (var page in pages)
            Assert.IsAssignableFrom<PageViewModel>(services.GetRequiredService(page));
        // INavigator resolves to the same instance as the shell, so page navigation changes the
        // shell's CurrentPage that other tests read.
        Assert.Same(services.GetRequiredService<MainWindowViewModel>(), services.GetRequiredService<INavigator>());
    }

    [Fact]
    public async Task DashboardCountsAProjectCreatedThroughTheServices()
    {
        using var dir = new TempDir();
        var outcome = await CompositionRoot.StartAsync(["--data-dir", dir.Path]);
        Assert.Null(outcome.Error);
        await using var services = outcome.Services!;

        await services.GetRequiredService<IProjectService>()
            .CreateAsync(new CreateProjectRequest("Staff 2025", ProjectType.EmployeeId, null));
        var dashboard = services.GetRequiredService<DashboardViewModel>();
        // The dashboard loads only on RefreshAsync. Its stats are strings: one project, zero
        // records.
        await dashboard.RefreshAsync();

        Assert.False(dashboard.HasError);
        Assert.Equal("1", dashboard.Stats.Single(s => s.Label == "Projects").Value);
        Assert.Equal("0", dashboard.Stats.Single(s => s.Label == "Records").Value);
        Assert.Equal("Staff 2025", Assert.Single(dashboard.RecentProjects).Name);
    }

    [Fact]
    public async Task UnusableDataFolderEndsInTheStartupError()
    {
        using var dir = new TempDir();
        // A file sits where a folder would be needed, so the data folder below it cannot be
        // created.
        File.WriteAllText(dir.File("not-a-folder"), "");
        var dataDir = Path.Combine(dir.File("not-a-folder"), "data");

        var outcome = await CompositionRoot.StartAsync(["--data-dir", dataDir]);

        // Startup fails with no shell, an error naming the path, and a crash log on disk.
        Assert.Null(outcome.Shell);
        Assert.Contains(dataDir, outcome.Error);
        Assert.True(File.Exists(outcome.CrashLogPath));
    }
}
