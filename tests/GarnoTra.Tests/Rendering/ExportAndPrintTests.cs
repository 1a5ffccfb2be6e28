/*
 * Runs PNG and PDF export and the print service against real Data services set up by CardWorld.
 * CardWorld creates one project with a two-colour logo in its folder, saves the sample template
 * over a new two-sided template, and adds three records. The export tests check file names, page
 * counts, PNG resolution and drawn content. The print tests use FolderCardPrinter, which writes
 * pages as PNG files into a folder so they can be counted and read back. No licence is installed,
 * so output is watermarked. Pdf reads just enough PDF text to count pages and the stroked lines in
 * deflated content streams.
 */
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using SkiaSharp;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Records;
using GarnoTra.Core.Services;
using GarnoTra.Data;
using GarnoTra.Rendering.Export;
using GarnoTra.Rendering.Printing;
using GarnoTra.Stubs;

namespace GarnoTra.Tests.Rendering;

public class ExportAndPrintTests
{
    [Fact]
    public async Task Png_export_writes_one_file_per_face_named_by_the_pattern()
    {
        await using var w = await CardWorld.CreateAsync();
        // With both sides requested, each of the three records gives a front and a back: six cards
        // and six files.
        var result = await w.Export().ExportAsync(new ExportRequest(w.ProjectId, w.TemplateId, ExportFormat.Png, w.Out,
            Sides: ExportSides.Both, FileNamePattern: "{{ID}}_{{Name}}"));

        Assert.Equal(6, result.CardCount);
        // Names come from the pattern plus a _front or _back suffix; the list is sorted so the
        // check does not depend on write order.
        Assert.Equal(["E-1001_Ann Lee_back.png", "E-1001_Ann Lee_front.png", "E-1002_Bo Chen_back.png",
            "E-1002_Bo Chen_front.png", "E-1003_Cy Diaz_back.png", "E-1003_Cy Diaz_front.png"],
            result.Files.Select(Path.GetFileName).Order());
        Assert.Empty(result.Issues);
        Assert.True(result.Watermarked); // no licence installed

        var png = File.ReadAllBytes(Path.Combine(w.Out, "E-1002_Bo Chen_front.png"));
        // The PNG carries 300 dpi in its metadata, which PngDpi reads back.
        Assert.Equal(300, PngDpi.ReadDpi(png));
        using var front = SKBitmap.Decode(png);
        // Blue at (15, 22) is the right half of the logo that CardWorld wrote into the project
        // folder.
        Assert.Equal(SKColors.Blue, Pixels.At(front, 15, 22)); // logo, from the project folder
        Assert.Equal("E-1002|Bo Chen", Pixels.Decode(front, 22, 14, 24, 24, ZXing.BarcodeFormat.QR_CODE));
    }

    [Fact]
    public async Task Pdf_export_makes_card_pages_or_sheets_with_crop_marks()
    {
        await using var w = await CardWorld.CreateAsync();
        var export = w.Export();
        // With no layout given, each face gets a page of its own.
        var request = new ExportRequest(w.ProjectId, w.TemplateId, ExportFormat.Pdf, w.Out, Sides: ExportSides.Both, PdfFileName: "cards.pdf");

        var cards = await export.ExportAsync(request);
        var sheets = await export.ExportAsync(request with { PdfLayout = PdfLayout.Sheets, PdfFileName = "sheets" });
        var plain = await export.ExportAsync(request with { PdfLayout = PdfLayout.Sheets, PdfFileName = "plain", Sheet = SheetOptions.Default with { CropMarks = false } });

        // Separators are normalised so the path comparison also holds with backslashes.
        Assert.Equal(w.Out + "/cards.pdf", Assert.Single(cards.Files).Replace('\\', '/'));
        // Three records × two faces give six pages.
        Assert.Equal(6, Pdf.PageCount(cards.Files[0]));
        // Three records fit one A4 sheet: a front page and a back page.
        Assert.Equal(2, Pdf.PageCount(sheets.Files[0]));
        Assert.Equal(6, sheets.CardCount);
        var marks = SheetLayout.Compute(85.6, 53.98, SheetOptions.Default).CropMarks.Count;
        // The front sheet and the back sheet each carry the full set of crop marks, so turning
        // marks off removes 2 × marks stroked lines; card pages draw none.
        Assert.Equal(2 * marks, Pdf.StrokedLines(sheets.Files[0]) - Pdf.StrokedLines(plain.Files[0]));
        Assert.Equal(0, Pdf.StrokedLines(cards.Files[0]));
    }

