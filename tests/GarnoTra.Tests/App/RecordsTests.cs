/*
 * Exercises the records page view model on the real container. Host starts the program on a
 * temporary folder, creates one project and imports a generated number of records. OpenAsync then
 * builds the page with scripted dialogs and a picked file and navigates to it. Tests act through
 * the page's commands and properties, then check both what the page shows and what IRecordService
 * stored.
 */
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

/// <summary>
/// Not an IAsyncLifetime: each test starts its own Host and disposes it with await using.
/// </summary>
public sealed class RecordsTests
{
    private sealed class Dialogs : IDialogService
    {
        /// <summary>
        /// True answers every choice with its last button and false with the first. With two
        /// buttons, true returns 1 and false returns 0.
        /// </summary>
        public bool Answer = true;
        /// <summary>
        /// Counts calls to ChooseAsync, so tests can check that a confirmation was shown.
        /// </summary>
        public int Asked;
        public Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1)
        {
            Asked++;
            return Task.FromResult(Answer ? buttons.Count - 1 : 0);
        }
        /// <summary>
        /// Every prompt returns null.
        /// </summary>
        public Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK") => Task.FromResult<string?>(null);
    }

    /// <summary>The program's container on a temporary data folder, with one project of imported records.</summary>
    private sealed class Host : IAsyncDisposable
    {
        private readonly TempDir _dir = new();
        public ServiceProvider Services = null!;
        public readonly Dialogs Dialogs = new();

        /// <summary>
        /// Creates the project "Staff 2025" and imports `records` generated rows into it.
        /// </summary>
        public static async Task<Host> StartAsync(int records)
        {
            var host = new Host();
            var outcome = await CompositionRoot.StartAsync(["--data-dir", host._dir.Path]);
            Assert.Null(outcome.Error);
            host.Services = outcome.Services!;

            var project = await host.Get<IProjectService>().CreateAsync(new CreateProjectRequest("Staff 2025", ProjectType.EmployeeId, null));
            // Four columns, with "born" typed as a date. DayFirst makes "01/02/1990" read as 1
            // February 1990, stored as "1990-02-01", as the date test checks.
            var mapping = new ImportMapping
            {
                HeaderRowIndex = 0, IdColumn = 0, NameColumn = 1, Duplicates = DuplicatePolicy.Skip, DateOrder = DateOrder.DayFirst,
                Columns = [new(0, "ID", "id", Required: true), new(1, "Name", "name"), new(2, "Department", "department"),
                    new(3, "Born", "born", CustomFieldType.Date)],
            };
            // Row i gets id "E" plus three digits: i = 7 gives "E007", i = 230 gives "E230". Row 5
            // gets a distinct name for the search test, even rows are in Sales and odd rows in IT.
            var rows = Enumerable.Range(1, records)
                .Select(i => (IReadOnlyList<string>)[$"E{i:D3}", i == 5 ? "Hana Moreau" : $"Person {i}", i % 2 == 0 ? "Sales" : "IT", "01/02/1990"])
                .ToList();
            var plan = ImportValidator.Validate(rows, 2, mapping, new HashSet<string>());
            await host.Get<IImportService>().CommitAsync(project.Id, "staff.csv", null, plan);
            return host;
        }

        public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

        /// <summary>The page as the program builds it, with the dialog answers and the picked file scripted.</summary>
        public async Task<RecordsViewModel> OpenAsync(string? pickedFile = null)
        {
            // pickedFile becomes the Path of the scripted picker. The given Dialogs and picker
            // take the place of the registered services.
            var page = ActivatorUtilities.CreateInstance<RecordsViewModel>(Services, Dialogs, new ScriptedFiles { Path = pickedFile });
            // Navigating loads the page. The test below finds the only project already selected.
            await page.OnNavigatedToAsync(null);
            return page;
        }

        /// <summary>
        /// The null-forgiving operator means a missing record fails only when the result is used.
        /// </summary>
        public async Task<RecordRow> StoredAsync(RecordRowViewModel row) => (await Get<IRecordService>().GetAsync(row.Id))!;

        public async ValueTask DisposeAsync()
        {
            await Services.DisposeAsync();
            // Clears SQLite's pooled connections between disposing the provider and deleting the
            // folder, so no open database file blocks the deletion.
            SqliteConnection.ClearAllPools();
            _dir.Dispose();
        }
    }

    [Fact]
    public async Task Opens_the_project_and_pages_through_its_records()
    {
        // 230 records at 100 per page give 1–100, 101–200 and 201–230. Two NextPage calls reach
        // the last page, where CanNext is false.
        await using var host = await Host.StartAsync(230);
        var page = await host.OpenAsync();

        Assert.Equal("Staff 2025", page.SelectedProject?.Name);
        Assert.Equal(100, page.Rows.Count);
        Assert.Equal("1–100 of 230", page.PageLabel);
        // The status pickers list each status once.
        Assert.Equal(page.StatusOptions.Count, page.StatusOptions.Select(o => o.Value).Distinct().Count());
        Assert.Equal(page.StatusFilters.Count, page.StatusFilters.Select(o => o.Value).Distinct().Count());

        await page.NextPageCommand.ExecuteAsync(null);
        await page.NextPageCommand.ExecuteAsync(null);
        Assert.Equal("201–230 of 230", page.PageLabel);
        Assert.Equal("E201", page.Rows[0].ExternalId);
        Assert.False(page.CanNext);
    }

    [Fact]
    public async Task Search_and_status_filter_narrow_the_list()
    {
        await using var host = await Host.StartAsync(6);
        var page = await host.OpenAsync();
        // Marks the first two records printed through the service, behind the page's back. The
        // reloads below pick this up.
        await host.Get<IRecordService>().SetStatusAsync([page.Rows[0].Id, page.Rows[1].Id], RecordPrintStatus.Printed);

        // Search ignores case, and only row 5's name contains "moreau". Reloading with resetPage:
        // true applies it from the first page.
        page.Search = "moreau";
        await page.ReloadAsync(resetPage: true);
        Assert.Equal("E005", Assert.Single(page.Rows).ExternalId);

        page.Search = "";
        page.StatusFilter = page.StatusFilters.Single(f => f.Value == RecordStatusFilter.Printed);
        await page.ReloadAsync(resetPage: true);
        Assert.Equal(new[] { "E001", "E002" }, page.Rows.Select(r => r.ExternalId));

        // NoMatches and IsProjectEmpty differ: the project has records, but the search finds none
        // of them.
        page.Search = "nobody";
        await page.ReloadAsync(resetPage: true);
        Assert.True(page.NoMatches);
        Assert.False(page.IsProjectEmpty);
    }

    [Fact]
    public async Task A_bad_date_shows_the_error_and_a_good_edit_is_saved()
    {
        await using var host = await Host.StartAsync(3);
        var page = await host.OpenAsync();
        page.Selected = page.Rows[0];
        var born = page.EditFields.Single(f => f.Key == "born");

        // 31 February is no date in day-first order. The save is refused with an error and the
        // stored value stays "1990-02-01".
        born.Value = "31/02/1990";
        await page.SaveRecordCommand.ExecuteAsync(null);
        Assert.Contains("not a recognised date", page.EditError);
        Assert.Equal("1990-02-01", (await host.StoredAsync(page.Selected)).Fields["born"]);

        // Revert drops the unsaved edits and the error, restoring the stored value.
        page.RevertRecordCommand.Execute(null);
        Assert.Null(page.EditError);
        Assert.Equal("1990-02-01", page.EditFields.Single(f => f.Key == "born").Value);

        page.EditName = "Ann Example";
        // An ISO date is accepted as typed and stored unchanged.
        page.EditFields.Single(f => f.Key == "born").Value = "1985-07-14";
        await page.SaveRecordCommand.ExecuteAsync(null);
        Assert.Null(page.EditError);
        var stored = await host.StoredAsync(page.Rows[0]);
        Assert.Equal("Ann Example", stored.DisplayName);
        Assert.Equal("1985-07-14", stored.Fields["born"]);
        // The reload keeps the record selected, with the saved values in the editor.
        Assert.Equal("Ann Example", page.EditName);
    }

    [Fact]
    public async Task Editing_a_printed_record_marks_it_for_reprint()
    {
        await using var host = await Host.StartAsync(2);
        var page = await host.OpenAsync();
        page.Selected = page.Rows[0];
        // Nothing is checked, so Mark applies to the selected record.
        await page.MarkCommand.ExecuteAsync(RecordPrintStatus.Printed);
        Assert.Equal("Printed", page.Selected!.StatusLabel);

        // Saving an edit to a printed record changes its status to ReprintRequired.
        page.EditFields.Single(f => f.Key == "department").Value = "Legal";
        await page.SaveRecordCommand.ExecuteAsync(null);

        Assert.True(page.Rows[0].IsReprint);
        Assert.Equal(RecordPrintStatus.ReprintRequired, page.EditStatus?.Value);
    }

    [Fact]
    public async Task A_photo_is_assigned_and_removed()
    {
        await using var host = await Host.StartAsync(2);
        // The photo file lives under the data root, and the scripted picker returns its path.
        var photo = Path.Combine(host.Get<AppPaths>().Root, "ann.png");
        // These bytes are accepted as a picture here, while the text file in the next test is
        // refused.
        File.WriteAllBytes(photo, [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0]);
        var page = await host.OpenAsync(photo);
        page.Selected = page.Rows[0];

        await page.ChoosePhotoCommand.ExecuteAsync(null);
        Assert.True(page.Rows[0].HasPhoto);
        Assert.True(File.Exists(page.EditPhotoPath));
        // The page's photo path differs from the picked file yet exists, so the picture is copied
        // rather than referenced in place.
        Assert.NotEqual(photo, page.EditPhotoPath);

        // Removal asks once for confirmation, which Answer = true grants. The row then reports a
        // missing photo and the stored path is cleared.
        await page.RemovePhotoCommand.ExecuteAsync(null);
        Assert.Equal(1, host.Dialogs.Asked);
        Assert.True(page.Rows[0].MissingPhoto);
        Assert.False(page.HasEditPhoto);
        Assert.Null((await host.StoredAsync(page.Rows[0])).PhotoPath);

        // A record deleted meanwhile makes the removal fail; the page reports it instead of throwing.
        await page.ChoosePhotoCommand.ExecuteAsync(null);
        // Deletes the record through the service, so the page still holds a row for a record that
        // is gone.
        await host.Get<IRecordService>().DeleteAsync([page.Rows[0].Id]);
        await page.RemovePhotoCommand.ExecuteAsync(null);
        // Passes if the command returns without throwing and exactly one more dialog was shown.
        Assert.Equal(2, host.Dialogs.Asked);
    }

    [Fact]
    public async Task A_file_that_is_no_image_is_refused()
    {
        await using var host = await Host.StartAsync(1);
        var notes = Path.Combine(host.Get<AppPaths>().Root, "notes.png");
        // Text content under an image extension is refused: no photo is shown and none is stored.
        File.WriteAllText(notes, "not a picture");
        var page = await host.OpenAsync(notes);
        page.Selected = page.Rows[0];

        await page.ChoosePhotoCommand.ExecuteAsync(null);

        Assert.False(page.HasEditPhoto);
        Assert.Null((await host.StoredAsync(page.Rows[0])).PhotoPath);
    }

    [Fact]
    public async Task Mark_applies_to_the_checked_records_else_to_the_selected_one()
    {
        await using var host = await Host.StartAsync(4);
        var page = await host.OpenAsync();
        // Row 3 is selected and rows 0 and 1 are checked. Mark acts on the checked rows and then
        // clears the checks.
        page.Selected = page.Rows[3];
        page.Rows[0].IsChecked = true;
        page.Rows[1].IsChecked = true;
        Assert.Equal(2, page.CheckedCount);

        await page.MarkCommand.ExecuteAsync(RecordPrintStatus.Printed);
        Assert.Equal(new[] { true, true, false, false }, page.Rows.Select(r => r.IsPrinted));
        Assert.False(page.HasChecked);

        // With nothing checked, Mark falls back to the selected row 3 alone.
        await page.MarkCommand.ExecuteAsync(RecordPrintStatus.ReprintRequired);
        Assert.Equal(new[] { false, false, false, true }, page.Rows.Select(r => r.IsReprint));
    }

    [Fact]
    public async Task Delete_asks_first_and_removes_only_the_checked_records()
    {
        await using var host = await Host.StartAsync(3);
        var page = await host.OpenAsync();
        // Checks all three rows and then unchecks row 2, leaving rows 0 and 1 checked.
        page.AllChecked = true;
        page.Rows[2].IsChecked = false;

        // Answer false picks the first button, so nothing is deleted and Total stays 3.
        host.Dialogs.Answer = false;
        await page.DeleteCommand.ExecuteAsync(null);
        Assert.Equal(3, page.Total);

        host.Dialogs.Answer = true;
        await page.DeleteCommand.ExecuteAsync(null);
        Assert.Equal("E003", Assert.Single(page.Rows).ExternalId);

        page.Selected = page.Rows[0];
        // DeleteCurrent removes the selected record. The project is then empty and the selection
        // is cleared.
        await page.DeleteCurrentCommand.ExecuteAsync(null);
        Assert.True(page.IsProjectEmpty);
        Assert.False(page.HasSelection);
    }

    [Fact]
    public async Task Print_and_export_open_with_the_checked_records()
    {
        await using var host = await Host.StartAsync(3);
        var shell = host.Get<MainWindowViewModel>();
        var page = await host.OpenAsync();
        page.Rows[0].IsChecked = true;
        page.Rows[2].IsChecked = true;

        // Print opens with its first scope set to the two checked records. Option's value equality
        // allows a direct comparison.
        await page.PrintCheckedCommand.ExecuteAsync(null);
        var print = Assert.IsType<PrintViewModel>(shell.CurrentPage);
        Assert.Equal(new Option<RecordScope>(RecordScope.Selected, "Selected records (2)"), print.Scopes[0]);

        await page.ExportCheckedCommand.ExecuteAsync(null);
        var export = Assert.IsType<ExportViewModel>(shell.CurrentPage);
        Assert.Equal(new Option<RecordScope>(RecordScope.Selected, "Selected records (2)"), export.Scopes[0]);
    }
}
