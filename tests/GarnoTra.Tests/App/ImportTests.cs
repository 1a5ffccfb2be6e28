/*
 * Walks the import page through its steps, from choosing a file through picking a sheet, mapping
 * columns and reviewing rows to the finished import. It runs against services from the app's
 * startup on a temporary data folder. xUnit creates a fresh instance per test: InitializeAsync
 * creates a "Visitors" and a "Staff" project, builds the page with a scripted file picker,
 * navigates to it and selects Staff. DisposeAsync tears everything down afterwards. ChooseAsync
 * writes text to a file and feeds its path through the picker, and RecordsAsync reads back what
 * was stored for Staff.
 */
using ClosedXML.Excel;
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

public sealed class ImportTests : IAsyncLifetime
{
    /// <summary>
    /// A title line and a blank line put the header on row 3 and the five data rows on rows 4 to 8.
    /// Row 6 (E003) has an unreadable date and row 7 repeats E002. A clean import therefore keeps
    /// E001, E002 and E004 and rejects 2 rows.
    /// </summary>
    private const string StaffCsv =
        "Staff export\n\nID,Name,Birth date,Photo\n" +
        "E001,Anna Meyer,12/03/1990,e001.jpg\nE002,Ben Ortiz,1988-07-21,e002.jpg\n" +
        "E003,Cara Lim,not a date,e003.jpg\nE002,Ben again,1988-07-21,e002.jpg\nE004,Dan Wu,05/11/1979,e004.jpg\n";

    private readonly TempDir _dir = new();
    private readonly ScriptedFiles _files = new();
    private ServiceProvider _services = null!;
    private ImportViewModel _vm = null!;
    /// <summary>
    /// Visitors is created before Staff, so tests that switch projects have a second, empty project
    /// to move to.
    /// </summary>
    private ProjectSummary _staff = null!, _visitors = null!;

    public async Task InitializeAsync()
    {
        var outcome = await CompositionRoot.StartAsync(["--data-dir", _dir.File("data")]);
        Assert.Null(outcome.Error);
        _services = outcome.Services!;
        var projects = _services.GetRequiredService<IProjectService>();
        _visitors = await projects.CreateAsync(new CreateProjectRequest("Visitors", ProjectType.VisitorPass, null));
        _staff = await projects.CreateAsync(new CreateProjectRequest("Staff", ProjectType.EmployeeId, null));
        // The page as the container builds it, with the file picker answered here.
        _vm = ActivatorUtilities.CreateInstance<ImportViewModel>(_services, _files);
        await _vm.OnNavigatedToAsync(null);
        // Staff is selected explicitly so that every import in these tests lands in that project.
        _vm.SelectedProject = _vm.Projects.Single(p => p.Id == _staff.Id);
    }

