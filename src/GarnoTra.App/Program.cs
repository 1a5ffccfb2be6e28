using Avalonia;

namespace GarnoTra.App;

internal static class Program
{
    /// <summary>Arguments: <c>--data-dir "&lt;path&gt;"</c> chooses the data folder.</summary>
    [STAThread]
    public static int Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .LogToTrace();
}
