namespace GarnoTra.App.ViewModels;

/// <summary>One print job for the print-job table above the print form.</summary>
public sealed record PrintJobItem(string When, string Printer, string Cards, string Status,
    string StatusClass, bool IsTest, string? Error)
{
    /// <summary>
    /// Null and empty both count as no error, so whitespace text still shows one.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);
}
