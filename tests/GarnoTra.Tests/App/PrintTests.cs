/*
 * Tests the print page against a data host whose printer writes every card side as a PNG into a
 * temporary folder. It covers printer profile setup, test prints, two-sided batches, marking
 * records printed and the case where no printer is available. Dialogs answers each question by its
 * title and records the titles in the order they were asked. World imports five records, adds a
 * two-sided template and builds the page by hand, each page getting its own CurrentProject and
 * NotificationService. Pages counts the PNG files written so far.
 */
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Import;
using GarnoTra.Core.Licensing;
using GarnoTra.Core.Printing;
using GarnoTra.Core.Services;
using GarnoTra.Rendering.Printing;
using GarnoTra.Stubs;
using GarnoTra.Tests.Data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarnoTra.Tests.App;

public sealed class PrintTests
{
    /// <summary>Answers each dialog by its title and remembers the titles asked.</summary>
    private sealed class Dialogs(Dictionary<string, int> answers) : IDialogService
    {
        /// <summary>
        /// Titles in the order asked, so a test can check both which dialogs appeared and their
        /// sequence.
        /// </summary>
        public readonly List<string> Asked = [];

        public Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1)
        {
            Asked.Add(title);
            // The answer is a button index; a title with no entry gets -1.
            return Task.FromResult(answers.TryGetValue(title, out var answer) ? answer : -1);
        }

