/*
 * Tests the photo-matching page, which scans a chosen folder and pairs image files with records by
 * record ID or by a custom field. It sorts the outcome into matched, missing, unmatched and
 * invalid entries and can then assign the matched photos. InitializeAsync imports three Staff
 * records, E001 to E003 with badges B-1 to B-3, by validating rows and committing the plan through
 * the import service. It then builds the page with a scripted folder picker and selects Staff.
 * ChooseFolderAsync fills a fresh folder and picks it, and StillWithoutPhotoAsync lists the record
 * IDs the record service still returns as photo candidates.
 */
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Import;
using GarnoTra.Core.Photos;
using GarnoTra.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

public sealed class PhotoMatchTests : IAsyncLifetime
{
    /// <summary>A 1 x 1 PNG.</summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private readonly TempDir _dir = new();
    private readonly ScriptedFiles _files = new();
    private ServiceProvider _services = null!;
    private PhotoMatchViewModel _vm = null!;
    private ProjectSummary _staff = null!, _visitors = null!;

    public async Task InitializeAsync()
    {
        var outcome = await CompositionRoot.StartAsync(["--data-dir", _dir.File("data")]);
        Assert.Null(outcome.Error);
        _services = outcome.Services!;
        var projects = _services.GetRequiredService<IProjectService>();
        _visitors = await projects.CreateAsync(new CreateProjectRequest("Visitors", ProjectType.VisitorPass, null));
        _staff = await projects.CreateAsync(new CreateProjectRequest("Staff", ProjectType.EmployeeId, null));

        // Column 0 is the required ID, column 1 is the name and column 2 becomes a custom field
        // keyed "badge", which the ByField test matches on.
        var mapping = new ImportMapping
        {
            HeaderRowIndex = 0, IdColumn = 0, NameColumn = 1, Duplicates = DuplicatePolicy.Skip,
            Columns = [new(0, "ID", "id", Required: true), new(1, "Name", "name"), new(2, "Badge", "badge")],
        };
        string[][] rows = [["E001", "Anna", "B-1"], ["E002", "Ben", "B-2"], ["E003", "Cara", "B-3"]];
        var plan = ImportValidator.Validate(rows, 2, mapping, new HashSet<string>());
        // The records are stored before the page is created, so the page sees them when it loads.
        await _services.GetRequiredService<IImportService>().CommitAsync(_staff.Id, "staff.csv", null, plan);

        // The page as the container builds it, with the folder picker answered here.
        _vm = ActivatorUtilities.CreateInstance<PhotoMatchViewModel>(_services, _files);
        // Navigation loads the project list, which must happen before a project can be selected
        // from it.
        await _vm.OnNavigatedToAsync(null);
        _vm.SelectedProject = _vm.Projects.Single(p => p.Id == _staff.Id);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        _dir.Dispose();
    }

    private async Task ChooseFolderAsync(params string[] files)
    {
        // A new Guid-named folder per call keeps each chosen folder empty apart from the files
        // given.
        var folder = Directory.CreateDirectory(_dir.File("photos-" + Guid.NewGuid().ToString("N"))).FullName;
        // Names starting with "bad" get text bytes instead of image data, so the page should list
        // them as invalid.
        foreach (var file in files)
            File.WriteAllBytes(Path.Combine(folder, file), file.StartsWith("bad") ? "not an image"u8.ToArray() : Png);
        _files.Path = folder;
        await _vm.ChooseFolderCommand.ExecuteAsync(null);
    }

    private async Task<IEnumerable<string>> StillWithoutPhotoAsync() =>
        (await _services.GetRequiredService<IRecordService>().GetPhotoCandidatesAsync(_staff.Id, true)).Select(c => c.ExternalId);

