using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using GarnoTra.Core.Printing;

namespace GarnoTra.Printing.Windows;

/// <summary>One print job: the pages already rendered to PNGs, and where to send them.</summary>
public sealed record GdiPrintRequest(
    string PrinterName,
    string DocumentName,
    IReadOnlyList<CardPage> Pages,
    PrintCalibration Calibration,
    bool SelectCardPaper = true);

/// <summary>What became of a print job, as far as the spooler reported it.</summary>
public sealed record GdiPrintResult(
    bool Submitted,
    string? Error,
    int PagesSent,
    string? PaperUsed,
    bool Landscape,
    float DeviceDpiX,
    float DeviceDpiY,
    double HardMarginXmm,
    double HardMarginYmm,
    IReadOnlyList<string> Log);

/// <summary>
/// Sends finished card pages to a printer through the GDI printing subsystem.
/// </summary>
/// <remarks>
/// Every page is drawn with a single drawing call in millimetres (<c>PageUnit = Millimeters</c>),
/// so the placement worked out by <see cref="PrintPlacement"/> from the driver's hard margins and
/// the calibration is used as it stands, whatever the device resolution.
/// </remarks>
public static class GdiCardPrinter
{
    /// <summary>Names of every queue the local spooler knows.</summary>
    public static IReadOnlyList<string> InstalledPrinters()
        => [.. PrinterSettings.InstalledPrinters.Cast<string>()];

    /// <summary>Everything the driver behind a queue allows, for the Settings pane.</summary>
    /// <remarks>
    /// Every call that crosses into the driver is wrapped. Some drivers throw or return garbage
    /// from <see cref="PrinterSettings"/> and <see cref="PageSettings"/> getters, and an unguarded
    /// throw here would abort the caller. A value that cannot be read is described as empty,
    /// false or zero. Nothing here decides that a job may go to the printer.
    /// </remarks>
    public static PrinterCapabilities Describe(string printerName)
    {
        var ps = new PrinterSettings { PrinterName = printerName };
        if (!ps.IsValid)
        {
            // A queue that is not valid is described as unavailable, with empty lists and zero
            // margins.
            return new PrinterCapabilities(printerName, false, false, false, false,
                [], [], null, null, false, 0, 0);
        }

        // An unreadable paper or resolution list is shown as empty, so the other capabilities are
        // still described.
        var papers = Try(() => ps.PaperSizes.Cast<PaperSize>().Select(ToPaper).ToList(), []);
        var resolutions = Try(() => ps.PrinterResolutions.Cast<PrinterResolution>().Select(ToResolution).ToList(), []);
        var page = ps.DefaultPageSettings;

        return new PrinterCapabilities(
            ps.PrinterName,
            Try(() => ps.IsDefaultPrinter, false),
            true,
            Try(() => ps.CanDuplex, false),
            Try(() => ps.SupportsColor, false),
            papers,
            resolutions,
            Try(() => ToPaper(page.PaperSize), null),
            Try(() => ToResolution(page.PrinterResolution), null),
            Try(() => page.Landscape, false),
            Try(() => PrintPlacement.FromHundredthsOfInch(page.HardMarginX), 0),
            Try(() => PrintPlacement.FromHundredthsOfInch(page.HardMarginY), 0));
    }

