/*
 * Resolves the data folder from the command line, the environment or local application data, then
 * registers the app's services and page view models in one container. StartAsync runs ResolvePaths
 * and BuildServices, initializes the database and refreshes the licence, and only then resolves
 * the shell. Any failure on that path is returned as a StartupOutcome with a message and a crash
 * log path rather than thrown.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.App.ViewModels.Designer;
using GarnoTra.Core;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Data;
using GarnoTra.Printing.Windows;
using GarnoTra.Rendering.Export;
using GarnoTra.Rendering.Printing;
using GarnoTra.Stubs;

namespace GarnoTra.App;

/// <summary>What the start produced: the shell to show, or the message for the startup error window.</summary>
public sealed record StartupOutcome(ServiceProvider? Services, MainWindowViewModel? Shell, string? Error, string? CrashLogPath);

/// <summary>Builds the container and runs the start steps that come before the main window.</summary>
public static class CompositionRoot
{
    public const string DataDirVariable = "GARNOTRA_DATA_DIR";
    public const string PrintFolderVariable = "GARNOTRA_PRINT_FOLDER";

    /// <summary><c>--data-dir "&lt;path&gt;"</c>, else GARNOTRA_DATA_DIR, else GarnoTra under local application data.</summary>
    public static AppPaths ResolvePaths(IReadOnlyList<string> args)
    {
        // The first matching argument wins. A bare --data-dir with nothing after it is skipped and
        // the scan continues, so ["--data-dir", "D:\Cards"] gives D:\Cards, while ["--data-dir"]
        // alone falls through to the environment variable.
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == "--data-dir" && i + 1 < args.Count)
                return new AppPaths(args[i + 1]);
            // The ordinal prefix check is case-sensitive, so --Data-Dir=... is not recognised.
            if (args[i].StartsWith("--data-dir=", StringComparison.Ordinal))
                return new AppPaths(args[i]["--data-dir=".Length..]);
        }
        var fromEnvironment = Environment.GetEnvironmentVariable(DataDirVariable);
        // A variable that is set but blank counts as unset.
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return new AppPaths(fromEnvironment);
        return new AppPaths(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
            "GarnoTra"));
    }

    public static ServiceProvider BuildServices(AppPaths paths)
    {
        var services = new ServiceCollection();
        // Categories starting with Microsoft or System keep only warnings and above, while the
        // app's own categories log from Information up.
        services.AddLogging(log => log
            .SetMinimumLevel(LogLevel.Information)
            .AddFilter("Microsoft", LogLevel.Warning)
            .AddFilter("System", LogLevel.Warning)
            .AddFile(Path.Combine(paths.LogsDir, "garnotra-{Date}.log")));
        services.AddSingleton(paths);
        services.AddGarnoTraData(paths);
        services.AddSingleton<IClock, SystemClock>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddSingleton<IPrintService, PrintService>();
        // The printer is chosen once, when the container is built, and that one instance serves
        // every consumer.
        services.AddSingleton(CreateCardPrinter());

        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<IFilePickerService, FilePickerService>();
        services.AddSingleton<INotificationService, NotificationService>();
        services.AddSingleton<IClipboardService, ClipboardService>();
        services.AddSingleton<ISystemShell, SystemShell>();
        services.AddSingleton<ICurrentProject, CurrentProject>();

        services.AddSingleton<MainWindowViewModel>();
        // INavigator resolves to the same MainWindowViewModel singleton, so navigation requests
        // reach the shell on screen rather than a second copy.
        services.AddSingleton<INavigator>(sp => sp.GetRequiredService<MainWindowViewModel>());

        // Pages keep their state between visits, except the designer: a new one per template opened.
        services.AddSingleton<DashboardViewModel>();
        services.AddSingleton<ProjectsViewModel>();
        services.AddSingleton<RecordsViewModel>();
        services.AddSingleton<ImportViewModel>();
        services.AddSingleton<PhotoMatchViewModel>();
        services.AddSingleton<TemplatesViewModel>();
        services.AddTransient<DesignerViewModel>();
        services.AddSingleton<ExportViewModel>();
        services.AddSingleton<PrintViewModel>();
        services.AddSingleton<SettingsViewModel>();
        return services.BuildServiceProvider();
    }

    /// <summary>The Windows spooler on Windows; elsewhere the folder stand-in when GARNOTRA_PRINT_FOLDER is set.</summary>
    private static ICardPrinter CreateCardPrinter()
    {
        // Windows always gets the spooler printer, even when GARNOTRA_PRINT_FOLDER is set.
        if (OperatingSystem.IsWindows())
            return new WindowsCardPrinter();
        var folder = Environment.GetEnvironmentVariable(PrintFolderVariable);
        return string.IsNullOrWhiteSpace(folder) ? new UnavailableCardPrinter() : new FolderCardPrinter(folder);
    }

    /// <summary>
    /// Database, licence, then the shell's view model. Never throws: a failure comes back as the
    /// message for the startup error window, with the crash log written where that was possible.
    /// </summary>
    public static async Task<StartupOutcome> StartAsync(IReadOnlyList<string> args)
    {
        AppPaths? paths = null;
        ServiceProvider? services = null;
        try
        {
            paths = ResolvePaths(args);
            services = BuildServices(paths);
            // The database is initialized before the licence is refreshed and before the shell is
            // resolved.
            await services.GetRequiredService<DatabaseInitializer>().InitializeAsync();

            var license = services.GetRequiredService<ILicenseService>();
            await license.RefreshAsync();
            var logger = services.GetRequiredService<ILoggerFactory>().CreateLogger("GarnoTra.App.Startup");
            // The online check is not awaited, so a slow server does not delay the window, and its
            // failure is only logged as a warning.
            _ = Task.Run(async () =>
            {
                try { await license.CheckOnlineAsync(); }
                catch (Exception ex) { logger.LogWarning(ex, "Online licence check failed"); }
            });

            logger.LogInformation("GarnoTra started with data folder {Root}", paths.Root);
            return new StartupOutcome(services, services.GetRequiredService<MainWindowViewModel>(), null, null);
        }
        catch (Exception ex)
        {
            // GetService is used instead of GetRequiredService, so a provider without a logger
            // factory cannot throw again inside the handler.
            services?.GetService<ILoggerFactory>()?.CreateLogger("GarnoTra.App.Startup").LogCritical(ex, "Startup failed");
            // The half-built provider is disposed here, because the failed outcome hands no
            // provider to the caller.
            if (services is not null)
                await services.DisposeAsync();
            // paths is null only when ResolvePaths itself threw, so the message then leaves out
            // the folder.
            var where = paths is null ? "" : $" with the data folder {paths.Root}";
            return new StartupOutcome(null, null, $"Starting{where} failed: {ex.Message}", WriteCrashLog(paths, ex));
        }
    }

    /// <summary>The crash log's path, in the logs folder or else the temp folder; null when neither can be written.</summary>
    public static string? WriteCrashLog(AppPaths? paths, Exception ex)
    {
        // The name uses UTC time to the second, for example crash-20250305-141502.log.
        var name = $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss}.log";
        // The logs folder is tried first, then GarnoTra under the temp path. A null LogsDir skips
        // straight to the temp folder.
        foreach (var folder in new[] { paths?.LogsDir, Path.Combine(Path.GetTempPath(), "GarnoTra") })
        {
            if (folder is null)
                continue;
            // Any failure in creating the folder or writing the file moves on to the next folder
            // instead of escaping. This matters because the method runs inside StartAsync's error
            // handler.
            try
            {
                Directory.CreateDirectory(folder);
                var file = Path.Combine(folder, name);
                File.WriteAllText(file, $"{DateTime.UtcNow:O}\n{ex}\n");
                return file;
            }
            catch (Exception)
            {
                // Try the next place.
            }
        }
        // This is reached only when both folders failed, so the caller gets a message but no log
        // path.
        return null;
    }
}
