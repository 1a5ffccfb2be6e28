/*
 * Drives the export page end to end against services built by the app's own startup. It covers
 * record scopes, card sides and PDF layout, file name patterns, per-project default folders,
 * pattern checking and cancellation. Each test builds an ExportWorld, which starts the app on a
 * temporary data folder and creates a "Staff" project with two templates. It then writes numbered
 * records straight through the database context and creates the page with a scripted folder picker
 * and a shell that records the folder it was asked to open. Each test navigates to the page before
 * reading or changing its selections.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Export;
using GarnoTra.Core.Records;
using GarnoTra.Core.Services;
using GarnoTra.Data;

namespace GarnoTra.Tests.App;

public sealed class ExportTests
{
    [Fact]
    public async Task RecordsPassedFromAnotherPageExportAsOnePdfOfSheets()
    {
        // Three records get external IDs E-1001 to E-1003 and display names Person 1 to Person 3.
        await using var w = await ExportWorld.CreateAsync(3);
        var page = w.Page();
        // Navigation arguments name a template and two record ids, so the page should come up on
        // that template with the Selected scope and a count of 2.
        await page.OnNavigatedToAsync(new ExportArgs(w.SecondTemplateId, w.RecordIds.Take(2).ToList()));

        Assert.Equal(w.SecondTemplateId, page.SelectedTemplate!.Id);
        Assert.Equal(RecordScope.Selected, page.SelectedScope!.Value);
        Assert.Equal(2, page.RecordCount);
        // Both sides of 2 records make the 4 card sides in the expected title, and the Sheets
        // layout puts all of them into a single PDF.
        page.SelectedSides = page.SideOptions.Single(o => o.Value == ExportSides.Both);
        page.SelectedLayout = page.Layouts.Single(o => o.Value == PdfLayout.Sheets);
        await page.ExportCommand.ExecuteAsync(null);

        // ErrorMessage is passed as the assertion's message, so a failure shows the page's own
        // error text.
        Assert.False(page.HasError, page.ErrorMessage);
        Assert.Equal("Exported 4 card sides", page.ResultTitle);
        var result = page.LastResult!;
        // The world installs no licence, and the result is expected to carry a watermark.
        Assert.True(result.Watermarked);
        // The default folder under Exports did not exist before the export.
        Assert.Equal(Path.Combine(w.Paths.ExportsDir, "Staff", "Back card.pdf"), Assert.Single(result.Files));

        // The command hands the result's output folder to the shell, and FakeShell keeps that path
        // in Opened for the next assertion.
        page.OpenFolderCommand.Execute(null);
        Assert.Equal(result.OutputFolder, w.Shell.Opened);
    }

    [Fact]
    public async Task PendingRecordsExportAsPngsNamedByThePatternIntoTheChosenFolder()
    {
        // With printedFirst, E-1001 starts as Printed, so the Pending scope holds E-1002 and
        // E-1003.
        await using var w = await ExportWorld.CreateAsync(3, printedFirst: true);
        var page = w.Page();
        await page.OnNavigatedToAsync(null);
        page.SelectedScope = page.Scopes.Single(o => o.Value == RecordScope.Pending);
        // The count is polled rather than read at once, because the record count catches up with
        // the new scope only after some delay.
        await Until(() => page.RecordCount == 2);
        page.IsPng = true;
        page.FileNamePattern = "{{ID}}_";
        // Inserting the Name field after "{{ID}}_" gives names such as "E-1002_Person 2" for the
        // second record.
        page.InsertFieldCommand.Execute("Name");
        // The picker returns this path when the page browses, so files land in "chosen" rather
        // than in the default Exports folder.
        w.Picker.Path = w.Dir.File("chosen");
        await page.BrowseFolderCommand.ExecuteAsync(null);

        // A null problem means both placeholders in the pattern name known fields.
        Assert.Null(page.PatternProblem);
        await page.ExportCommand.ExecuteAsync(null);

        Assert.False(page.HasError, page.ErrorMessage);
        // The file names are sorted before comparison because Directory.GetFiles does not
        // guarantee any order.
        Assert.Equal(["E-1002_Person 2.png", "E-1003_Person 3.png"],
            Directory.GetFiles(w.Dir.File("chosen")).Select(Path.GetFileName).Order());
    }

    [Fact]
    public async Task AnotherProjectExportsIntoItsOwnDefaultFolder()
    {
        await using var w = await ExportWorld.CreateAsync(1);
        var page = w.Page();
        await page.OnNavigatedToAsync(null);
        // The default output folder is the project name under the Exports directory.
        Assert.Equal(Path.Combine(w.Paths.ExportsDir, "Staff"), page.OutputFolder);

        // A second project is created and made current through ICurrentProject. Navigating again
        // is what makes the page switch its output folder to "Guests".
        var guests = await w.Get<IProjectService>().CreateAsync(new CreateProjectRequest("Guests", ProjectType.VisitorPass, null));
        w.Get<ICurrentProject>().Set(guests.Id, guests.Name);
        await page.OnNavigatedToAsync(null);

        Assert.Equal(Path.Combine(w.Paths.ExportsDir, "Guests"), page.OutputFolder);
    }

    [Fact]
    public async Task AnUnknownFieldInThePatternIsNamed()
    {
        await using var w = await ExportWorld.CreateAsync(1);
        var page = w.Page();
        await page.OnNavigatedToAsync(null);
        page.IsPng = true;
        // "Nope" is no field of the records, so the pattern is flagged as soon as it is set,
        // without running an export.
        page.FileNamePattern = "{{ID}}_{{Nope}}";

        Assert.True(page.HasPatternProblem);
        Assert.Contains("{{Nope}}", page.PatternProblem);
    }

    [Fact]
    public async Task CancellingEndsTheExportAsCancelled()
    {
        await using var w = await ExportWorld.CreateAsync(40);
        var page = w.Page();
        await page.OnNavigatedToAsync(null);
        page.IsPng = true;
        // DpiOptions[^1] is the last entry in the DPI list.
        page.SelectedDpi = page.DpiOptions[^1];

        // The command is started but not awaited, so the test can check the busy flag and cancel
        // while the export is still running.
        var run = page.ExportCommand.ExecuteAsync(null);
        Assert.True(page.IsExporting);
        // The check at the end expects fewer than 40 files, so the cancel must land before every
        // record has been written.
        page.CancelCommand.Execute(null);
        await run;

        Assert.False(page.IsExporting);
        Assert.False(page.HasError, page.ErrorMessage);
        Assert.Equal("Export cancelled", page.ResultTitle);
        // A cancelled run still returns a result, flagged Cancelled and holding the files written
        // so far.
        Assert.True(page.LastResult!.Cancelled && page.LastResult.Files.Count < 40);
    }

    /// <summary>
    /// Polls the condition up to 200 times at 10 ms intervals, about two seconds in all. The final
    /// assertion turns a timeout into a test failure instead of a hang.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(10);
        Assert.True(condition());
    }
}

/// <summary>A started data folder with one project "Staff", two two-sided templates and numbered records.</summary>
internal sealed class ExportWorld : IAsyncDisposable
{
    /// <summary>
    /// Set in CreateAsync from the startup outcome; it is null until then.
    /// </summary>
    private ServiceProvider _services = null!;

    /// <summary>
    /// Every path in the world, including the data folder, lives under this temporary directory,
    /// and DisposeAsync deletes it last.
    /// </summary>
    public TempDir Dir { get; } = new();
    /// <summary>
    /// Resolved from the provider on each read, so it is usable only after CreateAsync has set
    /// _services.
    /// </summary>
    public AppPaths Paths => _services.GetRequiredService<AppPaths>();
    public Guid SecondTemplateId { get; private set; }
    public List<Guid> RecordIds { get; } = [];
    /// <summary>
    /// Tests set Picker.Path before running a browse command, and the page receives that path as
    /// the chosen folder.
    /// </summary>
    public ScriptedFiles Picker { get; } = new();
    public FakeShell Shell { get; } = new();

    public static async Task<ExportWorld> CreateAsync(int records, bool printedFirst = false)
    {
        var w = new ExportWorld();
        // The app starts with "--data-dir" pointing into the temporary directory, so its database
        // and Exports folder stay inside the test's own space.
        var outcome = await CompositionRoot.StartAsync(["--data-dir", w.Dir.File("data")]);
        w._services = outcome.Services!;
        var projectId = (await w._services.GetRequiredService<IProjectService>()
            .CreateAsync(new CreateProjectRequest("Staff", ProjectType.EmployeeId, null))).Id;
        var templates = w._services.GetRequiredService<ITemplateService>();
        // Both templates are 85.6 x 53.98 mm landscape, the ID-1 card size. The final true gives
        // each template a back side, which the Both-sides export needs.
        await templates.CreateAsync(new NewTemplateRequest(projectId, "Front card", 85.6, 53.98, CardOrientation.Landscape, true));
        // Only the second template's id is kept, so a test can check that navigation arguments
        // select a template other than the first.
        w.SecondTemplateId = (await templates.CreateAsync(
            new NewTemplateRequest(projectId, "Back card", 85.6, 53.98, CardOrientation.Landscape, true))).Id;

        await using var db = await w._services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync();
        for (var i = 1; i <= records; i++)
        {
            // Records are numbered from 1, giving E-1001, E-1002 and so on. Each has one "Dept"
            // field set to "Sales". With printedFirst, only record 1 is marked Printed.
            var record = new CardRecord
            {
                ProjectId = projectId, ExternalId = $"E-{1000 + i}", DisplayName = $"Person {i}",
                FieldsJson = RecordFields.Serialize([new("Dept", "Sales")]),
                PrintStatus = printedFirst && i == 1 ? RecordPrintStatus.Printed : RecordPrintStatus.Pending,
                CreatedUtc = DateTime.UtcNow, UpdatedUtc = DateTime.UtcNow,
            };
            db.Records.Add(record);
            // Id is read right after Add and before SaveChangesAsync, so it is already in place at
            // that point.
            w.RecordIds.Add(record.Id);
        }
        // All records are written in one save after the loop.
        await db.SaveChangesAsync();
        return w;
    }

    /// <summary>The page with the real services; only the folder picker and the file manager are stand-ins.</summary>
    public ExportViewModel Page() => ActivatorUtilities.CreateInstance<ExportViewModel>(_services, Picker, Shell);

    /// <summary>
    /// GetRequiredService throws when the type is not registered, so a bad lookup fails the test at
    /// once.
    /// </summary>
    public T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// The order matters: the provider goes first, then the pooled SQLite connections, which can
    /// keep the database file open, are cleared. Only after that can the temporary directory be
    /// deleted.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Dir.Dispose();
    }

    public sealed class FakeShell : ISystemShell
    {
        public string? Opened { get; private set; }
        /// <summary>
        /// Stores the path and returns true whenever it is not null. The assignment expression
        /// yields the stored value, and that value is the one compared with null.
        /// </summary>
        public bool OpenFolder(string path) => (Opened = path) is not null;
    }
}