    public async Task DisposeAsync()
    {
        // The page is disposed before the provider whose services it holds.
        _vm.Dispose();
        await _services.DisposeAsync();
        // Pooled SQLite connections are released so the temporary directory can be deleted.
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    /// <summary>
    /// Writes the text under the given name in the temporary directory, then runs the choose
    /// command with the picker answering that path.
    /// </summary>
    private async Task ChooseAsync(string name, string csv)
    {
        File.WriteAllText(_dir.File(name), csv);
        _files.Path = _dir.File(name);
        await _vm.ChooseFileCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// The query carries only the project id and returns that project's records.
    /// </summary>
    private async Task<IReadOnlyList<RecordRow>> RecordsAsync() =>
        (await _services.GetRequiredService<IRecordService>().QueryAsync(new RecordQuery(_staff.Id))).Items;

    [Fact]
    public async Task CsvWithTitleLinesImportsTheGoodRowsAndListsTheBadOnes()
    {
        await ChooseAsync("staff.csv", StaffCsv);
        Assert.True(_vm.IsSheetStep);
        // Header detection skips the title and blank lines; RowNumber counts from 1, so the header
        // is on row 3.
        Assert.Equal(3, _vm.HeaderRow!.RowNumber);

        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        Assert.True(_vm.IsMappingStep);
        // Columns are assigned from the header names: ID is column 0, Name is column 1 and Photo
        // is column 3.
        Assert.Equal((0, 1, 3), (_vm.IdColumn!.Index, _vm.NameColumn!.Index, _vm.PhotoColumn!.Index));
        // The third column is typed as a date from its values and the fourth as a photo column.
        // Each column's type is checked in file order.
        Assert.Equal([CustomFieldType.Text, CustomFieldType.Text, CustomFieldType.Date, CustomFieldType.Photo],
            _vm.Columns.Select(c => c.Type.Value));

        await _vm.ValidateCommand.ExecuteAsync(null);
        Assert.True(_vm.IsReviewStep);
        // Issues name the sheet row: row 6 fails on its birth date and row 7 on its duplicate ID.
        Assert.Equal([("Row 6", "Birth date"), ("Row 7", "ID")], _vm.Issues.Select(i => (i.Row, i.Column)));
        Assert.All(_vm.Issues, i => Assert.True(i.IsError));
        // The button counts only rows that pass: 5 rows minus 2 issues is 3.
        Assert.Equal("Import 3 records", _vm.ImportButtonText);

        await _vm.ImportNowCommand.ExecuteAsync(null);
        Assert.True(_vm.IsDoneStep);
        Assert.Equal((3, 2), (_vm.Result!.Inserted, _vm.Result.Rejected));
        // Sorted because the record service's order is not part of the check.
        Assert.Equal(["E001", "E002", "E004"], (await RecordsAsync()).Select(r => r.ExternalId).Order());
    }

    [Fact]
    public async Task ImportingAgainWithUpdateChangesTheExistingRecords()
    {
        await ChooseAsync("staff.csv", StaffCsv);
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        await _vm.ValidateCommand.ExecuteAsync(null);
        await _vm.ImportNowCommand.ExecuteAsync(null);
        // Starting over returns the page to its first step so another file can be chosen.
        _vm.StartOverCommand.Execute(null);

        // The second file renames Anna and gives E003 a valid date, so only the repeated E002 row
        // is still wrong.
        await ChooseAsync("staff2.csv", StaffCsv.Replace("Anna Meyer", "Anna Kohl").Replace("not a date", "1992-02-02"));
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        // With the Update policy, rows whose ID already exists change the stored record instead of
        // being rejected.
        _vm.Duplicates = _vm.DuplicateOptions.Single(o => o.Value == DuplicatePolicy.Update);
        await _vm.ValidateCommand.ExecuteAsync(null);
        // E003 was rejected the first time, so it is new (1). E001, E002 and E004 already exist,
        // so they become updates (3). The second E002 inside the file is still rejected (1).
        Assert.Equal((1, 3, 1), (_vm.NewCount, _vm.UpdateCount, _vm.RejectedCount));

        await _vm.ImportNowCommand.ExecuteAsync(null);
        Assert.Equal((1, 3), (_vm.Result!.Inserted, _vm.Result.Updated));
        // The update replaced the display name of the existing E001 record.
        Assert.Equal("Anna Kohl", (await RecordsAsync()).Single(r => r.ExternalId == "E001").DisplayName);
    }

    [Fact]
    public async Task SecondSheetOfAWorkbookIsPreviewedAndImported()
    {
        // The workbook is disposed before the page opens the saved file.
        using (var book = new XLWorkbook())
        {
            // The first sheet, "Notes", holds no table, so the page must be moved to the second
            // sheet by hand.
            book.AddWorksheet("Notes").Cell(1, 1).Value = "Nothing to import";
            var staff = book.AddWorksheet("Staff");
            staff.Cell(1, 1).Value = "Staff list";
            // Rows are written from row 3 down, below a title in A1, so the header again lands on
            // row 3.
            string[][] rows = [["Employee ID", "Full Name"], ["X100", "Hana Sato"], ["X101", "Ivo Petrov"]];
            for (var r = 0; r < rows.Length; r++)
                for (var c = 0; c < 2; c++)
                    staff.Cell(r + 3, c + 1).Value = rows[r][c];
            book.SaveAs(_dir.File("staff.xlsx"));
        }
        _files.Path = _dir.File("staff.xlsx");
        await _vm.ChooseFileCommand.ExecuteAsync(null);
        Assert.True(_vm.HasManySheets);
        // The page opens on the first sheet of the workbook.
        Assert.Equal("Notes", _vm.SelectedSheet!.Name);

        _vm.SelectedSheet = _vm.Sheets[1];
        // Changing the sheet reloads the preview in the background, so the test polls for up to
        // about two seconds until the header row is row 3.
        for (var i = 0; i < 100 && _vm.HeaderRow?.RowNumber != 3; i++)
            await Task.Delay(20);
        Assert.Equal(["Employee ID", "Full Name"], _vm.HeaderRow!.Cells);

        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        await _vm.ValidateCommand.ExecuteAsync(null);
        await _vm.ImportNowCommand.ExecuteAsync(null);
        Assert.Equal(["Hana Sato", "Ivo Petrov"], (await RecordsAsync()).Select(r => r.DisplayName).Order());
    }

    [Fact]
    public async Task AFileThatIsNoSpreadsheetShowsTheErrorAndStaysOnTheFirstStep()
    {
        // Plain text saved under an .xlsx name cannot be opened as a workbook.
        await ChooseAsync("notes.xlsx", "just some text");

        Assert.True(_vm.IsFileStep);
        Assert.Contains("could not be opened", _vm.FileError);
    }

    [Fact]
    public async Task WithoutAnIdColumnNoRowIsChecked()
    {
        await ChooseAsync("staff.csv", StaffCsv);
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        // Clearing the ID column leaves nothing to match rows on.
        _vm.IdColumn = null;

        await _vm.ValidateCommand.ExecuteAsync(null);

        // Validation stops on the mapping step with one error instead of moving to the review
        // step.
        Assert.True(_vm.IsMappingStep);
        Assert.Contains("unique ID", Assert.Single(_vm.MappingErrors));
    }

    [Fact]
    public async Task ChoosingAnotherProjectDropsTheFileInProgress()
    {
        await ChooseAsync("staff.csv", StaffCsv);
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);

        // Changing the project on the page resets the wizard: the file, its columns and the step
        // all go back to the start.
        _vm.SelectedProject = _vm.Projects.Single(p => p.Id == _visitors.Id);

        Assert.True(_vm.IsFileStep);
        Assert.Empty(_vm.Columns);
        Assert.Null(_vm.FilePath);
    }

    [Fact]
    public async Task AProjectChosenOnAnotherPageDropsTheFileInProgress()
    {
        await ChooseAsync("staff.csv", StaffCsv);
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        await _vm.ValidateCommand.ExecuteAsync(null);

        // The project is changed through ICurrentProject. The page picks it up on the next
        // navigation and drops the rows it had validated, so nothing is left to write.
        _services.GetRequiredService<ICurrentProject>().Set(_visitors.Id, _visitors.Name);
        await _vm.OnNavigatedToAsync(null);

        Assert.Equal(_visitors.Id, _vm.SelectedProject!.Id);
        Assert.True(_vm.IsFileStep);
        Assert.Equal(0, _vm.ToWriteCount);
    }

    [Fact]
    public async Task AHandPickedPhotoColumnIsImportedAsThePhotoField()
    {
        // Neither "Badge" nor "Pic File" is recognised from its header, so ID and photo have to be
        // set by hand.
        await ChooseAsync("badges.csv", "Badge,Name,Pic File\nV1,Vera,v1.jpg\nV2,Will,v2.png\n");
        await _vm.ContinueToMappingCommand.ExecuteAsync(null);
        // Index -1 stands for "no column" among the mapping options.
        Assert.Equal(-1, _vm.PhotoColumn!.Index);

        _vm.IdColumn = _vm.IdOptions[0];
        // Column 2, "Pic File", is mapped as the photo column from the optional columns.
        _vm.PhotoColumn = _vm.OptionalOptions.Single(o => o.Index == 2);
        await _vm.ValidateCommand.ExecuteAsync(null);
        await _vm.ImportNowCommand.ExecuteAsync(null);

        var candidates = await _services.GetRequiredService<IRecordService>().GetPhotoCandidatesAsync(_staff.Id, true);
        // The file names from the mapped column are what photo matching later looks for.
        Assert.Equal(["v1.jpg", "v2.png"], candidates.Select(c => c.PhotoColumnValue));
    }
}
