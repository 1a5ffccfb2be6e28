/*
 * View model for the card template list of the selected project. It loads template summaries into
 * Rows and drives a create panel where the user picks either a bundled design or a blank card with
 * its own size, orientation and back face. Creating from a design makes a CR80 card, reads it back
 * for its version, writes the design's document and imported assets into it, saves it, and then
 * opens the editor. Rename, duplicate and delete each ask through a dialog and then go through
 * RunAsync, which reloads the list on success and reports failures as notifications.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;
using GarnoTra.Rendering.Gallery;

namespace GarnoTra.App.ViewModels;

public sealed partial class TemplatesViewModel : ProjectScopedPage
{
    private readonly ITemplateService _templates;
    private readonly IDialogService _dialogs;
    private readonly INotificationService _notify;
    private readonly INavigator _navigator;
    private readonly IClock _clock;
    private readonly ILogger<TemplatesViewModel> _logger;

    /// <summary>
    /// The last preset has zero width and height, and that zero is how IsCustomSize recognises it;
    /// only then are CustomWidth and CustomHeight used.
    /// </summary>
    public IReadOnlyList<SizePreset> SizePresets { get; } =
    [
        new("CR80 — standard ID card (85.60 × 53.98 mm)", CardSize.Cr80.WidthMm, CardSize.Cr80.HeightMm),
        new("CR79 — adhesive-back (83.90 × 52.10 mm)", 83.90, 52.10),
        new("Custom size", 0, 0),
    ];

    public IReadOnlyList<OrientationOption> Orientations { get; } =
    [
        new(CardOrientation.Landscape, "Landscape"),
        new(CardOrientation.Portrait, "Portrait"),
    ];

    public ObservableCollection<TemplateRowViewModel> Rows { get; } = [];

    /// <summary>Card designs offered when adding a card: a bundled design, or a blank one.</summary>
    public IReadOnlyList<DesignOption> Designs { get; }

    /// <summary>
    /// Designs[0] is the blank option, because the constructor adds it first; OpenCreate resets the
    /// selection to it.
    /// </summary>
    [ObservableProperty] private DesignOption _selectedDesign;
    /// <summary>
    /// Makes sure StartPreviews queues its background renders at most once for the lifetime of this
    /// view model.
    /// </summary>
    private bool _previewsStarted;

    [ObservableProperty] private bool _isCreateOpen;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand))] private string _newName = "";
    [ObservableProperty] private SizePreset _newSize;
    [ObservableProperty] private OrientationOption _newOrientation;
    /// <summary>
    /// Defaults equal the CR80 size. These decimals are converted to double in CreateAsync, but
    /// only when IsCustomSize is true.
    /// </summary>
    [ObservableProperty] private decimal _customWidth = 85.6m;
    [ObservableProperty] private decimal _customHeight = 53.98m;
    [ObservableProperty] private bool _newHasBack;
    [ObservableProperty] private string? _createError;
    [ObservableProperty] private bool _hasLoaded;

    public TemplatesViewModel(
        IProjectService projects,
        ICurrentProject current,
        ITemplateService templates,
        IDialogService dialogs,
        INotificationService notify,
        INavigator navigator,
        IClock clock,
        ILogger<TemplatesViewModel> logger)
        : base(projects, current)
    {
        _templates = templates;
        _dialogs = dialogs;
        _notify = notify;
        _navigator = navigator;
        _clock = clock;
        _logger = logger;
        _newSize = SizePresets[0];
        _newOrientation = Orientations[0];
        // The null-design entry is the blank card and must come first so that index 0 is blank;
        // the bundled designs follow in CardDesigns.All order.
        var designs = new List<DesignOption> { new(null) };
        designs.AddRange(CardDesigns.All.Select(d => new DesignOption(d)));
        Designs = designs;
        _selectedDesign = Designs[0];
    }

    /// <summary>True when the new card starts blank (no bundled design) — the only place a size is typed.</summary>
    public bool IsBlankDesign => SelectedDesign.IsBlank;

    partial void OnSelectedDesignChanged(DesignOption? oldValue, DesignOption newValue)
    {
        // Both properties are computed from SelectedDesign, so their change must be raised by
        // hand.
        OnPropertyChanged(nameof(IsBlankDesign));
        OnPropertyChanged(nameof(IsCustomSize));

        // Only replace a name the user has not typed themselves.
        var previousDefault = oldValue?.Design?.Name ?? "";
        // Example: with the name "Front design", choosing a design named "Badge" sets NewName to
        // "Badge". Choosing blank again sets "Front design" when there are no rows, or empty
        // otherwise. A typed name such as "Staff" is kept.
        if (string.IsNullOrWhiteSpace(NewName) || NewName == previousDefault || NewName == "Front design")
            NewName = newValue.Design?.Name ?? (Rows.Count == 0 ? "Front design" : "");
    }

    partial void OnNewSizeChanged(SizePreset value) => OnPropertyChanged(nameof(IsCustomSize));

    private void StartPreviews()
    {
        if (_previewsStarted) return;  // the designs never change, so render once per session
        _previewsStarted = true;

        foreach (var option in Designs)
        {
            if (option.Design is not { } design) continue;
            // Each front face renders at 90 dpi on the thread pool. Failures are logged off the UI
            // thread and leave Preview unset. The Bitmap is built on the UI thread because it is
            // assigned to a bound property.
            Task.Run(() => CardDesigns.RenderPreviewPng(design, CardFace.Front, dpi: 90))
                .ContinueWith(t =>
                {
                    if (!t.IsCompletedSuccessfully)
                    {
                        _logger.LogWarning(t.Exception, "Design preview {Design} failed", design.Id);
                        return;
                    }
                    Dispatcher.UIThread.Post(() =>
                    {
                        using var stream = new MemoryStream(t.Result);
                        option.Preview = new Avalonia.Media.Imaging.Bitmap(stream);
                    });
                }, TaskScheduler.Default);
        }
    }

    public override string Title => "Card Designer";
    public override string Subtitle => "Card templates for the selected project";
    /// <summary>
    /// A bundled design is always created at CR80, so NewSize matters only for the blank design.
    /// </summary>
    public bool IsCustomSize => IsBlankDesign && NewSize.WidthMm == 0;
    /// <summary>
    /// HasLoaded keeps the empty state hidden before the first load; LoadAsync raises this in its
    /// finally block because changes to Rows do not.
    /// </summary>
    public bool IsEmpty => HasLoaded && HasProject && Rows.Count == 0;

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Projects load first so that SelectedProject is set before templates are listed.
        await LoadProjectsAsync();
        await LoadAsync();
    }

    protected override Task OnProjectChangedAsync() => LoadAsync();

    [RelayCommand]
    public async Task LoadAsync()
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // Rows are cleared before the list call, so a failed load leaves an empty list
            // together with ErrorMessage.
            Rows.Clear();
            if (SelectedProject is not null)
            {
                // Every row is built against the same clock reading.
                var now = _clock.UtcNow;
                foreach (var summary in await _templates.ListAsync(SelectedProject.Id))
                    Rows.Add(new TemplateRowViewModel(summary, now) { Parent = this });
            }
            // Reached only when listing succeeds, including when no project is selected; once
            // true, it stays true.
            HasLoaded = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading templates failed");
            ErrorMessage = "Could not load templates. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
            OnPropertyChanged(nameof(IsEmpty));
        }
    }

    [RelayCommand]
    private void OpenCreate()
    {
        SelectedDesign = Designs[0];
        // A project with no templates yet suggests "Front design". This runs after SelectedDesign
        // is reset, so the change handler cannot overwrite it.
        NewName = Rows.Count == 0 ? "Front design" : "";
        NewSize = SizePresets[0];
        NewOrientation = Orientations[0];
        NewHasBack = false;
        CreateError = null;
        IsCreateOpen = true;

        StartPreviews();
    }

    [RelayCommand]
    private void CancelCreate() => IsCreateOpen = false;

    /// <summary>
    /// Re-evaluated whenever NewName changes, through NotifyCanExecuteChangedFor on that field.
    /// </summary>
    bool CanCreate() => !string.IsNullOrWhiteSpace(NewName);

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        if (SelectedProject is null) return;
        CreateError = null;

        // Used only by the blank-card branch below.
        var width = IsCustomSize ? (double)CustomWidth : NewSize.WidthMm;
        var height = IsCustomSize ? (double)CustomHeight : NewSize.HeightMm;

        try
        {
            // The design branch ignores NewSize, NewOrientation and NewHasBack, and takes
            // orientation and back face from the design instead.
            var created = SelectedDesign.Design is { } design
                ? await CreateFromDesignAsync(SelectedProject.Id, design)
                : await _templates.CreateAsync(new NewTemplateRequest(
                    SelectedProject.Id, NewName, width, height, NewOrientation.Value, NewHasBack));
            IsCreateOpen = false;
            await OpenAsync(created.Id);
        }
        catch (ValidationException ex)
        {
            // The panel stays open with the validation message so the user can correct the input.
            CreateError = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Creating template failed");
            CreateError = "The template could not be created. Check the log file for details.";
        }
    }

    /// <summary>Add a bundled design as a card (front, plus a back card when it has one).</summary>
    private async Task<TemplateSummary> CreateFromDesignAsync(Guid projectId, CardDesign design)
    {
        // The card is created at CR80, then the design's content is laid over that format.
        var format = CardSize.Cr80;
        // This step creates the card. If a later step throws, the card stays in place and
        // CreateAsync only reports the error.
        var created = await _templates.CreateAsync(new NewTemplateRequest(
            projectId, NewName, format.WidthMm, format.HeightMm, design.Orientation, design.HasBack));

        // Re-read the card (its version) and write the design's content into it.
        var loaded = await _templates.GetAsync(created.Id) ?? throw new NotFoundException("The new card template could not be read back.");
        var document = design.CreateDocument(created.Name);
        // Every asset file the design needs is imported into the project through the template
        // service before the document is saved.
        await CardDesigns.MaterializeAsync(design, document,
            file => _templates.ImportAssetAsync(projectId, file));
        await _templates.SaveAsync(created.Id, document, loaded.Version);
        return created;
    }

    [RelayCommand]
    private Task Open(TemplateRowViewModel row) => OpenAsync(row.Id);

    private Task OpenAsync(Guid templateId) =>
        _navigator.NavigateToAsync(PageKey.DesignerEdit, templateId);

    [RelayCommand]
    private async Task RenameAsync(TemplateRowViewModel row)
    {
        var name = await _dialogs.PromptAsync("Rename template", "New name", row.Name, "Rename");
        // A cancelled prompt (null), or a name unchanged after trimming, does nothing.
        if (name is null || name.Trim() == row.Name) return;
        await RunAsync("Could not rename the template", () => _templates.RenameAsync(row.Id, name));
    }

    [RelayCommand]
    private async Task DuplicateAsync(TemplateRowViewModel row)
    {
        var name = await _dialogs.PromptAsync("Duplicate template", "Name for the copy",
            row.Name + " (copy)", "Duplicate");
        // Null means the prompt was cancelled; the default suggestion is the row name plus "
        // (copy)".
        if (name is null) return;
        await RunAsync("Could not duplicate the template", () => _templates.DuplicateAsync(row.Id, name));
    }

    [RelayCommand]
    private async Task DeleteAsync(TemplateRowViewModel row)
    {
        if (!await _dialogs.ConfirmAsync("Delete template",
                $"Delete the template \"{row.Name}\"? This cannot be undone.", "Delete", destructive: true))
            return;
        await RunAsync("Could not delete the template", () => _templates.DeleteAsync(row.Id));
    }

    /// <summary>
    /// Reloads only after the action succeeds. ValidationException messages are shown to the user
    /// as warnings; any other exception is logged and shown as an error. LoadAsync handles its own
    /// failures.
    /// </summary>
    private async Task RunAsync(string failure, Func<Task> action)
    {
        try
        {
            await action();
            await LoadAsync();
        }
        catch (ValidationException ex)
        {
            _notify.Show(failure, ex.Message, NotificationKind.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Failure}", failure);
            _notify.Show(failure, "Details were written to the log file.", NotificationKind.Error);
        }
    }
}
