using GarnoTra.Core.Templates;

namespace GarnoTra.Rendering.Export;

/// <summary>
/// One card to draw on a sheet page: where it sits (a <see cref="Core.Export.SheetGrid"/>
/// slot), what to draw (the template and its resolved content), and at what scale. The
/// same value drives every output format, so a PDF page prints exactly what the document
/// shows. <see cref="Document"/> and <see cref="Context"/> may differ per card (a row's
/// photo, a per-document scale override).
/// </summary>
public sealed record SheetCard(
    int Slot,
    TemplateDocument Document,
    CardFace Face,
    RenderContext Context);