    [Fact]
    public async Task Printing_a_batch_writes_the_pages_records_the_job_and_marks_the_records()
    {
        await using var w = await CardWorld.CreateAsync();
        // With duplex not verified, a two-sided request is planned as two passes, as the last test
        // shows.
        var (print, printer, profile) = await w.PrintAsync(duplexVerified: false);
        var request = new PrintRequest(w.ProjectId, w.TemplateId, profile.Id);

        // No Sides value is given, so only fronts are planned, in SingleSide mode at 300 dpi.
        Assert.Equal(new PrintPlan(3, 3, TwoSidedMode.SingleSide, FolderCardPrinter.PrinterName, 300, false), await print.PlanAsync(request));
        // The confirm callback throws, so the print would fail if the service asked; a front-only
        // run never asks.
        var result = await print.PrintAsync(request, () => throw new InvalidOperationException("no backs to confirm"));

        Assert.True(result.Success);
        Assert.Equal((3, 3, true), (result.CardsSent, result.SubmittedRecordIds.Count, result.Watermarked));
        var pages = Directory.GetFiles(printer.Folder, "*.png").Order().ToList();
        Assert.Equal(3, pages.Count);
        // The page name carries the record range and a three-digit page number.
        Assert.EndsWith("(1–3 of 3)-p001.png", pages[0]);
        using (var first = SKBitmap.Decode(pages[0]))
            Assert.Equal(SKColors.Red, Pixels.At(first, 12, 6));

        var job = Assert.Single(await w.Get<IPrintJobService>().RecentAsync(w.ProjectId));
        Assert.Equal((PrintJobStatus.Completed, 3, 0, false), (job.Status, job.CardsSubmitted, job.CardsFailed, job.IsTestPrint));
        var rows = await w.Get<IRecordService>().QueryAsync(new RecordQuery(w.ProjectId));
        // Sending the batch moves every record to Submitted rather than Printed.
        Assert.All(rows.Items, r => Assert.Equal(RecordPrintStatus.Submitted, r.PrintStatus));
    }

    [Fact]
    public async Task A_test_card_is_printed_and_recorded_as_a_test_print()
    {
        await using var w = await CardWorld.CreateAsync();
        var (print, printer, profile) = await w.PrintAsync(duplexVerified: true);

        // includeBack adds a second page, giving two files and CardsSubmitted 2.
        var result = await print.PrintTestCardAsync(profile.Id, w.ProjectId, includeBack: true);

        Assert.True(result.Success);
        Assert.Equal(["GarnoTra test card-p001.png", "GarnoTra test card-p002.png"],
            Directory.GetFiles(printer.Folder).Select(Path.GetFileName).Order());
        // 0.05 mm past the inset lands on the box's left line, at mid height of the card.
        using (var card = SKBitmap.Decode(Path.Combine(printer.Folder, "GarnoTra test card-p001.png")))
            Assert.Equal(SKColors.Black, Pixels.At(card, CalibrationCard.BoxInsetMm + 0.05, 27)); // the inset box line
        var job = Assert.Single(await w.Get<IPrintJobService>().RecentAsync(w.ProjectId));
        Assert.Equal((PrintJobStatus.Completed, 2, true), (job.Status, job.CardsSubmitted, job.IsTestPrint));
    }

