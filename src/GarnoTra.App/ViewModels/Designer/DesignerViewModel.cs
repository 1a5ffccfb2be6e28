/*
 * Edits a card template and keeps its undo history, dirty flag, layer list, selection, checks and
 * repaint signal in step with it. LoadAsync must run first: it sets Document, the saved JSON
 * baseline, the field palette and the preview choices, and most commands return early while
 * Document is null. Each edit serializes the document before and after the change, so only real
 * changes reach UndoHistory. AfterChange then prunes the selection, recomputes IsDirty, rebuilds
 * the layers, refreshes the single-element editor, reruns the checks and raises Invalidated. Undo
 * and Redo swap whole JSON snapshots back into Document.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarnoTra.App.Services;
using GarnoTra.Core.Designer;
using GarnoTra.Core.Domain;
using GarnoTra.Core.Services;
using GarnoTra.Core.Templates;
using GarnoTra.Rendering;

namespace GarnoTra.App.ViewModels.Designer;

/// <summary>The card designer: canvas, layers, properties, undo, checks and record preview.</summary>
public sealed partial class DesignerViewModel : PageViewModel, IDesignSurfaceHost
{
    /// <summary>
    /// FitTo divides viewport pixels by card millimetres, so Zoom is treated as pixels per
    /// millimetre, and ZoomLabel shows it relative to DefaultZoom.
    /// </summary>
    public const double MinZoom = 2;
    public const double MaxZoom = 40;
    public const double DefaultZoom = 8;

    private readonly ITemplateService _templates;
    private readonly IRecordService _records;
    private readonly IPhotoService _photos;
    private readonly IDialogService _dialogs;
    private readonly IFilePickerService _files;
    private readonly IClipboardService _clipboard;
    private readonly INotificationService _notify;
    private readonly INavigator _navigator;
    private readonly ICurrentProject _current;
    private readonly ILogger<DesignerViewModel> _logger;

    /// <summary>
    /// Its Changed event is wired in the constructor to RaiseHistory, so the undo and redo buttons
    /// and tooltips refresh whenever it records, undoes, redoes or clears.
    /// </summary>
    public UndoHistory History { get; } = new(200);

    /// <summary>What the document looked like when an edit gesture began, so the whole gesture can be one undo step.</summary>
    private string? _editBefore;
    /// <summary>
    /// The undo label for the open gesture. EndEdit falls back to "edit" when it is null.
    /// </summary>
    private string? _editLabel;
    /// <summary>
    /// The record shown in the preview. Null means design view. Only LoadPreviewRecordAsync sets
    /// it, and CreateRenderContext reads it.
    /// </summary>
    private RecordRow? _previewRecord;

    [ObservableProperty] private string _templateName = "";
    [ObservableProperty] private CardFace _face = CardFace.Front;
    [ObservableProperty] private double _zoom = DefaultZoom;
    [ObservableProperty] private bool _showGrid = true;
    [ObservableProperty] private bool _snapEnabled = true;
    [ObservableProperty] private double _gridMm = 1;
    [ObservableProperty] private bool _isDirty;
    [ObservableProperty] private ElementEditorViewModel? _editor;
    [ObservableProperty] private PreviewOption? _selectedPreview;
    [ObservableProperty] private string _statusText = "";

    /// <summary>
    /// Filled on the first read of FontFamilies and reused after that.
    /// </summary>
    private IReadOnlyList<string>? _fonts;

    /// <summary>
    /// Each entry pairs a ToolKind with a label, icon key and tooltip. AddTool passes only the Kind
    /// on to Add.
    /// </summary>
    public IReadOnlyList<ToolItem> Tools { get; } =
    [
        new(ToolKind.Text, "Text", "Icon.Text", "Fixed text such as a heading"),
        new(ToolKind.Photo, "Photo", "Icon.Photo", "The person's photo"),
        new(ToolKind.Image, "Logo / image", "Icon.Image", "A logo or fixed picture"),
        new(ToolKind.Signature, "Signature", "Icon.Signature", "Signature image"),
        new(ToolKind.QrCode, "QR code", "Icon.Qr", "QR code from a field"),
        new(ToolKind.Barcode, "Barcode", "Icon.Barcode", "Code 128 / Code 39"),
        new(ToolKind.Rectangle, "Rectangle", "Icon.Rect", "Box or colour band"),
        new(ToolKind.Ellipse, "Circle", "Icon.Circle", "Circle or ellipse"),
        new(ToolKind.Line, "Line", "Icon.Line", "Straight line")
    ];

    /// <summary>
    /// Each ImageFit value appears once, so RaiseFace can map the document's fit back to one shared
    /// option instance by value.
    /// </summary>
    public IReadOnlyList<FitOption> FitOptions { get; } =
    [
        new(ImageFit.Fill, "Fill (crop to cover)"),
        new(ImageFit.Fit, "Fit (show all)"),
        new(ImageFit.Stretch, "Stretch")
    ];

    /// <summary>
    /// The field palette. LoadAsync fills it with ID and Name first, then the project's own fields.
    /// </summary>
    public ObservableCollection<FieldItem> Fields { get; } = [];
    public ObservableCollection<LayerItemViewModel> Layers { get; } = [];
    /// <summary>
    /// The null-record entry stands for design view. LoadAsync rebuilds the list with that entry
    /// first, followed by the project's records.
    /// </summary>
    public ObservableCollection<PreviewOption> PreviewOptions { get; } = [new(null, "Design view (no record)")];
    /// <summary>
    /// RunChecks clears and refills this after every change.
    /// </summary>
    public ObservableCollection<CheckItem> Checks { get; } = [];

    /// <summary>
    /// Mirrors the current face's background fit for the picker. RaiseFace writes to it while
    /// _syncingFit is set, so that the write is not recorded as an edit.
    /// </summary>
    [ObservableProperty] private FitOption _backgroundFit;
    private bool _syncingFit;

    public DesignerViewModel(
        ITemplateService templates, IRecordService records, IPhotoService photos,
        IDialogService dialogs, IFilePickerService files, IClipboardService clipboard,
        INotificationService notify, INavigator navigator, ICurrentProject current,
        ILogger<DesignerViewModel> logger)
    {
        _templates = templates;
        _records = records;
        _photos = photos;
        _dialogs = dialogs;
        _files = files;
        _clipboard = clipboard;
        _notify = notify;
        _navigator = navigator;
        _current = current;
        _logger = logger;
        // Keeps the Can/Tip properties current for every kind of history change, not only for
        // those made from this class.
        History.Changed += (_, _) => RaiseHistory();
        // Assigning the backing field skips OnSelectedPreviewChanged, so construction starts no
        // record load.
        _selectedPreview = PreviewOptions.FirstOrDefault();
        // Assigned through the field as well, so OnBackgroundFitChanged does not run before a
        // document exists.
        _backgroundFit = FitOptions[0];
    }

    /// <summary>
    /// Falls back to a generic title until a template name is loaded or when the name is empty.
    /// </summary>
    public override string Title => TemplateName.Length > 0 ? TemplateName : "Card Designer";
    /// <summary>
    /// ProjectName is null when the template's project is not the current project, which hides the
    /// subtitle.
    /// </summary>
    public override string? Subtitle => ProjectName is null ? null : "Template in " + ProjectName;

    /// <summary>Raised whenever the canvas should repaint (edits, selection, zoom, preview record).</summary>
    public event EventHandler? Invalidated;

    public Guid TemplateId { get; private set; }
    public Guid ProjectId { get; private set; }
    public string? ProjectName { get; private set; }
    /// <summary>
    /// The token returned by GetAsync and SaveAsync. It is passed back on each save, and the
    /// service hands out the next one.
    /// </summary>
    public DateTime Version { get; private set; }
    public TemplateDocument? Document { get; private set; }

    /// <summary>Ids of the selected elements on the current face.</summary>
    private readonly HashSet<Guid> _selection = [];
    /// <summary>
    /// A live read-only view of the set, not a copy.
    /// </summary>
    public IReadOnlyCollection<Guid> SelectedIds => _selection;
    public bool IsFront => Face == CardFace.Front;
    public bool IsBack => Face == CardFace.Back;
    public bool HasBack => Document?.HasBack == true;
    public bool HasSelection => _selection.Count > 0;
    /// <summary>
    /// True only when RefreshSelectionState found exactly one selected id matching an element on
    /// this face.
    /// </summary>
    public bool HasSingleSelection => Editor is not null;
    public bool HasMultiSelection => _selection.Count > 1;
    public bool NothingSelected => _selection.Count == 0;
    public bool CanUndo => History.CanUndo;
    public bool CanRedo => History.CanRedo;
    public string UndoTip => History.UndoLabel is null ? "Undo (Ctrl+Z)" : "Undo " + History.UndoLabel + " (Ctrl+Z)";
    public string RedoTip => History.RedoLabel is null ? "Redo (Ctrl+Y)" : "Redo " + History.RedoLabel + " (Ctrl+Y)";
    /// <summary>
    /// Zoom 8 shows "100%", 16 shows "200%" and the minimum of 2 shows "25%".
    /// </summary>
    public string ZoomLabel => $"{Zoom / DefaultZoom * 100:0}%";

    public string SizeLabel => Document is null ? "" : $"{Document.WidthMm:0.##} × {Document.HeightMm:0.##} mm";
    public IReadOnlyList<string> FontFamilies => _fonts ??= FontProvider.Shared.InstalledFamilies();

    /// <summary>
    /// Only items flagged as error or warning are counted. Any other items in Checks do not add to
    /// the problem total.
    /// </summary>
    public int CheckCount => Checks.Count(c => c.IsError || c.IsWarning);
    public bool HasChecks => CheckCount > 0;
    public string ChecksLabel => CheckCount == 0 ? "No problems" : CheckCount == 1 ? "1 problem" : $"{CheckCount} problems";

    public string? BackgroundColor
    {
        // Design view with no document shows white.
        get => Document?.Side(Face).Background.Color ?? "#FFFFFF";
        // Passes the "bg-color" coalesce key, the same mechanism the nudges use, so that a run of
        // colour changes can count as one undo step.
        set => Mutate("background colour", () => Document!.Side(Face).Background.Color = value!, "bg-color");
    }

    public string? BackgroundImageName
    {
        get
        {
            // Only the file name is shown in the panel, not the stored project path.
            var path = Document?.Side(Face).Background.ImagePath;
            return path is null ? null : Path.GetFileName(path);
        }
    }

    public bool HasBackgroundImage => BackgroundImageName is not null;

    partial void OnTemplateNameChanged(string value) => OnPropertyChanged(nameof(Title));

    /// <summary>
    /// Selection ids and layers belong to one face, so switching faces lists the new face's layers
    /// and empties the selection.
    /// </summary>
    partial void OnFaceChanged(CardFace value)
    {
        // The layers are built while the old selection is still set, and SetSelection then resets
        // every layer's IsSelected flag to match the empty set.
        RebuildLayers();
        // SetSelection also seals the history, so an edit on the new face does not coalesce with
        // one made on the old face.
        SetSelection(System.Array.Empty<Guid>());
        RaiseFace();
    }

    partial void OnZoomChanged(double value)
    {
        OnPropertyChanged(nameof(ZoomLabel));
        Invalidate();
    }

    partial void OnShowGridChanged(bool value) => Invalidate();

    /// <summary>
    /// Fire-and-forget. LoadPreviewRecordAsync itself ignores results that arrive after a newer
    /// choice.
    /// </summary>
    partial void OnSelectedPreviewChanged(PreviewOption? value) => _ = LoadPreviewRecordAsync(value);

    partial void OnBackgroundFitChanged(FitOption value)
    {
        // Skips the echo from RaiseFace, the no-document case and a choice equal to the stored
        // fit, so only a real user change becomes an undo step.
        if (_syncingFit || Document is null || Document.Side(Face).Background.ImageFit == value.Value)
        {
            return;
        }
        Mutate("background fit", () => Document.Side(Face).Background.ImageFit = value.Value);
    }

    // ---------- loading and saving ----------

    public override async Task OnNavigatedToAsync(object? parameter)
    {
        // Without a template id there is nothing to open, so it navigates to PageKey.Designer, as
        // Close does.
        if (parameter is not Guid templateId)
        {
            await _navigator.NavigateToAsync(PageKey.Designer);
            return;
        }
        await LoadAsync(templateId);
    }

    public async Task LoadAsync(Guid templateId)
    {
        IsBusy = true;
        ErrorMessage = null;
        try
        {
            // A missing template becomes an exception, so it goes through the same catch blocks as
            // any other load failure.
            var loaded = await _templates.GetAsync(templateId) ?? throw new NotFoundException("This card template no longer exists.");
            TemplateId = templateId;
            ProjectId = loaded.Summary.ProjectId;
            // A project name is only known for the current project. For any other project,
            // Subtitle stays null.
            ProjectName = _current.Id == ProjectId ? _current.Name : null;
            Version = loaded.Version;
            Document = loaded.Document;
            TemplateName = loaded.Summary.Name;
            // The baseline that AfterChange compares against to compute IsDirty.
            _savedJson = TemplateSerializer.Serialize(Document);
            // Undo cannot step back into a previously loaded template.
            History.Clear();
            // The generated setter raises OnFaceChanged only when the face actually changes, which
            // is why the selection is also cleared on the next line.
            Face = CardFace.Front;
            _selection.Clear();

            var fields = await _records.GetFieldsAsync(ProjectId);
            // Kept for RunChecks, which validates field references against these keys.
            _fieldDefs = fields;
            Fields.Clear();
            // ID and Name always head the palette. Project fields with those keys, compared
            // case-insensitively, are skipped below so they are not listed twice.
            Fields.Add(new("ID", "Record ID", CustomFieldType.Text));
            Fields.Add(new("Name", "Display name", CustomFieldType.Text));
            foreach (var field in fields.Where(f => !string.Equals(f.Key, "ID", StringComparison.OrdinalIgnoreCase)
                                                  && !string.Equals(f.Key, "Name", StringComparison.OrdinalIgnoreCase)))
            {
                Fields.Add(new(field.Key, field.DisplayName, field.Type));
            }

            PreviewOptions.Clear();
            PreviewOptions.Add(new(null, "Design view (no record)"));
            // Only the first 200 records are offered for preview.
            var records = await _records.QueryAsync(new RecordQuery(ProjectId, null, RecordStatusFilter.All, 0, 200));
            foreach (var row in records.Items)
            {
                // ExternalId "A12" with DisplayName "Staff" gives "A12 — Staff". A blank display
                // name leaves just "A12".
                var label = string.IsNullOrWhiteSpace(row.DisplayName) ? row.ExternalId : row.ExternalId + " — " + row.DisplayName;
                PreviewOptions.Add(new(row.Id, label));
            }
            SelectedPreview = PreviewOptions[0];

            // Builds the layers, selection state, checks and repaint for the new document.
            AfterChange(rebuildLayers: true);
            IsDirty = false;
            // Subtitle is computed from ProjectName, which raises no change notification of its
            // own.
            OnPropertyChanged(nameof(Subtitle));
        }
        catch (TemplateFormatException ex)
        {
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Opening template {TemplateId} failed", templateId);
            ErrorMessage = "The template could not be opened. Check the log file for details.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The command drops SaveAsync's result. CanLeaveAsync calls SaveAsync directly so it can use
    /// that result.
    /// </summary>
    [RelayCommand]
    private Task Save() => SaveAsync();

    public async Task<bool> SaveAsync()
    {
        if (Document is null)
        {
            return false;
        }
        try
        {
            // The old Version goes in and the new one comes back. The saved baseline and the dirty
            // flag change only after this succeeds.
            Version = await _templates.SaveAsync(TemplateId, Document, Version);
            _savedJson = TemplateSerializer.Serialize(Document);
            IsDirty = false;
            // Sealing here, as SetSelection does, keeps the next edit from coalescing into a step
            // made before the save.
            History.Seal();
            _notify.Show("Template saved", TemplateName, NotificationKind.Success);
            return true;
        }
        catch (ConcurrencyException ex)
        {
            _notify.Show("Not saved", ex.Message, NotificationKind.Warning);
        }
        catch (ValidationException ex)
        {
            _notify.Show("Not saved", ex.Message, NotificationKind.Warning);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Saving template failed");
            _notify.Show("Not saved", "The template could not be saved. Details were written to the log file.", NotificationKind.Error);
        }
        // Every failure returns false, so CanLeaveAsync keeps the user on the page.
        return false;
    }

    public override async Task<bool> CanLeaveAsync()
    {
        if (!IsDirty)
        {
            return true;
        }
        var answer = await _dialogs.ChooseAsync(
            "Unsaved changes",
            "Save the changes to \"" + TemplateName + "\" before leaving?",
            ["Cancel", "Don't save", "Save"]);
        // Index 1 ("Don't save") leaves without saving, index 2 leaves only if the save succeeds,
        // and Cancel or any other result stays.
        return answer switch
        {
            1 => true,
            2 => await SaveAsync(),
            _ => false
        };
    }

    [RelayCommand]
    private Task Close() => _navigator.NavigateToAsync(PageKey.Designer);

    /// <summary>
    /// The export page gets this template id and a null second argument.
    /// </summary>
    [RelayCommand]
    private Task ExportCards() => _navigator.NavigateToAsync(PageKey.Export, new ExportArgs(TemplateId, null));

    // ---------- change notification and history ----------

    /// <summary>Applies a mutation to the document, records it for undo and refreshes everything that depends on it.</summary>
    public void Mutate(string label, Action change, string? coalesceKey = null)
    {
        if (Document is null)
        {
            return;
        }
        // The snapshot taken before the change is what History stores, so undo restores exactly
        // this state.
        var before = TemplateSerializer.Serialize(Document);
        change();
        // Comparing whole serialized documents means a no-op change, such as setting the same
        // colour again, records no step and leaves IsDirty untouched.
        if (TemplateSerializer.Serialize(Document) == before)
        {
            return; // nothing actually changed
        }
        History.Record(before, label, coalesceKey);
        AfterChange(rebuildLayers: true);
    }

    /// <summary>
    /// The JSON from the last load or successful save. A document equal to it is not dirty, even
    /// after edits that were undone.
    /// </summary>
    private string _savedJson = "";
    /// <summary>
    /// The project's field definitions from LoadAsync. RunChecks uses their keys.
    /// </summary>
    private IReadOnlyList<FieldDefinitionDto> _fieldDefs = [];

    /// <summary>Remember the document so the rest of a drag, nudge series or live property edit is one undo step.</summary>
    /// <param name="label">What it did.</param>
    public void BeginEdit(string label)
    {
        if (Document is null)
        {
            return;
        }
        // Overwrites any earlier snapshot, so an unmatched BeginEdit is superseded by the next
        // one.
        _editBefore = TemplateSerializer.Serialize(Document);
        _editLabel = label;
    }

    /// <summary>The properties panel changed a value live; the undo step is recorded by <see cref="EndEdit"/>.</summary>
    public void LiveChanged()
    {
        // Only the editor and canvas refresh. The dirty flag, layers and checks wait for EndEdit.
        Editor?.Refresh();
        Invalidate();
    }

    /// <summary>Closes a gesture started with <see cref="BeginEdit"/>. No-op if nothing was started.</summary>
    public void EndEdit()
    {
        // Without a matching BeginEdit there is no before-state to record.
        if (Document is null || _editBefore is null)
        {
            return;
        }
        // A gesture that ends where it started, such as a drag released in place, leaves no undo
        // step.
        if (TemplateSerializer.Serialize(Document) != _editBefore)
        {
            History.Record(_editBefore, _editLabel ?? "edit");
            // Sealing closes the gesture, so the next change starts a step of its own.
            History.Seal();
            // The layer list is kept as it is here. Other paths that can add, remove or reorder
            // elements go through Mutate or Restore, and those rebuild it.
            AfterChange(rebuildLayers: false);
        }
        // Clearing both makes a second EndEdit a no-op.
        _editBefore = null;
        _editLabel = null;
    }

    private void AfterChange(bool rebuildLayers)
    {
        if (Document is null)
        {
            return;
        }
        // Drop selections whose elements may have been deleted by an undo.
        _selection.RemoveWhere(id => System.Linq.Enumerable.All(Document.Side(Face).Elements, e => e.Id != id));
        // Recomputed from content each time, so undoing back to the saved state clears the dirty
        // flag again.
        IsDirty = TemplateSerializer.Serialize(Document) != _savedJson;
        if (rebuildLayers)
        {
            RebuildLayers();
        }
        // Runs after the pruning and rebuild, so the editor and status text refer to elements that
        // still exist.
        RefreshSelectionState();
        RunChecks();
        RaiseFace();
        Invalidate();
    }

    private void Invalidate() => Invalidated?.Invoke(this, System.EventArgs.Empty);

    private void RaiseHistory()
    {
        OnPropertyChanged(nameof(CanUndo));
        OnPropertyChanged(nameof(CanRedo));
        OnPropertyChanged(nameof(UndoTip));
        OnPropertyChanged(nameof(RedoTip));
    }

    private void RaiseFace()
    {
        foreach (var name in new[] { nameof(IsFront), nameof(IsBack), nameof(HasBack), nameof(BackgroundColor), nameof(BackgroundImageName), nameof(HasBackgroundImage), nameof(SizeLabel) })
        {
            OnPropertyChanged(name);
        }
        if (Document is not null)
        {
            // Finds the option instance for the document's fit, so the picker shows the current
            // face's value after a face change, undo or load.
            var fit = FitOptions.First(f => f.Value == Document.Side(Face).Background.ImageFit);
            if (!ReferenceEquals(fit, BackgroundFit))
            {
                // Guards the write so that OnBackgroundFitChanged returns early instead of calling
                // Mutate.
                _syncingFit = true;
                BackgroundFit = fit;
                _syncingFit = false;
            }
        }
    }

    [RelayCommand]
    private void Undo() => Restore(History.Undo(TemplateSerializer.Serialize(Document!)));

    [RelayCommand]
    private void Redo() => Restore(History.Redo(TemplateSerializer.Serialize(Document!)));

    private void Restore(string? json)
    {
        if (json is null || Document is null)
        {
            return;
        }
        // Deserializing creates new element objects. The ids are kept so the selection survives
        // where those elements still exist, and AfterChange drops the rest.
        var ids = _selection.ToList();
        Document = TemplateSerializer.Deserialize(json);
        Document.Name = TemplateName; // the name lives on the template record, not in the document
        _selection.Clear();
        foreach (var id in ids)
        {
            _selection.Add(id);
        }
        // An undo can remove the back side while it is shown. Switching to the front also clears
        // the selection through OnFaceChanged.
        if (Face == CardFace.Back && !Document.HasBack)
        {
            Face = CardFace.Front;
        }
        // RefreshSelectionState builds a new editor because the selected element is now a
        // different object with the same id.
        AfterChange(rebuildLayers: true);
    }

    // ---------- selection ----------

    /// <summary>The new selection always replaces the old one, and the undo history is sealed.</summary>
    /// <param name="ids">Elements to select, on the current face.</param>
    public void SetSelection(IEnumerable<Guid> ids)
    {
        _selection.Clear();
        foreach (var id in ids)
        {
            _selection.Add(id);
        }
        // Any selection change ends coalescing, so nudges before and after a reselect become
        // separate undo steps.
        History.Seal();
        RefreshSelectionState();
        // Keeps the layer rows' highlight in line without rebuilding the list.
        foreach (var layer in Layers)
        {
            layer.IsSelected = _selection.Contains(layer.Id);
        }
        Invalidate();
    }

    private void RefreshSelectionState()
    {
        // Resolved only when exactly one id is selected and it exists on this face. Otherwise the
        // editor is removed.
        var single = _selection.Count == 1 && Document is not null
            ? Document.Side(Face).Elements.FirstOrDefault(e => e.Id == _selection.First())
            : null;

        if (single is null)
        {
            Editor = null;
        }
        else if (Editor is null || Editor.Element.Id != single.Id || !ReferenceEquals(Editor.Element, single))
        {
            Editor = new ElementEditorViewModel(single, this);
        }
        else
        {
            Editor.Refresh();
        }

        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasSingleSelection));
        OnPropertyChanged(nameof(HasMultiSelection));
        OnPropertyChanged(nameof(NothingSelected));

        // One element at X 12.34 gives "X 12.3". Three selected gives "3 elements selected". One
        // id with no matching element gives an empty status.
        StatusText = _selection.Count switch
        {
            0 => "",
            1 => single is null ? "" : $"{single.KindLabel} · X {single.X:0.#} Y {single.Y:0.#} · {single.Width:0.#} × {single.Height:0.#} mm",
            var n => $"{n} elements selected"
        };
    }

    [RelayCommand]
    private void SelectLayer(LayerItemViewModel layer)
    {
        SetSelection([layer.Id]);
    }

    [RelayCommand]
    private void SelectAll()
    {
        if (Document is null)
        {
            return;
        }
        // Locked and hidden elements are left out.
        SetSelection(Document.Side(Face).Elements.Where(e => !e.Locked && e.Visible).Select(e => e.Id));
    }

    [RelayCommand]
    private void ClearSelection() => SetSelection([]);

    private void RebuildLayers()
    {
        Layers.Clear();
        if (Document is null)
        {
            return;
        }
        // Top of the card first in the layer list.
        foreach (var element in Enumerable.Reverse(Document.Side(Face).Elements))
        {
            // Each row starts with the current selection state, so a rebuild keeps the highlights.
            Layers.Add(new(element, _selection.Contains(element.Id)));
        }
    }

    [RelayCommand]
    private void ToggleLock(LayerItemViewModel layer)
    {
        // The label is chosen from the state before the toggle.
        Mutate(layer.IsLocked ? "unlock" : "lock", () => layer.Element.Locked = !layer.Element.Locked);
    }

    [RelayCommand]
    private void ToggleVisible(LayerItemViewModel layer)
    {
        Mutate(layer.IsHidden ? "show" : "hide", () => layer.Element.Visible = !layer.Element.Visible);
    }

    // ---------- faces ----------

    [RelayCommand]
    private void ShowFront() => Face = CardFace.Front;

    [RelayCommand]
    private void ShowBack()
    {
        if (Document is null)
        {
            return;
        }
        if (!Document.HasBack)
        {
            // Adding the back side is its own undo step, recorded before the face switch clears
            // the selection.
            Mutate("add back side", () => Document.HasBack = true);
        }
        Face = CardFace.Back;
    }

    [RelayCommand]
    private async Task RemoveBackAsync()
    {
        var doc = Document;
        if (doc is null || !doc.HasBack)
        {
            return;
        }
        // An empty back side is removed without asking.
        if (doc.Back.Elements.Count > 0 && !await _dialogs.ConfirmAsync(
                "Remove back side", "The back side and its elements will not be printed. You can undo this.", "Remove back", destructive: true))
        {
            return;
        }
        // Switches away from the back first, so AfterChange runs against the front rather than a
        // side that is no longer in use.
        Face = CardFace.Front;
        Mutate("remove back side", () => doc.HasBack = false);
    }

    // ---------- adding elements ----------

    [RelayCommand]
    private void AddTool(ToolItem tool)
    {
        // Null coordinates leave the element at the position ElementFactory gives it.
        Add(tool.Kind, null, null, null);
    }

    [RelayCommand]
    private void AddField(FieldItem field)
    {
        // Image-type fields become signature-style image boxes; everything else is a bound field box.
        Add(field.Type == CustomFieldType.Photo ? ToolKind.Signature : ToolKind.Field, field.Key, null, null);
    }

    /// <summary>A field dropped from the palette, positioned where it landed.</summary>
    /// <param name="fieldKey">The field being dropped.</param>
    /// <param name="xMm">Where it landed.</param>
    /// <param name="yMm">Where it landed.</param>
    public void DropField(string fieldKey, double xMm, double yMm)
    {
        // An unknown key leaves field null, so the drop becomes a plain bound field box.
        var field = Fields.FirstOrDefault(f => string.Equals(f.Key, fieldKey, StringComparison.OrdinalIgnoreCase));
        var kind = field?.Type == CustomFieldType.Photo ? ToolKind.Signature : ToolKind.Field;
        Add(kind, fieldKey, xMm, yMm);
    }

    /// <summary>Creates an element centred on the given card position, or at its default position when none is given.</summary>
    /// <param name="kind">What to create.</param>
    /// <param name="fieldKey">Field the element is bound to, if any.</param>
    /// <param name="centerX">Drop position, or <c>null</c> for the default position.</param>
    /// <param name="centerY">Drop position, or <c>null</c> for the default position.</param>
    public CardElement? Add(ToolKind kind, string? fieldKey, double? centerX, double? centerY)
    {
        if (Document is null)
        {
            return null;
        }
        var side = Document.Side(Face);
        var element = ElementFactory.Create(kind, Document, side, fieldKey);
        if (centerX is { } x && centerY is { } y)
        {
            // Converts the drop centre to a top-left corner. A drop at x 40 with width 20 gives X
            // 30, rounded to 0.1 mm.
            element.X = Math.Round(x - element.Width / 2, 1);
            element.Y = Math.Round(y - element.Height / 2, 1);
        }
        // Cascade so that new elements don't stack exactly on top of each other.
        while (side.Elements.Any(o => Math.Abs(o.X - element.X) < 0.01 && Math.Abs(o.Y - element.Y) < 0.01))
        {
            // If the default spot (5, 5) and (7, 7) are both taken, the element ends at (9, 9).
            // The match is within 0.01 mm.
            element.X += 2;
            element.Y += 2;
        }
        // Added through Mutate so it is undoable, and then selected, which also seals the history.
        Mutate("add " + element.KindLabel.ToLowerInvariant(), () => side.Elements.Add(element));
        SetSelection([element.Id]);
        return element;
    }

    /// <summary>
    /// Null when there is no document.
    /// </summary>
    private CardSide? Side => Document?.Side(Face);

    [RelayCommand]
    private void Delete()
    {
        var side = Side;
        if (side is null || _selection.Count == 0)
        {
            return;
        }
        var ids = _selection.ToList();
        // The ids are copied first, because the lambda runs inside Mutate and SetSelection clears
        // the set afterwards.
        Mutate(ids.Count == 1 ? "delete" : $"delete {ids.Count} elements", () => LayoutOps.Delete(side, ids));
        SetSelection(System.Array.Empty<Guid>());
    }

    [RelayCommand]
    private void Duplicate()
    {
        var side = Side;
        if (side is null || _selection.Count == 0)
        {
            return;
        }
        // The lambda assigns this inside Mutate. If Mutate returns before running it, it stays
        // empty and the selection is cleared.
        IReadOnlyList<Guid> added = System.Array.Empty<Guid>();
        var ids = _selection.ToList();
        Mutate("duplicate", () => added = LayoutOps.Duplicate(side, ids));
        SetSelection(added);
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        var side = Side;
        if (side is null || _selection.Count == 0)
        {
            return;
        }
        // Copying does not touch the document or the history.
        await _clipboard.SetTextAsync(LayoutOps.Copy(side, _selection.ToList()));
    }

    [RelayCommand]
    private async Task CutAsync()
    {
        // Copying first, while the selection is intact, lets Delete remove the same elements.
        await CopyAsync();
        Delete();
    }

    [RelayCommand]
    private async Task PasteAsync()
    {
        var side = Side;
        if (side is null)
        {
            return;
        }
        var text = await _clipboard.GetTextAsync();
        IReadOnlyList<Guid> added = System.Array.Empty<Guid>();
        // Clipboard text that yields no elements leaves the document unchanged, so Mutate records
        // nothing and the current selection is kept.
        Mutate("paste", () => added = LayoutOps.Paste(side, text));
        if (added.Count > 0)
        {
            SetSelection(added);
        }
    }

    /// <summary>Moves the selection; repeated nudges share the "nudge" coalesce key so a series counts as a single step.</summary>
    /// <param name="dx">Horizontal offset.</param>
    /// <param name="dy">Vertical offset.</param>
    public void Nudge(double dx, double dy)
    {
        var side = Side;
        if (side is null || _selection.Count == 0)
        {
            return;
        }
        var ids = _selection.ToList();
        // The shared "nudge" key lets successive arrow-key moves merge until something seals the
        // history.
        Mutate("move", () => LayoutOps.Nudge(side, ids, dx, dy), "nudge");
    }

    // ---------- arrange ----------

    [RelayCommand]
    private void Align(AlignMode mode)
    {
        var side = Side;
        if (side is null || Document is null || _selection.Count == 0)
        {
            return;
        }
        var ids = _selection.ToList();
        // Document is checked above because the lambda reads the card size from it.
        Mutate("align", () => LayoutOps.Align(side, ids, mode, Document.Size));
    }

    [RelayCommand]
    private void DistributeHorizontally()
    {
        var side = Side;
        if (side is null)
        {
            return;
        }
        // An empty or small selection is not rejected here. If LayoutOps.Distribute changes
        // nothing, Mutate records no step.
        var ids = _selection.ToList();
        Mutate("distribute", () => LayoutOps.Distribute(side, ids, horizontal: true));
    }

    [RelayCommand]
    private void DistributeVertically()
    {
        var side = Side;
        if (side is null)
        {
            return;
        }
        var ids = _selection.ToList();
        Mutate("distribute", () => LayoutOps.Distribute(side, ids, horizontal: false));
    }

    /// <summary>
    /// Each arrange command passes its label and LayoutOps operation to Order, which applies it to
    /// the selected ids.
    /// </summary>
    [RelayCommand] private void BringToFront() => Order("bring to front", LayoutOps.BringToFront);
    [RelayCommand] private void SendToBack() => Order("send to back", LayoutOps.SendToBack);
    [RelayCommand] private void BringForward() => Order("bring forward", LayoutOps.BringForward);
    [RelayCommand] private void SendBackward() => Order("send backward", LayoutOps.SendBackward);

    private void Order(string label, Action<CardSide, IReadOnlyCollection<Guid>> op)
    {
        var side = Side;
        if (side is null || _selection.Count == 0)
        {
            return;
        }
        var ids = _selection.ToList();
        Mutate(label, () => op(side, ids));
    }

    // ---------- background ----------

    [RelayCommand]
    private async Task ChooseBackgroundImageAsync()
    {
        // A null result covers both a cancelled picker and an image rejected by the import.
        var rel = await PickAssetAsync("Choose a background image");
        if (rel is null || Document is null)
        {
            return;
        }
        // Stores the project-relative path returned by the import, not the picked file's location.
        Mutate("background image", () => Document.Side(Face).Background.ImagePath = rel);
    }

    [RelayCommand]
    private void ClearBackgroundImage()
    {
        if (Document is null)
        {
            return;
        }
        Mutate("remove background image", () => Document.Side(Face).Background.ImagePath = null);
    }

    /// <summary>Copies an image into the project and returns the path other files can refer to it by.</summary>
    /// <param name="title">Dialog title.</param>
    public async Task<string?> PickAssetAsync(string title)
    {
        // Only PNG and JPEG files are offered.
        var path = await _files.PickFileAsync(title, "Images", ["*.png", "*.jpg", "*.jpeg"]);
        if (path is null)
        {
            return null;
        }
        try
        {
            // The file is copied into the project. A validation failure is reported and returns
            // null, while other exceptions reach the caller.
            return await _templates.ImportAssetAsync(ProjectId, path);
        }
        catch (ValidationException ex)
        {
            _notify.Show("Image not accepted", ex.Message, NotificationKind.Warning);
            return null;
        }
    }

    // ---------- zoom ----------

    [RelayCommand] private void ZoomIn() => ZoomAt(1.25);
    /// <summary>
    /// Starting from 8, one zoom-in gives 10 and one zoom-out gives 6.4. At 40, zooming in gives
    /// 50, which is clamped back to 40.
    /// </summary>
    [RelayCommand] private void ZoomOut() => ZoomAt(1 / 1.25);

    /// <summary>Multiplies the zoom, keeping it within the allowed range.</summary>
    /// <param name="factor">Zoom factor to apply.</param>
    public void ZoomAt(double factor) => Zoom = Math.Clamp(Math.Round(Zoom * factor, 2), MinZoom, MaxZoom);

    /// <summary>Picks a zoom that fits the card in the visible area, rounded to a friendly value.</summary>
    /// <param name="viewportWidth">Visible width in pixels.</param>
    /// <param name="viewportHeight">Visible height in pixels.</param>
    public void FitTo(double viewportWidth, double viewportHeight)
    {
        if (Document is null || viewportWidth <= 0 || viewportHeight <= 0)
        {
            return;
        }
        // A viewport of 800 × 500 px for an 85.6 × 54 mm card gives 9.35 and 9.26 px/mm, and the
        // smaller value wins so the whole card fits.
        var fit = Math.Min(viewportWidth / Document.WidthMm, viewportHeight / Document.HeightMm);
        // Rounds down to a quarter step. 9.26 × 4 is 37.04, floored to 37, which gives 9.25, then
        // clamped to the zoom range.
        Zoom = Math.Clamp(Math.Floor(fit * 4) / 4, MinZoom, MaxZoom);
    }

    // ---------- preview and rendering ----------

    private async Task LoadPreviewRecordAsync(PreviewOption? option)
    {
        // The design view entry has no record id, so no lookup is made and the preview shows no
        // record.
        var record = option?.RecordId is null ? null : await _records.GetAsync(option.RecordId.Value);
        // A later choice made while this record was read wins.
        if (!ReferenceEquals(option, SelectedPreview)) return;
        // Stored only when it is still the current choice, so a slow earlier lookup cannot replace
        // a newer one.
        _previewRecord = record;
        Invalidate();
    }

    /// <summary>Everything the renderer needs: the chosen record's fields, photo and project files.</summary>
    public RenderContext CreateRenderContext(double pixelsPerMm) => new()
    {
        Record = _previewRecord is null ? null : new PlaceholderContext(_previewRecord.Fields, _previewRecord.ExternalId, _previewRecord.DisplayName),
        PhotoPath = _previewRecord is null ? null : _photos.ResolvePath(ProjectId, _previewRecord.PhotoPath),
        ResolveFile = ResolveFile,
        PixelsPerMm = pixelsPerMm,
        DesignMode = true,
        RoundCorners = true
    };

    /// <summary>Resolves a project-relative path through the project's file resolver.</summary>
    /// <param name="path">File path relative to the project folder.</param>
    private string? ResolveFile(string? path) => path is null ? null : ProjectFiles.Resolver(_templates, ProjectId).Invoke(path);

    /// <summary>
    /// Rebuilt from scratch after each change, load or undo.
    /// </summary>
    private void RunChecks()
    {
        Checks.Clear();
        if (Document is null)
        {
            return;
        }
        // The known keys come from the project's field definitions, not from the palette, so the
        // ID and Name entries added in LoadAsync are not passed unless the project defines them.
        foreach (var issue in TemplateChecks.Check(Document, _fieldDefs.Select(f => f.Key)))
        {
            // Builds a location such as "Back · Logo", or just "Front" for an issue that names no
            // element.
            var where = (issue.Face == CardFace.Front ? "Front" : "Back")
                        + (issue.ElementName is null ? "" : " · " + issue.ElementName);
            Checks.Add(new(where, issue.Message, issue.Severity == CheckSeverity.Error, issue.Severity == CheckSeverity.Warning));
        }
        // The counts are computed from Checks, so they are raised after the list is refilled.
        OnPropertyChanged(nameof(CheckCount));
        OnPropertyChanged(nameof(HasChecks));
        OnPropertyChanged(nameof(ChecksLabel));
    }
}
