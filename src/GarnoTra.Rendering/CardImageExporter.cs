using SkiaSharp;
using GarnoTra.Core.Templates;
using GarnoTra.Rendering.Export;

namespace GarnoTra.Rendering;

/// <summary>Renders one card face to a bitmap or PNG through <see cref="CardRenderer"/>.</summary>
public static class CardImageExporter
{
    /// <summary>
    /// A bitmap of the card at <paramref name="dpi"/>: the card's millimetre size at that
    /// resolution, rounded to whole pixels. Corners outside a rounded card stay transparent. The
    /// caller disposes the bitmap.
    /// </summary>
    public static SKBitmap RenderBitmap(TemplateDocument doc, CardFace face, double dpi, RenderContext ctx)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(dpi);
        int width = Math.Max(1, (int)Math.Round(doc.WidthMm / 25.4 * dpi));
        int height = Math.Max(1, (int)Math.Round(doc.HeightMm / 25.4 * dpi));
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        try
        {
            using var canvas = new SKCanvas(bitmap);
            canvas.Clear(SKColors.Transparent);
            CardRenderer.Render(canvas, doc, face, ctx);
            canvas.Flush();
            return bitmap;
        }
        catch
        {
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>The bitmap as PNG bytes.</summary>
    public static byte[] EncodePng(SKBitmap bitmap)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100)
                         ?? throw new InvalidOperationException("The image could not be encoded as PNG.");
        return data.ToArray();
    }

    /// <summary>The card face as PNG bytes, with <paramref name="dpi"/> recorded in the file.</summary>
    public static byte[] RenderPng(TemplateDocument doc, CardFace face, double dpi, RenderContext ctx)
    {
        using var bitmap = RenderBitmap(doc, face, dpi, ctx);
        return PngDpi.SetDpi(EncodePng(bitmap), dpi);
    }
}
