using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace GarnoTra.App.Services;

/// <summary>Opens folders with the platform's file manager.</summary>
public sealed class SystemShell(ILogger<SystemShell> logger) : ISystemShell
{
    public bool OpenFolder(string path)
    {
        try
        {
            if (!Directory.Exists(path))
                return false;
            var opener = OperatingSystem.IsWindows() ? "explorer"
                : OperatingSystem.IsMacOS() ? "open"
                : "xdg-open";
            var start = new ProcessStartInfo(opener) { UseShellExecute = false };
            start.ArgumentList.Add(path);
            using var process = Process.Start(start);
            return process is not null;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not open folder {Path}", path);
            return false;
        }
    }
}