    [Fact]
    public async Task Two_pass_printing_asks_before_the_backs_and_stops_when_refused()
    {
        await using var w = await CardWorld.CreateAsync();
        var (print, printer, profile) = await w.PrintAsync(duplexVerified: false);
        var request = new PrintRequest(w.ProjectId, w.TemplateId, profile.Id, Sides: ExportSides.Both);
        var plan = await print.PlanAsync(request);
        // Both sides without a verified duplex printer become two passes, fronts then backs, six
        // cards in all.
        Assert.Equal((TwoSidedMode.TwoPass, 6), (plan.Mode, plan.Cards));

        int asked = 0;
        // Refusing at the prompt after the fronts cancels the job with three cards sent, and no
        // record is marked submitted.
        var refused = await print.PrintAsync(request, () => { asked++; return Task.FromResult(false); });
        Assert.Equal((1, true, 3), (asked, refused.Cancelled, refused.CardsSent));
        Assert.Equal(3, Directory.GetFiles(printer.Folder).Length);
        Assert.Empty(refused.SubmittedRecordIds);

        // The second run sends six more pages into the same folder, making nine files, and its job
        // completes beside the earlier cancelled one.
        var done = await print.PrintAsync(request, () => { asked++; return Task.FromResult(true); });
        Assert.Equal((2, true, 6), (asked, done.Success, done.CardsSent));
        Assert.Equal(9, Directory.GetFiles(printer.Folder).Length);
        var jobs = await w.Get<IPrintJobService>().RecentAsync(w.ProjectId);
        // Sorting the statuses keeps the check independent of the order RecentAsync lists the
        // jobs.
        Assert.Equal([PrintJobStatus.Completed, PrintJobStatus.Cancelled], jobs.Select(j => j.Status).Order());
    }
}

/// <summary>A temp data folder with the real Data services: one project, the sample template and three records.</summary>
internal sealed class CardWorld : IAsyncDisposable
{
    /// <summary>
    /// Holds the data, output and printer folders, and is deleted last on dispose.
    /// </summary>
    private readonly TempDir _dir = new();
    /// <summary>
    /// Only CreateAsync assigns this, so an instance is usable only when built through it.
    /// </summary>
    private ServiceProvider _services = null!;

    public Guid ProjectId { get; private set; }
    public Guid TemplateId { get; private set; }
    /// <summary>
    /// Reading Out creates the folder if needed; CreateDirectory does nothing when it already
    /// exists.
    /// </summary>
    public string Out => Directory.CreateDirectory(_dir.File("out")).FullName;

    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    public static async Task<CardWorld> CreateAsync()
    {
        var w = new CardWorld();
        var paths = new AppPaths(w._dir.File("data"));
        // UtcClock gives real wall-clock time to the services that take an IClock.
        w._services = new ServiceCollection().AddLogging().AddGarnoTraData(paths).AddSingleton(paths)
            .AddSingleton<IClock, UtcClock>().BuildServiceProvider();
        // The database is initialised before any service touches it.
        await w.Get<DatabaseInitializer>().InitializeAsync();

        w.ProjectId = (await w.Get<IProjectService>().CreateAsync(new CreateProjectRequest("Staff", ProjectType.EmployeeId, null))).Id;
        // The logo sits at the project folder root, matching the bare "logo.png" path in the
        // sample document.
        Directory.CreateDirectory(paths.ProjectDir(w.ProjectId));
        File.WriteAllBytes(Path.Combine(paths.ProjectDir(w.ProjectId), "logo.png"), Pixels.TwoColourPng(SKColors.Lime, SKColors.Blue));

        var templates = w.Get<ITemplateService>();
        w.TemplateId = (await templates.CreateAsync(new NewTemplateRequest(w.ProjectId, "Staff card", 85.6, 53.98, CardOrientation.Landscape, true))).Id;
        // Saving needs the template's current version, read straight back after the create.
        await templates.SaveAsync(w.TemplateId, Pixels.SampleDocument(), (await templates.GetAsync(w.TemplateId))!.Version);

        // Records are added through the DbContext directly, with ids E-1001 to E-1003 and the same
        // Dept field.
        await using var db = await w.Get<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        string[] names = ["Ann Lee", "Bo Chen", "Cy Diaz"];
        for (int i = 0; i < names.Length; i++)
            db.Records.Add(new CardRecord
            {
                ProjectId = w.ProjectId, ExternalId = $"E-100{i + 1}", DisplayName = names[i],
                FieldsJson = RecordFields.Serialize([new("Dept", "Sales")]), CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            });
        await db.SaveChangesAsync();
        return w;
    }

