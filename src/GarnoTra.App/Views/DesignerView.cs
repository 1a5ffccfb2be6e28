using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using GarnoTra.App.Controls;
using GarnoTra.App.ViewModels.Designer;

namespace GarnoTra.App.Views;

/// <summary>
/// Code-behind for the designer: zoom-to-fit on open, keyboard shortcuts
/// (arrow keys nudge, Del delete, Ctrl+C/V/D copy/paste/duplicate, Ctrl+A
/// select-all, Ctrl+S save, Esc clear) and click-to-add from the field list.
/// </summary>
public partial class DesignerView : UserControl
{
    private Point? _fieldPress;
    private ViewModels.Designer.FieldItem? _fieldPressed;

    public DesignerView()
    {
        InitializeComponent();

        // Ctrl+S has to be caught in the tunnel phase: the canvas grabs focus on
        // pointer press, so by the time a bubbling KeyDown would normally reach
        // this view the event has already been handled there.
        AddHandler(KeyDownEvent, OnKeyDownTunnel, RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) =>
        {
            // The ViewModel can be replaced after this view has been mounted, so
            // the fit is re-armed on every new document *and* retried once we are
            // attached.
            if (DataContext is DesignerViewModel vm)
            {
                vm.PropertyChanged += (_, e) =>
                {
                    // Refit only when the template name changes for a template that has not been
                    // fitted yet. Renaming the fitted template therefore leaves the zoom alone.
                    if (e.PropertyName == nameof(DesignerViewModel.TemplateName) &&
                        vm.TemplateId != _fittedTemplate)
                    {
                        // Background priority lets layout settle first, so the scroller bounds are
                        // real when Fit reads them.
                        Dispatcher.UIThread.Post(FitOnce, DispatcherPriority.Background);
                    }
                };
            }
        };

        AttachedToVisualTree += (_, _) =>
            Dispatcher.UIThread.Post(FitOnce, DispatcherPriority.Background);
    }

    private Guid _fittedTemplate;

    private DesignerViewModel? Vm => DataContext as DesignerViewModel;

    /// <summary>
    /// Fits the asset to the viewport once per opened document. Waiting for the
    /// document (and a settled layout) instead of subscribing once is what makes
    /// the open reliable whatever the initialisation order ends up being.
    /// </summary>
    private void FitOnce()
    {
        var vm = Vm;
        if (vm is null || vm.Document is null || vm.TemplateId == _fittedTemplate)
        {
            return;
        }

        Fit();
        // Recorded only after a successful fit, so an early call made before the document exists
        // can still fit on a later retry.
        _fittedTemplate = vm.TemplateId;
        Surface.Focus(); // so Ctrl+V reaches the canvas without a click during boot
    }

    private void Fit()
    {
        // Leave room for the scroller paddings (50 px each side).
        Size viewport = CanvasScroller.Bounds.Size;
        const double chrome = 100;
        // With a viewport under 100 px, FitTo receives zero or negative sizes.
        Vm?.FitTo(viewport.Width - chrome, viewport.Height - chrome);
    }

    private void OnFitClick(object sender, RoutedEventArgs e) => Fit();

    private void OnKeyDownTunnel(object? sender, KeyEventArgs e)
    {
        DesignerViewModel? vm = Vm;
        if (vm is null)
        {
            return;
        }

        // Meta is accepted alongside Control so the same shortcuts work with the Command key.
        bool ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                    e.KeyModifiers.HasFlag(KeyModifiers.Meta);
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        // Save before anything else: focus may be in the canvas, a text box or a
        // slot button, and Ctrl+S must work from all of them.
        if (ctrl && e.Key == Key.S)
        {
            // Fire-and-forget: the key event cannot await, and it is marked handled as soon as the
            // save has started.
            _ = vm.SaveAsync();
            e.Handled = true;
            return;
        }

        // Don't hijack arrows/delete while typing into a text box.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox or NumericUpDown)
        {
            return;
        }

        bool handled = true;
        switch (e.Key)
        {
            // Order matters: Ctrl+Shift+Z must come before the plain Ctrl+Z case, or redo would
            // fall through to undo.
            case Key.Z when ctrl && shift: vm.RedoCommand.Execute(null); break;
            case Key.Z when ctrl: vm.UndoCommand.Execute(null); break;
            case Key.Y when ctrl: vm.RedoCommand.Execute(null); break;
            case Key.C when ctrl: vm.CopyCommand.Execute(null); break;
            case Key.X when ctrl: vm.CutCommand.Execute(null); break;
            case Key.V when ctrl: vm.PasteCommand.Execute(null); break;
            case Key.D when ctrl: vm.DuplicateCommand.Execute(null); break;
            case Key.A when ctrl: vm.SelectAllCommand.Execute(null); break;
            case Key.OemPlus or Key.Add when ctrl: vm.ZoomInCommand.Execute(null); break;
            case Key.OemMinus or Key.Subtract when ctrl: vm.ZoomOutCommand.Execute(null); break;
            case Key.D0 or Key.NumPad0 when ctrl: Fit(); break;
            // Backspace deletes like Delete. This is reachable only because focused text boxes and
            // NumericUpDowns return early above.
            case Key.Delete or Key.Back: vm.DeleteCommand.Execute(null); break;
            case Key.Escape: vm.ClearSelectionCommand.Execute(null); break;
            // Shift nudges ten times further: 5 instead of 0.5 per key press.
            case Key.Left: vm.Nudge(shift ? -5 : -0.5, 0); break;
            case Key.Right: vm.Nudge(shift ? 5 : 0.5, 0); break;
            case Key.Up: vm.Nudge(0, shift ? -5 : -0.5); break;
            case Key.Down: vm.Nudge(0, shift ? 5 : 0.5); break;
            // Unhandled keys are left unmarked so they keep routing to the focused control.
            default: handled = false; break;
        }

        e.Handled = handled;
    }

    // ---- Click-to-add from the field list -------------------------------

    private void OnFieldPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Avalonia.Controls.Control control || control.Tag is not FieldItem field)
        {
            return;
        }

        // Only the left button arms click/drag. Other buttons leave the pending press untouched.
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _fieldPress = e.GetPosition(this);
        _fieldPressed = field;
        e.Handled = true; // avoid starting an empty rubber band at the same time
    }

    private async void OnFieldMoved(object? sender, PointerEventArgs e)
    {
        if (_fieldPress is not { } pressed || _fieldPressed is not { } field)
        {
            return;
        }

        var current = e.GetPosition(this);
        // Taxicab distance: a press counts as a drag only once the pointer has moved 6 px or more
        // in total, e.g. 4 px across plus 2 px down. Anything less stays a click.
        if (Math.Abs(current.X - pressed.X) + Math.Abs(current.Y - pressed.Y) < 6)
        {
            return; // still a click
        }

        // Clear the press before starting the drag. That way the release ending the drag never
        // adds the field a second time as a click.
        _fieldPress = null;
        _fieldPressed = null;

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(DesignSurface.FieldFormat, field.Key));
        await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Copy);
    }

    private void OnFieldReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_fieldPressed is { } field)
        {
            // This line runs only when no drag began, because starting a drag clears the pending
            // field.
            Vm?.AddFieldCommand.Execute(field); // plain click: add at the default spot
        }

        _fieldPress = null;
        _fieldPressed = null;
    }
}
