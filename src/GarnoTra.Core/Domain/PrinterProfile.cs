namespace GarnoTra.Core.Domain;

/// <summary>
/// A user-verified mapping from the app's print contract to one Windows printer. The product must
/// not guess duplex — the user runs a one-card test and checks which side printed where.
/// </summary>
public class PrinterProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Display name; SystemPrinterName is what is sent to Windows.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>Windows printer name (UNC queue name for network printers).</summary>
    public required string SystemPrinterName { get; set; }

    /// <summary>
    /// The named adapter/driver used for this device. Starts as "windows-driver".
    /// </summary>
    public string AdapterKey { get; set; } = "windows-driver";

    /// <summary>
    /// Dots per inch, 300 unless the profile sets otherwise.
    /// </summary>
    public int Dpi { get; set; } = 300;

    /// <summary>
    /// Whether the user has verified the manual two-pass route end to end on this device.
    /// </summary>
    public bool DuplexVerified { get; set; }

    /// <summary>Fine offsets the user dials in after the test print, in millimetres.</summary>
    public double OffsetXMm { get; set; }
    /// <summary>
    /// Added to the placement to correct where this device actually prints.
    /// </summary>
    public double OffsetYMm { get; set; }

    /// <summary>
    /// One profile is meant to be the default.
    /// </summary>
    public bool IsDefault { get; set; }
}
