/*
 * Adapts the card-printer interface to a GDI helper: printer listing turns any exception into an
 * empty list, capability queries pass straight through, and each submitted page is copied into a
 * GDI request whose result is mapped back field for field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarnoTra.Core.Printing;

namespace GarnoTra.Printing.Windows;

/// <summary>
/// <see cref="ICardPrinter"/> over the Windows spooler (GDI-based): installed-printer
/// discovery, capability probing and job submission.
/// </summary>
public sealed class WindowsCardPrinter : ICardPrinter
{
    /// <summary>
    /// Availability is reported unconditionally, with an empty reason.
    /// </summary>
    public bool IsAvailable => true;
    public string UnavailableReason => "";

    public IReadOnlyList<string> InstalledPrinters()
    {
        // Any exception yields an empty list, so callers see the same result as having no printers
        // installed.
        try { return GdiCardPrinter.InstalledPrinters(); }
        catch (Exception) { return Array.Empty<string>(); }
    }

    public PrinterCapabilities Describe(string printerName)
        => GdiCardPrinter.Describe(printerName);

    public PrintSubmitResult Submit(PrintSubmission s)
    {
        var result = GdiCardPrinter.Print(new GdiPrintRequest(
            s.PrinterName,
            s.DocumentName,
            s.Pages.Select(p => new CardPage(p.Png, p.WidthMm, p.HeightMm, p.Dpi)).ToList(),
            s.Calibration,
            true));
        return new PrintSubmitResult(result.Submitted, result.Error, result.PagesSent, result.Log);
    }
}
