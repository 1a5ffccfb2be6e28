namespace GarnoTra.Core.Printing;

/// <summary>One job for <see cref="ICardPrinter.Submit"/>: rendered pages in print order.</summary>
public sealed record PrintSubmission(
    string PrinterName,
    string DocumentName,
    IReadOnlyList<PrintPage> Pages,
    PrintCalibration Calibration);

/// <summary>One card face, rendered as PNG at <paramref name="Dpi"/> for a card of the given size.</summary>
public sealed record PrintPage(byte[] Png, double WidthMm, double HeightMm, int Dpi);
