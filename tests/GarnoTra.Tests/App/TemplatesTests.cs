/*
 * Drives the template list page on the real services for one project created in InitializeAsync.
 * Dialogs are answered from queues and notifications are recorded. Tests seed templates through
 * ITemplateService, call LoadAsync to refresh the page and run its commands, then check both the
 * rows and what the service stores. Creating or opening a template is checked by the shell's
 * CurrentPage becoming the designer with that template's id.
 */
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.App.ViewModels.Designer;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;
using GarnoTra.Rendering.Gallery;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

/// <summary>The Card Designer's template list, through its view model on the real services.</summary>
public sealed class TemplatesTests : IAsyncLifetime
{
    private readonly TempDir _dir = new();
    private readonly ScriptedDialogs _dialogs = new();
    private readonly RecordedNotifications _notes = new();
    private ServiceProvider _services = null!;
    private ITemplateService _templates = null!;
    private TemplatesViewModel _page = null!;
    /// <summary>
    /// The project the page lists; templates of any other project stay hidden.
    /// </summary>
    private Guid _projectId;

    public async Task InitializeAsync()
    {
        var outcome = await CompositionRoot.StartAsync(["--data-dir", _dir.Path]);
        Assert.Null(outcome.Error);
        _services = outcome.Services!;
        _templates = _services.GetRequiredService<ITemplateService>();
        _projectId = (await _services.GetRequiredService<IProjectService>()
            .CreateAsync(new CreateProjectRequest("Staff 2025", ProjectType.EmployeeId, null))).Id;
        // The page as the container builds it, with the dialog answers and toasts in the test's hands.
        _page = ActivatorUtilities.CreateInstance<TemplatesViewModel>(_services, _dialogs, _notes);
        // Navigates once here, so tests that seed templates afterwards call LoadAsync to see them.
        await _page.OnNavigatedToAsync(null);
    }

    public async Task DisposeAsync()
    {
        await _services.DisposeAsync();
        _dir.Dispose();
    }

