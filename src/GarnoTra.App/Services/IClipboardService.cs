namespace GarnoTra.App.Services;

/// <summary>System clipboard (UTF-8 text), via Avalonia's TopLevel clipboard.</summary>
public interface IClipboardService
{
    Task SetTextAsync(string text);
    /// <summary>
    /// The return type is non-nullable, so callers check for an empty string rather than null.
    /// </summary>
    Task<string> GetTextAsync();
}