        /// <summary>
        /// Every prompt returns null.
        /// </summary>
        public Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK") =>
            Task.FromResult<string?>(null);
    }

    /// <summary>A project with five records and a two-sided template, printing to the stand-in printer.</summary>
    private sealed class World : IDisposable
    {
        public required DataHost Host { get; init; }
        public required string Folder { get; init; }
        public required Guid ProjectId { get; init; }

        public static async Task<World> StartAsync(ICardPrinter? printer = null)
        {
            // A new Guid-named folder per world keeps one test's printed pages out of another's
            // count.
            var folder = Path.Combine(Path.GetTempPath(), "garnotra-printed-" + Guid.NewGuid().ToString("N"));
            // The printer is a singleton: the given one, or a FolderCardPrinter writing into the
            // folder. The print service is registered alongside it.
            var host = await DataHost.StartAsync(s => s
                .AddSingleton(printer ?? new FolderCardPrinter(folder))
                .AddSingleton<IPrintService, PrintService>());
            var projectId = await host.ProjectAsync();
            // Five records, E-1 to E-5, are imported with the Skip policy, each with a name and a
            // date.
            await host.ImportAsync(projectId, DuplicatePolicy.Skip,
                ["E-1", "Ann Lee", "01/02/1990"], ["E-2", "Bo Chen", "02/03/1991"], ["E-3", "Cy Diaz", "03/04/1992"],
                ["E-4", "Di Evans", "04/05/1993"], ["E-5", "Ed Fox", "05/06/1994"]);
            // HasBack: true gives the template a back side, which test prints and two-sided
            // batches need.
            await host.Get<ITemplateService>().CreateAsync(
                new NewTemplateRequest(projectId, "Staff card", 85.6, 53.98, CardOrientation.Landscape, HasBack: true));
            return new World { Host = host, Folder = folder, ProjectId = projectId };
        }

        public async Task<PrintViewModel> PageAsync(Dialogs dialogs, PrintArgs? args = null)
        {
            var page = new PrintViewModel(Host.Get<IProjectService>(), new CurrentProject(), Host.Get<ITemplateService>(),
                Host.Get<IRecordService>(), Host.Get<IPrintService>(), Host.Get<IPrinterProfileService>(),
                Host.Get<IPrintJobService>(), Host.Get<ICardPrinter>(), dialogs, new NotificationService(),
                Host.Get<ILicenseService>(), Host.Clock, NullLogger<PrintViewModel>.Instance);
            await page.OnNavigatedToAsync(args);
            return page;
        }

        /// <summary>
        /// Returns an empty array while nothing has been printed and the folder does not yet exist.
        /// </summary>
        public string[] Pages() => Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.png") : [];

        public async Task<IReadOnlyList<RecordRow>> RecordsAsync() =>
            (await Host.Get<IRecordService>().QueryAsync(new RecordQuery(ProjectId))).Items;

        public void Dispose()
        {
            Host.Dispose();
            // A folder that was never created throws DirectoryNotFoundException, which is an
            // IOException and is ignored here.
            try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
        }
    }

    /// <summary>Adds the stand-in printer through the page's setup form, as a user does.</summary>
    private static async Task AddPrinterAsync(PrintViewModel page, bool duplex = false)
    {
        // The setup form opens filled in from the installed printer, so saving needs only the
        // duplex choice.
        page.AddPrinterCommand.Execute(null);
        page.FormDuplex = duplex;
        await page.SavePrinterCommand.ExecuteAsync(null);
    }

    [Fact]
    public async Task Printer_profiles_are_added_from_the_installed_printers_edited_and_deleted()
    {
        using var w = await World.StartAsync();
        // The answer 1 to "Remove printer" lets the deletion go ahead, as the assertions after it
        // show.
        var dialogs = new Dialogs(new() { ["Remove printer"] = 1 });
        var page = await w.PageAsync(dialogs);
        Assert.True(page.HasNoProfiles);

        page.AddPrinterCommand.Execute(null);
        Assert.True(page.IsSetupOpen);
        // The form is filled in from the only installed printer: its name for both printer and
        // profile name, and default set to true.
        Assert.Equal([FolderCardPrinter.PrinterName], page.InstalledPrinters);
        Assert.Equal((FolderCardPrinter.PrinterName, FolderCardPrinter.PrinterName, true),
            (page.FormPrinter, page.FormName, page.FormDefault));
        // A name of only whitespace is rejected, and the form stays open with an error.
        page.FormName = " ";
        await page.SavePrinterCommand.ExecuteAsync(null);
        Assert.Equal("Give the printer a name.", page.FormError);
        Assert.True(page.IsSetupOpen);

        page.FormName = "Desk printer";
        await page.SavePrinterCommand.ExecuteAsync(null);
        Assert.False(page.IsSetupOpen);
        Assert.Equal("Desk printer", Assert.Single(page.Profiles).Name);

        page.EditPrinterCommand.Execute(null);
        Assert.Equal("Edit printer", page.SetupTitle);
        // DPI is chosen from the page's options, and the offsets are entered as decimals in
        // millimetres.
        page.FormDpi = page.DpiOptions.Single(d => d.Value == 600);
        page.FormOffsetX = 0.5m;
        page.FormOffsetY = -1.25m;
        page.FormDuplex = true;
        await page.SavePrinterCommand.ExecuteAsync(null);
        var saved = Assert.Single(page.Profiles);
        // The saved profile holds the offsets as 0.5 and -1.25, duplex marked as verified and the
        // profile still the default.
        Assert.Equal((600, 0.5, -1.25, true, true), (saved.Dpi, saved.OffsetXMm, saved.OffsetYMm, saved.DuplexVerified, saved.IsDefault));
        Assert.Same(saved, page.SelectedProfile);
        // The info line shows each offset with its sign, as +0.5 and -1.25.
        Assert.Contains("600 DPI · offset X +0.5 mm, Y -1.25 mm · two-sided printing verified", page.ProfileInfo);

        await page.DeletePrinterCommand.ExecuteAsync(null);
        // Deleting asks exactly one question, the removal confirmation.
        Assert.Equal(["Remove printer"], dialogs.Asked);
        Assert.Empty(page.Profiles);
        Assert.Empty(await w.Host.Get<IPrinterProfileService>().ListAsync());
    }

    [Fact]
    public async Task A_test_card_is_printed_and_the_page_no_longer_asks_for_one()
    {
        using var w = await World.StartAsync();
        var page = await w.PageAsync(new Dialogs([]));
        await AddPrinterAsync(page, duplex: true);
        // A new profile asks for a test print until one has been made.
        Assert.True(page.NeedsTestPrint);

        // Including the back prints a front and a back, giving the two PNG files counted below.
        page.TestIncludesBack = true;
        Assert.True(page.TestPrintCommand.CanExecute(null));
        await page.TestPrintCommand.ExecuteAsync(null);

        Assert.Null(page.ErrorMessage);
        Assert.Equal(2, w.Pages().Length);
        Assert.False(page.NeedsTestPrint);
        Assert.Contains("last test print", page.ProfileInfo);
        var job = Assert.Single(page.History);
        // Test prints appear in the history marked "(test)", counting both sides as cards.
        Assert.Equal(("Completed (test)", "2 / 2 cards", FolderCardPrinter.PrinterName), (job.Status, job.Cards, job.Printer));
    }

    [Fact]
    public async Task A_two_sided_batch_prints_fronts_then_backs_after_the_pile_is_turned()
    {
        using var w = await World.StartAsync();
        // Both dialogs are answered so the run continues past the missing test print and past
        // turning the pile.
        var dialogs = new Dialogs(new() { ["No test print yet"] = 2, ["Turn the cards over"] = 1 });
        var page = await w.PageAsync(dialogs);
        await AddPrinterAsync(page);

        Assert.Equal("Staff card", page.SelectedTemplate?.Name);
        Assert.Equal(RecordScope.Pending, page.SelectedScope?.Value);
        page.SelectedSides = page.SideOptions.Single(o => o.Value == ExportSides.Both);
        // All five imported records start as pending, and the Pending scope is the default.
        Assert.Equal(5, page.RecordCount);
        Assert.Contains("fronts first", page.Summary);

        await page.PrintCommand.ExecuteAsync(null);

        Assert.Equal(["No test print yet", "Turn the cards over"], dialogs.Asked);
        Assert.Null(page.ErrorMessage);
        // Five records times two sides gives 10 PNG files.
        Assert.Equal(10, w.Pages().Length);
        Assert.True(page.ResultOk);
        Assert.Equal("Sent 10 card sides to the printer", page.ResultTitle);
        Assert.Contains("EVALUATION", page.ResultDetail); // no licence installed
        // Printing marks records Submitted, not Printed, which takes them out of the Pending
        // count.
        Assert.All(await w.RecordsAsync(), r => Assert.Equal(RecordPrintStatus.Submitted, r.PrintStatus));
        Assert.Equal(0, page.RecordCount); // none pending any more
        var job = Assert.Single(page.History);
        Assert.Equal(("Completed", "10 / 10 cards"), (job.Status, job.Cards));
        // The dashboard's recent jobs show the same 10 sides.
        var onDashboard = Assert.Single((await w.Host.Get<IDashboardService>().GetSummaryAsync()).RecentPrintJobs);
        Assert.Equal(10, onDashboard.CardsSubmitted);
    }

    [Fact]
    public async Task Records_sent_from_the_records_page_are_printed_and_marked_printed()
    {
        using var w = await World.StartAsync();
        var chosen = (await w.RecordsAsync()).Take(2).Select(r => r.Id).ToList();
        // Passing record ids switches the page to the Selected scope with those two records.
        var page = await w.PageAsync(new Dialogs(new() { ["No test print yet"] = 2 }), new PrintArgs(RecordIds: chosen));
        await AddPrinterAsync(page);
        Assert.Equal(RecordScope.Selected, page.SelectedScope?.Value);
        Assert.Equal(2, page.RecordCount);

        await page.PrintCommand.ExecuteAsync(null);
        // Sides are left at their default here, and that default prints one side per record: 2
        // pages.
        Assert.Equal(2, w.Pages().Length);
        Assert.True(page.CanMarkPrinted);

        // Marking sets exactly the chosen two records to Printed; the other three keep their
        // status.
        await page.MarkPrintedCommand.ExecuteAsync(null);
        Assert.False(page.CanMarkPrinted);
        var statuses = (await w.RecordsAsync()).ToDictionary(r => r.Id, r => r.PrintStatus);
        Assert.Equal(2, statuses.Count(s => s.Value == RecordPrintStatus.Printed));
        Assert.All(chosen, id => Assert.Equal(RecordPrintStatus.Printed, statuses[id]));
    }

    [Fact]
    public async Task Without_a_printer_the_page_says_why_and_prints_nothing()
    {
        // With the UnavailableCardPrinter, the page reports why printing is unavailable instead of
        // offering printer setup.
        using var w = await World.StartAsync(new UnavailableCardPrinter());
        var page = await w.PageAsync(new Dialogs([]));

        Assert.True(page.IsPrintingUnavailable);
        Assert.Contains("Export", page.UnavailableReason);
        // No prompt to add a profile is shown while printing itself is unavailable.
        Assert.False(page.HasNoProfiles);
        Assert.False(page.TestPrintCommand.CanExecute(null));
        // Neither the test print nor the batch print can run.
        Assert.False(page.PrintCommand.CanExecute(null));
    }
}