    [Fact]
    public async Task ListShowsTheProjectsTemplatesWithSizeSidesAndElements()
    {
        var other = await _services.GetRequiredService<IProjectService>()
            .CreateAsync(new CreateProjectRequest("Visitors", ProjectType.EmployeeId, null));
        // Belongs to another project, so it must not appear in the list.
        await _templates.CreateAsync(new NewTemplateRequest(other.Id, "Elsewhere", 85.6, 53.98, CardOrientation.Landscape, false));
        var design = CardDesigns.All.First(d => d.HasBack);
        var created = await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 85.6, 53.98, design.Orientation, true));
        var doc = design.CreateDocument("Staff");
        // Saves the design's document over the new template, passing the version just read.
        await _templates.SaveAsync(created.Id, doc, (await _templates.GetAsync(created.Id))!.Version);

        await _page.LoadAsync();

        var row = Assert.Single(_page.Rows);
        Assert.Equal("Staff", row.Name);
        // Portrait puts the shorter side first in the label, as "53.98 × 85.6 mm · Portrait".
        Assert.Equal(design.Orientation == CardOrientation.Portrait ? "53.98 × 85.6 mm · Portrait" : "85.6 × 53.98 mm · Landscape", row.SizeLabel);
        Assert.Equal("Front and back", row.SidesLabel);
        // The count adds front and back elements together.
        Assert.Equal($"{doc.Front.Elements.Count + doc.Back.Elements.Count} elements", row.ElementsLabel);
        Assert.False(_page.IsEmpty);
    }

    [Fact]
    public async Task BlankTemplateWithCustomSizeIsCreatedAndOpenedInTheDesigner()
    {
        _page.OpenCreateCommand.Execute(null);
        // Opening the form fills in a default name.
        Assert.Equal("Front design", _page.NewName);
        // The preset with width 0 is the typed custom size.
        _page.NewSize = _page.SizePresets.Single(p => p.WidthMm == 0);
        (_page.CustomWidth, _page.CustomHeight) = (100m, 60m);
        _page.NewOrientation = _page.Orientations.Single(o => o.Value == CardOrientation.Portrait);
        _page.NewHasBack = true;

        await _page.CreateCommand.ExecuteAsync(null);

        Assert.Null(_page.CreateError);
        Assert.False(_page.IsCreateOpen);
        var designer = Assert.IsType<DesignerViewModel>(_services.GetRequiredService<MainWindowViewModel>().CurrentPage);
        var summary = (await _templates.GetAsync(designer.TemplateId))!.Summary;
        Assert.Equal(("Front design", 60.0, 100.0, true), (summary.Name, summary.WidthMm, summary.HeightMm, summary.HasBack));
    }

    [Fact]
    public async Task GalleryDesignIsCreatedAtCr80WithItsArtImportedIntoTheProject()
    {
        _page.OpenCreateCommand.Execute(null);
        // A typed size belongs to the blank card only; a design keeps CR80.
        _page.NewSize = _page.SizePresets.Single(p => p.WidthMm == 0);
        // A width of 0 would fail for a blank card, but a gallery design ignores the typed size.
        _page.CustomWidth = 0;
        var design = CardDesigns.All.First(d => d.HasBack && d.HasArt(CardFace.Front) && d.HasArt(CardFace.Back));
        // Choosing a design copies its name into NewName.
        _page.SelectedDesign = _page.Designs.Single(o => o.Design == design);
        Assert.Equal(design.Name, _page.NewName);

        await _page.CreateCommand.ExecuteAsync(null);

        Assert.Null(_page.CreateError);
        var summary = Assert.Single(await _templates.ListAsync(_projectId));
        var loaded = (await _templates.GetAsync(summary.Id))!;
        // The expected size is CR80 in the design's orientation.
        var size = CardSize.Cr80.WithOrientation(design.Orientation);
        Assert.Equal((size.WidthMm, size.HeightMm, true), (summary.WidthMm, summary.HeightMm, summary.HasBack));
        Assert.True(summary.ElementCount > 0);
        foreach (var side in new[] { loaded.Document.Front, loaded.Document.Back })
        {
            // Each side's background art is a project-relative "Assets/" path that resolves to an
            // existing file.
            var art = side.Background.ImagePath!;
            Assert.StartsWith("Assets/", art);
            Assert.True(File.Exists(_templates.ResolveProjectFile(_projectId, art)));
        }
    }

    [Fact]
    public async Task OpenShowsTheRowsTemplateInTheDesigner()
    {
        var created = await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 85.6, 53.98, CardOrientation.Landscape, false));
        await _page.LoadAsync();

        await _page.OpenCommand.ExecuteAsync(_page.Rows.Single());

        var designer = Assert.IsType<DesignerViewModel>(_services.GetRequiredService<MainWindowViewModel>().CurrentPage);
        Assert.Equal(created.Id, designer.TemplateId);
    }

    [Fact]
    public async Task RenameStoresTheNewName()
    {
        await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 85.6, 53.98, CardOrientation.Landscape, false));
        await _page.LoadAsync();
        // The prompt's answer becomes the new name.
        _dialogs.Answers.Enqueue("Staff front");

        await _page.RenameCommand.ExecuteAsync(_page.Rows.Single());

        Assert.Equal("Staff front", _page.Rows.Single().Name);
    }

    [Fact]
    public async Task DuplicateAddsACopyUnderTheSuggestedName()
    {
        await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 54, 86, CardOrientation.Portrait, true));
        await _page.LoadAsync();
        // A null answer falls back to the prompt's initial value, here the suggested "Staff
        // (copy)".
        _dialogs.Answers.Enqueue(null); // accept the suggested name

        await _page.DuplicateCommand.ExecuteAsync(_page.Rows.Single());

        Assert.Equal(["Staff", "Staff (copy)"], _page.Rows.Select(r => r.Name));
        // The copy keeps the size and both sides, and is listed after the original.
        Assert.Equal(_page.Rows[0].SizeLabel, _page.Rows[1].SizeLabel);
        Assert.Equal("Front and back", _page.Rows[1].SidesLabel);
    }

    [Fact]
    public async Task DeleteAsksFirstAndRemovesOnlyWhenConfirmed()
    {
        await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 85.6, 53.98, CardOrientation.Landscape, false));
        await _page.LoadAsync();
        // The first Delete is dismissed with -1 and the template stays; the second confirms with
        // 1.
        _dialogs.Choices.Enqueue(-1); // dismissed
        _dialogs.Choices.Enqueue(1);  // "Delete"

        await _page.DeleteCommand.ExecuteAsync(_page.Rows.Single());
        Assert.Single(await _templates.ListAsync(_projectId));
        await _page.DeleteCommand.ExecuteAsync(_page.Rows.Single());

        Assert.Empty(await _templates.ListAsync(_projectId));
        Assert.Empty(_page.Rows);
        Assert.True(_page.IsEmpty);
    }

    [Fact]
    public async Task ZeroCustomSizeShowsTheServicesErrorAndKeepsThePanelOpen()
    {
        _page.OpenCreateCommand.Execute(null);
        _page.NewSize = _page.SizePresets.Single(p => p.WidthMm == 0);
        // A custom width of 0 is refused with the service's message. The panel stays open, nothing
        // is created and the shell shows no page.
        _page.CustomWidth = 0;

        await _page.CreateCommand.ExecuteAsync(null);

        Assert.Equal("The card size must be more than 0 and at most 500 mm on each side.", _page.CreateError);
        Assert.True(_page.IsCreateOpen);
        Assert.Empty(await _templates.ListAsync(_projectId));
        Assert.Null(_services.GetRequiredService<MainWindowViewModel>().CurrentPage);
    }

    [Fact]
    public void ANameTheUserTypedSurvivesChangingTheDesign()
    {
        _page.OpenCreateCommand.Execute(null);
        // While the name is untouched, each design change replaces it with the design's name.
        _page.SelectedDesign = _page.Designs[1];
        _page.SelectedDesign = _page.Designs[2];
        Assert.Equal(_page.Designs[2].Name, _page.NewName);

        // Once the user types a name, later design changes keep it.
        _page.NewName = "Mine";
        _page.SelectedDesign = _page.Designs[0];

        Assert.Equal("Mine", _page.NewName);
    }

    [Fact]
    public async Task RenameTheServiceRefusesWarnsAndLeavesTheListAsItWas()
    {
        await _templates.CreateAsync(new NewTemplateRequest(_projectId, "Staff", 85.6, 53.98, CardOrientation.Landscape, false));
        await _page.LoadAsync();
        // A 121-character name is refused with a "too long" warning. The old name stays on the
        // page and in the store.
        _dialogs.Answers.Enqueue(new string('x', 121));

        await _page.RenameCommand.ExecuteAsync(_page.Rows.Single());

        var note = Assert.Single(_notes.Shown);
        Assert.Equal(NotificationKind.Warning, note.Kind);
        Assert.Contains("too long", note.Message);
        Assert.Equal("Staff", _page.Rows.Single().Name);
        Assert.Equal("Staff", (await _templates.ListAsync(_projectId)).Single().Name);
    }

    /// <summary>Answers prompts from <see cref="Answers"/> (null takes the suggested text) and choices from <see cref="Choices"/>.</summary>
    private sealed class ScriptedDialogs : IDialogService
    {
        /// <summary>
        /// Prompts and choices use separate queues, so a test can queue text answers and button
        /// answers independently. Dequeue throws if a test queued too few.
        /// </summary>
        public Queue<string?> Answers { get; } = new();
        public Queue<int> Choices { get; } = new();

        public Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1) =>
            Task.FromResult(Choices.Dequeue());

        /// <summary>
        /// A null answer returns the prompt's initial value.
        /// </summary>
        public Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK") =>
            Task.FromResult<string?>(Answers.Dequeue() ?? initialValue);
    }
}
