/*
 * Drives the projects page's view model against the program's real container on a throwaway data
 * folder. Prompts, file pickers and notifications are replaced by test doubles, so each test
 * scripts the user's answers and reads what was shown. InitializeAsync starts the container and
 * builds the view model before each test, and DisposeAsync tears both down. The CreateAsync and
 * SeedRecordsAsync helpers go through the page's own commands and the import service, so rows
 * reflect stored state. ScriptedDialogs hands out queued answers to choices and prompts alike, in
 * the order a command asks, so each test must enqueue exactly that sequence.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.VisualTree;
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.App.Views;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

/// <summary>
/// xUnit builds a new instance of this class for each test, so every test gets its own folder,
/// container, doubles and view model.
/// </summary>
public sealed class ProjectsTests : IAsyncLifetime
{
    /// <summary>
    /// Holds the data folder and any files the tests write. It is disposed last, once the container
    /// and the pooled SQLite connections have let go of it.
    /// </summary>
    private readonly TempDir _dir = new();
    private ServiceProvider _services = null!;
    private readonly ScriptedDialogs _dialogs = new();
    private readonly ScriptedFiles _files = new();
    private readonly RecordedNotifications _notes = new();
    /// <summary>
    /// Built in InitializeAsync from the container, with the three doubles passed in place of the
    /// registered services.
    /// </summary>
    private ProjectsViewModel _vm = null!;

    public async Task InitializeAsync()
    {
        // The data folder is a subfolder of the temporary one. A non-null Error means startup
        // failed, and the assertion stops the test there rather than letting it fail later on a
        // null Services.
        var outcome = await CompositionRoot.StartAsync(["--data-dir", _dir.File("data")]);
        Assert.Null(outcome.Error);
        _services = outcome.Services!;
        // The page as the container builds it, with the dialogs, pickers and toasts answered here.
        _vm = ActivatorUtilities.CreateInstance<ProjectsViewModel>(_services, _dialogs, _files, _notes);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        // Runs after the provider is disposed and before the folder is deleted. Pooled connections
        // could otherwise keep the database files open and block the deletion.
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at the call.
    /// </summary>
    private T Get<T>() where T : notnull => _services.GetRequiredService<T>();

    /// <summary>
    /// Creates a project the way a user would: open the form, type the name, run Create. The Single
    /// lookup by exact name throws if creation was refused or left two rows of that name.
    /// </summary>
    private async Task<ProjectRowViewModel> CreateAsync(string name)
    {
        _vm.OpenCreateCommand.Execute(null);
        _vm.NewName = name;
        await _vm.CreateCommand.ExecuteAsync(null);
        return _vm.Rows.Single(r => r.Name == name);
    }

    private async Task SeedRecordsAsync(Guid projectId, params string[] ids)
    {
        // Two-column mapping: column 0 holds the required id and column 1 the name. Duplicate ids
        // are skipped.
        var mapping = new ImportMapping
        {
            HeaderRowIndex = 0, IdColumn = 0, NameColumn = 1, Duplicates = DuplicatePolicy.Skip,
            Columns = [new(0, "ID", "id", Required: true), new(1, "Name", "name")],
        };
        // Each id becomes a two-cell row of id and generated name, for example "E1" gives ["E1",
        // "Person E1"]. The validated plan is then committed under the given project.
        var plan = ImportValidator.Validate(ids.Select(id => new[] { id, "Person " + id }).ToArray(), 2, mapping, new HashSet<string>());
        await Get<IImportService>().CommitAsync(projectId, "staff.csv", null, plan);
        // Reloads the page so each row's record count includes the import.
        await _vm.LoadAsync();
    }

    [Fact]
    public async Task DashboardCreateOpensTheFormWhichAddsAProjectOrKeepsTheServiceError()
    {
        // Navigating with OpenCreateForm opens the form straight away. With no projects, the page
        // is empty and Create stays disabled until a name is typed.
        await _vm.OnNavigatedToAsync(ProjectsViewModel.OpenCreateForm);
        Assert.True(_vm.IsCreateOpen);
        Assert.True(_vm.IsEmpty);
        Assert.False(_vm.CreateCommand.CanExecute(null));

        // The name has surrounding spaces. The row shows "Staff 2025", so the stored name is
        // trimmed.
        _vm.NewName = "  Staff 2025 ";
        _vm.NewType = _vm.TypeOptions.Single(t => t.Value == ProjectType.VisitorPass);
        _vm.NewDescription = "Head office";
        await _vm.CreateCommand.ExecuteAsync(null);

        Assert.False(_vm.IsCreateOpen);
        var row = Assert.Single(_vm.Rows);
        Assert.Equal(("Staff 2025", "Visitor pass", "Head office"), (row.Name, row.TypeLabel, row.Description));

        _vm.OpenCreateCommand.Execute(null);
        // Differs from the existing name only in case. It is refused: the form stays open with the
        // error and no row is added, so the uniqueness check ignores case.
        _vm.NewName = "staff 2025";
        await _vm.CreateCommand.ExecuteAsync(null);
        Assert.True(_vm.IsCreateOpen);
        Assert.Contains("already exists", _vm.CreateError);
        Assert.Single(_vm.Rows);
    }

    [Fact]
    public async Task SearchFiltersLoadedRowsAndArchivedOnesShowOnlyWhenAsked()
    {
        await CreateAsync("Staff");
        var visitors = await CreateAsync("Visitors");

        // Matching ignores case: "VISIT" finds "Visitors".
        _vm.SearchText = "VISIT";
        Assert.Equal("Visitors", Assert.Single(_vm.Rows).Name);
        // NoMatches covers a list that has projects but none that fit the search.
        _vm.SearchText = "nobody";
        Assert.True(_vm.NoMatches);
        // Clears the search so the archive assertions below see every active row.
        _vm.SearchText = "";

        // Archiving hides the row while ShowArchived is off.
        await _vm.ToggleArchiveCommand.ExecuteAsync(visitors);
        Assert.Equal("Staff", Assert.Single(_vm.Rows).Name);

        // The setter returns no task to await, so the reload is polled with WaitUntil until both
        // rows appear.
        _vm.ShowArchived = true;
        await WaitUntil(() => _vm.Rows.Count == 2);
        var archived = _vm.Rows.Single(r => r.Name == "Visitors");
        Assert.True(archived.IsArchived);
        Assert.Equal("Restore from archive", archived.ArchiveLabel);

        // Toggling an archived row restores it.
        await _vm.ToggleArchiveCommand.ExecuteAsync(archived);
        Assert.False(_vm.Rows.Single(r => r.Name == "Visitors").IsArchived);
    }

    [Fact]
    public async Task OpenRecordsIsShownOnActiveProjectsOnly()
    {
        await CreateAsync("Staff");
        // Archives "Visitors" straight after creating it, leaving one active and one archived
        // project.
        await _vm.ToggleArchiveCommand.ExecuteAsync(await CreateAsync("Visitors"));
        _vm.ShowArchived = true;
        await WaitUntil(() => _vm.Rows.Count == 2);

        // The page's own view, laid out in a window on a headless platform.
        using var session = HeadlessUnitTestSession.StartNew(typeof(GarnoTra.App.App));
        // Dispatch runs the lambda on the headless UI thread. The window is shown so layout runs
        // and IsEffectivelyVisible reflects the bindings.
        var shown = await session.Dispatch(() =>
        {
            var window = new Window { Content = new ProjectsView { DataContext = _vm } };
            window.Show();
            // Finds buttons by their text "Open records", so changing that label in the view
            // breaks this test. Each button's DataContext is its row.
            return window.GetVisualDescendants().OfType<Button>()
                .Where(b => b.Content as string == "Open records" && b.IsEffectivelyVisible)
                .Select(b => ((ProjectRowViewModel)b.DataContext!).Name).ToList();
        }, CancellationToken.None);

        // Only the active project's button is visible; the archived one's is hidden.
        Assert.Equal(["Staff"], shown);
    }

    [Fact]
    public async Task RenameKeepsTheCurrentProjectInStepAndRefusesATakenName()
    {
        await CreateAsync("Visitors");
        var staff = await CreateAsync("Staff");
        // Makes "Staff" the current project, so the rename must also update ICurrentProject.
        Get<ICurrentProject>().Set(staff.Id, staff.Name);

        // ScriptedDialogs trims prompt answers, so the page receives "Staff 2026".
        _dialogs.Answers.Enqueue(" Staff 2026 ");
        await _vm.RenameCommand.ExecuteAsync(staff);
        Assert.Contains(_vm.Rows, r => r.Name == "Staff 2026");
        Assert.Equal("Staff 2026", Get<ICurrentProject>().Name);

        // "visitors" clashes, ignoring case, with the existing "Visitors". The rename is refused
        // with a warning and the old name stays.
        _dialogs.Answers.Enqueue("visitors");
        await _vm.RenameCommand.ExecuteAsync(_vm.Rows.Single(r => r.Name == "Staff 2026"));
        Assert.Contains(_vm.Rows, r => r.Name == "Staff 2026");
        // Shown[^1] is the most recent notification.
        Assert.Equal(NotificationKind.Warning, _notes.Shown[^1].Kind);
    }

    [Fact]
    public async Task DuplicateCopiesRecordsOnlyWhenChosen()
    {
        var staff = await CreateAsync("Staff");
        // Seeds three records. SeedRecordsAsync reloads the page, so the row is read again to pass
        // the current row object.
        await SeedRecordsAsync(staff.Id, "E1", "E2", "E3");
        staff = _vm.Rows.Single();

        // Each Duplicate asks for a name, then a choice. Choice 2 copies the records ("Staff copy"
        // has 3), choice 1 copies without them ("Staff layout" has 0), and -1 is a dismissed
        // dialog, so "Never made" is not created. That gives the original plus two copies.
        _dialogs.Answers.Enqueue("Staff copy");
        _dialogs.Answers.Enqueue(2);
        await _vm.DuplicateCommand.ExecuteAsync(staff);
        _dialogs.Answers.Enqueue("Staff layout");
        _dialogs.Answers.Enqueue(1);
        await _vm.DuplicateCommand.ExecuteAsync(staff);
        _dialogs.Answers.Enqueue("Never made");
        _dialogs.Answers.Enqueue(-1);
        await _vm.DuplicateCommand.ExecuteAsync(staff);

        Assert.Equal(3, _vm.Rows.Count);
        Assert.Equal("3", _vm.Rows.Single(r => r.Name == "Staff copy").Records);
        Assert.Equal("0", _vm.Rows.Single(r => r.Name == "Staff layout").Records);
    }

    [Fact]
    public async Task BackupReplacesAnExistingFileWithARestorableOne()
    {
        var staff = await CreateAsync("Staff");
        await SeedRecordsAsync(staff.Id, "E1", "E2");
        // An existing file at the target path checks that Backup overwrites it.
        _files.Path = _dir.File("staff.yidproj");
        File.WriteAllText(_files.Path, "an older file");

        // The scripted picker supplies _files.Path as the save destination.
        await _vm.BackupCommand.ExecuteAsync(_vm.Rows.Single());

        Assert.Equal(NotificationKind.Success, _notes.Shown[^1].Kind);
        // Importing the backup while "Staff" still exists adds it as "Staff (2)", with its 2
        // records.
        var restored = await Get<IProjectArchiveService>().ImportAsync(_files.Path);
        Assert.Equal(("Staff (2)", 2), (restored.Name, restored.RecordCount));
    }

    [Fact]
    public async Task DeleteAsksFirstThenRemovesTheProjectAndClearsItAsCurrent()
    {
        var staff = await CreateAsync("Staff");
        Get<ICurrentProject>().Set(staff.Id, staff.Name);

        // Answer 0 cancels the confirmation and 1 confirms it.
        _dialogs.Answers.Enqueue(0);
        await _vm.DeleteCommand.ExecuteAsync(staff);
        Assert.Single(_vm.Rows);

        _dialogs.Answers.Enqueue(1);
        await _vm.DeleteCommand.ExecuteAsync(staff);
        Assert.True(_vm.IsEmpty);
        // Deleting the current project clears ICurrentProject.
        Assert.Null(Get<ICurrentProject>().Id);
        // The delete leaves exactly one backup file in the backups folder.
        Assert.Single(Directory.GetFiles(Get<GarnoTra.Core.AppPaths>().BackupsDir, "*.yidproj"));
    }

    [Fact]
    public async Task RestoreAddsTheBackedUpProjectAndRefusesAFileThatIsNoBackup()
    {
        var staff = await CreateAsync("Staff");
        await SeedRecordsAsync(staff.Id, "E1", "E2");
        // Exports and then deletes the project, so the restore below meets no name clash and keeps
        // the name "Staff".
        var backup = await Get<IProjectArchiveService>().ExportAsync(staff.Id, _dir.File("staff.yidproj"));
        await Get<IProjectService>().DeleteAsync(staff.Id);

        _files.Path = backup;
        await _vm.RestoreBackupCommand.ExecuteAsync(null);
        var row = Assert.Single(_vm.Rows);
        Assert.Equal(("Staff", "2"), (row.Name, row.Records));

        // A file with the backup extension but other content is refused with a warning, and the
        // list is unchanged.
        _files.Path = _dir.File("notes.yidproj");
        File.WriteAllText(_files.Path, "not a zip");
        await _vm.RestoreBackupCommand.ExecuteAsync(null);
        Assert.Single(_vm.Rows);
        Assert.Equal(NotificationKind.Warning, _notes.Shown[^1].Kind);
        Assert.Contains("could not be opened", _notes.Shown[^1].Message);
    }

    [Fact]
    public async Task OpenRecordsMakesTheProjectCurrentAndShowsRecords()
    {
        var staff = await CreateAsync("Staff");
        // The shell comes from the same container, so navigation by the page shows up in its
        // CurrentPage.
        var shell = Get<MainWindowViewModel>();

        // Makes the project current and moves the shell to the records page.
        await _vm.OpenRecordsCommand.ExecuteAsync(staff);

        Assert.Equal((staff.Id, "Staff"), (Get<ICurrentProject>().Id, Get<ICurrentProject>().Name));
        Assert.IsType<RecordsViewModel>(shell.CurrentPage);
    }

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about 5 s). The final assertion turns a timeout into a
    /// failed test instead of a hang.
    /// </summary>
    private static async Task WaitUntil(Func<bool> done)
    {
        for (var i = 0; i < 100 && !done(); i++)
            await Task.Delay(50);
        Assert.True(done());
    }

    private sealed class ScriptedDialogs : IDialogService
    {
        /// <summary>
        /// Holds a mix of ints for choices and strings for prompts, which must be queued in the
        /// order the command asks.
        /// </summary>
        public Queue<object?> Answers { get; } = new();
        /// <summary>
        /// The cast throws if the next answer is not an int, and Dequeue throws on an empty queue.
        /// </summary>
        public Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1)
            => Task.FromResult((int)Answers.Dequeue()!);
        /// <summary>
        /// Trims the answer as a text box's value might be. A null answer stays null.
        /// </summary>
        public Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK")
            => Task.FromResult(((string?)Answers.Dequeue())?.Trim());
    }
}
