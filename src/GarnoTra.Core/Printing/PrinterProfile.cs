namespace GarnoTra.Core.Printing;

/// <summary>
/// The printing knowledge about a specific printer: which Windows printer it is, what resolution it
/// renders at, and which calibration it needs.
/// </summary>
public sealed record PrinterProfileDto(
    Guid Id,
    string Name,
    string SystemPrinterName,
    int Dpi,
    bool DuplexVerified,
    double OffsetXMm,
    double OffsetYMm,
    bool IsDefault,
    DateTime? LastTestPrintUtc)
{
    public PrintCalibration Calibration => new(OffsetXMm, OffsetYMm);

    /// <remarks>
    /// <see cref="Name"/> is the *profile's* label, not the system queue's — this is a printer's
    /// primary display text, which is what lets the UI bind to <see cref="PrinterProfileDto"/> directly
    /// instead of a display-specific wrapper.
    /// </remarks>
    public override string ToString() => Name;
}

/// <summary>What's entered when adding or editing a profile.</summary>
public sealed record PrinterProfileInput(
    string Name,
    string SystemPrinterName,
    int Dpi = 300,
    bool DuplexVerified = false,
    double OffsetXMm = 0,
    double OffsetYMm = 0,
    bool IsDefault = false);

/// <summary>Checking a new or edited profile before it's saved.</summary>
public static class PrinterProfileRules
{
    /// <summary>Sensible bounds for the resolution. A typical desktop printer is 300–600 DPI.</summary>
    public const int MinDpi = 150;
    public const int MaxDpi = 1200;

    public static string? Validate(PrinterProfileInput i)
    {
        if (string.IsNullOrWhiteSpace(i.Name))
        {
            return "Give the printer a name.";
        }

        // Length is measured after trimming, so surrounding spaces don't count toward the
        // 120-character limit.
        if (i.Name.Trim().Length > 120)
        {
            return "The name is too long (120 characters at most).";
        }

        if (string.IsNullOrWhiteSpace(i.SystemPrinterName))
        {
            return "Choose the installed printer.";
        }

        // Both bounds are inclusive: 150 and 1200 pass, 149 and 1201 fail.
        if (i.Dpi is < MinDpi or > MaxDpi)
        {
            return $"Resolution must be between {MinDpi} and {MaxDpi} DPI.";
        }

        // NaN or infinity would pass range checks that rely on comparisons, so they are rejected
        // here first.
        if (!double.IsFinite(i.OffsetXMm) || !double.IsFinite(i.OffsetYMm))
        {
            return "Offsets must be numbers.";
        }

        // Offset range rules come from PrintCalibration; null from it means the whole profile is
        // valid.
        return new PrintCalibration(i.OffsetXMm, i.OffsetYMm).Validate();
    }
}
