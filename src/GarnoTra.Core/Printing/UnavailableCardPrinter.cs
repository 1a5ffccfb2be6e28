namespace GarnoTra.Core.Printing;

/// <summary>
/// The implementation for systems without a printing component. <see cref="Submit"/> just returns an error.
/// </summary>
public sealed class UnavailableCardPrinter : ICardPrinter
{
    /// <summary>
    /// Always false, so callers can branch on this instead of calling Submit and reading the error.
    /// </summary>
    public bool IsAvailable => false;

    public string UnavailableReason =>
        "Printing works on Windows. On this computer, use Export → PDF and print the PDF.";

    public IReadOnlyList<string> InstalledPrinters() => [];

    /// <summary>
    /// Reports every capability as off, with empty lists and zero sizes, for whatever name is
    /// passed.
    /// </summary>
    public PrinterCapabilities Describe(string printerName) =>
        new(printerName, false, false, false, false, [], [], null, null, false, 0, 0);

    /// <summary>
    /// Nothing is sent, so PagesSent is 0 and the log empty; the error is the same text as
    /// UnavailableReason.
    /// </summary>
    public PrintSubmitResult Submit(PrintSubmission submission) =>
        new(false, UnavailableReason, 0, []);
}
