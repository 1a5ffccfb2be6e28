using SkiaSharp;
using GarnoTra.Core.Export;
using GarnoTra.Core.Templates;
using GarnoTra.Core.Units;

namespace GarnoTra.Rendering.Export;

/// <summary>
/// Renders card pages into a PDF. Pages are sized in points (72/inch) so the card prints
/// at its physical millimetre size in any viewer; content is drawn at the scale of the
/// PDF's alignment DPI, so the pixels of card pages match the PNG export at
/// that DPI. The writer borrows <paramref name="output"/>; dispose the writer (or call
/// <see cref="Close"/>) and keep the stream open until the bytes are needed.
/// </summary>
public sealed class PdfCardWriter : IDisposable
{
    private readonly SKManagedWStream _stream;
    private readonly SKDocument _document;
    private readonly double _alignDpi;
    private bool _closed;
    private bool _disposed;

    /// <summary>Renderer bitmap DPI embedded as PDF raster resolution for image objects.</summary>
    public const float PageRasterDpi = 2540f;

    public PdfCardWriter(Stream output, PdfWriterOptions options)
    {
        if (options.AlignDpi <= 0)
            throw new ArgumentOutOfRangeException(nameof(options), "DPI must be positive.");
        _alignDpi = options.AlignDpi;
        // A JPEG quality of 101 is passed when none is set; a given quality is clamped to 1..100.
        var metadata = new SKDocumentPdfMetadata(PageRasterDpi,
            options.JpegQuality is { } quality ? Math.Clamp(quality, 1, 100) : 101)
        {
            Title = options.Title,
            Creator = "GarnoTra",
            Producer = "GarnoTra (SkiaSharp PDF)",
            // PDF dates must be real dates.
            Creation = DateTime.Now,
            Modified = DateTime.Now,
        };
        // The second argument leaves the caller's stream open after this wrapper is disposed.
        _stream = new SKManagedWStream(output, false);
        _document = SKDocument.CreatePdf(_stream, metadata)
                    ?? throw new InvalidOperationException("The PDF writer could not be created.");
    }

    /// <summary>Pages written so far.</summary>
    public int PageCount { get; private set; }

    /// <summary>The scale pages are drawn at (one card millimetre in pixels).</summary>
    public double PixelsPerMm => RenderContext.PixelsPerMmFromDpi(_alignDpi);

    /// <summary>Adds a page carrying a single card at its template size.</summary>
    public void AddCardPage(TemplateDocument doc, CardFace face, RenderContext context)
    {
        CheckContext(context);
        var canvas = BeginPage(doc.WidthMm, doc.HeightMm);
        CardRenderer.Render(canvas, doc, face, context);
        EndPage();
    }

    /// <summary>Adds a page laying <paramref name="cards"/> on a sheet grid with its crop
    /// marks (the back layout's slots and crop marks when <paramref name="mirrored"/>;
    /// see <see cref="SheetGrid.BackSlot"/>).</summary>
    public void AddSheetPage(SheetGrid grid, IReadOnlyList<SheetCard> cards, bool mirrored)
    {
        // All contexts are checked before the page begins, so a mismatch never leaves a half-open
        // page in the document.
        foreach (var card in cards) CheckContext(card.Context);
        var canvas = BeginPage(grid.PaperWidthMm, grid.PaperHeightMm);
        float scalePx = (float)PixelsPerMm;

        foreach (var card in cards)
        {
            var slot = mirrored ? grid.BackSlot(card.Slot) : grid.Slots[card.Slot];
            canvas.Save();
            // Slot offsets are rounded to whole pixels so every card starts on the pixel grid,
            // matching the single-card page.
            canvas.Translate(MathF.Round((float)slot.X * scalePx),
                MathF.Round((float)slot.Y * scalePx));
            CardRenderer.Render(canvas, card.Document, card.Face, card.Context);
            canvas.Restore();
        }

        // Back pages take the mirrored crop marks so they line up with the mirrored back slots.
        var marks = mirrored ? grid.BackCropMarks : grid.CropMarks;
        using var paint = new SKPaint
        {
            Color = SKColors.Black,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 0.15f * scalePx,
            IsAntialias = true,
        };
        foreach (var line in marks)
            canvas.DrawLine((float)line.X1 * scalePx, (float)line.Y1 * scalePx,
                (float)line.X2 * scalePx, (float)line.Y2 * scalePx, paint);

        EndPage();
    }

    /// <summary>Finishes the PDF body (the trailer is written here). Idempotent.</summary>
    public void Close()
    {
        if (_closed) return;
        _document.Close();
        // The trailer is flushed into the caller's stream, which the writer does not close.
        _stream.Flush();
        _closed = true;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Disposing without Close aborts the document, so no trailer is written; errors from the
        // abort are swallowed so disposal always completes.
        if (!_closed)
        {
            try { _document.Abort(); }
            catch (Exception) { }
        }
        _document.Dispose();
        _stream.Dispose();
    }

    private SKCanvas BeginPage(double widthMm, double heightMm)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // After Close no more pages may be added; the document body has been finished.
        if (_closed) throw new InvalidOperationException("The PDF has already been closed.");
        var canvas = _document.BeginPage(
            (float)UnitConverter.MmToPoints(widthMm), (float)UnitConverter.MmToPoints(heightMm));
        // Draw in pixels, then scale the page down to points so the geometry
        // lands at print size with pixel features exact at the alignment DPI.
        float pointsPerPixel = (float)(72.0 / _alignDpi);
        // Points per pixel is 72 / DPI; at 300 DPI one pixel maps to 0.24 pt, so content drawn in
        // pixels lands at its millimetre size on the point-sized page.
        canvas.Scale(pointsPerPixel);
        return canvas;
    }

    private void EndPage()
    {
        _document.EndPage();
        // Counts only pages that reached EndPage.
        PageCount++;
    }

    private void CheckContext(RenderContext context)
    {
        // Every card must be drawn at the writer's own scale, since the page transform assumes
        // alignment-DPI pixels; a small tolerance absorbs floating-point drift.
        if (Math.Abs(context.PixelsPerMm - PixelsPerMm) > 1e-6)
            throw new ArgumentException(
                "The render context scale does not match the PDF's alignment DPI.", nameof(context));
    }
}
