/*
 * Drives the card designer's view model on the services CompositionRoot starts over a temporary
 * data folder. InitializeAsync runs before each test, creating a project and an 85.6 × 54
 * landscape template whose id every test reuses. OpenAsync builds a fresh DesignerViewModel on
 * that template with scripted dialogs and recorded notifications, so one test can hold two pages
 * on the same stored version. The tests cover saving and reopening, adding every tool, undo
 * grouping, a refused save and the prompt on leaving.
 */
using GarnoTra.App;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels.Designer;
using GarnoTra.Core.Designer;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;
using Microsoft.Extensions.DependencyInjection;

namespace GarnoTra.Tests.App;

/// <summary>The card designer through its view model on the real services of a fresh data folder.</summary>
public sealed class DesignerTests : IAsyncLifetime
{
    private readonly TempDir _dir = new();
    private readonly ScriptedDialogs _dialogs = new();
    private readonly RecordedNotifications _notes = new();
    /// <summary>
    /// Assigned in InitializeAsync, which xUnit calls before the test body runs.
    /// </summary>
    private ServiceProvider _services = null!;
    private Guid _templateId;

    public async Task InitializeAsync()
    {
        // The "--data-dir" switch points the whole app at the temporary folder; a non-null Error
        // stops the test before Services is used.
        var outcome = await CompositionRoot.StartAsync(["--data-dir", _dir.Path]);
        Assert.Null(outcome.Error);
        _services = outcome.Services!;
        var project = await _services.GetRequiredService<IProjectService>()
            .CreateAsync(new CreateProjectRequest("Staff 2025", ProjectType.EmployeeId, null));
        _templateId = (await _services.GetRequiredService<ITemplateService>()
            .CreateAsync(new NewTemplateRequest(project.Id, "Badge", 85.6, 54, CardOrientation.Landscape, false))).Id;
    }

    public async Task DisposeAsync()
    {
        // The services are disposed before the folder they were started on is deleted.
        await _services.DisposeAsync();
        _dir.Dispose();
    }

    /// <summary>The designer as the container builds it, opened on the template, with dialogs and toasts in the test's hands.</summary>
    private async Task<DesignerViewModel> OpenAsync()
    {
        // ActivatorUtilities takes the dialog and notification doubles given here and fills every
        // other constructor parameter from the container.
        var page = ActivatorUtilities.CreateInstance<DesignerViewModel>(_services, _dialogs, _notes);
        await page.OnNavigatedToAsync(_templateId);
        Assert.False(page.HasError);
        return page;
    }

    [Fact]
    public async Task SavedDesignIsThereWhenTheTemplateIsOpenedAgain()
    {
        var page = await OpenAsync();
        page.AddToolCommand.Execute(page.Tools.Single(t => t.Kind == ToolKind.Text));
        page.ShowBackCommand.Execute(null);
        // ShowBack switches the face, so the rectangle lands on the back and the text stays on the
        // front.
        page.AddToolCommand.Execute(page.Tools.Single(t => t.Kind == ToolKind.Rectangle));
        Assert.True(page.IsDirty);

        Assert.True(await page.SaveAsync());
        Assert.False(page.IsDirty);

        var again = await OpenAsync();
        Assert.True(again.HasBack);
        Assert.IsType<TextElement>(Assert.Single(again.Document!.Front.Elements));
        Assert.IsType<ShapeElement>(Assert.Single(again.Document.Back.Elements));
        // Layers lists only the face being shown: Text on the front, and after ShowBack only
        // Rectangle.
        Assert.Equal("Text", Assert.Single(again.Layers).Name);
        again.ShowBackCommand.Execute(null);
        Assert.Equal("Rectangle", Assert.Single(again.Layers).Name);
    }

