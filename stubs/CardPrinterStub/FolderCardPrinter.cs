// STAND-IN, not the real thing. A card printer is a device that cannot be had on this machine, and
// the real path (WindowsCardPrinter) needs the Windows spooler. This ICardPrinter offers one
// printer, "Stand-in card printer", and "prints" a job by writing each page's PNG into a folder.
// The App uses it when GARNOTRA_PRINT_FOLDER names a folder; the tests use it too.
using GarnoTra.Core.Export;
using GarnoTra.Core.Printing;

namespace GarnoTra.Stubs;

/// <summary>A pretend card printer that writes each submitted page as a PNG file into <see cref="Folder"/>.</summary>
public sealed class FolderCardPrinter(string folder) : ICardPrinter
{
    /// <summary>The one printer this stand-in offers.</summary>
    public const string PrinterName = "Stand-in card printer";

    private static readonly DriverPaperSize Cr80 = new("CR80 card", 256, 85.6, 54.0);
    private static readonly DriverResolution Dpi300 = new("Custom", 300, 300);
    private readonly object _gate = new();

    /// <summary>Where the pages go.</summary>
    public string Folder { get; } = Path.GetFullPath(folder);

    public bool IsAvailable => true;

    public string UnavailableReason => "";

    public IReadOnlyList<string> InstalledPrinters() => [PrinterName];

    public PrinterCapabilities Describe(string printerName) => printerName == PrinterName
        ? new PrinterCapabilities(PrinterName, IsDefault: true, IsValid: true, CanDuplex: true, SupportsColor: true,
            [Cr80, new DriverPaperSize("A4", 9, 210, 297)], [Dpi300, new DriverResolution("Custom", 600, 600)],
            Cr80, Dpi300, DefaultLandscape: true, HardMarginXmm: 0, HardMarginYmm: 0)
        : new PrinterCapabilities(printerName, false, false, false, false, [], [], null, null, false, 0, 0);

    /// <summary>
    /// Writes the pages as <c>&lt;DocumentName&gt;-p001.png</c>, <c>-p002.png</c>… (the name made safe for
    /// files; never overwriting: a taken name gets " (2)"). Refuses any printer but its own, as a
    /// spooler does.
    /// </summary>
    public PrintSubmitResult Submit(PrintSubmission submission)
    {
        if (submission.PrinterName != PrinterName)
            return new PrintSubmitResult(false, $"The printer \"{submission.PrinterName}\" is not installed.", 0, []);
        if (submission.Pages.Count == 0)
            throw new ArgumentException("Nothing to print.", nameof(submission));

        var log = new List<string> { $"Stand-in printer: job \"{submission.DocumentName}\", calibration {submission.Calibration}." };
        var baseName = FileNaming.Sanitize(submission.DocumentName, "job");
        // One job at a time, so two jobs with the same name cannot pick the same file.
        lock (_gate)
        {
            Directory.CreateDirectory(Folder);
            var names = new UniqueFileNames(Folder);
            for (var i = 0; i < submission.Pages.Count; i++)
            {
                var page = submission.Pages[i];
                var path = names.Next($"{baseName}-p{i + 1:000}", ".png");
                File.WriteAllBytes(path, page.Png);
                log.Add($"Page {i + 1}: {page.WidthMm:0.##} × {page.HeightMm:0.##} mm at {page.Dpi} DPI -> {Path.GetFileName(path)}");
            }
        }
        return new PrintSubmitResult(true, null, submission.Pages.Count, log);
    }
}