    /// <summary>
    /// ExportService is built by hand from services taken out of the container.
    /// </summary>
    public ExportService Export() => new(Get<IRecordService>(), Get<ITemplateService>(), Get<IPhotoService>(),
        NullLogger<ExportService>.Instance, Get<ILicenseService>());

    public async Task<(PrintService, FolderCardPrinter, PrinterProfileDto)> PrintAsync(bool duplexVerified)
    {
        // Sent pages land in a "printer" folder under the temp folder, which the print tests list
        // afterwards.
        var printer = new FolderCardPrinter(_dir.File("printer"));
        var profile = await Get<IPrinterProfileService>().SaveAsync(null,
            new PrinterProfileInput("Desk printer", FolderCardPrinter.PrinterName, 300, duplexVerified));
        // The print service is built around the folder printer, so each page it sends ends up as a
        // file.
        var print = new PrintService(Get<IRecordService>(), Get<ITemplateService>(), Get<IPhotoService>(), Get<IPrinterProfileService>(),
            Get<IPrintJobService>(), printer, Get<ILicenseService>(), Get<IClock>(), NullLogger<PrintService>.Instance);
        return (print, printer, profile);
    }

    public async ValueTask DisposeAsync()
    {
        // The provider is disposed first and SQLite's pooled connections are cleared next, so no
        // open handle blocks deleting the temp folder.
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    private sealed class UtcClock : IClock
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}

/// <summary>Just enough PDF reading for the tests: pages, and stroked straight lines in the page contents.</summary>
internal static class Pdf
{
    /// <summary>
    /// Counts "/Type /Page" entries; the negative lookahead keeps "/Pages" from matching.
    /// </summary>
    public static int PageCount(string file) => Regex.Matches(Latin1(File.ReadAllBytes(file)), @"/Type\s*/Page(?![a-zA-Z])").Count;

    /// <summary>Straight lines drawn as "x y m x y l S" in the (deflated) content streams.</summary>
    public static int StrokedLines(string file) => Streams(File.ReadAllBytes(file))
        .Sum(s => Regex.Matches(s, @"[-\d.]+ [-\d.]+ m\s+[-\d.]+ [-\d.]+ l\s+S").Count);

    private static IEnumerable<string> Streams(byte[] pdf)
    {
        var text = Latin1(pdf);
        // Each FlateDecode stream's data starts after the line holding the "stream" keyword and
        // ends at the next "endstream"; Singleline lets the lazy match cross the lines of the
        // dictionary.
        foreach (Match m in Regex.Matches(text, @"/FlateDecode.*?stream\r?\n", RegexOptions.Singleline))
        {
            // The slice may include the end-of-line bytes written before "endstream".
            int start = m.Index + m.Length, end = text.IndexOf("endstream", start, StringComparison.Ordinal);
            using var inflate = new ZLibStream(new MemoryStream(pdf, start, end - start), CompressionMode.Decompress);
            var plain = new MemoryStream();
            // The exception is swallowed so that whatever was inflated before it is still
            // returned.
            try { inflate.CopyTo(plain); } catch (InvalidDataException) { /* trailing end-of-line bytes */ }
            yield return Latin1(plain.ToArray());
        }
    }

    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so string positions found by the regexes are
    /// also byte offsets into the PDF.
    /// </summary>
    private static string Latin1(byte[] bytes) => Encoding.Latin1.GetString(bytes);
}
