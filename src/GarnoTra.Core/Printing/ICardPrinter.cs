namespace GarnoTra.Core.Printing;

/// <summary>
/// Chooses how a run reaches both faces of a card.
/// </summary>
public enum TwoSidedMode
{
    /// <summary>
    /// Front face only; nothing is written to card backs.
    /// </summary>
    SingleSide = 0,
    /// <summary>One submission prints both faces. The normal path for YMCFO rewritable PVC.</summary>
    Duplex = 1,
    /// <summary>Front pass, operator flips per the printer's instruction, back pass.</summary>
    TwoPass = 2,
}

/// <summary>
/// Driver boundary for the physical card printer.
/// </summary>
public interface ICardPrinter
{
    /// <summary>
    /// Check before submitting; when false, UnavailableReason explains why to the operator.
    /// </summary>
    bool IsAvailable { get; }
    string UnavailableReason { get; }

    /// <summary>Every locally installed printer, including virtual ones (which are flagged, and usually not sensible targets).</summary>
    IReadOnlyList<string> InstalledPrinters();

    /// <summary>Capabilities actually probed on this machine — never cached from a profile, because drivers change.</summary>
    PrinterCapabilities Describe(string printerName);

    /// <summary>Submits print jobs. Throws on driver failure. Caller is responsible for serialising submissions.</summary>
    PrintSubmitResult Submit(PrintSubmission submission);
}
