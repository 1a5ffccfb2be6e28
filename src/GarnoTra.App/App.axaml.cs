using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Extensions.DependencyInjection;
using GarnoTra.Core;
using GarnoTra.App.ViewModels;
using GarnoTra.App.Views;

namespace GarnoTra.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            _ = StartAsync(desktop);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Database and licence first; the main window only once they are ready, else the startup error window.</summary>
    private async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var outcome = await CompositionRoot.StartAsync(desktop.Args ?? []);
        if (outcome.Shell is { } shell)
        {
            try
            {
                var window = new MainWindow { DataContext = shell };
                desktop.MainWindow = window;
                desktop.Exit += (_, _) => outcome.Services?.Dispose();
                window.Show();
                await shell.NavigateToAsync(PageKey.Dashboard);
                return;
            }
            catch (Exception ex)
            {
                outcome = new StartupOutcome(null, null, $"The main window could not be shown: {ex.Message}",
                    CompositionRoot.WriteCrashLog(outcome.Services?.GetService<AppPaths>(), ex));
            }
        }

        var shown = desktop.MainWindow;
        var error = new StartupErrorWindow(outcome.Error ?? "Unknown error.", outcome.CrashLogPath);
        desktop.MainWindow = error;
        error.Show();
        shown?.Close();
    }
}
