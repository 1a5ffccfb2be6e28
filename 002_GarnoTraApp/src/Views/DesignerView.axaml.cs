using System;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using GarnoTra.App.Controls;
using GarnoTra.App.Services;
using GarnoTra.App.ViewModels;
using GarnoTra.App.ViewModels.Designer;

namespace GarnoTra.App.Views;

public partial class DesignerView : UserControl
{
    /// <summary>Drag-threshold state for a tapped canvas field — see <see cref="OnFieldPressed"/>.</summary>
    private CanvasElementViewModel? _draggingField;
    private Point _fieldDownPoint;
    private bool _fieldDragStarted;

    public DesignerView()
    {
        Content = new InlineDesigner();
    }

    /// <summary>
    /// Hands the open designer the app's services and current page the moment this tab for the
    /// matching app page becomes active — i.e. right after <see cref="AppShellViewModel.ActivatePage"/>
    /// has set <see cref="Designer.LayoutId"/> (which kicks off the load + export preview).
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        // Only a designer page with a host shell wires the designer; other page kinds and a null
        // context leave it as it was.
        if (DataContext is AppPageViewModel { Kind: AppPage.Designer, Host: { } shell } page)
        {
            Designer.SetContext(shell.ActiveRepository, shell.Idcard, shell.Preview, shell.PrintRunner,
                shell.ActiveProjectMedia, shell.ActiveProjectFonts, () => shell.SelectedPage, shell.SetNotice);
            // Applied after SetContext so the restored view state lands in a designer that already
            // has its services.
            Designer.ApplyViewState(page.State);
        }
    }

    /// <summary>Persists the open layout when its tab is closed or the app exits (see <see cref="AppShellViewModel.TryCloseLayoutTab"/>).</summary>
    public void FlushSave() => Designer.FlushPendingSave();

    /// <summary>Hands a fresh default-element set to the open designer (the ribbon's "restore defaults") — see <see cref="DesignerViewModel.LoadDefaultElements"/>.</summary>
    public void LoadDefaultElements()
    {
        Designer.LoadDefaultElements();
        Announce("Restored the default fields.");
    }

    /// <summary>
    /// Adds a blank element of the given kind to the open designer (the ribbon's
    /// "Text"/"Field"/"Image" add buttons) — positioned near the first page's centre and selected
    /// ready to edit; see <see cref="DesignerViewModel.AddElement"/>.
    /// </summary>
    public void AddElement(LayoutElementKind kind)
    {
        Designer.AddElement(kind);
        Announce($"Added a new {kind.ToString().ToLowerInvariant()} element.");
    }

    /// <summary>Runs a ribbon card's sample-data print run — see <see cref="DesignerViewModel.PrintSample"/>.</summary>
    public void PrintSample(string sampleData, bool silent, bool firstPageOnly) =>
        Designer.PrintSample(sampleData, silent, firstPageOnly);

    /// <summary>
    /// Runs the export preview directly, invalidating the rendered map first, so a fresh render happens
    /// without relying on the view-model's parameter-change handling — driven by the view's Show preview
    /// button (<see cref="DesignerViewModel.ReRenderPreview"/>).
    /// </summary>
    public void RenderPreview() => Designer.ReRenderPreview();

    /// <summary>Tells the open designer that an export preview has finished, so its show-preview toggle clears — see <see cref="DesignerViewModel.NotifyPreviewFinished"/>.</summary>
    public void NotifyPreviewFinished() => Designer.NotifyPreviewFinished();

    /// <summary>Persists the open designer's canvas view (zoom, scroll, panel layout, snapping/ghost toggles) for back/forward history — see <see cref="DesignerViewModel.CaptureViewState"/>.</summary>
    public DesignerViewState? CaptureViewState() => Designer.CaptureViewState();

    /// <summary>Restores a captured canvas view into the open designer — see <see cref="DesignerViewModel.ApplyViewState"/>. The canvas re-fits to the restored zoom/scroll the next time it has room.</summary>
    public void ApplyViewState(DesignerViewState? state) => Designer.ApplyViewState(state);

    /// <summary>Item template for a field chip: the field's label, a hint on the right, and press/drag/release handling.</summary>
    private FuncDataTemplate<object> FieldChipTemplate => new((_, _) => BuildFieldChip());

    /// <summary>Item template for a link that runs the element editor's insert-field command on its item.</summary>
    private FuncDataTemplate<object> InsertFieldLinkTemplate => new((_, _) => BuildLinkButton("InsertFieldCommand"));

    /// <summary>Item template for a link that runs the element editor's insert-token command on its item.</summary>
    private FuncDataTemplate<object> InsertTokenLinkTemplate => new((_, _) => BuildLinkButton("InsertTokenCommand"));

    private Control BuildFieldChip()
    {
        var chip = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 5, 8, 5),
            Margin = new Thickness(0, 0, 0, 5),
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        chip.Classes.Add("fieldChip");
        // Brushes come from resource observables so the chip follows a theme change without being
        // rebuilt.
        chip.Bind(Border.BackgroundProperty, chip.GetResourceObservable("Brush.AccentSoft"));
        // An empty binding puts the item itself in Tag, next to the inherited DataContext the
        // press handler reads.
        chip.Bind(Control.TagProperty, new Binding());
        chip.PointerPressed += OnFieldPressed;
        chip.PointerMoved += OnFieldMoved;
        chip.PointerReleased += OnFieldReleased;

        var label = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        label.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Bind(TextBlock.ForegroundProperty, label.GetResourceObservable("Brush.Text"));

        var hint = new TextBlock
        {
            FontSize = 10,
            Margin = new Thickness(6, 0, 0, 0),
        };
        // Column 1 is the Auto column, so the hint keeps its full width and the label in the star
        // column is the one trimmed with an ellipsis.
        Grid.SetColumn(hint, 1);
        hint.Bind(TextBlock.TextProperty, new Binding("Hint"));
        hint.Bind(TextBlock.ForegroundProperty, hint.GetResourceObservable("Brush.Accent"));

        chip.Child = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Children = { label, hint },
        };
        return chip;
    }

    private static Control BuildLinkButton(string editorCommand)
    {
        var button = new Button
        {
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        button.Classes.Add("link");
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The command is looked up on the DataContext of the nearest ItemsControl ancestor, not on
        // the item, and the item itself goes in as the command parameter.
        button.Bind(Button.CommandProperty, new Binding($"DataContext.{editorCommand}")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) },
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }

    /// <summary>
    /// Resizes the dragged field by the pointer's horizontal shift from where the drag began:
    /// shifting right grows it, left shrinks it (clamped to the canvas's minimum size by the view-model).
    /// </summary>
    private void ApplyFieldDrag(Point point)
    {
        if (_draggingField is null) return;
        // Each 4 pixels of horizontal travel from the press point is one resize step; e.g. a
        // 10-pixel shift right gives 2.5, truncated below to +2, and a 3-pixel shift gives 0.75,
        // which is truncated to 0.
        var delta = (point.X - _fieldDownPoint.X) / 4;
        var index = Designer.Elements.IndexOf(_draggingField);
        // Selecting on every drag step keeps the resized field as the selection even if something
        // else became selected meanwhile.
        Designer.SelectedElement = _draggingField;
        // The cast truncates toward zero, so a shift under 4 pixels either way is nonzero here yet
        // passes a step of 0. The step is measured from the original press point, not the last
        // move, so each move passes the whole shift so far.
        if (delta != 0) Designer.TrySensibleResize(index, (int)delta);
    }

    /// <summary>
    /// Tap-vs-drag for a field chip: records a potential drag (selection waits for the threshold)
    /// and captures the pointer so the drag keeps following outside the strip.
    /// </summary>
    private void OnFieldPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control { DataContext: CanvasElementViewModel element } control
            || !e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
        _draggingField = element;
        // Stored in the chip's own coordinates; OnFieldMoved measures against it with positions
        // relative to the same sender.
        _fieldDownPoint = e.GetPosition(control);
        _fieldDragStarted = false;
        // Capture keeps PointerMoved and PointerReleased coming to this chip while the pointer is
        // outside it, so the drag can't be left half-open.
        e.Pointer.Capture(control);
        // Marked handled so the press doesn't also reach parent controls such as the list's own
        // selection handling.
        e.Handled = true;
    }

    /// <summary>
    /// Once a field chip is being dragged (<see cref="OnFieldPressed"/> has captured the pointer),
    /// resizes via <see cref="ApplyFieldDrag"/> past <see cref="DragThreshold"/>; moves within the
    /// threshold (a plain press flagged by a cursor jitter) are swallowed as no new info.
    /// </summary>
    private void OnFieldMoved(object? sender, PointerEventArgs e)
    {
        if (_draggingField is null) return;
        var point = e.GetPosition(sender as Control);
        if (!_fieldDragStarted)
        {
            var dx = point.X - _fieldDownPoint.X;
            var dy = point.Y - _fieldDownPoint.Y;
            // Compares squared distances to skip a square root: the drag starts only once the
            // pointer has left a circle of radius DragThreshold around the press point, in any
            // direction, even though only X matters for resizing.
            if (Math.Pow(dx, 2) + Math.Pow(dy, 2) < Math.Pow(DragThreshold, 2)) return;
            // Once set, this stays true until release, so later moves back inside the threshold
            // still resize.
            _fieldDragStarted = true;
        }

        ApplyFieldDrag(point);
        e.Handled = true;
    }

    /// <summary>
    /// Ends the drag started in <see cref="OnFieldPressed"/>, selecting the field if it stayed
    /// a plain tap, and releases the pointer capture that kept <see cref="OnFieldMoved"/> firing.
    /// </summary>
    private void OnFieldReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_draggingField is null) return;
        if (!_fieldDragStarted)
            Designer.SelectedElement = _draggingField;
        // Released before clearing the field so no further move events for this pointer reach the
        // chip with stale state.
        e.Pointer.Capture(null);
        _draggingField = null;
    }

}