    [Fact]
    public async Task EveryToolAndAFieldDropAddAnElement()
    {
        var page = await OpenAsync();
        foreach (var tool in page.Tools)
            page.AddToolCommand.Execute(tool);
        page.DropField("Name", 20, 30);

        var elements = page.Document!.Front.Elements;
        // One element per tool plus the dropped field, so the counts of two code and three shape
        // elements change whenever the tool set does.
        Assert.Equal(page.Tools.Count + 1, elements.Count);
        Assert.Equal(page.Tools.Count + 1, page.Layers.Count);
        Assert.Equal(2, elements.OfType<CodeElement>().Count());
        Assert.Equal(3, elements.OfType<ShapeElement>().Count());
        var field = Assert.IsType<TextElement>(elements[^1]);
        Assert.Equal("{{Name}}", field.Text);
        // The drop point becomes the field's centre: with a width of 40 and a height of 10, the
        // field gets X = 0 and Y = 25.
        Assert.Equal((20 - field.Width / 2, 30 - field.Height / 2), (field.X, field.Y));
        Assert.Equal(field.Id, Assert.Single(page.SelectedIds));
    }

    [Fact]
    public async Task UndoTakesBackADragAndThenTheAdd()
    {
        var page = await OpenAsync();
        var added = page.Add(ToolKind.Rectangle, null, null, null)!;
        var x = added.X;
        // A canvas drag: one gesture, one undo step.
        page.BeginEdit("move");
        added.X += 5;
        page.LiveChanged();
        added.X += 5;
        page.EndEdit();
        Assert.Equal("Undo move (Ctrl+Z)", page.UndoTip);

        page.UndoCommand.Execute(null);
        Assert.Equal(x, page.Document!.Front.Elements.Single().X);
        page.UndoCommand.Execute(null);
        Assert.Empty(page.Document.Front.Elements);
        // Undoing back to the state as opened clears IsDirty; the redo below sets it again, and
        // CanRedo stays true because the move can still be redone.
        Assert.False(page.IsDirty);

        page.RedoCommand.Execute(null);
        Assert.Single(page.Document.Front.Elements);
        Assert.True(page.CanRedo);
        Assert.True(page.IsDirty);
    }

    [Fact]
    public async Task SaveOverANewerVersionIsRefused()
    {
        var first = await OpenAsync();
        var second = await OpenAsync();
        first.AddToolCommand.Execute(first.Tools[0]);
        Assert.True(await first.SaveAsync());

        second.AddToolCommand.Execute(second.Tools[1]);
        // Both pages opened the same stored version; once the first has saved, the second's save
        // is refused, its changes stay unsaved and the stored document keeps only the first page's
        // element.
        Assert.False(await second.SaveAsync());

        Assert.True(second.IsDirty);
        Assert.Contains(_notes.Shown, n => n.Title == "Not saved" && n.Kind == NotificationKind.Warning);
        var stored = await _services.GetRequiredService<ITemplateService>().GetAsync(_templateId);
        Assert.IsType<TextElement>(Assert.Single(stored!.Document.Front.Elements));
    }

    [Fact]
    public async Task LeavingWithUnsavedChangesAsksFirst()
    {
        var page = await OpenAsync();
        // With nothing changed no dialog is shown, which the count of 2 below relies on.
        Assert.True(await page.CanLeaveAsync());
        page.AddToolCommand.Execute(page.Tools[0]);

        _dialogs.Choices.Enqueue(0);
        Assert.False(await page.CanLeaveAsync());
        _dialogs.Choices.Enqueue(1);
        Assert.True(await page.CanLeaveAsync());
        Assert.Equal(2, _dialogs.Asked);
    }

    /// <summary>
    /// ChooseAsync answers with the queued button indexes in order; an unexpected prompt finds the
    /// queue empty and Dequeue throws, failing the test.
    /// </summary>
    private sealed class ScriptedDialogs : IDialogService
    {
        public Queue<int> Choices { get; } = new();
        public int Asked { get; private set; }

        public Task<int> ChooseAsync(string title, string message, IReadOnlyList<string> buttons, int destructiveIndex = -1)
        {
            Asked++;
            return Task.FromResult(Choices.Dequeue());
        }

        public Task<string?> PromptAsync(string title, string label, string initialValue = "", string okText = "OK") =>
            Task.FromResult<string?>(null);
    }
}