    /// <summary>
    /// Sends the job. Every page goes through the same drawing code.
    /// </summary>
    /// <remarks>
    /// The drawing is done in millimetres. If drawing a page fails, the job is cancelled and no
    /// further pages are sent.
    /// </remarks>
    public static GdiPrintResult Print(GdiPrintRequest request)
    {
        // An empty job is refused here, since the PrintPage handler expects at least one page to
        // exist.
        if (request.Pages.Count == 0)
            throw new ArgumentException("Nothing to print.", nameof(request));

        var log = new List<string>();
        using var doc = new PrintDocument();

        doc.DocumentName = request.DocumentName;
        doc.PrinterSettings.PrinterName = request.PrinterName;

        // An invalid printer name is reported as a failed result, not thrown.
        if (!doc.PrinterSettings.IsValid)
            return Failed($"The printer \"{request.PrinterName}\" is not installed.", log);

        // No progress dialog; the job is spooled directly.
        doc.PrintController = new StandardPrintController();
        // With OriginAtMargins off, the Graphics origin is at the driver's printable-area corner,
        // which is why PrintPlacement is given the hard margins.
        doc.OriginAtMargins = false;

        // Portrait or landscape follows the card: the driver's Landscape flag has to agree with
        // the shape of the first page relative to the shape of the paper.
        var first = request.Pages[0];
        // A square card counts as portrait.
        var cardLandscape = first.WidthMm > first.HeightMm;
        var page = doc.DefaultPageSettings;
        // Zero margins leave all placement to PrintPlacement and the calibration.
        page.Margins = new Margins(0, 0, 0, 0);

        if (request.SelectCardPaper)
        {
            var driverPapers = doc.PrinterSettings.PaperSizes.Cast<PaperSize>().ToList();
            var match = PrintPlacement.FindCardPaper(
                driverPapers.Select(ToPaper), first.WidthMm, first.HeightMm, 1.5);

            if (match is not null)
            {
                // The match is mapped back to the driver's own PaperSize object by RawKind and
                // name together, because several driver papers can share one RawKind; First throws
                // if the pair is not found, which FindCardPaper's result from the same list should
                // rule out.
                var chosen = driverPapers.First(s => s.RawKind == match.RawKind && s.PaperName == match.Name);
                page.PaperSize = chosen;
                log.Add($"Paper: selected driver paper {match}.");
            }
            else
            {
                log.Add("Paper: the driver offers no card-sized paper; using its default. "
                    + "Check the driver's card size setting.");
            }
        }

        // This reads the paper actually in effect, either the card paper just chosen or the
        // driver's default, so the orientation test below works whether or not a card size was
        // found.
        var chosenPaper = ToPaper(page.PaperSize);
        var paperLandscape = chosenPaper.WidthMm > chosenPaper.HeightMm;
        // Landscape is set only when card and paper disagree in shape: a portrait card on
        // landscape-shaped paper, or a landscape card on portrait-shaped paper, turns the sheet so
        // the card fits.
        page.Landscape = cardLandscape != paperLandscape;

        log.Add($"Orientation: card is {(cardLandscape ? "landscape" : "portrait")}, "
            + $"driver Landscape = {page.Landscape}.");

        var index = 0;
        Exception? pageError = null;
        float dpiX = 0;
        float dpiY = 0;
        double hmX = 0;
        double hmY = 0;

        doc.PrintPage += (_, e) =>
        {
            try
            {
                var p = request.Pages[index];
                var g = e.Graphics ?? throw new InvalidOperationException("The driver supplied no drawing surface.");

                dpiX = g.DpiX;
                dpiY = g.DpiY;

                // The driver's own printable-area origin, read per page from the page being drawn.
                hmX = PrintPlacement.FromHundredthsOfInch(e.PageSettings.HardMarginX);
                // Hard margins are read again for each page, and the last values read are the ones
                // reported in the result.
                hmY = PrintPlacement.FromHundredthsOfInch(e.PageSettings.HardMarginY);

                // Drawing is in millimetres on the card sheet itself.
                g.PageUnit = GraphicsUnit.Millimeter;

                // When the device resolution equals the image's, pixels are copied 1:1.
                g.InterpolationMode = Math.Abs(dpiX - p.Dpi) < 0.5 && Math.Abs(dpiY - p.Dpi) < 0.5
                    ? InterpolationMode.NearestNeighbor
                    : InterpolationMode.HighQualityBicubic;
                // With Half pixel offset and no smoothing, a 1:1 copy lands on whole device pixels
                // rather than blending at the card's edges.
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.SmoothingMode = SmoothingMode.None;

                var placement = PrintPlacement.Place(p.WidthMm, p.HeightMm, hmX, hmY,
                    request.Calibration);

                using (var stream = new MemoryStream(p.Png))
                using (var bitmap = new Bitmap(stream))
                {
                    // The bitmap's DPI is set to the page's own value so its natural size matches
                    // WidthMm by HeightMm; DrawImage still scales it to the placement rectangle.
                    bitmap.SetResolution((float)p.Dpi, (float)p.Dpi);
                    g.DrawImage(bitmap, new RectangleF(
                        (float)placement.X, (float)placement.Y,
                        (float)placement.Width, (float)placement.Height));
                }

                log.Add($"Page {index + 1}: device {dpiX:0}×{dpiY:0} DPI, image {p.Dpi:0} DPI "
                    + $"({(Math.Abs(dpiX - p.Dpi) < 0.5 && Math.Abs(dpiY - p.Dpi) < 0.5 ? "1:1" : "resampled")}), "
                    + $"hard margins {hmX:0.##}/{hmY:0.##} mm, drawn at ({placement.X:0.##}, {placement.Y:0.##}) mm, "
                    + $"size {placement.Width:0.##} × {placement.Height:0.##} mm, page bounds {e.PageBounds.Width}×{e.PageBounds.Height} (1/100 in).");

                // index is advanced only after a page has been drawn and logged, so after a
                // failure it still points at the failed page and counts only pages drawn in full.
                index++;
                e.HasMorePages = index < request.Pages.Count;
            }
            catch (Exception ex)
            {
                // The exception is kept rather than rethrown, because a throw inside the PrintPage
                // handler would escape from doc.Print(); cancelling stops the spooler from asking
                // for more pages.
                pageError = ex;
                e.Cancel = true;
                e.HasMorePages = false;
            }
        };

        try
        {
            doc.Print();
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or InvalidOperationException)
        {
            // index here is the number of pages already drawn before the driver refused the job;
            // device DPI and hard margins are reported as zero on every failure.
            return Failed($"The driver refused the job: {ex.Message}", log, index, chosenPaper.ToString(), page.Landscape);
        }

        if (pageError is not null)
        {
            // Because index was never advanced for the failed page, index + 1 is the one-based
            // number of that page.
            return Failed($"Drawing page {index + 1} failed: {pageError.Message}", log,
                index, chosenPaper.ToString(), page.Landscape);
        }

        return new GdiPrintResult(true, null, index, chosenPaper.ToString(), page.Landscape,
            dpiX, dpiY, hmX, hmY, log);
    }

    static GdiPrintResult Failed(string error, List<string> log, int pages = 0,
        string? paper = null, bool landscape = false)
        => new(false, error, pages, paper, landscape, 0, 0, 0, 0, log);

    // System.Drawing.Common reports hundredths of an inch; convert once, at the boundary, so
    // everything above this class works in millimetres.
    static DriverPaperSize ToPaper(PaperSize p)
        => new(p.PaperName, p.RawKind, PrintPlacement.FromHundredthsOfInch(p.Width), PrintPlacement.FromHundredthsOfInch(p.Height));

    static DriverResolution ToResolution(PrinterResolution r)
        => new(r.Kind.ToString(), r.X, r.Y);

    /// <summary>
    /// Every exception is swallowed and the fallback returned; this is used only for descriptive
    /// reads.
    /// </summary>
    static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception) { return fallback; }
    }
}
