using GarnoTra.Core.Templates;
using GarnoTra.Rendering;

namespace GarnoTra.App.ViewModels.Designer;

/// <summary>A design surface's view onto its own page's state — the ONLY thing a canvas consumes, so the
/// design needs nothing injected from the app shell and still tests/mounts standalone.</summary>
public interface IDesignSurfaceHost
{
    TemplateDocument? Document { get; }

    /// <summary>
    /// Raised when the surface should redraw.
    /// </summary>
    event EventHandler? Invalidated;
    CardFace Face { get; }

    IReadOnlyCollection<Guid> SelectedIds { get; }

    double Zoom { get; }

    bool ShowGrid { get; }

    bool SnapEnabled { get; }

    double GridMm { get; }

    void SetSelection(IEnumerable<Guid> ids);

    /// <summary>
    /// BeginEdit, LiveChanged and EndEdit bracket one user gesture; call EndEdit once for each
    /// BeginEdit.
    /// </summary>
    void BeginEdit(string label);

    void LiveChanged();

    void EndEdit();

    /// <summary>
    /// Converts the millimetre layout to pixels; at 4 px/mm, a 10 mm box is drawn 40 px wide.
    /// </summary>
    RenderContext CreateRenderContext(double pixelsPerMm);

    /// <summary>
    /// The position is in millimetres, the same unit as GridMm.
    /// </summary>
    void DropField(string fieldKey, double xMm, double yMm);

    void ZoomAt(double factor);
}