    [Fact]
    public async Task PhotosNamedByRecordIdAreMatchedAndAssigned()
    {
        // E001.png matches by exact ID and e002.jpg matches despite its case. stray.png matches no
        // record, bad.png is not an image, and E003 gets nothing.
        await ChooseFolderAsync("E001.png", "e002.jpg", "stray.png", "bad.png");
        Assert.True(_vm.CanFind);

        await _vm.FindCommand.ExecuteAsync(null);

        Assert.True(_vm.HasResult);
        // Matches are sorted by record ID because the page's order is not part of the check.
        Assert.Equal([new MatchLine("E001", "E001.png"), new MatchLine("E002", "e002.jpg")], _vm.Matched.OrderBy(m => m.Left));
        Assert.Equal(["E003"], _vm.Missing);
        Assert.Equal(["stray.png"], _vm.Unmatched);
        Assert.Equal("bad.png", Assert.Single(_vm.Invalid).Left);
        // The button counts the 2 matched photos; invalid and unmatched files are not assigned.
        Assert.Equal("Assign 2 photos", _vm.ApplyText);

        await _vm.ApplyCommand.ExecuteAsync(null);

        // Applying the matches clears the result.
        Assert.False(_vm.HasResult);
        // Only E003 is still without a photo after the two assignments.
        Assert.Equal(["E003"], await StillWithoutPhotoAsync());
        var photo = (await _services.GetRequiredService<IRecordService>().QueryAsync(new RecordQuery(_staff.Id, "E001"))).Items.Single().PhotoPath;
        Assert.False(string.IsNullOrEmpty(photo));
    }

    [Fact]
    public async Task PhotosNamedByAnotherFieldAreMatchedOnceTheFieldIsChosen()
    {
        // B-2.png matches only by badge, while E001.png matches only by ID, so each strategy
        // matches a different file.
        await ChooseFolderAsync("B-2.png", "E001.png");
        _vm.Strategy = _vm.Strategies.Single(s => s.Value == PhotoMatchStrategy.ByField);
        Assert.True(_vm.IsByField);
        // Searching by field needs a field to be chosen first.
        Assert.False(_vm.CanFind);

        _vm.Field = _vm.Fields.Single(f => f.Key == "badge");
        await _vm.FindCommand.ExecuteAsync(null);

        Assert.Equal(new MatchLine("E002", "B-2.png"), Assert.Single(_vm.Matched));
        // Under ByField, a file named after a record ID is left unmatched.
        Assert.Equal(["E001.png"], _vm.Unmatched);
        await _vm.ApplyCommand.ExecuteAsync(null);
        // Only E002 got a photo, so E001 and E003 are still without one.
        Assert.Equal(["E001", "E003"], (await StillWithoutPhotoAsync()).Order());
    }

    [Fact]
    public async Task AFolderGoneBeforeTheSearchIsReported()
    {
        await ChooseFolderAsync("E001.png");
        // The folder is removed after it was chosen, so the search finds it missing.
        Directory.Delete(_vm.Folder!, recursive: true);

        await _vm.FindCommand.ExecuteAsync(null);

        Assert.False(_vm.HasResult);
        // With no result there is nothing to apply.
        Assert.False(_vm.CanApply);
        Assert.Equal("The folder no longer exists. Choose it again.", _vm.Message);
    }

    [Fact]
    public async Task ChoosingAnotherProjectDropsTheMatches()
    {
        await ChooseFolderAsync("E001.png");
        await _vm.FindCommand.ExecuteAsync(null);
        Assert.True(_vm.CanApply);

        // Changing the project on the page throws away matches made for the old one.
        _vm.SelectedProject = _vm.Projects.Single(p => p.Id == _visitors.Id);

        Assert.False(_vm.HasResult);
        Assert.False(_vm.CanApply);
        Assert.Empty(_vm.Matched);
    }

    [Fact]
    public async Task AProjectChosenWhileTheFolderIsScannedGetsNoMatches()
    {
        await ChooseFolderAsync("E001.png");
        // The search is started but not awaited, so the project can change while the folder is
        // being scanned.
        var find = _vm.FindCommand.ExecuteAsync(null);

        _vm.SelectedProject = _vm.Projects.Single(p => p.Id == _visitors.Id);
        // Matches made for Staff arrive after the switch to Visitors and are not shown.
        await find;

        Assert.False(_vm.HasResult);
        Assert.False(_vm.CanApply);
    }

    [Fact]
    public async Task AProjectChosenOnAnotherPageDropsTheMatches()
    {
        await ChooseFolderAsync("E001.png");
        await _vm.FindCommand.ExecuteAsync(null);

        // A project changed through ICurrentProject takes effect on the next navigation, which
        // also drops the matches.
        _services.GetRequiredService<ICurrentProject>().Set(_visitors.Id, _visitors.Name);
        await _vm.OnNavigatedToAsync(null);

        Assert.False(_vm.HasResult);
        Assert.False(_vm.CanApply);
        Assert.Empty(_vm.Matched);
    }
}
